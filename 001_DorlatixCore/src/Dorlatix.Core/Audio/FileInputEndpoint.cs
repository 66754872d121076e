using Dorlatix.Core.Dsp;

namespace Dorlatix.Core.Audio;

/// <summary>
/// A recorded tap for measurement chains: it reads a WAV capture and presents its samples to the
/// analysis as captured audio at the file's own rate, paced at that rate.
/// </summary>
/// <remarks>
/// <para>
/// The engine captures through <see cref="IAudioInputEndpoint"/>; this endpoint has the same
/// shape, so a recorded capture can stand in for a device.
/// </para>
/// <para>
/// Delivery is paced by a clock, scaled by a playback speed, or unpaced, in which case frames
/// are delivered back-to-back.
/// </para>
/// </remarks>
public sealed class FileInputEndpoint : IAudioInputEndpoint, IDisposable
{
    /// <summary>The capture cadence: 20&#160;ms frames, the engine's own step.</summary>
    public static readonly TimeSpan FrameDuration = TimeSpan.FromMilliseconds(20);
    private readonly float[] _samples;
    private readonly int _frameSize;
    private readonly double _speed;
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    private ITimer? _timer;
    private bool _running;
    private bool _ended;
    private int _position;

    // The clock origin: where the delivery began — zero for a first start, the resume point
    // for a Start that follows a Stop.
    private int _clockOrigin;
    private long _startedAt;

    /// <summary>
    /// Speed for an unpaced replay: frames are delivered back-to-back, as fast as the consumer
    /// takes them.
    /// </summary>
    public const double Unpaced = double.PositiveInfinity;

    /// <summary>Opens a WAV capture file as a capture endpoint.</summary>
    /// <param name="path">The capture file.</param>
    /// <param name="speed">
    /// Playback speed over the recorded rate; <c>1</c>, the default, replays at the capture's own
    /// rate. <see cref="Unpaced"/> delivers frames as fast as the consumer takes them; values between
    /// speed the replay up or slow it down.
    /// </param>
    /// <param name="timeProvider">The clock the capture is paced on; defaults to the real clock.</param>
    public FileInputEndpoint(string path, double speed = 1d, TimeProvider? timeProvider = null)
        : this(WavFile.Read(path), Path.GetFileName(path), speed, timeProvider)
    {
    }

    /// <summary>Wraps an already-read capture, presenting it as one endpoint.</summary>
    public FileInputEndpoint(WavAudio audio, string name, double speed = 1d, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(audio);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // A speed must be above zero. PositiveInfinity passes this check and selects the unpaced
        // replay.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(speed);
        _samples = audio.Samples;
        SampleRate = audio.SampleRate;
        Name = name;
        _speed = speed;
        _time = timeProvider ?? TimeProvider.System;
        // For example, 48000 Hz gives 960 samples and 44100 Hz gives 882. A very low rate still
        // gets at least 1.
        _frameSize = FrameSize(SampleRate);
    }

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public double SampleRate { get; }

    /// <inheritdoc />
    public AudioFramesCallback? FramesAvailable { get; set; }

    /// <summary>Raised once when the captured samples are exhausted — the end of a capture.</summary>
    /// <remarks>
    /// Raised with the endpoint lock released, so the handler may stop or restart the endpoint.
    /// </remarks>
    public event EventHandler? EndOfFile;

    /// <summary>The file's recorded duration.</summary>
    public TimeSpan Duration => TimeSpan.FromSeconds(_samples.Length / SampleRate);

    /// <inheritdoc />
    public event EventHandler<EndpointStoppedEventArgs>? Stopped
    {
        // Subscriptions are discarded, so this endpoint never raises Stopped. The end of the file
        // is reported through EndOfFile.
        add { }
        remove { }
    }

