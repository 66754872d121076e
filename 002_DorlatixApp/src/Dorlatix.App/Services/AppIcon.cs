using System.Runtime.InteropServices;

namespace Dorlatix.App.Services;

/// <summary>The icon the windows and the notification area show: the program's own, else Windows' application icon.</summary>
internal static class AppIcon
{
    // The id the compiler gives the program's icon, and that of Windows' own application icon.
    private const int ApplicationIconId = 32512;

    /// <summary>The icon's handle, loaded on first use, shared and never destroyed.</summary>
    public static IntPtr Handle { get; } = Load();

    private static IntPtr Load()
    {
        var own = LoadIconW(GetModuleHandleW(null), ApplicationIconId);
        return own != IntPtr.Zero ? own : LoadIconW(IntPtr.Zero, ApplicationIconId);
    }

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIconW(IntPtr instance, nint name);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandleW(string? moduleName);
}
