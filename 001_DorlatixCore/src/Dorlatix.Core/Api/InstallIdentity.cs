using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Dorlatix.Core.Api;

/// <summary>What an installation tells the API about itself: the PC it runs on, which a free trial is
/// bound to, and the download its installer came from, when that is known.</summary>
/// <param name="Hardware">This PC's hardware id; null when it cannot be read.</param>
/// <param name="DownloadId">The token the installer's download carried; null when there was none.</param>
public sealed record InstallIdentity(string? Hardware, string? DownloadId);

/// <summary>The PC, as the trial knows it.</summary>
public static class Hardware
{
    /// <summary>
    /// The SHA-256 of the id Windows gave this installation of Windows (<c>MachineGuid</c> under
    /// <c>HKLM\SOFTWARE\Microsoft\Cryptography</c>), so the id itself never leaves the PC; null where
    /// there is none to read.
    /// </summary>
    public static string? MachineId
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }
            try
            {
                using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") is string { Length: > 0 } guid
                    ? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("dorlatix:" + guid)))
                    : null;
            }
            catch (Exception e) when (e is SecurityException or IOException or UnauthorizedAccessException)
            {
                Log.Warn("could not read the machine id: " + e.Message);
                return null;
            }
        }
    }
}

/// <summary>
/// The download an installation came from. The website names each installer after its download, as
/// <c>Dorlatix-Setup-&lt;token&gt;.msi</c>, and the installer records its own path under
/// <c>HKCU\Software\Dorlatix</c> as <c>Installer</c>.
/// </summary>
public static partial class InstallSource
{
    /// <summary>An installer's file name with the download's token in it, as the browser saved it (a copy may carry " (1)").</summary>
    [GeneratedRegex(@"Dorlatix[ _-]?Setup[ _-](?<token>[A-Za-z0-9]{8,64})(?: \(\d+\))?\.msi", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex FileNameTokenPattern();

    /// <summary>The download token of the installer this copy was installed from, or null.</summary>
    public static string? Read()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        string? installer;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Dorlatix");
            installer = key?.GetValue("Installer") as string;
        }
        catch (Exception e) when (e is SecurityException or IOException or UnauthorizedAccessException)
        {
            Log.Warn("could not read the installer's path: " + e.Message);
            return null;
        }
        if (installer is null || FileNameTokenPattern().Match(Path.GetFileName(installer)) is not { Success: true } match)
        {
            return null;
        }
        var token = match.Groups["token"].Value;
        Log.Info($"install token {token} adopted from {installer}");
        return token;
    }
}
