using Dorlatix.Core.Audio;

namespace Dorlatix.App.Services;

/// <summary>How far a download has come: bytes received, and the total it announced (0 when it did not).</summary>
public delegate void ProgressCallback(long received, long total);

/// <summary>
/// One virtual cable as its vendor ships it: a zip, checked against the SHA-256 the app was built
/// with, holding a setup that installs the cable quietly, and the endpoint that shows the cable is in.
/// </summary>
/// <param name="Name">The cable, for the log.</param>
/// <param name="Download">Where the zip is downloaded from.</param>
/// <param name="Sha256">The zip's SHA-256, in lower-case hex.</param>
/// <param name="Setup">The setup's path inside the zip.</param>
/// <param name="Arguments">What the setup is run with.</param>
/// <param name="Device">The endpoint the cable adds that Dorlatix uses.</param>
/// <param name="Kind">Which way that endpoint carries audio.</param>
public sealed record CablePackage(
    string Name, Uri Download, string Sha256, string Setup, string Arguments, string Device, AudioDeviceKind Kind)
{
    /// <summary>The zip's file name, as the download names it.</summary>
    public string FileName => Path.GetFileName(Download.LocalPath);
}

/// <summary>
/// The cables Dorlatix works with when its own driver is not installed, from the app's own download
/// host. Each digest is set when its file is published there; until then a download is refused as not
/// matching.
/// </summary>
public static class CablePackages
{
    /// <summary>VB-CABLE: what Dorlatix plays into "CABLE Input", the call app records as its microphone.</summary>
    public static CablePackage Microphone { get; } = new(
        "VB-CABLE",
        new Uri("https://updates.example/audio-devices/VBCABLE_Driver_Pack.zip"),
        "0000000000000000000000000000000000000000000000000000000000000000",
        "VBCABLE_Setup_x64.exe",
        "-i -h",
        "CABLE Input",
        AudioDeviceKind.Playback);

    /// <summary>Hi-Fi Cable: what the call app plays into it, Dorlatix records from "Hi-Fi Cable Output".</summary>
    public static CablePackage Speaker { get; } = new(
        "Hi-Fi Cable",
        new Uri("https://updates.example/audio-devices/HiFiCableAsioBridgeSetup.zip"),
        "0000000000000000000000000000000000000000000000000000000000000000",
        "HiFiCableAsioBridgeSetup.exe",
        "-i -h",
        "Hi-Fi Cable Output",
        AudioDeviceKind.Recording);

    /// <summary>The packages that add the cables not present: the microphone's, the speaker's, or both.</summary>
    public static IEnumerable<CablePackage> Missing(bool microphonePresent, bool speakerPresent)
    {
        if (!microphonePresent)
        {
            yield return Microphone;
        }
        if (!speakerPresent)
        {
            yield return Speaker;
        }
    }
}
