using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;

namespace Dorlatix.App.Views;

/// <summary>The display scale of the monitor a window is on: 1.0 at 96 DPI, 1.5 at 144.</summary>
internal static class WindowScale
{
    private const double StandardDpi = 96;

    public static double For(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var dpi = GetDpiForWindow(Win32Interop.GetWindowFromWindowId(window.AppWindow.Id));
        return dpi == 0 ? 1.0 : dpi / StandardDpi;
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr window);
}
