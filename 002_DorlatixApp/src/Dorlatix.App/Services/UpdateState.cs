namespace Dorlatix.App.Services;

/// <summary>
/// Where the update machine is. The card in Settings renders one stage at a
/// time.
/// </summary>
public enum UpdateStage {
    /// <summary>Nothing known and nothing in flight.</summary>
    Idle,

    Checking,

    /// <summary>Already on the newest release, as far as the feed knows.</summary>
    UpToDate,

    /// <summary>A newer release is published; nothing has been downloaded.</summary>
    Available,

    /// <summary>
    /// Progress goes in Received and Total. VerifiedDownload takes that total from Content-Length,
    /// or from the size hint it is given when the header is absent.
    /// </summary>
    Downloading,

    /// <summary>Bytes are down; the checksum decides whether they are kept.</summary>
    Verifying,

    /// <summary>
    /// Verified and held until no call is running.
    /// </summary>
    Ready,

    /// <summary>The verified package is being handed to the installer.</summary>
    Installing,

    /// <summary>
    /// <c>msiexec</c> has taken over and the app is quitting.
    /// </summary>
    Relaunching,

    Failed,
}

/// <summary>
/// An immutable snapshot of <see cref="Updater"/>'s current activity.
/// </summary>
public sealed record UpdateState(
    UpdateStage Stage,
    UpdateRelease? Release = null,
    long Received = 0,
    long Total = 0,
    string? Message = null);
