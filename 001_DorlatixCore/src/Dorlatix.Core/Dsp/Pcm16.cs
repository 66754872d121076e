/*
 * Converts float samples to mono 16-bit little-endian PCM and back, and measures their RMS and
 * dBFS levels. Encode scales by 32767, while Decode divides by 32768, so a round trip is close but
 * not exact.
 */
using System.Buffers.Binary;

namespace Dorlatix.Core.Dsp;

/// <summary>Float samples to and from mono signed 16 bit little endian PCM.</summary>
public static class Pcm16
{
    /// <summary>What Dbfs reports for nothing at all, which no measured level drops under.</summary>
    public const float SilenceDbfs = -120;

    public static byte[] Encode(ReadOnlySpan<float> samples)
    {
        var data = new byte[samples.Length * 2];
        Encode(samples, data);
        return data;
    }

    public static int Encode(ReadOnlySpan<float> samples, Span<byte> destination)
    {
        var length = samples.Length * 2;
        if (destination.Length < length)
            throw new ArgumentException("Destination is too small.", nameof(destination));
        for (var index = 0; index < samples.Length; index++)
        {
            // Clamping first keeps out-of-range floats from wrapping: 1.5 encodes as 32767, and
            // 0.5 gives 16383.5, which rounds away from zero to 16384.
            var value = (short)MathF.Round(Math.Clamp(samples[index], -1f, 1f) * short.MaxValue, MidpointRounding.AwayFromZero);
            BinaryPrimitives.WriteInt16LittleEndian(destination.Slice(index * 2, 2), value);
        }
        return length;
    }

    public static float[] Decode(ReadOnlySpan<byte> data)
    {
        // An odd trailing byte is ignored.
        var samples = new float[data.Length / 2];
        Decode(data, samples);
        return samples;
    }

    public static int Decode(ReadOnlySpan<byte> data, Span<float> destination)
    {
        var count = data.Length / 2;
        if (destination.Length < count)
            throw new ArgumentException("Destination is too small.", nameof(destination));
        for (var index = 0; index < count; index++)
            destination[index] = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(index * 2, 2)) / 32768f;
        return count;
    }

    public static float Rms(ReadOnlySpan<float> samples)
    {
        // An empty span reports 0 rather than dividing by zero.
        if (samples.IsEmpty)
            return 0;
        float sum = 0;
        foreach (var sample in samples)
            sum += sample * sample;
        return MathF.Sqrt(sum / samples.Length);
    }

    /// <summary>The level in dB relative to full scale, floored rather than reported as negative infinity.</summary>
    public static float Dbfs(ReadOnlySpan<float> samples)
    {
        var level = Rms(samples);
        // A zero RMS, from silence or an empty span, reports SilenceDbfs instead of negative
        // infinity.
        return level > 0 ? 20 * MathF.Log10(level) : SilenceDbfs;
    }
}
