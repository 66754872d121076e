namespace Dorlatix.Core.Translation;

/// <summary>The speech one side of a session consumed: yours, the other speaker's, and the translation Dorlatix produced.</summary>
/// <param name="Mine">Seconds of your audio, converted to the model's rate.</param>
/// <param name="Theirs">Seconds of the remote audio, as received.</param>
/// <param name="Translated">Seconds of translated speech produced.</param>
public readonly record struct SpeechTotals(double Mine, double Theirs, double Translated)
{
    /// <summary>Componentwise sum, used to total a whole run.</summary>
    public static SpeechTotals operator +(SpeechTotals a, SpeechTotals b) =>
        new(a.Mine + b.Mine, a.Theirs + b.Theirs, a.Translated + b.Translated);

    /// <summary>The same sum, named for callers that read better with a method.</summary>
    public static SpeechTotals Add(SpeechTotals a, SpeechTotals b) => a + b;

    /// <summary>What one spoken line counts for: your side is yours, the received side is the other speaker's, and Dorlatix always translates.</summary>
    internal static SpeechTotals Of(Direction direction, TranslationPipeline pipeline) =>
        direction switch
        {
            Direction.Outgoing => new SpeechTotals(pipeline.SpeechSeconds, 0, pipeline.TranslatedSeconds),
            _ => new SpeechTotals(0, pipeline.SpeechSeconds, pipeline.TranslatedSeconds),
        };
}
