using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Dorlatix.App.Services;
using Dorlatix.App.Views;
using Dorlatix.App.Views.Onboarding;
using Dorlatix.Core;
using Dorlatix.Core.Api;

namespace Dorlatix.App;

public partial class App : Application
{
    /// <summary>Opens the window on the settings page instead of the call page.</summary>
    public const string OnboardSwitch = "--onboard";

    /// <summary>
    /// Checks for an update at once and applies one that is available, instead of
    /// starting the automatic checks.
    /// </summary>
    public const string UpdateNowSwitch = "--update-now";

    /// <summary>
    /// Each of the two waits in QuitAsync that race against this ends after at most this long. A
    /// hung onboarding leave and a hung call stop together hold the exit for at most 20 seconds.
    /// </summary>
    private static readonly TimeSpan QuitTimeout = TimeSpan.FromSeconds(10);

    private readonly AppInstance _instance;

    private FileLog? _log;
    private IHost? _host;
    private ViewModels.MainViewModel? _main;
    private MainWindow? _window;
    private OnboardingWindow? _onboarding;
    private TrayIcon? _tray;
    private Core.Audio.AudioDeviceObserver? _observer;
    private Telemetry? _telemetry;
    /// <summary>
    /// Set once by QuitAsync and never cleared. It stops a second quit and lets the Closing
    /// handlers allow the close.
    /// </summary>
    private bool _quitting;

    public App(AppInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        _instance = instance;

        // A launch switch overrides the theme, so the UI can be checked under both themes.
        if (ThemeOverride(Environment.GetCommandLineArgs()) is { } theme)
        {
            RequestedTheme = theme;
        }

        InitializeComponent();

        UnhandledException += (_, e) => Log.Error($"unhandled: {e.Exception}");
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The sink is set first, so the host build and everything after it reach the log file.
        _log = new FileLog(AppPaths.Log, FileLog.MaxBytes);
        Log.Sink = _log.Write;
        Log.Info($"Dorlatix starting (pid {Environment.ProcessId}, API {ApiOrigin.Current})");

        ProtocolRegistration.EnsureRegistered(Environment.ProcessPath ?? "Dorlatix.exe");

        var dispatcher = DispatcherQueue.GetForCurrentThread();
        _host = AppHost.Build(dispatcher);

        var store = _host.Services.GetRequiredService<SettingsStore>();

        // Strings before the first window: the title, the transcript error, the tray.
        L10n.Language = AppLanguage.Resolve(store.Current.MyLanguage, System.Globalization.CultureInfo.CurrentUICulture);
        L10n.Lookup = ResourceStrings.Create(L10n.Language);

        // The log names the version of the copy that wrote it and the language of its strings.
        Log.Info($"Dorlatix {AppVersion.Display}, strings in {L10n.Language}");

        // The install id, on disk before anything else reads it. A copy that had to make
        // one is new on this device, and telemetry is told so.
        store.EnsureInstallId(out var firstLaunch);

        _telemetry = _host.Services.GetRequiredService<Telemetry>();
        _telemetry.Open(firstLaunch, _host.Services.GetRequiredService<InstallIdentity>().DownloadId);

        _main = _host.Services.GetRequiredService<ViewModels.MainViewModel>();
        _host.Services.GetRequiredService<LanguageRelaunch>().RelaunchRequested += (_, _) => RelaunchAsync();
        _window = new MainWindow(_main, store);

        _window.AppWindow.Closing += OnClosing;
        // Hiding the window stops the account polling, and showing it starts polling again.
        _window.VisibilityChanged += (_, e) => SetPolling(e.Visible);
        _window.QuitRequested += (_, _) => QuitAsync();

        _tray = new TrayIcon(
            _main.Call,
            ShowWindow,
            ShowRecordings,
            ShowReferral,
            () => QuitAsync());

        // Without an observer the device list is not refreshed on changes.
        _observer = AppHost.TryGetObserver(_host.Services);
        if (_observer is not null)
        {
            // Changed is moved onto the UI thread before the device list is refreshed.
            _observer.Changed += (_, _) => dispatcher.TryEnqueue(_main.Devices.Refresh);
        }

        // A second launch of the app reaches OnActivated on this instance.
        _instance.Activated += (_, e) => dispatcher.TryEnqueue(() => OnActivated(e.CommandLine()));

        // The first launch's own command line goes through the same path as a redirected one.
        // Environment.CommandLine is used when the activation gives none.
        _main.HandleActivation(_instance.GetActivatedEventArgs().CommandLine() ?? Environment.CommandLine);

        StartUpdater(_host.Services.GetRequiredService<Updater>());

        var onboard = Environment.GetCommandLineArgs()
            .Contains(OnboardSwitch, StringComparer.OrdinalIgnoreCase);

        // This is not awaited, so onboarding or the main window shows without waiting for
        // initialization.
        _main.InitializeAsync();

        // Onboarding comes first when the switch asks for it or it was never completed.
        if (onboard || !store.Current.OnboardingCompleted)
        {
            ShowOnboarding();
        }
        else
        {
            _window.Activate();
            SetPolling(true);
        }
    }

