using System.Globalization;

namespace Dorlatix.App.Services;

/// <summary>Which localization applies to this user, and whether what is running still matches it.</summary>
public static class AppLanguage
{
    /// <summary>The cultures whose resources ship, named the way .NET names them; zh-Hans being the Simplified script.</summary>
    public static IReadOnlyList<string> Shipped { get; } = ["en", "es", "pt", "ru", "zh-Hans", "hi", "ja", "fr", "de", "it", "ko", "id", "vi"];

    /// <summary>The language to run in: the user's chosen language when it maps to a shipped one, otherwise the one the system would pick.</summary>
    public static string Resolve(string? myLanguage, CultureInfo display)
    {
        ArgumentNullException.ThrowIfNull(display);
        // A chosen language with no shipped match is ignored.
        return ShippedFor(myLanguage) ?? SystemChoice(display);
    }

    /// <summary>Whether the language that should apply differs from the one currently running.</summary>
    public static bool NeedsRelaunch(string? myLanguage, CultureInfo display, string? running)
    {
        // Resolve never returns null, so a null running value always calls for a relaunch.
        return !string.Equals(Resolve(myLanguage, display), running, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The shipped language the system would pick, or English when none matches.</summary>
    public static string SystemChoice(CultureInfo display)
    {
        ArgumentNullException.ThrowIfNull(display);
        return ShippedFor(display.Name) ?? "en";
    }

    /// <summary>The culture's native name with its first letter capitalized the way that culture capitalizes it, or the code itself when the culture is unknown
    /// or has no name.</summary>
    public static string DisplayName(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        try
        {
            var culture = CultureInfo.GetCultureInfo(code);
            var native = culture.NativeName;
            // Only the first UTF-16 unit is uppercased, using the culture's own casing rules.
            return native.Length == 0 ? code : native[..1].ToUpper(culture) + native[1..];
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }

    /// <summary>The shipped language a culture code falls back to, or null: walks up the culture's parent chain, and maps any Chinese culture without a
    /// shipped match to Simplified Chinese.</summary>
    public static string? ShippedFor(string? code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return null;
        }
        CultureInfo culture;
        try
        {
            culture = CultureInfo.GetCultureInfo(code);
        }
        catch (CultureNotFoundException)
        {
            // An unknown code yields null rather than throwing, so Resolve falls back to the
            // system choice.
            return null;
        }
        // Stops at the invariant culture, whose name is empty. For example, "pt-BR" fails to match
        // and its parent "pt" does.
        for (var step = culture; !string.IsNullOrEmpty(step.Name); step = step.Parent)
        {
            if (Match(step.Name) is { } shipped)
            {
                return shipped;
            }
            // Checked after Match so a shipped Chinese culture still wins; any other Chinese
            // culture ends at "zh" and gets Simplified.
            if (step.Name.Equals("zh", StringComparison.OrdinalIgnoreCase))
            {
                return SimplifiedChinese;
            }
        }
        return null;
    }

    /// <summary>A case-insensitive match against the shipped packs, or null; <see cref="ShippedFor"/> applies this once per step up the fallback chain.</summary>
    private static string? Match(string code) => Shipped.FirstOrDefault(shipped => shipped.Equals(code, StringComparison.OrdinalIgnoreCase));

    private const string SimplifiedChinese = "zh-Hans";
}
