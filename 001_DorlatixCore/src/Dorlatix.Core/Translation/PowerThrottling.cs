using System.Runtime.InteropServices;

namespace Dorlatix.Core.Translation;

/// <summary>
/// Windows' efficiency mode (EcoQoS) for this process: a live call opts out of it, so the
/// encoder and the audio threads are not slowed while the window is in the background.
/// </summary>
internal static class PowerThrottling
{
    private const int ProcessPowerThrottling = 4;
    private const uint ExecutionSpeed = 0x1;

    /// <summary>Asks to always run at full speed; false where it cannot be set (or off Windows).</summary>
    public static bool OptOut() => Set(ExecutionSpeed, 0);

    /// <summary>Hands the choice back to Windows.</summary>
    public static void Restore() => Set(0, 0);

    private static bool Set(uint controlMask, uint stateMask)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        var state = new State { Version = 1, ControlMask = controlMask, StateMask = stateMask };
        return SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, Marshal.SizeOf<State>());
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct State
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessInformation(IntPtr process, int informationClass, ref State information, int size);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();
}
