/*
 * Translates a WAV file through a live translation session and reports how long the translation
 * took to arrive and what was received. The static entry resolves a credential and opens the file,
 * paced at real time or as fast as possible, and the instance then starts the session and waits
 * for it to be ready, to end, or to time out. Input frames are resampled to the wire rate,
 * collected into 100 ms chunks by Feed and sent as 16-bit PCM by Send. At end of file the
 * resampler tail and the partial chunk are flushed and silence follows until replies go quiet.
 * OnEvent records first-event timestamps and collects received audio, and Report turns these into
 * latency lines, an optional output WAV, a summary and the exit code.
 */
using System.Diagnostics;
using System.Globalization;
using Dorlatix.Core;
using Dorlatix.Core.Api;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;
using Dorlatix.Core.Translation;

namespace Dorlatix.Cli;

/// <summary>
/// Supervised translation of a WAV file: the file is fed to a translation session, paced at
/// real time unless unpaced, and the latency and translated audio received are reported.
/// </summary>
internal sealed class FileTestCommand
{
    public const int Success = 0;
    public const int Failure = 1;
    /// <summary>
    /// Returned when no credential is available or the relay rejects the token.
    /// </summary>
    public const int Refused = 2;

    private const int WireRate = TranslationSession.SampleRate;
    /// <summary>100 ms of audio at the wire rate.</summary>
    private const int ChunkSamples = WireRate / 10;
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Upper limit on trailing silence after the file ends.
    /// </summary>
    private static readonly TimeSpan TrailingWait = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Trailing silence also stops once this long has passed with no output audio or transcript
    /// from the session.
    /// </summary>
    private static readonly TimeSpan TrailingQuiet = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan ChunkDuration = TimeSpan.FromMilliseconds(100);
    /// <summary>Dbfs above which a chunk counts as speech for the latency figure.</summary>
    private const float SpeechDb = -50;

    private readonly FileTestOptions _options;
    private readonly TranscriptWriter _writer;
    /// <summary>
    /// Accumulates resampled samples until a full chunk is ready; _chunkCount is its fill level,
    /// and _pcm holds the same chunk encoded at two bytes per sample.
    /// </summary>
    private readonly float[] _chunk = new float[ChunkSamples];
    private readonly byte[] _pcm = new byte[ChunkSamples * 2];
    /// <summary>
    /// Asynchronous continuations keep code awaiting these tasks from running inline on the thread
    /// that raises the session event.
    /// </summary>
    private readonly TaskCompletionSource _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _terminal =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _endOfFile =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Guards _received and _balances, which OnEvent appends to and Report copies.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly List<float> _received = [];
    private readonly List<int> _balances = [];

    private int _chunkCount;
    private long _sentSamples;
    /// <summary>
    /// Stopwatch timestamps where 0 means the event has not happened yet; each is set once with
    /// CompareExchange against 0, except _lastDeltaAt, which is overwritten on every delta.
    /// </summary>
    private long _firstSpeechSentAt;
    private long _firstTranscriptAt;
    private long _firstWordAt;
    private long _firstAudioAt;
    private long _lastDeltaAt;
    private bool _exhausted;
    private int _exitCode;

    private FileTestCommand(FileTestOptions options, TextWriter output)
    {
        _options = options;
        _writer = new TranscriptWriter(output);
    }

    public static async Task<int> RunAsync(FileTestOptions options, TextWriter output, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(output);
        Log.Verbose = options.Verbose;
        var credential = await CliCredentials.ResolveOrReportAsync(options.Token, options.ApiKey, cancellationToken)
            .ConfigureAwait(false);
        if (credential is null)
            return Refused;

        FileInputEndpoint input;
        try
        {
            // An infinite rate reads the file without pacing; 1.0 delivers it at real time.
            input = new FileInputEndpoint(
                options.Input,
                options.Unpaced ? double.PositiveInfinity : 1.0);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or WavFormatException)
        {
            await Console.Error.WriteLineAsync("error: cannot read " + options.Input + ": " + exception.Message)
                .ConfigureAwait(false);
            return Failure;
        }

        using (input)
            return await new FileTestCommand(options, output).RunAsync(credential, input, cancellationToken)
                .ConfigureAwait(false);
    }

