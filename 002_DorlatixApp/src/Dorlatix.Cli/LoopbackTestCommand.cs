using System.Diagnostics;
using Dorlatix.Core;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;

namespace Dorlatix.Cli;

/// <summary>
/// A smoke test for a virtual cable: render a known tone onto the chosen device, capture it from the cable's
/// recording end, and measure what comes back.
/// </summary>
internal static class LoopbackTestCommand
{
    /// <summary>The tone's frequency, in hertz.</summary>
    public const double Frequency = 1000;

    /// <summary>
    /// The amplitude of the rendered tone.
    /// </summary>
    public const float Amplitude = 0.5f;

    /// <summary>The minimum acceptable signal-to-noise ratio, in dB.</summary>
    public const double MinimumSnrDb = 20;

    /// <summary>The largest acceptable error, in dB, between the level sent and the level read back.</summary>
    public const double LevelToleranceDb = 3;

    /// <summary>The level the tone is sent at, in dBFS.</summary>
    public static double SentLevelDbfs => 20 * Math.Log10(Amplitude / Math.Sqrt(2));

    /// <summary>
    /// The level, about -26 dBFS, that counts as the tone having begun arriving.
    /// </summary>
    internal const float OnsetThreshold = 0.05f;

    /// <summary>
    /// How long the capture loop spins up and drains old audio before the tone is rendered.
    /// </summary>
    private static readonly TimeSpan CaptureSettle = TimeSpan.FromMilliseconds(300);

    /// <summary>How long to keep the stream open past the tone, so its tail lands before <c>Stop</c>.</summary>
    private static readonly TimeSpan Tail = TimeSpan.FromMilliseconds(500);

    /// <summary>How long past the measured onset <see cref="ToneRegion"/> discards before the measurement window.</summary>
    private static readonly TimeSpan SkipAfterOnset = TimeSpan.FromMilliseconds(250);

    /// <summary>Renders the tone out of <paramref name="options"/>' device and prints what it measures.</summary>
    public static async Task<int> RunAsync(DeviceTestOptions options, TextWriter output, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(output);
        Log.Verbose = options.Verbose;

        var speaker = AudioDevices.Find(options.Device, AudioDeviceKind.Playback);
        AudioDevice cable;
        try
        {
            cable = CablePair.FindRecordingEnd(speaker, AudioDevices.List(AudioDeviceKind.Recording));
        }
        catch (ArgumentException error)
        {
            throw new UsageException(error.Message);
        }
        using var capture = new WasapiCaptureEndpoint(cable);
        using var render = new WasapiRenderEndpoint(speaker);

        var sampleRate = capture.SampleRate;
        // Holds the whole test plus 5 s of headroom for settling, tail and latency. For example,
        // 48000 Hz × (5 s + 5 s) gives 480000 samples.
        var ring = new FloatRingBuffer((int)(sampleRate * (options.Seconds + 5)));
        var probe = new OnsetProbe(sampleRate);
        Exception? failure = null;
        // These run on the stream threads, and the last error reported wins. It is read only after
        // both streams are stopped.
        capture.Stopped += (_, e) => failure = e.Error;
        render.Stopped += (_, e) => failure = e.Error;
        capture.FramesAvailable = frames =>
        {
            ring.Write(frames);
            probe.Inspect(frames);
        };
        // The renderer uses the render end's own rate, so the tone stays at 1000 Hz even when the
        // two ends run at different rates.
        render.Render = ToneRenderer(render.SampleRate, probe);

        // Capture first, so the stream is already primed when the tone starts.
        capture.Start();
        await Task.Delay(CaptureSettle, cancellationToken).ConfigureAwait(false);
        // Drops whatever was captured while settling. The probe needs no reset because it ignores
        // frames until the first render callback.
        ring.Clear();

        render.Start();
        // The tail lets the last rendered samples, delayed by the cable's latency, reach the
        // capture side.
        await Task.Delay(TimeSpan.FromSeconds(options.Seconds) + Tail, cancellationToken).ConfigureAwait(false);
        // Render stops before capture so capture still collects that tail.
        render.Stop();
        capture.Stop();

        var samples = ring.Drain(int.MaxValue);

        output.WriteLine(
            $"render  {render.Name}: {render.Format}, {LatencyText(render.LowLatencyActive, render.LatencyMilliseconds, render.LowLatencyUnavailableReason)}");
        output.WriteLine(
            $"capture {capture.Name}: {capture.Format}, {LatencyText(capture.LowLatencyActive, capture.LatencyMilliseconds, capture.LowLatencyUnavailableReason)}");
        if (render.Format.SampleRate != capture.Format.SampleRate)
        {
            output.WriteLine($"note: the cable's ends run at different rates ({render.Format.SampleRate} vs {capture.Format.SampleRate} Hz); Hi-Fi Cable needs both ends at the same rate");
        }
        // A stopped stream fails the run before anything is measured, whatever the tone looks
        // like.
        if (failure is not null)
        {
            output.WriteLine($"FAIL: a stream stopped: {failure.Message}");
            return 1;
        }

        return Report(samples, sampleRate, options.Seconds, probe.LatencyMilliseconds, output);
    }

