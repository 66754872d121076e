namespace Dorlatix.Core.Dsp;

/// <summary>One tone: how loud it came through and how clean that is.</summary>
public readonly record struct ToneMeasurement(double LevelDbfs, double SnrDb);

/// <summary>
/// Measures a single tone with the Goertzel algorithm. The energy not explained by the tone is taken
/// as noise. Phase-independent, so it needs no alignment between the generated signal and whatever was
/// recorded of it.
/// </summary>
public static class ToneDetector
{
    /// <summary>Power below which a tone counts as absent.</summary>
    private const double Floor = 1e-12;

    /// <summary>Level and SNR of the tone at <paramref name="frequency"/> in the samples.</summary>
    public static ToneMeasurement Measure(ReadOnlySpan<float> samples, double frequency, double sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frequency);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        if (samples.IsEmpty)
        {
            return new ToneMeasurement(Pcm16.SilenceDbfs, 0);
        }

        double coefficient = 2 * Math.Cos(2 * Math.PI * frequency / sampleRate);
        double q1 = 0, q2 = 0;
        double sumSquares = 0;
        foreach (float raw in samples)
        {
            double sample = raw;
            double q0 = sample + (coefficient * q1) - q2;
            q2 = q1;
            q1 = q0;
            sumSquares += sample * sample;
        }

        int n = samples.Length;
        // Clamp at zero: rounding can make the identity dip a hair negative.
        double squaredMagnitude = Math.Max((q1 * q1) + (q2 * q2) - (coefficient * q1 * q2), 0);
        double amplitude = 2 * Math.Sqrt(squaredMagnitude) / n;
        double power = (amplitude * amplitude) / 2;
        // This buffer's mean square, which includes the tone, so the residual can only be smaller.
        double total = Math.Max((sumSquares / n) - power, 0);
        // The tone's power (amplitude squared over two), in dB.
        double level = power > Floor ? 10 * Math.Log10(power) : Pcm16.SilenceDbfs;
        double snr = power > Floor ? 10 * Math.Log10(power / Math.Max(total, Floor)) : 0;
        return new ToneMeasurement(level, snr);
    }

    /// <summary>
    /// The index of the first sample whose magnitude exceeds <paramref name="threshold"/>, or -1 if
    /// none does.
    /// </summary>
    public static int FirstAbove(ReadOnlySpan<float> samples, float threshold)
    {
        for (int i = 0; i < samples.Length; i++)
        {
            if (Math.Abs(samples[i]) > threshold)
            {
                return i;
            }
        }
        return -1;
    }

}
