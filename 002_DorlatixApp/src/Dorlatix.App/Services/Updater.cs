using System.Net.Http.Headers;
using Dorlatix.App.ViewModels;
using Dorlatix.Core;

namespace Dorlatix.App.Services;

/// <summary>
/// Checks the release feed, downloads and verifies the package, installs it,
/// and relaunches. The package's SHA-256 is verified before anything reaches
/// <c>msiexec</c>.
/// </summary>
public sealed class Updater : IDisposable {
    /// <summary>How long the running app waits before its first check.</summary>
    public static readonly TimeSpan LaunchDelay = TimeSpan.FromSeconds(5);

    /// <summary>How often a running app checks again.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private static readonly TimeSpan FeedTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;
    private readonly UpdaterOptions _options;
    private readonly IUpdateInstaller _installer;
    private readonly IUiThread _ui;
    private readonly TimeProvider _time;
    private readonly Func<bool> _isCallRunning;

    private ITimer? _timer;
    private CancellationTokenSource? _download;
    private string? _verifiedPath;

    public Updater(HttpClient http, UpdaterOptions options, IUpdateInstaller installer, IUiThread ui, TimeProvider time,
        Func<bool> isCallRunning) {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _isCallRunning = isCallRunning ?? throw new ArgumentNullException(nameof(isCallRunning));
    }

    public UpdateState State { get; private set; } = new(UpdateStage.Idle);

    public string CurrentVersion => _options.CurrentVersion;

    /// <summary>A download, verification or install is under way.</summary>
    public bool IsBusy => State.Stage is UpdateStage.Downloading or UpdateStage.Verifying or UpdateStage.Installing
        or UpdateStage.Relaunching;

    /// <summary>
    /// Fired whenever <see cref="State"/> changes.
    /// </summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// Raised once the installer has taken over and the app should exit.
    /// </summary>
    public event EventHandler? QuitRequested;

    /// <summary>
    /// Checks after <see cref="LaunchDelay"/> and then every
    /// <see cref="CheckInterval"/>, posting each check to the UI thread.
    /// </summary>
    public void StartAutomaticChecks() {
        _timer?.Dispose();
        _timer = _time.CreateTimer(_ => _ui.Post(() => _ = CheckAsync(userInitiated: false)), null, LaunchDelay, CheckInterval);
    }

    public async Task CheckAsync(bool userInitiated, CancellationToken cancellationToken = default) {
        if (IsBusy || State.Stage is UpdateStage.Checking or UpdateStage.Ready) return;

        var previous = State;
        Set(new UpdateState(UpdateStage.Checking, previous.Release));

        try {
            // Our own deadline: a feed that holds the connection open would
            // otherwise stall forever, and further checks would be rejected
            // until the app restarts.
            using var deadline = new CancellationTokenSource(FeedTimeout, _time);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
            // Re-fetched every time so a fix reaches the people already out,
            // not only the ones launching after it was published.
            var stamp = _time.GetUtcNow().ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
            var separator = string.IsNullOrEmpty(_options.Feed!.Query) ? "?" : "&";
            using var request = Request(new Uri(_options.Feed + separator + "t=" + stamp));
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            using var response = await _http.SendAsync(request, timeout.Token);
            if (!response.IsSuccessStatusCode) throw new HttpRequestException($"update feed answered {(int) response.StatusCode}");
            var body = await response.Content.ReadAsStringAsync(timeout.Token);
            var release = UpdateRelease.Parse(body) ?? throw new HttpRequestException("update feed unreadable");

            if (AppVersion.Compare(release.Version, CurrentVersion) > 0) {
                Log.Info("update available: " + release.Version + " > " + CurrentVersion);
                Set(new UpdateState(UpdateStage.Available, release));
            } else {
                Set(userInitiated ? new UpdateState(UpdateStage.UpToDate) : new UpdateState(UpdateStage.Idle));
            }
        } catch (Exception error) {
            Log.Warn("update check failed: " + error.Message);
            Set(userInitiated
                ? new UpdateState(UpdateStage.Failed, null, Message: error.Message)
                : previous.Stage == UpdateStage.Available
                    // A failed background check knows nothing; keep what we
                    // knew rather than blanking the card.
                    ? previous
                    : new UpdateState(UpdateStage.Idle));
        }
    }

