using System.Globalization;

namespace Dorlatix.App.Services;

/// <summary>
/// Formatting for the length of a call: minutes and seconds for anything under an
/// hour, and hours as well beyond that, zero-padded apart from the leading field.
/// </summary>
public static class Clock
{
    /// <summary>
    /// <paramref name="duration"/> as the clock reads it. A negative span - a clock
    /// stepping backwards between measuring its two ends - is a zero-length call.
    /// </summary>
    /// <param name="duration">The call's length.</param>
    public static string Format(TimeSpan duration)
    {
        // The cast truncates, so 59.9 s is 59 s and reads "0:59". A negative span clamps to zero,
        // giving "0:00".
        var seconds = Math.Max(0, (int)duration.TotalSeconds);
        if (seconds < 3600) return string.Create(CultureInfo.InvariantCulture, $"{seconds / 60}:{seconds % 60:00}");
        // 3725 s reads "1:02:05"; the hour field is not padded and keeps growing past 99.
        return string.Create(CultureInfo.InvariantCulture, $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}");
    }
}
