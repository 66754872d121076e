namespace Dorlatix.Cli;

using System.Runtime.CompilerServices;
using System.Threading;
using Dorlatix.Core;
using Dorlatix.Core.Api;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;
using Dorlatix.Core.Translation;

internal sealed class RunCommand
{
    /// <summary>The silence appended to the spoken file so the service can close the turn.</summary>
    private static readonly TimeSpan MicFilePadding = TimeSpan.FromSeconds(30);

    public const int Success = 0;
    public const int Failure = 1;

    /// <summary>The credential was refused: the token was not accepted, or no credential was
    /// configured. A distinct code so a script can tell a signed-out run from a crash.</summary>
    public const int Refused = 2;

    private readonly RunOptions _options;
    private readonly TranscriptWriter _writer;
    private DeferredInputEndpoint? _micFile;
    /// <summary>
    /// Continuations run asynchronously, so whatever awaits this result never runs inline on the
    /// thread that raised the event. Only the first TrySetResult counts, so a Failure or Refused
    /// set earlier is not replaced by the Success set at the end.
    /// </summary>
    private readonly TaskCompletionSource<int> _ended =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Starts at -1 so the first balance is printed, unless that balance is itself -1.
    /// </summary>
    private int _lastBalance = -1;

    private RunCommand(RunOptions options, TextWriter output)
    {
        _options = options;
        _writer = new TranscriptWriter(output);
    }

    /// <param name="output">Transcript and status lines. Diagnostics from <see cref="Log"/> go
    /// elsewhere.</param>
    /// <returns>0 on a clean exit; 1 when an endpoint could not be opened; 2 when the
    /// credential was refused.</returns>
    public static async Task<int> RunAsync(RunOptions options, TextWriter output, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(output);

        // This is set before the credential is resolved, so anything logged from here on follows
        // the verbose option.
        Log.Verbose = options.Verbose;

        var credential = await CliCredentials.ResolveOrReportAsync(options.Token, options.ApiKey, cancellationToken)
            .ConfigureAwait(false);
        if (credential is null)
        {
            // The process exits with 2 before any endpoint or translator is created.
            return Refused;
        }

        return await new RunCommand(options, output).RunAsync(credential, cancellationToken).ConfigureAwait(false);
    }

