using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Dorlatix.Core.Api;

/// <summary>
/// The secrets Dorlatix keeps in Windows Credential Manager: one generic credential per item, named by
/// the item, holding the secret as UTF-16 text. The app writes them, and the app and the command line
/// read them. Where there is no Credential Manager, nothing is found and nothing is kept.
/// </summary>
public static partial class CredentialStore
{
    private const int GenericType = 1;
    private const int PersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    /// <summary>The item an account token for <paramref name="origin"/> is kept under; every origin but production's has its own.</summary>
    public static string DorlatixTokenItem(string origin)
    {
        ArgumentNullException.ThrowIfNull(origin);
        return ApiOrigin.IsProduction(origin) ? "Dorlatix account token" : $"Dorlatix account token ({ApiOrigin.Host(origin)})";
    }

    /// <summary>The secret kept under <paramref name="item"/>, or null when there is none or it cannot be read.</summary>
    public static string? Read(string item)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(item);
        if (!OperatingSystem.IsWindows() || !CredRead(item, GenericType, 0, out var handle))
        {
            return null;
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(handle);
            return credential.BlobSize == 0 ? null : Marshal.PtrToStringUni(credential.Blob, credential.BlobSize / 2);
        }
        finally
        {
            CredFree(handle);
        }
    }

    /// <summary>Keeps <paramref name="secret"/> under <paramref name="item"/>, replacing what was there.</summary>
    /// <exception cref="Win32Exception">Credential Manager refused it.</exception>
    /// <exception cref="PlatformNotSupportedException">There is no Credential Manager on this system.</exception>
    public static void Write(string item, string secret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(item);
        ArgumentNullException.ThrowIfNull(secret);
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows Credential Manager is not available on this system.");
        }
        var name = Marshal.StringToCoTaskMemUni(item);
        var blob = Marshal.StringToCoTaskMemUni(secret);
        try
        {
            var credential = new Credential
            {
                Type = GenericType,
                TargetName = name,
                BlobSize = secret.Length * 2,
                Blob = blob,
                Persist = PersistLocalMachine,
            };
            if (!CredWrite(credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
        }
        finally
        {
            Marshal.ZeroFreeCoTaskMemUnicode(blob);
            Marshal.FreeCoTaskMem(name);
        }
    }

    /// <summary>Removes what is kept under <paramref name="item"/>; an item that is not there is already gone.</summary>
    /// <exception cref="Win32Exception">Credential Manager refused it.</exception>
    public static void Delete(string item)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(item);
        if (OperatingSystem.IsWindows() && !CredDelete(item, GenericType, 0) && Marshal.GetLastPInvokeError() is var error and not ErrorNotFound)
        {
            throw new Win32Exception(error);
        }
    }

    /// <summary>CREDENTIALW, with the strings as pointers.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public long LastWritten;
        public int BlobSize;
        public IntPtr Blob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    [LibraryImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CredRead(string target, int type, int flags, out IntPtr credential);

    [LibraryImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CredWrite(in Credential credential, int flags);

    [LibraryImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CredDelete(string target, int type, int flags);

    [LibraryImport("advapi32.dll")]
    private static partial void CredFree(IntPtr buffer);
}
