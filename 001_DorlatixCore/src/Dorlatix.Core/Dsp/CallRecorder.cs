using Microsoft.Win32.SafeHandles;

namespace Dorlatix.Core.Dsp;

/// <summary>The outcome of a finished recording.</summary>
/// <param name="Path">The RIFF/WAVE file on disk.</param>
/// <param name="Duration">
/// How long the recording lasted. The same figure on both channels: the
/// final flush pads the short side so they end together.
/// </param>
/// <param name="Bytes">The file's size.</param>
public sealed record CallRecording(string Path, TimeSpan Duration, long Bytes);

/// <summary>
/// Writes a call to disk as it happens: the user's microphone on the left
/// channel, the remote voice on the right — one 48 kHz stereo RIFF/WAVE file.
/// </summary>
/// <remarks>
/// <para>
/// The two feeds arrive on different threads and at their own rates. Each
/// feed's thread does nothing but a ring write, and a 50 ms timer drains
/// whatever is ready, resamples each side to 48 kHz, interleaves them,
/// converts to 16-bit PCM and writes the frames out.
/// </para>
/// <para>
/// The header is patched in place after every write, so even a process
/// that dies without closing the file leaves behind audio players accept.
/// </para>
/// </remarks>
public sealed class CallRecorder : IDisposable
{
    /// <summary>The fixed file rate — both resamplers deliver exactly it.</summary>
    public const double SampleRate = 48_000;

    /// <summary>An S16 stereo frame.</summary>
    const int BytesPerFrame = 4;

    /// <summary>
    /// How far one feed may run ahead of the other before the late one is
    /// padded with silence to catch up.
    /// </summary>
    const int MaxSkewFrames = 24_000;

    /// <summary>The size of the RIFF/WAVE header in front of the data.</summary>
    const int HeaderSize = WavFile.HeaderSize;

    readonly TimeProvider _time;
    readonly Feed _left;
    readonly Feed _right;
    readonly float[] _interleaved;
    readonly byte[] _pcm;
    readonly SafeFileHandle _file;
    readonly ITimer _timer;

    long _framesWritten;
    bool _closed;
    CallRecording? _finished;
    IOException? _lastWriteError;

    readonly byte[] _header = new byte[HeaderSize];
    readonly Lock _flushLock = new();
    readonly Lock _stopLock = new();

    /// <param name="path">Where the file goes; its directory is created if missing.</param>
    /// <param name="leftRate">The microphone feed's sample rate.</param>
    /// <param name="rightRate">The remote voice's sample rate.</param>
    public CallRecorder(
        string path,
        double leftRate,
        double rightRate,
        TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(leftRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rightRate);

        _time = timeProvider ?? TimeProvider.System;

        Path = System.IO.Path.GetFullPath(path);
        StartedAt = _time.GetUtcNow();

        var directory = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        _left = new Feed(leftRate, MaxSkewFrames);
        _right = new Feed(rightRate, MaxSkewFrames);
        // Sized for the larger side's Pending, so one WriteAligned never overruns: two floats and
        // four bytes per frame.
        var capacity = Math.Max(_left.Pending.Length, _right.Pending.Length);
        _interleaved = new float[capacity * 2];
        _pcm = new byte[capacity * BytesPerFrame];
        _file = File.OpenHandle(Path, FileMode.Create, FileAccess.Write, FileShare.Read);
        // The handle is closed here on failure, because the constructor has not finished and
        // nobody can dispose the recorder.
        try
        {
            WriteHeader();
            _timer = _time.CreateTimer(
                state => ((CallRecorder)state!).OnTick(),
                this,
                FlushPeriod,
                FlushPeriod);
        }
        catch
        {
            _file.Dispose();
            throw;
        }
    }

    /// <summary>The file being written, fully qualified.</summary>
    public string Path { get; }

    /// <summary>When the recorder started.</summary>
    public DateTimeOffset StartedAt { get; }

    /// <summary>
    /// Wall-clock time since the recorder started.
    /// </summary>
    public TimeSpan Elapsed => _time.GetUtcNow() - StartedAt;

    /// <summary>
    /// The last disk write that failed, or null while none has. The flush
    /// runs on the timer and cannot report through its call stack, so this
    /// is how the caller learns a recording has gone bad.
    /// </summary>
    public IOException? LastWriteError => Volatile.Read(ref _lastWriteError);

    /// <summary>Queues microphone audio.</summary>
    public void WriteLeft(ReadOnlySpan<float> frames)
    {
        _left.Ring.Write(frames);
    }

    /// <summary>Queues remote voice audio.</summary>
    public void WriteRight(ReadOnlySpan<float> frames)
    {
        _right.Ring.Write(frames);
    }

    /// <summary>Drains what is ready and closes the file. Idempotent.</summary>
    public CallRecording Stop()
    {
        // Serialises Stop and Dispose, so a second or concurrent caller gets the same recording
        // back instead of closing the file twice.
        using var stop = _stopLock.EnterScope();
        if (_finished is { } finished)
        {
            return finished;
        }

        // A tick already running can outlive the timer's disposal, so the flush lock and _closed
        // below still guard it.
        _timer.Dispose();
        using (_flushLock.EnterScope())
        {
            Flush(final: true);
            _file.Dispose();
            // Set under the flush lock, so any tick that gets the lock afterwards sees it and
            // skips the closed handle.
            _closed = true;
        }

        // Derived from frames written, not the file's length: a failed write adds nothing here.
        var bytes = HeaderSize + _framesWritten * BytesPerFrame;
        _finished = new CallRecording(
            Path,
            TimeSpan.FromSeconds(_framesWritten / SampleRate),
            bytes);
        return _finished;
    }

