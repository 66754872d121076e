/*
 * Turns the arguments that follow the playground command into an immutable options record. Each
 * flag replaces one property through a with expression on the record built so far. The required
 * target language is kept in a separate local until the end, because the record's positional To
 * starts as an empty string. A missing --to or any unknown token raises UsageException.
 */
namespace Dorlatix.Cli;

/// <summary>Options for the live two-way interpreter microphone and speaker playground.</summary>
internal sealed record PlaygroundOptions(string To)
{
    /// <summary>Source language.</summary>
    public string From { get; init; } = "en";

    /// <summary>Capture device name or id.</summary>
    public string? Microphone { get; init; }

    /// <summary>Render device name or id.</summary>
    public string? Speaker { get; init; }

    /// <summary>Optional session length in seconds.</summary>
    public double? Seconds { get; init; }

    /// <summary>Access token.</summary>
    public string? Token { get; init; }

    /// <summary>API key.</summary>
    public string? ApiKey { get; init; }

    /// <summary>Disables echo cancellation.</summary>
    public bool NoEchoCancellation { get; init; }

    /// <summary>Noise reduction mode.</summary>
    public string NoiseReduction { get; init; } = "near_field";

    /// <summary>Disables input transcripts.</summary>
    public bool NoInputTranscripts { get; init; }

    /// <summary>Disables the silence gate.</summary>
    public bool NoSilenceGate { get; init; }

    /// <summary>Enables verbose logging.</summary>
    public bool Verbose { get; init; }

    /// <summary>Parses CLI arguments after the playground command.</summary>
    /// <param name="args">Command-line arguments.</param>
    public static PlaygroundOptions Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Null means --to has not been seen. This local, not the record's empty To, is what
        // decides whether the required language was given.
        var to = (string?)null;
        var options = new PlaygroundOptions(To: "");

        // Value and Noise receive index by ref so they can step past the value they consume. The
        // loop's own increment then moves on to the next flag.
        for (var index = 0; index < args.Count; index++)
        {
            switch (args[index])
            {
                case "--to":
                    // When a flag is repeated, the last occurrence wins, because each case simply
                    // overwrites the earlier value.
                    to = RunOptions.Language(DeviceTestOptions.Value(args, ref index));
                    break;
                case "--from":
                    options = options with
                    {
                        From = RunOptions.Language(DeviceTestOptions.Value(args, ref index))
                    };
                    break;
                case "--in":
                    options = options with
                    {
                        Microphone = DeviceTestOptions.Value(args, ref index)
                    };
                    break;
                case "--out":
                    options = options with
                    {
                        Speaker = DeviceTestOptions.Value(args, ref index)
                    };
                    break;
                case "--seconds":
                    options = options with
                    {
                        Seconds = RunOptions.PositiveSeconds(DeviceTestOptions.Value(args, ref index))
                    };
                    break;
                case "--token":
                    options = options with
                    {
                        Token = DeviceTestOptions.Value(args, ref index)
                    };
                    break;
                case "--api-key":
                    options = options with
                    {
                        ApiKey = DeviceTestOptions.Value(args, ref index)
                    };
                    break;
                case "--no-aec":
                    // Boolean switches take no value, and only the flag's presence sets them to
                    // true.
                    options = options with
                    {
                        NoEchoCancellation = true
                    };
                    break;
                case "--noise-reduction":
                    options = options with
                    {
                        NoiseReduction = RunOptions.Noise(args, ref index)
                    };
                    break;
                case "--no-input-transcripts":
                    options = options with
                    {
                        NoInputTranscripts = true
                    };
                    break;
                case "--no-silence-gate":
                    options = options with
                    {
                        NoSilenceGate = true
                    };
                    break;
                case "--verbose":
                    options = options with
                    {
                        Verbose = true
                    };
                    break;
                default:
                    // Any token that does not match a case is rejected, including a stray value
                    // that follows a flag which takes none.
                    throw new UsageException($"unknown playground option \"{args[index]}\"");
            }
        }

        // The throw expression stops with a usage error when --to is absent. Otherwise the
        // collected language is put into the record.
        return to is null
            ? throw new UsageException("playground needs --to LANG")
            : options with
            {
                To = to
            };
    }
}
