// Stands in for NAudio.Wasapi's shared-mode streams (WasapiRecorder, WasapiPlayer and their builders).
// Each stream runs on its own thread, paced by the real clock in 10 ms periods, in the endpoint's
// float mix format. What a playback endpoint plays is heard by the recording endpoint its "to"
// names (a cable's other end, or the microphone in the room) within the same process; a
// recording endpoint also plays its WAV file. The Dorlatix Audio driver's endpoints carry their
// streams to and from the driver stand-in instead. There is no echo canceller.
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wasapi.StandIn;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public delegate void CaptureDataAvailableHandler(
    ReadOnlySpan<byte> buffer,
    AudioClientBufferFlags flags,
    long devicePosition,
    long qpcPosition);

public sealed class WasapiRecorderBuilder
{
    private MMDevice? _device;
    private MMDevice? _echoReference;
    private bool _lowLatency;

    public WasapiRecorderBuilder WithDevice(MMDevice device)
    {
        _device = device;
        return this;
    }

    public WasapiRecorderBuilder WithSharedMode() => this;

    public WasapiRecorderBuilder WithEventSync() => this;

    public WasapiRecorderBuilder WithCommunicationsMode() => this;

    public WasapiRecorderBuilder WithMmcssThreadPriority(string taskName = "Pro Audio") => this;

    public WasapiRecorderBuilder WithLowLatency(bool required = false)
    {
        _lowLatency = true;
        return this;
    }

    public WasapiRecorderBuilder WithEchoCancellationReferenceEndpoint(MMDevice? referenceRenderDevice = null)
    {
        _echoReference = referenceRenderDevice;
        return this;
    }

    public WasapiRecorder Build() => new(Endpoints.Open(_device, DataFlow.Capture), _echoReference is not null, _lowLatency);
}

public sealed class WasapiPlayerBuilder
{
    private MMDevice? _device;
    private int _latency = 40;
    private bool _lowLatency;

    public WasapiPlayerBuilder WithDevice(MMDevice device)
    {
        _device = device;
        return this;
    }

    public WasapiPlayerBuilder WithSharedMode() => this;

    public WasapiPlayerBuilder WithEventSync() => this;

    public WasapiPlayerBuilder WithCategory(AudioStreamCategory category) => this;

    public WasapiPlayerBuilder WithMmcssThreadPriority(string taskName = "Pro Audio") => this;

    public WasapiPlayerBuilder WithLatency(int milliseconds)
    {
        _latency = milliseconds;
        return this;
    }

    public WasapiPlayerBuilder WithLowLatency(bool required = false)
    {
        _lowLatency = true;
        return this;
    }

    public WasapiPlayer Build() => new(Endpoints.Open(_device, DataFlow.Render), _latency, _lowLatency);
}

/// <summary>Capture from a recording endpoint: its WAV file plus whatever its playback endpoints carry to it.</summary>
public sealed class WasapiRecorder : IDisposable
{
    private readonly StandInEndpoint _endpoint;
    private readonly bool _echoReference;
    private readonly float[] _play;
    private readonly PacedStream _stream;
    private long _position;

    internal WasapiRecorder(StandInEndpoint endpoint, bool echoReference, bool lowLatency)
    {
        _endpoint = endpoint;
        _echoReference = echoReference;
        LowLatencyActive = lowLatency;
        WaveFormat = Endpoints.MixFormat(endpoint);
        _play = endpoint.Play is null ? [] : Endpoints.ReadMono(endpoint.Play, endpoint.Rate);
        _stream = new PacedStream(endpoint.Id, Starting, Period, Stopped);
    }

    public WaveFormat WaveFormat { get; }

    public bool LowLatencyActive { get; }

    public string LowLatencyUnavailableReason => LowLatencyActive ? "" : "low latency was not requested";

    public int LatencyMilliseconds => PacedStream.PeriodMilliseconds;

