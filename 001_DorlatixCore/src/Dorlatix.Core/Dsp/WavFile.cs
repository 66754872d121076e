using System.Buffers.Binary;

namespace Dorlatix.Core.Dsp;

/// <summary>Reads and writes mono float WAV files.</summary>
public static class WavFile
{
    /// <summary>Size of the header this writer emits; the PCM data always starts here.</summary>
    public const int HeaderSize = 44;

    /// <summary>
    /// How much of a file <see cref="ReadInfo"/> keeps from the front. Except after a misplaced
    /// <c>LIST</c>, the header is a few hundred bytes, so this is a generous reach.
    /// </summary>
    private const int HeaderProbeBytes = 65536;

    public static WavAudio Read(string path) => Parse(File.ReadAllBytes(path));

    public static WavAudio Parse(ReadOnlySpan<byte> data)
    {
        var layout = Walk(data, data.Length);

        // Accepted inputs: integer PCM at 16, 24 or 32 bits, or 32-bit float; anything else
        // throws.
        bool integer = layout.FormatTag == 1 && layout.BitsPerSample is 16 or 24 or 32;
        if (!integer && (layout.FormatTag != 3 || layout.BitsPerSample != 32))
        {
            throw WavFormatException.Unsupported(
                $"format tag {layout.FormatTag}, {layout.BitsPerSample} bits");
        }
        int bits = layout.BitsPerSample;
        int tag = layout.FormatTag;

        int channels = layout.Channels;
        var body = data.Slice((int)layout.DataStart, (int)layout.DataLength);
        int bytesPerSample = bits / 8;
        // Integer division drops a trailing partial frame.
        int frames = body.Length / (bytesPerSample * channels);

        var samples = new float[frames];
        // Channels are averaged into mono: a stereo frame of 0.5 and -0.5 becomes 0.
        float gain = 1f / channels;

        for (int f = 0; f < frames; f++)
        {
            float sum = 0f;
            for (int ch = 0; ch < channels; ch++)
            {
                var value = body.Slice((f * channels + ch) * bytesPerSample, bytesPerSample);
                // The 24-bit path sign-extends through the sbyte top byte; each integer width is
                // divided by its full scale, so the minimum maps to exactly -1.
                sum += tag == 1
                    ? bits switch
                    {
                        16 => BinaryPrimitives.ReadInt16LittleEndian(value) / 32768f,
                        24 => ((sbyte)value[2] << 16 | value[1] << 8 | value[0]) / 8388608f,
                        _ => BinaryPrimitives.ReadInt32LittleEndian(value) / 2147483648f,
                    }
                    : BinaryPrimitives.ReadSingleLittleEndian(value);
            }
            samples[f] = sum * gain;
        }

        return new WavAudio(samples, layout.SampleRate);
    }

    /// <summary>
    /// Reads only the header, not the (possibly gigabytes of) recording. <c>null</c> when the
    /// file cannot be opened or does not look like a usable WAV.
    /// </summary>
    public static WavInfo? ReadInfo(string path)
    {
        byte[] head;
        long length;
        try
        {
            // Sharing ReadWrite and Delete lets the header be read while a recording is still
            // writing the file.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            length = stream.Length;
            head = new byte[(int)Math.Min(length, HeaderProbeBytes)];
            stream.ReadExactly(head);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file that shrinks before ReadExactly finishes throws EndOfStreamException, an
            // IOException, and also yields null.
            return null;
        }
        return ParseInfo(head, length);
    }

    /// <param name="fileSize">
    /// The real length on disk, which only matters while a recording is in progress: the header
    /// still claims the length of a take that is not over, and that figure must not be believed.
    /// </param>
    internal static WavInfo? ParseInfo(ReadOnlySpan<byte> head, long fileSize)
    {
        Layout layout;
        try
        {
            layout = Walk(head, fileSize);
        }
        catch (WavFormatException)
        {
            return null;
        }

        int frameBytes = layout.Channels * layout.BitsPerSample / 8;
        // Zero bits or channels give a zero frame size; null is returned instead of dividing by
        // it. No format check is made here, unlike Parse.
        if (frameBytes <= 0) return null;

        // 64-bit division first: a large file is exactly the case that would overflow 32-bit
        // byte arithmetic.
        int frames = (int)(layout.DataLength / frameBytes);
        return new WavInfo(layout.SampleRate, layout.Channels, layout.BitsPerSample, frames);
    }

    /// <summary>
    /// Writes 16-bit mono PCM.
    /// </summary>
    public static void WritePcm16(ReadOnlySpan<float> samples, double sampleRate, string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        var file = new byte[HeaderSize + samples.Length * 2];
        // One second of 48000 Hz mono is 96000 data bytes; a fractional rate is truncated to int.
        WriteHeader(file, channels: 1, (int)sampleRate, samples.Length * 2);
        Pcm16.Encode(samples, file.AsSpan(HeaderSize));

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        stream.Write(file);
    }

