namespace Dorlatix.App.Services;

/// <summary>A window's rectangle in physical pixels, used only to remember and restore it.</summary>
public sealed record WindowBounds(int X, int Y, int Width, int Height);

/// <summary>Decides where the main window goes when the app opens it.</summary>
/// <remarks>
/// Uses <see cref="WindowBounds"/> rather than WinRT geometry types so this stays a plain library.
/// </remarks>
public static class WindowPlacement
{
    /// <summary>
    /// Restores the last window when there is one, fitted to screens that may have changed since;
    /// otherwise the wide default, with a wide screen area and the narrow default without one.
    /// </summary>
    public static WindowBounds Restore(
        WindowBounds? saved,
        WindowBounds workArea,
        WindowBounds minimum,
        WindowBounds wide,
        WindowBounds narrow)
    {
        ArgumentNullException.ThrowIfNull(workArea);
        ArgumentNullException.ThrowIfNull(minimum);
        ArgumentNullException.ThrowIfNull(wide);
        ArgumentNullException.ThrowIfNull(narrow);

        if (saved is not null)
        {
            // A saved window keeps its own position, only clamped into the work area, and is never
            // recentred.
            return Fit(saved, workArea, minimum);
        }

        // Only widths are compared, so a wide default taller than the work area is still chosen
        // and then shrunk by Fit.
        var first = Fit(wide.Width <= workArea.Width ? wide : narrow, workArea, minimum);
        // The window is centred in the work area. For example, a work area at X 0 and 1920 wide
        // with a 1200-wide window gives X 360.
        return first with
        {
            X = workArea.X + ((workArea.Width - first.Width) / 2),
            Y = workArea.Y + ((workArea.Height - first.Height) / 2),
        };
    }

    /// <summary>Shrinks to the screen, then keeps the top-left corner reachable.</summary>
    private static WindowBounds Fit(WindowBounds bounds, WindowBounds workArea, WindowBounds minimum)
    {
        // The minimum is applied first and the work area last, so a work area smaller than the
        // minimum yields a window below the minimum.
        var width = Math.Min(Math.Max(bounds.Width, minimum.Width), workArea.Width);
        var height = Math.Min(Math.Max(bounds.Height, minimum.Height), workArea.Height);

        // Width never exceeds the work area width, so the upper bound is never below workArea.X
        // and Clamp cannot throw.
        var x = Math.Clamp(bounds.X, workArea.X, workArea.X + workArea.Width - width);
        var y = Math.Clamp(bounds.Y, workArea.Y, workArea.Y + workArea.Height - height);
        return new WindowBounds(x, y, width, height);
    }
}
