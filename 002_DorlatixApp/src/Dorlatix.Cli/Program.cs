/*
 * Runs the dorlatix command-line tool. The first argument picks a command, and the remaining
 * arguments go to that command's options parser. The matching command is then awaited with
 * Console.Out and a cancellation token that Ctrl+C triggers, and its result becomes the process
 * exit code. No arguments, or any help form, prints the usage text instead. Usage errors,
 * cancellation and a fixed set of audio, WAV, IO and Win32 exceptions become a single line on
 * standard error and exit code 1. Any other exception leaves Main uncaught.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;

namespace Dorlatix.Cli;

/// <summary>
/// Holds the usage text and the entry point. There is no instance state; the only state Main shares
/// with its Ctrl+C handler is the local cancellation source.
/// </summary>
internal static class Program
{
    // Exit code for commands listed in the usage that this build does not implement yet.
    private const int NotYetAvailable = 2;

    /// <summary>
    /// Printed verbatim for the help forms and never parsed. It is a raw string literal, so the
    /// indentation up to the closing quotes is stripped. The commands it lists are dispatched by
    /// the switch in Main, so a command added here also needs a case there.
    /// </summary>
    private const string Usage = """
        dorlatix - realtime two-way speech translation for Zoom (or any app) via the Dorlatix virtual audio devices

        USAGE
          dorlatix --version
              Print the version.

          dorlatix devices [--watch]
              List audio endpoints with their ids (virtual devices are marked with *), whether the Dorlatix Audio
              driver is installed, and which endpoints the call app picks. --watch then logs every device change
              (added, removed, default changed) until Ctrl+C.

          dorlatix run --my-lang en --their-lang es [--mic NAME] [--speaker NAME]
                    [--virtual-mic "CABLE Input"] [--virtual-speaker "Hi-Fi Cable Output"]
                    [--driver | --no-driver] [--mic-file FILE.wav] [--speaker-file FILE.wav] [--seconds N]
              Full duplex. With the Dorlatix Audio driver installed, the call app's microphone and speaker are
              Dorlatix Microphone and Dorlatix Speaker and Dorlatix reaches both through the
              driver; --driver requires it (fails when it is not installed), --no-driver (or --virtual-mic /
              --virtual-speaker) uses the stand-in cables below even when it is. Your mic is translated into --their-lang and played into the virtual microphone
              (select its other end, CABLE Output, as the microphone in Zoom).
              Audio Zoom plays into the virtual speaker (select Hi-Fi Cable Input as Zoom's
              speaker) is translated into --my-lang and played on your real speakers/headphones.
              --mic/--speaker default to the Windows default recording/playback devices.
              NAME is an endpoint id, an exact name or a unique part of a name, as listed by `dorlatix devices`;
              "System default" is Windows' default for calls. --mic-file / --speaker-file replace the real
              microphone / speaker with WAV files (the self-test; the mic file starts once the call is live).
              Stops on Ctrl+C, a line "q" on stdin, or after --seconds. Exit 0 ok, 1 failure, 2 credential
              refused or signed out (4401).

          dorlatix translate --in NAME --out NAME --to LANG
              One direction only, e.g. your mic -> headphones, to hear yourself translated.

          dorlatix playground --to LANG [--from LANG] [--in NAME] [--out NAME] [--seconds N]
              The app's first-run screen from the terminal: your mic -> translation into LANG -> your speakers,
              one direction, no virtual devices. Echo cancellation runs on real devices (off: use headphones);
              when minutes run out it stops instead of playing your mic aloud. --in/--out default to the
              default for calls. Stops on Ctrl+C or after --seconds. Exit 0 ok, 1 failure, 2 credential
              refused or signed out.

          dorlatix file-test --in FILE.wav --to LANG [--out FILE.wav] [--speed] [--noise MODE]
              Stream a WAV file through a translation session at real-time pace (--speed: as fast as the session
              accepts it; no audio devices needed) and report transcripts, latency, balance and the translated
              audio (written to --out as 24 kHz mono). Exit 0 ok, 1 failure, 2 credential refused.

          dorlatix loopback-test --device NAME [--seconds 2]
              Play a 1 kHz tone into a cable's playback end (e.g. "CABLE Input") and verify it comes back on the
              cable's recording end ("CABLE Output"): level, SNR, round-trip latency and LowLatencyActive.
              Exit 0 pass, 1 fail.

          dorlatix driver-test [--seconds 2]
              Both cables of the Dorlatix Audio driver at once: a 1 kHz tone written through the driver is recorded
              from Dorlatix Microphone, and one played into Dorlatix Speaker is read
              through the driver. Reports level, SNR, frequency, gaps, latency and the driver's counters
              (Underruns and Skips must stay 0). Exit 0 pass, 1 fail.

          dorlatix play --device NAME --file FILE.wav
          dorlatix record --device NAME --seconds N --out FILE.wav [--aec-reference SPEAKER]
              Diagnostics: play a WAV into any playback device / record any recording device to a WAV.
              --aec-reference turns on Windows' echo canceller with that playback device as the reference.

          dorlatix wav-info --in FILE.wav
              Length, sample rate, RMS and peak level of a WAV file.

          dorlatix aec-test [--mic NAME] [--speaker NAME] [--file FILE.wav] [--seconds 6]
              Plays a clip on the speakers while recording the mic, with and without echo cancellation, and
              reports how many dB of the speaker sound the canceller removes. (Makes sound.) --mic/--speaker
              default to Windows' default for calls and must be real devices; the clip defaults to
              es_reply.wav from the repo's test audio (a speech-band noise burst when it is missing), at most
              --seconds long. Exit 0 at least 25 dB removed, 1 less, 2 the mic does not support the
              echo canceller's reference endpoint (use headphones).

        OPTIONS
          --token TOKEN                 Dorlatix access token (default: %DORLATIX_TOKEN%, then the token saved by the Dorlatix app)
          --api-key KEY                 Translate on your own OpenAI API key instead of Dorlatix minutes (a subscription or a
                                        license). A license also uses %OPENAI_API_KEY%, then the key saved by the app.
          --record                      (run) Record the call to %USERPROFILE%\Music\Dorlatix Recordings as a stereo WAV
                                        (left = what they hear, right = what you hear). --record-to FILE.wav picks the path.
          --voice-over [DB]             Voice-over mode: keep the original voice audible underneath the translation.
                                        DB is its level while no translation is playing (default -6). In `run` it
                                        applies to both directions unless --voice-over-for incoming|outgoing limits it.
          --duck DB|off                 With --voice-over: the original's level while translated speech is playing
                                        (default -18, i.e. dynamic ducking). "off" keeps it constant at the --voice-over level.
          --no-aec                      Disable acoustic echo cancellation on the real mic/speaker pair. On by default
                                        (the Windows communications echo canceller), so translations played on your
                                        speakers are not picked up by your mic and sent back to the other side. Not
                                        applied to virtual devices.
          --noise-reduction MODE        near_field (default), far_field, or off
          --their-noise-reduction MODE  (run) The same for the other side's audio: far_field (default), near_field, or off
          --group-call                  (run) More than one person on the other side: no noise reduction on their
                                        audio and a normalizer that follows a change of talker in ~0.1 s
          --no-input-transcripts        Skip source-language transcription (the "heard" lines). Saves the separate
                                        gpt-realtime-whisper charge; translation quality is unaffected.
          --no-silence-gate             Keep streaming audio during silence. By default a direction stops sending after
                                        30 s below -50 dBFS and resumes on the first sound (silence is billed like speech).
          --quiet                       Do not print transcripts at all
          --verbose                     Debug logging (levels, buffers, events)

        LANGUAGES (output): de en es fr hi id it ja ko pt ru vi zh; input language is auto-detected.
        """;

    /// <summary>
    /// Returns the process exit code: 0 for success or help, 1 for usage errors, interruptions and
    /// the caught failures, 2 for the unimplemented command, and otherwise whatever code the
    /// command itself returns.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Makes the console write UTF-8 rather than its default code page, so non-ASCII text such
        // as transcripts in the listed output languages prints intact.
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        // Null when there are no arguments, which the switch treats the same as "help".
        var command = args.Length > 0 ? args[0] : null;

        // Lives for the whole of Main, and every long-running command receives its Token. Disposal
        // happens only after the command has returned or its exception has been handled.
        using var interrupted = new CancellationTokenSource();
        // An interrupt makes Ctrl+C mean "report what happened so far" rather than "kill the
        // process": the running command ends at its next cancellation check and still prints its
        // report, and its Dispose paths (unplugging devices, stopping captures) still run, which
        // an abrupt process exit would skip.
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps the process alive after Ctrl+C. Because the handler always does
            // this, a second Ctrl+C does not kill the process either; calling Cancel on an
            // already-cancelled source has no further effect.
            e.Cancel = true;
            // Signals the token. A command that lets the cancellation escape as
            // OperationCanceledException ends in the "interrupted" branch with exit 1. A command
            // that catches it itself returns its own exit code after reporting.
            interrupted.Cancel();
        };

        // Parsers and commands run inside this try, so their usage errors and device failures
        // share the handlers below.
        try
        {
            switch (command)
            {
                // Accepts "/?" alongside the Unix-style help forms.
                case null or "help" or "--help" or "-h" or "/?":
                    Console.WriteLine(Usage);
                    return 0;
                case "version" or "--version":
                    // Reads the informational version attribute from this assembly. If the
                    // attribute is absent, info is null and the concatenation prints "dorlatix "
                    // with nothing after it, still returning 0.
                    var info = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                    Console.WriteLine("dorlatix " + info?.InformationalVersion);
                    return 0;
                case "devices":
                    // args[1..] copies every argument after the command name, giving an empty
                    // array when the command stands alone. The command name is passed because this
                    // one parser also serves loopback-test, driver-test, play, record and
                    // wav-info.
                    var options = DeviceTestOptions.Parse(command, args[1..]);
                    // With --watch, the listing keeps logging device changes until the token is
                    // cancelled. Without it, the listing runs once synchronously. Both paths exit
                    // 0 unless an exception is thrown.
                    if (options.Watch)
                        await DevicesCommand.WatchAsync(Console.Out, interrupted.Token);
                    else
                        DevicesCommand.Run(Console.Out);
                    return 0;
                case "file-test":
                    // file-test, playground, run and aec-test each use their own options parser
                    // and receive no command name.
                    return await FileTestCommand.RunAsync(FileTestOptions.Parse(args[1..]), Console.Out, interrupted.Token);
                case "loopback-test":
                    return await LoopbackTestCommand.RunAsync(DeviceTestOptions.Parse(command, args[1..]), Console.Out, interrupted.Token);
                case "driver-test":
                    return await DriverTestCommand.RunAsync(DeviceTestOptions.Parse(command, args[1..]), Console.Out, interrupted.Token);
                case "play":
                    return await PlayRecordCommands.PlayAsync(DeviceTestOptions.Parse(command, args[1..]), Console.Out, interrupted.Token);
                case "record":
                    return await PlayRecordCommands.RecordAsync(DeviceTestOptions.Parse(command, args[1..]), Console.Out, interrupted.Token);
                case "playground":
                    return await PlaygroundCommand.RunAsync(PlaygroundOptions.Parse(args[1..]), Console.Out, interrupted.Token);
                case "run":
                    return await RunCommand.RunAsync(RunOptions.Parse(args[1..]), Console.Out, interrupted.Token);
                case "wav-info":
                    // The only command dispatched synchronously and without the cancellation
                    // token, since it only reads a WAV file.
                    return PlayRecordCommands.WavInfo(DeviceTestOptions.Parse(command, args[1..]), Console.Out);
                case "aec-test":
                    return await AecTestCommand.RunAsync(AecTestOptions.Parse(args[1..]), Console.Out, interrupted.Token);
                case "translate":
                    // Still listed in the usage text, but it exits with NotYetAvailable (2) before
                    // its arguments are parsed.
                    Console.Error.WriteLine("error: `dorlatix " + command + "` is not yet available in this build");
                    return NotYetAvailable;
                default:
                    // An unrecognised first argument, quoted back in the message. The command name
                    // is not passed through any parser, so no UsageException is involved.
                    Console.Error.WriteLine("usage error: unknown command \"" + command + "\"; run `dorlatix help`");
                    return 1;
            }
        }
        catch (UsageException e)
        {
            // Any UsageException raised while parsing or running a command is reported with the
            // same hint to run help, and exits 1.
            Console.Error.WriteLine("usage error: " + e.Message + "; run `dorlatix help`");
            return 1;
        }
        catch (OperationCanceledException)
        {
            // Covers TaskCanceledException too, since it derives from OperationCanceledException.
            // The message does not distinguish a Ctrl+C from another cancellation that escapes a
            // command.
            Console.Error.WriteLine("interrupted");
            return 1;
        }
        catch (Exception e) when (e is AudioServiceUnavailableException or AudioDeviceNotFoundException
            or AmbiguousAudioDeviceException or AudioDeviceBusyException or MicrophoneAccessDeniedException
            or AudioDeviceLostException or UnsupportedFormatException or WavFormatException
            or IOException or UnauthorizedAccessException or Win32Exception)
        {
            // The filter picks the exception types turned into a plain "error:" line with exit 1.
            // The filter runs before the stack unwinds, so a type not listed passes through
            // unhandled and ends the process with the runtime's crash output instead.
            Console.Error.WriteLine("error: " + e.Message);
            return 1;
        }
    }
}
