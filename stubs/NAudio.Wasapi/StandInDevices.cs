// Stands in for the Windows audio service's endpoint list: the endpoints come from a device file
// (NAudio.Wasapi.devices.json beside the program, or the file DORLATIX_AUDIO_DEVICES names), and
// the Dorlatix Audio driver's two endpoints are listed while its stand-in serves, and changes to
// that file, to the driver's presence or calls to Add/Remove raise the notification clients' events.
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using NAudio.CoreAudioApi;

namespace NAudio.Wasapi.StandIn;

/// <summary>One endpoint of the device file.</summary>
public sealed record StandInEndpoint
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public DataFlow Flow { get; init; }

    public DeviceState State { get; init; } = DeviceState.Active;

    /// <summary>The endpoint's form factor as Windows reports it (1 speakers, 3 headphones, 4 microphone); null for none.</summary>
    public int? FormFactor { get; init; }

    public bool Default { get; init; }

    public bool DefaultForCalls { get; init; }

    public int Rate { get; init; } = 48000;

    public int Channels { get; init; } = 2;

    /// <summary>A playback endpoint's recording endpoint, which hears what is played here.</summary>
    public string? To { get; init; }

    /// <summary>How loud <see cref="To"/> hears it.</summary>
    public float Gain { get; init; } = 1;

    /// <summary>A WAV file a recording endpoint plays, looped; silence when null.</summary>
    public string? Play { get; init; }

    /// <summary>A WAV file a playback endpoint writes what it is given to.</summary>
    public string? Write { get; init; }
}

/// <summary>The endpoints the stand-in serves and the clients told of their changes.</summary>
public static class StandInDevices
{
    private const int ServiceNotRunning = unchecked((int)0x8889_0010);
    private static readonly Lock _lock = new();
    private static readonly List<MMDeviceNotificationClient> _clients = [];
    private static readonly List<StandInEndpoint> _added = [];
    private static readonly HashSet<string> _removed = [];
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private static IReadOnlyList<StandInEndpoint>? _fromFile;
    private static bool _driverServes;
    private static FileSystemWatcher? _watcher;

    /// <summary>The device file: DORLATIX_AUDIO_DEVICES, else the one shipped beside the program.</summary>
    public static string FilePath { get; } =
        Environment.GetEnvironmentVariable("DORLATIX_AUDIO_DEVICES") is { Length: > 0 } path
            ? Path.GetFullPath(path)
            : Path.Combine(AppContext.BaseDirectory, "NAudio.Wasapi.devices.json");

    /// <summary>Every endpoint in any state. Throws as the audio service does when the file cannot be read.</summary>
    public static IReadOnlyList<StandInEndpoint> Current
    {
        get
        {
            using (_lock.EnterScope())
            {
                if (_fromFile is null)
                {
                    try
                    {
                        _fromFile = Read();
                    }
                    catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
                    {
                        throw new COMException($"the audio device file {FilePath} could not be read: {e.Message}", ServiceNotRunning);
                    }
                    Watch();
                    _driverServes = DorlatixDriver.Watch(serves => Change(() => _driverServes = serves));
                }
                return [.. _fromFile.Concat(_added).Concat(_driverServes ? DorlatixDriver.Endpoints : [])
                    .Where(endpoint => !_removed.Contains(endpoint.Id))];
            }
        }
    }

    /// <summary>Adds an endpoint (or replaces the one with its id) and notifies the clients.</summary>
    public static void Add(StandInEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        Change(() =>
        {
            _removed.Remove(endpoint.Id);
            _added.RemoveAll(existing => existing.Id == endpoint.Id);
            _added.Add(endpoint);
        });
    }

    /// <summary>Removes an endpoint and notifies the clients.</summary>
    public static void Remove(string id) => Change(() =>
    {
        _added.RemoveAll(existing => existing.Id == id);
        _removed.Add(id);
    });

    internal static StandInEndpoint? Find(string id) => Current.FirstOrDefault(endpoint => endpoint.Id == id);

    internal static bool IsActive(string id) => Find(id) is { State: DeviceState.Active };

    internal static void Register(MMDeviceNotificationClient client)
    {
        using (_lock.EnterScope())
        {
            _clients.Add(client);
        }
    }

    internal static void Unregister(MMDeviceNotificationClient client)
    {
        using (_lock.EnterScope())
        {
            _clients.Remove(client);
        }
    }

    private static IReadOnlyList<StandInEndpoint> Read()
    {
        using var stream = File.OpenRead(FilePath);
        var file = JsonSerializer.Deserialize<DeviceFile>(stream, _json) ?? throw new JsonException("the file is empty");
        var folder = Path.GetDirectoryName(FilePath)!;
        return [.. file.Devices.Select(endpoint => endpoint with
        {
            Play = endpoint.Play is null ? null : Path.GetFullPath(endpoint.Play, folder),
            Write = endpoint.Write is null ? null : Path.GetFullPath(endpoint.Write, folder),
        })];
    }

    private static void Watch()
    {
        try
        {
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(FilePath)!, Path.GetFileName(FilePath));
            _watcher.Changed += (_, _) => Reload();
            _watcher.Created += (_, _) => Reload();
            _watcher.Renamed += (_, _) => Reload();
            _watcher.EnableRaisingEvents = true;
        }
        catch (IOException)
        {
            // Out of file watches: the endpoints then change only through Add and Remove.
        }
    }

    private static void Reload()
    {
        try
        {
            var endpoints = Read();
            Change(() => _fromFile = endpoints);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // A file caught half-written is read again on its next change.
        }
    }

    private static void Change(Action change)
    {
        IReadOnlyList<StandInEndpoint> before;
        IReadOnlyList<StandInEndpoint> after;
        MMDeviceNotificationClient[] clients;
        using (_lock.EnterScope())
        {
            before = Current;
            change();
            after = Current;
            clients = [.. _clients];
        }

        foreach (var client in clients)
        {
            foreach (var gone in before.Where(old => after.All(now => now.Id != old.Id)))
            {
                client.RaiseRemoved(gone.Id);
            }
            foreach (var now in after)
            {
                var old = before.FirstOrDefault(endpoint => endpoint.Id == now.Id);
                if (old is null)
                {
                    client.RaiseAdded(now.Id);
                }
                else if (old.State != now.State)
                {
                    client.RaiseStateChanged(now.Id, now.State);
                }
            }
            foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
            {
                foreach (var role in new[] { Role.Console, Role.Multimedia, Role.Communications })
                {
                    var was = DefaultOf(before, flow, role);
                    var @is = DefaultOf(after, flow, role);
                    if (was?.Id != @is?.Id)
                    {
                        client.RaiseDefaultChanged(flow, role, @is?.Id ?? "");
                    }
                }
            }
        }
    }

    internal static StandInEndpoint? DefaultOf(IEnumerable<StandInEndpoint> endpoints, DataFlow flow, Role role) =>
        endpoints.FirstOrDefault(endpoint => endpoint.Flow == flow
            && endpoint.State == DeviceState.Active
            && (role == Role.Communications ? endpoint.DefaultForCalls : endpoint.Default));

    private sealed record DeviceFile(IReadOnlyList<StandInEndpoint> Devices);
}
