namespace Dorlatix.Core.Dsp;

/// <summary>Thrown for anything the reader will not treat as audio rather than reading it anyway.</summary>
/// <remarks>
/// It subclasses Exception, so anything upstream with a catch-all keeps working; IOException and
/// UnauthorizedAccessException are the filesystem's job and stay as they are.
/// </remarks>
public sealed class WavFormatException(string message) : Exception(message)
{
    /// <summary>
    /// Raised when the RIFF/WAVE header is not found.
    /// </summary>
    internal static WavFormatException NotRiff() => new("not a RIFF/WAVE file");
    /// <summary>
    /// The name goes into the message as given. For example, "data" gives "WAV file has no data
    /// chunk".
    /// </summary>
    internal static WavFormatException MissingChunk(string name) => new("WAV file has no " + name + " chunk");
    /// <summary>
    /// For a file that parses but whose format is not converted. For example, "24-bit" gives
    /// "unsupported WAV: 24-bit".
    /// </summary>
    internal static WavFormatException Unsupported(string what) => new("unsupported WAV: " + what);
}

/// <summary>What <see cref="WavFile"/> hands back: 32-bit float samples and the rate they were recorded
/// at.</summary>
public sealed record WavAudio(float[] Samples, double SampleRate)
{
    /// <summary>Seconds of audio.</summary>
    public double Duration => Samples.Length / SampleRate;
}

/// <summary>The file's format as the header says it — for a caller that wants the format rather than the
/// whole, possibly enormous, audio buffer. <paramref name="Frames"/> counts frames, not samples.</summary>
public sealed record WavInfo(double SampleRate, int Channels, int BitsPerSample, int Frames);