    private async Task<int> RunAsync(
        TranslationCredential credential,
        FileInputEndpoint input,
        CancellationToken cancellationToken)
    {
        var endpoint = credential is TranslationCredential.DorlatixToken ? "relay " + ApiOrigin.Current : "OpenAI (your own key)";
        Log.Info($"loaded {input.Name}: {input.Duration.TotalSeconds:F1} s at {input.SampleRate:F0} Hz; {endpoint}");

        var options = new TranslationOptions(_options.Target) { NoiseReduction = _options.NoiseReduction };
        var resampler = new SincResampler(input.SampleRate, WireRate);
        // Sized for the resampled output of one input frame of FrameDuration, rounded up.
        var resampled = new float[resampler.MaxOutput((int)Math.Ceiling(
            input.SampleRate * FileInputEndpoint.FrameDuration.TotalSeconds))];
        var session = new TranslationSession(credential, options, label: "file->" + _options.Target);
        try
        {
            session.EventRaised += OnEvent;
            input.FramesAvailable = frames =>
            {
                // Once the session has ended, further file frames are discarded.
                if (_terminal.Task.IsCompleted)
                    return;
                Feed(session, resampled.AsSpan(0, resampler.Process(frames, resampled)));
            };
            input.EndOfFile += (_, _) => _endOfFile.TrySetResult();

            session.Start();
            // Completes only when cancellation is requested, so the later wait also ends on
            // cancellation.
            var endless = Task.Delay(Timeout.Infinite, cancellationToken);

            await Task.WhenAny(_ready.Task, _terminal.Task, Task.Delay(ReadyTimeout, cancellationToken))
                .ConfigureAwait(false);
            // Neither ready nor ended nor cancelled means the 20 s wait ran out; if the session
            // ended or was cancelled before Ready, the file is never started.
            if (!_ready.Task.IsCompleted && !_terminal.Task.IsCompleted && !cancellationToken.IsCancellationRequested)
            {
                _writer.Line($"error: the session was not ready within {ReadyTimeout.TotalSeconds:F0} s");
                _exitCode = Failure;
            }
            else if (_ready.Task.IsCompleted)
            {
                // Audio starts flowing only after Ready, so nothing is sent before the session can
                // take it.
                input.Start();
                await Task.WhenAny(_endOfFile.Task, _terminal.Task, endless).ConfigureAwait(false);
                input.Stop();

                // The tail is flushed only when the file really ended; on cancellation or a
                // terminal event it is skipped.
                if (_endOfFile.Task.IsCompleted && !_terminal.Task.IsCompleted)
                {
                    // The resampler's held-back samples are fed first, then the partial chunk is
                    // sent as is.
                    Feed(session, resampled.AsSpan(0, resampler.Drain(resampled)));
                    Send(session, _chunk.AsSpan(0, _chunkCount));
                    await SendTrailingSilenceAsync(session, cancellationToken).ConfigureAwait(false);
                }
            }

            // Not cancellable, so the session is stopped cleanly even after the command was
            // cancelled.
            await session.StopAsync(CancellationToken.None).ConfigureAwait(false);
            _writer.EndLine();
            return Report(input);
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    /// <summary>
    /// Keeps silence flowing after the file so the last reply can arrive: stops after a fixed
    /// wait, or once replies have been quiet for a spell.
    /// </summary>
    private async Task SendTrailingSilenceAsync(TranslationSession session, CancellationToken cancellationToken)
    {
        // Quiet time is measured from whichever is later, the start of trailing silence or the
        // last delta, so replies from before the file ended do not count. With no replies it stops
        // after 1.5 s; with replies arriving steadily it stops at 4 s.
        var silence = new float[ChunkSamples];
        var started = Stopwatch.GetTimestamp();
        while (!_terminal.Task.IsCompleted && !cancellationToken.IsCancellationRequested)
        {
            var now = Stopwatch.GetTimestamp();
            if (Stopwatch.GetElapsedTime(started, now) >= TrailingWait
                || Stopwatch.GetElapsedTime(Math.Max(started, Interlocked.Read(ref _lastDeltaAt)), now) >= TrailingQuiet)
                break;
            Send(session, silence);
            // Waits one chunk's duration, or less if the session ends; a cancelled delay ends the
            // wait without throwing and the loop condition then exits.
            await Task.WhenAny(Task.Delay(ChunkDuration, cancellationToken), _terminal.Task)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Tops up the current chunk and sends it each time it fills. If ChunkSamples were 2400 with
    /// 2000 already held, a 1000-sample call would copy 400, send, and keep the remaining 600 as
    /// the start of the next chunk.
    /// </summary>
    private void Feed(TranslationSession session, ReadOnlySpan<float> samples)
    {
        while (!samples.IsEmpty)
        {
            var piece = Math.Min(samples.Length, ChunkSamples - _chunkCount);
            samples[..piece].CopyTo(_chunk.AsSpan(_chunkCount));
            _chunkCount += piece;
            samples = samples[piece..];
            if (_chunkCount == ChunkSamples)
                Send(session, _chunk);
        }
    }

    private void Send(TranslationSession session, ReadOnlySpan<float> samples)
    {
        // Reset before anything else, so a full send, the partial flush and silence chunks all
        // leave the accumulator empty.
        _chunkCount = 0;
        if (samples.IsEmpty)
            return;
        var length = Pcm16.Encode(samples, _pcm);
        // Marks the first chunk louder than SpeechDb as the start of speech for the latency
        // figure.
        if (Pcm16.Dbfs(samples) > SpeechDb)
            Interlocked.CompareExchange(ref _firstSpeechSentAt, Stopwatch.GetTimestamp(), 0);
        session.AppendAudio(_pcm.AsSpan(0, length));
        // Counts wire-rate samples for the sent duration in the summary.
        _sentSamples += samples.Length;
    }

    private void OnEvent(object? sender, SessionEvent sessionEvent)
    {
        // One timestamp per event, used for every field that event updates.
        var now = Stopwatch.GetTimestamp();
        switch (sessionEvent)
        {
            case SessionEvent.Ready:
                // TrySetResult succeeds only once, so "Live" is printed a single time even if
                // Ready is raised again.
                if (_ready.TrySetResult())
                    _writer.Line("Live");
                break;
            case SessionEvent.OutputAudio output:
                var samples = Pcm16.Decode(output.Pcm16);
                lock (_lock)
                    _received.AddRange(samples);
                if (Pcm16.Dbfs(samples) > SpeechDb)
                    Interlocked.CompareExchange(ref _firstAudioAt, now, 0);
                Interlocked.Exchange(ref _lastDeltaAt, now);
                break;
            case SessionEvent.OutputTranscript transcript:
                Interlocked.CompareExchange(ref _firstWordAt, now, 0);
                Interlocked.Exchange(ref _lastDeltaAt, now);
                _writer.Said(transcript.Text);
                break;
            case SessionEvent.InputTranscript transcript:
                Interlocked.CompareExchange(ref _firstTranscriptAt, now, 0);
                _writer.Heard(transcript.Text);
                break;
            case SessionEvent.Balance balance:
                lock (_lock)
                    _balances.Add(balance.SecondsRemaining);
                _writer.Line($"dorlatix.balance {balance.SecondsRemaining} s");
                break;
            case SessionEvent.Passthrough:
                // Running out of minutes ends the session but still counts as Success in the exit
                // code.
                _exhausted = true;
                _writer.Line("minutes exhausted (4402)");
                _terminal.TrySetResult();
                break;
            case SessionEvent.SignedOut:
                _exitCode = Refused;
                _writer.Line("error: the relay rejected the token (4401)");
                _terminal.TrySetResult();
                break;
            case SessionEvent.Failed failed:
                _exitCode = Failure;
                _writer.Line("error: " + failed.Message);
                _terminal.TrySetResult();
                break;
            case SessionEvent.Reconnecting reconnecting:
                _writer.Line($"reconnecting in {reconnecting.Delay.TotalSeconds:F0} s ({reconnecting.Reason})");
                break;
        }
    }

    private int Report(FileInputEndpoint input)
    {
        float[] received;
        int[] balances;
        lock (_lock)
        {
            received = [.. _received];
            balances = [.. _balances];
        }
        // Trailing samples below 0.003 in magnitude are dropped, so trimmed measures up to the
        // last audible sound and 0 means no audible reply arrived.
        var trimmed = received.Length;
        while (trimmed > 0 && Math.Abs(received[trimmed - 1]) < 0.003f)
            trimmed--;

        _writer.Line("first translated word after: " + After(_firstWordAt));
        _writer.Line("first audio after:           " + After(_firstAudioAt));
        _writer.Line(
            "dorlatix.balance values:        " + (balances.Length == 0 ? "none" : string.Join(", ", balances)));

        if (_options.Output is { } path)
        {
            WavFile.WritePcm16(received, WireRate, path);
            _writer.Line("wrote " + Path.GetFullPath(path));
        }

        // An error takes precedence over exhaustion, and exhaustion over the amount of audio
        // received.
        var outcome = _exitCode != 0 ? "failed" :
            _exhausted ? "minutes exhausted" :
            trimmed > 0 ? "ok" : "no translated speech";
        _writer.Line(string.Create(
            CultureInfo.InvariantCulture,
            $"summary: sent {_sentSamples / (double)WireRate:F1} s of {input.Duration.TotalSeconds:F1} s, received {received.Length / (double)WireRate:F1} s of audio ({trimmed / (double)WireRate:F1} s to the last sound), {outcome}"));
        // Any recorded error code wins; otherwise success needs exhausted minutes or some audible
        // translated audio.
        return _exitCode != 0 ? _exitCode :
            _exhausted || trimmed > 0 ? Success : Failure;
    }

    /// <summary>
    /// For example, a first input transcript at 1.00 s and a first translated word at 2.30 s give
    /// "1.30 s after speech was first transcribed"; "n/a" is shown when the event never happened or
    /// there is no starting point.
    /// </summary>
    private string After(long at)
    {
        // Measured from the first input transcript when it came no later than the event,
        // otherwise from the first speech sent.
        var transcribed = Interlocked.Read(ref _firstTranscriptAt);
        var fromTranscript = transcribed != 0 && transcribed <= at;
        var start = fromTranscript ? transcribed : Interlocked.Read(ref _firstSpeechSentAt);
        return at == 0 || start == 0
            ? "n/a"
            : string.Create(
                CultureInfo.InvariantCulture,
                $"{Stopwatch.GetElapsedTime(start, at).TotalSeconds:F2} s {(fromTranscript ? "after speech was first transcribed" : "after the first speech sent (level)")}");
    }
}