    public event CaptureDataAvailableHandler? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (_echoReference)
        {
            throw new NotSupportedException($"{_endpoint.Name} has no echo canceller");
        }
        _stream.Start();
    }

    public void StopRecording() => _stream.Stop();

    public void Dispose() => _stream.Stop();

    private void Period(DorlatixDriverStream? driver)
    {
        var frames = (int)Math.Min(Clock.Frames(_endpoint.Rate) - _position, _endpoint.Rate);
        if (frames <= 0)
        {
            return;
        }

        var mono = new float[frames];
        for (var i = 0; i < frames && _play.Length > 0; i++)
        {
            mono[i] = _play[(_position + i) % _play.Length];
        }
        if (driver is not null)
        {
            driver.Capture(mono);
        }
        else
        {
            Bus.Of(_endpoint.Id).Read(_position, mono);
        }

        var interleaved = new float[frames * _endpoint.Channels];
        for (var i = 0; i < interleaved.Length; i++)
        {
            interleaved[i] = mono[i / _endpoint.Channels];
        }
        DataAvailable?.Invoke(MemoryMarshal.AsBytes(interleaved.AsSpan()), AudioClientBufferFlags.None, _position, Stopwatch.GetTimestamp());
        _position += frames;
    }

    private void Starting() => _position = Clock.Frames(_endpoint.Rate);

    private void Stopped(Exception? error) => RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
}

/// <summary>Render to a playback endpoint, a buffer ahead of the clock, into its WAV file and the recording endpoint it reaches.</summary>
public sealed class WasapiPlayer : IDisposable
{
    private readonly StandInEndpoint _endpoint;
    private readonly int _bufferFrames;
    private readonly PacedStream _stream;
    private readonly Lock _writerLock = new();
    private IWaveProvider? _source;
    private WaveFileWriter? _writer;
    private long _position;

    internal WasapiPlayer(StandInEndpoint endpoint, int latencyMilliseconds, bool lowLatency)
    {
        _endpoint = endpoint;
        LatencyMilliseconds = latencyMilliseconds;
        LowLatencyActive = lowLatency;
        _bufferFrames = endpoint.Rate * latencyMilliseconds / 1000;
        DeviceMixFormat = Endpoints.MixFormat(endpoint);
        _stream = new PacedStream(endpoint.Id, Starting, Period, Stopped);
    }

    public WaveFormat DeviceMixFormat { get; }

    public bool LowLatencyActive { get; }

    public string LowLatencyUnavailableReason => LowLatencyActive ? "" : "low latency was not requested";

    public int LatencyMilliseconds { get; }

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider source) => _source = source;

    public void Play()
    {
        using (_writerLock.EnterScope())
        {
            if (_endpoint.Write is { } path && _writer is null)
            {
                _writer = new WaveFileWriter(path, DeviceMixFormat);
            }
        }
        _stream.Start();
    }

    public void Stop() => _stream.Stop();

    public void Dispose()
    {
        _stream.Stop();
        using (_writerLock.EnterScope())
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private void Period(DorlatixDriverStream? driver)
    {
        var now = Clock.Frames(_endpoint.Rate);
        _position = Math.Max(_position, now);
        var frames = (int)(now + _bufferFrames - _position);
        if (frames <= 0 || _source is null)
        {
            return;
        }

        var bytes = new byte[frames * DeviceMixFormat.BlockAlign];
        _source.Read(bytes);
        using (_writerLock.EnterScope())
        {
            _writer?.Write(bytes);
        }

        if (_endpoint.To is not null || driver is not null)
        {
            var samples = MemoryMarshal.Cast<byte, float>(bytes);
            var mono = new float[frames];
            for (var i = 0; i < samples.Length; i++)
            {
                mono[i / _endpoint.Channels] += samples[i] * _endpoint.Gain / _endpoint.Channels;
            }
            if (_endpoint.To is { } to)
            {
                Bus.Of(to).Mix(_position, mono);
            }
            driver?.Render(mono);
        }
        _position += frames;
    }

    private void Starting() => _position = Clock.Frames(_endpoint.Rate);

    private void Stopped(Exception? error)
    {
        using (_writerLock.EnterScope())
        {
            _writer?.Flush();
        }
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }
}

/// <summary>The clock every stream is paced on, in frames at a rate since the process began.</summary>
internal static class Clock
{
    private static readonly long _origin = Stopwatch.GetTimestamp();

    public static long Frames(int rate) => (long)(Stopwatch.GetElapsedTime(_origin).TotalSeconds * rate);
}

/// <summary>What the playback endpoints carry to one recording endpoint, by clock frame, four seconds deep at 48 kHz.</summary>
internal sealed class Bus
{
    private const int Depth = 192_000;
    private static readonly Lock _busesLock = new();
    private static readonly Dictionary<string, Bus> _buses = [];
    private readonly Lock _lock = new();
    private readonly float[] _samples = new float[Depth];
    private readonly long[] _frames = new long[Depth];