    /// <summary>Grades the captured samples and prints the comparison; <c>0</c> on a pass.</summary>
    internal static int Report(float[] samples, double sampleRate, double seconds, double? latencyMs, TextWriter output)
    {
        (var onset, var from, var count) = ToneRegion(samples, sampleRate, seconds);
        var measurement = ToneDetector.Measure(samples.AsSpan(from, count), Frequency, sampleRate);
        // The tone is 0.5 peak, which is 0.354 RMS, or about -9.0 dBFS. A pass needs a received
        // level between about -12.0 and -6.0 dBFS.
        var levelOk = Math.Abs(measurement.LevelDbfs - SentLevelDbfs) <= LevelToleranceDb;
        var snrOk = measurement.SnrDb > MinimumSnrDb;

        output.WriteLine(FormattableString.Invariant(
            $"sent {Frequency:F0} Hz at {SentLevelDbfs:F1} dBFS; received {measurement.LevelDbfs:F1} dBFS ") + FormattableString.Invariant(
            $"({Math.Round(measurement.LevelDbfs - SentLevelDbfs, 1):+0.0;-0.0;0.0} dB), SNR {measurement.SnrDb:F1} dB over {count / sampleRate:F2} s"));
        output.WriteLine($"round-trip latency: {(latencyMs is { } ms
            ? FormattableString.Invariant($"{ms:F0} ms (first captured sample above {20 * Math.Log10(OnsetThreshold):F0} dBFS after the first rendered one)")
            : "n/a (the tone never crossed the onset threshold)")}");

