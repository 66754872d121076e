/*
 * Turns the arguments that follow one of the device-test verbs into an immutable options record.
 * Parse starts from defaults chosen by the verb and walks the arguments once, turning each
 * recognised (verb, flag) pair into a `with` copy. Flags that carry a value take the next argument
 * through Value, which advances the loop's shared index. After the loop, a final switch refuses
 * verbs whose required flags are absent, and every error surfaces as a UsageException.
 */
using System.Globalization;
using Dorlatix.Core.Audio;

namespace Dorlatix.Cli;

/// <summary>
/// Option bag for <c>devices</c>, <c>driver-test</c>, <c>wav-info</c>, <c>loopback-test</c>, <c>record</c> and <c>play</c>.
/// </summary>
internal sealed record DeviceTestOptions(
    string? Device = null,
    double Seconds = 0d,
    string? File = null,
    string? Output = null,
    string? EchoReference = null,
    bool Watch = false,
    bool Verbose = false)
{
    /// <summary>Parses the arguments after the device-test verb.</summary>
    public static DeviceTestOptions Parse(string command, IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(args);

        // record defaults to 10 seconds and every other verb to 2, so "record --device X --out
        // a.wav" ends with Seconds 10.
        var seconds = command == "record" ? 10d : 2d;
        var options = new DeviceTestOptions(
            Device: null,
            Seconds: seconds,
            File: null,
            Output: null,
            EchoReference: null,
            Watch: false,
            Verbose: false);

        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            // Arms are tried top to bottom: --verbose is accepted for any verb, --device for every
            // verb except devices, wav-info and driver-test, and anything left unmatched throws.
            options = (command, arg) switch
            {
                ("devices", "--watch") => options with { Watch = true },
                ("wav-info", "--in") => options with { File = Value(args, ref i) },
                ("play", "--file") => options with { File = Value(args, ref i) },
                ("loopback-test" or "record" or "driver-test", "--seconds") => options with { Seconds = ParseSeconds(Value(args, ref i)) },
                ("record", "--out") => options with { Output = Value(args, ref i) },
                ("record", "--aec-reference") => options with { EchoReference = Value(args, ref i) },
                (not ("devices" or "wav-info" or "driver-test"), "--device") => options with { Device = Value(args, ref i) },
                (_, "--verbose") => options with { Verbose = true },
                _ => throw new UsageException($"unknown {command} option \"{args[i]}\""),
            };
        }

        // Required flags are checked only once every argument has been read, so their order on the
        // command line does not matter.
        return command switch
        {
            "loopback-test" when options.Device is null => throw new UsageException("loopback-test needs --device NAME"),
            "wav-info" when options.File is null => throw new UsageException("wav-info needs --in FILE.wav"),
            "play" when options.Device is null || options.File is null =>
                throw new UsageException("play needs --device NAME and --file FILE.wav"),
            "record" when options.Device is null || options.Output is null =>
                throw new UsageException("record needs --device NAME and --out FILE.wav"),
            _ => options,
        };
    }

    internal static string Value(IReadOnlyList<string> args, ref int i)
    {
        // A next argument that begins with "--" counts as a missing value, so "--out --verbose" is
        // refused instead of taking "--verbose" as the file name.
        if (i + 1 >= args.Count || args[i + 1].StartsWith("--", StringComparison.Ordinal))
        {
            throw new UsageException($"{args[i]} needs a value");
        }

        // The pre-increment moves i onto the value, so the caller's own i++ then steps past it.
        return args[++i];
    }

    // NaN, infinity, zero or less and anything over 3600 are all refused.
    internal static double ParseSeconds(string value)
    {
        // InvariantCulture makes "2.5" mean two and a half seconds in any locale, and
        // NumberStyles.Float also accepts exponents such as "1e2" (100).
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ||
            seconds is not (> 0 and <= 3600))
        {
            throw new UsageException($"--seconds is a number of seconds up to 3600, not \"{value}\"");
        }

        return seconds;
    }
}
