using Dorlatix.Core.Audio;

namespace Dorlatix.Core.Translation;

/// The tunable settings of a session: the credential and languages plus the
/// device names, the VoiceOver policy, and echo cancellation.
public sealed record TranslatorConfig(
    TranslationCredential Credential,
    string MyLanguage,
    string TheirLanguage)
{
    /// Device sentinels: "System default", or unset.
    public const string SystemDefault = "System default";

    public string? Microphone { get; init; }
    public string? Speaker { get; init; }
    public bool? UseDriver { get; init; }

    /// Virtual devices to auto-detect — the cable the Driver path uses.
    public string VirtualMicrophone { get; init; } = "CABLE Input";
    public string VirtualSpeaker { get; init; } = "Hi-Fi Cable Output";

    /// Resolved endpoints. A host resolves these from the
    /// picked (or auto-detected) device names against the real adapters
    /// (`AudioDevices.Find`); unset, it falls back to
    /// the OS default endpoints — virtual-cable auto-detection is a host
    /// concern, not the engine's.
    public IAudioInputEndpoint? MicrophoneEndpoint { get; init; }
    public IAudioOutputEndpoint? SpeakerEndpoint { get; init; }

    /// The ducking policy for their voice; unset means none.
    public VoiceOver? VoiceOverSettings { get; init; }

    public bool EchoCancellation { get; init; } = true;

    /// Noise reduction for MY voice (what's sent). Near-field by default.
    public string NoiseReduction { get; init; } = "near_field";

    /// Noise reduction for THEIR voice (what's heard). Far-field by default:
    /// the incoming voice arrived over a call — already band-limited and
    /// AGC-normalised — and the model needs a signal to work with, so near-field
    /// suppression just chokes it into whispers.
    public string IncomingNoiseReduction { get; init; } = "far_field";
    public bool NormalizeIncoming { get; init; } = true;

    /// true → no noise reduction on their voice.
    public bool GroupCall { get; init; }

    public bool TranscribeInput { get; init; } = true;
    public bool SilenceGate { get; init; } = true;

    /// The engine's tuning for one direction: target language, noise
    /// reduction, and input transcription.
    internal TranslationOptions Options(Direction direction)
    {
        if (direction == Direction.Outgoing)
        {
            return new TranslationOptions(TheirLanguage)
            {
                NoiseReduction = NoiseReduction,
                TranscribeInput = TranscribeInput
            };
        }

        return new TranslationOptions(MyLanguage)
        {
            NoiseReduction = GroupCall ? null : IncomingNoiseReduction,
            TranscribeInput = TranscribeInput
        };
    }

    /// The label the transcript tags a direction's turns with.
    public string Label(Direction direction) =>
        direction == Direction.Outgoing
            ? $"{MyLanguage}->{TheirLanguage}"
            : $"{TheirLanguage}->{MyLanguage}";

    /// `IdleDb` is the gain (dB) on their voice otherwise; `DuckDb` the
    /// stronger cut while ducking; `null` turns ducking off.
    public sealed record VoiceOver(
        double IdleDb = -6,
        double? DuckDb = -18,
        bool Incoming = true,
        bool Outgoing = true);
}
