using System.Runtime.InteropServices;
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
        // An empty candidate list gets its own wording, since listing no alternatives would read
        // as a broken message.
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
    public AudioDeviceBusyException(string? deviceName, Exception innerException)
        : base($"{deviceName ?? "the device"} is in use by another application in exclusive mode", innerException)
        => DeviceName = deviceName;

    public string? DeviceName { get; }
}

/// <summary>Windows is blocking this app's use of the microphone (Settings &gt; Privacy &gt; Microphone).</summary>
public sealed class MicrophoneAccessDeniedException : Exception
{
    /// <summary>The Settings page opened to fix it.</summary>
    public const string SettingsUri = "ms-settings:privacy-microphone";

    public MicrophoneAccessDeniedException(string? deviceName, Exception innerException)
        : base($"access to {deviceName ?? "the microphone"} was denied: turn on microphone access in Settings > Privacy > Microphone", innerException)
        => DeviceName = deviceName;

    public string? DeviceName { get; }
}

/// <summary>The device went away while it was in use.</summary>
public sealed class AudioDeviceLostException : Exception
{
    public AudioDeviceLostException(string? deviceName, Exception innerException)
        : base($"{deviceName ?? "the device"} was disconnected or reconfigured", innerException)
        => DeviceName = deviceName;

    public string? DeviceName { get; }
}

/// <summary>The device offers an audio format that cannot be handled.</summary>
public sealed class UnsupportedFormatException : Exception
{
    public UnsupportedFormatException(string? format)
        : base($"unsupported audio device format: {format}")
        => Format = format;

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
        // The debouncer is built before the try so the catch can always dispose it; the enumerator
        // and client may still be null there, hence the null-conditional disposes.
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
            // Only service failures are rewrapped; any other exception is rethrown unchanged after
            // the partial state is released.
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
        // The exchange makes a second or concurrent Dispose a no-op, so the handlers are unhooked
        // and the native objects released only once.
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
        // Exceptions stop here, so nothing thrown while triggering the debouncer reaches whoever
        // delivers the notification.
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
        // A throwing subscriber would stop the later handlers in the invocation list and escape
        // the debouncer's callback, so its exception is dropped here.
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

/// <summary>Which way an endpoint carries audio.</summary>
public enum AudioDeviceKind
{
    Playback,
    Recording,
}

/// <summary>
/// The active Windows audio endpoints, and the lookups the tools and the call make on them.
/// </summary>
public static class AudioDevices
{
    /// <summary>The device name that stands for the real device Windows uses for calls.</summary>
    private const string SystemDefaultName = "System default";

    /// <summary>Endpoint form factors that play into the room: speakers and display audio.</summary>
    private const int Speakers = 1, DigitalAudioDisplayDevice = 9;

    /// <summary>Words in the names of the virtual devices, as endpoint names and as adapter names.</summary>
    private static readonly string[] VirtualMarkers = ["CABLE Input", "CABLE Output", "VB-Audio", "Dorlatix"];

    /// <summary>
    /// HRESULTs that mean the audio service, not a device, failed: AUDCLNT_E_SERVICE_NOT_RUNNING,
    /// the service disabled, its RPC server gone or the call dropped, the COM server failing to
    /// start, and the enumerator class not registered.
    /// </summary>
    private static readonly int[] ServiceFailures =
    [
        unchecked((int)0x8889_0010),
        unchecked((int)0x8007_0422),
        unchecked((int)0x8007_06BA),
        unchecked((int)0x8007_06BE),
        unchecked((int)0x8001_0108),
        unchecked((int)0x8008_0005),
        unchecked((int)0x8004_0154),
    ];

