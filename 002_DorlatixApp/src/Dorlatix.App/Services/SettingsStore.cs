using System.Globalization;
using System.Text.Json;
using Dorlatix.Core;
using Dorlatix.Core.Translation;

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
/// A file an older version wrote reads with today's defaults for what it lacks, and a value this
/// version no longer offers (a language, a voice-over side, a level out of range) is brought back
/// within what it does. A file that cannot be read at all is set aside, and the settings start afresh.
/// </remarks>
public sealed class SettingsStore
{
    private static readonly string[] VoiceOverSides = ["both", "incoming", "outgoing"];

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
            var stored = JsonSerializer.Deserialize(File.ReadAllBytes(_path), SettingsJsonContext.Default.AppSettings);
            return stored is null ? AppSettings.Initial(CultureInfo.CurrentUICulture) : Migrate(stored);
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

    /// <summary>Brings what an older version wrote within what this one offers.</summary>
    private static AppSettings Migrate(AppSettings s)
    {
        var defaults = new AppSettings();
        var languages = TranslationOptions.SupportedOutputLanguages;
        return s with
        {
            MyLanguage = s.MyLanguage is { } my && languages.ContainsKey(my) ? my : defaults.MyLanguage,
            TheirLanguage = s.TheirLanguage is { } their && languages.ContainsKey(their) ? their : defaults.TheirLanguage,
            Microphone = string.IsNullOrWhiteSpace(s.Microphone) ? defaults.Microphone : s.Microphone,
            Speaker = string.IsNullOrWhiteSpace(s.Speaker) ? defaults.Speaker : s.Speaker,
            VoiceOverFor = VoiceOverSides.Contains(s.VoiceOverFor) ? s.VoiceOverFor : defaults.VoiceOverFor,
            VoiceOverLevel = Math.Clamp(s.VoiceOverLevel, -24, 0),
            DuckLevel = Math.Clamp(s.DuckLevel, -40, -6),
        };
    }
}