    /// <inheritdoc />
    public void Start()
    {
        using (_lock.EnterScope())
        {
            // A Start while already running is ignored, and so is a Start after the end has been
            // reached.
            if (_running || _ended)
            {
                return;
            }
            _running = true;
            // Pacing restarts from the current position, so a resume after Stop continues where
            // delivery left off rather than jumping ahead.
            _clockOrigin = _position;
            _startedAt = _time.GetTimestamp();
            if (double.IsPositiveInfinity(_speed))
            {
                // Unpaced replay has no deadline to hold, so delivery runs
                // back-to-back on a background task instead of a clock;
                // Stop waits on the same lock, so no frame can land
                // after it returns.
                _ = Task.Run(Pump);
                return;
            }
            // Due frames are computed from elapsed time against the clock origin, so the
            // pace holds no matter how often the timer coalesces its firing — a delivery
            // that lags is caught up at once, then held to the playback rate.
            var delay = FrameDuration / _speed;
            _timer = _time.CreateTimer(static state => ((FileInputEndpoint)state!).Tick(), this, delay, delay);
        }
    }

    /// <inheritdoc />
    public void Stop()
    {
        using (_lock.EnterScope())
        {
            _running = false;
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>Stops delivery; idempotent.</summary>
    public void Dispose() => Stop();

    /// <summary>The frame size for a rate: ~20 ms, rounded to whole frames.</summary>
    internal static int FrameSize(double sampleRate) => Math.Max(1, (int)Math.Round(sampleRate * FrameDuration.TotalSeconds));

    /// <summary>Delivers every frame due at the playback's current position in the capture.</summary>
    private void Tick()
    {
        // The callback runs with the lock held, so frames are never delivered after Stop. Due
        // frames are a pull against elapsed time, and the end comes once that pull reaches the
        // captured samples — exactly, whatever the firing cadence.
        // The notification is raised outside the lock so the endpoint may be stopped or restarted
        // from inside it without re-entering the lock that delivered the last frame.
        var ended = false;
        using (_lock.EnterScope())
        {
            var elapsed = _time.GetElapsedTime(_startedAt).TotalSeconds;
            // For example: origin 0, 0.1 s elapsed, 48000 Hz and speed 1 give 4800 samples due.
            // The 1e-6 keeps a product such as 4799.9999 from truncating one sample short.
            var due = _clockOrigin + (long)(elapsed * SampleRate * _speed + 1e-6);
            // A frame goes out only once its end is due. The Min lets the shorter final frame go
            // once due reaches the end of the samples.
            while (_running && (_position < _samples.Length && Math.Min(_position + _frameSize, _samples.Length) <= due))
            {
                DeliverNext();
            }
            // The end is decided under the lock, but the event fires after release.
            ended = FinishIfAtEnd();
        }
        if (ended)
        {
            EndOfFile?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Delivers frames back-to-back until the capture is exhausted or delivery is stopped —
    /// the unpaced replay.
    /// </summary>
    private void Pump()
    {
        bool ended;
        do
        {
            using (_lock.EnterScope())
            {
                // Stop clears _running under the same lock, so the pump sees it before delivering
                // another frame.
                if (!_running)
                {
                    return;
                }
                DeliverNext();
                ended = FinishIfAtEnd();
            }
        }
        while (!ended);
        EndOfFile?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Marks the capture drained and releases its timer when the last frame has been delivered.</summary>
    private bool FinishIfAtEnd()
    {
        // _ended makes this return true only once, so EndOfFile is raised at most once per
        // endpoint.
        if (_ended || _position < _samples.Length)
        {
            return false;
        }
        _ended = true;
        _running = false;
        _timer?.Dispose();
        _timer = null;
        return true;
    }

    /// <summary>
    /// Delivers the next captured frame.
    /// </summary>
    private void DeliverNext()
    {
        // The last frame is shorter when the sample count is not a multiple of the frame size.
        var count = Math.Min(_frameSize, _samples.Length - _position);
        var frame = _samples.AsSpan(_position, count);
        _position += count;
        // The frame is a span over the sample array, not a copy.
        FramesAvailable?.Invoke(frame);
    }
}
