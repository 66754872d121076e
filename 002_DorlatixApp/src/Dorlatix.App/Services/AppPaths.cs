namespace Dorlatix.App.Services;

/// <summary>Where the app keeps its files: per-user Roaming for settings, per-user Local for logs, updates and other data bound to this machine.</summary>
public static class AppPaths
{
    /// <summary>Settings file: <c>%APPDATA%\Dorlatix\settings.json</c>.</summary>
    public static string Settings => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dorlatix", "settings.json");

    /// <summary>Local app directory, outside the roaming folder.</summary>
    public static string LocalData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorlatix");

    public static string Log => Path.Combine(LocalData, "Logs", "dorlatix.log");

    public static string Updates => Path.Combine(LocalData, "Updates");

    /// <summary>Per-user folder for audio-device installer files.</summary>
    public static string AudioDevices => Path.Combine(LocalData, "AudioDevices");

    /// <summary>The driver files shipped beside the app.</summary>
    public static string Driver => Path.Combine(AppContext.BaseDirectory, "driver");

    /// <summary>Where recordings live, as the core library defines it.</summary>
    public static string Recordings => Dorlatix.Core.Dsp.Recordings.DirectoryPath;
}
