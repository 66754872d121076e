namespace Dorlatix.Core.Audio;

/// <summary>
/// A stream to or from one of the Dorlatix Audio driver's cables, moved at the driver's rate by a
/// <see cref="DorlatixDriverPacer"/> through <see cref="Step"/>. The channel stays the caller's:
/// disposing the endpoint only stops it.
/// </summary>
public abstract class DorlatixDriverEndpoint : IDisposable
{
    private readonly DorlatixDriverPacer _pacer;

    private protected DorlatixDriverEndpoint(IDorlatixAudioChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        Channel = channel;
        SampleRate = channel.SampleRate;
        _pacer = new DorlatixDriverPacer(Name, channel.SampleRate, Step, error => WasapiSupport.RaiseStopped(this, Stopped, error));
    }

    /// <summary>Raised when the stream winds down on its own, e.g. when the channel is lost.</summary>
    public event EventHandler<EndpointStoppedEventArgs>? Stopped;

    public string Name => "Dorlatix Audio driver";

    public double SampleRate { get; }

    private protected IDorlatixAudioChannel Channel { get; }

    public void Start() => _pacer.Start();

    public void Stop() => _pacer.Stop();

    public void Dispose() => _pacer.Stop();

    /// <summary>Moves the frames that came due between the cable and the endpoint's callback.</summary>
    private protected abstract void Step(Span<float> frames);
}

/// <summary>
/// Plays into the Dorlatix Audio driver's microphone cable: what <see cref="Render"/> fills is
/// written to the channel, and the call app records it from "Dorlatix Microphone".
/// </summary>
public sealed class DorlatixDriverOutputEndpoint(IDorlatixAudioChannel channel) : DorlatixDriverEndpoint(channel), IAudioOutputEndpoint
{
    /// <inheritdoc />
    public AudioRenderCallback? Render { get; set; }

    private protected override void Step(Span<float> frames)
    {
        Render?.Invoke(frames);
        Channel.WriteMicrophone(frames);
    }
}

/// <summary>
/// Captures from the Dorlatix Audio driver's speaker cable: what the call app plays into "Dorlatix
/// Speaker" is read from the channel and handed to <see cref="FramesAvailable"/>.
/// </summary>
public sealed class DorlatixDriverInputEndpoint(IDorlatixAudioChannel channel) : DorlatixDriverEndpoint(channel), IAudioInputEndpoint
{
    /// <inheritdoc />
    public AudioFramesCallback? FramesAvailable { get; set; }

    private protected override void Step(Span<float> frames)
    {
        Channel.ReadSpeaker(frames);
        FramesAvailable?.Invoke(frames);
    }
}
