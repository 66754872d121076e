using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorlatix.App.Services;
using Dorlatix.Core;
using Dorlatix.Core.Api;
using Dorlatix.Core.Dsp;
using Dorlatix.Core.Translation;

namespace Dorlatix.App.ViewModels;

/// The call and the account state around it.
public sealed partial class CallViewModel : ObservableObject
{
    private readonly TranslatorFactory _createTranslator;
    private readonly SettingsStore _settings;
    private readonly IUiThread _ui;
    private readonly TimeProvider _time;
    private readonly ITelemetry _telemetry;
    private Translator? _translator;
    /// The translator being shut down, so a second stop for it joins the
    /// first instead of starting another teardown.
    private Translator? _stoppingTranslator;
    private Translator? _startingTranslator;
    private Task? _stopping;
    private ITimer? _clockTimer;
    private DateTimeOffset? _sessionBegan;
    private bool _sessionReachedLive;
    private string _sessionEndedBy = "user";
    private string _sessionCredential = "dorlatix";
    private int _sessionCaptionStart;
    private AppSettings _sessionSettings = new();
    private DateTimeOffset? _sessionLiveAt;

    public event EventHandler<AppCredentials>? SigningOut;

    /// True when the account may only translate with the user's own key.
    public bool MustUseOwnKey =>
        Account?.GrandfatheredLicenseOnly == true;

    public bool PreferOwnKey =>
        MustUseOwnKey || (_settings.Current.PreferOwnKey ?? true);

    /// The credential a new session would use, and the reason it would be
    /// refused if there is none.
    public CredentialDecision CredentialDecision =>
        Credentials.Resolve(Account, PreferOwnKey);

    /// Whether the next session uses the user's own key. Drives the balance
    /// badge, the warning colour, and the status line.
    public bool UsingByok => CredentialDecision.Credential is TranslationCredential.OpenAiKey;

    /// The call is running and translating, as
    /// opposed to running but beyond what the account allows.
    public bool IsLive => State == TranslatorState.Live;

    public bool CanStart => !IsRunning && CanBuildCall && !SubscriptionTrialCapped;

    /// The virtual devices are there and a credential the translator would
    /// accept, whether it is the account's or the user's own.
    private bool CanBuildCall =>
        VirtualDevicesPresent && !CredentialDecision.IsRefused;

    public bool TrialEnded =>
        Account is { Trial: true, SecondsRemaining: <= 0 };

    /// The account is in a subscription's trial.
    public bool InSubscriptionTrial =>
        Account?.InSubscriptionTrial == true;

    /// The subscription trial's cap has been hit and the account's
    /// credential, not the user's own key, would be used.
    public bool SubscriptionTrialCapped =>
        Account?.SubscriptionTrialCapped == true && !UsingByok;

    /// Out of minutes: off the free trial, out of money, using Dorlatix' own
    /// minutes. The user's own key is what lets them keep translating.
    public bool MinutesExhausted =>
        Credentials.HasToken && !UsingByok && !MustUseOwnKey
        && Account is { Trial: false, ShouldStartPassthrough: true };

    public bool OutOfMinutes => MinutesExhausted;

    /// The call drops to passthrough first: the
    /// relay credential leaves with the token.
    public void SignOut(SignOutReason reason)
    {
        if (!Credentials.HasToken)
        {
            return;
        }
        Log.Info("signed out: " + SignOutReasons.Token(reason));
        _telemetry.Track("Account Signed Out", new Dictionary<string, object>
        {
            ["reason"] = SignOutReasons.Token(reason),
        });
        SigningOut?.Invoke(this, Credentials);
        _translator?.EnterPassthrough();
        Account = null;
        Credentials = Credentials with { Token = null, TokenStored = false };
    }

    private static readonly string[] CredentialChoiceProperties =
    [
        nameof(PreferOwnKey), nameof(CredentialDecision), nameof(UsingByok), nameof(MinutesExhausted),
        nameof(OutOfMinutes), nameof(StatusText), nameof(StateLabel), nameof(StateTone), nameof(MinutesText),
        nameof(SubscriptionTrialCapped),
    ];

