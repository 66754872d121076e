namespace Dorlatix.Core.Translation;

using System.Globalization;
using System.Threading.Channels;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;

/// <summary>
/// Owns the two <see cref="TranslationPipeline"/>s of a call and bridges the class's one thread
/// contract — a pipeline is used from one thread at a time — to its users, by funnelling every
/// state-changing call through <see cref="SerialQueue"/>. Pipeline events are relayed onto the
/// same queue instead of crossing raw, which is why <see cref="EventRaised"/> is a plain
/// <see cref="EventHandler{TEventArgs}"/>: the translator's work stays in-process on a named
/// background thread, not marshalled onto a UI thread, so there is no dispatcher to subscribe to.
/// </summary>
public sealed class Translator : IAsyncDisposable
{
    internal static readonly TimeSpan CallAppPollPeriod = TimeSpan.FromSeconds(1);

    static readonly Direction[] Directions = [Direction.Outgoing, Direction.Incoming];

    // Retries wait 1 -> 2 -> 5 -> 10 s; a device change retries at once too. A lost direction is
    // given up this long after its own loss, and the clock is cleared only once its device is back.
    internal static readonly TimeSpan RecoveryTimeout = TimeSpan.FromSeconds(60);
    static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
    ];

    readonly SerialQueue _queue = new("translator");
    readonly SharedDorlatixAudioChannel _driver = new(DorlatixAudioDriver.Open);
    /// <summary>
    /// These arrays are indexed by (int)direction, so Direction's two values must be 0 and 1.
    /// </summary>
    readonly TranslationPipeline?[] _pipelines = new TranslationPipeline?[2];
    readonly DirectionEndpoints?[] _endpoints = new DirectionEndpoints?[2];
    readonly RingDrops[] _retiredDrops = new RingDrops[2];
    readonly double[] _recordingRates = new double[2];

    /// <summary>Poller and timer state, touched only from <see cref="_queue"/>.</summary>
    CallAppWatch? _callAppWatch;

    ITimer? _callAppTimer;
    readonly TranslatorConfig _config;
    readonly TimeProvider _time;
    readonly EndpointOpener _open;
    readonly SessionFactory _sessions;
    readonly Debouncer _restart;
    readonly AudioDeviceObserver? _observer;

    /// <summary>
    /// How much speech the streams that have already been retired held back from their ducking, by
    /// the hold each applied. Touched only from <see cref="_queue"/>; a snapshot folds in each live
    /// pipeline's running total.
    /// </summary>
    SpeechTotals _retiredSpeech;

    readonly HashSet<Direction> _ready = [];
    bool _wasLive;
    bool _signedOut;

    /// <summary>Power throttling is switched off for the call that is live.</summary>
    bool _throttlingOptedOut;

    // Device recovery, all of it on the queue. A direction is lost while its pipeline is torn down and
    // being rebuilt; _lostSince is the start of the window that gives up, cleared only once the device
    // is back.
    readonly HashSet<Direction> _lost = [];
    readonly DateTimeOffset?[] _lostSince = new DateTimeOffset?[2];
    readonly Exception?[] _lastRebuildError = new Exception?[2];
    CallRecorder? _recorder;
    /// <summary>
    /// Volatile so State and FailureMessage can be read from any thread while only the queue writes
    /// them.
    /// </summary>
    volatile TranslatorState _state = TranslatorState.Idle;
    volatile string? _failureMessage;
    int _failedRebuilds;
    bool _rebuilding, _changedWhileRebuilding;

    /// <summary>The retry after a failed rebuild — tried even when no further change arrives.</summary>
    ITimer? _retryTimer;

    /// <summary>
    /// Creates the translator without opening either direction: <see cref="StartAsync"/> does that.
    /// The device set is resolved here, once, so both directions share one decision on whether the
    /// call goes through the driver; device changes are watched from here on where Windows audio
    /// allows it.
    /// </summary>
    /// <param name="timeProvider">
    /// Supplies the clock for the timers and the rebuild retry delays; defaults to <see cref="TimeProvider.System"/>.
    /// </param>
    /// <exception cref="AudioServiceUnavailableException">
    /// Thrown when Windows audio cannot be reached, or no driver is installed while the active policy
    /// needs it — one clean message in place of a stack trace from the first device scan.
    /// </exception>
    public Translator(TranslatorConfig config, TimeProvider? timeProvider = null)
        : this(
            config,
            null,
            (c, o, l, t) => new TranslationSession(c, o, l, t),
            timeProvider ?? TimeProvider.System)
    {
        var devices = CallDevices.Resolve(config);
        (Microphone, Speaker) = (devices.Microphone, devices.Speaker);
        (VirtualMicrophone, VirtualSpeaker) = (devices.VirtualMicrophone, devices.VirtualSpeaker);
        UsesDriver = devices.UsesDriver;

        if (Speaker is { } speaker)
            SpeakerIsLoudspeaker = AudioDevices.IsLoudspeaker(speaker.Id);

        // Losing the observer loses only the reaction to device changes; the call otherwise works.
        try
        {
            _observer = new AudioDeviceObserver(_time);
            // The observer raises this on its own thread. OnDevicesChanged only posts to the
            // queue.
            _observer.Changed += (_, _) => OnDevicesChanged();
        }
        catch (AudioServiceUnavailableException ex)
        {
            Log.Warn("device changes will not be watched: " + ex.Message);
        }
    }

    /// <summary>
    /// Integration seam: replaces the endpoint opener and the session factory — a null opener keeps
    /// the real devices.
    /// </summary>
    internal Translator(
        TranslatorConfig config,
        EndpointOpener? open,
        SessionFactory sessions,
        TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(timeProvider);

        _config = config;
        _time = timeProvider;
        _sessions = sessions;

        // The devices are resolved again on every open, keeping the driver decision made for the call.
        _open = open ?? (direction =>
        {
            // UsesDriver is read when the lambda runs, not when it is created. By then the public
            // constructor has filled it in. Through the internal constructor alone it stays false.
            var devices = CallDevices.Resolve(config with { UseDriver = UsesDriver });
            return devices.Open(direction, config, _driver, _time);
        });

        // The debouncer fires on a timer thread, so the restart is posted rather than run in
        // place.
        _restart = new Debouncer(
            AudioDeviceObserver.DebounceWindow,
            () => _queue.Post(BeginRestart),
            timeProvider);
    }

    /// <summary>Every state change and pipeline event arrives here; handlers are never called raw.</summary>
    public event EventHandler<TranslatorEvent>? EventRaised;

    public TranslatorConfig Config => _config;

    /// <summary>The real microphone; carries outgoing capture and incoming voice-over.</summary>
    public AudioDevice? Microphone { get; }

    /// <summary>
    /// The real loudspeaker; plays the other side's audio to the user and carries outgoing voice-over.
    /// Null when the device set resolves none, in which case <see cref="SpeakerIsLoudspeaker"/> stays false.
    /// </summary>
    public AudioDevice? Speaker { get; }

    /// <summary>
    /// The driver's microphone; what the call app is pointed at. Null when nothing is resolved.
    /// </summary>
    public AudioDevice? VirtualMicrophone { get; }

    /// <summary>The driver's loudspeaker; the other side's audio reaches the call app's microphone here. Null as above.</summary>
    public AudioDevice? VirtualSpeaker { get; }

    /// <summary>
    /// True when the call's audio passes through Dorlatix's audio driver, false when it uses the devices
    /// Windows shows. This fixes every routing decision in the call.
    /// </summary>
    public bool UsesDriver { get; }

    /// <summary>
    /// Whether <see cref="Speaker"/> is a loudspeaker. The constructor fills it in from
    /// <see cref="Speaker"/>; false when there is no speaker.
    /// </summary>
    public bool SpeakerIsLoudspeaker { get; init; }

    public TranslatorState State => _state;

    public string? FailureMessage => _failureMessage;

    /// <summary>The streams of both directions' pipelines, outgoing first.</summary>
    public IReadOnlyList<StreamStatus> Streams =>
        Directions.SelectMany(d => _pipelines[(int)d]?.Streams ?? Enumerable.Empty<StreamStatus>()).ToList();

    /// <summary>Whether your microphone is captured with the speaker as its echo reference.</summary>
    public bool EchoCancellationActive => Volatile.Read(ref _endpoints[(int)Direction.Outgoing])?.EchoCancellationActive ?? false;

    /// <summary>The frames a direction's buffers dropped since the call began, across rebuilds.</summary>
    public RingDrops Drops(Direction direction) =>
        _retiredDrops[(int)direction] + (Volatile.Read(ref _pipelines[(int)direction])?.Drops ?? default);

    /// <summary>
    /// The speech time the retired streams have held back from their ducking since the call began,
    /// across restarts and retirements.
    /// </summary>
    public SpeechTotals Speech => _retiredSpeech;

    /// <summary>
    /// Opens both directions and begins relaying. <see cref="TranslatorState.Starting"/> is the
    /// publication of the decision made here: until it is readable the caller has seen nothing but
    /// <see cref="TranslatorState.Idle"/>, so a state poll that lands while both sides are still
    /// connecting cannot decide the whole call has finished. A call that fails anyway overwrites it
    /// with <see cref="TranslatorState.Failed"/> and the message that explains it.
    /// </summary>
    public Task StartAsync(bool passthrough = false, CancellationToken cancellationToken = default)
        => OnQueueAsync(() =>
        {
            // A second start while one is underway or running changes nothing; the state already tells
            // the caller where the call stands.
            if (_state != TranslatorState.Idle)
                return;

            // Per-call totals start from zero, so Drops and Speech count only this call.
            _ready.Clear();
            _wasLive = false;
            _signedOut = false;
            Array.Clear(_retiredDrops);
            _retiredSpeech = default;
            SetState(TranslatorState.Starting);
            try
            {
                foreach (var direction in Directions)
                    Build(direction);
                // Only once both pipelines exist.
                foreach (var direction in Directions)
                    _pipelines[(int)direction]!.Start(passthrough);
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
                // The state is left Failed rather than Idle, so a later StopAsync still retires
                // and stops whatever Build opened before the throw.
                throw;
            }

            SetState(passthrough ? TranslatorState.Passthrough : TranslatorState.Connecting);
            StartCallAppWatch();
        }, cancellationToken);

    /// <summary>
    /// Moves both directions to passthrough without stopping them: each keeps its devices. Asynchronous,
    /// and a no-op when the call is idle, already in passthrough or stopping.
    /// </summary>
    public void EnterPassthrough() => _queue.Post(() =>
    {
        if (_state is TranslatorState.Idle or TranslatorState.Passthrough or TranslatorState.Stopping)
            return;
        PassthroughNow();
    });

    /// <summary>
    /// Starts translating again under a live passthrough. A no-op unless the call is in passthrough.
    /// </summary>
    public void ResumeTranslation() => _queue.Post(() =>
    {
        if (_state != TranslatorState.Passthrough)
            return;
        // Both directions must report Ready again before the call turns Live. A drop before that
        // reads as Connecting, not Reconnecting.
        _ready.Clear();
        _wasLive = false;
        _signedOut = false;
        SetState(TranslatorState.Connecting);
        foreach (var pipeline in _pipelines)
            pipeline?.ResumeTranslation();
    });

    /// <summary>
    /// Retunes both directions' voice-over levels live: no rebuild, no restart.
    /// </summary>
    public void SetVoiceOverLevels(double idleDb, double? duckDb) => _queue.Post(() =>
    {
        foreach (var pipeline in _pipelines)
            pipeline?.SetVoiceOverLevels(idleDb, duckDb);
    });

    /// <summary>
    /// Starts recording the call's audio to the given WAV, one channel per direction, at the rates
    /// both pipelines' outputs run at now. A no-op while already recording or while either direction
    /// is down.
    /// </summary>
    public Task StartRecordingAsync(string path) => OnQueueAsync(() =>
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (_recorder is not null)
            return;
        // The two rates captured here are what AttachTap later compares a rebuilt pipeline
        // against.
        var (outgoing, incoming) = (_pipelines[(int)Direction.Outgoing], _pipelines[(int)Direction.Incoming]);
        if (outgoing is null || incoming is null)
            return;

        _recordingRates[(int)Direction.Outgoing] = outgoing.OutputSampleRate;
        _recordingRates[(int)Direction.Incoming] = incoming.OutputSampleRate;
        _recorder = new CallRecorder(path, _recordingRates[(int)Direction.Outgoing], _recordingRates[(int)Direction.Incoming], _time);
        AttachTap(Direction.Outgoing, outgoing);
        AttachTap(Direction.Incoming, incoming);
    });

    /// <summary>
    /// Stops recording and returns what was captured, or null when nothing was being recorded.
    /// Runs on the queue; the taps are detached before the recorder is stopped.
    /// </summary>
    public Task<CallRecording?> StopRecordingAsync() => OnQueueAsync(StopRecordingNow);

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Claim-and-wind on the queue: stopping twice, or stopping what never ran, changes nothing.
        var pipelines = await OnQueueAsync(() =>
        {
            if (_state is TranslatorState.Idle or TranslatorState.Stopping)
                return [];

            StopRecordingNow();
            ResetRecovery();
            StopCallAppWatch();
            SetState(TranslatorState.Stopping);
            // ToList runs every Retire here on the queue. A lazy Select would run them later off
            // the queue, after the state has already moved on.
            return Directions.Select(Retire).ToList();
        }, cancellationToken).ConfigureAwait(false);
        // An empty list means the call was Idle or already stopping.
        if (pipelines.Count == 0)
            return;

        await Task.WhenAll(pipelines.Select(
            r => StopQuietlyAsync(r.Direction, r.Pipeline, r.Endpoints))).ConfigureAwait(false);

        // Not cancellable: once the pipelines are stopped, the translator must still reach Idle
        // and restore power throttling.
        await OnQueueAsync(() => SetState(TranslatorState.Idle), CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the call first, then releases the device observer, the driver channel, the restart
    /// debouncer and the queue.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The call is stopped first: stopping uses the queue and the driver channel, so they are
        // released afterwards.
        await StopAsync().ConfigureAwait(false);
        _observer?.Dispose();
        _driver.Dispose();
        _restart.Dispose();
        // The queue is completed last, after nothing else can post to it.
        _queue.Complete();
    }

    /// <summary>Resolves when every callback already sent to the callback thread has completed.</summary>
    internal Task WhenIdleAsync() => _queue.WhenIdleAsync();

    Task OnQueueAsync(Action action, CancellationToken cancellationToken = default) =>
        _queue.InvokeAsync(action, cancellationToken);

    Task<T> OnQueueAsync<T>(Func<T> function, CancellationToken cancellationToken = default) =>
        _queue.InvokeAsync(function, cancellationToken);

    void Build(Direction direction)
    {
        // Opens this direction's endpoints; the voice-over settings apply only where they are enabled
        // for this direction.
        var opened = _open(direction);
        var voiceOver = _config.VoiceOverSettings is { } settings
                        && (direction == Direction.Outgoing ? settings.Outgoing : settings.Incoming)
            ? settings
            : null;
        TranslationPipeline pipeline;
        try
        {
            pipeline = new TranslationPipeline(
                new PipelineConfig(_config.Label(direction), opened.Input, opened.Output,
                    _config.Options(direction), _config.Credential)
                {
                    // Only the incoming side normalises; a group call uses the group response.
                    SilenceGate = _config.SilenceGate,
                    NormalizeInput = direction == Direction.Incoming && _config.NormalizeIncoming,
                    NormalizerResponse = direction == Direction.Incoming && _config.GroupCall
                        ? InputNormalizer.Response.Room
                        : InputNormalizer.Response.Call,
                    VoiceOverGainDb = voiceOver?.IdleDb,
                    VoiceOverDuckDb = voiceOver?.DuckDb,
                },
                _time,
                _sessions);
        }
        catch
        {
            // Nothing else owns the endpoints until the pipeline exists, so a failed construction
            // must release them here.
            opened.Dispose();
            throw;
        }

        // Pipeline events arrive on the pipeline's thread and are handled only on the queue. The
        // direction is captured here because the event does not carry it.
        pipeline.EventRaised += (sender, pipelineEvent) => _queue.Post(() =>
            Handle(direction, sender, pipelineEvent));

        Volatile.Write(ref _pipelines[(int)direction], pipeline);
        Volatile.Write(ref _endpoints[(int)direction], opened);
        // A pipeline rebuilt during a recording is tapped again, subject to the rate check in
        // AttachTap.
        if (_recorder is not null)
            AttachTap(direction, pipeline);
    }

    void Handle(Direction direction, object? sender, PipelineEvent pipelineEvent)
    {
        // A pipeline thread may run ahead of the rebuild that replaced it; only the object registered
        // for this direction speaks for it.
        if (sender != _pipelines[(int)direction])
            return;

        switch (pipelineEvent)
        {
            case PipelineEvent.Ready:
                _ready.Add(direction);
                // The call becomes Live only from Connecting or Reconnecting. A Ready arriving in
                // passthrough is recorded in _ready and changes no state.
                if (_ready.Count == Directions.Length && _state is TranslatorState.Connecting or TranslatorState.Reconnecting)
                {
                    _wasLive = true;
                    SetState(TranslatorState.Live);
                }
                break;

            case PipelineEvent.Reconnecting:
                NotReady(direction);
                break;

            case PipelineEvent.Transcript { Kind: var kind, Text: var text }:
                Raise(new TranslatorEvent.Transcript(direction, kind, text));
                break;

            case PipelineEvent.Balance { SecondsRemaining: var seconds }:
                Raise(new TranslatorEvent.Balance(seconds));
                break;

            case PipelineEvent.WaitingForTranslation { Waiting: var waiting }:
                Raise(new TranslatorEvent.WaitingForTranslation(direction, waiting));
                break;

            case PipelineEvent.FirstAudio { Latency: var latency }:
                Raise(new TranslatorEvent.FirstAudio(direction, latency));
                break;

            case PipelineEvent.Failed { Message: var message }:
                // A pipeline that reports failure after the call has been wound down, or after both
                // its streams were switched off deliberately, changes nothing.
                if (!IsWinding && _state != TranslatorState.Passthrough)
                    Fail(message);
                break;

            case PipelineEvent.Passthrough:
                // The other side was switched off deliberately; this one goes with it.
                if (!IsWinding && _state != TranslatorState.Passthrough)
                    PassthroughNow();
                break;

            case PipelineEvent.SignedOut:
                // Signing out turns the call to passthrough, and is reported once however many
                // directions notice.
                if (!IsWinding)
                    PassthroughNow();
                if (!_signedOut)
                {
                    _signedOut = true;
                    Raise(new TranslatorEvent.SignedOut());
                }

                break;

            case PipelineEvent.DeviceLost { Error: var error }:
                OnDeviceLost(direction, error);
                break;
        }
    }

    bool IsWinding => _state is TranslatorState.Idle or TranslatorState.Stopping or TranslatorState.Failed;

    void NotReady(Direction direction)
    {
        _ready.Remove(direction);
        // Reconnecting is reported only once the call has been Live since the last start or
        // resume. Before that it is Connecting. Passthrough and Failed are left untouched.
        if (_state is TranslatorState.Live or TranslatorState.Connecting or TranslatorState.Reconnecting)
            SetState(_wasLive ? TranslatorState.Reconnecting : TranslatorState.Connecting);
    }

    /// <summary>
    /// Makes a direction no longer this call's — forgetting which pipeline stands for it, keeping its
    /// drop total, and handing the pair back so the caller can wind it down. The one place a
    /// direction's pipeline and endpoints leave the translator, whichever way the call goes away.
    /// </summary>
    (Direction Direction, TranslationPipeline? Pipeline, DirectionEndpoints? Endpoints) Retire(Direction direction)
    {
        var i = (int)direction;
        var pipeline = _pipelines[i];
        var endpoints = _endpoints[i];
        if (pipeline is not null)
        {
            // A retired pipeline must not keep writing into the recorder while it winds down.
            pipeline.SetOutputTap(null);
            // The pipeline's drops are folded in before it is forgotten, so Drops(direction) stays
            // continuous across rebuilds and stops.
            _retiredDrops[i] += pipeline.Drops;
        }

        Volatile.Write(ref _pipelines[i], null);
        Volatile.Write(ref _endpoints[i], null);
        _ready.Remove(direction);
        return (direction, pipeline, endpoints);
    }

    async Task StopQuietlyAsync(
        Direction direction, TranslationPipeline? pipeline, DirectionEndpoints? endpoints)
    {
        try
        {
            if (pipeline is not null)
                await pipeline.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // This is reachable only when pipeline was non-null, because the await is guarded by
            // that check.
            Log.Warn($"[{pipeline!.Label}] stop failed: {ex.Message}");
        }
        finally
        {
            // The endpoints are released whether or not the pipeline's stop threw, and only after
            // it.
            endpoints?.Dispose();
            if (pipeline is not null)
            {
                var speech = SpeechTotals.Of(direction, pipeline);
                // This finally block runs off the queue, but _retiredSpeech is queue-only, so the
                // total is posted back. It is computed here, after the pipeline has stopped, so
                // the post carries its final count.
                _queue.Post(() => _retiredSpeech += speech);
            }
        }
    }

    /// <summary>
    /// Switches both directions to passthrough, and only then declares the call in passthrough.
    /// </summary>
    void PassthroughNow()
    {
        foreach (var pipeline in _pipelines)
            pipeline?.EnterPassthrough();
        SetState(TranslatorState.Passthrough);
    }

    /// <summary>
    /// Gives a pipeline's output to the recorder. A pipeline whose output runs at another rate than
    /// the recording was started with is not recorded, and its side of the recording stays silent.
    /// </summary>
    void AttachTap(Direction direction, TranslationPipeline pipeline)
    {
        var recorder = _recorder!;
        // This is an exact match against the rate captured when recording started. A rebuilt
        // device at any other rate is left out, rather than written at the wrong speed.
        if (pipeline.OutputSampleRate != _recordingRates[(int)direction])
        {
            Log.Warn(
                $"[{pipeline.Label}] the rebuilt device runs at another rate; this side of the recording stays silent");
            return;
        }

        pipeline.SetOutputTap(direction == Direction.Outgoing
            ? new AudioFramesCallback(recorder.WriteLeft)
            : new AudioFramesCallback(recorder.WriteRight));
    }

    /// <summary>Queue-only. Idempotent: a second stop returns null without touching the file.</summary>
    CallRecording? StopRecordingNow()
    {
        var recorder = _recorder;
        if (recorder is null)
            return null;

        // The taps are removed before Stop, so no pipeline writes into a recorder that is
        // finishing its file.
        foreach (var pipeline in _pipelines)
            pipeline?.SetOutputTap(null);
        _recorder = null;
        return recorder.Stop();
    }

    void Fail(string message)
    {
        _failureMessage = message;
        SetState(TranslatorState.Failed, message);
    }

    void SetState(TranslatorState state, string? message = null)
    {
        // A repeated state raises no second StateChanged and never toggles power throttling twice.
        if (_state == state)
            return;
        _state = state;

        // Processing power drops exactly while a call is up, and comes back when the call goes — every
        // path out funnels through here, so no exit needs its own restore.
        if (state is TranslatorState.Live && !_throttlingOptedOut)
        {
            _throttlingOptedOut = true;
            Log.Info(PowerThrottling.OptOut() ? "efficiency mode off for this call" : "could not turn efficiency mode off");
        }
        else if (state is TranslatorState.Idle && _throttlingOptedOut)
        {
            _throttlingOptedOut = false;
            PowerThrottling.Restore();
        }

        Raise(new TranslatorEvent.StateChanged(state, message));
    }

    void Raise(TranslatorEvent translatorEvent)
    {
        try
        {
            // A throwing subscriber is logged and swallowed. Otherwise it would abort the queue
            // work that raised the event, midway through a state change.
            EventRaised?.Invoke(this, translatorEvent);
        }
        catch (Exception ex)
        {
            Log.Error($"translator event handler threw: {ex}");
        }
    }

    /// <summary>Device-change notification from <see cref="_observer"/>; any thread.</summary>
    internal void OnDevicesChanged() => _queue.Post(() =>
    {
        // Only a lost direction needs a rebuild; the debounce holds it until the device list settles.
        if (_lost.Count > 0)
            _restart.Trigger();
    });

    // ---- device loss and recovery, all on the queue ----

    /// <summary>
    /// Takes a direction out of the call because its device lost its stream. The other side keeps
    /// running: one direction's loss is not the call's. The first loss of a direction starts its
    /// recovery clock in <see cref="_lostSince"/>. A busy device is the one fault a retry can never
    /// fix, and ends the call there and then instead.
    /// </summary>
    void OnDeviceLost(Direction direction, Exception error)
    {
        if (IsWinding || _state == TranslatorState.Starting)
            return;

        // A busy device fails the call at once, with no recovery clock and no retry.
        if (error is AudioDeviceBusyException)
        {
            Fail(error.Message);
            return;
        }

        Log.Warn(
            $"[{_config.Label(direction)}] device lost ({error.Message}); restarting once the device list settles");
        _lost.Add(direction);
        // The ??= keeps the time of the first loss. A repeated loss before the device is back does
        // not restart the give-up clock, which TryRebuild clears only on success.
        _lostSince[(int)direction] ??= _time.GetUtcNow();

        // The direction stops being ready, so a live call turns to Reconnecting.
        NotReady(direction);
        Raise(new TranslatorEvent.DeviceLost(direction));
        _restart.Trigger();
    }

    /// <summary>The restart window has closed and the device list has held still.</summary>
    void BeginRestart()
    {
        // No loss left, or a call winding down, makes a late window or retry a no-op.
        if (_lost.Count == 0 || IsWinding)
            return;

        // A window closing while the previous attempt is still out is a change during it, and is
        // answered by one more pass once the attempt finishes.
        if (_rebuilding)
        {
            _changedWhileRebuilding = true;
            return;
        }

        // A pending backoff retry would start a second pass on top of this one, so it is dropped
        // here. RetryLater arms a fresh one if this pass fails.
        DisposeRetryTimer();
        _rebuilding = true;
        var directions = _lost.Order().ToArray();
        // Materialised on the queue for the same reason as in StopAsync. Each pipeline is
        // unregistered before the pass that rebuilds it can see its events.
        var retired = directions.Select(Retire).ToList();
        _ = RestartAsync(directions, retired);
    }

    async Task RestartAsync(
        Direction[] directions,
        List<(Direction Direction, TranslationPipeline? Pipeline, DirectionEndpoints? Endpoints)> retired)
    {
        // Every retired pipeline is finished before the first rebuild.
        await Task.WhenAll(retired.Select(
            r => StopQuietlyAsync(r.Direction, r.Pipeline, r.Endpoints))).ConfigureAwait(false);

        await OnQueueAsync(() =>
        {
            // Cleared only once every retired pipeline has stopped. A debounce window that closed
            // meanwhile found _rebuilding set and raised _changedWhileRebuilding, which is
            // answered below.
            _rebuilding = false;
            Exception? lastError = null;

            foreach (var direction in directions)
            {
                // StopAsync or a busy-device failure may land while the retired pipelines were
                // stopping. A winding call is not rebuilt.
                if (IsWinding)
                    return;

                var error = TryRebuild(direction);
                if (error is not null)
                {
                    if (error is AudioDeviceBusyException)
                    {
                        Fail(error.Message);
                        return;
                    }

                    lastError = error;
                }
            }

            if (_lost.Count == 0)
            {
                ResetRecovery();
                return;
            }

            // Another change during the pass, or a pass without an error, waits for the list to settle
            // again; otherwise the retry schedule takes over.
            if (_changedWhileRebuilding || lastError is null)
            {
                _changedWhileRebuilding = false;
                _restart.Trigger();
                return;
            }

            RetryLater();
        }).ConfigureAwait(false);
    }

    /// <summary>Returns null on success, or what kept this direction lost.</summary>
    Exception? TryRebuild(Direction direction)
    {
        try
        {
            Build(direction);
            // Passthrough survives the device coming back: the rebuilt pipeline goes straight back to
            // relaying, so the call never returns to translating without being asked.
            _pipelines[(int)direction]!.Start(passthrough: _state == TranslatorState.Passthrough);
        }
        catch (Exception ex)
        {
            // The endpoint open or the pipeline build raced a device still finishing its teardown;
            // the half-wired pair is wound down off the queue and the loss stands for another attempt.
            var failed = Retire(direction);
            // The failed pair is stopped off the queue without waiting, so the queue is not
            // blocked by a device that is still tearing down.
            _ = StopQuietlyAsync(direction, failed.Pipeline, failed.Endpoints);

            Log.Warn(
                $"[{_config.Label(direction)}] could not reopen the devices yet: {ex.Message}");
            _lastRebuildError[(int)direction] = ex;
            Raise(new TranslatorEvent.DeviceLost(direction));
            return ex;
        }

        // Only a successful reopen clears the loss and its give-up clock.
        _lost.Remove(direction);
        _lostSince[(int)direction] = null;
        _lastRebuildError[(int)direction] = null;
        Log.Info($"[{_config.Label(direction)}] restarted on the current devices");
        Raise(new TranslatorEvent.DeviceRestarted(direction));
        return null;
    }

    /// <summary>
    /// Some of the lost set could not be reopened under roughly this stable device list: poll again
    /// on a schedule and at once on any device change, and give the whole set up <see cref="RecoveryTimeout"/>
    /// after the first loss.
    /// </summary>
    void RetryLater()
    {
        var now = _time.GetUtcNow();
        // The backoff index stops at the last entry, so failed passes 1, 2, 3 wait 1, 2 and 5 s
        // and every later one waits 10 s. The count grows until ResetRecovery, so it carries
        // across passes that keep failing.
        var delay = RetryDelays[Math.Min(_failedRebuilds, RetryDelays.Length - 1)];
        _failedRebuilds++;

        // Each lost direction gives up RecoveryTimeout after its own loss; the retry waits no longer
        // than the nearest give-up.
        foreach (var direction in _lost.Order())
        {
            // Time left before this direction is given up. A direction lost 55 s ago has 5 s left,
            // so a 10 s backoff shrinks to 5 s. A direction with no recorded loss time counts as
            // lost now and gets the full RecoveryTimeout.
            var remaining = RecoveryTimeout - (now - (_lostSince[(int)direction] ?? now));
            if (remaining <= TimeSpan.Zero)
            {
                // The last rebuild error explains the give-up, where there was one.
                var detail = _lastRebuildError[(int)direction]?.Message ?? "device not back yet";
                // The direction name is lowercased into the message, for example "outgoing".
                Fail($"could not reopen the {direction.ToString().ToLowerInvariant()} devices: {detail}");
                return;
            }

            if (delay > remaining)
                delay = remaining;

            // A lost direction is not ready until its device is back.
            NotReady(direction);
        }

        // The first lost direction labels the log line.
        var owner = _lost.Order().First();
        // The delay is formatted with "0.#" in the invariant culture, so 2.5 s logs as "2.5" and
        // 10 s as "10".
        Log.Info(
            $"[{_config.Label(owner)}] retrying the devices in {delay.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture)} s or on the next device change");
        // The timer fires once, and BeginRestart runs on the queue, where it gives up or rebuilds.
        // A device change can start a pass sooner through the debouncer.
        _retryTimer = _time.CreateTimer(
            _ => _queue.Post(BeginRestart), null, delay, Timeout.InfiniteTimeSpan);
    }

    void ResetRecovery()
    {
        _lost.Clear();
        Array.Clear(_lostSince);
        Array.Clear(_lastRebuildError);
        _failedRebuilds = 0;
        _changedWhileRebuilding = false;
        DisposeRetryTimer();
    }

    void DisposeRetryTimer()
    {
        _retryTimer?.Dispose();
        _retryTimer = null;
    }

    // ---- call-app presence ----

    /// <summary>
    /// Provider seam over the driver's call-app state — the real provider is the driver channel's
    /// <see cref="SharedDorlatixAudioChannel.TryGetStatus"/>, used when the call goes through the driver;
    /// only a test overrides it.
    /// </summary>
    internal Func<DorlatixAudioStatus?>? CallAppStatus { get; init; }

    /// <summary>
    /// Arms the call-app poller where watching is possible: a reader is given, or the driver is in
    /// use.
    /// </summary>
    void StartCallAppWatch()
    {
        var read = CallAppStatus;
        read ??= UsesDriver ? _driver.TryGetStatus : null;
        // Without a status reader there is nothing to poll. An existing timer means the poller is
        // already armed.
        if (read is null || _callAppTimer is not null)
            return;

        _callAppWatch = new CallAppWatch(_time);
        _callAppTimer = _time.CreateTimer(
            _ => _queue.Post(() => PollCallApp(read)), null, CallAppPollPeriod, CallAppPollPeriod);
    }

    /// <summary>One poll, on the queue: outside a live or passthrough call the watch resets, and an
    /// unreadable status changes nothing. The outgoing speech total, retired and live, feeds the
    /// watch.</summary>
    void PollCallApp(Func<DorlatixAudioStatus?> read)
    {
        var watch = _callAppWatch;
        if (watch is null)
            return;

        bool changed;
        if (_state is TranslatorState.Live or TranslatorState.Passthrough)
        {
            var status = read();
            if (status is null)
                return;
            // The outgoing speech held back so far: streams already retired plus the live outgoing
            // pipeline.
            var speechSeconds = _retiredSpeech.Mine + (_pipelines[(int)Direction.Outgoing]?.SpeechSeconds ?? 0);
            changed = watch.Update(status.Value, speechSeconds);
        }
        else
        {
            // Outside a live or passthrough call, the watch is reset. An event follows only if it
            // had been reporting something unused.
            changed = watch.Reset();
        }

        if (changed)
            RaiseUnused(watch);
    }

    void StopCallAppWatch()
    {
        _callAppTimer?.Dispose();
        _callAppTimer = null;

        var watch = _callAppWatch;
        // A final reset on stop clears any unused report, so listeners do not keep a stale
        // warning.
        if (watch is not null && watch.Reset())
            RaiseUnused(watch);
        _callAppWatch = null;
    }

    /// <summary>Logs and reports which of the virtual devices the call app is not using.</summary>
    void RaiseUnused(CallAppWatch watch)
    {
        var (microphoneUnused, speakerUnused) = watch.Unused;
        var detail = (microphoneUnused, speakerUnused) switch
        {
            (false, false) => "call app watch: nothing unused",
            (true, false) => $"no running stream from the call app on Dorlatix Microphone for {CallAppWatch.Grace.TotalSeconds:F0}s",
            (false, true) => $"no running stream from the call app on Dorlatix Speaker for {CallAppWatch.Grace.TotalSeconds:F0}s",
            _ => $"no running stream from the call app on Dorlatix Microphone or Dorlatix Speaker for {CallAppWatch.Grace.TotalSeconds:F0}s",
        };
        Log.Info(detail);

        Raise(new TranslatorEvent.VirtualDevicesUnused(microphoneUnused, speakerUnused));
    }
}
