/*
 * Keeps the newest frames of a stream in a fixed array shared by a writer and a reader, with every
 * member taking the same lock. Write copies in at the write index and, when full, moves the read
 * index past the oldest frames. Read copies out from the read index and pads any shortfall with
 * silence. _count, not the index pair, tells full from empty, since both indexes are equal in
 * either state.
 */
namespace Dorlatix.Core.Dsp;

/// <summary>Thread safe float ring buffer, one for each direction of the audio path.</summary>
public sealed class FloatRingBuffer
{
    private readonly float[] _storage;
    private readonly int _capacity;
    private readonly Lock _lock = new();
    private int _readIndex;
    private int _writeIndex;
    private int _count;
    private long _dropped;

    public FloatRingBuffer(int capacity)
    {
        // A zero or negative capacity becomes 1, so the modulo steps never divide by zero.
        _capacity = Math.Max(capacity, 1);
        _storage = new float[_capacity];
    }

    public int Available { get { using var guard = _lock.EnterScope(); return _count; } }

    public long DroppedFrames { get { using var guard = _lock.EnterScope(); return _dropped; } }

    public void Write(ReadOnlySpan<float> source)
    {
        if (source.IsEmpty)
            return;
        using var guard = _lock.EnterScope();
        var length = source.Length;
        var skipped = 0;
        // A block longer than the ring keeps only its last _capacity samples.
        if (length > _capacity)
        {
            skipped = length - _capacity;
            length = _capacity;
        }
        // Capacity 4 holding 3, writing 3: overflow is 2, so the two oldest frames are discarded
        // and counted as dropped.
        var overflow = _count + length - _capacity;
        if (overflow > 0)
        {
            _readIndex = (_readIndex + overflow) % _capacity;
            _count -= overflow;
            _dropped += overflow;
        }
        var written = 0;
        while (written < length)
        {
            // A copy splits in two where it wraps past the end of the array.
            var chunk = Math.Min(length - written, _capacity - _writeIndex);
            source.Slice(skipped + written, chunk).CopyTo(_storage.AsSpan(_writeIndex, chunk));
            _writeIndex = (_writeIndex + chunk) % _capacity;
            written += chunk;
        }
        _count += length;
    }

    /// <summary>Fills destination from the oldest frames; missing frames come back as silence.</summary>
    public int Read(Span<float> destination)
    {
        if (destination.IsEmpty)
            return 0;
        int count;
        lock (_lock)
        {
            var requested = Math.Min(destination.Length, _count);
            var read = 0;
            while (read < requested)
            {
                var chunk = Math.Min(requested - read, _capacity - _readIndex);
                _storage.AsSpan(_readIndex, chunk).CopyTo(destination.Slice(read, chunk));
                _readIndex = (_readIndex + chunk) % _capacity;
                read += chunk;
            }
            _count -= requested;
            count = requested;
        }
        // Clearing the tail means callers always get a full buffer, with the real frame count
        // returned.
        if (count < destination.Length)
            destination.Slice(count).Clear();
        return count;
    }

    public float[] Drain(int limit = int.MaxValue)
    {
        var count = Math.Min(Available, limit);
        if (count <= 0)
            return [];
        var data = new float[count];
        Read(data);
        return data;
    }

    public void Skip(int frames)
    {
        if (frames <= 0)
            return;
        using var guard = _lock.EnterScope();
        var skipped = Math.Min(frames, _count);
        _readIndex = (_readIndex + skipped) % _capacity;
        _count -= skipped;
        // Skipped frames count as dropped, like overflow.
        _dropped += skipped;
    }

    /// <summary>
    /// DroppedFrames is kept across Clear.
    /// </summary>
    public void Clear()
    {
        using var guard = _lock.EnterScope();
        _readIndex = 0;
        _writeIndex = 0;
        _count = 0;
    }
}
