using System.Runtime.InteropServices;
using Dorlatix.Core;
using Windows.ApplicationModel.DataTransfer;

namespace Dorlatix.App.Services;

/// <summary>The Windows clipboard, behind <see cref="IClipboard"/>.</summary>
public sealed class WindowsClipboard : IClipboard
{
    public bool SetText(string text)
    {
        // Null throws rather than returning false, because false means the clipboard was busy.
        ArgumentNullException.ThrowIfNull(text);

        var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        package.SetText(text);

        // Only COMException and UnauthorizedAccessException from SetContent or Flush are turned
        // into false; any other exception propagates.
        try
        {
            Clipboard.SetContent(package);

            // Keeps the text after the app is closed instead of on loan to this process.
            Clipboard.Flush();
            return true;
        }
        catch (Exception error) when (error is COMException or UnauthorizedAccessException)
        {
            // Another process holds the clipboard right now, which happens.
            Log.Warn("could not copy to the clipboard: " + error.Message);
            return false;
        }
    }
}
