/*
 * Chooses the main layout mode from window width and two visibility flags; narrower than 720 is
 * always Narrow.
 */
namespace Dorlatix.App.ViewModels;

internal static class MainLayout
{
    public const double WideWidth = 720;

    public static MainLayoutMode For(double width, bool showControls, bool showRecordings)
    {
        if (width >= WideWidth)
        {
            // At width 720 or more with controls hidden, showRecordings picks WideRecordings,
            // otherwise WidePanel.
            if (!showControls) { return showRecordings ? MainLayoutMode.WideRecordings : MainLayoutMode.WidePanel; }
            return MainLayoutMode.Wide;
        }
        return MainLayoutMode.Narrow;
    }
}
