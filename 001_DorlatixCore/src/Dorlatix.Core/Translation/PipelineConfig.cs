/*
 * Settings for one translation direction: the capture and playback endpoints, translation options
 * and credential, plus tunable defaults for chunk length, voice-over levels, input normalizing,
 * silence gating and passthrough.
 */
using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;

namespace Dorlatix.Core.Translation;

internal sealed record PipelineConfig(
    string Label,
    IAudioInputEndpoint Input,
    IAudioOutputEndpoint Output,
    TranslationOptions Options,
    TranslationCredential Credential)
{
    /// <summary>
    /// Must be above zero. At 24 kHz, 0.1 s gives 2400-frame chunks.
    /// </summary>
    public double ChunkSeconds { get; init; } = 0.1;
    /// <summary>
    /// Null turns off the voice-over mix of the original audio.
    /// </summary>
    public double? VoiceOverGainDb { get; init; }
    /// <summary>
    /// Null keeps the original at a constant gain.
    /// </summary>
    public double? VoiceOverDuckDb { get; init; } = -18;
    public bool NormalizeInput { get; init; }
    public InputNormalizer.Response NormalizerResponse { get; init; }
    public bool SilenceGate { get; init; } = true;
    public bool Passthrough { get; init; } = true;
}
