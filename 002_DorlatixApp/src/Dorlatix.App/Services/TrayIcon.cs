using System.ComponentModel;
using System.Runtime.InteropServices;
using Dorlatix.App.ViewModels;
using Dorlatix.Core;

namespace Dorlatix.App.Services;

/// <summary>
/// Dorlatix in the notification area, so a call can go on with the window hidden. A click shows the
/// window; the right-click menu shows it too, starts or stops the call, opens the recordings or the
/// referral, and quits. The tooltip is the call's state. Lives on the UI thread, whose message loop
/// serves its hidden window.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private const string ClassName = "Dorlatix.TrayIcon";
    private const uint CallbackMessage = 0x8001; // WM_APP + 1
    private const uint LeftButtonUp = 0x0202; // WM_LBUTTONUP
    private const uint RightButtonUp = 0x0205; // WM_RBUTTONUP
    private const int Add = 0, Modify = 1, Delete = 2; // NIM_*
    private const int MessageIconTip = 0x1 | 0x2 | 0x4; // NIF_MESSAGE | NIF_ICON | NIF_TIP
    private const int MenuString = 0x0, MenuSeparator = 0x800; // MF_*
    private const int ReturnCommand = 0x0100 | 0x0002; // TPM_RETURNCMD | TPM_RIGHTBUTTON

    private enum Item
    {
        Show = 1,
        StartStop,
        Recordings,
        Referral,
        Quit,
    }

    private readonly CallViewModel _call;
    private readonly Action _show;
    private readonly Action _showRecordings;
    private readonly Action _showReferral;
    private readonly Action _quit;
    private readonly WindowProc _proc;
    private readonly IntPtr _window;
    private bool _disposed;

    public TrayIcon(CallViewModel call, Action show, Action showRecordings, Action showReferral, Action quit)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(show);
        ArgumentNullException.ThrowIfNull(showRecordings);
        ArgumentNullException.ThrowIfNull(showReferral);
        ArgumentNullException.ThrowIfNull(quit);
        _call = call;
        _show = show;
        _showRecordings = showRecordings;
        _showReferral = showReferral;
        _quit = quit;

        // The procedure is kept in a field: Windows calls it for as long as the window lives.
        _proc = OnMessage;
        var windowClass = new WindowClass
        {
            Size = Marshal.SizeOf<WindowClass>(),
            Proc = _proc,
            Instance = GetModuleHandleW(null),
            ClassName = ClassName,
        };
        RegisterClassExW(ref windowClass);
        _window = CreateWindowExW(0, ClassName, "Dorlatix", 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, windowClass.Instance, IntPtr.Zero);

        var data = Data();
        if (!Shell_NotifyIconW(Add, ref data))
        {
            Log.Warn("the notification area icon could not be added");
        }
        _call.PropertyChanged += OnCallChanged;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _call.PropertyChanged -= OnCallChanged;
        var data = Data();
        Shell_NotifyIconW(Delete, ref data);
        DestroyWindow(_window);
        UnregisterClassW(ClassName, GetModuleHandleW(null));
    }

    private NotifyIconData Data() => new()
    {
        Size = Marshal.SizeOf<NotifyIconData>(),
        Window = _window,
        Flags = MessageIconTip,
        CallbackMessage = CallbackMessage,
        Icon = AppIcon.Handle,
        Tip = $"Dorlatix – {_call.StateLabel}",
        Info = string.Empty,
        InfoTitle = string.Empty,
    };

    private void OnCallChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_disposed && e.PropertyName is nameof(CallViewModel.StateLabel) or null)
        {
            var data = Data();
            Shell_NotifyIconW(Modify, ref data);
        }
    }

    private IntPtr OnMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam)
    {
        if (message == CallbackMessage)
        {
            switch ((uint)lParam)
            {
                case LeftButtonUp:
                    _show();
                    break;
                case RightButtonUp:
                    ShowMenu();
                    break;
            }
            return IntPtr.Zero;
        }
        return DefWindowProcW(window, message, wParam, lParam);
    }

    private void ShowMenu()
    {
        var menu = CreatePopupMenu();
        AppendMenuW(menu, MenuString, (nuint)Item.Show, L10n.Get("Show Dorlatix"));
        AppendMenuW(menu, MenuString, (nuint)Item.StartStop, _call.StartStopLabel);
        AppendMenuW(menu, MenuString, (nuint)Item.Recordings, L10n.Get("Recordings"));
        AppendMenuW(menu, MenuString, (nuint)Item.Referral, L10n.Get("Give 60, get 60"));
        AppendMenuW(menu, MenuSeparator, 0, null);
        AppendMenuW(menu, MenuString, (nuint)Item.Quit, L10n.Get("Quit"));

        // The window must be in front, or the menu stays open when the user clicks elsewhere.
        GetCursorPos(out var point);
        SetForegroundWindow(_window);
        var chosen = (Item)TrackPopupMenuEx(menu, ReturnCommand, point.X, point.Y, _window, IntPtr.Zero);
        DestroyMenu(menu);

        switch (chosen)
        {
            case Item.Show:
                _show();
                break;
            case Item.StartStop when _call.ToggleCommand.CanExecute(null):
                _call.ToggleCommand.Execute(null);
                break;
            case Item.Recordings:
                _showRecordings();
                break;
            case Item.Referral:
                _showReferral();
                break;
            case Item.Quit:
                _quit();
                break;
        }
    }

    private delegate IntPtr WindowProc(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public int Size;
        public int Style;
        public WindowProc Proc;
        public int ClassExtra;
        public int WindowExtra;
        public IntPtr Instance;
        public IntPtr Icon;
        public IntPtr Cursor;
        public IntPtr Background;
        public string? MenuName;
        public string ClassName;
        public IntPtr SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size;
        public IntPtr Window;
        public int Id;
        public int Flags;
        public uint CallbackMessage;
        public IntPtr Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public int State;
        public int StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public int Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public int InfoFlags;
        public Guid Item;
        public IntPtr BalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassExW(ref WindowClass windowClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool UnregisterClassW(string className, IntPtr instance);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowExW(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern IntPtr DefWindowProcW(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(int message, ref NotifyIconData data);

    [DllImport("user32.dll")]
    private static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(IntPtr menu, int flags, nuint id, string? text);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(IntPtr menu);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(IntPtr menu, int flags, int x, int y, IntPtr window, IntPtr parameters);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandleW(string? moduleName);
}
