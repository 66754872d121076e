// Stands in for the Dorlatix update feed: describes the newest Dorlatix-<version>.msi of a releases
// folder (the setting "releases", e.g. --releases DIR) and serves the file.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Dorlatix.Service;

/// <summary>The app's update feed, <c>/releases/windows/latest.json</c>, and the packages it names.</summary>
public static partial class Releases
{
    private const string Route = "/releases/windows/";

    /// <summary>Maps the feed and the package downloads over the folder the "releases" setting names.</summary>
    public static WebApplication MapReleases(this WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);
        var folder = app.Configuration["releases"];
        app.MapGet(Route + "latest.json", (HttpContext context) =>
        {
            if (Newest(folder) is not { } package)
            {
                return Results.NotFound();
            }

            using var file = File.OpenRead(package.Path);
            return Results.Ok(new
            {
                version = package.Version.ToString(),
                url = $"{context.Request.Scheme}://{context.Request.Host}{Route}{Path.GetFileName(package.Path)}",
                sha256 = Convert.ToHexStringLower(SHA256.HashData(file)),
                size = file.Length,
            });
        });
        app.MapGet(Route + "{name}", (string name) =>
            Packages(folder).Select(package => package.Path).FirstOrDefault(path => Path.GetFileName(path) == name) is { } path
                ? Results.File(path, "application/x-msi", name)
                : Results.NotFound());
        return app;
    }

    private static (string Path, Version Version)? Newest(string? folder) =>
        Packages(folder).OrderByDescending(package => package.Version).Cast<(string, Version)?>().FirstOrDefault();

    private static IEnumerable<(string Path, Version Version)> Packages(string? folder) =>
        string.IsNullOrEmpty(folder) || !Directory.Exists(folder)
            ? []
            : from path in Directory.EnumerateFiles(folder, "Dorlatix-*.msi")
              let match = PackageName().Match(Path.GetFileName(path))
              where match.Success
              select (path, Version.Parse(match.Groups["version"].Value));

    [GeneratedRegex(@"^Dorlatix-(?<version>\d+\.\d+\.\d+)\.msi$")]
    private static partial Regex PackageName();
}
