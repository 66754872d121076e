using System.Globalization;
using Dorlatix.Core.Translation;

namespace Dorlatix.Cli;

/// <summary>
/// The arguments of <c>dorlatix run</c>, after they are read.
/// </summary>
/// <remarks>
/// <para>
/// Reading them is its own step, apart from running, so they are parsed into a record whose
/// members can be tested on their own.
/// </para>
/// <para>
/// The two languages are the only required options, and everything else has a working default,
/// so a bare <c>dorlatix run --my-lang fr --their-lang en</c> works.
/// </para>
/// </remarks>
internal sealed record RunOptions(string MyLanguage, string TheirLanguage)
{
    public string? Microphone { get; init; }
    public string? Speaker { get; init; }

    public string? VirtualMicrophone { get; init; }
    public string? VirtualSpeaker { get; init; }

    /// <summary>
    /// <c>--driver</c>/<c>--no-driver</c> as asked. When neither was given it is <c>false</c> if a
    /// stand-in cable was named and <c>null</c> otherwise.
    /// </summary>
    public bool? UseDriver { get; init; }

    public string? MicrophoneFile { get; init; }
    public string? SpeakerFile { get; init; }

    /// <summary>
    /// Speak the translation over the original voice, at this many dB; <c>null</c> when
    /// <c>--voice-over</c> was not given. A bare <c>--voice-over</c> is <c>-6</c>.
    /// </summary>
    /// <remarks>Never positive: the sign the user typed is ignored.</remarks>
    public double? VoiceOverDb { get; init; }

    /// <summary>
    /// The dB the source is held down under the voice-over, or <c>null</c> when
    /// <c>--duck off</c> was given; <c>-18</c> by default.
    /// </summary>
    /// <remarks>Never positive: the sign the user typed is ignored.</remarks>
    public double? DuckDb { get; init; } = -18;

    /// <summary>Which direction the voice-over covers - <c>both</c>, <c>incoming</c> or
    /// <c>outgoing</c>.</summary>
    public string VoiceOverFor { get; init; } = "both";

    /// <summary>
    /// <c>--no-aec</c> - run without echo cancellation.
    /// </summary>
    public bool NoEchoCancellation { get; init; }

    public bool Record { get; init; }
    public string? RecordTo { get; init; }

    /// <summary>
    /// <c>--seconds</c>: a cap on how long the run lasts, or <c>null</c> for none.
    /// </summary>
    public double? Seconds { get; init; }

    public string? Token { get; init; }
    public string? ApiKey { get; init; }

    public string NoiseReduction { get; init; } = "near_field";
    public string TheirNoiseReduction { get; init; } = "far_field";

    public bool GroupCall { get; init; }
    public bool NoInputTranscripts { get; init; }
    public bool NoSilenceGate { get; init; }
    public bool Quiet { get; init; }
    public bool Verbose { get; init; }

    /// <summary>Reads <c>dorlatix run</c>'s own arguments, not counting the command's name.</summary>
    /// <exception cref="UsageException">an option is unknown, missing a value, or out of range.</exception>
    public static RunOptions Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        string? myLanguage = null;
        string? theirLanguage = null;
        // The two languages are filled in only at the return, after both are known to be given, so
        // these positional values never leave Parse.
        var options = new RunOptions("", "");

        // Options may come in any order and may repeat: a later value replaces an earlier one,
        // except --driver and --no-driver, which conflict.
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--my-lang": myLanguage = Language(DeviceTestOptions.Value(args, ref i)); break;
                case "--their-lang": theirLanguage = Language(DeviceTestOptions.Value(args, ref i)); break;

                case "--mic": options = options with { Microphone = DeviceTestOptions.Value(args, ref i) }; break;
                case "--speaker": options = options with { Speaker = DeviceTestOptions.Value(args, ref i) }; break;

                // The stand-in cables, named rather than found.
                case "--virtual-mic":
                    options = options with { VirtualMicrophone = DeviceTestOptions.Value(args, ref i) }; break;
                case "--virtual-speaker":
                    options = options with { VirtualSpeaker = DeviceTestOptions.Value(args, ref i) }; break;

                case "--driver": options = options with { UseDriver = Driver(options.UseDriver, true) }; break;
                case "--no-driver": options = options with { UseDriver = Driver(options.UseDriver, false) }; break;

                case "--mic-file": options = options with { MicrophoneFile = DeviceTestOptions.Value(args, ref i) }; break;
                case "--speaker-file": options = options with { SpeakerFile = DeviceTestOptions.Value(args, ref i) }; break;

                case "--voice-over":
                    // Bare, at the default level, or followed by a level: the next argument is
                    // taken only when it parses as a number.
                    options = options with { VoiceOverDb = OptionalDb(args, ref i) ?? -6 }; break;
                case "--duck": options = options with { DuckDb = Duck(DeviceTestOptions.Value(args, ref i)) }; break;
                case "--voice-over-for": options = options with { VoiceOverFor = VoiceOverDirections(DeviceTestOptions.Value(args, ref i)) }; break;

                case "--no-aec": options = options with { NoEchoCancellation = true }; break;

                case "--record": options = options with { Record = true }; break;
                case "--record-to": options = options with { RecordTo = DeviceTestOptions.Value(args, ref i) }; break;

                case "--seconds":
                    options = options with { Seconds = PositiveSeconds(DeviceTestOptions.Value(args, ref i)) }; break;

