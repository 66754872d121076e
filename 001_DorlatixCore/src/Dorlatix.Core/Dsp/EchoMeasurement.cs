namespace Dorlatix.Core.Dsp;

/// <summary>
/// Levels are in dBFS. The two echo levels are powers above each run's floor and are null when a
/// run's playback is not clearly above it. RemovedDb is null whenever the plain run's echo is.
/// </summary>
public sealed record EchoComparison(
    EchoRunLevels Plain,
    EchoRunLevels Cancelled,
    double? PlainEchoDbfs,
    double? CancelledEchoDbfs,
    double? RemovedDb,
    bool IsLowerBound,
    bool PlainImplausible,
    bool Passed);

/// <summary>
/// Measures how much of the far end's own speech comes back to it: the far end plays speech shaped like
/// the reference while silence plays from here, so what comes back above the silence floor is that echo,
/// the number the whole echo path is judged by. The echo's level is its power above the silence floor,
/// which leaves the reduction as a lower bound when the cancelled level has nothing above its own noise.
/// </summary>
public static class EchoMeasurement
{
    public const double PassDb = 25;
    public const double PlausibleMarginDb = 10;
    public const double BuriedMarginDb = 1;
    /// <summary>
    /// Levels leaves out this much of the playback window's start.
    /// </summary>
    public static readonly TimeSpan AcousticSkip = TimeSpan.FromMilliseconds(500);

