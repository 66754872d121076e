using System.Diagnostics;
using System.Text;

namespace Dorlatix.App.Services;

/// <summary>
/// The real hand-off: a hidden <c>powershell</c> waits for this process to
/// exit, runs <c>msiexec</c> passively on the package, and relaunches the app.
/// </summary>
public sealed class MsiInstaller : IUpdateInstaller {
    /// <summary>
    /// The returned process is not awaited: the PowerShell script outlives this process and only
    /// proceeds once Wait-Process sees it exit.
    /// </summary>
    public void Install(string msiPath) {
        ArgumentException.ThrowIfNullOrWhiteSpace(msiPath);
        var app = Environment.ProcessPath ?? throw new InvalidOperationException("The app's path is unknown.");

        // Encoded command (UTF-16LE, base64) keeps quoting out of every layer
        // between here and PowerShell.
        var script =
            $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; "
            + $"Start-Process -FilePath msiexec.exe -ArgumentList '/i', '\"{Quote(msiPath)}\"', '/passive' -Wait; "
            + $"Start-Process -FilePath '{Quote(app)}'";
        // Encoding.Unicode is UTF-16LE, the encoding -EncodedCommand decodes.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

        var start = new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encoded) {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = Process.Start(start);
    }

    /// <summary>
    /// Doubling single quotes keeps the path a single literal inside the script's single-quoted
    /// strings.
    /// </summary>
    private static string Quote(string path) => path.Replace("'", "''", StringComparison.Ordinal);
}