                case "--token": options = options with { Token = DeviceTestOptions.Value(args, ref i) }; break;
                case "--api-key": options = options with { ApiKey = DeviceTestOptions.Value(args, ref i) }; break;

                case "--noise-reduction": options = options with { NoiseReduction = Noise(args, ref i) }; break;
                case "--their-noise-reduction": options = options with { TheirNoiseReduction = Noise(args, ref i) }; break;

                // More than two participants in the call.
                case "--group-call": options = options with { GroupCall = true }; break;
                case "--no-input-transcripts": options = options with { NoInputTranscripts = true }; break;
                case "--no-silence-gate": options = options with { NoSilenceGate = true }; break;

                case "--quiet": options = options with { Quiet = true }; break;
                case "--verbose": options = options with { Verbose = true }; break;

                // A stray value that no option consumed also lands here, as an unknown option.
                default: throw new UsageException($"unknown run option \"{args[i]}\"");
            }
        }

        // Checked after the loop, so the two languages can appear anywhere among the other
        // options.
        if (myLanguage is null || theirLanguage is null)
        {
            throw new UsageException("run needs --my-lang LANG and --their-lang LANG");
        }
        // Naming a stand-in cable means not using the driver, so asking for both is an error.
        var namesStandIns = options.VirtualMicrophone is not null || options.VirtualSpeaker is not null;

        // Only an explicit --driver clashes; --no-driver with a named cable agrees with it and
        // passes.
        if (namesStandIns && options.UseDriver is true)
        {
            throw new UsageException(
                "--virtual-mic and --virtual-speaker name stand-in cables; they cannot be used with --driver");
        }

        return options with
        {
            MyLanguage = myLanguage,
            TheirLanguage = theirLanguage,
            UseDriver = options.UseDriver ?? (namesStandIns ? false : default(bool?)),
        };
    }

    // --driver and --no-driver conflict, rather than the later one winning.
    private static bool Driver(bool? current, bool wanted)
    {
        // Repeating the same flag is not a conflict, so "--driver --driver" is simply true.
        if (current is not null && current != wanted)
        {
            throw new UsageException("--driver and --no-driver cannot be used together");
        }
        return wanted;
    }

    /// <summary>
    /// The level after a bare <c>--voice-over</c>, or <c>null</c> when the next argument is not a
    /// number (or there is none).
    /// </summary>
    private static double? OptionalDb(IReadOnlyList<string> args, ref int i)
    {
        // The next argument is tested before it is taken, so "--voice-over --quiet" keeps -6 and
        // leaves --quiet for the loop. "--voice-over 12" and "--voice-over -12" both give -12.
        if (i + 1 < args.Count && double.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            i++;
            // Only the magnitude counts: a level cannot be positive, so -6 and 6 are the same setting.
            return -Math.Abs(double.Parse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture));
        }
        return null;
    }

    /// <summary>A duck level: a number of dB below the voice-over, or "off"/"none" for no ducking,
    /// which is <c>null</c>.</summary>
    private static double? Duck(string value)
    {
        // Only the words "off" and "none" ignore case; the number is parsed from the value as
        // typed.
        var lower = value.ToLowerInvariant();
        double? duck;
        if (lower is "off" or "none")
        {
            duck = null;
        }
        else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var level))
        {
            // A level below the voice-over, so a negative: a positive is the same setting with the sign
            // the wrong way round.
            duck = -Math.Abs(level);
        }
        else
        {
            throw new UsageException($"--duck is a level in dB or off, not \"{value}\"");
        }
        return duck;
    }

    /// <summary>Which direction the voice-over covers - both, incoming or outgoing.</summary>
    private static string VoiceOverDirections(string value) =>
        value is "both" or "incoming" or "outgoing"
            ? value
            : throw new UsageException("--voice-over-for must be both, incoming or outgoing");

    /// <summary>A positive number of seconds.</summary>
    internal static double PositiveSeconds(string value)
    {
        // Zero and negatives are rejected, and so is NaN, because it fails the > 0 test.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds > 0
            ? seconds
            : throw new UsageException($"--seconds is a positive number of seconds, not \"{value}\"");
    }

    /// <summary>A direction's noise reduction: near_field, far_field, or "off"/"none" for
    /// <c>null</c>.</summary>
    internal static string? Noise(IReadOnlyList<string> args, ref int i)
    {
        // The option's own name is read before the value is consumed, so the error names whichever
        // of the two noise options was given.
        var name = args[i];
        var value = DeviceTestOptions.Value(args, ref i);

        // Matching ignores case, but the stored name is always the canonical lower-case one.
        return value.ToLowerInvariant() switch
        {
            "near_field" => "near_field",
            "far_field" => "far_field",
            "off" or "none" => null,
            _ => throw new UsageException(
                $"{name} is near_field, far_field or off, not \"{value}\""),
        };
    }

    /// <summary>A supported output language code, lower-cased; any other is a usage error that
    /// lists the supported ones.</summary>
    internal static string Language(string value)
    {
        // The code is stored lower-cased whatever case was typed, so "FR" is kept as "fr".
        var code = value.ToLowerInvariant();
        return TranslationOptions.SupportedOutputLanguages.ContainsKey(code)
            ? code
            : throw new UsageException(
                $"unsupported language \"{value}\"; one of: {string.Join(' ', TranslationOptions.SupportedOutputLanguages.Keys.Order(StringComparer.Ordinal))}");
    }
}
