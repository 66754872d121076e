using Dorlatix.Core;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;

namespace Dorlatix.Cli;

/// <summary>
/// <c>dorlatix aec-test</c>: plays a speech clip on a real speaker while recording a real
/// microphone, and reports how much of the clip the mic picked up, with and without the
/// echo canceller. Levels are given in dB against each recording's noise floor.
/// <para>
/// There are three passes against one device pair. A probe runs first and checks that the
/// capture accepts the speaker as the canceller's reference endpoint. Then the same clip
/// plays once plain and once with the canceller.
/// </para>
/// </summary>
internal static class AecTestCommand
{
    // The exit code for a capture that refused the canceller's reference endpoint. It is
    // distinct from 1 (a measured failure, the room's answer) so that a harness can tell
    // lab prerequisites from results. Zero is a pass.
    public const int ReferenceUnsupported = 2;

    internal enum Pass
    {
        Probe,
        Plain,
        Cancelled,
    }

    // The speech fixture is located in the source tree rather than copied, so there is
    // one fixture to keep and none to drift.
    public const string Fixture = "es_reply.wav";
    private const double GeneratedRate = 48000;
    private static readonly TimeSpan NoiseFloor = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan BetweenRuns = TimeSpan.FromMilliseconds(500); // let stream teardown finish

    public static async Task<int> RunAsync(AecTestOptions options, TextWriter output, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(output);
        Log.Verbose = options.Verbose;
        var mic = Resolve(options.Mic, AudioDeviceKind.Recording, "--mic");
        var speaker = Resolve(options.Speaker, AudioDeviceKind.Playback, "--speaker");
        var (clip, clipRate, clipLabel) = LoadClip(options.File, options.Seconds);
        var intro = FormattableString.Invariant(
            $"Playing {clipLabel} ({clip.Length / clipRate:F1} s) on {speaker.Name} while recording {mic.Name} — plain first...");
        return await MeasureAsync(async pass =>
        {
            if (pass == Pass.Cancelled)
            {
                await Task.Delay(BetweenRuns, TimeProvider.System, cancellationToken).ConfigureAwait(false);
            }
            return await EchoTestRun.RunAsync(mic, speaker,
                pass == Pass.Probe ? [] : clip,
                clipRate, pass != Pass.Plain,
                pass == Pass.Probe ? TimeSpan.Zero : NoiseFloor, TimeProvider.System, cancellationToken).ConfigureAwait(false);
        }, intro, speaker.Name, output).ConfigureAwait(false);
    }

    // The three passes (probe, plain, cancelled) run behind one runner. The probe checks
    // that the canceller accepts the reference endpoint before any clip is played.
    internal static async Task<int> MeasureAsync(
        Func<Pass, Task<EchoRunResult>> run, string intro, string speaker, TextWriter output)
    {
        var probe = await run(Pass.Probe).ConfigureAwait(false);
        if (!probe.EchoCancellationActive)
        {
            return RefusedReport(probe, speaker, output);
        }
        output.WriteLine(intro);
        var plain = await run(Pass.Plain).ConfigureAwait(false);
        output.WriteLine("...and again with the echo canceller, same clip, same level:");
        var cancelled = await run(Pass.Cancelled).ConfigureAwait(false);
        return cancelled.EchoCancellationActive
            ? Report(plain, cancelled, speaker, output)
            : RefusedReport(cancelled, speaker, output);
    }

    internal static int Report(EchoRunResult plain, EchoRunResult cancelled, string speaker, TextWriter output)
    {
        output.WriteLine("render  " + Describe(plain.Render) + " (Communications category)");
        output.WriteLine("capture " + Describe(plain.Capture) + " (plain)");
        output.WriteLine(
            $"capture {Describe(cancelled.Capture)} (communications mode, reference endpoint {speaker} {(cancelled.EchoCancellationActive ? "accepted" : "refused; fell back")})");
        if ((plain.Failure ?? cancelled.Failure) is { } failure)
        {
            output.WriteLine("FAIL: a stream stopped: " + failure.Message);
            return 1;
        }
        var comparison = EchoMeasurement.Compare(Levels(plain), Levels(cancelled));
        output.WriteLine(FormattableString.Invariant(
            $"  noise floor ({NoiseFloor.TotalSeconds:F0} s before each run): plain {comparison.Plain.FloorDbfs:F1} dBFS, cancelled {comparison.Cancelled.FloorDbfs:F1} dBFS"));
        output.WriteLine("  mic level each second from when the clip was queued, plain (1st):     " + PerSecond(plain));
        output.WriteLine("  mic level each second from when the clip was queued, cancelled (2nd): " + PerSecond(cancelled));
        output.WriteLine(FormattableString.Invariant(
            $"  without echo cancellation: mic picked up {comparison.Plain.PlaybackDbfs:F1} dBFS, echo {Echo(comparison.PlainEchoDbfs)}"));
        output.WriteLine(FormattableString.Invariant(
            $"  with echo cancellation:    mic picked up {comparison.Cancelled.PlaybackDbfs:F1} dBFS, echo {Echo(comparison.CancelledEchoDbfs)}"));
        if (comparison.PlainImplausible)
        {
            output.WriteLine(
                "  warning: the plain run is within 10 dB of its noise floor; the mic's own noise suppression is likely removing the clip, so the canceller's share cannot be measured. Raise the speaker volume or use --file with speech.");
        }
        // A null reduction means the plain run carried no echo to remove; that is not a PASS.
        if (comparison.RemovedDb is not { } removed)
        {
            output.WriteLine("FAIL: the mic did not pick up the speaker at all in the plain run; raise the speaker volume");
            return 1;
        }
        var verdict = comparison.Passed ? "PASS" : "FAIL";
        var minimum = comparison.IsLowerBound ? "at least " : "";
        output.WriteLine(FormattableString.Invariant(
            $"  echo removed: {minimum}{removed:F1} dB (bar: ≥ 25 dB) — {verdict}"));
        if (comparison.IsLowerBound)
        {
            output.WriteLine(
                "  note: the cancelled echo is below the noise floor, so the canceller removed at least this much; the room limits the measurement");
        }
        return comparison.Passed ? 0 : 1;
    }

