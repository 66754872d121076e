using System.Globalization;
using System.Text.RegularExpressions;

namespace Dorlatix.App.Services;

/// <summary>
/// The app's strings in the language it runs in. The English text is the key: <see cref="Lookup"/>
/// finds its translation, and a string with none stays English. Formats use the placeholders the
/// translations carry: <c>%@</c> for text, <c>%lld</c> for a whole number, <c>%.1f</c> for a decimal,
/// and <c>%1$@</c>, <c>%2$lld</c> for arguments a translation puts in another order.
/// </summary>
public static partial class L10n
{
    /// <summary>The language the strings are in, as <see cref="AppLanguage.Shipped"/> names it.</summary>
    public static string Language { get; set; } = "en";

    /// <summary>Finds a string's translation, or null; none means every string stays English.</summary>
    public static Func<string, string?>? Lookup { get; set; }

    private static CultureInfo Culture
    {
        get
        {
            try
            {
                return CultureInfo.GetCultureInfo(Language);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.InvariantCulture;
            }
        }
    }

    /// <summary>The string in the app's language; also written <c>"…".Get()</c>.</summary>
    public static string Get(this string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return Lookup?.Invoke(key) ?? key;
    }

    /// <summary>The string in the app's language with its placeholders filled, in order or by position.</summary>
    public static string Format(string key, params object?[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var culture = Culture;
        var next = 0;
        return Placeholder().Replace(Get(key), match =>
        {
            if (match.Value == "%%")
            {
                return "%";
            }
            var index = match.Groups["position"].Success
                ? int.Parse(match.Groups["position"].Value, CultureInfo.InvariantCulture) - 1
                : next++;
            var value = index < args.Length ? args[index] : null;
            return match.Groups["decimals"].Success && value is IConvertible number
                ? number.ToDouble(culture).ToString("F" + match.Groups["decimals"].Value, culture)
                : Convert.ToString(value, culture) ?? string.Empty;
        });
    }

    /// <summary>The string in capitals, the way the app's language writes them.</summary>
    public static string Upper(string key) => Get(key).ToUpper(Culture);

    /// <summary><see cref="Format"/> in capitals.</summary>
    public static string FormatUpper(string key, params object?[] args) => Format(key, args).ToUpper(Culture);

    /// <summary>
    /// A language's name as it stands inside a sentence: the languages whose names are not capitalized
    /// there write it in lower case ("en español"), the rest leave it as it is.
    /// </summary>
    public static string InSentence(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return Language is "es" or "pt" or "fr" or "it" or "ru" && name.Length > 0
            ? name[..1].ToLower(Culture) + name[1..]
            : name;
    }

    /// <summary>
    /// A sentence about the devices the call app uses. It names the driver's devices; without the driver
    /// the call app uses the cables instead, and the sentence names those.
    /// </summary>
    public static string ForCallApp(string key, bool usesDriver)
    {
        var text = Get(key);
        return usesDriver
            ? text
            : text.Replace("Dorlatix Microphone", "CABLE Output", StringComparison.Ordinal)
                .Replace("Dorlatix Speaker", "Hi-Fi Cable Input", StringComparison.Ordinal);
    }

    /// <summary>A date with an abbreviated month and the year: "Dec 31, 2026".</summary>
    public static string MediumDate(DateTimeOffset date)
    {
        var culture = Culture;
        var pattern = Weekday().Replace(culture.DateTimeFormat.LongDatePattern, string.Empty).Replace("MMMM", "MMM", StringComparison.Ordinal);
        return date.ToString(pattern.Trim(), culture);
    }

    /// <summary>A weekday and a day of the month: "Tuesday, March 3".</summary>
    public static string WeekdayDate(DateTimeOffset date)
    {
        var culture = Culture;
        return date.ToString("dddd", culture) + ", " + MonthDay(date);
    }

    /// <summary>A day of the month: "March 3".</summary>
    public static string MonthDay(DateTimeOffset date)
    {
        var culture = Culture;
        return date.ToString(culture.DateTimeFormat.MonthDayPattern, culture);
    }

    [GeneratedRegex(@"%%|%(?:(?<position>\d+)\$)?(?:\.(?<decimals>\d)f|lld|ld|d|@)", RegexOptions.CultureInvariant)]
    private static partial Regex Placeholder();

    /// <summary>The weekday in a long date pattern, with the separator beside it.</summary>
    [GeneratedRegex(@"dddd[,.]?\s*|,?\s*dddd", RegexOptions.CultureInvariant)]
    private static partial Regex Weekday();
}
