using System.Runtime.InteropServices;
using Dorlatix.Core.Dsp;

namespace Dorlatix.Core.Audio;

/// <summary>
/// A recorded output for measurement chains: it pulls mono frames at its own rate on a virtual
/// clock and writes everything it rendered to a WAV file when it stops.
/// </summary>
/// <remarks>
/// <para>
/// The engine renders through <see cref="IAudioOutputEndpoint"/>; this endpoint has the same
/// shape, so a file can stand in for a device.
/// </para>
/// <para>
/// The clock makes the output deterministic. This endpoint computes, at any instant, how many
/// frames of virtual time have elapsed, and fills the difference; a stall means more frames on
/// the next pull, so the rendered samples land on one timeline however late the timer fires.
/// </para>
/// </remarks>
public sealed class FileOutputEndpoint : IAudioOutputEndpoint, IDisposable
{
    private readonly TimeProvider _time;
    private readonly float[] _frame;
    private readonly Lock _lock = new();
    private ITimer? _timer;
    private long _startedAt;
    private long _clockOrigin;
    private bool _written;

    /// <summary>The rendered samples, in order.</summary>
    private readonly List<float> _rendered = [];

    /// <summary>Opens a WAV output file as a render endpoint.</summary>
    /// <param name="path">The output file; parent directories are created on <see cref="Stop"/>.</param>
    /// <param name="sampleRate">The rate the measurement engine renders at.</param>
    /// <param name="timeProvider">The clock the pull is scheduled on; defaults to the real clock.</param>
    public FileOutputEndpoint(string path, double sampleRate, TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        Path = System.IO.Path.GetFullPath(path);
        SampleRate = sampleRate;
        _time = timeProvider ?? TimeProvider.System;
        _frame = new float[FileInputEndpoint.FrameSize(sampleRate)];
    }

    /// <summary>The file the rendered samples are written to on <see cref="Stop"/>.</summary>
    public string Path { get; }

    /// <inheritdoc />
    public event EventHandler<EndpointStoppedEventArgs>? Stopped
    {
        add { }
        remove { }
    }

    /// <inheritdoc />
    public string Name => System.IO.Path.GetFileName(Path);

    /// <inheritdoc />
    public double SampleRate { get; }

    /// <inheritdoc />
    public AudioRenderCallback? Render { get; set; }

    /// <summary>The number of frames rendered so far.</summary>
    public int FramesRendered
    {
        get { using (_lock.EnterScope()) { return _rendered.Count; } }
    }

    /// <inheritdoc />
    public void Start()
    {
        using (_lock.EnterScope())
        {
            // A Start while running is ignored, and so is a Start after the file has been written.
            if (_timer is not null || _written)
            {
                return;
            }
            // The origin is what has already been rendered, so a restart extends the same timeline
            // instead of replaying elapsed time.
            _clockOrigin = _rendered.Count;
            _startedAt = _time.GetTimestamp();
            var interval = FileInputEndpoint.FrameDuration;
            _timer = _time.CreateTimer(static state => ((FileOutputEndpoint)state!).Tick(), this, interval, interval);
        }
    }

    /// <inheritdoc />
    public void Stop()
    {
        using (_lock.EnterScope())
        {
            // Tick treats a null timer as stopped, so clearing it here ends rendering even if a
            // callback is still queued.
            _timer?.Dispose();
            _timer = null;
            // The file is written only on the first Stop. Later calls only stop the timer.
            if (_written)
            {
                return;
            }
            _written = true;
            var directory = System.IO.Path.GetDirectoryName(Path);
            if (directory is { Length: > 0 })
            {
                System.IO.Directory.CreateDirectory(directory);
            }
            // The span aliases the list, which only changes under this lock.
            WavFile.WritePcm16(CollectionsMarshal.AsSpan(_rendered), SampleRate, Path);
        }
    }

    /// <summary>Stops rendering and writes the file; idempotent.</summary>
    public void Dispose() => Stop();

    /// <summary>
    /// Pulls every frame's worth of virtual time that has elapsed and not yet rendered, so the
    /// output lands on one sample timeline no matter when the timer fires.
    /// </summary>
    private void Tick()
    {
        using (_lock.EnterScope())
        {
            // A tick that fires after Stop has nothing more to render.
            if (_timer is null)
            {
                return;
            }
            var elapsed = _time.GetElapsedTime(_startedAt).TotalSeconds;
            // For example, 0.5 s elapsed at 48000 Hz with origin 0 gives 24000 due.
            var due = _clockOrigin + (long)(elapsed * SampleRate + 1e-6);

            // Only whole frames are rendered. A partial frame's worth waits for a later tick.
            while (_rendered.Count + _frame.Length <= due)
            {
                // Clearing first means a null Render, or one that writes nothing, records silence.
                _frame.AsSpan().Clear();
                Render?.Invoke(_frame);
                _rendered.AddRange(_frame);
            }
        }
    }
}
