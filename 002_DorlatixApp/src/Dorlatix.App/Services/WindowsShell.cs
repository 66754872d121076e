using System.ComponentModel;
using System.Diagnostics;
using Dorlatix.Core;
using Dorlatix.Core.Audio;

namespace Dorlatix.App.Services;

/// <summary>
/// The Windows shell, behind <see cref="IShell"/>.
/// </summary>
public sealed class WindowsShell : IShell
{
    public void Open(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);

        try
        {
            using (Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }))
            {
            }
        }
        catch (Exception error) when (
            error is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Log.Warn($"could not open {target}: {error.Message}");
        }
    }

    public void Reveal(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            using (Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                       { UseShellExecute = true }))
            {
            }
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            Log.Warn($"could not reveal {path}: {error.Message}");
        }
    }

    /// <summary>
    /// Opens the microphone for a moment, which is how Windows tells Settings Dorlatix asked.
    /// </summary>
    /// <remarks>
    /// The three failures are kept apart because two of them are not statements about permission.
    /// <see cref="AudioDeviceBusyException"/> means something else owns the microphone.
    /// <see cref="MicrophoneAccessDeniedException"/> is the only answer that means access was denied.
    /// </remarks>
    public static Task<MicrophoneAccess> ProbeMicrophoneAsync() => Task.Run(() =>
    {
        try
        {
            var microphone = AudioDevices.SystemDefault(AudioDeviceKind.Recording);
            if (microphone is null)
            {
                return MicrophoneAccess.NoMicrophone;
            }

            using var endpoint = new WasapiCaptureEndpoint(microphone, null);
            endpoint.Start();
            endpoint.Stop();
            return MicrophoneAccess.Allowed;
        }
        catch (MicrophoneAccessDeniedException error)
        {
            Log.Warn(error.Message);
            return MicrophoneAccess.Denied;
        }
        catch (Exception error) when (
            error is AudioDeviceBusyException or AudioDeviceLostException or UnsupportedFormatException)
        {
            Log.Warn($"microphone probe: {error.Message} (not a privacy denial)");
            return MicrophoneAccess.Allowed;
        }
        catch (Exception error) when (
            error is AudioDeviceNotFoundException or AudioServiceUnavailableException)
        {
            Log.Warn($"microphone probe: {error.Message}");
            return MicrophoneAccess.NoMicrophone;
        }
    });
}
