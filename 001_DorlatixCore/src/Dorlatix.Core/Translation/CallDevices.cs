using Dorlatix.Core.Audio;

namespace Dorlatix.Core.Translation;

/// <summary>
/// The devices of a call, resolved once from a <see cref="TranslatorConfig"/>: your microphone and
/// speaker (none where the config supplies an endpoint in their place), and the virtual devices the
/// call app is pointed at, which are the Dorlatix Audio driver's when the call goes through it and
/// the configured virtual cables otherwise.
/// </summary>
internal sealed class CallDevices
{
    /// <summary>The driver's recording endpoint: the call app's microphone.</summary>
    public const string DriverMicrophone = "Dorlatix Microphone";

    /// <summary>The driver's playback endpoint: the call app's speaker.</summary>
    public const string DriverSpeaker = "Dorlatix Speaker";

    private CallDevices(AudioDevice? microphone, AudioDevice? speaker, AudioDevice virtualMicrophone,
        AudioDevice virtualSpeaker, bool usesDriver)
    {
        (Microphone, Speaker) = (microphone, speaker);
        (VirtualMicrophone, VirtualSpeaker) = (virtualMicrophone, virtualSpeaker);
        UsesDriver = usesDriver;
    }

    public AudioDevice? Microphone { get; }

    public AudioDevice? Speaker { get; }

    /// <summary>Where outgoing translation is played: the cable's playback end, or the driver's microphone.</summary>
    public AudioDevice VirtualMicrophone { get; }

    /// <summary>Where the call app's audio is captured: the cable's recording end, or the driver's speaker.</summary>
    public AudioDevice VirtualSpeaker { get; }

    public bool UsesDriver { get; }

    /// <summary>
    /// Applies the config's Microphone, Speaker, UseDriver and virtual device names to the active
    /// endpoints. Unset <see cref="TranslatorConfig.UseDriver"/> uses the driver when its endpoints are there.
    /// </summary>
    /// <exception cref="TranslatorSetupException">A device is missing, or one device would play two parts.</exception>
    /// <exception cref="AudioServiceUnavailableException">The driver is asked for and is not installed.</exception>
    public static CallDevices Resolve(TranslatorConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var devices = AudioDevices.List();
        var driverMicrophone = Installed(devices, DriverMicrophone, AudioDeviceKind.Recording);
        var driverSpeaker = Installed(devices, DriverSpeaker, AudioDeviceKind.Playback);
        var usesDriver = config.UseDriver ?? (driverMicrophone is not null && driverSpeaker is not null);

        AudioDevice virtualMicrophone, virtualSpeaker;
        if (usesDriver)
        {
            if (driverMicrophone is null || driverSpeaker is null)
            {
                var missing = driverMicrophone is null ? DriverMicrophone : DriverSpeaker;
                throw new AudioServiceUnavailableException(
                    $"the Dorlatix Audio driver is not installed: {missing} is missing", new AudioDeviceNotFoundException(missing, devices));
            }
            (virtualMicrophone, virtualSpeaker) = (driverMicrophone, driverSpeaker);
        }
        else
        {
            virtualMicrophone = Virtual(devices, config.VirtualMicrophone, AudioDeviceKind.Playback);
            virtualSpeaker = Virtual(devices, config.VirtualSpeaker, AudioDeviceKind.Recording);
        }

        var microphone = config.MicrophoneEndpoint is null
            ? Real(devices, config.Microphone, AudioDeviceKind.Recording)
            : null;
        var speaker = config.SpeakerEndpoint is null
            ? Real(devices, config.Speaker, AudioDeviceKind.Playback)
            : null;

        if (microphone is not null && IsEither(microphone, virtualMicrophone, virtualSpeaker))
        {
            throw new TranslatorSetupException($"\"{microphone.Name}\" cannot be both a Dorlatix virtual device and your microphone");
        }
        if (speaker is not null && IsEither(speaker, virtualMicrophone, virtualSpeaker))
        {
            throw new TranslatorSetupException($"\"{speaker.Name}\" cannot be both a Dorlatix virtual device and your speaker");
        }
        if (microphone is not null && speaker is not null && RecordingEnd(speaker, devices)?.Id == microphone.Id)
        {
            throw new TranslatorSetupException(
                $"\"{speaker.Name}\" plays into \"{microphone.Name}\", your microphone: choose a speaker that is not your microphone's cable");
        }

        return new CallDevices(microphone, speaker, virtualMicrophone, virtualSpeaker, usesDriver);
    }