    private void ShowOnboarding()
    {
        // A repeat call only brings the open onboarding forward. Without a host, nothing is built.
        if (_host is null || _onboarding is not null)
        {
            _onboarding?.Activate();
            return;
        }

        Log.Info("onboarding shown");

        // The main window stays hidden while onboarding is shown.
        _window?.AppWindow.Hide();

        var viewModel = _host.Services.GetRequiredService<ViewModels.OnboardingViewModel>();
        var window = new OnboardingWindow(viewModel);
        _onboarding = window;

        // Enqueued rather than inline: the view model raises this on its own thread,
        // mid-command.
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        viewModel.Finished += (_, _) => dispatcher.TryEnqueue(() =>
        {
            // A Finished from a window that is no longer the current onboarding is ignored. The
            // field is cleared before Close, so this window's Closing handler lets the close
            // through instead of quitting.
            if (ReferenceEquals(_onboarding, window))
            {
                Log.Info("onboarding finished");
                _onboarding = null;
                window.Close();
                OnOnboardingFinished();
            }
        });

        window.AppWindow.Closing += (sender, args) =>
        {
            // The close goes through during a quit, or after Finished has cleared the reference.
            if (!ReferenceEquals(_onboarding, window) || _quitting)
            {
                return;
            }

            // Closing this window quits the app, and the quit says it came from the window.
            args.Cancel = true;
            _ = QuitAsync(via: "window_closed");
        };
        // The view model lives exactly as long as its window.
        window.Closed += (_, _) => viewModel.Dispose();

        window.Activate();
        viewModel.OpenAsync();
    }

    private void OnOnboardingFinished()
    {
        if (_host is null)
        {
            return;
        }

        _host.Services.GetRequiredService<LanguageRelaunch>().ReopenOrShow(() =>
        {
            // The device list is refreshed before the window shows it.
            _main?.Devices.Refresh();
            ShowWindow();
        });
    }

    private void StartUpdater(Updater updater)
    {
        // The updater quits through QuitAsync, so the call and the log are closed first.
        updater.QuitRequested += (_, _) => QuitAsync("quit");

        // Set on the launch: the new copy checks for the update at once instead of
        // starting the automatic checks.
        if (Environment.GetCommandLineArgs()
            .Contains(UpdateNowSwitch, StringComparer.OrdinalIgnoreCase))
        {
            _ = UpdateNowAsync(updater);
            return;
        }

        updater.StartAutomaticChecks();
    }

    // Checks now, and applies an update that is available.
    private async Task UpdateNowAsync(Updater updater)
    {
        await updater.CheckAsync(true);
        // With no update available, nothing more happens, and the automatic checks were not
        // started on this launch.
        if (updater.State.Stage == UpdateStage.Available && _main is not null)
        {
            await _main.Update.UpdateCommand.ExecuteAsync(null);
        }
    }

