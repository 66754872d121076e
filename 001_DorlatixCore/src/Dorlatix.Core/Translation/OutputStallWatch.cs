namespace Dorlatix.Core.Translation;

#region OutputStallWatch Type
/// <summary>
/// Watches for speech that keeps going with no translated output for
/// <see cref="Timeout"/>, and reports such a stall, at most once per
/// <see cref="RotationInterval"/>.
/// </summary>
internal sealed class OutputStallWatch
{
    #region Constants
    /// <summary>
    /// Minimum gap between two stall reports.
    /// </summary>
    public static readonly TimeSpan RotationInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long speech must go untranslated before a stall is reported.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// How long the input must stay quiet before speech counts as over;
    /// also the longest gap between words that is counted as spoken time.
    /// </summary>
    public static readonly TimeSpan Pause = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// A gap between input transcripts longer than this clears what is owed.
    /// </summary>
    public static readonly TimeSpan Lull = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The translation time owed per word of input.
    /// </summary>
    public static readonly TimeSpan Word = TimeSpan.FromSeconds(.2);
    #endregion

    #region Fields
    private bool _requireTranscript;
    private readonly TimeProvider _time;
    private readonly System.Threading.Lock _lock;

    private DateTimeOffset? _speechSince;
    private TimeSpan _owed;
    private DateTimeOffset _lastLoudAt;
    private DateTimeOffset _lastTranslatedAt;
    private DateTimeOffset _lastHeardAt;
    private DateTimeOffset _lastWordAt;
    private DateTimeOffset _reportedAt;
    private DateTimeOffset? _stalledSince;
    #endregion

    #region Construction
    public OutputStallWatch(TimeProvider time, bool requireTranscript)
    {
        _requireTranscript = requireTranscript;
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _lock = new();
        // MinValue means "never": Since() maps it to null, and now minus it is far beyond any
        // threshold, so the time checks treat it as long ago.
        _lastLoudAt = DateTimeOffset.MinValue;
        _lastTranslatedAt = DateTimeOffset.MinValue;
        _lastHeardAt = DateTimeOffset.MinValue;
        _lastWordAt = DateTimeOffset.MinValue;
        _reportedAt = DateTimeOffset.MinValue;
    }
    #endregion

    #region Public Members
    /// <summary>
    /// Evaluates the current status without changing it.
    /// </summary>
    public Status Peek()
    {
        var now = _time.GetUtcNow();
        using var scope = _lock.EnterScope();
        return Evaluate(now);
    }

    /// <summary>
    /// Feeds the current input level; returns a stall when one should be reported.
    /// </summary>
    public Stall? Update(float levelDb)
    {
        var now = _time.GetUtcNow();
        using var scope = _lock.EnterScope();

        // In transcript mode the speech clock is driven by Heard;
        // otherwise it follows the input level.
        if (!_requireTranscript)
        {
            if (levelDb > TranslationPipeline.SpeechThresholdDb)
            {
                _lastLoudAt = now;
                // Keeps the first loud moment; later loud frames don't move the start of speech.
                _speechSince ??= now;
            }
            else if (now - _lastLoudAt > Pause)
            {
                // Quiet for longer than Pause ends speech and skips evaluation entirely.
                _speechSince = null;
                return null;
            }
        }

        var status = Evaluate(now);
        if (status.Blockers != Blockers.None || _speechSince is not { } since)
        {
            return null;
        }

        // Quiet is measured from the later of last output and speech start, so output before this
        // speech doesn't inflate it.
        var lastOutput = _lastTranslatedAt > since ? _lastTranslatedAt : since;
        _reportedAt = now;
        // Keeps the first report's start across repeat reports, so Translated() returns the whole
        // stall; with no output ever, the stall dates from speech start.
        _stalledSince ??= _lastTranslatedAt == DateTimeOffset.MinValue ? since : _lastTranslatedAt;
        StartOver();
        // In level mode speech restarts now, so another report needs Timeout of fresh talking plus
        // RotationInterval since this one.
        _speechSince = _requireTranscript ? null : now;
        return new(status.Talking, now - lastOutput, now - _lastHeardAt < Timeout);
    }

    /// <summary>
    /// The output just came back, so the stall is over and a later one may be reported.
    /// Returns how long the stall lasted, if there was one.
    /// </summary>
    public TimeSpan? Translated()
    {
        var now = _time.GetUtcNow();
        using var scope = _lock.EnterScope();
        _lastTranslatedAt = now;
        if (_requireTranscript)
        {
            // Only transcript mode clears the debt here; level mode keeps its speech clock and
            // relies on TranslatedRecently for Timeout.
            StartOver();
        }

        if (_stalledSince is not { } since)
        {
            return null;
        }

        _stalledSince = null;
        return now - since;
    }

