using System.Text.Json;
using Dorlatix.Core;

namespace Dorlatix.App.Services;

/// <summary>
/// The translations that ship beside the app: <c>Strings\&lt;language&gt;.json</c>, one object that maps
/// each English string to the same string in that language. English needs none.
/// </summary>
public static class ResourceStrings
{
    /// <summary>The lookup for <paramref name="language"/>, or null when no translation of it ships or it cannot be read.</summary>
    public static Func<string, string?>? Create(string language)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        var path = Path.Combine(AppContext.BaseDirectory, "Strings", language + ".json");
        if (language == "en" || !File.Exists(path))
        {
            return null;
        }
        try
        {
            var strings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(path)) ?? [];
            return key => strings.TryGetValue(key, out var text) && text.Length > 0 ? text : null;
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Warn($"strings for {language} unreadable: {error.Message}");
            return null;
        }
    }
}
