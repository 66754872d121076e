namespace Dorlatix.Core.Audio;

/// <summary>
/// The two ends of a virtual cable: what is played into "CABLE Input (VB-Audio Virtual Cable)" is
/// recorded from "CABLE Output (VB-Audio Virtual Cable)", and likewise for Hi-Fi Cable.
/// </summary>
public static class CablePair
{
    /// <summary>The recording end, among <paramref name="recordingDevices"/>, of the cable whose playback end is <paramref name="playbackEnd"/>.</summary>
    /// <exception cref="ArgumentException">The device is no cable's playback end, or its recording end is not active.</exception>
    public static AudioDevice FindRecordingEnd(AudioDevice playbackEnd, IReadOnlyList<AudioDevice> recordingDevices)
    {
        ArgumentNullException.ThrowIfNull(playbackEnd);
        ArgumentNullException.ThrowIfNull(recordingDevices);

        var name = playbackEnd.Name;
        var input = name.IndexOf("Input", StringComparison.OrdinalIgnoreCase);
        if (playbackEnd.Kind != AudioDeviceKind.Playback || !playbackEnd.IsVirtual || input < 0)
        {
            throw new ArgumentException($"{name} is not the playback end of a virtual cable (e.g. \"CABLE Input\")");
        }

        var output = name[..input] + "Output" + name[(input + "Input".Length)..];
        return recordingDevices.FirstOrDefault(device => device.Kind == AudioDeviceKind.Recording
                && string.Equals(device.Name, output, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"{name} has no active recording end \"{output}\"");
    }
}
