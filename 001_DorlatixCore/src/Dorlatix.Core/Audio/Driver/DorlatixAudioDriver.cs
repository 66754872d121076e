using System.IO.Pipes;

namespace Dorlatix.Core.Audio;

/// <summary>
/// Opens the Dorlatix Audio driver's private channel: the pipe <see cref="PipeName"/>, which the
/// driver's user-mode side serves while the driver is installed. One program at a time may hold it.
/// </summary>
public static class DorlatixAudioDriver
{
    /// <summary>The pipe the driver serves its channel on.</summary>
    public const string PipeName = "DorlatixAudio";

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Opens the channel. Throws what <see cref="IsNotInstalled"/> recognises when no driver serves
    /// it, <see cref="UnauthorizedAccessException"/> when another program holds it, and
    /// <see cref="IOException"/> when the driver fails to answer.
    /// </summary>
    public static DorlatixAudioDriverChannel Open()
    {
        var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
        try
        {
            pipe.Connect(ConnectTimeout);
            return new DorlatixAudioDriverChannel(pipe);
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }

    /// <summary>Whether <see cref="Open"/> failed because no driver serves the channel.</summary>
    public static bool IsNotInstalled(Exception e) => e is TimeoutException;
}
