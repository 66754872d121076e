using System.Reflection;

namespace Dorlatix.App.Services;

/// <summary>
/// The app version, separate from the package version. The package must be
/// <c>major.minor.build.revision</c>, so it cannot carry a pre-release segment,
/// while this one takes the Semantic Versioning a release is named with.
/// </summary>
public static class AppVersion
{
    /// <summary>Semantic Versioning without the build metadata: 0.1.3.</summary>
    public static string Semantic => Informational.Split('+')[0];

    /// <summary>The source the app was built from, or empty when unknown.</summary>
    public static string Commit
    {
        get
        {
            if (!Informational.Contains('+')) return string.Empty;
            return Informational.Split('+')[1];
        }
    }

    /// <summary>What the window title and the settings page show.</summary>
    public static string Display => Commit.Length == 0 ? Semantic : $"{Semantic}+{Commit[..Math.Min(7, Commit.Length)]}";

    /// <summary>
    /// <paramref name="left"/> compared with <paramref name="right"/> by Semantic
    /// Versioning: the numbers in order, then the pre-release, where a version
    /// with none outranks one with any. Build metadata is not part of precedence.
    /// </summary>
    public static int Compare(string left, string right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        (int[] numbers, string prerelease) = Split(left);
        (int[] otherNumbers, string otherPrerelease) = Split(right);
        for (var i = 0; i < Math.Max(numbers.Length, otherNumbers.Length); i++)
        {
            var part = i < numbers.Length ? numbers[i] : 0;
            var other = i < otherNumbers.Length ? otherNumbers[i] : 0;
            var compared = part.CompareTo(other);
            if (compared != 0) return compared;
        }
        return (prerelease.Length, otherPrerelease.Length) switch
        {
            (0, 0) => 0,
            (0, _) => 1,
            (_, 0) => -1,
            _      => ComparePrerelease(prerelease, otherPrerelease),
        };
    }

    private static (int[] Numbers, string Prerelease) Split(string version)
    {
        var without = version.Trim().TrimStart('v').Split('+')[0];
        var at = without.IndexOf('-');
        var prerelease = at < 0 ? string.Empty : without[(at + 1)..];
        return ((at < 0 ? without : without[..at])
                    .Split('.')
                    .Select(part => int.TryParse(part, out var number) ? number : 0)
                    .ToArray(), prerelease);
    }

    /// <summary>
    /// Numeric identifiers compare as numbers and names lexically; fewer
    /// identifiers come first.
    /// </summary>
    private static int ComparePrerelease(string left, string right)
    {
        var parts = left.Split('.');
        var others = right.Split('.');
        for (var i = 0; i < Math.Min(parts.Length, others.Length); i++)
        {
            var compared = int.TryParse(parts[i], out var value) && int.TryParse(others[i], out var otherValue)
                ? value.CompareTo(otherValue)
                : string.CompareOrdinal(parts[i], others[i]);
            if (compared != 0) return compared;
        }
        return parts.Length.CompareTo(others.Length);
    }

    /// <summary>
    /// The informational version, which Build sets, or 0.0.0 when the assembly
    /// carries none.
    /// </summary>
    private static readonly string Informational = typeof(AppVersion).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
}
