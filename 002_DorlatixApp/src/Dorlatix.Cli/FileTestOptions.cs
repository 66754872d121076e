using System;
using System.Collections.Generic;

namespace Dorlatix.Cli;

/// <summary>
/// The developer tool <c>file-test</c>'s parsed command.
/// </summary>
/// <param name="Input">The WAV file to feed in.</param>
/// <param name="Target">The translation target language.</param>
/// <param name="Output">The file to write the translation to.</param>
/// <param name="Unpaced">Send the file as fast as the link takes it instead of at real time.</param>
/// <param name="Token">Overrides the configured token.</param>
/// <param name="ApiKey">Overrides the configured OpenAI key.</param>
/// <param name="NoiseReduction">The server's input noise reduction mode.</param>
/// <param name="Verbose">Turns on verbose logging.</param>
internal sealed record FileTestOptions(
    string Input,
    string Target,
    string? Output = null,
    bool Unpaced = false,
    string? Token = null,
    string? ApiKey = null,
    string NoiseReduction = "near_field",
    bool Verbose = false)
{
	/// <summary>
	/// Parses the arguments after <c>file-test</c>.
	/// </summary>
	/// <param name="args">The arguments.</param>
	/// <returns>The parsed options.</returns>
	/// <exception cref="UsageException">Input and target are missing, or a value is malformed.</exception>
	public static FileTestOptions Parse(IReadOnlyList<string> args)
    {
		// The record's defaults are repeated below as the parser's starting values, so a change to
		// one needs the other.
		ArgumentNullException.ThrowIfNull(args);

        string? input = null;
        string? target = null;
        string? output = null;
        var unpaced = false;
        string? token = null;
        string? apiKey = null;
        var noise = "near_field";
        var verbose = false;

        // Options may come in any order. A repeated option overwrites the earlier value, so the
        // last one wins.
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--in":
                    // The index is passed by reference so the helper can step past the value it
                    // reads.
                    input = DeviceTestOptions.Value(args, ref i);
                    break;
                case "--to":
                    target = DeviceTestOptions.Value(args, ref i);
                    break;
                case "--out":
                    output = DeviceTestOptions.Value(args, ref i);
                    break;
                case "--token":
                    token = DeviceTestOptions.Value(args, ref i);
                    break;
                case "--api-key":
                    apiKey = DeviceTestOptions.Value(args, ref i);
                    break;
                case "--noise" or "--noise-reduction":
                    noise = RunOptions.Noise(args, ref i);
                    break;
                // "--speed" is the flag that sets Unpaced.
                case "--speed":
                    unpaced = true;
                    break;
                case "--verbose":
                    verbose = true;
                    break;
                default:
				throw new UsageException($"unknown file-test option \"{args[i]}\"");
            }
        }

        // Both are checked only after the whole list is read, so their order on the command line
        // does not matter.
        if (input is null || target is null)
			throw new UsageException("file-test needs --in FILE.wav and --to LANG");

        return new FileTestOptions(input, RunOptions.Language(target), output, unpaced, token, apiKey, noise, verbose);
    }
}
