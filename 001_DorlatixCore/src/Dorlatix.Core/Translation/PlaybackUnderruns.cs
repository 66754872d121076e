namespace Dorlatix.Core.Translation;

/// <summary>
/// Counts playback underruns: a translated phrase that had begun to play and then found the jitter
/// buffer dry. The wait for a phrase's first frames, and the quiet between phrases, are none. A
/// dry spell counts once, and the next counts only after <c>rearmFrames</c> have played since.
/// <see cref="Rendered"/> and <see cref="Pause"/> run on the render thread; the rest on the thread
/// translated audio arrives on.
/// </summary>
internal sealed class PlaybackUnderruns(int rearmFrames)
{
    private long _count;
    private long _frames;
    private volatile bool _phrase;
    private int _generation;
    private int _seenGeneration;
    private bool _playing;
    private bool _dry;
    private long _sinceUnderrun = rearmFrames;

    public long Count => Interlocked.Read(in _count);

    /// <summary>Frames of silence played in place of translation during underruns.</summary>
    public long Frames => Interlocked.Read(in _frames);

    /// <summary>Translated speech is about to be queued.</summary>
    /// <param name="buffered">Frames already waiting: speech queued onto an empty buffer waits for its prefill again.</param>
    public void SpeechQueued(int buffered)
    {
        _phrase = true;
        if (buffered == 0)
        {
            Interlocked.Increment(ref _generation);
        }
    }

    /// <summary>The phrase ended; the buffer running dry from here on is expected.</summary>
    public void SilenceDropped()
    {
        _phrase = false;
        Interlocked.Increment(ref _generation);
    }

    /// <summary>Passthrough plays: nothing translated is owed.</summary>
    public void Pause()
    {
        _playing = false;
        _dry = false;
    }

    /// <summary>A render block was filled with <paramref name="played"/> translated frames of <paramref name="requested"/>.</summary>
    public void Rendered(int played, int requested)
    {
        var generation = Volatile.Read(in _generation);
        if (generation != _seenGeneration || !_phrase)
        {
            _seenGeneration = generation;
            _playing = false;
        }
        if (played > 0)
        {
            _playing = true;
            _sinceUnderrun += played;
        }
        if (!_playing || played >= requested)
        {
            _dry = false;
            return;
        }

        Interlocked.Add(ref _frames, requested - played);
        if (!_dry && _sinceUnderrun >= rearmFrames)
        {
            Interlocked.Increment(ref _count);
            _sinceUnderrun = 0;
        }
        _dry = true;
    }
}
