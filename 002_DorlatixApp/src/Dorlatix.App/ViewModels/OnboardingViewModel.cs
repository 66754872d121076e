using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorlatix.App.Services;
using Dorlatix.Core;
using Dorlatix.Core.Api;
using Dorlatix.Core.Translation;

namespace Dorlatix.App.ViewModels;

/// <summary>What the first-launch window shows: the simplest possible playground, with nothing
/// configured. No library, no history and no logs.
/// </summary>
/// <remarks>
/// It reuses <see cref="AccountViewModel"/> for sign-in and the trial,
/// <see cref="LanguagesViewModel"/> for the same two pickers the main window has, and
/// <see cref="IPlayground"/> for the session, which is opened through the
/// same <see cref="PlaygroundFactory"/> seam the real page uses.
/// </remarks>
public sealed partial class OnboardingViewModel : ObservableObject, IDisposable
{
    /// <summary>How long the screen waits after a failed open of a session before one more try.</summary>
    /// <remarks>One retry, not a backoff.</remarks>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    /// <summary>How long a run waits after a change that only a running playground applies.</summary>
    public static readonly TimeSpan RestartDelay = TimeSpan.FromMilliseconds(600);

    /// <summary>How long a live session may go with nothing heard before it pauses.</summary>
    public static readonly TimeSpan PauseAfter = TimeSpan.FromSeconds(60);

    public event EventHandler? Finished;

    public AccountViewModel Account { get; }
    public DevicesViewModel Devices { get; }
    public LanguagesViewModel Languages { get; }
    public CaptionFeed Captions { get; }
    public bool CaptionsEmpty => Captions.IsEmpty;

    private DateTimeOffset? _openedAt;
    private bool _wanted, _closed, _spoke;
    private IPlayground? _run, _startingRun;
    private Task _startTask = Task.CompletedTask;
    private bool _stopRequested;

    private readonly SettingsStore _settings;
    private readonly MicrophoneProbe _probeMicrophone;
    private readonly PlaygroundFactory _createPlayground;
    private readonly IShell _shell;
    private readonly IUiThread _ui;
    private readonly ITelemetry _telemetry;
    private readonly TimeProvider _time;
    private ITimer? _retryTimer, _restartTimer;
    // What release waits on is the disposal of the run, not the attempt to open it.
    private Task _released = Task.CompletedTask;
    private string _endedBy = "user";

