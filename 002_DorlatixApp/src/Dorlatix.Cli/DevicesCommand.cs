/*
 * Implements `dorlatix devices`. It enumerates endpoints through AudioDevices and prints them as
 * an aligned table, followed by the real system defaults and a check for the virtual endpoints. A
 * probe of the Dorlatix driver decides whether the Dorlatix or the VB-CABLE endpoints are checked.
 * With --watch, WatchAsync prints that report once, then logs a diff of successive enumerations on
 * every AudioDeviceObserver notification until cancelled. DescribeChanges matches endpoints by id,
 * so only id changes count as additions or removals.
 */
using Dorlatix.Core;
using Dorlatix.Core.Audio;

namespace Dorlatix.Cli;

/// <summary>What the Dorlatix Audio driver looks like to the console assembly.</summary>
internal sealed record DriverState(bool Installed, string Text);

/// <summary><c>dorlatix devices</c>: lists the audio endpoints and reports whether the virtual ones are present.</summary>
internal static class DevicesCommand
{
    public static void Run(TextWriter output) => Write(AudioDevices.List(), output, DriverStatus());

    /// <summary>
    /// Whether the Dorlatix Audio driver is installed and answering, for the footer of
    /// <c>dorlatix devices</c>.
    /// </summary>
    public static DriverState DriverStatus()
    {
        // Opening the channel and reading its status is the probe. The not-installed filter is
        // tried first, access denied still counts as installed, and IO or Win32 failures report
        // installed with their message. Any other exception propagates to the caller.
        try
        {
            using var channel = DorlatixAudioDriver.Open();
            // The `using` disposes the channel when the method returns, so the probe does not keep
            // the driver open.
            return new DriverState(true, FormattableString.Invariant($"installed (interface {channel.GetStatus().Version})"));
        }
        catch (Exception ex) when (DorlatixAudioDriver.IsNotInstalled(ex))
        {
            return new DriverState(false, "not installed");
        }
        catch (UnauthorizedAccessException)
        {
            return new DriverState(true, "installed (in use by another program)");
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            return new DriverState(true, $"installed ({ex.Message})");
        }
    }

