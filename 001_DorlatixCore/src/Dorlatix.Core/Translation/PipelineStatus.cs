using Dorlatix.Core.Audio;

namespace Dorlatix.Core.Translation;

/// <summary>Frames a direction's buffers dropped because they were full.</summary>
/// <param name="Capture">Captured audio the encoder did not drain in time.</param>
/// <param name="Translation">Translated audio beyond the jitter buffer's room.</param>
/// <param name="VoiceOver">Original audio beyond the voice-over buffer's room.</param>
/// <param name="Passthrough">Captured audio beyond the passthrough buffer's room.</param>
public readonly record struct RingDrops(long Capture, long Translation, long VoiceOver, long Passthrough)
{
    /// <summary>Componentwise sum, used to keep the total across pipelines a direction retired.</summary>
    public static RingDrops operator +(RingDrops a, RingDrops b) =>
        new(a.Capture + b.Capture, a.Translation + b.Translation, a.VoiceOver + b.VoiceOver, a.Passthrough + b.Passthrough);
}

/// <summary>One stream a call runs on, as the device reports it.</summary>
/// <param name="Role">Which direction and which end: <c>en-&gt;es capture</c>.</param>
/// <param name="Device">The endpoint's name.</param>
/// <param name="LowLatency">Whether a device stream runs event-driven; null for a stream that is no device.</param>
/// <param name="LatencyMilliseconds">The buffering the device settled on; null when there is none.</param>
/// <param name="Detail">Why low latency is unavailable, when it is.</param>
public sealed record StreamStatus(string Role, string Device, bool? LowLatency, int? LatencyMilliseconds, string? Detail)
{
    internal static StreamStatus Of(string role, IAudioInputEndpoint endpoint) => endpoint is WasapiCaptureEndpoint device
        ? new(role, device.Name, device.LowLatencyActive, device.LatencyMilliseconds, Reason(device.LowLatencyActive, device.LowLatencyUnavailableReason))
        : new(role, endpoint.Name, null, null, null);

    internal static StreamStatus Of(string role, IAudioOutputEndpoint endpoint) => endpoint is WasapiRenderEndpoint device
        ? new(role, device.Name, device.LowLatencyActive, device.LatencyMilliseconds, Reason(device.LowLatencyActive, device.LowLatencyUnavailableReason))
        : new(role, endpoint.Name, null, null, null);

    private static string? Reason(bool lowLatency, string reason) => lowLatency ? null : reason;
}
