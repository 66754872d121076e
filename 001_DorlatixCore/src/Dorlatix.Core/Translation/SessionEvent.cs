using System;

namespace Dorlatix.Core.Translation;
/// <summary>
/// Everything a realtime session can report back to the caller. Deliberately free of any
/// audio or windowing dependency so the same events can drive loopback playback, realtime
/// playback, transcript overlays, captions or debug overlays.
/// </summary>
public abstract record SessionEvent
{
    /// <summary>
    /// Private, so outside code cannot derive from SessionEvent through this constructor; the
    /// nested records below form the set of events callers switch over.
    /// </summary>
    private SessionEvent()
    {
    }

    public sealed record Ready() : SessionEvent;

    /// <summary>
    /// Record equality compares this array by reference, so two events carrying identical samples
    /// are not equal.
    /// </summary>
    public sealed record OutputAudio(byte[] Pcm16) : SessionEvent;

    public sealed record OutputTranscript(string Text) : SessionEvent;

    public sealed record InputTranscript(string Text) : SessionEvent;

    public sealed record WaitingForTranslation(bool Waiting) : SessionEvent;

    public sealed record Balance(int SecondsRemaining) : SessionEvent;

    /// <summary>The free allowance is exhausted; no further translation this session.</summary>
    public sealed record Passthrough(string Reason) : SessionEvent;

    /// <summary>Invalid credentials — the only cached state that forces a fresh login.</summary>
    public sealed record SignedOut() : SessionEvent;

    public sealed record Reconnecting(int Attempt, TimeSpan Delay, string Reason) : SessionEvent;

    /// <summary>Gave up after the bounded number of retries.</summary>
    public sealed record Failed(string Message) : SessionEvent;

    public sealed record Closed() : SessionEvent;
}
