/*
 * Runs a one-step setup of the virtual microphone and speaker, either by running the driver
 * installer the installer service already has or by downloading and elevating each missing package
 * in turn. SetUpAsync moves Stage through Downloading and Installing. It ends in Idle, or in
 * RestartNeeded when an installed package's device never appears. Fail records an error and
 * returns to Idle. Most bound properties are computed from Stage, the devices view model and the
 * installer's Driver, so NotifyText re-raises them whenever Stage or device state changes.
 * Download progress is posted to the UI thread before it updates Received and Total.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorlatix.App.Services;
using Dorlatix.Core;
using Dorlatix.Core.Audio;

namespace Dorlatix.App.ViewModels;

/// Audio devices: gets the driver, installs it, then sees whether Windows took it.
///
/// One step, whatever is missing: a list this machine hasn't got yet, or the
/// driver itself. The driver installs its own microphone and speaker, so
/// afterwards the list should be empty.
public sealed partial class AudioDeviceSetupViewModel : ObservableObject {
    private readonly DevicesViewModel _devices;
    private readonly IAudioDeviceInstaller _installer;
    private readonly ITelemetry _telemetry;
    private readonly IUiThread _ui;
    /// <summary>
    /// Packages installed during this object's lifetime. Offered leaves them out, and SetUpAsync
    /// waits for each one's device to appear, including packages installed by an earlier run.
    /// </summary>
    private readonly HashSet<CablePackage> _installed = [];

    public AudioDeviceSetupViewModel(
        DevicesViewModel devices, IAudioDeviceInstaller installer, ITelemetry telemetry, IUiThread ui
    ) {
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
        // Device presence feeds Offered, ShowBanner, CanSetUp and the texts, so every change there
        // re-raises them through NotifyText.
        devices.PropertyChanged += OnDevicesChanged;
    }

    [ObservableProperty] public partial AudioDeviceSetupStage Stage { get; private set; }

    [ObservableProperty] public partial string? Error { get; private set; }
    [ObservableProperty] public partial long Received { get; private set; }
    [ObservableProperty] public partial long Total { get; private set; }

    /// What finishing needs that this machine hasn't got, and isn't in a list already fetched.
    public IReadOnlyList<CablePackage> Offered {
        // With a driver installer present nothing is offered, because that path installs both
        // devices. Otherwise whatever Missing yields for the absent devices is offered until that
        // package has been installed in this session.
        get => HasDriver ? [] : CablePackages.Missing(_devices.VirtualMicrophonePresent, _devices.VirtualSpeakerPresent)
                                              .Except(_installed).ToArray();
    }

    /// The strip at the top of the screen.
    public bool ShowBanner =>
        Stage == AudioDeviceSetupStage.RestartNeeded || !_devices.VirtualDevicesPresent;

    public bool RestartPending =>
        Stage is AudioDeviceSetupStage.RestartNeeded or AudioDeviceSetupStage.RestartLater;

    /// <summary>
    /// Allowed only from Idle. On the driver path it is allowed while the virtual devices aren't
    /// present; otherwise it is allowed only while some package is still offered.
    /// </summary>
    public bool CanSetUp =>
        Stage == AudioDeviceSetupStage.Idle && (HasDriver ? !_devices.VirtualDevicesPresent
                                                          : Offered.Count > 0);

    public bool ShowRestart => Stage == AudioDeviceSetupStage.RestartNeeded;

    public string Title => Stage switch {
        AudioDeviceSetupStage.Downloading => L10n.Get("Downloading audio devices…"),
        AudioDeviceSetupStage.Installing => L10n.Get("Installing…"),
        AudioDeviceSetupStage.RestartNeeded or AudioDeviceSetupStage.RestartLater =>
            L10n.Get("Restart Windows to finish setting up audio devices"),
        _ => HasDriver ? L10n.Get("Audio driver not installed")
                       : L10n.Get("Dorlatix audio devices are missing"),
    };

    public string Message => Stage switch {
        AudioDeviceSetupStage.Downloading =>
            Total > 0 ? L10n.Format("%@ of %@", UpdateViewModel.Megabytes(Received),
                                    UpdateViewModel.Megabytes(Total))
                      : UpdateViewModel.Megabytes(Received),
        AudioDeviceSetupStage.Installing =>
            HasDriver ? string.Empty
                      : L10n.Get("Windows may ask for permission to install. Then click Install Driver in the window that opens."),
        AudioDeviceSetupStage.Idle =>
            Error ?? (HasDriver
                       ? L10n.Get("Dorlatix needs its virtual microphone and speaker. Windows may ask for permission to install.")
                       : _devices.VirtualDevicesStatus),
        _ => string.Empty,
    };

    public bool ShowProgress =>
        Stage is AudioDeviceSetupStage.Downloading or AudioDeviceSetupStage.Installing;

    public bool ShowContent => CanSetUp || ShowRestart || ShowProgress;
    /// <summary>
    /// The bar is indeterminate while installing, and while downloading without a known total size.
    /// </summary>
    public bool ProgressIndeterminate => Stage != AudioDeviceSetupStage.Downloading || Total <= 0;

    /// <summary>
    /// Capped at 100 in case more bytes arrive than the reported total. For example, 30 of 120
    /// bytes gives 25.
    /// </summary>
    public double ProgressPercent =>
        Total > 0 ? Math.Min(100, 100.0 * Received / Total) : 0;

    /// Gets the driver, installs it, and checks.
    [RelayCommand]
    public async Task SetUpAsync(CancellationToken cancellationToken) {
        Error = null;

        // The installer may report progress from another thread, so each report is posted to the
        // UI thread before it touches bound properties.
        ProgressCallback onProgress = (received, total) =>
            _ui.Post(() => OnProgress(received, total));

        try {
            var driver = _installer.Driver;
            // Offered is evaluated once into an array, so adding to _installed inside the loop
            // doesn't disturb the iteration.
            if (driver is null) {
                foreach (var package in Offered) {
                    Stage = AudioDeviceSetupStage.Downloading;
                    var setup = await _installer.DownloadAsync(package, onProgress.Invoke, cancellationToken);
                    Stage = AudioDeviceSetupStage.Installing;
                    // A cancelled elevation prompt stops the whole run. Packages finished before
                    // it stay in _installed and aren't offered again.
                    if (await _installer.RunElevatedAsync(setup, package.Arguments, cancellationToken) == SetupOutcome.Cancelled) {
                        Fail(L10n.Get("Installation was cancelled."), "installation cancelled", cancelled: true);
                        return;
                    }
                    _installed.Add(package);
                    // Offered has just shrunk, so the texts and CanSetUp are refreshed.
                    NotifyText();
                }
            } else {
                await InstallDriverAsync(driver, cancellationToken);
                return;
            }
        } catch (AudioDeviceSetupException exception) {
            Fail(exception.Message, exception.Reason, false);
            return;
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            Stage = AudioDeviceSetupStage.Idle;
            return;
        }

        Log.Info("audio devices: installed, waiting for Windows to take them");
        // Starts true, so an empty _installed ends in Idle. Because of &=, every package is still
        // awaited, but one missing device is enough to ask for a restart.
        var appeared = true;
        try {
            foreach (var package in _installed) {
                appeared &= await _installer.DeviceAppearedAsync(package.Device, package.Kind, cancellationToken);
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            Stage = AudioDeviceSetupStage.Idle;
            return;
        }

        _devices.Refresh();
        _telemetry.Track("Audio Install Completed", new Dictionary<string, object> {
            ["microphone"] = _devices.VirtualMicrophonePresent,
            ["speaker"] = _devices.VirtualSpeakerPresent,
        });

        // For example, if the microphone appears but the speaker doesn't, appeared is false and
        // the stage becomes RestartNeeded.
        Stage = appeared ? AudioDeviceSetupStage.Idle : AudioDeviceSetupStage.RestartNeeded;
    }

    /// Runs the driver's own installer: what Windows offers instead of a restart.
    private async Task InstallDriverAsync(DriverSetup driver, CancellationToken cancellationToken) {
        Stage = AudioDeviceSetupStage.Installing;
        Log.Info($"audio devices: running {driver.SetupPath} {driver.InstallArguments}");

        try {
            var outcome = await _installer.RunElevatedAsync(
                driver.SetupPath, driver.InstallArguments, cancellationToken);
            if (outcome == SetupOutcome.Cancelled) {
                Fail(L10n.Get("Installation was cancelled."), "installation cancelled", cancelled: true);
                return;
            }

            // Exit code 0 doesn't mean Windows has taken it yet.
            var appeared = await _installer.DeviceAppearedAsync("Dorlatix Microphone", AudioDeviceKind.Recording, cancellationToken);
            if (appeared) {
                appeared = await _installer.DeviceAppearedAsync("Dorlatix Speaker", AudioDeviceKind.Playback, cancellationToken);
            }

            // Refreshed before the result is judged, so device state reflects whatever did appear
            // even when the run fails.
            _devices.Refresh();
            if (!appeared) {
                Fail(L10n.Get("The installer failed."), "device not found", cancelled: false);
                return;
            }
        } catch (AudioDeviceSetupException exception) {
            Fail(exception.Message, exception.Reason, false);
            return;
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            Stage = AudioDeviceSetupStage.Idle;
            return;
        }

        Log.Info("audio devices: the driver is installed");
        _telemetry.Track("Driver Install Completed", null);
        Stage = AudioDeviceSetupStage.Idle;
    }

    [RelayCommand]
    public void RestartNow() => _installer.RestartWindows();

    /// Stays until the next launch, so a restart isn't asked for again on every visit.
    [RelayCommand]
    public void Later() => Stage = AudioDeviceSetupStage.RestartLater;

    private void OnProgress(long received, long total) {
        Received = received;
        Total = total;
    }

    /// <summary>
    /// Logs and tracks the reason, shows the message through Error, which Message displays while
    /// Idle, and returns to Idle so setup can be tried again.
    /// </summary>
    private void Fail(string message, string reason, bool cancelled) {
        Log.Warn($"audio devices: setup stopped: {reason}");
        _telemetry.Track("Driver Install Failed", new Dictionary<string, object> {
            ["reason"] = reason,
            ["cancelled"] = cancelled,
        });
        Error = message;
        Stage = AudioDeviceSetupStage.Idle;
    }

    private void OnDevicesChanged(object? sender, PropertyChangedEventArgs e) => NotifyText();

    /// <summary>
    /// Stage feeds nearly every computed property and the command's can-execute state, so both are
    /// re-raised together.
    /// </summary>
    partial void OnStageChanged(AudioDeviceSetupStage value) {
        NotifyText();
        SetUpCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Error only changes Message, and only in Idle.
    /// </summary>
    partial void OnErrorChanged(string? value) => OnPropertyChanged(nameof(Message));

    partial void OnReceivedChanged(long value) => NotifyProgress();
    partial void OnTotalChanged(long value) => NotifyProgress();

    private void NotifyProgress() {
        OnPropertyChanged(nameof(Message));
        OnPropertyChanged(nameof(ProgressIndeterminate));
        OnPropertyChanged(nameof(ProgressPercent));
    }

    /// <summary>
    /// Computed properties raise no change notifications of their own. Any new bound property
    /// derived from Stage or device state has to be listed here, or the view won't refresh it.
    /// </summary>
    private void NotifyText() {
        foreach (var name in new[] {
                     nameof(Offered), nameof(ShowBanner), nameof(RestartPending), nameof(CanSetUp),
                     nameof(ShowRestart), nameof(Title), nameof(Message), nameof(ShowProgress),
                     nameof(ShowContent), nameof(ProgressIndeterminate)
                 }) {
            OnPropertyChanged(name);
        }
    }

    /// Whether the driver's own installer can be run instead of downloading.
    public bool HasDriver => _installer.Driver is not null;

    public string SetUpLabel => HasDriver ? L10n.Get("Install Driver") : L10n.Get("Set up audio devices");
}
