namespace Dorlatix.Core.Translation;

/// <summary>How a session is translated: the language Dorlatix renders, and how it listens.</summary>
/// <param name="TargetLanguage">The language to translate into, by its two-letter code (<c>en</c>, <c>es</c>, …).</param>
public sealed record TranslationOptions(string TargetLanguage)
{
    /// <summary>Transcribe your own speech alongside the translation, on the same connection.</summary>
    public bool TranscribeInput { get; init; } = true;

    /// <summary>The noise reduction profile applied to the input; near-field by default, none when null.</summary>
    public string? NoiseReduction { get; init; } = "near_field";

    /// <summary>The OpenAI realtime translation model a session connects to.</summary>
    public string Model { get; init; } = "gpt-realtime-translate";

    /// <summary>The languages a session can translate into, by two-letter code, as shown in a client's picker.</summary>
    public static IReadOnlyDictionary<string, string> SupportedOutputLanguages { get; } = new Dictionary<string, string>
    {
        ["en"] = "English",
        ["es"] = "Spanish",
        ["pt"] = "Portuguese",
        ["fr"] = "French",
        ["de"] = "German",
        ["it"] = "Italian",
        ["ja"] = "Japanese",
        ["ko"] = "Korean",
        ["zh"] = "Chinese",
        ["ru"] = "Russian",
        ["hi"] = "Hindi",
        ["id"] = "Indonesian",
        ["vi"] = "Vietnamese",
    };
}
