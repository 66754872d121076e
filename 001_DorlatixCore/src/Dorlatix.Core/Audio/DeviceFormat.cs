using System.Buffers.Binary;
using NAudio.Wave;

namespace Dorlatix.Core.Audio;

/// <summary>
/// The interleaved layout a device stream runs in: 16-, 24- or 32-bit PCM or 32-bit float, any
/// channel count. Converts between it and the mono float frames the engine works in.
/// </summary>
public sealed class DeviceFormat
{
    private DeviceFormat(int sampleRate, int channels, int bitsPerSample, bool isFloat)
    {
        SampleRate = sampleRate;
        Channels = channels;
        BitsPerSample = bitsPerSample;
        IsFloat = isFloat;
    }

    public int SampleRate { get; }

    public int Channels { get; }

    public int BitsPerSample { get; }

    public bool IsFloat { get; }

    /// <summary>The bytes of one frame, every channel's sample.</summary>
    public int BlockAlign => Channels * BitsPerSample / 8;

    /// <summary>The layout of <paramref name="format"/>, plain or extensible.</summary>
    /// <exception cref="UnsupportedFormatException">Neither 16/24/32-bit PCM nor 32-bit float.</exception>
    public static DeviceFormat From(WaveFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);
        var encoding = format is WaveFormatExtensible extensible
            ? extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT ? WaveFormatEncoding.IeeeFloat
                : extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_PCM ? WaveFormatEncoding.Pcm
                : WaveFormatEncoding.Unknown
            : format.Encoding;
        return (encoding, format.BitsPerSample) switch
        {
            _ when format.Channels < 1 || format.SampleRate < 1 => throw new UnsupportedFormatException(format.ToString()),
            (WaveFormatEncoding.IeeeFloat, 32) => new DeviceFormat(format.SampleRate, format.Channels, 32, true),
            (WaveFormatEncoding.Pcm, 16 or 24 or 32) => new DeviceFormat(format.SampleRate, format.Channels, format.BitsPerSample, false),
            _ => throw new UnsupportedFormatException(format.ToString()),
        };
    }

    /// <summary>Averages the channels of each whole frame in <paramref name="source"/> into <paramref name="mono"/>.</summary>
    /// <returns>The frames written: as many as both spans hold.</returns>
    public int ToMono(ReadOnlySpan<byte> source, Span<float> mono)
    {
        var frames = Math.Min(source.Length / BlockAlign, mono.Length);
        var bytes = BitsPerSample / 8;
        for (var frame = 0; frame < frames; frame++)
        {
            var sum = 0f;
            for (var channel = 0; channel < Channels; channel++)
            {
                sum += Read(source.Slice(frame * BlockAlign + channel * bytes, bytes));
            }
            mono[frame] = sum / Channels;
        }
        return frames;
    }

    /// <summary>Writes each mono frame to every channel of <paramref name="destination"/>, which holds at least as many frames.</summary>
    public void FromMono(ReadOnlySpan<float> mono, Span<byte> destination)
    {
        var bytes = BitsPerSample / 8;
        for (var frame = 0; frame < mono.Length; frame++)
        {
            for (var channel = 0; channel < Channels; channel++)
            {
                Write(mono[frame], destination.Slice(frame * BlockAlign + channel * bytes, bytes));
            }
        }
    }

    public override string ToString() =>
        $"{SampleRate} Hz, {BitsPerSample}-bit {(IsFloat ? "float" : "PCM")}, {Channels} channel{(Channels == 1 ? "" : "s")}";

    private float Read(ReadOnlySpan<byte> sample) => (IsFloat, BitsPerSample) switch
    {
        (true, _) => BinaryPrimitives.ReadSingleLittleEndian(sample),
        (_, 16) => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768f,
        (_, 24) => ((sbyte)sample[2] << 16 | sample[1] << 8 | sample[0]) / 8388608f,
        _ => BinaryPrimitives.ReadInt32LittleEndian(sample) / 2147483648f,
    };

    private void Write(float value, Span<byte> sample)
    {
        if (IsFloat)
        {
            BinaryPrimitives.WriteSingleLittleEndian(sample, value);
            return;
        }

        var clamped = Math.Clamp(value, -1f, 1f);
        switch (BitsPerSample)
        {
            case 16:
                BinaryPrimitives.WriteInt16LittleEndian(sample, (short)Math.Round(clamped * short.MaxValue));
                break;
            case 24:
                var scaled = (int)Math.Round(clamped * 8388607);
                sample[0] = (byte)scaled;
                sample[1] = (byte)(scaled >> 8);
                sample[2] = (byte)(scaled >> 16);
                break;
            default:
                BinaryPrimitives.WriteInt32LittleEndian(sample, (int)Math.Round(clamped * (double)int.MaxValue));
                break;
        }
    }
}
