using static System.FormattableString;

namespace Dorlatix.Core.Translation;

/// <summary>
/// A direction's health line in the log: what went in and came out since the last line, and what
/// the stall watch makes of it. Every member runs on the pipeline's encoder thread.
/// </summary>
internal sealed class DirectionHealth(string label, TimeProvider time, OutputStallWatch stallWatch, double inputRate, double outputRate)
{
    /// <summary>The gap between two lines while a direction runs.</summary>
    public static readonly TimeSpan Period = TranslationSession.HealthyInterval;

    private DateTimeOffset _lastLineAt = time.GetUtcNow();
    private Counters _last;
    private long _captured;
    private long _speech;
    private int _stallReports;
    private bool _quietAtLastLine;

    /// <summary>The pipeline's running totals, sampled when a line is written.</summary>
    public readonly record struct Counters(
        long FramesReceived,
        long TranslatedFrames,
        long InputTranscripts,
        long OutputTranscripts,
        long LastTranslatedTicks,
        long Underruns,
        long UnderrunFrames,
        long PlayedFrames,
        long TranslationDropped,
        bool? GateClosed,
        double GateClosedSeconds,
        float? NormalizerGain);

    /// <summary>One captured block, at its level.</summary>
    public void Block(float levelDb, int frames)
    {
        _captured += frames;
        if (levelDb > TranslationPipeline.SpeechThresholdDb)
        {
            _speech += frames;
        }
    }

    /// <summary>The stall watch reported a stall and the session is being rotated.</summary>
    public void WatchReported() => _stallReports++;

    /// <summary>Whether a line is due: a period has passed, or translation came back after a line that had none.</summary>
    public bool Due(long lastTranslatedTicks) =>
        time.GetUtcNow() - _lastLineAt >= Period
        || (_quietAtLastLine && lastTranslatedTicks > _last.LastTranslatedTicks);

    public void Poll(Counters now) => Write(now, "");

    /// <summary>Starts the next line from here, writing nothing: a direction in passthrough has no health to tell.</summary>
    public void Restart(Counters now) => Reset(now);

    /// <summary>The last line, when anything happened since the one before.</summary>
    public void Stop(Counters now)
    {
        if (_captured > 0 || now.FramesReceived > _last.FramesReceived)
        {
            Write(now, " (stopping)");
        }
    }

    private void Write(Counters now, string suffix)
    {
        var translated = (now.TranslatedFrames - _last.TranslatedFrames) / (double)TranslationSession.SampleRate;
        var lastTranslation = now.LastTranslatedTicks == 0
            ? "no translation yet"
            : Invariant($"last translation {(time.GetUtcNow().UtcTicks - now.LastTranslatedTicks) / (double)TimeSpan.TicksPerSecond:F0} s ago");
        var gate = now.GateClosed is { } closed ? Invariant($", gate {(closed ? "closed" : "open")} ({now.GateClosedSeconds:F0} s closed)") : "";
        var gain = now.NormalizerGain is { } g ? Invariant($", normalizer {20 * Math.Log10(Math.Max(g, 1e-6)):+0;-0} dB") : "";
        Log.Info(Invariant($"[{label}] health{suffix}: captured {_captured / inputRate:F1} s ({_speech / inputRate:F1} s speech), ")
            + Invariant($"received {(now.FramesReceived - _last.FramesReceived) / (double)TranslationSession.SampleRate:F1} s ({translated:F1} s speech), ")
            + Invariant($"transcripts {now.InputTranscripts - _last.InputTranscripts} heard / {now.OutputTranscripts - _last.OutputTranscripts} said, ")
            + Invariant($"played {(now.PlayedFrames - _last.PlayedFrames) / outputRate:F1} s, ")
            + Invariant($"{now.Underruns - _last.Underruns} underruns ({(now.UnderrunFrames - _last.UnderrunFrames) * 1000 / outputRate:F0} ms), ")
            + Invariant($"{now.TranslationDropped - _last.TranslationDropped} frames dropped, {lastTranslation}{gate}{gain}, ")
            + Invariant($"{_stallReports} stall reports, stall watch {stallWatch.Peek().Blockers}"));
        _quietAtLastLine = translated == 0;
        Reset(now);
    }

    private void Reset(Counters now)
    {
        _last = now;
        _lastLineAt = time.GetUtcNow();
        _captured = 0;
        _speech = 0;
        _stallReports = 0;
    }
}
