/*
 * Runs two-way local translation from the terminal. The static entry resolves a credential, then
 * an instance builds a TranslatorConfig, starts a Playground and waits. Translator events arrive
 * through OnEvent, which prints transcripts and status lines and may settle the shared _ended
 * source with an exit code. The wait ends when the optional duration elapses, Ctrl+C is pressed or
 * _ended completes. The playground is then stopped and disposed, and whichever exit code reached
 * _ended first is returned.
 */
using System.Globalization;
using Dorlatix.Core;
using Dorlatix.Core.Api;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Translation;

namespace Dorlatix.Cli;

/// <summary>Two-way local translation between two real hardware endpoints.</summary>
/// <remarks>
/// The translation itself lives in <see cref="Playground"/>; this class adds only what is specific to a terminal.
/// </remarks>
internal sealed class PlaygroundCommand(PlaygroundOptions options, TextWriter output)
{
    private readonly PlaygroundOptions _options = options;
	private readonly TranscriptWriter _writer = new(output);
    /// <summary>
    /// Continuations run asynchronously, so a TrySetResult made from an event handler does not run
    /// the waiting code inline on the translator's thread.
    /// </summary>
    private readonly TaskCompletionSource<int> _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Starts at -1 so the first balance event prints. After that, a line prints only when the
    /// value changes: 120, 120, 119 prints 120 and then 119.
    /// </summary>
    private int _lastBalance = -1;
    /// <summary>
    /// Set only after StartAsync returns, so an Idle state raised during startup does not end the
    /// run. It is volatile because OnEvent reads it from the event thread.
    /// </summary>
    private volatile bool _started;

    /// <summary>Runs the playground until the duration elapses, Ctrl+C, or the relay rejects the token.</summary>
    /// <param name="options">The parsed options.</param>
    /// <param name="output">Where transcripts and status lines go (standard out).</param>
    /// <param name="cancellationToken">Cancelled by Ctrl+C.</param>
    /// <returns>A process exit code.</returns>
	public static async Task<int> RunAsync(
        PlaygroundOptions options,
        TextWriter output,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(output);
        Log.Verbose = options.Verbose;

        var credential = await CliCredentials.ResolveOrReportAsync(options.Token, options.ApiKey, cancellationToken).ConfigureAwait(false);
        // A null credential gives exit code 2 without building a playground.
        return credential is null
            ? 2
            : await new PlaygroundCommand(options, output).RunAsync(credential, cancellationToken).ConfigureAwait(false);
    }

    private async Task<int> RunAsync(TranslationCredential credential, CancellationToken cancellationToken)
    {
        // Several command-line switches are negations, so each one is inverted here:
        // --no-echo-cancellation style flags turn the feature off.
        var config = new TranslatorConfig(credential, _options.From, _options.To)
        {
            Microphone = _options.Microphone,
            Speaker = _options.Speaker,
            EchoCancellation = !_options.NoEchoCancellation,
            NoiseReduction = _options.NoiseReduction,
            TranscribeInput = !_options.NoInputTranscripts,
            SilenceGate = !_options.NoSilenceGate,
        };
        Playground playground;
        try
        {
            playground = new Playground(config);
        }
        catch (TranslatorSetupException setupError)
        {
            await Console.Error.WriteLineAsync("error: " + setupError.Message).ConfigureAwait(false);
            return 1;
        }

        // Disposing the playground happens after StopAsync below, once the block exits.
        await using (playground.ConfigureAwait(false))
        {
            playground.EventRaised += OnEvent;
            var billing = credential is TranslationCredential.DorlatixToken ? "relay " + ApiOrigin.Current : "OpenAI (your own key)";
			_writer.Line($"playground: {playground.Microphone?.Name} --{config.Label(Direction.Outgoing)}--> {playground.Speaker?.Name} via {billing}");

            try
            {
                await playground.StartAsync(cancellationToken).ConfigureAwait(false);
                _started = true;
				_writer.Line("echo cancellation: " + (playground.EchoCancellationActive ? "on" : "off (use headphones)"));
				_writer.Line("running; press Ctrl+C to stop");
                await WaitForStopAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is TranslatorSetupException
                or AudioDeviceNotFoundException
                or AmbiguousAudioDeviceException
                or AudioDeviceBusyException
                or AudioDeviceLostException
                or MicrophoneAccessDeniedException
                or UnsupportedFormatException
                or AudioServiceUnavailableException)
            {
				_writer.Line("error: " + error.Message);
                _ended.TrySetResult(1);
            }

            // Passes CancellationToken.None so that stopping still runs after Ctrl+C has already
            // cancelled the caller's token.
            await playground.StopAsync(CancellationToken.None).ConfigureAwait(false);
			_writer.EndLine();
        }

        // This takes effect only if nothing settled _ended earlier. For example, after SignedOut
        // has set 2, this call is ignored and 2 is returned.
        _ended.TrySetResult(0);
        return await _ended.Task.ConfigureAwait(false);
    }

    private async Task WaitForStopAsync(CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // With no --seconds value the delay is infinite, so only Ctrl+C or _ended can end the
        // wait.
        var wait = _options.Seconds is { } seconds ? TimeSpan.FromSeconds(seconds) : Timeout.InfiniteTimeSpan;
        // WhenAny completes without throwing even when Ctrl+C cancels the delay.
        await Task.WhenAny(Task.Delay(wait, stop.Token), _ended.Task).ConfigureAwait(false);
        // Cancels the linked source so that a still-pending infinite or long delay is released
        // when _ended won.
        await stop.CancelAsync().ConfigureAwait(false);
    }

    private void OnEvent(object? sender, TranslatorEvent translatorEvent)
    {
        switch (translatorEvent)
        {
            case TranslatorEvent.StateChanged change:
            {
                var detail = change.Message is null ? "" : " (" + change.Message + ")";
				_writer.Line($"state: {change.State}{detail}");
                // Failed ends the run with code 1. OutOfMinutes only prints a line and does not
                // settle _ended itself.
                if (change.State == TranslatorState.Failed)
                {
                    _ended.TrySetResult(1);
                }
                else if (change.State == TranslatorState.OutOfMinutes)
                {
					_writer.Line("no minutes left; the playground stops");
                }
                else if (change.State == TranslatorState.Idle && _started)
                {
                    _ended.TrySetResult(0);
                }

                break;
            }
            // This case must precede the general Transcript case, because the first matching
            // pattern wins. Every other transcript kind is printed as said.
            case TranslatorEvent.Transcript { Kind: TranscriptKind.Heard } transcript:
				_writer.Heard(transcript.Text);
                break;
            case TranslatorEvent.Transcript transcript:
				_writer.Said(transcript.Text);
                break;
            case TranslatorEvent.Balance balance:
                if (Interlocked.Exchange(ref _lastBalance, balance.SecondsRemaining) != balance.SecondsRemaining)
                {
					_writer.Line($"dorlatix.balance {balance.SecondsRemaining} s");
                }
                break;
            case TranslatorEvent.FirstAudio firstAudio:
				_writer.Line(string.Create(CultureInfo.InvariantCulture, $"first audio: {firstAudio.Latency.TotalSeconds:F2} s"));
                break;
            case TranslatorEvent.SignedOut:
				_writer.Line("error: the relay rejected the token (4401); signed out");
                // Exit code 2 matches the missing-credential result in RunAsync.
                _ended.TrySetResult(2);
                break;
        }
    }
}
