/*
 * Runs a 1000 Hz tone through both virtual cables of the driver and checks what comes out the
 * other side. It opens the driver channel and finds the virtual devices, then builds two legs: the
 * microphone leg renders into the driver output endpoint and captures from the system recording
 * device, and the speaker leg renders into the system playback device and captures from the driver
 * input endpoint. All four endpoints start silent, the tone is switched on after a settle delay,
 * and driver status is read before and after the tone period. Each leg reports its own capture
 * checks, then the driver's underrun and skip counters are compared, and the method returns 0 only
 * if every check passed.
 */
using Dorlatix.Core;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;

namespace Dorlatix.Cli;

/// <summary>
/// Checks the installed Dorlatix Audio driver end to end: a 1000 Hz tone is rendered into each
/// virtual cable and captured from its other side, and the frequency and gap checks detect a
/// damaged stream.
/// </summary>
internal static class DriverTestCommand
{
    /// <summary>Accepted deviation of the detected frequency from the tone, in hertz.</summary>
    public const double FrequencyTolerance = 5.0;

    /// <summary>
    /// Converted to frames in Report: at a 48000 Hz capture rate, 1 ms is 48 frames of continuous
    /// low level.
    /// </summary>
    private static readonly TimeSpan MinimumGap = TimeSpan.FromMilliseconds(1);
    /// <summary>
    /// Time the streams run silent before the tone starts; captured frames are ignored until then,
    /// so start-up output never reaches the analysis.
    /// </summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Extra wait after the tone length so the last of the tone can reach the capture side before
    /// the streams stop.
    /// </summary>
    private static readonly TimeSpan Tail = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Returns 1 if the driver cannot be opened or any check fails, and 0 otherwise; cancellation
    /// ends one of the delays with an exception after the finally block has stopped the streams.
    /// </summary>
    public static async Task<int> RunAsync(
        DeviceTestOptions options,
        TextWriter output,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(output);
        Log.Verbose = options.Verbose;

        // Open has already written the reason when it returns null.
        using var channel = Open(output);
        if (channel is null)
            return 1;

        var systemCapture = AudioDevices.FindVirtual(AudioDevices.List(AudioDeviceKind.Recording), "Dorlatix Microphone");
        var systemRender = AudioDevices.FindVirtual(AudioDevices.List(AudioDeviceKind.Playback), "Dorlatix Speaker");
        output.WriteLine(FormattableString.Invariant($"Dorlatix Audio driver: installed (interface {channel.GetStatus().Version})"));

        using var driverOutput = new DorlatixDriverOutputEndpoint(channel);
        using var capture = new WasapiCaptureEndpoint(systemCapture);
        using var render = new WasapiRenderEndpoint(systemRender);
        using var driverInput = new DorlatixDriverInputEndpoint(channel);
        // Each leg analyses at the rate of its capture side: the system capture device for the
        // microphone cable, and the driver input endpoint for the speaker cable.
        var microphone = new Leg(
            $"Microphone cable: {driverOutput.Name} -> {capture.Name}", capture.SampleRate, options.Seconds);
        var speaker = new Leg(
            $"Speaker cable: {render.Name} -> {driverInput.Name}", driverInput.SampleRate, options.Seconds);
        microphone.Wire(driverOutput, capture);
        speaker.Wire(render, driverInput);

        driverOutput.Start();
        render.Start();
        capture.Start();
        driverInput.Start();

        DorlatixAudioStatus before;
        DorlatixAudioStatus after;
        try
        {
            await Task.Delay(Settle, cancellationToken).ConfigureAwait(false);
            microphone.StartTone();
            speaker.StartTone();
            // Taken after the tone starts, so the counter differences cover only the tone and the
            // tail.
            before = channel.GetStatus();
            await Task.Delay(TimeSpan.FromSeconds(options.Seconds) + Tail, cancellationToken)
                .ConfigureAwait(false);
            after = channel.GetStatus();
        }
        finally
        {
            // Runs even when a delay is cancelled, so no stream is left running.
            capture.Stop();
            driverInput.Stop();
            driverOutput.Stop();
            render.Stop();
        }

        // No short-circuit: both legs report fully whether or not the other failed.
        var healthy = microphone.Report(output) & speaker.Report(output);
        output.WriteLine("== driver counters over the test (Underruns and Skips must be 0)");
        // Both calls always run because &= does not short-circuit, so both cables print their
        // counters.
        healthy &= Counters("Microphone", before.Microphone, after.Microphone, output);
        healthy &= Counters("Speaker", before.Speaker, after.Speaker, output);
        output.WriteLine(healthy
            ? "PASS: both cables carried the tone through the driver"
            : "FAIL: see above");
        return healthy ? 0 : 1;
    }