    /// <summary>
    /// Records transcribed input text.
    /// </summary>
    public void Heard(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        int words = CountWords(text);
        // Text without letters or digits changes nothing, not even the last-heard time.
        if (words == 0)
        {
            return;
        }

        DateTimeOffset now = _time.GetUtcNow();
        using var scope = _lock.EnterScope();

        if (_requireTranscript)
        {
            if (now - _lastHeardAt > Lull)
            {
                StartOver();
            }

            // Each word owes its cadence share, or the measured gap when
            // that is longer but still within a pause.
            var gap = now - _lastWordAt;
            TimeSpan cadence = Word * words;
            // Example: 3 words owe 0.6 s; a 1.0 s gap owes 1.0 s, while a 0.4 s or 5 s gap owes
            // 0.6 s. The first word after StartOver sees a huge gap and owes its cadence.
            TimeSpan owed = gap <= Pause && gap > cadence
                ? gap
                : cadence;
            _owed += owed;
            _lastWordAt = now;
            _speechSince ??= now;
        }
        
        // Updated in both modes; feeds NoInputTranscript and the Transcribing flag.
        _lastHeardAt = now;
    }

    /// <summary>
    /// Starts the clock over for a new session.
    /// </summary>
    public void NewSession()
    {
        using var scope = _lock.EnterScope();
        StartOver();
    }
    #endregion

    #region Functionality
    private Status Evaluate(DateTimeOffset now)
    {
        Blockers blockers = Blockers.None;
        TimeSpan talking = TimeSpan.Zero;
        if (_speechSince is { } since)
        {
            var elapsed = now - since;
            // Owed time is capped by wall time since speech began: 10 s owed after 6 s reads as 6
            // s.
            talking = _requireTranscript && _owed < elapsed ? _owed : elapsed;
            // Strictly over Timeout: at 0.2 s a word with no longer gaps, 40 words give exactly 8
            // s and still block; the 41st unblocks.
            blockers |= talking > Timeout ? Blockers.None : Blockers.TooLittleSpeech;
            blockers |= now - _lastTranslatedAt > Timeout ? Blockers.None : Blockers.TranslatedRecently;
        }
        else
        {
            blockers |= Blockers.NoSpeech;
        }

        // In transcript mode, no recent input transcript means nothing is being said.
        blockers |= _requireTranscript && now - _lastHeardAt >= Timeout ? Blockers.NoInputTranscript : Blockers.None;

        // Keeps stall reports at least RotationInterval apart.
        blockers |= now - _reportedAt > RotationInterval ? Blockers.None : Blockers.ReportedRecently;

        return new(blockers, talking, Since(_lastTranslatedAt, now), Since(_reportedAt, now));
    }

    /// <summary>
    /// Clears the debt and resets the speech clock.
    /// </summary>
    private void StartOver()
    {
        _speechSince = null;
        _owed = TimeSpan.Zero;
        _lastWordAt = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Counts runs of letters or digits.
    /// </summary>
    private static int CountWords(string text)
    {
        int words = 0;
        bool inWord = false;
        foreach (char character in text)
        {
            bool letters = char.IsLetterOrDigit(character);
            // Counts entries into a run, so "don't stop" counts as three words.
            words += letters && !inWord ? 1 : 0;
            inWord = letters;
        }

        return words;
    }

    /// <summary>
    /// Time passed since <paramref name="at"/>, or null if it never happened.
    /// </summary>
    private static TimeSpan? Since(DateTimeOffset at, DateTimeOffset now)
        => at == DateTimeOffset.MinValue ? null : now - at;
    #endregion

    #region Nested Types
    /// <summary>
    /// Reasons a stall report is held back.
    /// </summary>
    [Flags]
    public enum Blockers
    {
        None = 0,
        NoSpeech = 0b0001,
        TooLittleSpeech = 0b0010,
        TranslatedRecently = 0b0100,
        NoInputTranscript = 0b1000,
        ReportedRecently = 0b10000,
    }

    /// <summary>
    /// A reported stall: how long speech ran, how long the output was quiet,
    /// and whether input transcripts were still arriving.
    /// </summary>
    public readonly record struct Stall(TimeSpan Talking, TimeSpan Quiet, bool Transcribing);

    /// <summary>
    /// Blockers signifies any reasons a report shouldn't be done, and the
    /// times signify how long ago output and the last report happened.
    /// </summary>
    public readonly record struct Status(
        Blockers Blockers,
        TimeSpan Talking,
        TimeSpan? SinceTranslated,
        TimeSpan? SinceReport);
    #endregion
}
#endregion