    private async Task<int> RunAsync(TranslationCredential credential, CancellationToken cancellationToken)
    {
        // These endpoints are declared before the translator, so they are disposed after it, at
        // the end of the method.
        using var speakerFile = _options.SpeakerFile is { } path ? new FileOutputEndpoint(path, TranslationSession.SampleRate) : null;
        using var micFile = _options.MicrophoneFile is { } micPath
            ? new DeferredInputEndpoint(OpenMicFile(micPath))
            : null;
        // Opened from the event handler once the service is running.
        _micFile = micFile;

        // The config validates on construction, so a bad combination fails here, before the
        // translator starts.
        Translator translator;
        try
        {
            // Setup problems in the config or the file endpoints surface here as
            // TranslatorSetupException and end the run with 1.
            translator = new Translator(MakeConfig(credential, micFile, speakerFile));
        }
        catch (TranslatorSetupException ex)
        {
            await Console.Error.WriteLineAsync("error: " + ex.Message).ConfigureAwait(false);
            return Failure;
        }

        await using (translator.ConfigureAwait(false))
        {
            translator.EventRaised += OnEvent;
            _writer.Line(Banner(translator));
            try
            {
                await translator.StartAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                foreach (var status in translator.Streams)
                {
                    _writer.Line(Describe(status));
                }

                _writer.Line("echo cancellation: " + (translator.EchoCancellationActive ? "on" : "off"));
                await StartRecordingAsync(translator).ConfigureAwait(false);
                _writer.Line("running; press Ctrl+C or type q to stop");
                await WaitForStopAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            when (ex is AudioDeviceBusyException or AudioDeviceLostException or TranslatorSetupException
                      or MicrophoneAccessDeniedException or UnsupportedFormatException or AudioServiceUnavailableException)
            {
                // An endpoint that could not be opened is an environment failure, not a crash:
                // e.g. the microphone is busy, or the call app already holds the virtual device
                // in exclusive mode. Reported plainly, then the run ends.
                _writer.Line("error: " + ex.Message);
                // This records the failure. Execution still falls through to the stop steps below,
                // so the recording and the translator are shut down either way.
                _ended.TrySetResult(Failure);
            }

            // This also runs after an endpoint failure, so a recording that was started is still
            // finished and reported.
            var recording = await translator.StopRecordingAsync().ConfigureAwait(false);
            if (recording is not null)
            {
                _writer.Line(FormattableString.Invariant($"recording saved: {recording.Path} ({recording.Duration.TotalSeconds:F1} s)"));
            }

            await translator.StopAsync().ConfigureAwait(false);
            _writer.EndLine();
            // The order is fixed, outgoing then incoming, so the two drop lines always appear in
            // the same order.
            foreach (var direction in new[] { Direction.Outgoing, Direction.Incoming })
            {
                _writer.Line($"DroppedFrames [{translator.Config.Label(direction)}]: {translator.Drops(direction)}");
            }
        }

        // A failure or refusal set earlier wins; otherwise the run succeeded.
        _ended.TrySetResult(Success);
        // This returns whichever result was set first: Failure, Refused, or the Success set just
        // above.
        return await _ended.Task.ConfigureAwait(false);
    }

    /// <summary>Maps the command-line options onto the translator's configuration.</summary>
    private TranslatorConfig MakeConfig(TranslationCredential credential, IAudioInputEndpoint? micFile, IAudioOutputEndpoint? speakerFile)
    {
        var options = _options;
        return new TranslatorConfig(credential, options.MyLanguage, options.TheirLanguage)
        {
            Microphone = options.Microphone,
            Speaker = options.Speaker,
            // An absent name falls back to the stand-in cable's name.
            VirtualMicrophone = options.VirtualMicrophone ?? "CABLE Input",
            VirtualSpeaker = options.VirtualSpeaker ?? "Hi-Fi Cable Output",
            UseDriver = options.UseDriver,
            MicrophoneEndpoint = micFile,
            SpeakerEndpoint = speakerFile,
            VoiceOverSettings = options.VoiceOverDb is { } idleDb
                ? new TranslatorConfig.VoiceOver(
                    IdleDb: idleDb,
                    DuckDb: options.DuckDb,
                    Incoming: options.VoiceOverFor != "outgoing",
                    Outgoing: options.VoiceOverFor != "incoming")
                : null,
            EchoCancellation = !options.NoEchoCancellation,
            NoiseReduction = options.NoiseReduction,
            IncomingNoiseReduction = options.TheirNoiseReduction,
            GroupCall = options.GroupCall,
            // Quiet also turns off input transcription.
            TranscribeInput = !options.NoInputTranscripts && !options.Quiet,
            SilenceGate = !options.NoSilenceGate,
        };
    }

    /// <summary>The spoken file, with a tail of silence so the service can close the turn.</summary>
    private static FileInputEndpoint OpenMicFile(string path)
    {
        var wav = WavFile.Read(path);
        // Zero-filled floats are silence. For example, a 16000 Hz file gets 16000 * 30 = 480000
        // extra samples after its own.
        var padded = new float[wav.Samples.Length + (int)(wav.SampleRate * MicFilePadding.TotalSeconds)];
        wav.Samples.CopyTo(padded, 0);
        return new FileInputEndpoint(new WavAudio(padded, wav.SampleRate), Path.GetFileName(path));
    }

    private async Task StartRecordingAsync(Translator translator)
    {
        // --record-to takes precedence over --record. With neither set, nothing is recorded.
        var path = _options.RecordTo
            ?? (_options.Record ? Recordings.NewFilePath(_options.MyLanguage, _options.TheirLanguage, DateTimeOffset.Now) : null);
        if (path is not null)
        {
            await translator.StartRecordingAsync(path).ConfigureAwait(false);
            _writer.Line("recording to " + Path.GetFullPath(path));
        }
    }

    /// <summary>Waits for the bound time, or for q on standard input, or for cancellation
    /// (Ctrl+C), or for the run to end. Without --seconds the run ends only on Ctrl+C or q.</summary>
    private async Task WaitForStopAsync(CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A value of 0 seconds makes the delay complete at once, so the run stops straight after
        // starting.
        var time = _options.Seconds is { } seconds
            ? Task.Delay(TimeSpan.FromSeconds(seconds), stop.Token)
            : Task.Delay(Timeout.Infinite, stop.Token);
        // The run's result is part of the race, so a Failed state or a sign-out ends the wait
        // without Ctrl+C or q.
        var tasks = new Task[] { time, WaitForQAsync(), _ended.Task };
        await Task.WhenAny(tasks).ConfigureAwait(false);
        // This ends the delay task. The stdin thread is left blocked in its read.
        await stop.CancelAsync().ConfigureAwait(false);
    }

    /// <summary>Console.ReadLine on a thread of its own: there is no way to cancel a blocking
    /// read, and the thread dies with the process regardless.</summary>
    private static Task WaitForQAsync()
    {
        var typed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var input = new Thread(() =>
        {
            try
            {
                // A null line means end of input. The loop then ends without completing the task,
                // so closing stdin does not stop the run.
                while (Console.In.ReadLine() is { } line)
                {
                    // Surrounding spaces and case are ignored, so " Q " also stops the run. Any
                    // other line is skipped.
                    if (line.Trim().Equals("q", StringComparison.OrdinalIgnoreCase))
                    {
                        typed.TrySetResult();
                        return;
                    }
                }
            }
            catch (IOException)
            {
                // Standard input is gone; the run ends by other means.
            }
        })
        {
            // A background thread does not keep the process alive while it is blocked in ReadLine.
            IsBackground = true,
            Name = "dorlatix stdin",
        };
        input.Start();
        return typed.Task;
    }

    /// <summary>Writes each translator event as a status or transcript line.</summary>
    private void OnEvent(object? sender, TranslatorEvent translatorEvent)
    {
        // The handler is only attached to a Translator, so the sender is always one.
        var translator = (Translator)sender!;
        switch (translatorEvent)
        {
            case TranslatorEvent.StateChanged changed:
                _writer.Line($"state: {changed.State}" + (changed.Message is not null ? $" ({changed.Message})" : ""));
                if (changed.State is TranslatorState.Live or TranslatorState.Reconnecting)
                {
                    // The spoken file starts once the service is running, and again after a
                    // reconnect.
                    _micFile?.Open();
                }
                if (changed.State == TranslatorState.Failed)
                {
                    // The run exits with 1 once the state is Failed, even if the wait is still
                    // pending.
                    _ended.TrySetResult(Failure);
                }
                break;

            case TranslatorEvent.Transcript transcript:
                if (_options.Quiet)
                {
                    break;
                }

                var speaker = translator.Config.Label(transcript.Direction);
                if (transcript.Kind == TranscriptKind.Heard)
                {
                    _writer.Heard(transcript.Text, speaker);
                }
                else
                {
                    _writer.Said(transcript.Text, speaker);
                }
                break;

            case TranslatorEvent.Balance bal:
                // A repeated value is printed once.
                if (Interlocked.Exchange(ref _lastBalance, bal.SecondsRemaining) != bal.SecondsRemaining)
                {
                    _writer.Line($"dorlatix.balance {bal.SecondsRemaining} s");
                }
                break;

            case TranslatorEvent.FirstAudio first:
                _writer.Line(FormattableString.Invariant(
                    $"first audio [{translator.Config.Label(first.Direction)}]: {first.Latency.TotalSeconds:F2} s"));
                break;

            case TranslatorEvent.SignedOut:
                // Exit 2: the token was refused. This is a refusal, not a failure.
                _writer.Line("error: the relay rejected the token (4401); signed out");
                _ended.TrySetResult(Refused);
                break;

            case TranslatorEvent.DeviceLost lost:
                // Printed so headless runs and logs show what happened.
                _writer.Line("device lost [" + translator.Config.Label(lost.Direction) + "]; waiting for it to come back");
                break;

            case TranslatorEvent.DeviceRestarted restarted:
                _writer.Line("device restarted [" + translator.Config.Label(restarted.Direction) + "]");
                break;

            case TranslatorEvent.VirtualDevicesUnused unused:
                // What the call app should have picked.
                _writer.Line("call app: " +
                    "Dorlatix Microphone " + (unused.Microphone ? "unused" : "ok") +
                    ", Dorlatix Speaker " + (unused.Speaker ? "unused" : "ok"));
                break;
        }
    }

    private static string Banner(Translator t)
    {
        var config = t.Config;
        // The bound devices during a run; the configured endpoint names otherwise.
        var microphone = t.Microphone?.Name ?? config.MicrophoneEndpoint?.Name;
        var speaker = t.Speaker?.Name ?? config.SpeakerEndpoint?.Name;
        var auth = config.Credential is TranslationCredential.DorlatixToken
            ? $"relay {ApiOrigin.Current}"
            : "OpenAI (your own key)";
        string? virtualInput;
        string? virtualOutput;
        // Without the driver, the call app must select the opposite ends of the cables that the
        // translator writes to and reads from.
        if (!t.UsesDriver)
        {
            // Stand-in cables: the call app uses the other end of each cable.
            virtualInput = "CABLE Output";
            virtualOutput = "Hi-Fi Cable Input";
        }
        else
        {
            (virtualInput, virtualOutput) = (t.VirtualMicrophone?.Name, t.VirtualSpeaker?.Name);
        }
        var lines = new List<string>
        {
            "Dorlatix is translating:",
            $"  you  ({microphone}) --{config.Label(Direction.Outgoing)}--> {t.VirtualMicrophone?.Name}" +
                $"   <- the call app's microphone is {virtualInput}",
            $"  them ({t.VirtualSpeaker?.Name}) --{config.Label(Direction.Incoming)}--> {speaker}" +
                $"   <- the call app's speaker is {virtualOutput}",
            "  virtual devices: " + (t.UsesDriver
                ? "the Dorlatix Audio driver"
                : "stand-in cables"),
            "  via " + auth,
        };
        if (config.VoiceOverSettings is { } vo)
        {
            lines.Add(FormattableString.Invariant(
                $"  voice-over: original at {vo.IdleDb:F0} dB{(vo.DuckDb is { } d ? FormattableString.Invariant($", ducked to {d:F0} dB while translating") : " (constant)")}"));
        }
        return string.Join(Environment.NewLine, lines);
    }

    private static string Describe(StreamStatus s) =>
        $"stream {s.Role}: {s.Device}, " +
        (s.LowLatency is { } low
            ? FormattableString.Invariant($"LowLatencyActive={low}, {s.LatencyMilliseconds} ms")
            : s.LatencyMilliseconds is { } ms
                ? FormattableString.Invariant($"{ms} ms period")
                : "no device") +
        (s.Detail is null ? "" : ", " + s.Detail);
}