    /// <summary>
    /// Opens one direction. Outgoing: your microphone (or the config's endpoint), with the speaker
    /// as its echo reference, into the virtual microphone. Incoming: the virtual speaker into your
    /// speaker (or the config's endpoint). Through the driver, the virtual side is an endpoint over
    /// a lease on the shared channel.
    /// </summary>
    public DirectionEndpoints Open(Direction direction, TranslatorConfig config, SharedDorlatixAudioChannel driver, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(time);
        List<IDisposable> owned = [];
        T Own<T>(T endpoint)
            where T : IDisposable
        {
            owned.Add(endpoint);
            return endpoint;
        }

        try
        {
            var lease = UsesDriver ? Own(driver.Acquire()) : null;
            IAudioInputEndpoint input;
            IAudioOutputEndpoint output;
            if (direction == Direction.Outgoing)
            {
                input = config.MicrophoneEndpoint
                    ?? Own(new WasapiCaptureEndpoint(Microphone!, CaptureOptions(config, Speaker)));
                output = lease is null
                    ? Own(new WasapiRenderEndpoint(VirtualMicrophone, new WasapiRenderOptions(ForCalls: true)))
                    : Own(new DorlatixDriverOutputEndpoint(lease.Channel));
            }
            else
            {
                input = lease is null
                    ? Own(new WasapiCaptureEndpoint(VirtualSpeaker))
                    : Own(new DorlatixDriverInputEndpoint(lease.Channel));
                output = config.SpeakerEndpoint
                    ?? Own(new WasapiRenderEndpoint(Speaker!, new WasapiRenderOptions(ForCalls: true)));
            }

            return new DirectionEndpoints(input, output, [.. owned]);
        }
        catch
        {
            for (var i = owned.Count - 1; i >= 0; i--)
            {
                owned[i].Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// The named device of a kind, or for no name or "System default" the real default; a
    /// missing default is told in the words a client shows.
    /// </summary>
    internal static AudioDevice Real(IReadOnlyList<AudioDevice> devices, string? name, AudioDeviceKind kind)
    {
        if (name is not null && !string.Equals(name.Trim(), TranslatorConfig.SystemDefault, StringComparison.OrdinalIgnoreCase))
        {
            return AudioDevices.Find(name, kind);
        }
        return AudioDevices.RealDefault(devices, kind) ?? throw new TranslatorSetupException(kind == AudioDeviceKind.Recording
            ? "no microphone is connected: connect one, or pick it in the Windows sound settings"
            : "no speakers or headphones are connected: connect some, or pick them in the Windows sound settings");
    }

    /// <summary>The capture options for your microphone: the speaker as the echo reference when echo cancellation is on.</summary>
    internal static WasapiCaptureOptions? CaptureOptions(TranslatorConfig config, AudioDevice? speaker) =>
        config.EchoCancellation && speaker is not null ? new WasapiCaptureOptions(EchoReference: speaker) : null;

    private static AudioDevice Virtual(IReadOnlyList<AudioDevice> devices, string name, AudioDeviceKind kind) =>
        Installed(devices, name, kind) ?? throw new TranslatorSetupException(
            $"the virtual audio device \"{name}\" was not found: install it, or name another with the virtual device settings");

    /// <summary>A virtual endpoint of a kind by its name, or null when it is not there.</summary>
    private static AudioDevice? Installed(IReadOnlyList<AudioDevice> devices, string name, AudioDeviceKind kind)
    {
        try
        {
            return AudioDevices.FindVirtual(Of(devices, kind), name);
        }
        catch (AudioDeviceNotFoundException)
        {
            return null;
        }
    }

    private static List<AudioDevice> Of(IReadOnlyList<AudioDevice> devices, AudioDeviceKind kind) =>
        [.. devices.Where(d => d.Kind == kind)];

    private static bool IsEither(AudioDevice device, AudioDevice first, AudioDevice second) =>
        device.Id == first.Id || device.Id == second.Id;

    /// <summary>The recording end of the cable a speaker plays into; null for a speaker that is no cable.</summary>
    private static AudioDevice? RecordingEnd(AudioDevice speaker, IReadOnlyList<AudioDevice> devices)
    {
        try
        {
            return speaker.IsVirtual ? CablePair.FindRecordingEnd(speaker, Of(devices, AudioDeviceKind.Recording)) : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>One direction's opened endpoints, and what disposing them releases.</summary>
internal sealed class DirectionEndpoints(IAudioInputEndpoint input, IAudioOutputEndpoint output, params IDisposable[] owned)
    : IDisposable
{
    public IAudioInputEndpoint Input { get; } = input;

    public IAudioOutputEndpoint Output { get; } = output;

    /// <summary>Whether the capture runs with the echo reference (a WASAPI microphone that accepted it).</summary>
    public bool EchoCancellationActive => Input is WasapiCaptureEndpoint { EchoCancellationActive: true };

    /// <summary>Releases what the opener made, last made first; endpoints handed in by the config stay with their owner.</summary>
    public void Dispose()
    {
        foreach (var disposable in Enumerable.Reverse(owned))
        {
            disposable.Dispose();
        }
    }
}
