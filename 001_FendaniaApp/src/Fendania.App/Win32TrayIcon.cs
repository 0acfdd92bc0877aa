using System.Runtime.InteropServices;
using Fendania.Core.Localization;
using static Fendania.App.Win32Window;

namespace Fendania.App;

/// <summary>
/// The notification-area icon (Shell_NotifyIcon) on its own hidden window and message-loop thread: a click opens
/// the window, the right-click menu has Open and Quit. Events are raised on the tray thread.
/// </summary>
public sealed class Win32TrayIcon : IDisposable
{
    private const uint CallbackMessage = WM_APP + 1;
    private const uint IconId = 1;
    private const int OpenCommand = 1;
    private const int QuitCommand = 2;

    private readonly WndProc _wndProc;
    private readonly Thread _thread;
    private IntPtr _hwnd;
    private IntPtr _icon;
    private bool _ownsIcon;
    private int _disposed;

    public Win32TrayIcon()
    {
        _wndProc = WindowProc;
        var ready = new ManualResetEventSlim();
        _thread = Start("Fendania tray", "FendaniaTrayWindow", _wndProc, 0, 0, 0, hwnd =>
        {
            _hwnd = hwnd;
            AddIcon();
        }, ready);
        ready.Wait(TimeSpan.FromSeconds(2));
    }

    public event EventHandler? OpenRequested;
    public event EventHandler? QuitRequested;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_hwnd != IntPtr.Zero)
        {
            PostMessage(_hwnd, WM_CLOSE, 0, 0);
            if (_thread != Thread.CurrentThread) _thread.Join(TimeSpan.FromSeconds(2));
        }
    }

    private void AddIcon()
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Fendania.ico");
        _icon = File.Exists(iconPath)
            ? LoadImage(IntPtr.Zero, iconPath, IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE)
            : IntPtr.Zero;
        _ownsIcon = _icon != IntPtr.Zero;
        if (!_ownsIcon) _icon = LoadIcon(IntPtr.Zero, IDI_APPLICATION);

        var data = NewIconData();
        data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
        data.uCallbackMessage = CallbackMessage;
        data.hIcon = _icon;
        data.szTip = "Fendania";
        Shell_NotifyIcon(NIM_ADD, ref data);
    }

    private NOTIFYICONDATA NewIconData() => new()
    {
        cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _hwnd,
        uID = IconId,
        szTip = string.Empty,
        szInfo = string.Empty,
        szInfoTitle = string.Empty,
    };

    private IntPtr WindowProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        switch (message)
        {
            case CallbackMessage:
                switch ((uint)(lParam.ToInt64() & 0xFFFF))
                {
                    case WM_LBUTTONUP:
                        OpenRequested?.Invoke(this, EventArgs.Empty);
                        break;
                    case WM_RBUTTONUP:
                        ShowMenu(hwnd);
                        break;
                }
                return IntPtr.Zero;
            case WM_CLOSE:
                var data = NewIconData();
                Shell_NotifyIcon(NIM_DELETE, ref data);
                if (_ownsIcon) DestroyIcon(_icon);
                DestroyWindow(hwnd);
                return IntPtr.Zero;
            case WM_DESTROY:
                _hwnd = IntPtr.Zero;
                PostQuitMessage(0);
                return IntPtr.Zero;
        }
        return DefWindowProc(hwnd, message, wParam, lParam);
    }

    /// <summary>The right-click menu, in the Windows display language (the tray has no settings of its own).</summary>
    private void ShowMenu(IntPtr hwnd)
    {
        var lang = I18n.Resolve(I18n.PreferenceSystem);
        var menu = CreatePopupMenu();
        AppendMenu(menu, MF_STRING, OpenCommand, I18n.L(lang, "Open Fendania", "打开 Fendania"));
        AppendMenu(menu, MF_SEPARATOR, 0, null);
        AppendMenu(menu, MF_STRING, QuitCommand, I18n.L(lang, "Quit", "退出"));
        GetCursorPos(out var point);
        // The menu closes on a click elsewhere only while its owner is the foreground window.
        SetForegroundWindow(hwnd);
        var command = TrackPopupMenu(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON | TPM_NONOTIFY, point.X, point.Y, 0, hwnd, IntPtr.Zero);
        PostMessage(hwnd, WM_NULL, 0, 0);
        DestroyMenu(menu);
        if (command == OpenCommand) OpenRequested?.Invoke(this, EventArgs.Empty);
        else if (command == QuitCommand) QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    private const uint WM_NULL = 0x0000;
    private const uint WM_LBUTTONUP = 0x0202;
    private const uint WM_RBUTTONUP = 0x0205;
    private const uint NIM_ADD = 0x0;
    private const uint NIM_DELETE = 0x2;
    private const uint NIF_MESSAGE = 0x1;
    private const uint NIF_ICON = 0x2;
    private const uint NIF_TIP = 0x4;
    private const uint IMAGE_ICON = 1;
    private const uint LR_LOADFROMFILE = 0x10;
    private const uint LR_DEFAULTSIZE = 0x40;
    private const uint MF_STRING = 0x0;
    private const uint MF_SEPARATOR = 0x800;
    private const uint TPM_RIGHTBUTTON = 0x2;
    private const uint TPM_NONOTIFY = 0x80;
    private const uint TPM_RETURNCMD = 0x100;
    private static readonly IntPtr IDI_APPLICATION = new(32512);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public uint cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadImage(IntPtr instance, string name, uint type, int cx, int cy, uint load);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr instance, IntPtr iconName);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    [DllImport("user32.dll")]
    private static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(IntPtr menu, uint flags, nint id, string? text);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(IntPtr menu);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenu(IntPtr menu, uint flags, int x, int y, int reserved, IntPtr hwnd, IntPtr rect);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
}
