using Dorlatix.Core;

namespace Dorlatix.App.Services;

/// <summary>
/// Writing a file so a half-written one is never what it leaves behind: the
/// bytes go to a temporary file first and then replace the target. Shared by
/// everything that persists settings or a session, so that a crash mid-write
/// can never leave a partial file to read back.
/// </summary>
internal static class AtomicFile
{
    /// <summary>
    /// Logs and gives up when the system refuses the write. Returns whether
    /// the file is now on disk.
    /// </summary>
    public static bool TryWrite(string path, ReadOnlySpan<byte> bytes, string what)
    {
        // The file is left untouched when it fails: the caller's bytes go to a .tmp beside the
        // target, and only the final move replaces it.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(what);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var handoff = path + ".tmp";
            File.WriteAllBytes(handoff, bytes);
            // The .tmp sits in the target's folder, so this is a rename on one volume; a crash
            // before it leaves the old file whole plus a stray .tmp.
            File.Move(handoff, path, overwrite: true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"could not {what}: {error.Message}");
            return false;
        }
    }
}
