namespace Dorlatix.Core.Reports;

using System.Text;
using System.IO.Compression;

/// Writes the zip. One report is one problem — a user's root cause rides along with their log.
public static class ReportArchive
{
    /// The report inside. A fixed name, since you may not know which account a file belongs to.
    public const string ReportEntry = "report.json";

    /// The warm log, already redacted.
    public const string LogEntry = "dorlatix.log";

    /// Assembled beside its destination and moved across in place. A half-written zip — left behind when
    /// the disk fills — never reaches the destination. A report to be uploaded has to be whole or absent.
    public static void Write(string zipPath, ProblemReport report, Redacted log)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPath);
        ArgumentNullException.ThrowIfNull(report);
        var path = Path.GetFullPath(zipPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Event times are already local, so the entry's own clock is folded into the same local time and
        // stamped as that offset. Zip timestamps carry no offset of their own, so handing them
        // through unchanged would put every member one offset off — every time shown inside the archive reads as UTC.
        var offset = TimeSpan.FromMinutes(Math.Clamp(report.UtcOffsetMinutes, -840, 840));
        var stamp = report.SentAt.ToOffset(offset);

        var staged = path + ".tmp";
        try
        {
            using (var file = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                Add(zip, ReportEntry, report.ToUtf8Json(), stamp);
                if (log is not null && log.Text is { Length: > 0 })
                    Add(zip, LogEntry, new UTF8Encoding(false).GetBytes(log.Text), stamp);
            }
            File.Move(staged, path, overwrite: true);
        }
        catch
        {
            TryDelete(staged);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void Add(ZipArchive zip, string name, byte[] content, DateTimeOffset stamp)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        entry.LastWriteTime = stamp;
        using var body = entry.Open();
        body.Write(content);
    }
}
