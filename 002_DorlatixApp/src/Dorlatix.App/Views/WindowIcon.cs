using Microsoft.UI;
using Microsoft.UI.Xaml;
using Dorlatix.App.Services;

namespace Dorlatix.App.Views;

/// <summary>Gives a window the app's icon, in its title bar and on the taskbar.</summary>
internal static class WindowIcon
{
    public static void Apply(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.AppWindow.SetIcon(Win32Interop.GetIconIdFromIcon(AppIcon.Handle));
    }
}
