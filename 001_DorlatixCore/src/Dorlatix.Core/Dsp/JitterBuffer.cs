namespace Dorlatix.Core.Dsp;

/// <summary>
/// The whole playback policy: it prefills before starting, drops the lag backlog from speeding up, and
/// holds silence when the ring runs dry so an underrun is never a hole to glitch across. A dry inside a
/// phrase may resume at once when the ring refills soon enough, while a dry at the end of a phrase waits
/// for the hold again. The phrase boundary is read with the dry: a dry is inside a phrase when no phrase
/// end was marked since the last write.
/// </summary>
public sealed class JitterBuffer
{
    private const int NoPhrase = -1;

    private readonly FloatRingBuffer _ring;
    private readonly int _prefill;
    private readonly int _maxDepth;
    private readonly int _hold;
    private readonly int _resumeWithin;
    private bool _started;
    private int _held;
    private bool _ranDry;
    private int _dryFrames;
    private int _dryPhrase;
    private int _phrase;
    /// <summary>
    /// Volatile because writers may run on another thread than Read. NoPhrase never matches a
    /// phrase count, so a dry after Clear cannot resume.
    /// </summary>
    private volatile int _writtenPhrase = NoPhrase;

    public JitterBuffer(int capacity, int prefill, int maxDepth, int hold = 0, int resumeWithin = 0)
    {
        _ring = new(capacity);
        _prefill = Math.Max(prefill, 0);
        // Kept above prefill, so trimming the backlog to prefill always drops at least one frame.
        _maxDepth = Math.Max(maxDepth, _prefill + 1);
        _hold = Math.Max(hold, 0);
        _resumeWithin = Math.Max(resumeWithin, 0);
    }

    public int Available => _ring.Available;

    public long DroppedFrames => _ring.DroppedFrames;

    public void Write(ReadOnlySpan<float> samples)
    {
        // Read before the write, so the samples carry the phrase they belong to.
        _writtenPhrase = Volatile.Read(in _phrase);
        _ring.Write(samples);
    }

    /// <summary>Marks the end of the phrase being written, so a dry that follows it is a segment edge.</summary>
    public void EndPhrase() => Interlocked.Increment(ref _phrase);

    public void Clear()
    {
        _ring.Clear();
        _writtenPhrase = NoPhrase;
        _started = false;
        _held = 0;
        _ranDry = false;
    }

    public int Read(Span<float> destination)
    {
        var available = _ring.Available;
        if (!_started)
        {
            // Even with no prefill, an empty ring waits. Resetting the hold makes it count from
            // when the prefill is reached.
            if (available < _prefill || available == 0)
            {
                _held = 0;
                return Wait(destination);
            }
            // The hold is counted in output frames asked for while waiting.
            if (_held < _hold && !Resuming())
            {
                _held += destination.Length;
                return Wait(destination);
            }
            _started = true;
            _held = 0;
            _ranDry = false;
        }
        if (available > _maxDepth)
            _ring.Skip(available - _prefill);
        var count = _ring.Read(destination);
        // A short read has already been silenced by the ring. Playback stops, and the dry is
        // inside a phrase only if no phrase end came since the last write.
        if (count < destination.Length)
        {
            _started = false;
            _dryPhrase = Volatile.Read(in _phrase);
            _ranDry = _writtenPhrase == _dryPhrase;
            _dryFrames = destination.Length - count;
        }
        return count;
    }

    /// <summary>
    /// The refilled audio must belong to the phrase that ran dry; an EndPhrase before the next
    /// write rules resuming out.
    /// </summary>
    private bool Resuming() => _ranDry && _dryFrames <= _resumeWithin && _writtenPhrase == _dryPhrase;

    /// <summary>
    /// Reports silence while waiting; a dry that ran on past the grace period was the end of the phrase,
    /// not a gap.
    /// </summary>
    private int Wait(Span<float> destination)
    {
        // Once past the grace period the count stops growing but stays beyond it, so resuming
        // stays off until the next dry.
        if (_ranDry && _dryFrames <= _resumeWithin)
            _dryFrames += destination.Length;
        destination.Clear();
        return 0;
    }
}
