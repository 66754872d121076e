namespace Dorlatix.Core.Translation;

/// <summary>Which way a pipeline translates; also the index of its slot in per-direction arrays.</summary>
public enum Direction
{
    /// <summary>Your microphone, translated into the other side's language, played to the call app.</summary>
    Outgoing,

    /// <summary>What the call app plays, translated into your language, played on your speakers.</summary>
    Incoming,
}

/// <summary>Which side of a translation a transcript line transcribes.</summary>
public enum TranscriptKind
{
    /// <summary>The speech that was heard, in its own language.</summary>
    Heard,

    /// <summary>The translation that was spoken.</summary>
    Said,
}

/// <summary>Where a call (or the playground) stands.</summary>
public enum TranslatorState
{
    Idle,
    Starting,
    Connecting,
    Live,
    Reconnecting,
    Passthrough,
    Stopping,
    Failed,

    /// <summary>The account's minutes ran out; the playground stops rather than pass the microphone through.</summary>
    OutOfMinutes,
}

/// <summary>What OpenAI said of an API key.</summary>
public enum OpenAiKeyStatus
{
    Valid,
    Rejected,

    /// <summary>The check could not tell: offline, timed out, or any answer but 401/403.</summary>
    Unknown,
}
