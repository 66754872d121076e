namespace Dorlatix.App.Services;

/// <summary>
/// Where updates are read from and how much of the procedure actually runs.
/// </summary>
public sealed record UpdaterOptions(Uri Feed, bool DryRun, string CurrentVersion, string DownloadDirectory) {
    /// <summary>
    /// The release feed's one file.
    /// </summary>
    public const string DefaultFeed = "https://updates.example/releases/windows/latest.json";

    /// <summary>
    /// Reads the two operator-facing switches: <c>DORLATIX_UPDATE_FEED</c>
    /// replaces the feed and <c>DORLATIX_UPDATE_DRYRUN=1</c> downloads and
    /// verifies without installing.
    /// </summary>
    public static UpdaterOptions FromEnvironment() {
        // An unset or empty variable falls back to DefaultFeed. Any other value must be an
        // absolute URI, or the Uri constructor throws.
        var feed = Environment.GetEnvironmentVariable("DORLATIX_UPDATE_FEED");
        // Only the exact string "1" turns dry run on. Values such as "true" leave it off.
        return new(new Uri(string.IsNullOrEmpty(feed) ? DefaultFeed : feed),
            Environment.GetEnvironmentVariable("DORLATIX_UPDATE_DRYRUN") == "1",
            AppVersion.Semantic, AppPaths.Updates);
    }
}