    public OnboardingViewModel(
        AccountViewModel account,
        DevicesViewModel devices,
        LanguagesViewModel languages,
        SettingsStore settings,
        MicrophoneProbe probeMicrophone,
        PlaygroundFactory createPlayground,
        IShell shell,
        IUiThread ui,
        ITelemetry telemetry,
        TimeProvider time)
    {
        Account = account ?? throw new ArgumentNullException(nameof(account));
        Devices = devices ?? throw new ArgumentNullException(nameof(devices));
        Languages = languages ?? throw new ArgumentNullException(nameof(languages));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _probeMicrophone = probeMicrophone ?? throw new ArgumentNullException(nameof(probeMicrophone));
        _createPlayground = createPlayground ?? throw new ArgumentNullException(nameof(createPlayground));
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _time = time ?? throw new ArgumentNullException(nameof(time));

        Captions = new CaptionFeed(time);
        Captions.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CaptionsEmpty));
        devices.Refresh();

        settings.Changed += OnSettingsChanged;
        account.PropertyChanged += OnAccountChanged;
    }

    [ObservableProperty] public partial MicrophoneAccess MicrophoneAccess { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanGetStarted))]
    public partial bool IsFinishing { get; private set; }

    public bool CanGetStarted => !IsFinishing;

    /// <summary>Open the window: ask for the microphone, make sure an account exists, and start
    /// the session when the microphone is allowed.</summary>
    public async Task OpenAsync()
    {
        // A second invocation while one is already underway changes nothing: the window is open, so
        // what it showed was already right.
        if (IsPreparing || IsRunning || _closed) return;

        if (_openedAt is null)
        {
            _openedAt = _time.GetUtcNow();
            _telemetry.Screen("Onboarding: Playground");
        }
        _wanted = true;
        Captions.Clear();
        _spoke = false;
        Message = null;
        IsPreparing = true;

        Task account = EnsureAccountAsync();
        MicrophoneAccess access;
        try { access = await _probeMicrophone(); }
        finally { await account; IsPreparing = false; }

        if (access != MicrophoneAccess) { RecordMicrophone(access); MicrophoneAccess = access; }

        if (access == MicrophoneAccess.Allowed && _wanted && !_closed) await StartAsync();
    }

    [RelayCommand]
    public Task ToggleAsync()
    {
        if (IsRunning)
        {
            _endedBy = "user";
            return StopAsync();
        }
        return MicrophoneAccess == MicrophoneAccess.Allowed && Account.HasAccount ? StartAsync() : OpenAsync();
    }

    [RelayCommand]
    private void ClearCaptions() => Captions.Clear();

    [RelayCommand]
    public void OpenMicrophoneSettings() => _shell.Open("ms-settings:privacy-microphone");

    /// <summary>Leave the window and open the main one. Stops what is running, because there are now
    /// two pages and only one is translating.</summary>
    [RelayCommand]
    public async Task GetStartedAsync()
    {
        // A second press while the window is still leaving does nothing.
        if (IsFinishing || _closed) return;
        IsFinishing = true;
        double seconds = Seconds();
        _closed = true;
        _wanted = false;
        _openedAt = null;
        await EnsureAccountAsync();
        _endedBy = "get_started";
        await ReleaseAsync();
        _telemetry.Track("Onboarding Completed", new Dictionary<string, object?>
        {
            ["steps"] = 1,
            ["seconds"] = seconds,
            ["spoke"] = _spoke,
        });
        Captions.Clear();
        _settings.Update(s => s with { OnboardingCompleted = true });
        Finished?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Leave without doing what the window was for, and say how that happened.</summary>
    /// <remarks><paramref name="via"/> is the label of the way the window was closed.</remarks>
    public async Task LeaveAsync(string via)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(via);

        // Only a window that was open counts. The host also leaves after Get started, when there is
        // no stopwatch to read and nothing was dismissed.
        if (_openedAt is not null)
        {
            _telemetry.Track("Onboarding Dismissed", new Dictionary<string, object?>
            {
                ["via"] = via,
                ["seconds"] = Seconds(),
                ["spoke"] = _spoke,
            });
        }
        _openedAt = null;
        _closed = true;
        _wanted = false;
        _endedBy = via;
        await ReleaseAsync();
    }

    public void Dispose()
    {
        _closed = true;
        _settings.Changed -= OnSettingsChanged;
        Account.PropertyChanged -= OnAccountChanged;
        CancelTimers();
    }

    private async Task EnsureAccountAsync()
    {
        if (!Account.HasAccount) await Account.StartTrialAsync();
    }

    private double Seconds() => _openedAt is { } opened ? Telemetry.Tenths(_time.GetUtcNow() - opened) : 0;

    /// <remarks>Only recorded when the answer differs from the one already known.</remarks>
    private void RecordMicrophone(MicrophoneAccess access) => _telemetry.Track(
        "Microphone Permission Set",
        new Dictionary<string, object?>
        {
            ["status"] = access switch
            {
                MicrophoneAccess.Allowed => "authorized",
                MicrophoneAccess.Denied => "denied",
                _ => "no_microphone",
            },
        });

    /// <summary>Restart when a setting a playground cannot change took effect, and start again when
    /// the session had paused for silence.</summary>
    private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
    {
        if (!e.New.NeedsRestartFrom(e.Old)) return;
        // A session paused for silence starts again with the changed settings.
        if (PausedForSilence && _wanted && !_closed) { _ = StartAsync(); return; }
        ScheduleRestart();
    }

    private void OnAccountChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => NotifyText();

    private void OnPlaygroundEvent(IPlayground run, TranslatorEvent e)
    {
        if (!ReferenceEquals(run, _run)) return;

        switch (e)
        {
            case TranslatorEvent.StateChanged st when st.State == TranslatorState.Failed:
                // A start that is still settling already owns what happens next.
                if (!ReferenceEquals(run, _startingRun))
                {
                    Log.Warn($"playground failed: {st.Message}");

                    // One failure, one message: the classifier turns the raw error into text for the user.
                    FailureReason reason = Failure.FromMessage(st.Message);
                    State = TranslatorState.Failed;
                    Message = Failure.CallText(reason);

                    _endedBy = "error";
                    _reason = Failure.Token(reason);
                    _ = StopAsync();
                }
                break;

            case TranslatorEvent.StateChanged st when st.State == TranslatorState.OutOfMinutes:
                // The account decides what this says: a trial that is used up and a license that is
                // used up get different text.
                _endedBy = "out_of_minutes";
                Message = OutOfMinutesText;
                State = st.State;
                StopSilenceClock();
                break;

            case TranslatorEvent.StateChanged st when st.State == TranslatorState.Idle:
                StopSilenceClock();
                if (ReferenceEquals(run, _run)) { _run = null; _released = ReleaseRunAsync(run, _released); }
                State = TranslatorState.Idle;
                EndRunTelemetry(run);
                break;

            case TranslatorEvent.StateChanged st:
                State = st.State;
                _reachedLive |= st.State == TranslatorState.Live;
                FollowSilence(run);
                break;

            case TranslatorEvent.Transcript tr:
                _spoke = true;
                _runSpoke = true;
                FollowSilence(run);
                Captions.Append(tr.Direction, tr.Kind, tr.Text);
                break;

            case TranslatorEvent.Balance tb:
                // The playground reports its license's balance; the account keeps it current.
                if (Account.Call.Account is { } account)
                    Account.Call.Account = account.WithRelayBalance(tb.SecondsRemaining);
                break;

            case TranslatorEvent.SignedOut:
                // The relay rejected the license's credentials. That is a different answer from the
                // minutes running out and needs its own way forward.
                _endedBy = "signed_out";
                Account.Call.SignOut(SignOutReason.RelayRejected);
                break;
        }
    }

    /// <summary>Build the playground again, honouring a change that only a fresh session applies.</summary>
    private void ScheduleRestart()
    {
        if (!IsRunning || _run is null || _closed) return;
        // Debounced: the schedule applies the newest change.
        _restartTimer?.Dispose();
        _restartTimer = _time.CreateTimer(_ =>
        {
            _ui.Post(() => { _ = RestartAsync(); });
        }, null, RestartDelay, Timeout.InfiniteTimeSpan);
    }

    private async Task RestartAsync()
    {
        if (_run is null || _closed) return;
        _endedBy = "settings_changed";
        await StopAsync();
        await StartAsync();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRunning))]
    public partial TranslatorState State { get; private set; }

    /// <summary>True between asking for the microphone and knowing the answer, and while a retry of
    /// the session's open is waiting.</summary>
    /// <remarks>It must read as busy and must stop this being asked twice.</remarks>
    [ObservableProperty] public partial bool IsPreparing { get; private set; }

    [ObservableProperty] public partial string? Message { get; private set; }
    [ObservableProperty] public partial bool EchoCancellationActive { get; private set; }

    public bool IsRunning => State is not (TranslatorState.Idle or TranslatorState.Failed);

    /// <summary>Open the session — or wait for the one already opening, so the window cannot open two.</summary>
    /// <remarks>First open and the retry both come through here, so a second call arriving moments
    /// later joins the first rather than racing it.</remarks>
    private Task StartAsync(int attempt = 1)
    {
        return _startTask is { IsCompleted: false } pending ? pending : _startTask = StartCoreAsync(attempt);
    }

    private async Task StartCoreAsync(int attempt)
    {
        if (IsRunning || _run is not null || _closed) return;
        if (!CanStartNow(out TranslationCredential? credential)) return;

        Message = null;
        PausedForSilence = false;
        _stopRequested = false;
        State = TranslatorState.Starting;
        AppSettings settings = _settings.Current;

        TranslatorConfig config = BuildConfig(credential!, settings);
        IPlayground run;
        try
        {
            // Building one is built off the UI thread.
            run = await Task.Run(() => _createPlayground(config));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StartFailed(null, ex, attempt);
            return;
        }

        if (_closed || _stopRequested)
        {
            State = TranslatorState.Idle;
            await run.DisposeAsync();
            return;
        }
        _run = run;
        _startingRun = run;

        // Tied to this playground so a superseded one's events never look like the current one's.
        run.EventRaised += (_, e) => _ui.Post(() => OnPlaygroundEvent(run, e));

        // The attempt begins here, where a run exists to be told what happens next. A playground
        // that could not be built ends in StartFailed without ever beginning.
        BeginRun(attempt);

        try
        {
            await run.StartAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _startingRun = null;
            TrackStarted(false);
            StartFailed(run, ex, attempt);
            return;
        }
        _startingRun = null;

        EchoCancellationActive = run.EchoCancellationActive;
        TrackStarted(run.EchoCancellationActive);

        // A change made while the session was opening is otherwise obliged to wait for the next one.
        if (_settings.Current.NeedsRestartFrom(settings)) ScheduleRestart();
    }

    /// <summary>Decides whether the session may open right now, and surfaces why not if it may not.</summary>
    /// <remarks>The screen opens without waiting for the account, so this is asked again at the
    /// moment of starting. It reads the same account the main window would.
    /// </remarks>
    private bool CanStartNow(out TranslationCredential? credential)
    {
        credential = null;
        CallViewModel call = Account.Call;
        if (!Account.HasAccount)
        {
            Message = Account.ErrorText ?? L10n.Get("Could not start your free minutes. Check your internet connection and try again.");
            return false;
        }
        if (call.TrialEnded || call.MinutesExhausted)
        {
            Message = OutOfMinutesText;
            return false;
        }

        // Without a usable credential there is nothing to open the session with.
        CredentialDecision decision = call.CredentialDecision;
        if (decision.IsRefused || decision.Credential is null)
        {
            Message = L10n.Get("Add your OpenAI API key to use your license.");
            return false;
        }

        credential = decision.Credential;
        return true;
    }

    /// <summary>A session that would not open, reported once and — the first time, while this window is still wanted — tried again.</summary>
    /// <remarks>Repeating it forever would look broken, so after the retry the screen says what
    /// happened and stops.</remarks>
    private void StartFailed(IPlayground? run, Exception error, int attempt)
    {
        Log.Warn($"playground start failed (attempt {attempt}): {error.Message}");

        _endedBy = "start_failed";
        FailureReason reason = Failure.Classify(error);
        _reason = Failure.Token(reason);
        EndRunTelemetry(run);

        // What was opening shut, not whatever happens to be current by now.
        if (run is not null && ReferenceEquals(_run, run)) { _run = null; _released = ReleaseRunAsync(run, _released); }

        State = TranslatorState.Idle;
        if (_stopRequested) { Message = null; return; }

        if (attempt == 1 && _wanted && !_closed)
        {
            Message = null;
            IsPreparing = true;
            _retryTimer?.Dispose();
            _retryTimer = _time.CreateTimer(_ => _ui.Post(Retry), null, RetryDelay, Timeout.InfiniteTimeSpan);
            return;
        }

        Message = Failure.CallText(reason);
    }

    private void Retry()
    {
        _retryTimer?.Dispose();
        _retryTimer = null;
        IsPreparing = false;
        if (_wanted && !_closed && _run is null && !IsRunning) _ = StartAsync(2);
    }

    /// <summary>Stop the session. Leaving the window with the session running would hold the microphone after it closed.</summary>
    private async Task StopAsync()
    {
        StopSilenceClock();
        _restartTimer?.Dispose();
        _restartTimer = null;
        if (_run is not { } run)
        {
            // What is stopping is an attempt that has not produced a run yet. Marking the intent is
            // enough: the attempt owns what happens next.
            _stopRequested = _startTask is { IsCompleted: false };
            await _released;
            return;
        }
        _run = null;
        _stopRequested = _startTask is { IsCompleted: false };
        if (State != TranslatorState.Failed) State = TranslatorState.Stopping;
        _released = ReleaseRunAsync(run, _released);
        await _released;
        if (_run is null && State != TranslatorState.Failed) State = TranslatorState.Idle;
        EndRunTelemetry(run);
    }

    /// <summary>Stop everything and wait for the previous run to let the microphone go.</summary>
    /// <remarks>The start task is awaited first, so the stop below sees whatever run it produced.</remarks>
    private async Task ReleaseAsync()
    {
        CancelTimers();
        IsPreparing = false;
        if (_startTask is { } pending) await pending;
        await StopAsync();
    }

    private static async Task ReleaseRunAsync(IPlayground run, Task previous)
    {
        await previous;
        // One that would not stop cleanly must not leak out as an exception above the screen that
        // asked for it.
        try { await run.DisposeAsync(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Log.Warn($"playground did not stop cleanly: {ex.Message}");
        }
    }

    private void CancelTimers()
    {
        _retryTimer?.Dispose();
        _retryTimer = null;
        _restartTimer?.Dispose();
        _restartTimer = null;
        StopSilenceClock();
    }

    private static TranslatorConfig BuildConfig(TranslationCredential credential, AppSettings s) => new(credential, s.MyLanguage, s.TheirLanguage)
    {
        Microphone = s.Microphone,
        Speaker = s.Speaker,
        EchoCancellation = true,
        NoiseReduction = s.RoomMicrophone ? "far_field" : "near_field",
        // The user's own sentences show up as captions too.
        TranscribeInput = true,
    };

    [ObservableProperty] public partial bool PausedForSilence { get; private set; }

    /// <summary>The notice shown after the session paused because nothing was heard.</summary>
    private string SilenceText => L10n.Format("Nothing from %@ yet", _silentMicrophone ?? L10n.Get("System default"))
        + "\n" + L10n.Get("If you use a different microphone, choose it above. Otherwise, move closer and speak up.");

    private int _silenceClock;
    private string? _silentMicrophone;

    /// <summary>Pause the session <see cref="PauseAfter"/> after the last sign of life while live.</summary>
    private void FollowSilence(IPlayground run)
    {
        StopSilenceClock();
        if (State != TranslatorState.Live) return;

        int clock = _silenceClock;
        _silenceTimer = _time.CreateTimer(_ =>
        {
            _ui.Post(() => PauseForSilence(run, clock));
        }, null, PauseAfter, Timeout.InfiniteTimeSpan);
    }

    private ITimer? _silenceTimer;

    private void StopSilenceClock()
    {
        _silenceClock++;
        _silenceTimer?.Dispose();
        _silenceTimer = null;
    }

    private void PauseForSilence(IPlayground run, int clock)
    {
        if (clock != _silenceClock || !ReferenceEquals(run, _run) || State != TranslatorState.Live || _closed)
            return;

        _silentMicrophone = run.MicrophoneName;
        _endedBy = "silence";
        PausedForSilence = true;
        _ = StopAsync();
    }

    /// <summary>One attempt to open the session, which is what every telemetry row is about.</summary>
    private DateTimeOffset? _began;
    private bool _reachedLive, _runSpoke, _retry;
    private string? _reason;
    private int _runCaptionStart;

    private void BeginRun(int attempt)
    {
        _began = _time.GetUtcNow();
        _reachedLive = false;
        _runSpoke = false;
        _reason = null;
        _retry = attempt > 1;
        _endedBy = "user";
        _runCaptionStart = Captions.TurnsStarted;
        // Assumed on until the new run reports otherwise, so no earlier run's state carries over.
        EchoCancellationActive = true;
    }

    private void TrackStarted(bool echoCancellation)
    {
        Dictionary<string, object?> props = RunLanguages();
        props["echo_cancellation"] = echoCancellation;
        _telemetry.Track("Playground Started", props);
    }

    private void EndRunTelemetry(IPlayground? run)
    {
        if (_began is not { } began) return;
        _began = null;
        Dictionary<string, object?> props = RunLanguages();
        props["duration_s"] = Telemetry.Tenths(_time.GetUtcNow() - began);
        props["reached_live"] = _reachedLive;
        props["spoke"] = _runSpoke;
        props["ended_by"] = _endedBy;
        props["reason"] = _reason ?? string.Empty;
        props["retry"] = _retry;
        SpeechTotals speech = run?.Speech ?? default;
        props["speech_s"] = Telemetry.Tenths(speech.Mine);
        props["translated_s"] = Telemetry.Tenths(speech.Translated);
        props["caption_lines"] = Captions.TurnsStarted - _runCaptionStart;
        _telemetry.Track("Playground Ended", props);
        _reason = null;
    }

    private Dictionary<string, object?> RunLanguages() => new()
    {
        ["my_language"] = _settings.Current.MyLanguage,
        ["their_language"] = _settings.Current.TheirLanguage,
    };

    // ---- Presentation ----

    public string StateLabel => IsPreparing ? L10n.Get("Starting") : State switch
    {
        TranslatorState.Idle => L10n.Get("Off"),
        TranslatorState.Starting => L10n.Get("Starting"),
        TranslatorState.Connecting => L10n.Get("Connecting"),
        TranslatorState.Live => L10n.Get("Live"),
        TranslatorState.Reconnecting => L10n.Get("Reconnecting"),
        TranslatorState.OutOfMinutes => L10n.Get("Out of minutes"),
        TranslatorState.Stopping => L10n.Get("Stopping"),
        _ => L10n.Get("Error"),
    };

    public StateTone StateTone => IsPreparing ? StateTone.Busy : State switch
    {
        TranslatorState.Idle or TranslatorState.Stopping => StateTone.Off,
        TranslatorState.Starting or TranslatorState.Connecting or TranslatorState.Reconnecting => StateTone.Busy,
        TranslatorState.Live => StateTone.Live,
        TranslatorState.OutOfMinutes => StateTone.OutOfMinutes,
        _ => StateTone.Failed,
    };

    /// <summary>The card's title during the gap before the first answer.</summary>
    public string BusyTitle => IsPreparing ? L10n.Get("Starting…") : string.Empty;

    public string CaptionsPlaceholder => IsRunning
        ? L10n.Get("Say something. You’ll hear the translation from your speakers.")
        : L10n.Get("Nothing yet");

    public string NoticeText => MicrophoneAccess switch
    {
        MicrophoneAccess.Denied => L10n.Get("Dorlatix needs your microphone. Turn it on in Settings → Privacy & security → Microphone, then press Start Translating."),
        MicrophoneAccess.NoMicrophone => L10n.Get("No microphone found. Plug one in, then press Start Translating."),
        _ when Message is not null => Message,
        _ when PausedForSilence => SilenceText,
        _ when IsRunning && !EchoCancellationActive => L10n.Get("Echo cancellation is off for this microphone or speaker. Use headphones so the translation isn’t picked up again."),
        _ => string.Empty,
    };

    public NoticeTone NoticeTone => NoticeText.Length == 0 ? NoticeTone.None
        : MicrophoneAccess is MicrophoneAccess.Denied or MicrophoneAccess.NoMicrophone || Message is not null
            ? NoticeTone.Critical : NoticeTone.Caution;

    public bool ShowOpenPrivacy => MicrophoneAccess == MicrophoneAccess.Denied;

    public string TrialText
    {
        get
        {
            AccountSnapshot? account = Account.Account;
            return account is { Trial: true, SecondsRemaining: > 0 }
                ? L10n.Format("Free minutes · %lld min left", account.MinutesRemaining)
                : string.Empty;
        }
    }

    /// <summary>The exhausted-minutes notice, phrased for the kind of license that ran out.</summary>
    private string OutOfMinutesText
    {
        get
        {
            AccountSnapshot? account = Account.Account;
            return account is { Trial: false }
                ? L10n.Get("Out of minutes. Get Started to add more.")
                : L10n.Get("The free minutes on this PC are used up. Get Started to add minutes or restore a purchase.");
        }
    }

    private void NotifyText()
    {
        foreach (string property in TextProperties) OnPropertyChanged(property);
    }

    partial void OnMicrophoneAccessChanged(MicrophoneAccess value) => NotifyText();

    partial void OnStateChanged(TranslatorState value) => NotifyText();

    partial void OnIsPreparingChanged(bool value) => NotifyText();

    partial void OnMessageChanged(string? value) => NotifyText();

    partial void OnEchoCancellationActiveChanged(bool value) => NotifyText();

    partial void OnPausedForSilenceChanged(bool value) => NotifyText();

    private static readonly string[] TextProperties =
    [
        nameof(StateLabel), nameof(StateTone), nameof(BusyTitle), nameof(CaptionsPlaceholder),
        nameof(NoticeText), nameof(NoticeTone), nameof(ShowOpenPrivacy), nameof(TrialText),
    ];
}
