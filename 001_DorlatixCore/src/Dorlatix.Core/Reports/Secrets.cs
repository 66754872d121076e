namespace Dorlatix.Core.Reports;

using System.Text;
using System.Text.RegularExpressions;

/// The leak guarantee: nothing surfaces a live key, so nothing collects one in the first place.
public static partial class Secrets
{
    public const string MaskedKey = "sk-…";
    public const string MaskedJwt = "<jwt>";
    public const string MaskedAccountCode = "<account code>";

    /// A live inference key: sk- and the rest of its token. Conservative — the failure to avoid is a key that leaked, not a masking that skipped a token nobody had; over-scrubbing the message substring is the chosen trade.
    [GeneratedRegex(@"(?<![A-Za-z0-9_])sk-[A-Za-z0-9_\-*.…]+", RegexOptions.CultureInvariant)] public static partial Regex KeyPattern();

    /// A Supabase access token — a base64 header, a base64 claim body, a signature, in that order.
    [GeneratedRegex(@"(?<![A-Za-z0-9_])eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*", RegexOptions.CultureInvariant)]
    public static partial Regex JwtPattern();

    /// The support code the website hands an admin — four or more five-character groups.
    [GeneratedRegex(@"(?<![A-Za-z0-9_])[A-HJ-NP-Z2-9]{5}(?:[ -]?[A-HJ-NP-Z2-9]{5}){3}(?:[ -][A-HJ-NP-Z2-9]{5})*(?![A-Za-z0-9_])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex AccountCodePattern();

    /// Masks every live key, Supabase access token and support account code, leaving each recognizable as one.
    public static string Mask(string text) { var count = 0; return Mask(text, ref count); }

    internal static string Mask(string text, ref int count)
    {
        ArgumentNullException.ThrowIfNull(text);
        var withoutJwts = Replace(JwtPattern(), text, _ => MaskedJwt, ref count);
        var withoutKeys = Replace(KeyPattern(), withoutJwts, _ => MaskedKey, ref count);
        return Replace(AccountCodePattern(), withoutKeys, MaskAccountCode, ref count);
    }

    internal static string Replace(Regex pattern, string text, Func<Match, string> replacement, ref int count)
    {
        var first = pattern.Match(text);
        if (!first.Success) return text;

        var output = new StringBuilder(text.Length);
        var from = 0;
        for (var m = first; m.Success; m = m.NextMatch())
        {
            var replaced = replacement(m);
            if (!string.Equals(replaced, m.Value, StringComparison.Ordinal)) count++;
            output.Append(text, from, m.Index - from).Append(replaced);
            from = m.Index + m.Length;
        }
        return output.Append(text, from, text.Length - from).ToString();
    }

    /// The canonical form always has a digit, so a lowercase match without one is prose — "codex", "subscribe".
    private static string MaskAccountCode(Match match) =>
        match.ValueSpan.ContainsAnyInRange('2', '9') || !match.ValueSpan.ContainsAnyInRange('a', 'z')
            ? MaskedAccountCode : match.Value;
}
