using System.Runtime.InteropServices;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;
using static System.FormattableString;
using Lock = System.Threading.Lock;

namespace Dorlatix.Core.Translation;

/// <summary>
/// One direction: input device -> translated audio -> output device.
///
/// The audio callbacks and the WebSocket receive loop run on separate threads. Captured
/// audio lands in a lock-free ring buffer; a background encoder drains it every 20 ms,
/// resamples it to 24 kHz mono, and sends it. Translated audio lands in a jitter buffer
/// that the render callback drains on demand, substituting silence (and reporting an
/// underrun) instead of ever blocking.
/// </summary>
internal sealed class TranslationPipeline : IAsyncDisposable
{
    /// <summary>Input mixed above this is treated as speech.</summary>
    public const float SpeechThresholdDb = -35f;

    // Translated audio at or below this level is treated as silence: it ends the current
    // phrase instead of being queued for playback.
    public const float OutputFloorDb = -70f;

    /// <summary>
    /// How long the session may go without translated audio while speech is being
    /// captured before it is rotated to a fresh one.
    /// </summary>
    public static readonly TimeSpan OutputStallTimeout = OutputStallWatch.Timeout;

    /// <summary>
    /// The output jitter buffer's start offset. It is also added to the measured wait in
    /// the first-audio latency line.
    /// </summary>
    public static readonly TimeSpan PlaybackCushion = TimeSpan.FromMilliseconds(300);

    /// <summary>Period of the encoder's tick. One tick = 480 frames at 24 kHz exactly.</summary>
    public static readonly TimeSpan EncoderTick = TimeSpan.FromMilliseconds(20);

    // Captured frames flow through a ring buffer to the encoder; this absorbs input bursts.
    private const int CaptureRingFrames = 480 * 1000;

    private static readonly TimeSpan LevelLogPeriod = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan LockstepTimeout = TimeSpan.FromSeconds(5);

    private readonly PipelineConfig _config;
    private readonly TimeProvider _time;
    private readonly SessionFactory _createSession;

    private readonly FloatRingBuffer _captureRing = new(CaptureRingFrames);
    private readonly JitterBuffer _translationBuffer;
    private readonly JitterBuffer _voiceOverBuffer;
    private readonly FloatRingBuffer _passthroughBuffer;
    private readonly Ducker? _ducker;
    private readonly SincResampler _outputResampler; // 24 kHz -> output rate, render thread only
    private readonly Lock _outputLock = new();
    private readonly Lock _sessionLock = new();
    private readonly OutputStallWatch _stallWatch;
    private TranslationSession _session;
    private AudioFramesCallback? _tap;
    private float[] _outputScratch = new float[4096];

    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Written from session events and the public API, read by the render callback and the encoder
    /// on every block.
    /// </summary>
    private volatile bool _passthrough;
    /// <summary>
    /// Ints so Interlocked.Exchange can act as a run-once guard; Start and StopAsync each proceed
    /// only on the first call.
    /// </summary>
    private int _started;
    private int _stopped;
    private long _framesReceived;
    private long _speechFrames;
    private long _translatedFrames;

    /// <param name="config">Everything this direction needs. Validated, not cloned:
    /// build a fresh config per pipeline rather than sharing one you mutate.</param>
    /// <param name="timeProvider">Injectable for tests. Default: <see cref="TimeProvider.System"/>.</param>
    public TranslationPipeline(PipelineConfig config, TimeProvider? timeProvider = null)
        : this(config, timeProvider, static (credential, options, label, time)
            => new TranslationSession(credential, options, label, time))
    {
    }

    // ------------------------------------------------------------------
    //  Lifecycle.
    // ------------------------------------------------------------------

    internal TranslationPipeline(PipelineConfig config, TimeProvider? timeProvider,
        SessionFactory createSession)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(createSession);
        // A zero chunk would make every pass of the ship loop in Encode send nothing and never
        // advance.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(config.ChunkSeconds);

        _config = config;
        _time = timeProvider ?? TimeProvider.System;
        _createSession = createSession;
        _stallWatch = new OutputStallWatch(_time, config.Options.TranscribeInput);

