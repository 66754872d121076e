using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dorlatix.App.Services;

/// <summary>
/// The release feed's single file, <c>latest.json</c>.
/// </summary>
public sealed partial record UpdateRelease(string Version, Uri Url, string Sha256, long? Size, string? Notes) {
    /// <summary>
    /// Accepts major.minor.patch with an optional prerelease, such as "2.3.1" or "2.3.1-rc.1".
    /// Build metadata after "+" is rejected.
    /// </summary>
    [GeneratedRegex(@"^\d+\.\d+\.\d+(-[0-9A-Za-z.-]+)?$")]
    private static partial Regex SemVer();

    /// <summary>
    /// Null when the file is unreadable in any way that matters. An update
    /// must be able to name where it came from and prove it is intact, which
    /// is also why the URL is held to https (or loopback for harnesses).
    /// </summary>
    public static UpdateRelease? Parse(string json) {
        ArgumentNullException.ThrowIfNull(json);
        try {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var version = Text(root, "version");
            var url = Text(root, "url");
            // Lowercased so that VerifiedDownload's ordinal compare against a lowercase digest can
            // match.
            var sha = Text(root, "sha256")?.ToLowerInvariant();
            if (version is null || !SemVer().IsMatch(version)) return null;
            // 64 hex digits are 32 bytes, the length of a SHA-256 digest.
            if (sha is null || sha.Length != 64 || !sha.All(char.IsAsciiHexDigit)) return null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)) {
                return null;
            }
            // A size that is absent or not a JSON number leaves Size null rather than rejecting
            // the release.
            long? size = root.TryGetProperty("size", out var number) && number.ValueKind == JsonValueKind.Number
                ? number.GetInt64() : null;
            return new UpdateRelease(version, uri, sha, size, Text(root, "notes"));
        } catch (JsonException) {
            return null;
        }
    }

    /// <summary>
    /// A missing, non-string or empty value all read as null. A root that is not an object yields
    /// null for every name, so Parse rejects it at the version check.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString() switch { { Length: > 0 } text => text, _ => null }
            : null;
}