    /// <summary>Forgets an offer the person declined.</summary>
    /// <remarks>
    /// A ready package is kept: it is verified and stays ready to install.
    /// </remarks>
    public void Dismiss() {
        if (IsBusy) return;
        Set(State is { Stage: UpdateStage.Ready } ready ? ready
            : State is { Stage: not UpdateStage.Available, Release: { } available } ? new UpdateState(UpdateStage.Available, available)
            : new UpdateState(UpdateStage.Idle));
    }

    public void Dispose() {
        _timer?.Dispose();
        _download?.Cancel();
        _download?.Dispose();
    }

    private HttpRequestMessage Request(Uri uri) {
        var message = new HttpRequestMessage(HttpMethod.Get, uri);
        message.Headers.UserAgent.Add(new ProductInfoHeaderValue("Dorlatix", CurrentVersion));
        return message;
    }

    private void Set(UpdateState state) {
        State = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Downloads and verifies the offered package. Nothing is kept until
    /// the bytes hash correctly, and a mismatch deletes what was written.
    /// </summary>
    public async Task DownloadAsync(CancellationToken cancellationToken = default) {
        if (IsBusy || State.Release is not { } release) return;
        // Already verified? Install the same bytes again rather than fetching.
        if (_verifiedPath is { } verified && File.Exists(verified) && verified == PathFor(release)) {
            await ReadyAsync(release, verified);
            return;
        }

        _download?.Dispose();
        _download = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _download.Token;

        var path = PathFor(release);
        Set(new UpdateState(UpdateStage.Downloading, release, 0, release.Size ?? 0));
        Log.Info($"downloading update {release.Version} from {release.Url}");

        try {
            using var request = Request(release.Url);
            if (!await VerifiedDownload.SaveAsync(_http, request, path, release.Sha256, release.Size ?? 0,
                    (received, total) => Set(new UpdateState(UpdateStage.Downloading, release, received, total)),
                    () => Set(new UpdateState(UpdateStage.Verifying, release, 0, 0)),
                    token)) {
                Fail(release, L10n.Get("The downloaded file did not match its checksum."));
                return;
            }
            _verifiedPath = path;
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
            Set(new UpdateState(UpdateStage.Available, release));
            return;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            Fail(release, L10n.Format("Could not save the update: %@", error.Message));
            return;
        } catch (Exception error) {
            Fail(release, L10n.Format("Download failed: %@", error.Message));
            return;
        }

        await ReadyAsync(release, path);
    }

    /// <summary>
    /// Asks the running download to stop.
    /// </summary>
    public void Cancel() => _download?.Cancel();

    /// <summary>
    /// Starts the verified installer and asks the app to quit so the files can
    /// be replaced. Refuses while a call is running.
    /// </summary>
    public Task InstallAsync() {
        if (State.Release is not { } release || _verifiedPath is not { } path || IsBusy) return Task.CompletedTask;
        if (_isCallRunning()) {
            Log.Info("update install refused: a call is running");
            Fail(release, L10n.Get("Finish your call, then run the update again."));
            return Task.CompletedTask;
        }

        Set(new UpdateState(UpdateStage.Installing, release));
        if (_options.DryRun) {
            // Verified, but never handed to msiexec; the card goes back to
            // offering the release.
            Log.Info($"update dry run: verified {path}; not installing");
            Set(new UpdateState(UpdateStage.Available, release));
            return Task.CompletedTask;
        }
        try {
            _installer.Install(path);
        } catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException) {
            Fail(release, error.Message.Length > 0 ? error.Message : L10n.Get("The installer failed."));
            return Task.CompletedTask;
        }

        Log.Info($"update {release.Version} handed to msiexec; quitting");
        Set(new UpdateState(UpdateStage.Relaunching, release));
        QuitRequested?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    private Task ReadyAsync(UpdateRelease release, string path) {
        _verifiedPath = path;
        Set(new UpdateState(UpdateStage.Ready, release));
        return _isCallRunning() ? Task.CompletedTask : InstallAsync();
    }

    private string PathFor(UpdateRelease release) {
        var name = "Dorlatix-" + string.Concat(release.Version.Split(Path.GetInvalidFileNameChars())) + ".msi";
        return Path.Combine(_options.DownloadDirectory, name);
    }

    private void Fail(UpdateRelease release, string message) {
        Log.Warn("update failed: " + message);
        Set(new UpdateState(UpdateStage.Failed, release, Message: message));
    }
}
