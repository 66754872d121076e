using System.Globalization;

namespace Dorlatix.App.Services;

/// <summary>Where telemetry goes and which build of the app is speaking.</summary>
/// <param name="Endpoint">The batch endpoint; <c>DORLATIX_TELEMETRY_URL</c> overrides the default.</param>
/// <param name="Enabled">False whenever <c>DORLATIX_TELEMETRY=0</c>.</param>
/// <param name="AppVersion">The semantic version.</param>
/// <param name="AppBuild">The short commit.</param>
/// <param name="OsVersion">e.g. <c>10.0.22631</c>.</param>
/// <param name="Locale">Current culture, e.g. <c>en-US</c>.</param>
public sealed record TelemetryOptions(
    Uri Endpoint,
    bool Enabled,
    string AppVersion,
    string AppBuild,
    string OsVersion,
    string Locale)
{
    /// <summary>Used when <c>DORLATIX_TELEMETRY_URL</c> is unset or empty.</summary>
    public const string DefaultEndpoint = "https://collector.example/v1/batch";

    /// <summary>Defaults from the process: version and commit stamped in at build, OS version and
    /// current culture.</summary>
    public static TelemetryOptions FromEnvironment() => new(
        new Uri(Environment.GetEnvironmentVariable("DORLATIX_TELEMETRY_URL") is { Length: > 0 } raw
            ? raw
            : DefaultEndpoint),
        Enabled: Environment.GetEnvironmentVariable("DORLATIX_TELEMETRY") != "0",
        Dorlatix.App.Services.AppVersion.Semantic,
        Dorlatix.App.Services.AppVersion.Commit,
        string.Create(CultureInfo.InvariantCulture, $"{Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}.{Environment.OSVersion.Version.Build}"),
        CultureInfo.CurrentCulture.Name);
}