        double outRate = config.Output.SampleRate;
        // At a 48 kHz output: capacity 5,760,000 frames (120 s), prefill 5,760, maxDepth 288,000,
        // hold 14,400 (the 300 ms cushion), resumeWithin 96,000.
        _translationBuffer = new JitterBuffer(capacity: (int)(outRate * 120),
            prefill: (int)(outRate * 0.12),
            maxDepth: (int)(outRate * 6),
            hold: (int)(outRate * PlaybackCushion.TotalSeconds),
            resumeWithin: (int)(outRate * 2));
        // The reference: the capture, mixed in at its own level, with no engine in it.
        _voiceOverBuffer = new JitterBuffer(capacity: (int)(outRate * 10),
            prefill: (int)(outRate * 0.04), maxDepth: (int)(outRate * 0.3),
            hold: 0, resumeWithin: 0);
        // Four seconds of output-rate audio, 192,000 frames at 48 kHz.
        _passthroughBuffer = new FloatRingBuffer((int)(outRate * 4));
        _ducker = config.VoiceOverGainDb is { } gain
            ? new Ducker(gain, config.VoiceOverDuckDb, outRate) : null;
        _outputResampler = new SincResampler(TranslationSession.SampleRate, outRate);
        _underruns = new PlaybackUnderruns((int)(outRate * 2));
        // InitEncoder creates the gate and normalizer that HealthCounters reads, so it runs before
        // the health watch is built.
        InitEncoder();
        _health = new DirectionHealth(config.Label, _time, _stallWatch, config.Input.SampleRate, outRate);
        // Created last: NewSession subscribes OnSessionEvent, which touches the buffers, underrun
        // counter and stall watch set up above.
        _session = NewSession();

