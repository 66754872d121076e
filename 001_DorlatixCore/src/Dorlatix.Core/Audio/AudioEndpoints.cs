namespace Dorlatix.Core.Audio;

/// <summary>Receives captured mono frames at the endpoint's rate; the span is only valid during the call.</summary>
public delegate void AudioFramesCallback(ReadOnlySpan<float> frames);

/// <summary>Fills mono frames to be played at the endpoint's rate; the buffer arrives cleared.</summary>
public delegate void AudioRenderCallback(Span<float> buffer);

/// <summary>
/// Something audio is captured from: a device, a file or a driver channel. Frames arrive on the
/// endpoint's own thread through <see cref="FramesAvailable"/> between <see cref="Start"/> and
/// <see cref="Stop"/>.
/// </summary>
public interface IAudioInputEndpoint : IDisposable
{
    /// <summary>Raised when capture winds down on its own, e.g. when the device goes away.</summary>
    event EventHandler<EndpointStoppedEventArgs>? Stopped;

    string Name { get; }

    double SampleRate { get; }

    AudioFramesCallback? FramesAvailable { get; set; }

    void Start();

    void Stop();
}

/// <summary>
/// Something audio is played into: a device, a file or a driver channel. <see cref="Render"/> is
/// pulled on the endpoint's own thread between <see cref="Start"/> and <see cref="Stop"/>; a null
/// callback plays silence.
/// </summary>
public interface IAudioOutputEndpoint : IDisposable
{
    /// <summary>Raised when rendering winds down on its own, e.g. when the device goes away.</summary>
    event EventHandler<EndpointStoppedEventArgs>? Stopped;

    string Name { get; }

    double SampleRate { get; }

    AudioRenderCallback? Render { get; set; }

    void Start();

    void Stop();
}
