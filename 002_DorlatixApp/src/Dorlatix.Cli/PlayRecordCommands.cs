/*
 * Runs the play, record and wav-info commands and prints a one-line report for each. Playback
 * reads a WAV file, resamples all of it up front into a ring buffer, and lets the render endpoint
 * pull packets from that buffer while the method polls until the buffer empties, playback fails or
 * cancellation is requested. Recording runs in the opposite direction: the capture endpoint pushes
 * frames into a ring buffer, the method waits for the requested duration or an early stop, and
 * then drains the buffer into a PCM16 file. Both report a failure through the endpoint's Stopped
 * event and return exit code 1.
 */
using Dorlatix.Core;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;

namespace Dorlatix.Cli;

/// <summary>Implements the playback, recording and WAV utility commands.</summary>
internal static class PlayRecordCommands
{
    /// <summary>
    /// Interval between checks of the playback queue while the render endpoint consumes it.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(50);
    /// <summary>Drain window left after the last sample is queued.</summary>
    private static readonly TimeSpan PlaybackTail = TimeSpan.FromMilliseconds(300);

    /// <summary>Plays an audio file through the selected output device.</summary>
    public static async Task<int> PlayAsync(DeviceTestOptions options, TextWriter output, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(output);
        Log.Verbose = options.Verbose;

        WavAudio wav = WavFile.Read(options.File);
        AudioDevice device = AudioDevices.Find(options.Device, AudioDeviceKind.Playback);
        using WasapiRenderEndpoint render = new(device);

        // Resample the whole (short) file up front, then stream it in render packets.
        SincResampler resampler = new(wav.SampleRate, render.SampleRate);
        // Room for the processed input plus whatever the resampler can still flush when it is
        // drained with no further input.
        float[] resampled = new float[resampler.MaxOutput(wav.Samples.Length) + resampler.MaxOutput(0)];
        int total = resampler.Process(wav.Samples, resampled);
        // Drain flushes the samples still held in the resampler so the end of the file is not cut
        // off, and writes them directly after the processed output.
        total += resampler.Drain(resampled.AsSpan(total));
        // The capacity is one more than the resampled length, so the whole signal is queued by a
        // single Write before playback starts.
        FloatRingBuffer queue = new(total + 1);
        queue.Write(resampled.AsSpan(0, total));

        Exception? failure = null;
        // The endpoint stores its error here, and the polling loop below reads it to end playback
        // early.
        render.Stopped += (_, e) => failure = e.Error;
        render.Render = buffer => queue.Read(buffer);
        render.Start();
        output.WriteLine(FormattableString.Invariant(
            $"playing {Path.GetFileName(options.File)} ({wav.Duration:F1} s at {wav.SampleRate:F0} Hz) into {render.Name}: {render.Format}, LowLatencyActive={render.LowLatencyActive}, latency {render.LatencyMilliseconds} ms{Reason(render.LowLatencyActive, render.LowLatencyUnavailableReason)}"));

        // The loop checks the token itself, and the delay is given CancellationToken.None.
        // Cancelling therefore ends the wait without an exception and still reaches the tail delay
        // and Stop.
        while (queue.Available > 0 && failure is null && !cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(Poll, CancellationToken.None).ConfigureAwait(false);
        }
        // Let the tail of the last packet play out before stopping.
        await Task.Delay(PlaybackTail, CancellationToken.None).ConfigureAwait(false);
        render.Stop();
        if (failure is not null)
        {
            output.WriteLine($"error: playback stopped: {failure.Message}");
            return 1;
        }
        output.WriteLine(FormattableString.Invariant(
            $"played {total / render.SampleRate:F1} s at {render.SampleRate:F0} Hz"));
        return 0;
    }