        // With no onset the region falls back to the start of the capture, so a plausible level
        // alone cannot pass.
        if (levelOk && snrOk && onset >= 0)
        {
            output.WriteLine("PASS: the tone came back through the cable");
            return 0;
        }
        output.WriteLine(
            FormattableString.Invariant($"FAIL: expected SNR > {MinimumSnrDb:F0} dB and a level within ±{LevelToleranceDb:F0} dB of what was sent;") +
            " check the cable's volume is 100% and not muted in Sound settings");
        return 1;
    }

    /// <summary>
    /// The region to measure: from <see cref="SkipAfterOnset"/> past where the tone began arriving, for
    /// <paramref name="seconds"/>, or from the start when nothing crossed the threshold at all.
    /// </summary>
    internal static (int Onset, int From, int Count) ToneRegion(float[] samples, double sampleRate, double seconds)
    {
        var onset = ToneDetector.FirstAbove(samples, OnsetThreshold);
        // At 48000 Hz the skip is 12000 samples, so an onset at 5000 gives a start of 17000.
        // Clamping to the length keeps the span valid.
        var from = onset < 0 ? 0 : Math.Min(samples.Length, onset + (int)(SkipAfterOnset.TotalSeconds * sampleRate));
        // Count is shortened when capture ended early, and is 0 when the start reaches the end.
        return (onset, from, Math.Min(samples.Length - from, (int)(seconds * sampleRate)));
    }

    private static string LatencyText(bool lowLatency, int milliseconds, string? reason)
        => lowLatency
            ? $"LowLatencyActive=True ({milliseconds} ms period)"
            : $"LowLatencyActive=False ({milliseconds} ms buffer; {reason})";

    /// <summary>A phase-continuous sine at <see cref="Amplitude"/>, marking the render side's start on the onset probe.</summary>
    internal static AudioRenderCallback ToneRenderer(double sampleRate, OnsetProbe probe)
    {
        // The per-sample phase step: at 48000 Hz this is 2π·1000/48000 ≈ 0.131 rad.
        var step = 2 * Math.PI * Frequency / sampleRate;
        var phase = 0.0;
        return buffer =>
        {
            // The timestamp is taken on every callback, but only the first one is kept.
            probe.MarkRendered();
            for (var i = 0; i < buffer.Length; i++)
            {
                buffer[i] = Amplitude * (float)Math.Sin(phase);
                phase += step;
                // Wrapping keeps the phase small so Sin stays precise over long runs. Because the
                // phase lives in the closure, it stays continuous across buffers.
                if (phase > 2 * Math.PI)
                {
                    phase -= 2 * Math.PI;
                }
            }
        };
    }

    /// <summary>
    /// Records when the render side started the tone and when the capture side first saw it above
    /// <see cref="OnsetThreshold"/>, to estimate the round-trip latency.
    /// </summary>
    /// <remarks>
    /// Both timestamps come off the same <c>Stopwatch</c> frequency (<c>Stopwatch.GetTimestamp</c>), so the delta
    /// is directly comparable.
    /// </remarks>
    internal sealed class OnsetProbe(double captureRate)
    {
        private long _renderedAt;
        private long _arrivedAt;

        /// <summary>
        /// The elapsed milliseconds between the render callback's first invocation and the capture side's first
        /// above-threshold sample, or <c>null</c> when either side never fired (no onset). The estimate is clamped
        /// to non-negative.
        /// </summary>
        public double? LatencyMilliseconds
        {
            get
            {
                var rendered = Interlocked.Read(ref _renderedAt);
                var arrived = Interlocked.Read(ref _arrivedAt);
                // Zero means "not yet". Both fields are set only through the stopwatch timestamp.
                return rendered == 0 || arrived == 0
                    ? null
                    : Math.Max(0, (arrived - rendered) * 1_000.0 / Stopwatch.Frequency);
            }
        }

        /// <summary>Called from the render callback; only the first call is recorded.</summary>
        public void MarkRendered() => Interlocked.CompareExchange(ref _renderedAt, Stopwatch.GetTimestamp(), 0);

        /// <summary>Called from the capture callback for every buffer; cheap after the first above-threshold frame.</summary>
        public void Inspect(ReadOnlySpan<float> frames)
        {
            // Frames captured before the first render are ignored, so earlier noise above the
            // threshold cannot count as the onset.
            if (Interlocked.Read(ref _renderedAt) == 0 || Interlocked.Read(ref _arrivedAt) != 0)
            {
                return;
            }
            var onset = ToneDetector.FirstAbove(frames, OnsetThreshold);
            if (onset < 0)
            {
                return;
            }
            // The buffer's end is taken as now; the onset sample is that many frames older.
            var sampleAge = (long)((frames.Length - onset) / captureRate * Stopwatch.Frequency);
            Interlocked.Exchange(ref _arrivedAt, Stopwatch.GetTimestamp() - sampleAge);
        }
    }
}