    /// <summary>
    /// Returns null after a message when the driver is not installed or access is refused; any
    /// other exception propagates to the caller.
    /// </summary>
    private static DorlatixAudioDriverChannel? Open(TextWriter output)
    {
        try
        {
            return DorlatixAudioDriver.Open();
        }
        catch (Exception exception) when (DorlatixAudioDriver.IsNotInstalled(exception))
        {
            output.WriteLine("Dorlatix Audio driver: not installed");
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            output.WriteLine("Dorlatix Audio driver: in use by another program; close it and try again");
            return null;
        }
    }

    /// <summary>
    /// One direction of a cable: the tone is rendered into the source, the sink's frames go into a
    /// ring buffer, and the same probe is shared by the renderer and the capture callback to
    /// measure latency.
    /// </summary>
    private sealed class Leg
    {
        private readonly FloatRingBuffer _ring;
        private readonly LoopbackTestCommand.OnsetProbe _probe;
        private readonly string _title;
        private readonly double _captureRate;
        private readonly double _seconds;
        private Exception? _failure;
        /// <summary>
        /// Set by StartTone and read inside the render and capture callbacks; volatile makes the
        /// switch visible to those callbacks.
        /// </summary>
        private volatile bool _toneOn;

        public Leg(string title, double captureRate, double seconds)
        {
            _title = title;
            _captureRate = captureRate;
            _seconds = seconds;
            // Room for the test plus five seconds at the capture rate, for example 48000 × (10 +
            // 5) = 720000 samples for a 10 s test.
            _ring = new FloatRingBuffer((int)(captureRate * (seconds + 5)));
            _probe = new LoopbackTestCommand.OnsetProbe(captureRate);
        }

        /// <summary>Renders the tone into the source and records what the sink captures.</summary>
        public void Wire(IAudioOutputEndpoint source, IAudioInputEndpoint sink)
        {
            var tone = LoopbackTestCommand.ToneRenderer(source.SampleRate, _probe);
            source.Render = buffer =>
            {
                // Until StartTone, the source receives silence rather than the tone.
                if (_toneOn)
                    tone(buffer);
                else
                    buffer.Clear();
            };
            sink.FramesAvailable = frames =>
            {
                // Frames captured before the tone starts are dropped, so the ring buffer holds
                // only the tone period.
                if (!_toneOn)
                    return;
                _ring.Write(frames);
                _probe.Inspect(frames);
            };
            // ??= keeps the first error; a stop that reports a null error leaves the leg healthy.
            source.Stopped += (_, args) => _failure ??= args.Error;
            sink.Stopped += (_, args) => _failure ??= args.Error;
        }

        public void StartTone() => _toneOn = true;

