/*
 * Shows an icon in the Windows notification area and turns clicks on it into events. The
 * constructor starts a window thread through Win32Window.Start, and that thread's creation
 * callback stores the window handle and adds the icon. Shell notifications then reach WindowProc
 * on that thread: a left-button release raises OpenRequested, and a right-button release shows a
 * menu whose choice raises OpenRequested or QuitRequested. Dispose posts WmClose, which removes
 * the icon and destroys the window, and then waits briefly for the thread to end.
 */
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
    /// <summary>
    /// The shell sends this message with the mouse message in the low word of lParam; basing it on
    /// WmApp keeps it out of the range of system messages.
    /// </summary>
    private const uint CallbackMessage = WmApp + 1;
    /// <summary>
    /// The shell identifies the icon by the window handle together with this id, so NimDelete has
    /// to send the same pair that NimAdd sent. NewIconData supplies both.
    /// </summary>
    private const uint IconId = 1;
    /// <summary>
    /// Command ids must be nonzero because TrackPopupMenu returns 0 when the menu is dismissed
    /// without a choice.
    /// </summary>
    private const int OpenCommand = 1;
    private const int QuitCommand = 2;

    /// <summary>
    /// The delegate is kept in a field so it stays reachable while the window class holds a native
    /// function pointer to it, since that pointer does not keep the delegate alive.
    /// </summary>
    private readonly WndProc _wndProc;
    private readonly Thread _thread;
    /// <summary>
    /// Set on the tray thread by the creation callback and cleared there in WmDestroy; Dispose
    /// reads it from whatever thread calls it.
    /// </summary>
    private IntPtr _hwnd;
    private IntPtr _icon;
    /// <summary>
    /// True only for an icon loaded from the .ico file. The stock icon returned by LoadIcon is
    /// shared and is never passed to DestroyIcon.
    /// </summary>
    private bool _ownsIcon;
    /// <summary>
    /// Stays 0 until the first Dispose sets it to 1, which makes later calls return at once.
    /// </summary>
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
        // The wait gives up after two seconds without throwing. If it does, the constructor
        // returns with _hwnd possibly still zero, and Dispose then posts nothing.
        ready.Wait(TimeSpan.FromSeconds(2));
    }

    public event EventHandler? OpenRequested;
    public event EventHandler? QuitRequested;

    public void Dispose()
    {
        // Only the call that changes the value from 0 to 1 goes on.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_hwnd != IntPtr.Zero)
        {
            // Cleanup is posted rather than done here because a window must be destroyed on the
            // thread that created it, and WmClose runs the cleanup there.
            PostMessage(_hwnd, WmClose, 0, 0);
            // A Dispose made on the tray thread itself, for example from a QuitRequested handler,
            // must not wait, because that thread still has to return to its loop to process
            // WmClose.
            if (_thread != Thread.CurrentThread) _thread.Join(TimeSpan.FromSeconds(2));
        }
    }

    private void AddIcon()
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Fendania.ico");
        // With zero width and height, LrDefaultSize loads the file at the system's default icon
        // size.
        _icon = File.Exists(iconPath)
            ? LoadImage(IntPtr.Zero, iconPath, ImageIcon, 0, 0, LrLoadFromFile | LrDefaultSize)
            : IntPtr.Zero;
        _ownsIcon = _icon != IntPtr.Zero;
        // Falls back to the stock application icon when the file is missing or fails to load.
        if (!_ownsIcon) _icon = LoadIcon(IntPtr.Zero, IDI_APPLICATION);

        var data = NewIconData();
        // The flags tell the shell which fields to read: the callback message, the icon and the
        // tooltip.
        data.uFlags = NifMessage | NifIcon | NifTip;
        data.uCallbackMessage = CallbackMessage;
        data.hIcon = _icon;
        data.szTip = "Fendania";
        Shell_NotifyIcon(NimAdd, ref data);
    }

    /// <summary>
    /// cbSize, the marshalled size of the struct, tells the shell which layout it is receiving. The
    /// string fields are set so the marshaller has values to copy into their fixed buffers.
    /// </summary>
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
                // Since uVersion is not set, the low word of lParam carries the mouse message
                // itself. For example, a right-button release gives 0x0205.
                switch ((uint)(lParam.ToInt64() & 0xFFFF))
                {
                    case WmLButtonUp:
                        OpenRequested?.Invoke(this, EventArgs.Empty);
                        break;
                    case WmRButtonUp:
                        ShowMenu(hwnd);
                        break;
                }
                return IntPtr.Zero;
            // The order matters: the icon is removed while the handle in NewIconData is still
            // valid, its image is freed next, and only then is the window destroyed.
            case WmClose:
                var data = NewIconData();
                Shell_NotifyIcon(NimDelete, ref data);
                if (_ownsIcon) DestroyIcon(_icon);
                DestroyWindow(hwnd);
                return IntPtr.Zero;
            case WmDestroy:
                _hwnd = IntPtr.Zero;
                // The quit message makes GetMessage return 0, which ends the loop in
                // Win32Window.Run and lets the thread finish.
                PostQuitMessage(0);
                return IntPtr.Zero;
        }
        return DefWindowProc(hwnd, message, wParam, lParam);
    }

    /// <summary>The right-click menu, in the Windows display language (the tray has no settings of its own).</summary>
    private void ShowMenu(IntPtr hwnd)
    {
        // The language is resolved again each time the menu opens, so a change to the system
        // language shows up the next time.
        var lang = I18n.Resolve(I18n.PreferenceSystem);
        var menu = CreatePopupMenu();
        AppendMenu(menu, MfString, OpenCommand, I18n.L(lang, "Open Fendania", "打开 Fendania"));
        AppendMenu(menu, MfSeparator, 0, null);
        AppendMenu(menu, MfString, QuitCommand, I18n.L(lang, "Quit", "退出"));
        GetCursorPos(out var point);
        // The menu closes on a click elsewhere only while its owner is the foreground window.
        SetForegroundWindow(hwnd);
        // TpmReturnCmd makes this call block until the menu closes and return the chosen id, or 0,
        // without posting a command message. TpmNoNotify also holds back the menu's notification
        // messages.
        var command = TrackPopupMenu(menu, TpmReturnCmd | TpmRightButton | TpmNoNotify, point.X, point.Y, 0, hwnd, IntPtr.Zero);
        // The null message posted to the owner right after the menu closes goes with the
        // SetForegroundWindow call above, as the known pattern for tray menus.
        PostMessage(hwnd, WmNull, 0, 0);
        // The menu is freed before the event is raised, so a handler that blocks or disposes the
        // tray does not leave it allocated.
        DestroyMenu(menu);
        if (command == OpenCommand) OpenRequested?.Invoke(this, EventArgs.Empty);
        else if (command == QuitCommand) QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    private const uint WmNull = 0x0000;
    private const uint WmLButtonUp = 0x0202;
    private const uint WmRButtonUp = 0x0205;
    private const uint NimAdd = 0x0;
    private const uint NimDelete = 0x2;
    private const uint NifMessage = 0x1;
    private const uint NifIcon = 0x2;
    private const uint NifTip = 0x4;
    private const uint ImageIcon = 1;
    private const uint LrLoadFromFile = 0x10;
    private const uint LrDefaultSize = 0x40;
    private const uint MfString = 0x0;
    private const uint MfSeparator = 0x800;
    private const uint TpmRightButton = 0x2;
    private const uint TpmNoNotify = 0x80;
    private const uint TpmReturnCmd = 0x100;
    /// <summary>
    /// The resource id of the stock application icon, passed to LoadIcon in place of a name.
    /// </summary>
    private static readonly IntPtr IDI_APPLICATION = new(32512);

    /// <summary>
    /// The layout must match the shell's Unicode structure field by field. The tooltip, info text
    /// and info title are inline character buffers of 128, 256 and 64 characters.
    /// </summary>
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
