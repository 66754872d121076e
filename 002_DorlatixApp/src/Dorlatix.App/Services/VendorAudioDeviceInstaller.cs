using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using Dorlatix.Core;
using Dorlatix.Core.Audio;

namespace Dorlatix.App.Services;

/// <summary>
/// Installs Hi-Fi Cable: downloads the package, checks it against the hash in
/// the app, unpacks it under the per-user folder and runs its setup with UAC
/// so Windows exposes the cable as an audio device.
///
/// <para>A file that does not match the SHA-256 the app was built with is
/// refused: a stale or replaced download fails the setup, it does not silently
/// install something else.</para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class VendorAudioDeviceInstaller : IAudioDeviceInstaller
{
    /// <summary>Win32 error 1223: the person declined the UAC prompt.</summary>
    private const int ErrorCancelled = 1223;

    /// <summary>
    /// How long to wait between looks for the virtual device while Windows
    /// builds the device node.
    /// </summary>
    private static readonly TimeSpan DeviceCheckInterval = TimeSpan.FromMilliseconds(500);

    private const int DeviceChecks = 10;

    private readonly HttpClient _http;
    private readonly string _directory;
    private readonly DeviceLister _listDevices;
    private readonly TimeProvider _time;

    /// <summary>
    /// Initializes a new instance of the <see cref="VendorAudioDeviceInstaller"/> class.
    /// </summary>
    /// <param name="http">The client the downloader uses.</param>
    /// <param name="directory">The per-user folder the driver is downloaded into.</param>
    /// <param name="driverDirectory">The application directory the bundled driver is read from.</param>
    /// <param name="listDevices">How to read the present audio endpoints.</param>
    /// <param name="time">The clock for the delay between device checks.</param>
    public VendorAudioDeviceInstaller(
        HttpClient http, string directory, string driverDirectory, DeviceLister listDevices, TimeProvider time)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        _listDevices = listDevices ?? throw new ArgumentNullException(nameof(listDevices));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        Driver = DriverSetup.In(driverDirectory);
    }

    /// <inheritdoc/>
    public DriverSetup? Driver { get; }

    /// <inheritdoc/>
    public async Task<string> DownloadAsync(
        CablePackage package, Action<long, long> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(progress);
        var zip = Path.Combine(_directory, package.FileName);
        using var request = new HttpRequestMessage(HttpMethod.Get, package.Download);
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("Dorlatix", AppVersion.Semantic));
        Log.Info($"audio devices: downloading {package.Name} from {package.Download}");
        if (!await VerifiedDownload.SaveAsync(
                _http, request, zip, package.Sha256, sizeHint: 0, progress, null, cancellationToken))
        {
            Log.Warn($"audio devices: {package.FileName} did not match its SHA-256");
            throw new AudioDeviceSetupException(
                L10n.Get("The downloaded file did not match its checksum. Update Dorlatix or install the audio devices manually."),
                "checksum mismatch");
        }
        var folder = Path.Combine(_directory, Path.GetFileNameWithoutExtension(package.FileName));
        // The folder is cleared before extracting, so files a failed run left
        // behind cannot pass for a setup the package does not contain.
        await Task.Run(() =>
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            ZipFile.ExtractToDirectory(zip, folder);
        }, cancellationToken);
        var setup = Path.Combine(folder, package.Setup);
        if (!File.Exists(setup))
        {
            Log.Warn($"audio devices: {package.FileName} has no {package.Setup}");
            throw new AudioDeviceSetupException(L10n.Get("The installer failed."), "setup missing");
        }
        return setup;
    }

    /// <inheritdoc/>
    public async Task<SetupOutcome> RunElevatedAsync(
        string setupPath, string arguments, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(setupPath);
        ArgumentNullException.ThrowIfNull(arguments);
        Process? process;
        try
        {
            process = Process.Start(new ProcessStartInfo(setupPath)
            {
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(setupPath) ?? string.Empty,
            });
        }
        catch (Win32Exception error) when (error.NativeErrorCode == ErrorCancelled)
        {
            Log.Info($"audio devices: UAC declined for {Path.GetFileName(setupPath)}");
            return SetupOutcome.Cancelled;
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Log.Warn($"audio devices: could not start {setupPath}: {error.Message}");
            throw new AudioDeviceSetupException(L10n.Get("The installer failed."), "setup failed to start", error);
        }
        using (process)
        {
            if (process is null)
                throw new AudioDeviceSetupException(L10n.Get("The installer failed."), "setup failed to start");
            await process.WaitForExitAsync(cancellationToken);
            Log.Info($"audio devices: {Path.GetFileName(setupPath)} exited with {ExitCode(process)}");
        }
        return SetupOutcome.Finished;
    }

    /// <inheritdoc/>
    public async Task<bool> DeviceAppearedAsync(
        string device, AudioDeviceKind kind, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(device);
        for (var check = 1; ; check++)
        {
            try
            {
                AudioDevices.FindVirtual(_listDevices().Where(endpoint => endpoint.Kind == kind).ToArray(), device);
                Log.Info($"audio devices: {device} appeared");
                return true;
            }
            catch (Exception error) when (
                error is AudioDeviceNotFoundException
                      or AmbiguousAudioDeviceException
                      or AudioServiceUnavailableException)
            {
                if (check == DeviceChecks)
                {
                    Log.Warn($"audio devices: {device} did not appear after the setup: {error.Message}");
                    return false;
                }
            }
            await Task.Delay(DeviceCheckInterval, _time, cancellationToken);
        }
    }

    /// <inheritdoc/>
    public void RestartWindows()
    {
        Log.Info("audio devices: restarting Windows");
        var shutdown = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "shutdown.exe");
        try
        {
            using var process = Process.Start(new ProcessStartInfo(shutdown, "/r /t 0 /d p:4:1")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            Log.Warn($"could not restart Windows: {error.Message}");
        }
    }

    /// <summary>
    /// The exit code, or a label when there is none to read: reading
    /// <see cref="Process.ExitCode"/> then would throw and abort a step the
    /// machine is still happy to finish.
    /// </summary>
    /// <param name="process">The finished setup.</param>
    private static string ExitCode(Process process)
    {
        try
        {
            return process.ExitCode.ToString(CultureInfo.InvariantCulture);
        }
        catch (InvalidOperationException)
        {
            return "an unknown code";
        }
    }
}