    /// <summary>
    /// <c>--watch</c>: lists now, then logs what changes until cancelled (Ctrl+C).
    /// </summary>
    public static async Task WatchAsync(TextWriter output, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(output);

        // previous is captured by the Changed handler and replaced there, so each diff is taken
        // against the enumeration from the last handler run that succeeded.
        var previous = AudioDevices.List();
        Write(previous, output, DriverStatus());

        // The OS notifications arrive on a thread pool thread; one diff at a time.
        var gate = new Lock();
        // The watcher is disposed only after the delay below ends, so it stays subscribed for the
        // whole watch.
        using var watcher = new AudioDeviceObserver();
        watcher.Changed += (_, _) =>
        {
            using var scope = gate.EnterScope();
            try
            {
                var current = AudioDevices.List();
                foreach (var line in DescribeChanges(previous, current))
                    Log.Info(line);
                // This assignment is skipped when List throws, so after a failed enumeration the
                // next notification still diffs against the last good list.
                previous = current;
            }
            catch (AudioServiceUnavailableException ex)
            {
                Log.Warn($"device change: {ex.Message}");
            }
        };

        output.WriteLine();
        output.WriteLine("watching for device changes (log lines on stderr); Ctrl+C to stop");
        try
        {
            // An infinite delay can end only through the token. Swallowing the cancellation lets
            // Ctrl+C return normally instead of surfacing as an error.
            await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>The human-readable differences between two enumerations, for the change log.</summary>
    public static IReadOnlyList<string> DescribeChanges(
        IReadOnlyList<AudioDevice> before,
        IReadOnlyList<AudioDevice> after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var lines = new List<string>();
        // The id sets use ordinal comparison. Removals are listed before additions, and role
        // changes come after both. For example, with playback A as default before and B after, the
        // lines are "removed playback A", "added playback B" and "playback default A -> B".
        var beforeIds = before.Select(static device => device.Id).ToHashSet(StringComparer.Ordinal);
        var afterIds = after.Select(static device => device.Id).ToHashSet(StringComparer.Ordinal);

        lines.AddRange(before
            .Where(device => !afterIds.Contains(device.Id))
            .Select(static device => $"device change: removed {KindName(device.Kind)} {device.Name}"));
        lines.AddRange(after
            .Where(device => !beforeIds.Contains(device.Id))
            .Select(static device => $"device change: added {KindName(device.Kind)} {device.Name}"));

        foreach (var kind in new[] { AudioDeviceKind.Playback, AudioDeviceKind.Recording })
        {
            DescribeRole(before, after, kind, device => device.IsDefault, "default", lines);
            DescribeRole(before, after, kind, device => device.IsDefaultForCalls, "default for calls", lines);
        }

        if (lines.Count == 0)
        {
            // A notification can come without any visible change. Say so rather than going quiet.
            lines.Add("device change: notified, but the active endpoints and defaults are unchanged");
        }

        return lines;
    }

    private static void DescribeRole(
        IReadOnlyList<AudioDevice> before,
        IReadOnlyList<AudioDevice> after,
        AudioDeviceKind kind,
        Func<AudioDevice, bool> role,
        string roleName,
        List<string> lines)
    {
        // Only the first endpoint of the kind that holds the role is compared. When neither side
        // has one, both ids are null and equal, and no line is written.
        var previous = before.FirstOrDefault(device => device.Kind == kind && role(device));
        var current = after.FirstOrDefault(device => device.Kind == kind && role(device));
        if (previous?.Id == current?.Id)
        {
            return;
        }

        lines.Add($"device change: {KindName(kind)} {roleName} {previous?.Name ?? "none"} -> {current?.Name ?? "none"}");
    }

    private static string KindName(AudioDeviceKind kind) =>
        kind == AudioDeviceKind.Playback ? "playback" : "recording";

    /// <summary>
    /// Prints the table and, for each of the two virtual endpoints Dorlatix routes through, reports the
    /// endpoint it found - or why it is missing.
    /// </summary>
    /// <param name="driver">
    /// The Dorlatix Audio driver state. When it is installed, the Dorlatix endpoints are checked;
    /// otherwise the VB-CABLE ones.
    /// </param>
    public static void Write(IReadOnlyList<AudioDevice> devices, TextWriter output, DriverState? driver = null)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(output);

        // OrderBy is stable, so it groups the endpoints by kind while keeping the enumeration
        // order within each kind.
        var ordered = devices.OrderBy(static device => device.Kind).ToList();
        var labels = ordered.Select(Label).ToList();
        // Labels are padded to the longest one so that the id column lines up. The guard avoids
        // Max throwing on an empty list.
        var width = labels.Count == 0 ? 0 : labels.Max(static label => label.Length);
        for (var i = 0; i < ordered.Count; i++)
        {
            var device = ordered[i];
            var marker = device.IsVirtual ? "*" : " ";
            var kind = device.Kind == AudioDeviceKind.Playback ? "playback " : "recording";
            output.WriteLine($"{marker} {kind}  {labels[i].PadRight(width)}  {device.Id}");
        }

        if (ordered.Count == 0)
        {
            output.WriteLine("no active audio endpoints");
        }

        output.WriteLine();
        WriteSystemDefault(devices, AudioDeviceKind.Playback, "speaker", output);
        WriteSystemDefault(devices, AudioDeviceKind.Recording, "microphone", output);

        output.WriteLine();
        output.WriteLine("* = virtual device (VB-CABLE or Dorlatix). When two endpoints share a name, pass the id");
        output.WriteLine("    shown at the end of the line to --virtual-mic / --virtual-speaker / --mic / --speaker.");

        var virtualCount = ordered.Count(static device => device.IsVirtual);
        output.WriteLine($"{virtualCount} virtual endpoint{(virtualCount == 1 ? "" : "s")} found.");

        if (driver is not null)
        {
            output.WriteLine($"Dorlatix Audio driver: {driver.Text}");
        }

        // Installed is also true when the driver is busy or answered with an IO or Win32 error. In
        // those cases the Dorlatix endpoints are checked, while a null or not-installed state
        // falls through to the VB-CABLE checks.
        if (driver is { Installed: true })
        {
            CheckDorlatix(devices, "Dorlatix Microphone", AudioDeviceKind.Recording, output);
            CheckDorlatix(devices, "Dorlatix Speaker", AudioDeviceKind.Playback, output);
            // Returning here means only one pair of endpoints is ever checked.
            return;
        }

        Check(devices, "CABLE Input", AudioDeviceKind.Playback, "--virtual-mic", "VB-CABLE", output);
        Check(devices, "Hi-Fi Cable Output", AudioDeviceKind.Recording, "--virtual-speaker", "VB-Audio Hi-Fi Cable", output);
    }

    /// <summary>One endpoint's table line, with what it is to the daemon.</summary>
    private static string Label(AudioDevice device)
    {
        // A default playback endpoint named "Dorlatix Speaker" becomes "Dorlatix Speaker [the call
        // app's speaker] (Default)".
        var role = CallAppRole(device);
        var line = device.Name + (role is null ? "" : " [the call app's " + role + "]");
        if (device.IsDefault)
        {
            line += " (Default)";
        }

        if (device.IsDefaultForCalls)
        {
            line += " (Default for calls)";
        }

        return line;
    }

    /// <summary>The call-app role a Dorlatix endpoint plays, judged by its name.</summary>
    private static string? CallAppRole(AudioDevice device) =>
        device switch
        {
            { Kind: AudioDeviceKind.Playback } when device.Name.StartsWith("Dorlatix Speaker", StringComparison.OrdinalIgnoreCase) => "speaker",
            { Kind: AudioDeviceKind.Recording } when device.Name.StartsWith("Dorlatix Microphone", StringComparison.OrdinalIgnoreCase) => "microphone",
            _ => null,
        };

    /// <summary>
    /// Reports one Dorlatix endpoint the way a <c>--virtual-mic</c> check does.
    /// </summary>
    private static void CheckDorlatix(
        IReadOnlyList<AudioDevice> devices,
        string query,
        AudioDeviceKind kind,
        TextWriter output)
    {
        try
        {
            // Filtering by kind first keeps an endpoint of the other direction with a similar name
            // from matching the query or making it ambiguous.
            var device = AudioDevices.FindVirtual(devices.Where(device => device.Kind == kind).ToList(), query);
            output.WriteLine($"{query} -> {device.Name}");
        }
        catch (Exception ex) when (ex is AudioDeviceNotFoundException or AmbiguousAudioDeviceException)
        {
            // Not-found and ambiguous end in the same "missing" line here, whereas Check reports
            // them separately.
            output.WriteLine($"missing: no single {KindName(kind)} endpoint named \"{query}\"; is it disabled in Sound settings?");
        }
    }

    /// <summary>
    /// Reports the device that answers "what do Win+A and new apps use?" for one direction,
    /// and why that one was chosen.
    /// </summary>
    private static void WriteSystemDefault(
        IReadOnlyList<AudioDevice> devices,
        AudioDeviceKind kind,
        string role,
        TextWriter output)
    {
        var device = AudioDevices.RealDefault(devices, kind);
        // The qualifier depends only on the chosen device's flags. For example, a device with
        // IsDefaultForCalls false and IsDefault true gets the "console default" remark, and a
        // device that is default for calls gets none.
        var qualifier = device is null
            ? $" (no real {(kind == AudioDeviceKind.Playback ? "playback" : "recording")} device)"
            : (device.IsDefaultForCalls, device.IsDefault) switch
            {
                (true, _) => "",
                (false, true) => " (console default; the default for calls is not a real device)",
                (false, false) => " (first real device; no real device is a default)",
            };
        output.WriteLine(device is null
            ? $"system default {role}: none{qualifier}"
            : $"system default {role}: {device.Name}{qualifier}");
    }

    private static void Check(
        IReadOnlyList<AudioDevice> devices,
        string query,
        AudioDeviceKind kind,
        string flag,
        string package,
        TextWriter output)
    {
        // As in CheckDorlatix, matching is restricted to one direction before the search.
        var ofKind = devices.Where(device => device.Kind == kind).ToList();
        var word = kind == AudioDeviceKind.Playback ? "playback" : "recording";
        try
        {
            var device = AudioDevices.FindVirtual(ofKind, query);
            output.WriteLine($"default {flag} \"{query}\" -> {device.Name}");
        }
        catch (AudioDeviceNotFoundException)
        {
            output.WriteLine($"missing: no {word} endpoint matches the default {flag} \"{query}\"; " +
                $"install {package} (see SETUP.md) or pass {flag}");
        }
        catch (AmbiguousAudioDeviceException ex)
        {
            // The count comes from the exception's Matches, so the message states how many
            // endpoints the user must choose between by id.
            output.WriteLine($"ambiguous: {ex.Matches.Count} {word} endpoints match the default {flag} \"{query}\";" +
                $" pass {flag} with one of their ids");
        }
    }
}
