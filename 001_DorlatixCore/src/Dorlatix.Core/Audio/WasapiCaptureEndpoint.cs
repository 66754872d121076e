/*
 * Opens a recording endpoint, and optionally a playback endpoint as the echo reference, then
 * builds a shared-mode, event-driven recorder. Each captured buffer becomes mono float frames,
 * handed to FramesAvailable in chunks of at most one second. Start and Stop are serialized by a
 * lock. The recorder's DataAvailable and RecordingStopped handlers run on the recorder's thread
 * and coordinate with Start and Stop through _running, _stopRequested, _audioThreadId and the
 * _stopped event. A recorder that has been started once is disposed and rebuilt before the next
 * start, and the echo fallback uses that same rebuild to retry without the reference.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Dorlatix.Core.Audio;

/// <summary>Knobs for <see cref="WasapiCaptureEndpoint"/>.</summary>
/// <param name="EchoReference">
/// The playback endpoint whose sound the capture cancels; null for none.
/// </param>
public sealed record WasapiCaptureOptions(AudioDevice? EchoReference = null);

/// <summary>
/// Capture through the OS mixer in shared mode, event-driven. Each buffer is converted to mono
/// frames in the stream's format before it is handed to <see cref="FramesAvailable"/>.
///
/// <para>When the options name an echo reference, the recorder runs in communications mode with
/// that playback endpoint as the echo cancellation reference. If the device has no echo canceller,
/// the recorder is rebuilt and started in communications mode without the reference.
/// <see cref="Stop"/> waits a bounded time for the recorder to stop.</para>
/// </summary>
public sealed class WasapiCaptureEndpoint : IAudioInputEndpoint
{
    private readonly AudioDevice _device;
    private readonly MMDevice _mmDevice;
    private readonly MMDevice? _reference;
    /// <summary>
    /// Set once when an echo reference is given, and unlike _useEchoCancellation it stays true
    /// after the fallback, so rebuilt recorders keep communications mode.
    /// </summary>
    private readonly bool _communicationsMode;

    private WasapiRecorder _recorder;
    private DeviceFormat _format;
    /// <summary>
    /// Scratch buffer for converted frames, sized to one second of frames (48000 floats at 48 kHz);
    /// it only grows when a rebuilt recorder reports a higher rate.
    /// </summary>
    private float[] _mono;
    private bool _recorderUsed;
    private bool _useEchoCancellation;
    private bool _disposed;

    /// <summary>
    /// 1 while started, 0 otherwise; accessed with Interlocked or Volatile because
    /// OnRecordingStopped clears it from the recorder's thread without taking the lock.
    /// </summary>
    private int _running;
    private volatile bool _stopRequested;
    private int _audioThreadId;

    private readonly Lock _lock = new();
    /// <summary>
    /// Reset by a successful Start and set when the recorder reports it stopped; it starts signaled
    /// because nothing is running yet.
    /// </summary>
    private readonly ManualResetEventSlim _stopped = new(true);

    public event EventHandler<EndpointStoppedEventArgs>? Stopped;

    public WasapiCaptureEndpoint(AudioDevice device, WasapiCaptureOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(device);

        _device = device;
        _mmDevice = WasapiSupport.Open(device, AudioDeviceKind.Recording);

        // A failure after the capture device is opened releases everything opened so far; Release
        // tolerates a recorder or reference that is still null.
        try
        {
            if (options?.EchoReference is { } echoReference)
            {
                _reference = WasapiSupport.Open(echoReference, AudioDeviceKind.Playback);
                _useEchoCancellation = true;
                _communicationsMode = true;
            }

            _recorder = Build();
            _format = DeviceFormat.From(_recorder.WaveFormat);
            _mono = new float[_format.SampleRate];
        }
        catch
        {
            Release();
            throw;
        }
    }

    public string Name => _device.Name;

    public double SampleRate => _format.SampleRate;

    public DeviceFormat Format => _format;

    public AudioFramesCallback? FramesAvailable { get; set; }

    /// <summary>Whether event-driven capture is running — false after the device drops to polling.</summary>
    public bool LowLatencyActive => _recorder.LowLatencyActive;

    public string LowLatencyUnavailableReason => _recorder.LowLatencyUnavailableReason;

    /// <summary>The buffering the driver settled on, in milliseconds.</summary>
    public int LatencyMilliseconds => _recorder.LatencyMilliseconds;

    /// <summary>Whether the last start ran with the echo cancellation reference.</summary>
    public bool EchoCancellationActive { get; private set; }

    public void Start()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (Volatile.Read(ref _running) is not 0)
            {
                return;
            }

            // The event is reset before starting so that a later Stop waits for this run's
            // RecordingStopped.
            _stopRequested = false;
            _stopped.Reset();
            try
            {
                StartWithEchoFallback();
            }
            catch (Exception error) when (WasapiSupport.Map(error, _device) is { } mapped)
            {
                // The event is set again so that nothing waits on a run that never began; known
                // device errors are rethrown as the program's own exceptions.
                _stopped.Set();
                throw mapped;
            }
            catch
            {
                _stopped.Set();
                throw;
            }

            // Read after the start, because the fallback may have turned echo cancellation off.
            EchoCancellationActive = _useEchoCancellation;
            Volatile.Write(ref _running, 1);
            Log.Info($"capture {Name}: {_format}, " + (LowLatencyActive
                ? $"low latency {LatencyMilliseconds} ms"
                : $"standard {LatencyMilliseconds} ms (low latency unavailable: {LowLatencyUnavailableReason})")
                + (_reference is null
                    ? ""
                    : EchoCancellationActive ? ", echo cancellation on" : ", echo cancellation off"));
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // The exchange lets only one caller through, whether Stop is called twice or the
            // recorder already stopped itself on an error.
            if (Interlocked.Exchange(ref _running, 0) is 0)
            {
                return;
            }

            // Set before StopRecording so late buffers are dropped and OnRecordingStopped does not
            // raise Stopped for this stop.
            _stopRequested = true;
            _recorder.StopRecording();
        }

        // The bounded wait happens outside the lock and is skipped on the thread that last
        // delivered frames, so a Stop called from inside FramesAvailable does not block that
        // thread.
        if (Environment.CurrentManagedThreadId != Volatile.Read(ref _audioThreadId))
        {
            WasapiSupport.AwaitStopped(_stopped);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // Marked under the lock so later Start calls throw and a second Dispose returns at
            // once; Stop and Release follow after the lock is released.
            _disposed = true;
        }

        Stop();
        Release();
    }

    /// <summary>
    /// Builds the recorder with the synchronization context cleared. Also used to rebuild the
    /// recorder before it is started a second time.
    /// </summary>
    private WasapiRecorder Build()
    {
        try
        {
            return WasapiSupport.WithoutSynchronizationContext(() =>
            {
                var builder = new WasapiRecorderBuilder()
                    .WithDevice(_mmDevice)
                    .WithSharedMode()
                    .WithEventSync()
                    .WithLowLatency(false)
                    .WithMmcssThreadPriority(WasapiSupport.MmcssTask);

                // After the echo fallback a rebuild keeps communications mode and only drops the
                // reference.
                if (_communicationsMode)
                {
                    builder = builder.WithCommunicationsMode();
                }

                if (_useEchoCancellation)
                {
                    builder = builder.WithEchoCancellationReferenceEndpoint(_reference);
                }

                var recorder = builder.Build();
                // Handlers are attached to every new recorder; OnRecordingStopped compares the
                // sender against _recorder to ignore a recorder that has been replaced.
                recorder.DataAvailable += OnDataAvailable;
                recorder.RecordingStopped += OnRecordingStopped;
                return recorder;
            });
        }
        catch (Exception error) when (WasapiSupport.Map(error, _device) is { } mapped)
        {
            throw mapped;
        }
    }

    private void StartWithEchoFallback()
    {
        // If the device rejects the reference with NotSupportedException, echo cancellation is
        // switched off for this start and all later ones. The retry then builds a fresh recorder
        // without the reference, because the first one is already marked used. Other errors, and
        // any failure of the retry, propagate to Start.
        try
        {
            StartRecorder();
        }
        catch (NotSupportedException error) when (_useEchoCancellation)
        {
            Log.Warn($"{Name}: no echo canceller; communications mode without the reference ({error.Message})");
            _useEchoCancellation = false;
            StartRecorder();
        }
    }

    private void StartRecorder()
    {
        // The format is re-read because the rebuilt recorder may differ, and the mono buffer only
        // grows, so a lower rate keeps the larger array.
        if (_recorderUsed)
        {
            _recorder.Dispose();
            _recorder = Build();
            var format = DeviceFormat.From(_recorder.WaveFormat);
            if (format.SampleRate > _mono.Length)
            {
                _mono = new float[format.SampleRate];
            }

            _format = format;
        }

        _recorderUsed = true;
        _recorder.StartRecording();
    }

    private void OnDataAvailable(
        ReadOnlySpan<byte> buffer,
        AudioClientBufferFlags flags,
        long devicePosition,
        long qpcPosition)
    {
        // Buffers that arrive after Stop was requested are discarded.
        if (_stopRequested)
        {
            return;
        }

        _audioThreadId = Environment.CurrentManagedThreadId;

        var callback = FramesAvailable;
        if (callback is null)
        {
            return;
        }

        var format = Format;
        var blockAlign = format.BlockAlign;
        var mono = _mono;

        // Each callback receives at most _mono.Length frames, and a tail shorter than one block is
        // dropped. For example, with a block align of 8, a 3844-byte buffer gives 480 frames from
        // 3840 bytes, and the last 4 bytes are ignored.
        while (buffer.Length >= blockAlign)
        {
            var frames = Math.Min(buffer.Length / blockAlign, mono.Length);
            var bytes = frames * blockAlign;
            var produced = format.ToMono(buffer[..bytes], mono);
            // The same array is reused for the next chunk, so the span holds valid data only
            // during the call.
            callback(mono.AsSpan(0, produced));
            buffer = buffer[bytes..];
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        var requested = _stopRequested;
        // The event is set on every stop, requested or not, so a waiting Stop is released even
        // when this handler returns early.
        _stopped.Set();

        // Stopped is raised only for an unrequested stop that carries an error and comes from the
        // current recorder.
        if (requested || e.Exception is not { } error || sender != _recorder)
        {
            return;
        }

        Interlocked.Exchange(ref _running, 0);
        WasapiSupport.RaiseStopped(this, Stopped, WasapiSupport.Map(error, _device) ?? error);
    }

    private void Release()
    {
        // Shared by a failed constructor and by Dispose; the recorder is still null if the
        // constructor failed before building it.
        _recorder?.Dispose();
        _reference?.Dispose();
        _mmDevice.Dispose();
        _stopped.Dispose();
    }
}
