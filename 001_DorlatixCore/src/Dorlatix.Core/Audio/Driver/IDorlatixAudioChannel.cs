namespace Dorlatix.Core.Audio;

/// <summary>
/// The private channel to the Dorlatix Audio driver: its two cables, "Dorlatix Microphone" (what
/// is written to the channel, recorded by the call app) and "Dorlatix Speaker" (what the call app
/// plays, read from the channel).
/// </summary>
public interface IDorlatixAudioChannel : IDisposable
{
    /// <summary>The rate of both cables' mono frames.</summary>
    int SampleRate { get; }

    /// <summary>The driver's interface version and both cables' counters.</summary>
    DorlatixAudioStatus GetStatus();

    /// <summary>Writes mono frames into the microphone cable.</summary>
    void WriteMicrophone(ReadOnlySpan<float> frames);

    /// <summary>Fills <paramref name="frames"/> from the speaker cable; silence where it runs short.</summary>
    void ReadSpeaker(Span<float> frames);
}

/// <summary>What the driver reports: its interface version and each cable's counters.</summary>
public readonly record struct DorlatixAudioStatus(uint Version, DorlatixAudioCableStatus Microphone, DorlatixAudioCableStatus Speaker);

/// <summary>One cable's counters since the driver started.</summary>
/// <param name="BytesWritten">Bytes written into the cable.</param>
/// <param name="BytesRead">Bytes read out of it.</param>
/// <param name="Underruns">Reads that found the cable short.</param>
/// <param name="Skips">Writes that found the cable full.</param>
/// <param name="Buffered">Bytes waiting in the cable now.</param>
/// <param name="StreamsRunning">Streams of other programs running on the cable's endpoint now.</param>
public readonly record struct DorlatixAudioCableStatus(
    ulong BytesWritten,
    ulong BytesRead,
    uint Underruns,
    uint Skips,
    uint Buffered,
    uint StreamsRunning);