    /// <summary>The two alignments the measurement reads: the window that overlaps the playback, and the recording's floor.</summary>
    public static EchoRunLevels Levels(ReadOnlySpan<float> floor, ReadOnlySpan<float> playback, double sampleRate, TimeSpan clip)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        // At 48000 Hz the skip is 24000 samples, and a 3 s clip reads the next 2.5 s. Both are
        // clamped to the playback, so a short playback gives a shorter or empty slice instead of
        // throwing. An empty slice reads as SilenceDbfs.
        var skip = Math.Clamp((int)(AcousticSkip.TotalSeconds * sampleRate), 0, playback.Length);
        var length = Math.Clamp((int)((clip - AcousticSkip).TotalSeconds * sampleRate), 0, playback.Length - skip);
        return new EchoRunLevels(Pcm16.Dbfs(playback.Slice(skip, length)), Pcm16.Dbfs(floor));
    }

    /// <summary>
    /// What the cancellation did. <c>RemovedDb</c> is the plain echo's power above its silence floor less the
    /// cancelled one's: when the cancelled level has nothing above its own noise, the lower of its two levels
    /// stands in and the reduction is only a lower bound. <c>Passed</c> asks the reduction to reach
    /// <see cref="PassDb"/>. A plain echo less than <see cref="PlausibleMarginDb"/> above its floor is flagged
    /// as implausible.
    /// </summary>
    public static EchoComparison Compare(EchoRunLevels plain, EchoRunLevels cancelled)
    {
        var plainPower = AboveFloor(plain);
        var cancelledPower = AboveFloor(cancelled);
        // Worked example: plain at -30 over a -50 floor gives about -30.04. A cancelled run at
        // -60.5 over -61 is buried, so -61 stands in and the reduction is about 31 dB, reported as
        // a lower bound.
        double? removedDb = plainPower is { } power
            ? power - (cancelledPower ?? Math.Min(cancelled.PlaybackDbfs, cancelled.FloorDbfs))
            : null;
        // No lower bound is claimed when the plain echo itself is buried, since then nothing is
        // reported.
        return new(plain, cancelled, plainPower, cancelledPower, removedDb,
            IsLowerBound: cancelledPower is null && removedDb is not null,
            PlainImplausible: plain.PlaybackDbfs - plain.FloorDbfs < PlausibleMarginDb,
            Passed: removedDb is >= PassDb);
    }

    /// <summary>The level more than what a silent floor alone carries, in decibels; null when the playback is not clearly above the floor.</summary>
    private static double? AboveFloor(EchoRunLevels levels) =>
        levels.PlaybackDbfs - levels.FloorDbfs < BuriedMarginDb
            ? null
            : 10 * Math.Log10(Math.Pow(10, levels.PlaybackDbfs / 10)
                - Math.Pow(10, levels.FloorDbfs / 10));

    /// <summary>The level of each whole second of a run.</summary>
    public static double[] SecondLevels(ReadOnlySpan<float> samples, double sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        // Truncated to whole samples per second. A trailing partial second is left out, and a run
        // shorter than one second gives an empty array.
        var frame = (int)sampleRate;
        var levels = new double[samples.Length / frame];
        for (var i = 0; i < levels.Length; i++)
            levels[i] = Pcm16.Dbfs(samples.Slice(i * frame, frame));
        return levels;
    }

    /// <summary>Band limited noise shaped like speech: arbitrary far end audio for the tests to be taken with.</summary>
    public static float[] SpeechBandNoise(double sampleRate, TimeSpan duration, int seed = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        // A negative duration gives an empty array.
        var samples = new float[Math.Max(0, (int)(duration.TotalSeconds * sampleRate))];
        var random = new Random(seed);
        // The two filters together pass roughly 300 to 3400 Hz.
        var highPass = Biquad.HighPass(300, sampleRate);
        var lowPass = Biquad.LowPass(3400, sampleRate);
        for (var i = 0; i < samples.Length; i++)
        {
            var noise = random.NextDouble() * 2 - 1;
            // A 4 Hz envelope swinging between 0.1 and 1.0.
            var syllable = 0.55 + 0.45 * Math.Sin(2 * Math.PI * 4 * i / sampleRate);
            samples[i] = (float)(lowPass.Process(highPass.Process(noise)) * syllable);
        }
        var level = Pcm16.Rms(samples);
        // Scales the RMS to 0.1, which is -20 dBFS. All-zero output is left as it is, avoiding a
        // division by zero.
        if (level > 0)
        {
            var gain = 0.1f / level;
            for (var i = 0; i < samples.Length; i++) samples[i] *= gain;
        }
        return samples;
    }

    /// <summary>
    /// Each instance keeps its own sample history, so one filter must not be shared between
    /// streams.
    /// </summary>
    private sealed class Biquad(double b0, double b1, double b2, double a1, double a2)
    {
        private double _x1, _x2, _y1, _y2;

        public static Biquad HighPass(double frequency, double sampleRate)
        {
            var (cosine, alpha) = Coefficients(frequency, sampleRate);
            // Every coefficient is divided by 1 + alpha so the leading denominator term is 1,
            // which Process assumes.
            var denominator = 1 + alpha;
            return new((1 + cosine) / 2 / denominator, -(1 + cosine) / denominator, (1 + cosine) / 2 / denominator,
                -2 * cosine / denominator, (1 - alpha) / denominator);
        }

        public static Biquad LowPass(double frequency, double sampleRate)
        {
            var (cosine, alpha) = Coefficients(frequency, sampleRate);
            var denominator = 1 + alpha;
            return new((1 - cosine) / 2 / denominator, (1 - cosine) / denominator, (1 - cosine) / 2 / denominator,
                -2 * cosine / denominator, (1 - alpha) / denominator);
        }

        public double Process(double x)
        {
            var y = b0 * x + b1 * _x1 + b2 * _x2 - a1 * _y1 - a2 * _y2;
            _x2 = _x1; _x1 = x;
            _y2 = _y1; _y1 = y;
            return y;
        }

        private static (double Cosine, double Alpha) Coefficients(double frequency, double sampleRate)
        {
            // The frequency is capped at 0.45 of the sample rate so it stays under Nyquist. At
            // 6000 Hz the 3400 Hz low pass becomes 2700 Hz.
            var w0 = 2 * Math.PI * Math.Min(frequency, sampleRate * 0.45) / sampleRate;
            // A Q of about 0.707 gives the flat Butterworth passband.
            return (Math.Cos(w0), Math.Sin(w0) / (2 * Math.Sqrt(0.5)));
        }
    }
}
