namespace Dorlatix.App.ViewModels;

/// <summary>How far setting up the audio device has come.</summary>
public enum AudioDeviceSetupStage
{
    /// <summary>
    /// Idle is 0, so a default stage reads as no setup in progress.
    /// </summary>
    Idle = 0,
    Downloading = 1,
    Installing = 2,
    RestartNeeded = 3,
    RestartLater = 4,
}

/// <summary>Runs work on the UI thread.</summary>
public interface IUiThread
{
    void Post(Action action);
}

/// <summary>How the main window lays itself out.</summary>
internal enum MainLayoutMode
{
    Narrow = 0,
    Wide = 1,
    WidePanel = 2,
    WideRecordings = 3,
}

/// <summary>How urgent a notice looks.</summary>
public enum NoticeTone
{
    /// <summary>
    /// None is 0, so a notice whose tone is never set has no urgency.
    /// </summary>
    None = 0,
    Critical = 1,
    Caution = 2,
}

/// <summary>Where the paywall stands.</summary>
public enum PaywallPhase
{
    Plans = 0,
    Waiting = 1,
    HandOff = 2,
    Started = 3,
}

/// <summary>Why the person was signed out.</summary>
public enum SignOutReason
{
    /// <summary>
    /// User is 0, so a default SignOutReason reads as the person signing out.
    /// </summary>
    User = 0,
    TokenRejected = 1,
    RelayRejected = 2,
}

/// <summary>How the session state is shown.</summary>
public enum StateTone
{
    Off = 0,
    Busy = 1,
    Live = 2,
    Direct = 3,
    OutOfMinutes = 4,
    Failed = 5,
}
