namespace Dorlatix.App.Services;

/// <summary>
/// An audio-device install stopped before it could finish. <see
/// cref="Exception.Message"/> is the sentence to put in front of the person:
/// no exception type name, no inner exception and no code leaks into it,
/// because callers may show it.
///
/// <para><see cref="Reason"/> is the fixed reason for the diagnostic log. It
/// may name a failure stage, a Windows error code or a file name, and nothing
/// else - in particular never the user name in the extract path, which only
/// ever goes through <see cref="Exception.Message"/>.</para>
/// </summary>
public sealed class AudioDeviceSetupException : Exception
{
    /// <summary>
    /// The log form of the failure: fixed per stage, never derived from a
    /// caught exception, so what reaches the log is the same shape on every
    /// machine.
    /// </summary>
    public string Reason { get; } = "setup failed";

    /// <summary>Initializes a new instance of the <see cref="AudioDeviceSetupException"/> class.</summary>
    public AudioDeviceSetupException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AudioDeviceSetupException"/> class.
    /// </summary>
    /// <param name="message">The sentence to show the person.</param>
    public AudioDeviceSetupException(string message) : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="AudioDeviceSetupException"/> class.</summary>
    /// <param name="message">The sentence to show the person.</param>
    /// <param name="innerException">The failure that stopped the install.</param>
    public AudioDeviceSetupException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AudioDeviceSetupException"/> class.
    /// </summary>
    /// <param name="message">The sentence to show the person.</param>
    /// <param name="reason">The fixed log form of the failure; see <see cref="Reason"/>.</param>
    /// <param name="innerException">The failure that stopped the install.</param>
    public AudioDeviceSetupException(string message, string reason, Exception? innerException = null)
        : base(message, innerException)
    {
        // The other constructors keep "setup failed", so this is the only way to name a stage.
        // Pass a fixed string here, never a caught exception's message, or a path carrying the
        // user name reaches the log.
        Reason = reason;
    }
}