    /// <summary>Records the capture endpoint for a fixed duration into a PCM16 WAV file.</summary>
    public static async Task<int> RecordAsync(DeviceTestOptions options, TextWriter output, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(output);
        Log.Verbose = options.Verbose;

        AudioDevice device = AudioDevices.Find(options.Device, AudioDeviceKind.Recording);
        AudioDevice? echoReference = options.EchoReference is { } reference
            ? AudioDevices.Find(reference, AudioDeviceKind.Playback)
            : null;
        using WasapiCaptureEndpoint capture = new(device, new WasapiCaptureOptions(EchoReference: echoReference));
        // A few seconds of headroom, so a dawdling drainer never drops the captured tail.
        FloatRingBuffer queue = new((int)(capture.SampleRate * (options.Seconds + 2)));
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // that raises Stopped. TrySetResult keeps only the first stop.
        TaskCompletionSource<Exception?> stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
        capture.Stopped += (_, e) => stopped.TrySetResult(e.Error);
        capture.FramesAvailable = queue.Write;
        capture.Start();
        string refStatus = echoReference is null ? ""
            : $", echo cancellation {(capture.EchoCancellationActive ? "accepted" : "not supported (NotSupportedException; recording without it)")} with reference {echoReference.Name}";
        output.WriteLine(FormattableString.Invariant(
            $"recording {capture.Name} for {options.Seconds:F1} s: {capture.Format}, LowLatencyActive={capture.LowLatencyActive}, latency {capture.LatencyMilliseconds} ms{Reason(capture.LowLatencyActive, capture.LowLatencyUnavailableReason)}{refStatus}"));
        try
        {
            // Task.WhenAny does not throw when the cancelled delay completes it. A cancelled
            // recording still stops and saves what was captured.
            await Task.WhenAny(stopped.Task, Task.Delay(TimeSpan.FromSeconds(options.Seconds), cancellationToken)).ConfigureAwait(false);
        }
        finally
        {
            capture.Stop();
        }

        // Takes every queued sample, because the capture has already stopped.
        float[] recorded = queue.Drain(int.MaxValue);
        WavFile.WritePcm16(recorded, capture.SampleRate, options.Output);
        // Max on an empty sequence throws, so an empty recording gets a peak of 0.
        float peak = recorded.Length == 0 ? 0f : recorded.Max(Math.Abs);
        output.WriteLine(FormattableString.Invariant(
            $"recorded {recorded.Length / capture.SampleRate:F2} s at {capture.SampleRate:F0} Hz, level {Pcm16.Dbfs(recorded):F1} dBFS RMS, peak {(peak > 0 ? 20 * Math.Log10(peak) : Pcm16.SilenceDbfs):F1} dBFS -> {Path.GetFullPath(options.Output)}"));
        // The task completes only through the Stopped handler. The file is written even when
        // capture ended early, and the method then returns 1.
        if (stopped.Task.IsCompleted)
        {
            output.WriteLine($"error: capture stopped early: {stopped.Task.Result!.Message}");
            return 1;
        }

        return 0;
    }

    /// <summary>Prints the format and level of a PCM16 or float WAV file.</summary>
    public static int WavInfo(DeviceTestOptions options, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(output);
        WavAudio wav = WavFile.Read(options.File);
        // The same empty-sequence guard and peak conversion as in RecordAsync.
        float peak = wav.Samples.Length == 0 ? 0f : wav.Samples.Max(Math.Abs);
        output.WriteLine(FormattableString.Invariant(
            $"wav-info: {Path.GetFileName(options.File)} {wav.Duration:F2} s at {wav.SampleRate:F0} Hz, level {Pcm16.Dbfs(wav.Samples):F1} dBFS RMS, peak {(peak > 0 ? 20 * Math.Log10(peak) : Pcm16.SilenceDbfs):F1} dBFS"));
        return 0;
    }

    /// <summary>
    /// Adds the unavailability reason to the report only when low latency is not active.
    /// </summary>
    private static string Reason(bool lowLatency, string reason) =>
        lowLatency ? "" : $" (low latency unavailable: {reason})";
}