    public void Dispose() => Stop();

    void OnTick()
    {
        // Skips the tick while a flush or Stop holds the lock; whatever is queued waits for the
        // next one.
        if (!_flushLock.TryEnter())
        {
            return;
        }

        try
        {
            if (!_closed)
            {
                Flush(final: false);
            }
        }
        finally
        {
            _flushLock.Exit();
        }
    }

    void Flush(bool final)
    {
        // The non-short-circuit | pulls both feeds every pass; with || the right would not be
        // pulled while the left still had audio.
        while (_left.Pull() | _right.Pull())
        {
            // Padding a stalled side to within MaxSkewFrames (half a second at 48 kHz) keeps the
            // channels in time. It also bounds Pending: after WriteAligned one side is empty and
            // the other holds at most MaxSkewFrames, and one pull adds at most MaxOutput.
            if (_left.Count > _right.Count + MaxSkewFrames)
            {
                _right.PadTo(_left.Count);
            }
            else if (_right.Count > _left.Count + MaxSkewFrames)
            {
                _left.PadTo(_right.Count);
            }

            WriteAligned();
        }

        if (final)
        {
            // Takes the resampler's buffered tail, then pads the shorter side so both channels end
            // on the same frame.
            _left.DrainResampler();
            _right.DrainResampler();
            var end = Math.Max(_left.Count, _right.Count);
            _left.PadTo(end);
            _right.PadTo(end);
            WriteAligned();
        }
    }

    void WriteAligned()
    {
        // Only frames both sides have can be interleaved; the rest stay in Pending for a later
        // pass.
        var frames = Math.Min(_left.Count, _right.Count);
        if (frames <= 0)
        {
            return;
        }

        for (var i = 0; i < frames; i++)
        {
            _interleaved[2 * i] = _left.Pending[i];
            _interleaved[2 * i + 1] = _right.Pending[i];
        }

        // The frames are consumed even if the disk write fails, so a failed write loses them
        // rather than retrying.
        _left.Consume(frames);
        _right.Consume(frames);

        var bytes = Pcm16.Encode(_interleaved.AsSpan(0, frames * 2), _pcm);
        try
        {
            RandomAccess.Write(
                _file,
                _pcm.AsSpan(0, bytes),
                HeaderSize + _framesWritten * BytesPerFrame);
            // Advanced only after a successful write. After a failure the next write lands at the
            // same offset and the data stays contiguous.
            _framesWritten += frames;
            WriteHeader();
        }
        catch (IOException error)
        {
            Volatile.Write(ref _lastWriteError, error);
        }
    }

    void WriteHeader()
    {
        // Clamped to int.MaxValue: at 192,000 bytes a second the header stops growing after about
        // 3.1 hours of audio.
        var dataBytes = (int)Math.Min(_framesWritten * BytesPerFrame, int.MaxValue);
        WavFile.WriteHeader(_header, 2, (int)SampleRate, dataBytes);
        RandomAccess.Write(_file, _header, 0);
    }

    /// <summary>One period of the flush cadence; the timer's one definition.</summary>
    static readonly TimeSpan FlushPeriod = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// One side of the recording: a ring the feed's thread writes into, and
    /// the resampled frames waiting to be paired with the other side.
    /// </summary>
    sealed class Feed
    {
        readonly SincResampler _resampler;
        readonly float[] _input;

        public Feed(double rate, int maxSkewFrames)
        {
            // Thirty seconds at the feed's own rate; the feed's thread only ever writes here.
            Ring = new FloatRingBuffer((int)(rate * 30));
            // One second of input, rounded up, is the most a single Pull resamples.
            _input = new float[(int)Math.Ceiling(rate)];
            _resampler = new SincResampler(rate, SampleRate);
            // MaxSkewFrames of carried-over frames plus the most one Pull can produce.
            Pending = new float[maxSkewFrames + _resampler.MaxOutput(_input.Length)];
        }

        /// <summary>30 seconds of audio at the feed's own rate.</summary>
        public FloatRingBuffer Ring { get; }

        /// <summary>Resampled frames not yet written.</summary>
        public float[] Pending { get; }

        public int Count { get; private set; }

        /// <summary>Resamples up to a second of queued audio; false when nothing was queued.</summary>
        public bool Pull()
        {
            var read = Ring.Read(_input.AsSpan(0, Math.Min(Ring.Available, _input.Length)));
            if (read == 0)
            {
                return false;
            }

            Count += _resampler.Process(_input.AsSpan(0, read), Pending.AsSpan(Count));
            return true;
        }

        public void DrainResampler()
        {
            Count += _resampler.Drain(Pending.AsSpan(Count));
        }

        public void PadTo(int count)
        {
            Pending.AsSpan(Count, count - Count).Clear();
            Count = count;
        }

        public void Consume(int frames)
        {
            // Moves the unwritten remainder to the front so Count again marks the end of valid
            // frames.
            Pending.AsSpan(frames, Count - frames).CopyTo(Pending);
            Count -= frames;
        }
    }
}

/// <summary>A pair of levels, in dBFS.</summary>
public readonly record struct EchoRunLevels(double PlaybackDbfs, double FloorDbfs);