    // A capture that refused Windows' echo canceller is a prerequisite of the lab, not a
    // measured failure, so it gets its own exit code.
    internal static int RefusedReport(EchoRunResult cancelled, string speaker, TextWriter output)
    {
        output.WriteLine($"capture {Describe(cancelled.Capture)} (communications mode, reference endpoint {speaker} refused; fell back)");
        output.WriteLine($"FAIL: {cancelled.Capture.Name} does not support Windows' echo canceller with a reference endpoint; use headphones");
        return ReferenceUnsupported;
    }

    internal static string? FindFixture(IEnumerable<string> starts)
    {
        foreach (var start in starts)
        {
            for (var directory = new DirectoryInfo(start); directory is not null; directory = directory.Parent)
            {
                var candidate = Path.Combine(
                    [directory.FullName, "macos_audio", "Dorlatix", "TestAudio", Fixture]);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        return null;
    }

    private static EchoRunLevels Levels(EchoRunResult run) =>
        EchoMeasurement.Levels(run.NoiseFloor, run.DuringPlayback, run.SampleRate, TimeSpan.FromSeconds(run.ClipSeconds));

    private static AudioDevice Resolve(string? query, AudioDeviceKind kind, string option)
    {
        var device = query is null
            ? AudioDevices.RealDefault(AudioDevices.List(kind), kind)
                ?? throw new UsageException($"no default {kind.ToString().ToLowerInvariant()} device; pass {option} NAME")
            : AudioDevices.Find(query, kind);
        return device.IsVirtual
            ? throw new UsageException($"aec-test measures a real microphone and speaker, and {device.Name} is a virtual device; pass {option} NAME")
            : device;
    }

    // The clip played on the speaker is the speech fixture when it can be found. When it
    // cannot, a speech-band noise burst is used instead, and the label says which.
    private static (float[] Samples, double Rate, string Label) LoadClip(string? file, double seconds)
    {
        var path = file ?? FindFixture([Environment.CurrentDirectory, AppContext.BaseDirectory]);
        if (path is null)
        {
            return (EchoMeasurement.SpeechBandNoise(GeneratedRate, TimeSpan.FromSeconds(seconds)), GeneratedRate,
                $"a speech-band noise burst ({Fixture} not found)");
        }
        var wav = WavFile.Read(path);
        var wanted = Math.Min(wav.Samples.Length, (int)(seconds * wav.SampleRate));
        return (wav.Samples[..wanted], wav.SampleRate, Path.GetFileName(path));
    }

    private static string PerSecond(EchoRunResult run)
    {
        var levels = EchoMeasurement.SecondLevels(run.DuringPlayback, run.SampleRate);
        return levels is { Length: > 0 }
            ? string.Join(' ', levels.Select(level => level.ToString("F1", System.Globalization.CultureInfo.InvariantCulture))) + " dBFS"
            : "(under a second recorded)";
    }

    // A null share means that nothing was measured above the noise floor.
    private static string Echo(double? dbfs) => dbfs is { } value
        ? FormattableString.Invariant($"{value:F1} dBFS with the floor subtracted")
        : "below the noise floor";

    // A stream without low latency reports its buffer and the reason low latency was unavailable.
    private static string Describe(EchoRunStream stream) => stream.LowLatencyActive
        ? $"{stream.Name}: {stream.Format}, LowLatencyActive=True ({stream.LatencyMilliseconds} ms period)"
        : $"{stream.Name}: {stream.Format}, LowLatencyActive=False ({stream.LatencyMilliseconds} ms buffer; {stream.LowLatencyUnavailableReason})";
}
