using System;
using Dorlatix.Core.Audio;

namespace Dorlatix.Core.Translation;

/// <summary>
/// Detects the in-game call app dropping away mid-conversation.
///
/// WHAT IT WATCHES: the game's two audio lines to the call app — the
/// microphone (input) line and the speaker (output) line — through the
/// number of streams running on each.
///
/// A line counts as gone once it has had no running stream for
/// <see cref="Grace"/>. For the microphone line, at least
/// <see cref="MicrophoneSpeech"/> seconds of speech must also have accrued
/// since it went idle.
/// </summary>
internal sealed class CallAppWatch
{
    /// <summary>
    /// How long a line must sit idle before it is deemed gone: fifteen seconds.
    /// </summary>
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The speech time, in seconds, that must accrue after the microphone line
    /// went idle before it is deemed gone.
    /// </summary>
    public const double MicrophoneSpeech = 2.0;

    private readonly TimeProvider _time;
    private DateTimeOffset? _microphoneIdleSince;
    private double _speechAtMicrophoneIdle;
    private DateTimeOffset? _speakerIdleSince;

    public CallAppWatch(TimeProvider time)
        => _time = time ?? throw new ArgumentNullException(nameof(time));

    /// <summary>
    /// The last verdict: whether the microphone line and the speaker line are
    /// deemed gone.
    /// </summary>
    public (bool, bool) Unused { get; private set; }

    /// <summary>
    /// Folds one sample into the watch and reports whether the answer changed.
    /// </summary>
    /// <param name="status">The latest audio status.</param>
    /// <param name="mySpeechSeconds">
    /// The running total of speech seconds; only its growth since the
    /// microphone line went idle is counted.
    /// </param>
    public bool Update(DorlatixAudioStatus status, double mySpeechSeconds)
    {
        DateTimeOffset now = _time.GetUtcNow();

        // The microphone line is gone once it has had no stream for Grace and
        // enough speech has accrued since it went idle.
        if (status.Microphone.StreamsRunning > 0)
        {
            _microphoneIdleSince = null;
        }
        else if (_microphoneIdleSince == null)
        {
            _microphoneIdleSince = now;
            _speechAtMicrophoneIdle = mySpeechSeconds;
        }
        bool microphoneGone = _microphoneIdleSince != null
            && now - _microphoneIdleSince.Value >= Grace
            && mySpeechSeconds - _speechAtMicrophoneIdle >= MicrophoneSpeech;

        // The speaker line is gone once it has had no stream for Grace.
        if (status.Speaker.StreamsRunning > 0)
        {
            _speakerIdleSince = null;
        }
        else
        {
            _speakerIdleSince ??= now;
        }
        bool speakerGone = _speakerIdleSince is { } speakerIdle && now - speakerIdle >= Grace;

        return Set((microphoneGone, speakerGone));
    }

    /// <summary>
    /// Forgets the evidence and marks both lines present again, reporting
    /// whether the answer changed.
    /// </summary>
    public bool Reset()
    {
        _microphoneIdleSince = null;
        _speakerIdleSince = null;
        return Set((false, false));
    }

    private bool Set((bool MicrophoneGone, bool SpeakerGone) unused)
    {
        bool changed = unused != Unused;
        Unused = unused;
        return changed;
    }
}