        public bool Report(TextWriter output)
        {
            output.WriteLine("== " + _title);
            // A stopped stream fails the leg without running any of the signal checks.
            if (_failure is { } failure)
            {
                output.WriteLine("FAIL: a stream stopped: " + failure.Message);
                return false;
            }
            var captured = _ring.Drain(int.MaxValue);
            // The shared report returns 0 when its own checks pass.
            var healthy = LoopbackTestCommand.Report(captured, _captureRate, _seconds, _probe.LatencyMilliseconds, output) == 0;

            // Mid-stream silence: stretches within the tone between its first and last sound.
            var (_, start, length) = LoopbackTestCommand.ToneRegion(captured, _captureRate, _seconds);
            var region = captured.AsSpan(start, length);
            var frequency = Frequency(region, _captureRate);
            // Every stretch of at least MinimumGap below the onset threshold inside the tone
            // counts as one gap.
            var gaps = CountGaps(region, LoopbackTestCommand.OnsetThreshold, (int)(MinimumGap.TotalSeconds * _captureRate));
            // No detected frequency fails the check; otherwise a result within 5 Hz of the sent
            // tone passes, for example 995 to 1005 Hz for 1000 Hz.
            var frequencyOk = frequency is { } f && Math.Abs(f - LoopbackTestCommand.Frequency) <= FrequencyTolerance;
            output.WriteLine(FormattableString.Invariant(
                $"frequency {(frequency is { } f2 ? $"{f2:F1} Hz" : "n/a")} (sent {LoopbackTestCommand.Frequency:F0} Hz); gaps {gaps} (stretches of {MinimumGap.TotalMilliseconds:F0} ms or more below {20 * Math.Log10(LoopbackTestCommand.OnsetThreshold):F0} dBFS)"));
            // & binds tighter than &&, so this reads (healthy & frequencyOk) && gaps == 0: all
            // three must hold.
            return healthy & frequencyOk && gaps == 0;
        }
    }

    /// <summary>Detected tone frequency from zero crossings, or null if there are none.</summary>
    internal static double? Frequency(ReadOnlySpan<float> samples, double sampleRate)
    {
        // Linear interpolation places each crossing between samples: for -0.5 then 0.5 it lands
        // halfway, at i - 0.5. Crossings minus one whole periods span the distance from first to
        // last crossing, so at 48000 Hz a 1000 Hz tone crosses every 48 samples and 11 crossings
        // over 480 samples give 10 × 48000 / 480 = 1000 Hz.
        double? first = null, last = null;
        var crossings = 0;
        for (var i = 1; i < samples.Length; i++)
        {
            if (samples[i - 1] < 0 && samples[i] >= 0) // rising edges through zero
            {
                var position = i - 1 + (samples[i - 1] / (samples[i - 1] - samples[i]));
                first ??= position;
                last = position;
                crossings++;
            }
        }
        // Fewer than two crossings cover no full period, so there is nothing to measure.
        return crossings >= 2 ? (crossings - 1) * sampleRate / (last!.Value - first!.Value) : null;
    }

    /// <summary>Stretches at least <paramref name="minimumFrames"/> long below the threshold.</summary>
    internal static int CountGaps(ReadOnlySpan<float> samples, float threshold, int minimumFrames)
    {
        // Any sample at or above the threshold resets the run length; a gap is counted at the
        // moment the run reaches exactly minimumFrames, so a long quiet stretch counts only once.
        var gaps = 0;
        var run = 0;
        foreach (var sample in samples)
        {
            run = Math.Abs(sample) < threshold ? run + 1 : 0;
            if (run == minimumFrames)
                gaps++;
        }
        return gaps;
    }

    /// <summary>
    /// Counters are cumulative, so each figure is the difference between the two snapshots;
    /// Buffered and StreamsRunning are printed from the final snapshot only and do not affect the
    /// result.
    /// </summary>
    private static bool Counters(
        string cable,
        DorlatixAudioCableStatus before,
        DorlatixAudioCableStatus after,
        TextWriter output)
    {
        var underruns = after.Underruns - before.Underruns;
        var skips = after.Skips - before.Skips;
        output.WriteLine(FormattableString.Invariant(
            $"{cable,-10} written {after.BytesWritten - before.BytesWritten} B, read {after.BytesRead - before.BytesRead} B, Underruns {underruns}, Skips {skips}, Buffered {after.Buffered} B, StreamsRunning {after.StreamsRunning}"));
        // Gate the data counters.
        return underruns == 0 && skips == 0;
    }
}