    // Starts a new copy that waits for this process to exit, then quits this one.
    private async Task RelaunchAsync()
    {
        var path = Environment.ProcessPath;
        if (path is null)
        {
            return;
        }

        Log.Info($"reopening in {_host?.Services.GetRequiredService<LanguageRelaunch>().Next}");
        // For pid 4242 the new copy gets "--wait-for 4242". Without the wait, it would find this
        // instance still registered under InstanceKey and redirect to it.
        var info = new System.Diagnostics.ProcessStartInfo(path, $"{Program.WaitForSwitch} {Environment.ProcessId}")
        {
            UseShellExecute = false,
        };
        // The handle is released at once, and the new copy is not waited for.
        using (System.Diagnostics.Process.Start(info)) { }

        // Quit, not Exit: the call is stopped and the log closed before the process goes.
        await QuitAsync();
    }

    private void ShowRecordings()
    {
        _main?.ShowRecordingsCommand.Execute(null);
        ShowWindow();
    }

    // The referral, from the tray: the dialog opened and the window shown.
    private void ShowReferral()
    {
        _main?.OpenReferralFromMenu();
        ShowWindow();
    }

    // Hidden or closed, the window does not ask and the tick does not run.
    private void SetPolling(bool visible)
    {
        _main?.SetVisible(visible);
        if (visible)
        {
            _main?.Account.StartPolling();
        }
        else
        {
            _main?.Account.StopPolling();
        }
    }

    /// <summary>The theme <c>--theme</c> names, if the launch set one.</summary>
    private static ApplicationTheme? ThemeOverride(string[] args)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, "--theme", StringComparison.OrdinalIgnoreCase));
        // The switch needs a value after it, so "--theme dark" gives Dark. A missing or unknown
        // value gives null and keeps the default theme.
        return i >= 0 && i + 1 < args.Length
            ? args[i + 1].ToUpperInvariant() switch
            {
                "LIGHT" => ApplicationTheme.Light,
                "DARK" => ApplicationTheme.Dark,
                _ => null,
            }
            : null;
    }

    private void OnActivated(string commandLine)
    {
        // A second launch shows the window, then hands over its command line.
        ShowWindow();
        _main?.HandleActivation(commandLine);
    }

    private void ShowWindow()
    {
        if (_onboarding is not null)
        {
            // While onboarding runs, it is shown instead of the main window.
            _onboarding.Activate();
            return;
        }

        if (_window is null)
        {
            return;
        }

        // Show reveals a hidden window; Activate takes focus.
        _window.AppWindow.Show();
        _window.Activate();
        SetPolling(true);
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_quitting)
        {
            return;
        }

        // The close is cancelled in every case, so outside a quit this window never closes itself.
        args.Cancel = true;

        if (_main?.Call.IsRunning ?? false)
        {
            Log.Info("window closed during a call: hidden, the call keeps running");
            sender.Hide(); // The tray stays, so the window can be shown again.
            return;
        }

        _ = QuitAsync();
    }

    /// <summary>
    /// Disconnect the call before the app goes. The app does not exit until the audio is
    /// released; after the timeout it exits regardless. The call record and the log's
    /// books are closed before the exit, so a quit the process survives still records.
    /// </summary>
    private async Task QuitAsync(string via = "quit")
    {
        if (_quitting)
        {
            return;
        }
        // This is set before the first await, so a quit requested during the waits returns at
        // once.
        _quitting = true;
        Log.Info("quitting");
        _main?.Quitting();

        // Onboarding is left before the call is stopped.
        var onboarding = _onboarding;
        if (onboarding is not null)
        {
            Log.Info($"onboarding dismissed ({via})");
            // The leave gets at most QuitTimeout, and the window is closed whether it finished or
            // not.
            await Task.WhenAny(onboarding.ViewModel.LeaveAsync(via), Task.Delay(QuitTimeout));
            onboarding.Close();
        }

        if (_main is not null)
        {
            // The app goes on to exit even if the call has not released the audio by the timeout.
            await Task.WhenAny(_main.Call.StopAsync(), Task.Delay(QuitTimeout));
        }

        if (_telemetry is not null)
        {
            await _telemetry.QuitAsync();
        }

        _tray?.Dispose();
        _host?.Dispose();
        _window?.Close();
        Log.Info("bye");

        // Nothing more is written to the log file once it is disposed.
        Log.Sink = _ => { };
        _log?.Dispose();
        Exit();
    }
}