    /// Start Translating switches to the chosen credential the moment
    /// the toggle flips instead of only after the next account refresh.
    public void NotifyCredentialChoiceChanged()
    {
        foreach (var property in CredentialChoiceProperties)
        {
            OnPropertyChanged(property);
        }
        ToggleCommand.NotifyCanExecuteChanged();
    }

    public CallViewModel(
        TranslatorFactory createTranslator,
        SettingsStore settings,
        AppCredentials credentials,
        IUiThread ui,
        TimeProvider time,
        ITelemetry telemetry)
    {
        _createTranslator = createTranslator ?? throw new ArgumentNullException(nameof(createTranslator));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        Captions = new CaptionFeed(time ?? TimeProvider.System);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRunning), nameof(IsLive), nameof(StateLabel), nameof(StateTone),
        nameof(StatusText), nameof(StartStopLabel), nameof(CaptionsPlaceholder))]
    public partial TranslatorState State { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CredentialDecision), nameof(UsingByok), nameof(MinutesExhausted),
        nameof(OutOfMinutes), nameof(StatusText), nameof(StateLabel), nameof(StateTone), nameof(MinutesText),
        nameof(SubscriptionTrialCapped))]
    public partial AppCredentials Credentials { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StateLabel), nameof(StateTone), nameof(MinutesText),
        nameof(PlanText), nameof(OutOfMinutes), nameof(MinutesExhausted), nameof(TrialEnded), nameof(UsingByok),
        nameof(MinutesWarning), nameof(MustUseOwnKey), nameof(PreferOwnKey), nameof(CredentialDecision),
        nameof(RenewalDate), nameof(RenewalText), nameof(ShowRenewal), nameof(CardFailed), nameof(CardDeclinedText),
        nameof(ShowManageBilling), nameof(InSubscriptionTrial), nameof(SubscriptionTrialCapped))]
    public partial AccountSnapshot? Account { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial bool VirtualDevicesPresent { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial bool UsesDriver { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorText { get; private set; }

    public string? RunningToken { get; private set; }

    /// Ask the window to open the paywall.
    public event EventHandler? PricingRequested;

    public CaptionFeed Captions { get; }

    public bool IsRunning => State is not (TranslatorState.Idle or TranslatorState.Failed);
    public bool HasError => ErrorText is not null;

    [RelayCommand(CanExecute = nameof(CanToggle))]
    private Task ToggleAsync() => IsRunning
        ? StopAsync()
        : StartAsync();

    private bool CanToggle() => IsRunning || CanStart;

    [RelayCommand]
    private void ClearCaptions() => Captions.Clear();

    public Task StartAsync() => StartAsync(keepingCall: false);

    /// Builds a translator from the settings and the chosen credential and
    /// starts it. An account with nothing left to translate on opens the
    /// plans instead, unless the call is being kept - a restart under a call
    /// that is still up - which goes on in passthrough.
    public async Task StartAsync(bool keepingCall)
    {
        if (IsRunning || _startingTranslator is not null)
        {
            return;
        }
        if (CredentialDecision.Credential is not { } credential)
        {
            ErrorText = CredentialDecision.Refusal;
            return;
        }
        var passthrough = credential is TranslationCredential.DorlatixToken && Account?.ShouldStartPassthrough == true;
        if (passthrough && !keepingCall)
        {
            PricingRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        ErrorText = null;
        State = TranslatorState.Starting;
        Translator translator;
        try
        {
            // Resolving the devices talks to Windows audio: off the UI thread.
            var config = BuildConfig(credential, _settings.Current);
            translator = await Task.Run(() => _createTranslator(config));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error("call could not start: " + ex.Message);
            State = TranslatorState.Idle;
            Fail(Failure.Classify(ex));
            return;
        }

        _translator = translator;
        _startingTranslator = translator;
        RunningToken = (credential as TranslationCredential.DorlatixToken)?.Jwt;
        translator.EventRaised += OnTranslatorEvent;
        BeginSession();
        try
        {
            await translator.StartAsync(passthrough);
            NoteEchoRisk(translator);
            if (_settings.Current.RecordCalls)
            {
                await StartRecordingAsync();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error("call failed to start: " + ex.Message);
            _sessionEndedBy = "error";
            Fail(Failure.Classify(ex));
            await StopAsync();
        }
        finally
        {
            _startingTranslator = null;
        }
    }

    public Task StopAsync()
    {
        var translator = _translator;
        if (translator is null)
        {
            return Task.CompletedTask;
        }

        // A second stop for the same translator joins the first
        // instead of starting another teardown; a different translator is a
        // new stop and gets one of its own.
        if (_stopping is { } current && ReferenceEquals(_stoppingTranslator, translator))
        {
            return current;
        }

        _stoppingTranslator = translator;
        return _stopping = StopCoreAsync(translator);
    }

    private async Task StopCoreAsync(Translator translator)
    {
        try
        {
            // Stop the recording before the stream underneath it
            // goes away, so the file is finished while Finish is still
            // possible.
            await StopRecordingCoreAsync(translator);
            await translator.DisposeAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Log.Warn("call did not stop cleanly: " + ex.Message);
        }
        finally
        {
            translator.EventRaised -= OnTranslatorEvent;
            if (ReferenceEquals(_translator, translator))
            {
                _translator = null;
                RunningToken = null;
                State = TranslatorState.Idle;
                EndSession(translator.Speech);
            }
        }
    }

    /// Events arrive off the UI thread, like every audio callback here.
    private void OnTranslatorEvent(object? sender, TranslatorEvent e) =>
        _ui.Post(() => Apply(sender, e));

    private void Apply(object? sender, TranslatorEvent e)
    {
        if (!ReferenceEquals(sender, _translator))
        {
            return;
        }

        switch (e)
        {
            case TranslatorEvent.StateChanged { State: TranslatorState.Failed } fail:
                if (ReferenceEquals(sender, _startingTranslator))
                {
                    // A failure while the call is still starting is left
                    // to the start.
                    break;
                }
                Log.Error("call failed: " + fail.Message);
                State = TranslatorState.Failed;
                _sessionEndedBy = "error";
                Fail(Failure.FromMessage(fail.Message));
                StopAsync(); // torn down after the message is on screen
                break;
            case TranslatorEvent.StateChanged sc:
                State = sc.State;
                NoteState(sc.State);
                break;
            case TranslatorEvent.Transcript { } t:
                if (_settings.Current.Captions)
                {
                    Captions.Append(t.Direction, t.Kind, t.Text);
                }
                break;
            case TranslatorEvent.Balance { } b:
                // Counts the account's time down between refreshes.
                if (Account is not null)
                {
                    Account = Account.WithRelayBalance(b.SecondsRemaining);
                }
                break;
            case TranslatorEvent.SignedOut:
                // The relay rejected the token.
                SignOut(SignOutReason.RelayRejected);
                break;
            case TranslatorEvent.WaitingForTranslation w:
                NoteWaiting(w.Direction, w.Waiting);
                break;
            case TranslatorEvent.DeviceLost lost:
                // A lost device marks the reconnect line even while
                // the machinery quietly brings the path back.
                NoteDeviceLost(lost.Direction, true);
                break;
            case TranslatorEvent.DeviceRestarted restart:
                NoteDeviceLost(restart.Direction, false);
                if (_translator is { } restarted)
                {
                    // The route may have switched to a loudspeaker (or
                    // back to headphones).
                    NoteEchoRisk(restarted);
                }
                break;
            case TranslatorEvent.VirtualDevicesUnused unused:
                NoteVirtualDevicesUnused(unused.Microphone, unused.Speaker);
                break;
        }
    }

    // Record a call

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecordHelp), nameof(HasSavedRecording))]
    public partial bool IsRecording { get; private set; }

    /// The recording clock beside the button.
    [ObservableProperty]
    public partial string RecordingClock { get; private set; } = string.Empty;

    /// The recording just saved, for the panel that opens it.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSavedRecording))]
    public partial SavedRecording? LastSaved { get; private set; }

    public bool HasSavedRecording => LastSaved is not null && !IsRecording;

    // The recording clock ticks once a second.
    private static readonly TimeSpan ClockTick = TimeSpan.FromSeconds(1);

    public string RecordHelp =>
        IsRecording ? L10n.Get("Stop recording") : L10n.Get("Record this call to a file");

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private async Task ToggleRecordingAsync()
    {
        if (IsRecording)
        {
            if (_translator is { } translator)
            {
                await StopRecordingCoreAsync(translator);
            }
        }
        else
        {
            await StartRecordingAsync();
        }
    }

    /// After the sheet's Done.
    [RelayCommand]
    private void DismissSavedRecording() => LastSaved = null;

    private async Task StartRecordingAsync()
    {
        var translator = _translator;
        if (translator is null || IsRecording)
        {
            return;
        }
        var s = _settings.Current;
        var path = Recordings.NewFilePath(s.MyLanguage, s.TheirLanguage, _time.GetUtcNow());

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await translator.StartRecordingAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ErrorText = L10n.Format("Could not start recording: %@", ex.Message);
            return;
        }

        if (!ReferenceEquals(_translator, translator))
        {
            return; // the call ended while the file was opening
        }

        IsRecording = true;
        LastSaved = null;
        var started = _time.GetUtcNow();
        RecordingClock = Clock.Format(TimeSpan.Zero);
        _clockTimer = _time.CreateTimer(_ =>
        {
            // The timer fires on a pool thread; the dispatcher drops the
            // update if the recording stopped in the meantime.
            _ui.Post(() => RecordingClock = IsRecording
                ? Clock.Format(_time.GetUtcNow() - started)
                : string.Empty);
        }, null, ClockTick, ClockTick);
    }

    private async Task StopRecordingCoreAsync(Translator translator)
    {
        _clockTimer?.Dispose();
        _clockTimer = null;

        var wasRecording = IsRecording;
        IsRecording = false;
        RecordingClock = string.Empty;

        // The save sheet runs from this await, so the recording a
        // call end stops still gets its sheet once the call is down.
        var saved = await translator.StopRecordingAsync();
        if (saved is not null)
        {
            LastSaved = new SavedRecording(saved.Path, saved.Duration);
            Log.Info($"recording saved: {saved.Path} ({saved.Duration.TotalSeconds:0} s)");
        }
        else if (wasRecording)
        {
            Log.Warn("the recording had nothing to save");
        }
        OnPropertyChanged(nameof(HasSavedRecording));
    }

    /// Model and language changes only take effect on the next connection.
    public async Task RestartAsync()
    {
        if (IsRunning)
        {
            // Not the user's off: the session's end names the settings change.
            _sessionEndedBy = "settings_changed";
            await StopAsync();
            await StartAsync(keepingCall: true);
        }
    }

    /// Both levels go out together -
    /// separate sends would let the engine read "on" before the level.
    public void ApplyVoiceOverLevels()
    {
        var s = _settings.Current;
        if (!s.VoiceOver)
        {
            return;
        }

        _translator?.SetVoiceOverLevels(
            idleDb: s.VoiceOverLevel,
            duckDb: s.Ducking ? s.DuckLevel : null);
    }

    /// The passthrough card's button.
    public void ResumeTranslation() => _translator?.ResumeTranslation();

    /// A call ended, with how long it was live and who ended it.
    public event EventHandler<CallEndedEventArgs>? CallEnded;

    private void BeginSession()
    {
        _sessionBegan = _time.GetUtcNow();
        _sessionReachedLive = false;
        _sessionLiveAt = null;
        _sessionEndedBy = "user";
        _sessionCredential = UsingByok ? "own_key" : "dorlatix";
        _sessionCaptionStart = Captions.TurnsStarted;
        _sessionSettings = _settings.Current;
        _telemetry.Track("Session Started", Languages(_sessionSettings));
    }

    private void EndSession(SpeechTotals speech)
    {
        if (_sessionBegan is not { } began)
        {
            return;
        }
        _sessionBegan = null;
        var settings = _sessionSettings;

        var properties = Languages(settings);
        properties["duration_s"] = Telemetry.Tenths(_time.GetUtcNow() - began);
        properties["reached_live"] = _sessionReachedLive;
        properties["captions"] = settings.Captions;
        properties["voice_over"] = settings.VoiceOver;
        properties["ended_by"] = _sessionEndedBy;
        properties["credential"] = _sessionCredential;
        properties["speech_s"] = Telemetry.Tenths(speech.Mine);
        properties["their_speech_s"] = Telemetry.Tenths(speech.Theirs);
        properties["translated_s"] = Telemetry.Tenths(speech.Translated);
        properties["caption_lines"] = Captions.TurnsStarted - _sessionCaptionStart;
        _telemetry.Track("Session Ended", properties);

        var duration = _sessionLiveAt is { } live
            ? _time.GetUtcNow() - live
            : TimeSpan.Zero;
        CallEnded?.Invoke(this, new CallEndedEventArgs(duration, _sessionEndedBy));
    }

    private void NoteState(TranslatorState state)
    {
        if (state == TranslatorState.Live)
        {
            _sessionReachedLive = true;
            // The live duration counts talking, not the handshake, so a
            // rebuild keeps the first Live.
            _sessionLiveAt ??= _time.GetUtcNow();
        }
    }

    /// Session Failed fires regardless of
    /// reason, with the reason alongside.
    private void Fail(FailureReason reason)
    {
        ErrorText = Failure.CallText(reason);
        var properties = Languages(_settings.Current);
        properties["reason"] = Failure.Token(reason);
        _telemetry.Track("Session Failed", properties);
    }

    private static TranslatorConfig BuildConfig(TranslationCredential credential, AppSettings s) => new(
        credential,
        s.MyLanguage,
        s.TheirLanguage)
    {
        Microphone = s.Microphone,
        Speaker = s.Speaker,
        VoiceOverSettings = s.VoiceOver
            ? new TranslatorConfig.VoiceOver(s.VoiceOverLevel, s.Ducking ? s.DuckLevel : null,
                Incoming: s.VoiceOverFor != "outgoing", Outgoing: s.VoiceOverFor != "incoming")
            : null,
        EchoCancellation = s.EchoCancellation,
        NoiseReduction = s.RoomMicrophone ? "far_field" : "near_field",
        GroupCall = s.GroupCall,
        TranscribeInput = s.Captions,
    };

    private static Dictionary<string, object> Languages(AppSettings s) => new()
    {
        ["my_language"] = s.MyLanguage,
        ["their_language"] = s.TheirLanguage,
    };

    public static string SignInText => L10n.Get("Choose a plan or try 10 minutes free.");

    public string StateLabel => State switch
    {
        TranslatorState.Idle => L10n.Get("Off"),
        TranslatorState.Starting => L10n.Get("Starting"),
        TranslatorState.Connecting => L10n.Get("Connecting"),
        TranslatorState.Live => L10n.Get("Live"),
        TranslatorState.Reconnecting => L10n.Get("Reconnecting"),
        TranslatorState.Passthrough => OutOfMinutes ? L10n.Get("Out of minutes") : L10n.Get("Direct"),
        TranslatorState.Stopping => L10n.Get("Stopping"),
        _ => L10n.Get("Error"),
    };

    /// Orbit colour and accessibility trait
    /// are both derived from this; a separate ThemeKey would invite the two
    /// to drift.
    public StateTone StateTone => State switch
    {
        TranslatorState.Passthrough when OutOfMinutes => StateTone.OutOfMinutes,
        TranslatorState.Passthrough => StateTone.Direct,
        TranslatorState.Idle or TranslatorState.Stopping => StateTone.Off,
        TranslatorState.Starting or TranslatorState.Connecting or TranslatorState.Reconnecting => StateTone.Busy,
        TranslatorState.Live => StateTone.Live,
        _ => StateTone.Failed,
    };

    /// One line for the window under the orbit.
    public string StatusText
    {
        get
        {
            if (CardDeclinedText is { } declined)
            {
                // Above even an error left over from a failed call: an action
                // the user can take right now outranks an explanation of the
                // past one.
                return declined;
            }
            // The subscription-trial copy shows
            // instead of the out-of-minutes copy while the allowance
            // is still counting.
            if (MinutesExhausted && !InSubscriptionTrial)
            {
                return IsRunning
                    ? L10n.Get("Add minutes above to resume translation. The call stays up.")
                    : L10n.Get("Add minutes to start translating.");
            }
            if (IsRunning && _lost.Count > 0)
            {
                // Ahead of Connecting's generic line: this one names what
                // went away.
                return _lost.Contains(Direction.Outgoing)
                    ? L10n.Get("Reconnecting — your microphone was disconnected")
                    : L10n.Get("Reconnecting — your speaker was disconnected");
            }
            // Direct is a call going through unchanged - the user's audio
            // still reaches the other side, untranslated.
            if (State == TranslatorState.Passthrough)
            {
                return L10n.Get("Translation paused — your audio is going through to the call.");
            }

            if (IsRunning && CallHint is { } hint)
            {
                return hint;
            }

            if (IsWaitingForTranslation)
            {
                return L10n.Get("Waiting for the translation…");
            }

            if (IsRunning)
            {
                return L10n.ForCallApp("In Zoom → Audio: Microphone **Dorlatix Microphone**, Speaker **Dorlatix Speaker**", UsesDriver);
            }
            if (!Credentials.HasToken && Credentials.OpenAiKey is null)
            {
                return SignInText;
            }
            if (!VirtualDevicesPresent)
            {
                return string.Empty;
            }
            return L10n.ForCallApp("Then pick **Dorlatix Microphone** and **Dorlatix Speaker** as the audio devices in Zoom.", UsesDriver);
        }
    }

    public bool StatusIsWarning => IsRunning && CallHint is { } hint && StatusText == hint;

    /// What is wrong with the call app's choice of devices, or the echo
    /// risk, while the call runs.
    private string? CallHint
    {
        get
        {
            switch (_unused)
            {
                case (true, true):
                    return L10n.ForCallApp("Your call app isn’t using **Dorlatix Microphone** or **Dorlatix Speaker**. Choose them in its audio settings.", true);
                case (_, true):
                    return L10n.ForCallApp("Your call app isn’t using **Dorlatix Speaker**. Choose it as the speaker there.", true);
                case (true, _):
                    return L10n.ForCallApp("Your call app isn’t using **Dorlatix Microphone**. Choose it as the microphone there.", true);
                default:
                    // The echo hint only appears without headphones, which no
                    // call app setting fixes.
                    return _echoRisk
                        ? L10n.Get("Echo cancellation is off for this microphone or speaker. Use headphones so the translation isn’t picked up again.")
                        : null;
            }
        }
    }

    public bool IsWaitingForTranslation =>
        State == TranslatorState.Live && _waiting.Count > 0;

    private readonly HashSet<Direction> _waiting = [];

    /// The directions whose speech has not come
    /// back translated yet.
    private void NoteWaiting(Direction direction, bool waiting)
    {
        if (waiting ? _waiting.Add(direction) : _waiting.Remove(direction))
        {
            OnPropertyChanged(nameof(IsWaitingForTranslation));
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// Forget the receipt states that are no longer true: ending the call
    /// ends the wait.
    private void ForgetWaitingUnlessLive(TranslatorState state)
    {
        if (state != TranslatorState.Live)
        {
            _waiting.Clear();
            OnPropertyChanged(nameof(IsWaitingForTranslation));
        }
    }

    /// The directions whose device has been lost, and the reconnect they are
    /// probably on.
    private readonly HashSet<Direction> _lost = [];

    /// What the call app never took a device for.
    private (bool Microphone, bool Speaker) _unused;

    /// Cancellation refused a named
    /// speaker and nothing holds it off.
    private bool _echoRisk;

    private void NoteDeviceLost(Direction direction, bool lost)
    {
        if (lost ? _lost.Add(direction) : _lost.Remove(direction))
        {
            OnPropertyChanged(nameof(StatusText));
        }
    }

    private void ForgetLostDevices(TranslatorState state)
    {
        if ((_lost.Count > 0 && state is TranslatorState.Idle or TranslatorState.Live or TranslatorState.Failed))
        {
            _lost.Clear();
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// StatusIsWarning follows every change of StatusText.
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(StatusText))
        {
            base.OnPropertyChanged(StatusIsWarningChanged);
        }
    }

    private static readonly PropertyChangedEventArgs StatusIsWarningChanged = new(nameof(StatusIsWarning));

    /// Re-handing the same pair is not a
    /// change.
    private void NoteVirtualDevicesUnused(bool microphone, bool speaker)
    {
        if ((_unused.Microphone, _unused.Speaker) != (microphone, speaker))
        {
            _unused = (microphone, speaker);
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// Echo cancellation is asked for, the speaker is
    /// a loudspeaker, and cancellation is not running.
    private void NoteEchoRisk(Translator translator)
    {
        var risk = _settings.Current.EchoCancellation && translator.SpeakerIsLoudspeaker
            && !translator.EchoCancellationActive;
        if (risk != _echoRisk)
        {
            _echoRisk = risk;
            OnPropertyChanged(nameof(StatusText));
        }
    }

    private void ForgetCallHints(TranslatorState state)
    {
        if (state is TranslatorState.Idle or TranslatorState.Failed)
        {
            if (_unused.Microphone || _unused.Speaker || _echoRisk)
            {
                _unused = default;
                _echoRisk = false;
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public string CaptionsPlaceholder => IsRunning ? L10n.Get("Listening…") : L10n.Get("Nothing yet");
    public string StartStopLabel => IsRunning ? L10n.Get("Stop Translating") : L10n.Get("Start Translating");

    // Balance display

    public string MinutesText => Account switch
    {
        { SecondsRemaining: <= 0 } => L10n.Get("Out of minutes"),
        null => Credentials.HasToken ? string.Empty : L10n.Get("Not signed in"),
        _ => MinutesExhausted
            ? L10n.Get("Out of minutes")
            : L10n.Format("%lld min left", Account.MinutesRemaining),
    };

    public bool MinutesWarning => Account is { SecondsRemaining: <= 600 };

    public string PlanText => (Account?.PlanCode is { Length: > 0 } code ? code : Account?.Plan) switch
    {
        "trial" => L10n.Get("Free minutes"),
        "subscription_monthly" => L10n.Get("Monthly plan"),
        "subscription_annual" => L10n.Get("Yearly plan"),
        "legacy_license" or "license" => L10n.Get("License"),
        "legacy_minutes" or "minutes" => L10n.Get("Minutes"),
        "minutes+license" => L10n.Get("Minutes + License"),
        "none" => L10n.Get("Account"),
        { } raw => raw,
        null => Credentials.HasToken ? L10n.Get("Account") : string.Empty,
    };

    public DateTimeOffset? RenewalDate =>
        Account?.RenewsAt is > 0 and { } epoch
            ? TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(epoch), _time.LocalTimeZone)
            : null;

    /// "Renews Dec 31, 2026" / "Ends Dec 31, 2026" - null until a subscriber
    /// has a date to show.
    public string? RenewalText
    {
        get
        {
            if (Account is not { Subscription: true, InSubscriptionTrial: false } ||
                RenewalDate is not { } date)
            {
                return null;
            }

            return Account.CancelAtPeriodEnd
                ? L10n.Format("Ends %@", L10n.MediumDate(date))
                : L10n.Format("Renews %@", L10n.MediumDate(date));
        }
    }

    public bool ShowRenewal => RenewalText is not null;

    // Card failure

    public bool CardFailed => Account?.CardFailed == true;

    /// The warning under the balance badge: what a declined card means and
    /// where to fix it. Shown even with own-key ready - it is about the
    /// subscription or the minutes on the account, not about a call that
    /// would fail today.
    public string? CardDeclinedText => Account switch
    {
        { CardFailed: true, Subscription: true } =>
            L10n.Get("Your card was declined. Update your payment method to keep your subscription."),
        { CardFailed: true } =>
            L10n.Get("Card was declined. Update your payment method to keep adding minutes."),
        _ => null,
    };

    /// Only when the card failed and the
    /// account has a billing customer id.
    public bool ShowManageBilling =>
        Account is { StripeCustomerId: not null, CardFailed: true };

    partial void OnStateChanged(TranslatorState value)
    {
        ForgetWaitingUnlessLive(value);
        ForgetLostDevices(value);
        ForgetCallHints(value);
        ToggleCommand.NotifyCanExecuteChanged();
        ToggleRecordingCommand.NotifyCanExecuteChanged();
    }

    partial void OnCredentialsChanged(AppCredentials value)
    {
        ToggleCommand.NotifyCanExecuteChanged();
    }

    partial void OnAccountChanged(AccountSnapshot? value)
    {
        ToggleCommand.NotifyCanExecuteChanged();
        _telemetry.SetUserId(value?.StripeCustomerId);
    }

    partial void OnVirtualDevicesPresentChanged(bool value)
    {
        ToggleCommand.NotifyCanExecuteChanged();
    }
}
