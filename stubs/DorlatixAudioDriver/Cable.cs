// Stands in for one of the Dorlatix Audio driver's cables: a FIFO of mono frames with its counters.
using System.Buffers.Binary;

namespace Dorlatix.AudioDriver;

/// <summary>
/// One cable, a second deep. A reader is served silence until the cable holds its latency (50 ms),
/// then frames in order; running short counts an underrun and waits for the latency again. A write
/// that does not fit counts a skip; with nobody reading, writes are dropped, and what a reader
/// leaves behind is dropped when it goes.
/// </summary>
internal sealed class Cable(int sampleRate)
{
    public const int StatusSize = 32;
    private const int BytesPerFrame = sizeof(float);

    private readonly float[] _ring = new float[sampleRate];
    private readonly int _latency = sampleRate / 20;
    private int _start;
    private int _count;
    private ulong _written;
    private ulong _read;
    private uint _underruns;
    private uint _skips;
    private bool _primed;

    /// <summary>Streams running on the cable's endpoint.</summary>
    public int Streams { get; set; }

    public void Write(ReadOnlySpan<float> frames, bool read)
    {
        _written += (ulong)(frames.Length * BytesPerFrame);
        if (!read)
        {
            Clear();
            return;
        }
        var fit = Math.Min(frames.Length, _ring.Length - _count);
        if (fit < frames.Length)
        {
            _skips++;
        }
        for (var i = 0; i < fit; i++)
        {
            _ring[(_start + _count + i) % _ring.Length] = frames[i];
        }
        _count += fit;
    }

    public void Read(Span<float> frames)
    {
        frames.Clear();
        _primed |= _count >= _latency;
        if (!_primed)
        {
            return;
        }
        var take = Math.Min(frames.Length, _count);
        for (var i = 0; i < take; i++)
        {
            frames[i] = _ring[(_start + i) % _ring.Length];
        }
        _start = (_start + take) % _ring.Length;
        _count -= take;
        _read += (ulong)(take * BytesPerFrame);
        if (take < frames.Length)
        {
            _underruns++;
            _primed = false;
        }
    }

    /// <summary>Drops what the cable holds, as when its reader goes away.</summary>
    public void Clear()
    {
        _start = _count = 0;
        _primed = false;
    }

    /// <summary>The counters as the channel's status carries them.</summary>
    public void WriteStatus(Span<byte> into)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(into, _written);
        BinaryPrimitives.WriteUInt64LittleEndian(into[8..], _read);
        BinaryPrimitives.WriteUInt32LittleEndian(into[16..], _underruns);
        BinaryPrimitives.WriteUInt32LittleEndian(into[20..], _skips);
        BinaryPrimitives.WriteUInt32LittleEndian(into[24..], (uint)(_count * BytesPerFrame));
        BinaryPrimitives.WriteUInt32LittleEndian(into[28..], (uint)Streams);
    }
}
