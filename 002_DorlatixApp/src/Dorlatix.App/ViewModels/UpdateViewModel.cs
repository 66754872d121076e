/*
 * Turns the updater's state into the home-screen banner and the install panel, and sends the
 * panel's buttons back to the updater. It keeps no copy of that state: every text and flag reads
 * `_updater.State` when asked, so `Refresh` only has to announce that all of them may have
 * changed. It does this whenever the updater reports a change, or the call starts or stops.
 * `PanelOpen` is the view model's only state of its own; the commands open the panel, and `Close`
 * or a return to `Idle` shuts it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorlatix.App.Services;

namespace Dorlatix.App.ViewModels;

/// <summary>The update banner and its install panel.</summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    private readonly Updater _updater;
    private readonly CallViewModel _call;

    public UpdateViewModel(Updater updater, CallViewModel call)
    {
        _updater = updater ?? throw new ArgumentNullException(nameof(updater));
        _call = call ?? throw new ArgumentNullException(nameof(call));
        // The event's sender and arguments are ignored; any change re-announces every derived
        // property, because each one reads the current state anyway.
        updater.StateChanged += (_, _) => Refresh();
        call.PropertyChanged += OnCallChanged;
    }

    private UpdateState State => _updater.State;
    private string Version => State.Release?.Version ?? string.Empty;

    // -- The home-screen banner ----------------------------------------------

    /// <summary>Shown whenever there's an update to act on — or to watch happen.</summary>
    public bool ShowBanner => State.Release is not null && State.Stage != UpdateStage.Checking;

    /// <summary>
    /// `Available`, `Ready` and any other stage fall through to the default, which is the only text
    /// that depends on the call, so `OnCallChanged` has to refresh it.
    /// </summary>
    public string BannerText => State.Stage switch
    {
        // Once the work has begun, say what's happening.
        UpdateStage.Downloading => L10n.Format("Downloading Dorlatix %@…", Version),
        UpdateStage.Verifying or UpdateStage.Installing => L10n.Format("Installing Dorlatix %@…", Version),
        UpdateStage.Relaunching => L10n.Get("Restarting…"),
        UpdateStage.Failed => L10n.Format("Dorlatix %@ — update failed", Version),
        _ => _call.IsRunning
            ? L10n.Format("Dorlatix %@ is available — finish your call to install", Version)
            : L10n.Format("Dorlatix %@ is available", Version),
    };

    /// <summary>What clicking the banner does.</summary>
    public string BannerAction => _updater.IsBusy ? L10n.Get("Show") : L10n.Get("Update");

    /// <summary>Its tooltip.</summary>
    public string BannerHelp => L10n.Format("Download and install Dorlatix %@", Version);

    /// <summary>
    /// `SetProperty` raises `PropertyChanged` only when the value actually changes, so repeated
    /// opens cost nothing.
    /// </summary>
    public bool PanelOpen
    {
        get => _panelOpen;
        private set => SetProperty(ref _panelOpen, value);
    }
    private bool _panelOpen;

    // -- The install panel ----------------------------------------------------

    public string Title => State.Stage switch
    {
        UpdateStage.Checking => L10n.Get("Checking for updates…"),
        UpdateStage.UpToDate => L10n.Get("You're up to date"),
        UpdateStage.Available => L10n.Format("Dorlatix %@ is ready to download", Version),
        UpdateStage.Downloading => L10n.Get("Downloading update…"),
        UpdateStage.Verifying => L10n.Get("Verifying update…"),
        UpdateStage.Ready => _call.IsRunning
            ? L10n.Format("Dorlatix %@ is available — finish your call to install", Version)
            : L10n.Format("Dorlatix %@ is available", Version),
        UpdateStage.Installing => L10n.Get("Installing update…"),
        UpdateStage.Relaunching => L10n.Get("Restarting Dorlatix…"),
        UpdateStage.Failed => State.Release is null ? L10n.Get("Couldn't check for updates") : L10n.Get("Update failed"),
        _ => string.Empty,
    };

    /// <summary>The release notes, or what's happening while it's happening.</summary>
    public string Detail => State.Stage switch
    {
        UpdateStage.UpToDate => L10n.Format("Dorlatix %@ is the latest version.", _updater.CurrentVersion),
        UpdateStage.Available => State.Release?.Notes ?? string.Empty,
        UpdateStage.Downloading => State.Total > 0
            ? L10n.Format("%@ of %@", Megabytes(State.Received), Megabytes(State.Total))
            : Megabytes(State.Received),
        UpdateStage.Verifying => L10n.Get("Checking the file's signature."),
        UpdateStage.Installing => L10n.Get("Windows may ask for permission to install."),
        UpdateStage.Relaunching => L10n.Get("Dorlatix will reopen in a moment."),
        UpdateStage.Failed => State.Message ?? string.Empty,
        _ => string.Empty,
    };

    /// <summary>A download wants a determinate bar; the rest want a spinner.</summary>
    public bool ShowProgress => State.Stage is UpdateStage.Checking or UpdateStage.Downloading
        or UpdateStage.Verifying or UpdateStage.Installing or UpdateStage.Relaunching;

    /// <summary>
    /// A spinner is shown unless a download reports its size. With `Total` of 0 the bar spins while
    /// `Detail` shows only the bytes received, for example "4.2 MB" for 4,200,000 bytes, since
    /// `Megabytes` divides by a decimal million.
    /// </summary>
    public bool ProgressIndeterminate => State.Stage != UpdateStage.Downloading || State.Total <= 0;

    /// <summary>0–100, for the determinate bar.</summary>
    public double ProgressPercent => State.Total > 0 ? Math.Min(100, 100.0 * State.Received / State.Total) : 0;

    /// <summary>
    /// Cancelling is offered only while downloading; the verifying, installing and relaunching
    /// stages offer no way out.
    /// </summary>
    public bool CanCancel => State.Stage == UpdateStage.Downloading;

    /// <summary>"Update Now" downloads; once it's here, the same button installs.</summary>
    public bool CanUpdate => State.Stage is UpdateStage.Available or UpdateStage.Ready;

    /// <summary>
    /// `RetryAsync` decides whether this repeats a check or an update.
    /// </summary>
    public bool CanRetry => State.Stage == UpdateStage.Failed;

    /// <summary>Never mid-download or mid-install, where closing hides a result.</summary>
    public bool CanClose => !_updater.IsBusy && State.Stage != UpdateStage.Checking;

    /// <summary>The right-hand footer text — only the two states that resolve themselves.</summary>
    public string FooterStatus => State.Stage switch
    {
        UpdateStage.Checking => L10n.Get("Checking…"),
        UpdateStage.UpToDate => L10n.Get("You're up to date"),
        _ => string.Empty,
    };

    /// <summary>"4.2 MB", for a line that reports them in pairs.</summary>
    public static string Megabytes(long bytes) => L10n.Format("%.1f MB", bytes / 1_000_000.0);

    // -- Commands -------------------------------------------------------------

    [RelayCommand]
    private Task CheckAsync()
    {
        // The panel opens first, so a user who clicks while work is already running still sees its
        // progress.
        PanelOpen = true;
        // While the updater is busy this starts no second check and returns a task that has
        // already completed.
        return _updater.IsBusy ? Task.CompletedTask : _updater.CheckAsync(userInitiated: true);
    }

    [RelayCommand]
    private Task UpdateAsync()
    {
        PanelOpen = true;
        // One button serves both steps: from `Ready` it installs, and otherwise it downloads.
        // `CanUpdate` limits this to `Available` or `Ready`.
        return State.Stage == UpdateStage.Ready ? _updater.InstallAsync() : _updater.DownloadAsync();
    }

    [RelayCommand]
    private void OpenBanner()
    {
        PanelOpen = true;
        // When the updater is busy, clicking only reveals the panel, which matches `BannerAction`
        // reading "Show". Otherwise it acts as "Update".
        if (!_updater.IsBusy)
        {
            // Going through the generated command rather than calling `UpdateAsync` directly lets
            // the command track its own execution; the returned task is deliberately not awaited.
            _ = UpdateCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// With no release known, the failure came from checking ("Couldn't check for updates"), so
    /// checking runs again; otherwise the download or install is retried.
    /// </summary>
    [RelayCommand]
    private Task RetryAsync() => State.Release is null ? CheckAsync() : UpdateAsync();

    [RelayCommand]
    private void Cancel() => _updater.Cancel();

    [RelayCommand]
    private void Close()
    {
        // The panel is hidden here as well as through `Refresh`, because `Dismiss` may not move
        // the updater to `Idle`.
        PanelOpen = false;
        _updater.Dismiss();
    }

    private void OnCallChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The texts mention a running call, so refresh when it starts or ends.
        if (e.PropertyName == nameof(CallViewModel.IsRunning))
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        // `Title` and `Detail` are empty at `Idle`, so an open panel would otherwise show nothing.
        if (State.Stage == UpdateStage.Idle)
        {
            PanelOpen = false;
        }
        // This list must name every derived property; a property left out would keep showing its
        // old value. `PanelOpen` is absent because its setter raises its own notification.
        foreach (var name in new[]
        {
            nameof(ShowBanner), nameof(BannerText), nameof(BannerAction), nameof(BannerHelp),
            nameof(Title), nameof(Detail), nameof(ShowProgress), nameof(ProgressIndeterminate),
            nameof(ProgressPercent), nameof(CanCancel), nameof(CanUpdate), nameof(CanRetry),
            nameof(CanClose), nameof(FooterStatus),
        })
        {
            OnPropertyChanged(name);
        }
    }
}
