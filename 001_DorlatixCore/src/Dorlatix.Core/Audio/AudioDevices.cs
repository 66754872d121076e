using NAudio.CoreAudioApi;

namespace Dorlatix.Core.Audio;

/// <summary>No active endpoint matched what the user asked for.</summary>
public sealed class AudioDeviceNotFoundException(string query, IReadOnlyList<AudioDevice> candidates)
    : Exception(Describe(query, candidates))
{
    public string Query { get; } = query;

    public IReadOnlyList<AudioDevice> Candidates { get; } = candidates;

    private static string Describe(string query, IReadOnlyList<AudioDevice> candidates)
    {
        if (candidates.Count == 0)
        {
            return $"no audio device matches \"{query}\": there are no active endpoints of that kind";
        }
        return $"no audio device matches \"{query}\". Available:\n  "
            + string.Join("\n  ", candidates.Select(device => device.Name));
    }
}

/// <summary>A name matched more than one endpoint; only the endpoint id can tell them apart.</summary>
public sealed class AmbiguousAudioDeviceException(string query, IReadOnlyList<AudioDevice> matches)
    : Exception($"\"{query}\" matches several devices; pass the endpoint id instead:\n  "
        + string.Join("\n  ", matches.Select(device => $"{device.Name} [{device.Id}]")))
{
    public string Query { get; } = query;

    public IReadOnlyList<AudioDevice> Matches { get; } = matches;
}

/// <summary>Something tried to act on the Windows audio service and it did not answer.</summary>
public sealed class AudioServiceUnavailableException(string message, Exception innerException)
    : Exception(message, innerException);

/// <summary>The device is held in exclusive mode by another process.</summary>
public sealed class AudioDeviceBusyException : Exception
{
    public string? DeviceName { get; }
}

/// <summary>Windows is blocking this app's use of the microphone (Settings &gt; Privacy &gt; Microphone).</summary>
public sealed class MicrophoneAccessDeniedException : Exception
{
    /// <summary>The Settings page opened to fix it.</summary>
    public const string SettingsUri = "ms-settings:privacy-microphone";

    public string? DeviceName { get; }
}

/// <summary>The device went away while it was in use.</summary>
public sealed class AudioDeviceLostException : Exception
{
    public string? DeviceName { get; }
}

/// <summary>The device offers an audio format that cannot be handled.</summary>
public sealed class UnsupportedFormatException : Exception
{
    public string? Format { get; }
}

/// <summary>The reason a capture wound down without reaching its window, for callers that need
/// to distinguish "device went away" from any other failure.</summary>
public sealed class EndpointStoppedEventArgs : EventArgs
{
    public EndpointStoppedEventArgs(Exception error) => Error = error;

    public Exception Error { get; }

    public bool DeviceLost => Error is AudioDeviceLostException;
}

/// <summary>
/// Watches the Windows audio device topology. Notifications arrive in bursts, so
/// <see cref="Changed"/> is debounced: it fires once, <see cref="DebounceWindow"/> after the
/// last of them.
/// </summary>
public sealed class AudioDeviceObserver : IDisposable
{
    /// <summary>How long the notifications must stay quiet before <see cref="Changed"/> fires.</summary>
    public static readonly TimeSpan DebounceWindow = TimeSpan.FromMilliseconds(300);

    private readonly MMDeviceEnumerator _enumerator;
    private readonly MMDeviceNotificationClient _client;
    private readonly Debouncer _debouncer;
    private int _disposed;

    public AudioDeviceObserver(TimeProvider? timeProvider = null)
    {
        _debouncer = new Debouncer(DebounceWindow, RaiseChanged, timeProvider ?? TimeProvider.System);
        try
        {
            _enumerator = new MMDeviceEnumerator();
            _client = _enumerator.CreateNotificationClient(false);
            _client.DeviceAdded += OnNotification;
            _client.DeviceRemoved += OnNotification;
            _client.DeviceStateChanged += OnNotification;
            _client.DefaultDeviceChanged += OnNotification;
        }
        catch (Exception e)
        {
            _client?.Dispose();
            _enumerator?.Dispose();
            _debouncer.Dispose();
            if (AudioDevices.IsAudioServiceFailure(e))
            {
                throw new AudioServiceUnavailableException(
                    $"could not watch audio devices: the Windows audio service did not answer ({e.Message})", e);
            }
            throw;
        }
    }

    public event EventHandler? Changed;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        _client.DeviceAdded -= OnNotification;
        _client.DeviceRemoved -= OnNotification;
        _client.DeviceStateChanged -= OnNotification;
        _client.DefaultDeviceChanged -= OnNotification;
        _client.Dispose();
        _enumerator.Dispose();
        _debouncer.Dispose();
    }

    private void OnNotification(object? sender, EventArgs e)
    {
        try
        {
            _debouncer.Trigger();
        }
        catch (Exception)
        {
        }
    }

    private void RaiseChanged()
    {
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// One audio endpoint as the tools report it: the <c>--list-devices</c> row, and the unit a
/// <c>--device</c> option resolves to.
///
/// <paramref name="Id"/> is the endpoint id rather than the friendly name. Names repeat, and a
/// name that matches two devices cannot be acted on, so the id is the exact form and the name is
/// convenience on top of it.
/// </summary>
public sealed record AudioDevice(
    string Id,
    string Name,
    AudioDeviceKind Kind,
    bool IsDefault,
    bool IsDefaultForCalls,
    bool IsVirtual);
