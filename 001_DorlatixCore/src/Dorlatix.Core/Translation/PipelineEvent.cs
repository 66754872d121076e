/*
 * Defines the events a translation pipeline reports as one record hierarchy, each case a nested
 * sealed record carrying its own payload, so consumers can pattern-match on the type.
 */
using System;

namespace Dorlatix.Core.Translation;

/// <summary>Events a translation pipeline emits to the UI.</summary>
internal abstract record PipelineEvent
{
    /// <summary>
    /// Private so the nested records can derive while ordinary subclasses declared elsewhere
    /// cannot.
    /// </summary>
    private PipelineEvent() { }

    public sealed record Ready : PipelineEvent;
    public sealed record Reconnecting(string Reason) : PipelineEvent;
    public sealed record Transcript(TranscriptKind Kind, string Text) : PipelineEvent;
    public sealed record Balance(int SecondsRemaining) : PipelineEvent;
    public sealed record WaitingForTranslation(bool Waiting) : PipelineEvent;
    public sealed record Passthrough : PipelineEvent;
    public sealed record SignedOut : PipelineEvent;
    public sealed record Failed(string Message) : PipelineEvent;
    public sealed record FirstAudio(TimeSpan Latency) : PipelineEvent;
    public sealed record DeviceLost(Exception Error) : PipelineEvent;
}
