/*
 * Shared helpers for the capture and render endpoints: they open an endpoint by id after checking
 * its kind, run builders with no current synchronization context, translate device exceptions,
 * bound the wait for a recorder to stop and raise Stopped off the audio thread.
 */
using System.Threading;
using NAudio.CoreAudioApi;

namespace Dorlatix.Core.Audio;

/// <summary>
/// Helpers shared by the WASAPI endpoints: opening a device of the expected kind, building with
/// the synchronization context cleared, mapping WASAPI errors to the program's own exceptions and
/// raising <c>Stopped</c> on the thread pool.
/// </summary>
internal static class WasapiSupport
{
    /// <summary>
    /// MMCSS task name passed to both builders for the audio thread's priority.
    /// </summary>
    internal const string MmcssTask = "Pro Audio";
    private const int AccessDenied = unchecked((int)0x8007_0005);
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(2);

    public static MMDevice Open(AudioDevice device, AudioDeviceKind kind)
    {
        ArgumentNullException.ThrowIfNull(device);

        // A kind mismatch throws ArgumentException before any device is opened; the enumerator is
        // disposed once the device is returned.
        if (device.Kind != kind)
        {
            throw new ArgumentException($"{device.Name} is a {device.Kind} endpoint, not {kind}", nameof(device));
        }

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.GetDevice(device.Id);
        }
        catch (Exception error) when (Map(error, device) is { } mapped)
        {
            throw mapped;
        }
    }

    public static T WithoutSynchronizationContext<T>(Func<T> build)
    {
        // The current context is cleared while build runs, and the previous one is restored
        // afterwards, even when build throws.
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            return build();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>The program's exception for a device error, or null to rethrow as-is.</summary>
    public static Exception? Map(Exception e, AudioDevice device) => e switch
    {
        AudioDeviceInUseException => new AudioDeviceBusyException(device.Name, e),
        AudioDeviceDisconnectedException => new AudioDeviceLostException(device.Name, e),
        UnauthorizedAccessException
            => device.Kind is AudioDeviceKind.Recording
                ? new MicrophoneAccessDeniedException(device.Name, e)
                : null,
        System.Runtime.InteropServices.COMException { HResult: AccessDenied } when device.Kind is AudioDeviceKind.Recording
            => new MicrophoneAccessDeniedException(device.Name, e),
        _ => null,
    };

    public static void AwaitStopped(ManualResetEventSlim stopped)
    {
        // The result of Wait is ignored, so after two seconds the caller continues whether or not
        // the stop was signaled.
        stopped.Wait(StopTimeout);
    }

    public static void RaiseStopped(
        object? sender,
        EventHandler<EndpointStoppedEventArgs>? handler,
        Exception error)
    {
        // With no subscribers, nothing is queued.
        if (handler is null)
        {
            return;
        }

        // The handler runs on a pool thread, so the audio thread never waits on subscriber code;
        // the static lambda receives handler, sender and error through the tuple and captures
        // nothing.
        ThreadPool.QueueUserWorkItem(
            static state => state.Item1(state.Item2, new EndpointStoppedEventArgs(state.Item3)),
            (handler, sender, error),
            preferLocal: false);
    }
}
