using System.Collections.Generic;

namespace Dorlatix.Cli;

/// <summary>
/// The options for <c>dorlatix aec-test [--mic NAME] [--speaker NAME] [--file WAV] [--seconds N] [--verbose]</c>.
/// When a device is not given, the system's real default device is used. An unknown
/// option is a usage error, raised before any device is opened.
/// </summary>
internal sealed record AecTestOptions(
    string? Mic = null,
    string? Speaker = null,
    string? File = null,
    double Seconds = 6,
    bool Verbose = false)
{
    public static AecTestOptions Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var options = new AecTestOptions();
        for (var i = 0; i < args.Count; i++)
        {
            options = args[i] switch
            {
                "--mic" => options with { Mic = DeviceTestOptions.Value(args, ref i) },
                "--speaker" => options with { Speaker = DeviceTestOptions.Value(args, ref i) },
                "--file" => options with { File = DeviceTestOptions.Value(args, ref i) },
                "--seconds" => options with { Seconds = DeviceTestOptions.ParseSeconds(DeviceTestOptions.Value(args, ref i)) },
                "--verbose" => options with { Verbose = true },
                var unknown => throw new UsageException($"unknown aec-test option \"{unknown}\""),
            };
        }
        return options;
    }
}