    /// <summary>Every active endpoint, playback first, with its default roles.</summary>
    /// <exception cref="AudioServiceUnavailableException">The Windows audio service did not answer.</exception>
    public static IReadOnlyList<AudioDevice> List()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var devices = new List<AudioDevice>();
            // Render is enumerated first, which is what puts playback ahead of recording in the
            // result.
            foreach (var (flow, kind) in new[] { (DataFlow.Render, AudioDeviceKind.Playback), (DataFlow.Capture, AudioDeviceKind.Recording) })
            {
                // Defaults are read per flow before enumerating; when a flow has no default the id
                // is null, so no endpoint of that flow is flagged.
                var console = DefaultId(enumerator, flow, Role.Console);
                var calls = DefaultId(enumerator, flow, Role.Communications);
                using var endpoints = enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active);
                foreach (var endpoint in endpoints)
                {
                    // Each endpoint is disposed as soon as its id and name are copied into the
                    // record.
                    using (endpoint)
                    {
                        var name = endpoint.FriendlyName;
                        devices.Add(new AudioDevice(endpoint.ID, name, kind, endpoint.ID == console, endpoint.ID == calls, IsVirtualName(name)));
                    }
                }
            }
            return devices;
        }
        catch (Exception e) when (IsAudioServiceFailure(e))
        {
            throw new AudioServiceUnavailableException(
                $"could not list audio devices: the Windows audio service did not answer ({e.Message})", e);
        }
    }

    /// <summary>The active endpoints of one kind.</summary>
    public static IReadOnlyList<AudioDevice> List(AudioDeviceKind kind) => [.. List().Where(device => device.Kind == kind)];

    /// <summary>
    /// Resolves what the user typed: <c>"System default"</c> (see <see cref="SystemDefault"/>), an
    /// endpoint id, an exact name (with or without the adapter in parentheses) or a part of a name
    /// that only one endpoint has.
    /// </summary>
    /// <exception cref="AudioDeviceNotFoundException">Nothing matches.</exception>
    /// <exception cref="AmbiguousAudioDeviceException">More than one endpoint matches.</exception>
    public static AudioDevice Find(string query, AudioDeviceKind kind)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(query);
        var devices = List(kind);
        // "System default" is checked before any name lookup, so an endpoint literally named that
        // is reachable only by its id.
        if (string.Equals(query.Trim(), SystemDefaultName, StringComparison.OrdinalIgnoreCase))
        {
            return RealDefault(devices, kind) ?? throw new AudioDeviceNotFoundException(query, devices);
        }

        // Exact matches win over substrings: with "Mic" and "Mic 2" present, "Mic" finds the first
        // alone instead of being ambiguous.
        var exact = Exact(devices, query);
        // The substring fallback is used only when no exact tier matched, and it also has to be
        // unique.
        return Single(query, exact.Count > 0
            ? exact
            : [.. devices.Where(device => device.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))], devices);
    }

    /// <summary>
    /// The one endpoint among <paramref name="devices"/> with the id or the exact name
    /// <paramref name="name"/>. A virtual device's name is fixed, so no part of a name is taken:
    /// "CABLE Input" must not find "Hi-Fi Cable Input".
    /// </summary>
    /// <exception cref="AudioDeviceNotFoundException">Nothing matches.</exception>
    /// <exception cref="AmbiguousAudioDeviceException">More than one endpoint matches.</exception>
    public static AudioDevice FindVirtual(IReadOnlyList<AudioDevice> devices, string name)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // No substring fallback here, unlike Find: only the id, the full name or the name without
        // its adapter can match.
        return Single(name, Exact(devices, name), devices);
    }

    /// <summary>
    /// The real (not virtual) device of <paramref name="kind"/> that stands for "the default": the
    /// default for calls, else the console default, else the first real device; null when there is none.
    /// </summary>
    public static AudioDevice? RealDefault(IReadOnlyList<AudioDevice> devices, AudioDeviceKind kind)
    {
        ArgumentNullException.ThrowIfNull(devices);
        var real = devices.Where(device => device.Kind == kind && !device.IsVirtual).ToList();
        // The communications default is preferred over the console default, and virtual devices
        // are never picked even when Windows has made one a default.
        return real.FirstOrDefault(device => device.IsDefaultForCalls)
            ?? real.FirstOrDefault(device => device.IsDefault)
            ?? real.FirstOrDefault();
    }

    /// <summary>What "System default" resolves to now: <see cref="RealDefault"/> over the active endpoints.</summary>
    public static AudioDevice? SystemDefault(AudioDeviceKind kind) => RealDefault(List(kind), kind);

    /// <summary>Whether the endpoint plays into the room (speakers, display audio) rather than into ears or a cable.</summary>
    public static bool IsLoudspeaker(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(id);
            var properties = device.Properties;
            // A missing form-factor property counts as not a loudspeaker, as does a COM or service
            // failure below; any other exception propagates.
            return properties.Contains(PropertyKeys.PKEY_AudioEndpoint_FormFactor)
                && Convert.ToInt32(properties[PropertyKeys.PKEY_AudioEndpoint_FormFactor].Value) is Speakers or DigitalAudioDisplayDevice;
        }
        catch (Exception e) when (e is COMException || IsAudioServiceFailure(e))
        {
            return false;
        }
    }

    /// <summary>Whether <paramref name="e"/> says the Windows audio service, rather than a device, failed.</summary>
    public static bool IsAudioServiceFailure(Exception e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // A type-initialization failure is judged by its inner exception, recursively, so a static
        // constructor that failed on the audio service still counts.
        return e switch
        {
            InvalidComObjectException or PlatformNotSupportedException or DllNotFoundException => true,
            COMException com => ServiceFailures.Contains(com.HResult),
            TypeInitializationException { InnerException: { } inner } => IsAudioServiceFailure(inner),
            _ => false,
        };
    }

    /// <summary>Whether a device or adapter name is one of the virtual devices (VB-CABLE, Hi-Fi Cable, Dorlatix).</summary>
    public static bool IsVirtualName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Any marker anywhere in the name, in any case, marks it virtual, so an adapter name alone
        // is enough.
        return VirtualMarkers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    private static string? DefaultId(MMDeviceEnumerator enumerator, DataFlow flow, Role role)
    {
        if (!enumerator.TryGetDefaultAudioEndpoint(flow, role, out var device))
        {
            return null;
        }

        using (device)
        {
            return device.ID;
        }
    }

    /// <summary>The device with the id, else those with the name, else those whose name before the adapter in parentheses it is.</summary>
    private static List<AudioDevice> Exact(IReadOnlyList<AudioDevice> devices, string query)
    {
        query = query.Trim();
        // Tiers are tried in order and the first non-empty one wins, so an id match beats a device
        // whose name equals that id.
        Func<AudioDevice, string>[] keys = [device => device.Id, device => device.Name, device => Label(device.Name)];
        return keys
            .Select(key => devices.Where(device => string.Equals(key(device), query, StringComparison.OrdinalIgnoreCase)).ToList())
            .FirstOrDefault(matches => matches.Count > 0) ?? [];
    }

    /// <summary>"CABLE Input (VB-Audio Virtual Cable)" without " (VB-Audio Virtual Cable)".</summary>
    private static string Label(string name)
    {
        var adapter = name.LastIndexOf(" (", StringComparison.Ordinal);
        // The split needs a " (" after the first character and a closing ")" at the end;
        // "Speakers" and "(Mic)" come back unchanged.
        return adapter > 0 && name.EndsWith(')') ? name[..adapter] : name;
    }

    /// <summary>
    /// Zero matches report every candidate, while several report only the matches, each with its id
    /// to pick from.
    /// </summary>
    private static AudioDevice Single(string query, List<AudioDevice> matches, IReadOnlyList<AudioDevice> candidates) =>
        matches.Count switch
        {
            1 => matches[0],
            0 => throw new AudioDeviceNotFoundException(query, candidates),
            _ => throw new AmbiguousAudioDeviceException(query, matches),
        };
}