    public static Bus Of(string endpointId)
    {
        using (_busesLock.EnterScope())
        {
            if (!_buses.TryGetValue(endpointId, out var bus))
            {
                _buses[endpointId] = bus = new Bus();
            }
            return bus;
        }
    }

    public void Mix(long frame, ReadOnlySpan<float> mono)
    {
        using (_lock.EnterScope())
        {
            for (var i = 0; i < mono.Length; i++)
            {
                var slot = (int)((frame + i) % Depth);
                if (_frames[slot] != frame + i)
                {
                    _frames[slot] = frame + i;
                    _samples[slot] = 0;
                }
                _samples[slot] += mono[i];
            }
        }
    }

    public void Read(long frame, Span<float> into)
    {
        using (_lock.EnterScope())
        {
            for (var i = 0; i < into.Length; i++)
            {
                var slot = (int)((frame + i) % Depth);
                if (_frames[slot] == frame + i)
                {
                    into[i] += _samples[slot];
                }
            }
        }
    }
}

/// <summary>
/// A stream's thread: a period every 10 ms until stopped or until its endpoint is no longer active.
/// On one of the Dorlatix Audio driver's endpoints each period is handed the run's stream to the driver.
/// </summary>
internal sealed class PacedStream(string endpointId, Action starting, Action<DorlatixDriverStream?> period, Action<Exception?> stopped)
{
    public const int PeriodMilliseconds = 10;
    private const int DeviceInvalidated = unchecked((int)0x8889_0004);
    private readonly Lock _lock = new();
    private CancellationTokenSource? _run;

    public void Start()
    {
        using (_lock.EnterScope())
        {
            if (_run is not null)
            {
                return;
            }
            if (!StandInDevices.IsActive(endpointId))
            {
                throw new AudioDeviceDisconnectedException(DeviceInvalidated);
            }
            starting();
            var driver = DorlatixDriverStream.Open(endpointId);
            var run = _run = new CancellationTokenSource();
            new Thread(() => Run(run, driver)) { IsBackground = true, Name = "stand-in audio stream" }.Start();
        }
    }

    public void Stop()
    {
        using (_lock.EnterScope())
        {
            _run?.Cancel();
            _run = null;
        }
    }

    private void Run(CancellationTokenSource run, DorlatixDriverStream? driver)
    {
        Exception? error = null;
        try
        {
            while (!run.IsCancellationRequested)
            {
                if (!StandInDevices.IsActive(endpointId))
                {
                    throw new AudioDeviceDisconnectedException(DeviceInvalidated);
                }
                period(driver);
                Thread.Sleep(PeriodMilliseconds);
            }
        }
        catch (Exception e)
        {
            error = e;
            using (_lock.EnterScope())
            {
                if (_run == run)
                {
                    _run = null;
                }
            }
        }
        driver?.Dispose();
        stopped(error);
    }
}

/// <summary>Opening endpoints and reading what a recording endpoint plays.</summary>
internal static class Endpoints
{
    public static StandInEndpoint Open(MMDevice? device, DataFlow flow)
    {
        ArgumentNullException.ThrowIfNull(device);
        var endpoint = StandInDevices.Find(device.ID);
        if (endpoint is not { State: DeviceState.Active } || endpoint.Flow != flow)
        {
            throw new AudioDeviceDisconnectedException(unchecked((int)0x8889_0004));
        }
        return endpoint;
    }

    public static WaveFormat MixFormat(StandInEndpoint endpoint) =>
        new WaveFormatExtensible(endpoint.Rate, 32, endpoint.Channels, true, 32, (1 << endpoint.Channels) - 1);

    public static float[] ReadMono(string path, int rate)
    {
        using var reader = new WaveFileReader(path);
        ISampleProvider samples = reader.ToSampleProvider();
        if (samples.WaveFormat.SampleRate != rate)
        {
            samples = new WdlResamplingSampleProvider(samples, rate);
        }

        var channels = samples.WaveFormat.Channels;
        var mono = new List<float>();
        var buffer = new float[channels * 4096];
        int read;
        while ((read = samples.Read(buffer)) > 0)
        {
            for (var i = 0; i + channels <= read; i += channels)
            {
                var sum = 0f;
                for (var channel = 0; channel < channels; channel++)
                {
                    sum += buffer[i + channel];
                }
                mono.Add(sum / channels);
            }
        }
        return [.. mono];
    }
}
