// Stands in for NAudio.Wasapi's device enumeration (NAudio.CoreAudioApi): the endpoints, their
// defaults and properties, and the notification client, served from StandInDevices.
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using NAudio.Wasapi.StandIn;

namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render,
    Capture,
    All,
}

public enum Role
{
    Console,
    Multimedia,
    Communications,
}

[Flags]
public enum DeviceState
{
    Active = 1,
    Disabled = 2,
    NotPresent = 4,
    Unplugged = 8,
    All = 15,
}

[Flags]
public enum AudioClientBufferFlags
{
    None = 0,
    DataDiscontinuity = 1,
    Silent = 2,
    TimestampError = 4,
}

public enum AudioStreamCategory
{
    Other = 0,
    Communications = 3,
}

/// <summary>A failed call into the audio service, with its HRESULT.</summary>
public class CoreAudioException(string message, int hresult) : COMException(message, hresult);

/// <summary>The endpoint is held in exclusive mode by another process.</summary>
public sealed class AudioDeviceInUseException(int hresult)
    : CoreAudioException("the device is in use by another application", hresult);

/// <summary>The endpoint went away or was reconfigured while a stream was open on it.</summary>
public sealed class AudioDeviceDisconnectedException(int hresult)
    : CoreAudioException("the device was disconnected", hresult);

public readonly record struct PropertyKey(Guid FormatId, int PropertyId);

public static class PropertyKeys
{
    public static readonly PropertyKey PKEY_AudioEndpoint_FormFactor =
        new(new Guid("1da5d803-d492-4edd-8c23-e0c0ffee7f0e"), 0);
}

public readonly record struct PropertyStoreProperty(PropertyKey Key, object Value);

/// <summary>An endpoint's properties; only the form factor is held.</summary>
public sealed class PropertyStore(IReadOnlyDictionary<PropertyKey, object> values)
{
    public PropertyStoreProperty this[PropertyKey key] => new(key, values[key]);

    public bool Contains(PropertyKey key) => values.ContainsKey(key);
}

/// <summary>One endpoint as it was when it was looked up.</summary>
public sealed class MMDevice : IDisposable
{
    internal MMDevice(StandInEndpoint endpoint) => Endpoint = endpoint;

    internal StandInEndpoint Endpoint { get; }

    public string ID => Endpoint.Id;

    public string FriendlyName => Endpoint.Name;

    public DataFlow DataFlow => Endpoint.Flow;

    public DeviceState State => Endpoint.State;

    public PropertyStore Properties => new(Endpoint.FormFactor is { } formFactor
        ? new Dictionary<PropertyKey, object> { [PropertyKeys.PKEY_AudioEndpoint_FormFactor] = (uint)formFactor }
        : []);

    public void Dispose()
    {
    }
}

public sealed class MMDeviceCollection(IReadOnlyList<MMDevice> devices) : IEnumerable<MMDevice>, IDisposable
{
    public int Count => devices.Count;

    public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }
}

/// <summary>Reaches the endpoints; constructing it fails as the audio service does when the device file cannot be read.</summary>
public sealed class MMDeviceEnumerator : IDisposable
{
    private const int NotFound = unchecked((int)0x8007_0490);

    public MMDeviceEnumerator() => _ = StandInDevices.Current;

    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
        new([.. StandInDevices.Current
            .Where(endpoint => (dataFlow == DataFlow.All || endpoint.Flow == dataFlow) && (endpoint.State & dwStateMask) != 0)
            .Select(endpoint => new MMDevice(endpoint))]);

    public bool TryGetDefaultAudioEndpoint(DataFlow dataFlow, Role role, [NotNullWhen(true)] out MMDevice? device)
    {
        var endpoint = StandInDevices.DefaultOf(StandInDevices.Current, dataFlow, role);
        device = endpoint is null ? null : new MMDevice(endpoint);
        return device is not null;
    }

    public MMDevice GetDevice(string id) =>
        StandInDevices.Find(id) is { } endpoint
            ? new MMDevice(endpoint)
            : throw new COMException("Element not found.", NotFound);

    public MMDeviceNotificationClient CreateNotificationClient(bool useSynchronizationContext = true) => new();

    public void Dispose()
    {
    }
}

public class DeviceNotificationEventArgs(string deviceId) : EventArgs
{
    public string DeviceId { get; } = deviceId;
}

public sealed class DeviceStateChangedEventArgs(string deviceId, DeviceState newState) : DeviceNotificationEventArgs(deviceId)
{
    public DeviceState NewState { get; } = newState;
}

public sealed class DefaultDeviceChangedEventArgs(DataFlow flow, Role role, string deviceId) : DeviceNotificationEventArgs(deviceId)
{
    public DataFlow Flow { get; } = flow;

    public Role Role { get; } = role;
}

/// <summary>Raises the endpoint changes until it is disposed.</summary>
public sealed class MMDeviceNotificationClient : IDisposable
{
    internal MMDeviceNotificationClient() => StandInDevices.Register(this);

    public event EventHandler<DeviceNotificationEventArgs>? DeviceAdded;

    public event EventHandler<DeviceNotificationEventArgs>? DeviceRemoved;

    public event EventHandler<DeviceStateChangedEventArgs>? DeviceStateChanged;

    public event EventHandler<DefaultDeviceChangedEventArgs>? DefaultDeviceChanged;

    public void Dispose() => StandInDevices.Unregister(this);

    internal void RaiseAdded(string id) => DeviceAdded?.Invoke(this, new(id));

    internal void RaiseRemoved(string id) => DeviceRemoved?.Invoke(this, new(id));

    internal void RaiseStateChanged(string id, DeviceState state) => DeviceStateChanged?.Invoke(this, new(id, state));

    internal void RaiseDefaultChanged(DataFlow flow, Role role, string id) => DefaultDeviceChanged?.Invoke(this, new(flow, role, id));
}
