using System.Globalization;
using System.Text.RegularExpressions;

namespace Dorlatix.Core.Dsp;

/// <summary>Where Dorlatix keeps the recordings it saves when session recording is on, and how they are
/// listed again.</summary>
public static partial class Recordings
{
    /// <summary>The shared folder recordings are written to: "Dorlatix Recordings" in the user's Music
    /// folder.</summary>
    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Music", "Dorlatix Recordings");

    /// <summary>
    /// The path for a session that started at <paramref name="at"/>, built from the local date and
    /// time and the two languages.
    /// </summary>
    public static string NewFilePath(string myLanguage, string theirLanguage, DateTimeOffset at) =>
        NewFilePath(DirectoryPath, myLanguage, theirLanguage, at);

    public static string NewFilePath(string directory, string myLanguage, string theirLanguage, DateTimeOffset at)
    {
        string stamp = at.ToLocalTime().ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);
        string stem = $"Dorlatix {stamp} {myLanguage}→{theirLanguage}";

        return Path.Combine(directory, stem + ".wav");
    }

    /// <summary>
    /// Every recording in <see cref="DirectoryPath"/>, newest first by the file's creation time, with
    /// the two languages pulled back out of the file name. <c>null</c> Languages for a file whose name
    /// holds no language pair.
    /// </summary>
    public static IReadOnlyList<RecordingFile> List() => List(DirectoryPath);

    public static IReadOnlyList<RecordingFile> List(string directory)
    {
        FileInfo[] files;
        try
        {
            files = new DirectoryInfo(directory).GetFiles("*.wav");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A folder that is not there yet is a folder with nothing in it.
            return [];
        }

        return [.. files.Select(file =>
            {
                WavInfo? info = WavFile.ReadInfo(file.FullName);
                TimeSpan duration = info == null ? TimeSpan.Zero : TimeSpan.FromSeconds(info.Frames / info.SampleRate);
                var created = new DateTimeOffset(file.CreationTimeUtc, TimeSpan.Zero);
                return new RecordingFile(file.FullName, created, duration, file.Length, Languages(file.Name));
            })
            .OrderByDescending(file => file.Date)];
    }

    private static string? Languages(string name)
    {
        Match match = LanguagePair().Match(name);
        return match.Success ? match.Value : null;
    }

    /// <summary>"ja→en" in "Dorlatix 2026-05-10 03.14.15 ja→en.wav": two lowercase language codes of two
    /// or three letters joined by an arrow.</summary>
    [GeneratedRegex("[a-z]{2,3}→[a-z]{2,3}", RegexOptions.CultureInvariant)]
    private static partial Regex LanguagePair();
}
