namespace Dorlatix.Core.Audio;

/// <summary>
/// Plays into the Dorlatix Audio driver's microphone cable: what <see cref="Render"/> fills is
/// written to the channel at the driver's rate, and the call app records it from "Dorlatix
/// Microphone". The channel stays the caller's: disposing the endpoint only stops it.
/// </summary>
public sealed class DorlatixDriverOutputEndpoint : IAudioOutputEndpoint
{
    private readonly IDorlatixAudioChannel _channel;
    private readonly DorlatixDriverPacer _pacer;

    public DorlatixDriverOutputEndpoint(IDorlatixAudioChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        _channel = channel;
        SampleRate = channel.SampleRate;
        _pacer = new DorlatixDriverPacer(Name, channel.SampleRate, Step, error => WasapiSupport.RaiseStopped(this, Stopped, error));
    }

    /// <inheritdoc />
    public event EventHandler<EndpointStoppedEventArgs>? Stopped;

    /// <inheritdoc />
    public string Name => "Dorlatix Audio driver";

    /// <inheritdoc />
    public double SampleRate { get; }

    /// <inheritdoc />
    public AudioRenderCallback? Render { get; set; }

    /// <inheritdoc />
    public void Start() => _pacer.Start();

    /// <inheritdoc />
    public void Stop() => _pacer.Stop();

    /// <inheritdoc />
    public void Dispose() => _pacer.Stop();

    private void Step(Span<float> frames)
    {
        Render?.Invoke(frames);
        _channel.WriteMicrophone(frames);
    }
}

/// <summary>
/// Captures from the Dorlatix Audio driver's speaker cable: what the call app plays into "Dorlatix
/// Speaker" is read from the channel at the driver's rate and handed to <see cref="FramesAvailable"/>.
/// The channel stays the caller's: disposing the endpoint only stops it.
/// </summary>
public sealed class DorlatixDriverInputEndpoint : IAudioInputEndpoint
{
    private readonly IDorlatixAudioChannel _channel;
    private readonly DorlatixDriverPacer _pacer;

    public DorlatixDriverInputEndpoint(IDorlatixAudioChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        _channel = channel;
        SampleRate = channel.SampleRate;
        _pacer = new DorlatixDriverPacer(Name, channel.SampleRate, Step, error => WasapiSupport.RaiseStopped(this, Stopped, error));
    }

    /// <inheritdoc />
    public event EventHandler<EndpointStoppedEventArgs>? Stopped;

    /// <inheritdoc />
    public string Name => "Dorlatix Audio driver";

    /// <inheritdoc />
    public double SampleRate { get; }

    /// <inheritdoc />
    public AudioFramesCallback? FramesAvailable { get; set; }

    /// <inheritdoc />
    public void Start() => _pacer.Start();

    /// <inheritdoc />
    public void Stop() => _pacer.Stop();

    /// <inheritdoc />
    public void Dispose() => _pacer.Stop();

    private void Step(Span<float> frames)
    {
        _channel.ReadSpeaker(frames);
        FramesAvailable?.Invoke(frames);
    }
}
