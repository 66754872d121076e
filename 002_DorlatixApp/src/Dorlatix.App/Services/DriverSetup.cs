namespace Dorlatix.App.Services;

/// <summary>
/// The audio driver as the bundle ships it: the setup that performs the
/// installation and the INF it installs from.
/// </summary>
public sealed record DriverSetup(string SetupPath, string InfPath)
{
    /// <summary>The arguments the setup is handed: the INF it installs from.</summary>
    public string InstallArguments => "install \"" + InfPath + "\"";

    /// <summary>
    /// The bundled driver in <paramref name="directory"/>, or null when either
    /// file is missing.
    /// </summary>
    /// <param name="directory">The application directory.</param>
    public static DriverSetup? In(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var executable = Path.Combine(directory, "DorlatixAudioSetup.exe");
        var package = Path.Combine(directory, "DorlatixAudio.inf");
        // Both files must be present; with either missing there is no setup to run.
        // InstallArguments quotes the INF path, so a folder with spaces stays one argument.
        return File.Exists(executable) && File.Exists(package) ? new DriverSetup(executable, package) : null;
    }
}
