using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Dorlatix.App.Services;

/// <summary>
/// Dorlatix's own log, one line per entry: a packaged app has no console, so
/// this file is the durable record of what it did. When the file reaches its
/// cap it is moved aside to one previous file, which bounds the log at two
/// files.
///
/// <para>What the file holds is what <c>Write</c> was handed and nothing more,
/// and a failing write is dropped rather than able to take the app down with
/// its log.</para>
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class FileLog : IDisposable
{
    /// <summary>How large the file may grow before a write rolls it over: 5 MiB.</summary>
    public const long MaxBytes = 5L << 20;

    private readonly string _path;
    private readonly long _maxBytes;
    private StreamWriter? _writer;

    /// <summary>Initializes a new instance of the <see cref="FileLog"/> class.</summary>
    /// <param name="path">The log file.</param>
    /// <param name="maxBytes">How large the file may grow before a write rolls it over.</param>
    public FileLog(string path, long maxBytes = MaxBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        _path = path;
        _maxBytes = maxBytes;
        // The folder is made once, here. If it is removed later, Open fails and lines are dropped.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }

    /// <summary>Appends one line, opening the file first and rolling it over at its cap.</summary>
    /// <param name="line">The line to append.</param>
    public void Write(string line)
    {
        // A failed write clears _writer, so the next Write tries to open the file again.
        try
        {
            var current = _writer ??= Open();
            // The size is checked before the line is written, so the file can pass the cap by one
            // line. With a 5 MiB cap, a file 10 bytes short takes a 200-byte line, and the next
            // Write rolls it over.
            if (current.BaseStream.Length >= _maxBytes)
            {
                // Disposed before the move so the following writes go to a fresh file rather than
                // the handle that follows the renamed one.
                current.Dispose();
                // overwrite drops the older ".1", which is what keeps the log at two files.
                File.Move(_path, _path + ".1", overwrite: true);
                current = _writer = Open();
            }
            current.WriteLine(line);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
            // Dropped rather than fixed up: locked up, out of disk, or a race between Write and Dispose.
            _writer = null;
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        _writer?.Dispose();
        _writer = null;
    }

    /// <summary>Opens the file for appending, with readers, writers and deleters sharing it.</summary>
    private StreamWriter Open()
    {
        // Shared rather than exclusive, so the file can be read while the app
        // is still writing it.
        var stream = new FileStream(
            _path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        // There is no BOM, so a file that is reopened for appending never gets a marker mid-file.
        // AutoFlush hands each line to the OS before Write returns.
        return new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        {
            AutoFlush = true,
        };
    }
}