    /// <summary>
    /// Writes the canonical 44-byte RIFF header over a 16-bit PCM body already written at
    /// <see cref="HeaderSize"/>. Kept separate from <see cref="WritePcm16"/> because a live
    /// recording has no up-front sample count: the header can only be known once it stops, so
    /// the sizes are patched into the finished file.
    /// </summary>
    public static void WriteHeader(Span<byte> destination, int channels, int sampleRate, int dataBytes)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(destination.Length, HeaderSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegative(dataBytes);

        // Block align assumes 16-bit samples, since this header always declares 16 bits.
        int blockAlign = channels * 2;

        "RIFF"u8.CopyTo(destination);
        // The RIFF size is the file length minus its first 8 bytes: 36 header bytes after it plus
        // the data.
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], (uint)(36 + dataBytes));
        "WAVE"u8.CopyTo(destination[8..]);
        "fmt "u8.CopyTo(destination[12..]);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[16..], 16);        // PCM fmt length
        BinaryPrimitives.WriteUInt16LittleEndian(destination[20..], 1);         // format tag: PCM
        BinaryPrimitives.WriteUInt16LittleEndian(destination[22..], (ushort)channels);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[24..], (uint)sampleRate);
        // Byte rate is rate times block align: 48000 Hz stereo gives 48000 * 4 = 192000, computed
        // in long before the cast.
        BinaryPrimitives.WriteUInt32LittleEndian(destination[28..], (uint)((long)sampleRate * blockAlign));
        BinaryPrimitives.WriteUInt16LittleEndian(destination[32..], (ushort)blockAlign); // block align
        BinaryPrimitives.WriteUInt16LittleEndian(destination[34..], 16);        // bits per sample
        "data"u8.CopyTo(destination[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[40..], (uint)dataBytes);
    }

    /// <summary>Where the PCM lives and how to read it, from whatever chunks this particular writer chose.</summary>
    private static Layout Walk(ReadOnlySpan<byte> head, long fileSize)
    {
        if (head.Length < 12 || !head[..4].SequenceEqual("RIFF"u8) || !head[8..12].SequenceEqual("WAVE"u8))
        {
            throw WavFormatException.NotRiff();
        }

        int formatTag = 0, channels = 0, bits = 0;
        long sampleRate = 0;
        long dataStart = -1, dataLength = 0;
        bool sawFmt = false;

        long offset = 12;
        // The walk stops once fmt and data are both found, so trailing chunks are never read and
        // the data body need not lie inside head.
        while (offset + 8 <= head.Length && (!sawFmt || dataStart < 0))
        {
            var tag = head.Slice((int)offset, 4);
            long size = ReadUInt32(head, (int)offset + 4);
            long body = offset + 8;
            // What can actually be in front of us. A size of zero is ours, and means the rest of
            // the file: a recording that is still growing, or one cut off by a power loss.
            long remaining = Math.Max(fileSize - body, 0L);
            // The size is clamped to the bytes that exist, so a header that overstates a take
            // never reaches past the end.
            long claimed = Math.Min(size, remaining);

            if (tag.SequenceEqual("fmt "u8))
            {
                if (claimed < 16 || body + 16 > head.Length)
                {
                    throw WavFormatException.Unsupported($"truncated fmt chunk");
                }
                var fmt = head[(int)body..];
                formatTag = ReadUInt16(fmt, 0);
                channels = ReadUInt16(fmt, 2);
                sampleRate = ReadUInt32(fmt, 4);
                bits = ReadUInt16(fmt, 14);

                // WAVE_FORMAT_EXTENSIBLE carries the real format in the sub-format GUID.
                if (formatTag == 0xFFFE && claimed >= 26)
                {
                    // For WAVE_FORMAT_EXTENSIBLE the first two bytes of the sub-format GUID hold
                    // the plain tag, 1 or 3, which the callers then test.
                    formatTag = ReadUInt16(fmt, 24);
                }
                sawFmt = true;
            }
            else if (tag.SequenceEqual("data"u8))
            {
                dataStart = body;
                dataLength = size == 0 ? remaining : claimed;
            }

            // Chunks are padded to even length: a LIST of size 27 at body 100 puts the next chunk
            // at 128.
            offset = body + claimed + (claimed & 1);
        }

        if (!sawFmt)
        {
            throw WavFormatException.MissingChunk("fmt");
        }
        if (dataStart < 0)
        {
            throw WavFormatException.MissingChunk("data");
        }
        // The rate is read as a uint, so anything above int.MaxValue is rejected before the cast
        // in the Layout.
        if (channels <= 0 || sampleRate <= 0 || sampleRate > int.MaxValue)
        {
            throw WavFormatException.Unsupported($"channels={channels} rate={sampleRate}");
        }

        return new Layout(formatTag, channels, (int)sampleRate, bits, dataStart, dataLength);
    }

    /// <summary>
    /// Out-of-range reads yield zero instead of throwing; zero bits or channels are then rejected
    /// further on.
    /// </summary>
    private static ushort ReadUInt16(ReadOnlySpan<byte> data, int offset) =>
        offset < 0 || offset + 2 > data.Length ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);

    private static uint ReadUInt32(ReadOnlySpan<byte> data, int offset) =>
        offset < 0 || offset + 4 > data.Length ? 0u : BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);

    /// <summary>
    /// Offsets and lengths are long so files past 2 GiB can still be described.
    /// </summary>
    private readonly record struct Layout(
        int FormatTag,
        int Channels,
        int SampleRate,
        int BitsPerSample,
        long DataStart,
        long DataLength);
}
