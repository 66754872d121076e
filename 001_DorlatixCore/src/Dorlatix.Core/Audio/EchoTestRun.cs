using Dorlatix.Core.Dsp;

namespace Dorlatix.Core.Audio;

/// <summary>
/// The format an echo run presented to its capture or render side — the rate, the depth and
/// the channel count actually in force, which need not be what was asked for.
/// </summary>
public sealed record EchoRunStream(
    string Name,
    DeviceFormat Format,
    bool LowLatencyActive,
    int LatencyMilliseconds,
    string? LowLatencyUnavailableReason);

/// <summary>
/// What <see cref="EchoTestRun.RunAsync"/> measured: the speaker signal as the engine's own
/// capture observed it, the same capture over the immediately preceding floor window, and how
/// far echo cancellation actually got.
/// </summary>
/// <remarks>
/// <para>
/// When echo cancellation was requested but the capture endpoint did not enable it, nothing is
/// measured and both <see cref="NoiseFloor"/> and <see cref="DuringPlayback"/> are empty.
/// </para>
/// <para>
/// <see cref="EchoCancellationRequested"/> is what the caller asked for;
/// <see cref="EchoCancellationActive"/> is what the capture endpoint reports afterwards — they
/// differ whenever the platform refused the stream.
/// </para>
/// </remarks>
public sealed record EchoRunResult(
    float[] NoiseFloor,
    float[] DuringPlayback,
    double ClipSeconds,
    bool EchoCancellationRequested,
    bool EchoCancellationActive,
    EchoRunStream Capture,
    EchoRunStream Render,
    Exception? Failure)
{
    /// <summary>The engine rate both captures are carried at.</summary>
    public double SampleRate => Capture.Format.SampleRate;
}