        // Only the callbacks are wired here. Devices do not run until Start, so nothing is
        // captured or rendered before then.
        config.Input.FramesAvailable = _captureRing.Write;
        config.Output.Render = RenderInto;
        config.Input.Stopped += OnEndpointStopped;
        config.Output.Stopped += OnEndpointStopped;
    }

    public event EventHandler<PipelineEvent>? EventRaised;

    public string Label => _config.Label;
    public double OutputSampleRate => _config.Output.SampleRate;
    public bool IsPassthrough => _passthrough;
    public long FramesReceived => Interlocked.Read(in _framesReceived);

    /// <summary>Seconds of captured input above <see cref="SpeechThresholdDb"/> since <c>Start</c>.</summary>
    public double SpeechSeconds => Interlocked.Read(in _speechFrames) / _config.Input.SampleRate;

    /// <summary>Seconds of translated audio received above <see cref="OutputFloorDb"/> since
    /// <c>Start</c>.</summary>
    public double TranslatedSeconds => Interlocked.Read(in _translatedFrames) / (double)TranslationSession.SampleRate;

    public RingDrops Drops => new(
        _captureRing.DroppedFrames,
        _translationBuffer.DroppedFrames,
        _voiceOverBuffer.DroppedFrames,
        _passthroughBuffer.DroppedFrames);

    /// <summary>The capture and render streams this direction runs on.</summary>
    public IEnumerable<StreamStatus> Streams =>
        [StreamStatus.Of(Label + " capture", _config.Input), StreamStatus.Of(Label + " render", _config.Output)];

    /// <summary>Frames waiting in the translation jitter buffer. Test seam.</summary>
    internal int TranslationBuffered => _translationBuffer.Available;

    /// <summary>The connection currently sending. It is replaced when translation resumes.
    /// Test seam.</summary>
    internal TranslationSession Session => CurrentSession();

    /// <summary>Open the session and start devices. Non-blocking for the caller; state
    /// arrives as <see cref="EventRaised"/>.</summary>
    /// <param name="passthrough">Mute the session immediately and route capture straight
    /// to output.</param>
    public void Start(bool passthrough = false)
    {
        // A second Start is a no-op, including one made after StopAsync.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;

        string voiceOver = _config.VoiceOverGainDb is { } v
            ? _config.VoiceOverDuckDb is { } d
                ? Invariant($", voice-over: original at {v:F0} dB, ducked to {d:F0} dB while translating")
                : Invariant($", voice-over: original at a constant {v:F0} dB")
            : "";
        string group = _config.NormalizerResponse == InputNormalizer.Response.Room
            ? ", group call: no noise reduction on their audio, normalizer follows a change of talker in ~0.1 s"
            : "";

        Log.Info(Invariant($"[{Label}] {_config.Input.Name} ({_config.Input.SampleRate:F0} Hz) -> ") +
                 Invariant($"{_config.Options.TargetLanguage} -> {_config.Output.Name} ") +
                 Invariant($"({_config.Output.SampleRate:F0} Hz){voiceOver}{group}"));

        // In passthrough the session is never started; EnterPassthrough stops it without waiting.
        if (passthrough) EnterPassthrough(announce: false);
        else CurrentSession().Start();

        _config.Input.Start();
        _config.Output.Start();
        StartEncoder();
    }

    /// <summary>Muted: capture routed straight to the output.</summary>
    public void EnterPassthrough() => EnterPassthrough(announce: true);

    /// <summary>Back out of <see cref="EnterPassthrough()"/> without disturbing the devices
    /// or playback. No-op once stopped: after that there is no session to resume.</summary>
    public void ResumeTranslation()
    {
        // No-op before Start and after StopAsync. Outside passthrough it still swaps in a fresh
        // session.
        if (Volatile.Read(in _started) == 0 || Volatile.Read(in _stopped) != 0) return;
        // Drops mirrored capture, stale translation and stale reference so the resumed output
        // starts from empty buffers.
        _passthroughBuffer.Clear();
        _translationBuffer.Clear();
        _voiceOverBuffer.Clear();

        // A fresh connection has no response in flight: the first clause after resuming
        // opens one, and it reads that clause.
        var replacement = NewSession();
        TranslationSession retired;
        // The swap is under the same lock as CurrentSession, so senders and the event filter see
        // either the old session or the new one, never a torn read.
        using (_sessionLock.EnterScope())
        {
            retired = _session;
            _session = replacement;
        }
        // Cleared only after the swap, so the encoder's next chunk goes to the replacement rather
        // than the retired session.
        _passthrough = false;

        Log.Info($"[{Label}] resuming translation");
        // Started after it is published: any Ready it raises must pass the ReferenceEquals filter
        // in OnSessionEvent.
        replacement.Start();

        // Not awaited. RetireAsync logs a failed dispose as a warning and never throws back here.
        _ = RetireAsync(retired);
    }

    // ------------------------------------------------------------------
    //  Output tap -- recorders listen here without adding a buffer stage.
    // ------------------------------------------------------------------

    /// <summary>
    /// Hear exactly what this pipeline would hand to its output device, one render block at
    /// a time: translated speech, passthrough, underrun silence and voice-over mix already
    /// applied. The callback runs on the output device's render thread and must not block.
    /// </summary>
    public void SetOutputTap(AudioFramesCallback? tap) => Volatile.Write(ref _tap, tap);

    /// <summary>
    /// Set or clear the voice-over levels while the pipeline runs. Ignored when this
    /// pipeline was built without a voice-over gain.
    /// </summary>
    public void SetVoiceOverLevels(double idleDb, double? duckDb) => _ducker?.SetLevels(idleDb, duckDb);

    // ------------------------------------------------------------------
    //  Stop.
    // ------------------------------------------------------------------

    // Order matters. Detach and stop the capture first so no new audio is sent; stop the
    // encoder; stop the session; only then stop the output, whose render callback drains
    // the jitter buffer.
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // DisposeAsync also lands here, so disposing after a stop does nothing more.
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;

        // Unsubscribed before the Stop calls below, so a Stopped raised by our own shutdown is not
        // reported as DeviceLost.
        _config.Input.Stopped -= OnEndpointStopped;
        _config.Output.Stopped -= OnEndpointStopped;

        _config.Input.Stop();
        // Waits at most 2 s for the encoder thread, then carries on whether or not it has exited.
        StopEncoder();

        var session = CurrentSession();
        try
        {
            await session.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // In the finally so the output stops and the session is disposed even if the session
            // stop throws or is cancelled.
            _config.Output.Stop();
            await session.DisposeAsync().ConfigureAwait(false);
        }

        // Both counts are 24 kHz session samples. FramesReceived includes chunks at or below the
        // output floor that were never queued.
        Log.Info(Invariant($"[{Label}] stopped: sent {FramesSent / (double)TranslationSession.SampleRate:F1}s, ") +
                 Invariant($"received {FramesReceived / (double)TranslationSession.SampleRate:F1}s of audio") +
                 $"{UnderrunSummary()}{GateSummary()}");
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    // ------------------------------------------------------------------
    //  Real-time callbacks.
    // ------------------------------------------------------------------

    // Scratch for the voice-over reference, mixed in one slice at a time.
    private const int MixScratchFrames = 8192;
    private readonly float[] _mixScratch = new float[MixScratchFrames];

    /// <summary>Runs on the render thread; must not allocate.</summary>
    private void RenderInto(Span<float> buffer)
    {
        // While muted, underrun counting is paused so passthrough gaps are not reported as
        // translation underruns.
        if (_passthrough)
        {
            _passthroughBuffer.Read(buffer);
            _underruns.Pause();
        }
        else
        {
            int fromTranslation = _translationBuffer.Read(buffer);
            // Receives the frames that came from translation and the full block length, so a short
            // read can be counted.
            _underruns.Rendered(fromTranslation, buffer.Length);
            Interlocked.Add(ref _playedFrames, fromTranslation);
            if (_ducker is not null)
            {
                // The reference is always read, whether or not translation is playing.
                for (int offset = 0; offset < buffer.Length; offset += MixScratchFrames)
                {
                    var slice = buffer.Slice(offset, Math.Min(MixScratchFrames, buffer.Length - offset));
                    var refSlice = _mixScratch.AsSpan(0, slice.Length);
                    _voiceOverBuffer.Read(refSlice);
                    _ducker.Mix(refSlice, slice, translationActive: fromTranslation > 0);
                }
            }
        }

        // The tap is read once, so a concurrent SetOutputTap(null) cannot clear it between the
        // check and the call. It sees the block after mixing.
        Volatile.Read(in _tap)?.Invoke(buffer);
    }

    private void OnEndpointStopped(object? sender, EndpointStoppedEventArgs e)
    {
        // The sender is either endpoint; whichever cast succeeds supplies the name.
        Log.Warn($"[{Label}] {(sender as IAudioInputEndpoint)?.Name ?? (sender as IAudioOutputEndpoint)?.Name} stopped: {e.Error.Message}");
        Raise(new PipelineEvent.DeviceLost(e.Error));
    }

    private void Raise(PipelineEvent pipelineEvent)
    {
        // A throwing subscriber is logged and swallowed, so it cannot escape onto the encoder,
        // render or session thread that raised the event.
        try { EventRaised?.Invoke(this, pipelineEvent); }
        catch (Exception e) { Log.Error($"[{Label}] event handler threw: {e}"); }
    }

    // ------------------------------------------------------------------
    //  Encoder. A dedicated thread woken by a timer tick. The tick never blocks: sends
    //  are async.
    // ------------------------------------------------------------------

    private SincResampler _inputResampler = null!;
    private SincResampler _voiceOverResampler = null!;
    private InputNormalizer? _normalizer;
    private SilenceGate? _gate;
    private float[] _captured = null!;
    private float[] _resampled = null!;
    private float[] _pending = null!;
    private byte[] _chunkBytes = null!;
    private byte[] _held = null!;
    private int _chunkFrames;
    private int _pendingCount;
    private bool _hasHeld;
    private Thread? _encoder;
    private ITimer? _tickTimer;
    private DateTimeOffset _encoderStartedAt;
    private long _ticksDone;
    private readonly SemaphoreSlim _tickSignal = new(0);
    private readonly SemaphoreSlim _tickDone = new(0);
    private DateTimeOffset _lastLevelLog = DateTimeOffset.MinValue;

    public long FramesSent => Interlocked.Read(in _framesSent);

    public long FramesGated => Interlocked.Read(in _framesGated);

    /// <summary>
    /// Test seam. Off in the product, where audio keeps flowing through network stalls;
    /// tests turn it on so every tick's sends are on the wire before assertions run.
    /// </summary>
    internal bool LockstepEncoder { get; init; }

    /// <summary>Test rendezvous: when every encoder tick due so far has drained the capture
    /// ring and run health detection. The ticks are counted against the clock from
    /// <see cref="Start"/>, so a fake clock's advance makes them due, after which they run
    /// on their own thread in real time.</summary>
    internal bool WaitForEncoder(TimeSpan timeout)
    {
        // Before Start there is no encoder thread and nothing to wait for.
        if (_encoder is null) return true;
        // Ticks due since Start: 100 ms of clock advance at 20 ms per tick makes 5 due.
        long due = (_time.GetUtcNow() - _encoderStartedAt).Ticks / EncoderTick.Ticks;
        return SpinWait.SpinUntil(() => Interlocked.Read(in _ticksDone) >= due, timeout);
    }

    private void InitEncoder()
    {
        double inRate = _config.Input.SampleRate;
        _inputResampler = new SincResampler(inRate, TranslationSession.SampleRate);
        _voiceOverResampler = new SincResampler(inRate, _config.Output.SampleRate);
        // The noise floor is 20 dB under the speech threshold: -55 dBFS.
        _normalizer = _config.NormalizeInput
            ? new InputNormalizer(targetDbfs: -20f, maxGainDb: 18f, noiseFloorDbfs: SpeechThresholdDb - 20f,
                blockSeconds: 0.02, response: _config.NormalizerResponse)
            : null;
        // The gate compares raw input against -50 dBFS and closes after 30 s of quiet.
        _gate = _config.SilenceGate ? new SilenceGate(_time, SentSpeechDb, holdSeconds: 30) : null;

        _chunkFrames = (int)(TranslationSession.SampleRate * _config.ChunkSeconds);
        // One second of input per drain pass: 48,000 floats at 48 kHz, 44,100 at 44.1 kHz.
        int captureScratch = (int)Math.Ceiling(inRate); // at most a second per drain.
        _captured = new float[captureScratch];
        // Shared by the send resampler and the voice-over resampler, so sized for the larger
        // output of the two.
        _resampled = new float[Math.Max(_inputResampler.MaxOutput(_captured.Length),
            _voiceOverResampler.MaxOutput(_captured.Length))];
        // Room for one drain's resampled output on top of the leftover, which Encode keeps below
        // one chunk.
        _pending = new float[_chunkFrames + _inputResampler.MaxOutput(_captured.Length)];
        // 16-bit PCM: 2 bytes per frame, so 2400 frames take 4800 bytes.
        _chunkBytes = new byte[_chunkFrames * sizeof(short)];
        _held = new byte[_chunkFrames * sizeof(short)];
    }

    private void StartEncoder()
    {
        _encoder = new Thread(EncoderLoop)
        {
            Name = $"dorlatix.encoder.{Label}",
            IsBackground = true,
            Priority = ThreadPriority.Highest, // it feeds everything.
        };
        _encoder.Start();

        // Recorded before the timer exists; WaitForEncoder counts due ticks from this instant.
        _encoderStartedAt = _time.GetUtcNow();
        _tickTimer = _time.CreateTimer(static state => ((TranslationPipeline)state!).RequestTick(),
            this, EncoderTick, EncoderTick);
    }

    private void StopEncoder()
    {
        // The timer goes first so no new ticks are requested. One extra release then wakes the
        // loop to see _stopped and run the final health line.
        _tickTimer?.Dispose();
        _tickTimer = null;

        var encoder = _encoder;
        if (encoder is null) return;

        _tickSignal.Release(); // wake it to observe _stopped.
        encoder.Join(TimeSpan.FromSeconds(2));
    }

    private void RequestTick()
    {
        _tickSignal.Release();
        // In lockstep the timer callback blocks until the encoder finishes this tick, for up to 5
        // s, then logs an error and returns anyway.
        if (LockstepEncoder && !_tickDone.Wait(LockstepTimeout))
            Log.Error($"[{Label}] encoder: a lockstep tick did not finish in {LockstepTimeout.TotalSeconds:F0}s");
    }

    private void EncoderLoop()
    {
        while (true)
        {
            // Each release is one pass. Releases that pile up run as back-to-back passes, and each
            // drains whatever the ring holds.
            _tickSignal.Wait();
            try
            {
                // The stop check sits inside the try, so the finally still counts the tick and
                // releases a lockstep waiter.
                if (Volatile.Read(in _stopped) != 0)
                {
                    StopHealth();
                    break;
                }
                DrainCapture();
                PollHealth();
            }
            catch (Exception e)
            {
                // A throwing pass is logged and the loop keeps going; one bad tick does not end
                // the encoder thread.
                Log.Error($"[{Label}] encoder: {e}");
            }
            finally
            {
                Interlocked.Increment(ref _ticksDone);
                if (LockstepEncoder) _tickDone.Release();
            }
        }
    }

    private void DrainCapture()
    {
        int available;
        while ((available = Math.Min(_captureRing.Available, _captured.Length)) > 0)
        {
            _captureRing.Read(_captured.AsSpan(0, available));
            Encode(_captured.AsSpan(0, available));
        }
    }

    private void Encode(ReadOnlySpan<float> captured)
    {
        // Clearing the pending frames and the held chunk means no audio captured before the mute
        // is sent after a resume.
        if (_passthrough)
        {
            // A muted direction mirrors the capture to the output only when passthrough is
            // configured; either way nothing is sent and nothing is held.
            if (_config.Passthrough)
            {
                _passthroughBuffer.Write(_resampled.AsSpan(0,
                    _voiceOverResampler.Process(captured, _resampled)));
            }
            _pendingCount = 0;
            _hasHeld = false;
            return;
        }

        // The reference is taken before the normalizer, so voice-over plays the capture at its raw
        // level.
        if (_ducker is not null)
        {
            _voiceOverBuffer.Write(_resampled.AsSpan(0,
                _voiceOverResampler.Process(captured, _resampled)));
        }

        // Measured on the raw capture, before normalizing. This one level drives the speech count,
        // the gate, the stall watch and the health block.
        float inputDb = Pcm16.Dbfs(captured);
        if (inputDb > SpeechThresholdDb)
        {
            Interlocked.Add(ref _speechFrames, captured.Length);
        }

        SilenceGate.Transition gateChange = _gate?.Update(inputDb) ?? SilenceGate.Transition.None;
        switch (gateChange)
        {
            case SilenceGate.Transition.Closed:
                Log.Debug($"[{Label}] silence gate closed after {_gate!.HoldSeconds:F0}s of quiet; not sending audio");
                break;
            case SilenceGate.Transition.Opened:
                Log.Debug($"[{Label}] silence gate opened; sending audio again");
                break;
        }

        // Normalized audio goes only to the session; the reference and the passthrough mirror
        // never see it.
        var toResample = _normalizer is { } leveller ? leveller.Process(captured) : captured;

        _pendingCount += _inputResampler.Process(toResample, _pending.AsSpan(_pendingCount));

        int sent = 0;
        // Only whole chunks are shipped. With 5000 frames pending and 2400-frame chunks, two are
        // sent and 200 stay.
        while (_pendingCount - sent >= _chunkFrames)
        {
            Ship(_pending.AsSpan(sent, _chunkFrames));
            sent += _chunkFrames;
        }

        if (sent > 0)
        {
            // Moves the remainder to the front. Span.CopyTo copies correctly when source and
            // destination overlap.
            _pending.AsSpan(sent, _pendingCount - sent).CopyTo(_pending);
            _pendingCount -= sent;
        }

        // Until the session is ready the stall watch sees silence.
        WatchOutput(_sessionReady ? inputDb : Pcm16.SilenceDbfs);

        LogLevels(inputDb);
        HealthBlock(inputDb, captured.Length);
    }

    private void Ship(ReadOnlySpan<float> chunk)
    {
        // Encoded even when gated so the newest chunk can be held.
        int bytes = Pcm16.Encode(chunk, _chunkBytes);
        if (_gate is { IsClosed: true })
        {
            // Behind a closed gate only the latest chunk is kept, and sent ahead of the
            // first chunk once the gate opens again.
            Interlocked.Add(ref _framesGated, chunk.Length);
            // Each gated chunk overwrites the last, so at most one chunk, the most recent, is
            // held.
            _chunkBytes.AsSpan(0, bytes).CopyTo(_held);
            _hasHeld = true;
            return;
        }

        var session = CurrentSession();
        if (_hasHeld)
        {
            // A held chunk is always a full chunk. Sending it moves its frames from the gated
            // count to the sent count.
            Interlocked.Add(ref _framesGated, -_chunkFrames);
            Interlocked.Add(ref _framesSent, _chunkFrames);
            session.AppendAudio(_held);
            _hasHeld = false;
        }

        Interlocked.Add(ref _framesSent, chunk.Length);
        session.AppendAudio(_chunkBytes.AsSpan(0, bytes));
        // Only the live chunk counts toward first speech; the held one does not.
        NoteSpeechSent(chunk);
    }

    /// <summary>
    /// Frames handed to the session, and frames held back by the silence gate, over the
    /// pipeline's lifetime.
    /// </summary>
    private long _framesSent;
    private long _framesGated;

    /// <summary>
    /// True once the current connection has reported it is ready. Stall detection and the
    /// first-speech clock stand down until then.
    /// </summary>
    private volatile bool _sessionReady;

    /// <summary>
    /// A sent chunk above this counts as speech for the first-audio latency line; the
    /// silence gate closes below it.
    /// </summary>
    private const float SentSpeechDb = -50f;

    /// <summary>
    /// The start of the wait for the first-audio latency line: the first transcribed speech,
    /// or, when there is no transcript, the first chunk sent above <see cref="SentSpeechDb"/>.
    /// </summary>
    private long _firstTranscriptAt;
    private long _firstSpeechSentAt;
    private int _firstAudioReported;

    private void WatchOutput(float level)
    {
        if (_stallWatch.Update(level) is { } stall)
        {
            _health?.WatchReported();
            string transcribing = stall.Transcribing ? " (still being transcribed)" : "";
            Log.Warn($"[{Label}] speech going in for {stall.Talking.TotalSeconds:F0}s{transcribing} " +
                     $"but no translated speech back for {stall.Quiet.TotalSeconds:F0}s; rotating to a fresh session");
            // Rotates the current session in place; it is not replaced the way ResumeTranslation
            // replaces it.
            CurrentSession().Rotate($"no translated speech for {stall.Quiet.TotalSeconds:F0}s while speech was captured");
        }
    }

    /// <summary>Called when translated output arrives -- the stall watch's "fix worked" edge.</summary>
    private void NoteOutput()
    {
        // This timestamp gates health polling in PollHealth and feeds its counters.
        Interlocked.Exchange(ref _lastTranslatedTicks, _time.GetUtcNow().UtcTicks);

        if (_stallWatch.Translated() is { } stalled)
            Log.Info($"[{Label}] translation resumed after a {stalled.TotalSeconds:F0}s stall");
    }

    private void LogLevels(float level)
    {
        var now = _time.GetUtcNow();
        // Only in verbose mode, and at most once every 2 s.
        if (!Log.Verbose || now - _lastLevelLog < LevelLogPeriod) return;
        _lastLevelLog = now;

        string ducking = _ducker is null ? "" :
            Invariant($", voice-over gain {20 * Math.Log10(Math.Max(_ducker.CurrentGain, 1e-6)):F0} dB");
        string gated = _gate is { IsClosed: true } ? ", silence gate closed" : "";
        Log.Debug(Invariant($"[{Label}] input {level:F0} dBFS, translation buffer ") +
                  Invariant($"{_translationBuffer.Available / _config.Output.SampleRate:F2}s{ducking}{gated}"));
    }

    private string GateSummary() =>
        _gate is { Closures: > 0 } g ? $", {g.Summary}" : "";

    private void NoteSpeechSent(ReadOnlySpan<float> chunk)
    {
        // Counted only once the session is ready. The compare-exchange keeps the first writer's
        // time.
        if (_sessionReady && Interlocked.Read(in _firstSpeechSentAt) == 0 &&
            Pcm16.Dbfs(chunk) > SentSpeechDb)
        {
            Interlocked.CompareExchange(ref _firstSpeechSentAt, _time.GetUtcNow().UtcTicks, 0);
        }
    }

    private void NoteTranscribedSpeech() =>
        Interlocked.CompareExchange(ref _firstTranscriptAt, _time.GetUtcNow().UtcTicks, 0);

    private void NoteFirstAudio(float level)
    {
        // Reported once, and only for audio above -50 dBFS.
        if (level <= SentSpeechDb || Volatile.Read(in _firstAudioReported) != 0) return;
        long heard = Interlocked.Read(in _firstTranscriptAt);
        // A transcript time is preferred; the first loud chunk sent is the fallback.
        long basis = heard != 0 ? heard : Interlocked.Read(in _firstSpeechSentAt);
        // The exchange makes the report happen once even if two threads pass the read above
        // together.
        if (basis == 0 || Interlocked.Exchange(ref _firstAudioReported, 1) != 0) return;

        // A measured 1.2 s wait plus the 0.3 s cushion is reported as 1.50 s.
        var latency = TimeSpan.FromTicks(_time.GetUtcNow().UtcTicks - basis) + PlaybackCushion;
        string phase = heard != 0 ? "after speech was first transcribed" : "after the first speech sent (level)";
        Log.Info(Invariant($"[{Label}] first translated audio {latency.TotalSeconds:F2} s {phase}"));
        Raise(new PipelineEvent.FirstAudio(latency));
    }

    // ------------------------------------------------------------------
    //  Underruns and session health.
    // ------------------------------------------------------------------

    private readonly PlaybackUnderruns _underruns;
    private DirectionHealth? _health;
    private long _inputTranscripts;
    private long _outputTranscripts;
    private long _lastTranslatedTicks;
    private long _playedFrames;

    internal long UnderrunCount => _underruns.Count;
    internal double UnderrunMilliseconds => _underruns.Frames * 1000d / _config.Output.SampleRate;

    /// <summary>The health watch's poll; rides the encoder's tick.</summary>
    private void PollHealth()
    {
        var health = _health;
        if (health is null) return;
        try
        {
            // While muted the health watch is restarted every tick instead of polled.
            if (_passthrough) health.Restart(HealthCounters());
            else if (health.Due(Interlocked.Read(in _lastTranslatedTicks))) health.Poll(HealthCounters());
        }
        catch (Exception exception) { HealthFailed(exception); }
    }

    /// <summary>Once per captured block, off the real-time path.</summary>
    private void HealthBlock(float level, int frames)
    {
        var health = _health;
        if (health is null) return;
        try { health.Block(level, frames); }
        catch (Exception exception) { HealthFailed(exception); }
    }

    private void StopHealth()
    {
        var health = _health;
        // No closing health line when the direction ends muted.
        if (health is null || _passthrough) return;
        try { health.Stop(HealthCounters()); }
        catch (Exception exception) { HealthFailed(exception); }
    }

    /// <summary>
    /// The health lines are diagnostics, not product behaviour: a failure turns them off for
    /// this pipeline rather than disturbing a translating call.
    /// </summary>
    private void HealthFailed(Exception exception)
    {
        // Readers copy _health into a local first, so clearing it here does not null it under a
        // call already in progress.
        _health = null;
        Log.Error($"[{Label}] health lines failed and are off for this pipeline: {exception}");
    }

    private DirectionHealth.Counters HealthCounters() => new(
        FramesReceived, Interlocked.Read(in _translatedFrames),
        Interlocked.Read(in _inputTranscripts), Interlocked.Read(in _outputTranscripts),
        Interlocked.Read(in _lastTranslatedTicks), _underruns.Count, _underruns.Frames,
        Interlocked.Read(in _playedFrames), _translationBuffer.DroppedFrames,
        _gate?.IsClosed, _gate?.ClosedSeconds ?? 0, _normalizer?.CurrentGain);

    private string UnderrunSummary()
    {
        long count = _underruns.Count;
        return Invariant($", {count} playback underrun{(count == 1 ? "" : "s")} ({UnderrunMilliseconds:F0} ms)");
    }

    // ------------------------------------------------------------------
    //  Session events.
    // ------------------------------------------------------------------

    private TranslationSession NewSession()
    {
        var session = _createSession(_config.Credential, _config.Options, Label, _time);
        // A retired session stays subscribed; OnSessionEvent drops its events by reference.
        session.EventRaised += OnSessionEvent;
        return session;
    }

    private TranslationSession CurrentSession()
    {
        using (_sessionLock.EnterScope())
        {
            return _session;
        }
    }

    private void OnSessionEvent(object? sender, SessionEvent sessionEvent)
    {
        // Events from a session that has already been replaced are not this direction's
        // story any more.
        if (!ReferenceEquals(sender, CurrentSession())) return;

        switch (sessionEvent)
        {
            case SessionEvent.OutputAudio audio:
                QueueTranslatedAudio(audio.Pcm16);
                break;
            case SessionEvent.OutputTranscript caption:
                Interlocked.Increment(ref _outputTranscripts);
                NoteOutput();
                Raise(new PipelineEvent.Transcript(TranscriptKind.Said, caption.Text));
                break;
            case SessionEvent.InputTranscript heard:
                Interlocked.Increment(ref _inputTranscripts);
                _stallWatch.Heard(heard.Text);
                NoteTranscribedSpeech();
                Raise(new PipelineEvent.Transcript(TranscriptKind.Heard, heard.Text));
                break;
            case SessionEvent.Ready:
                _stallWatch.NewSession();
                // The phrase is closed before ready is set, so audio from the new connection
                // starts a fresh phrase.
                EndPhrase();
                _sessionReady = true;
                Raise(new PipelineEvent.Ready());
                break;
            case SessionEvent.Reconnecting dropped:
                EndPhrase();
                _sessionReady = false;
                Raise(new PipelineEvent.Reconnecting(dropped.Reason));
                break;
            case SessionEvent.Balance balance:
                Raise(new PipelineEvent.Balance(balance.SecondsRemaining));
                break;
            case SessionEvent.WaitingForTranslation waiting:
                Raise(new PipelineEvent.WaitingForTranslation(waiting.Waiting));
                break;
            case SessionEvent.Passthrough:
                EnterPassthrough(announce: true);
                break;
            case SessionEvent.SignedOut:
                // Enters quietly and raises SignedOut instead of Passthrough.
                EnterPassthrough(announce: false);
                Raise(new PipelineEvent.SignedOut());
                break;
            case SessionEvent.Failed failure:
                Raise(new PipelineEvent.Failed(failure.Message));
                break;
        }
    }

    private void QueueTranslatedAudio(byte[] pcm16)
    {
        var samples = Pcm16.Decode(pcm16);
        // Counted before the floor check, so FramesReceived includes silent chunks while
        // TranslatedSeconds does not.
        Interlocked.Add(ref _framesReceived, samples.Length);

        float level = Pcm16.Dbfs(samples);
        if (level <= OutputFloorDb)
        {
            EndPhrase();
            return;
        }
        NoteOutput();
        NoteFirstAudio(level);
        Interlocked.Add(ref _translatedFrames, samples.Length);
        // The lock serializes the shared output resampler and scratch between callers. The scratch
        // only ever grows.
        using var _ = _outputLock.EnterScope();
        int needed = _outputResampler.MaxOutput(samples.Length);
        if (_outputScratch.Length < needed) _outputScratch = new float[needed];

        int frames = _outputResampler.Process(samples, _outputScratch);
        // Records the depth already buffered before this speech is added.
        _underruns.SpeechQueued(_translationBuffer.Available);
        _translationBuffer.Write(_outputScratch.AsSpan(0, frames));
    }

    /// <summary>Close the current phrase in the jitter buffer and in the underrun count.</summary>
    private void EndPhrase()
    {
        _underruns.SilenceDropped();
        _translationBuffer.EndPhrase();
    }

    private void EnterPassthrough(bool announce)
    {
        // Entering again only repeats the announcement.
        if (_passthrough)
        {
            if (announce) Raise(new PipelineEvent.Passthrough());
            return;
        }

        _passthrough = true;
        // Until the next Ready, the stall watch sees silence and the first-speech clock stands
        // down.
        _sessionReady = false;
        _passthroughBuffer.Clear();
        _translationBuffer.Clear();

        // Fire and forget: the reader may still be draining, and nothing here waits.
        _ = CurrentSession().StopAsync();

        // Encode mirrors capture to playback only when Passthrough is configured; otherwise the
        // output stays silent.
        Log.Info(_config.Passthrough
            ? $"[{Label}] passthrough: capture routed to playback"
            : $"[{Label}] translation ended: output silent");

        if (announce) Raise(new PipelineEvent.Passthrough());
    }

    private async Task RetireAsync(TranslationSession session)
    {
        try { await session.DisposeAsync().ConfigureAwait(false); }
        catch (Exception e) { Log.Warn($"[{Label}] retiring a session failed: {e.Message}"); }
    }
}
