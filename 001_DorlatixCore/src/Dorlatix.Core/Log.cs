using System;

namespace Dorlatix.Core;

/// <summary>
/// Process-wide logging facade. Every diagnostic goes out as a single line in the
/// form `HH:mm:ss.fff LEVEL message`.
/// </summary>
/// <remarks>
/// The write target is a single swappable <see cref="Sink"/> delegate rather than a
/// direct <see cref="Console"/> call, so the host can redirect logging without
/// touching this class.
///
/// Emission can happen concurrently, so writes to the sink are serialised with a
/// private <see cref="System.Threading.Lock"/>.
/// </remarks>
public static class Log
{
    // Private, never exposed, never reassigned.
    private static readonly System.Threading.Lock _lock = new System.Threading.Lock();

    /// <summary>
    /// The destination for every log line. The host swaps this to redirect logging;
    /// the default sink writes to <see cref="Console.Error"/>.
    /// </summary>
    /// <remarks>
    /// Takes the finished line, not the level and message separately — the
    /// timestamp and level tag are already prefixed, so a sink never re-formats.
    /// </remarks>
    public static Action<string> Sink { get; set; } = DefaultSink;

    /// <summary>
    /// Whether <see cref="Debug"/> lines are emitted. Off by default.
    /// </summary>
    public static bool Verbose { get; set; }

    public static void Info(string message) => Emit("INFO ", message);
    public static void Warn(string message) => Emit("WARN ", message);
    public static void Error(string message) => Emit("ERROR", message);

    /// <summary>Emits a debug line only when <see cref="Verbose"/> is set.</summary>
    public static void Debug(string message)
    {
        if (Verbose) Emit("DEBUG", message);
    }

    private static void Emit(string level, string message)
    {
        // 5-char level tags and millisecond timestamps, formatted in the invariant culture.
        string line = $"{DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)} {level} {message}";

        lock (_lock)
        {
            Sink.Invoke(line);
        }
    }

    private static void DefaultSink(string line) => Console.Error.WriteLine(line);
}