/// <summary>
/// Runs a device pair the way the measurement engine drives it: the output starts first and is
/// pulled continuously, the input then starts, and the speaker clip plays while the capture is
/// drained.
/// </summary>
/// <remarks>
/// <para>
/// After both streams have settled, the capture is cleared and observed for the floor window,
/// then the clip is queued to the output and the capture is observed again for the clip's length
/// plus a tail.
/// </para>
/// <para>
/// All waits run on <paramref name="timeProvider"/>, so a run can follow a simulated clock.
/// </para>
/// </remarks>
public static class EchoTestRun
{
    /// <summary>
    /// Lets both streams settle after starting, before the floor window begins.
    /// </summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Keeps capturing after the clip ends, so trailing tail latency is included in the capture
    /// window rather than clipped off.
    /// </summary>
    private static readonly TimeSpan Tail = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Plays <paramref name="clip"/> through <paramref name="speaker"/> while capturing from
    /// <paramref name="mic"/>, with echo cancellation against the speaker when
    /// <paramref name="echoCancellation"/> is set.
    /// </summary>
    /// <param name="mic">The microphone to capture from.</param>
    /// <param name="speaker">The speaker to play through, and the reference the capture cancels
    /// against.</param>
    /// <param name="clip">The speaker signal, at <paramref name="clipRate"/>; it is resampled to
    /// the render endpoint's rate.</param>
    /// <param name="clipRate">The rate of <paramref name="clip"/>.</param>
    /// <param name="echoCancellation">Whether echo cancellation is requested on the capture
    /// stream and the same device is attached as its reference.</param>
    /// <param name="floor">How long the capture is observed before the clip plays.</param>
    /// <param name="timeProvider">The clock the run's waits use. Use
    /// <see cref="System.TimeProvider.System"/> against a real device, or a simulation's clock.</param>
    /// <param name="cancellationToken">Cancellation, observed while the run is waiting.</param>
    public static async Task<EchoRunResult> RunAsync(
        AudioDevice mic,
        AudioDevice speaker,
        float[] clip,
        double clipRate,
        bool echoCancellation,
        TimeSpan floor,
        TimeProvider timeProvider,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(mic);
        ArgumentNullException.ThrowIfNull(speaker);
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(timeProvider);

        // The output is built before the capture because the capture options name the speaker as
        // the echo reference. The using declarations dispose in reverse order, so the capture is
        // disposed before the output.
        using var render = new WasapiRenderEndpoint(speaker, new WasapiRenderOptions());
        using var capture = new WasapiCaptureEndpoint(
            mic,
            new WasapiCaptureOptions(EchoReference: echoCancellation ? speaker : null));

        // The clip is resampled to the render endpoint's rate, which can differ from clipRate.
        // Played unconverted, its pitch and length would be off.
        var resampled = Resample(clip, clipRate, render.SampleRate);
        // For example, 96000 resampled samples at a 48000 Hz render rate give 2 s.
        var clipSeconds = resampled.Length / render.SampleRate;

        // The whole resampled clip is written to this queue in a single Write after the floor
        // window, so its capacity comes from the clip's length.
        var queue = new FloatRingBuffer(resampled.Length + 1);
        // The capacity covers floor, settle and tail at the capture rate, plus 1.5 times the clip.
        // For example, at 48000 Hz with a 1 s floor and a 2 s clip: 76800 + 144000 + 1 = 220801.
        var captured = new FloatRingBuffer(
            (int)(capture.SampleRate * (floor + Settle + Tail).TotalSeconds)
            + (int)(clipSeconds * capture.SampleRate * 1.5)
            + 1);

        Exception? failure = null;
        // Both handlers write the same variable, so a later stop from either side overwrites an
        // earlier error.
        capture.Stopped += (_, e) => failure = e.Error;
        render.Stopped += (_, e) => failure = e.Error;

        // The output is pulled from the moment it starts, but nothing is queued until the floor
        // window ends.
        render.Render = buffer => queue.Read(buffer);
        capture.FramesAvailable = captured.Write;

        var noiseFloor = Array.Empty<float>();
        var duringPlayback = Array.Empty<float>();

        // The nested try/finally blocks stop the capture before the output. The output is stopped
        // even when capture.Start throws.
        render.Start();
        try
        {
            capture.Start();
            try
            {
                // If echo cancellation was asked for but did not come up, nothing is measured, and
                // both arrays stay empty.
                if (!echoCancellation || capture.EchoCancellationActive)
                {
                    await Task.Delay(Settle, timeProvider, cancellationToken).ConfigureAwait(false);

                    // Clearing here drops everything captured while the streams settled, so the
                    // floor covers only the floor window.
                    captured.Clear();
                    await Task.Delay(floor, timeProvider, cancellationToken).ConfigureAwait(false);
                    noiseFloor = captured.Drain(int.MaxValue);

                    queue.Write(resampled);
                    // The wait runs past the clip by Tail, so late echo still lands in this
                    // capture.
                    await Task.Delay(TimeSpan.FromSeconds(clipSeconds) + Tail, timeProvider, cancellationToken).ConfigureAwait(false);
                    duringPlayback = captured.Drain(int.MaxValue);
                }
            }
            finally
            {
                capture.Stop();
            }
        }
        finally
        {
            render.Stop();
        }

        // EchoCancellationActive is read after the capture has stopped, and is reported as it
        // stands.
        return new EchoRunResult(
            noiseFloor,
            duringPlayback,
            clipSeconds,
            echoCancellation,
            capture.EchoCancellationActive,
            new EchoRunStream(capture.Name, capture.Format, capture.LowLatencyActive,
                capture.LatencyMilliseconds, capture.LowLatencyUnavailableReason),
            new EchoRunStream(render.Name, render.Format, render.LowLatencyActive,
                render.LatencyMilliseconds, render.LowLatencyUnavailableReason),
            failure);
    }

    /// <summary>
    /// Resamples <paramref name="clip"/> with a band-limited resampler, flushing its tail.
    /// </summary>
    private static float[] Resample(float[] clip, double fromRate, double toRate)
    {
        var sinc = new SincResampler(fromRate, toRate);
        // MaxOutput(0) adds room for the samples that Drain flushes after the input is used up.
        var buffer = new float[sinc.MaxOutput(clip.Length) + sinc.MaxOutput(0)];
        var written = sinc.Process(clip, buffer);
        written += sinc.Drain(buffer.AsSpan(written));
        return buffer[..written];
    }
}
