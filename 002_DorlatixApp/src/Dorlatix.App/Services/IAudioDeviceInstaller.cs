using Dorlatix.Core.Audio;

namespace Dorlatix.App.Services;

/// <summary>What happened with the installer, which is not assumed to have succeeded.</summary>
public enum SetupOutcome
{
    /// <summary>The installer ran to the end.</summary>
    Finished,

    /// <summary>The person declined the elevation prompt, which is not a failure.</summary>
    Cancelled,
}

/// <summary>Installing and finding the device the installer provides.</summary>
public interface IAudioDeviceInstaller
{
    /// <summary>The driver being installed.</summary>
    DriverSetup Driver { get; }

    /// <summary>Fetches the installer and reports how far that is.</summary>
    Task<string> DownloadAsync(
        CablePackage package,
        Action<long, long> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Runs the installer with consent and waits for it.
    /// </summary>
    Task<SetupOutcome> RunElevatedAsync(
        string setupPath, string arguments, CancellationToken cancellationToken);

    /// <summary>
    /// Whether the endpoint with the given identifier exists now.
    /// </summary>
    /// <param name="kind">
    /// What kind of endpoint to look for.
    /// </param>
    Task<bool> DeviceAppearedAsync(
        string device, AudioDeviceKind kind, CancellationToken cancellationToken);

    /// <summary>
    /// Restarts Windows.
    /// </summary>
    void RestartWindows();
}

/// <summary>Copying text to the Windows clipboard.</summary>
public interface IClipboard
{
    /// <returns>False if another process holds the clipboard for the moment.</returns>
    bool SetText(string text);
}

/// <summary>Opening things with their own application.</summary>
public interface IShell
{
    /// <summary>
    /// The target is handed to Windows to open, and nothing comes back, so a caller cannot tell
    /// from the result which application took it.
    /// </summary>
    void Open(string target);

    /// <summary>Opens the folder containing the path, with the path selected.</summary>
    void Reveal(string path);
}

/// <summary>The running app, so a version on disk can replace it.</summary>
public interface IUpdateInstaller
{
    /// <summary>
    /// Only a path is passed, so the MSI must already be on disk before this is called.
    /// </summary>
    void Install(string msiPath);
}
