using System.Text.RegularExpressions;

namespace Dorlatix.App.Services;

/// <summary>
/// The custom scheme the web page hands off login codes through. Windows
/// starts the registered app each time a browser follows such a link.
/// </summary>
public static partial class DeepLink
{
    /// <summary>The custom scheme registered by the package manifest.</summary>
    public const string Scheme = "dorlatix";

    /// <summary>
    /// The dorlatix: uri on a command line, anywhere on it. The match stops at
    /// whitespace or a quote, so the first match is the whole uri.
    /// </summary>
    [GeneratedRegex("dorlatix://[^\\s\"']+", RegexOptions.IgnoreCase)]
    private static partial Regex LinkPattern();

    /// <summary>The dorlatix: uri on a command line, or null.</summary>
    /// <param name="commandLine">The process's command line.</param>
    public static Uri? Find(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return null;
        var match = LinkPattern().Match(commandLine);
        // A match that is not a valid absolute uri gives null rather than throwing.
        return match.Success && Uri.TryCreate(match.Value, UriKind.Absolute, out var link) ? link : null;
    }

    /// <summary>
    /// The token in a dorlatix: link's query, trimmed, or null when the link is
    /// not one or carries none.
    /// </summary>
    /// <param name="link">The launch uri, or null.</param>
    public static string? Token(Uri? link)
    {
        // A uri with any other scheme never yields a token, even if its query has one.
        if (link is null || !string.Equals(link.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        foreach (var pair in link.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = pair.IndexOf('=', StringComparison.Ordinal);
            // Pairs with no '=' or an empty name are skipped. The name must be exactly "token" in
            // that case, and the first such pair decides the result.
            if (split <= 0 || pair[..split] != "token") continue;
            // '+' becomes a space before unescaping, so "a%2Bb+c" gives "a+b c": an encoded plus
            // survives.
            var token = Uri.UnescapeDataString(pair[(split + 1)..].Replace('+', ' ')).Trim();
            // An empty or all-space value gives null without looking at later token pairs.
            return token.Length == 0 ? null : token;
        }
        return null;
    }

    /// <summary>The token in the dorlatix: link on a command line, or null.</summary>
    /// <param name="commandLine">The process's command line.</param>
    public static string? TokenFromCommandLine(string? commandLine) => Token(Find(commandLine));
}
