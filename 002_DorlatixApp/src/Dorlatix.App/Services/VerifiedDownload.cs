using System.Net.Http;
using System.Security.Cryptography;
using Dorlatix.Core;

namespace Dorlatix.App.Services;

/// <summary>
/// Downloads a file and proves its SHA-256 before it is kept.
/// </summary>
/// <remarks>
/// The stream is hashed as it arrives and the bytes go through a partial file
/// that is moved into place only when the digest matches, so a bad file can
/// never be mistaken for a good one afterwards. Any failure, cancellation
/// included, deletes the partial file.
/// </remarks>
public static class VerifiedDownload {
    /// <summary>
    /// Progress fires at most once per 256 KiB. A 10 MiB body reports 40 times, and a final step
    /// under 256 KiB is never reported.
    /// </summary>
    private const int ProgressStep = 262_144;
    /// <summary>
    /// 80 KiB keeps the buffer below the 85,000-byte large object heap threshold.
    /// </summary>
    private const int BufferSize = 81_920;

    /// <param name="progress">(received, advertised total).</param>
    /// <returns>Whether the digest matched. Any transport failure propagates.</returns>
    public static async Task<bool> SaveAsync(HttpClient http, HttpRequestMessage request, string path, string sha256, long sizeHint,
        Action<long, long> progress, Action? verifying, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
        ArgumentNullException.ThrowIfNull(progress);

        var partial = path + ".partial";
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // Reading headers first lets the body stream through the loop instead of being
            // buffered whole in memory.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Without a Content-Length header, the caller's size hint becomes the total passed to
            // progress.
            var total = response.Content.Headers.ContentLength ?? sizeHint;

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // These usings close before the move. This flushes the partial file and releases its
            // FileShare.None lock, which File.Move needs.
            using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true)) {
                var buffer = new byte[BufferSize];
                long received = 0, reported = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0) {
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    if (received - reported >= ProgressStep) {
                        reported = received;
                        progress(received, total);
                    }
                }
            }

            verifying?.Invoke();
            // The ordinal compare needs sha256 in lowercase hex. An uppercase value never matches.
            if (!Convert.ToHexStringLower(hash.GetHashAndReset()).Equals(sha256, StringComparison.Ordinal)) {
                File.Delete(partial);
                return false;
            }
            // overwrite replaces any earlier file at the target path.
            File.Move(partial, path, overwrite: true);
            return true;
        } catch {
            // This also runs on cancellation. TryDelete cannot throw, so the original exception is
            // what propagates.
            TryDelete(partial);
            throw;
        }
    }

    /// <summary>
    /// Removes a throwaway local copy, never throwing when it cannot.
    /// </summary>
    public static void TryDelete(string path) {
        // Only IO and access errors are swallowed. Any other exception type still propagates.
        try { File.Delete(path); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            Log.Warn("could not remove " + path + ": " + error.Message);
        }
    }
}
