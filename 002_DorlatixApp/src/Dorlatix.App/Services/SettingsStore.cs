using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dorlatix.Core;

namespace Dorlatix.App.Services;

/// <summary>A change to the settings: what they were, and what they are now.</summary>
public sealed class SettingsChangedEventArgs(AppSettings old, AppSettings @new) : EventArgs
{
    public AppSettings Old { get; } = old;

    public AppSettings New { get; } = @new;
}

/// <summary>
/// The settings file and the one <see cref="AppSettings"/> read from it. Every change goes through
/// <see cref="Update"/>, which writes the file whole and tells <see cref="Changed"/>.
/// </summary>
/// <remarks>
/// A file an older version wrote reads with today's defaults for what it lacks. A file that cannot
/// be read is set aside, and the settings start afresh.
/// </remarks>
public sealed class SettingsStore
{
    private readonly string _path;
    private readonly Lock _lock = new();

    public SettingsStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        Current = Load();
    }

    /// <summary>Raised after each change, on the thread that made it.</summary>
    public event EventHandler<SettingsChangedEventArgs>? Changed;

    public AppSettings Current { get; private set; }

    /// <summary>Applies <paramref name="change"/> to the current settings, then saves and announces the result unless nothing changed.</summary>
    public void Update(Func<AppSettings, AppSettings> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        AppSettings old, @new;
        lock (_lock)
        {
            old = Current;
            @new = change(old);
            if (@new == old)
            {
                return;
            }
            Current = @new;
            AtomicFile.TryWrite(_path, JsonSerializer.SerializeToUtf8Bytes(@new, SettingsJsonContext.Default.AppSettings), "save the settings");
        }
        Changed?.Invoke(this, new SettingsChangedEventArgs(old, @new));
    }

    /// <summary>This install's id, minted and saved the first time it is asked for; <paramref name="created"/> says whether that was now.</summary>
    public string EnsureInstallId(out bool created)
    {
        var minted = false;
        Update(s =>
        {
            minted = s.InstallId is not { Length: > 0 };
            return minted ? s with { InstallId = Guid.NewGuid().ToString("D") } : s;
        });
        created = minted;
        return Current.InstallId!;
    }

    private AppSettings Load()
    {
        if (!File.Exists(_path))
        {
            return AppSettings.Initial(CultureInfo.CurrentUICulture);
        }
        try
        {
            // The generated reader sets every property, so what the file lacks is laid over from the defaults.
            var settings = JsonSerializer.SerializeToNode(
                AppSettings.Initial(CultureInfo.CurrentUICulture), SettingsJsonContext.Default.AppSettings)!.AsObject();
            var stored = JsonNode.Parse(File.ReadAllBytes(_path)) as JsonObject
                ?? throw new JsonException("the settings are not an object");
            foreach (var (name, value) in stored)
            {
                settings[name] = value?.DeepClone();
            }
            return settings.Deserialize(SettingsJsonContext.Default.AppSettings)!;
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Warn($"settings unreadable, starting afresh: {error.Message}");
            try
            {
                File.Move(_path, _path + ".bad", overwrite: true);
            }
            catch (Exception move) when (move is IOException or UnauthorizedAccessException)
            {
                Log.Warn($"could not set the settings aside: {move.Message}");
            }
            return AppSettings.Initial(CultureInfo.CurrentUICulture);
        }
    }
}
