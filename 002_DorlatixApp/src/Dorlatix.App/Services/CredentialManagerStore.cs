using System.ComponentModel;
using Dorlatix.Core.Api;

namespace Dorlatix.App.Services;

/// <summary>A secret could not be kept or removed; <see cref="Exception.InnerException"/> says why.</summary>
public sealed class SecretStoreException(string message, Exception innerException) : Exception(message, innerException);

/// <summary>Windows Credential Manager, behind <see cref="ISecretStore"/>, in the items <see cref="CredentialStore"/> reads.</summary>
public sealed class CredentialManagerStore : ISecretStore
{
    public string? Read(string item) => CredentialStore.Read(item);

    public void Write(string item, string secret)
    {
        try
        {
            CredentialStore.Write(item, secret);
        }
        catch (Exception error) when (error is Win32Exception or PlatformNotSupportedException)
        {
            throw new SecretStoreException($"could not keep {item}", error);
        }
    }

    public void Delete(string item)
    {
        try
        {
            CredentialStore.Delete(item);
        }
        catch (Win32Exception error)
        {
            throw new SecretStoreException($"could not remove {item}", error);
        }
    }
}
