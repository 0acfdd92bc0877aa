/*
 * Runs a hidden popup window with its own class on a dedicated STA thread, for the tray icon and
 * the dictation pill. Start creates the thread, and its Run method registers the class with the
 * caller's window procedure and creates the window at 0,0. Run then hands the handle to the
 * created callback, sets ready and pumps messages until GetMessage stops returning a positive
 * value. Ready is set even when creation fails, so a waiting caller is released and the thread
 * then simply ends. The public constants and user32 imports are the ones the window procedures
 * call.
 */
using System.Runtime.InteropServices;

namespace Fendania.App;

/// <summary>
/// What the tray icon and the dictation pill share: a popup window of its own class on its own STA thread,
/// pumping messages until the window is destroyed, and the user32 calls both make.
/// </summary>
internal static class Win32Window
{
    public const uint WmDestroy = 0x0002;
    public const uint WmClose = 0x0010;
    /// <summary>
    /// The first message number that applications may define for their own use.
    /// </summary>
    public const uint WmApp = 0x8000;
    /// <summary>
    /// A popup window has no caption or border.
    /// </summary>
    private const uint WsPopup = 0x80000000;

    /// <summary>
    /// Matches the native window procedure signature. Callers must keep their instance reachable
    /// for as long as the window exists.
    /// </summary>
    public delegate IntPtr WndProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    /// <summary>Starts the window thread: registers the class, creates the window, lets <paramref name="created"/>
    /// finish it, sets <paramref name="ready"/>, then runs the message loop.</summary>
    public static Thread Start(string threadName, string className, WndProc wndProc, uint exStyle, int width, int height,
        Action<IntPtr> created, ManualResetEventSlim ready)
    {
        // As a background thread it does not keep the process alive at exit.
        var thread = new Thread(() => Run(className, wndProc, exStyle, width, height, created, ready)) { IsBackground = true, Name = threadName };
        // The apartment state can only be set before the thread starts.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    private static void Run(string className, WndProc wndProc, uint exStyle, int width, int height,
        Action<IntPtr> created, ManualResetEventSlim ready)
    {
        // With a null name, this returns the handle of the process's executable module.
        var instance = GetModuleHandle(null);
        var windowClass = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(wndProc),
            hInstance = instance,
            lpszClassName = className,
        };
        RegisterClassEx(ref windowClass);
        var hwnd = CreateWindowEx(exStyle, className, "Fendania", WsPopup, 0, 0, width, height,
            IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);
        if (hwnd != IntPtr.Zero)
        {
            // The callback runs on the window thread before ready is set, so a caller waiting on
            // ready can see what the callback stored.
            created(hwnd);
        }
        ready.Set();
        // Without a window there is nothing to pump, so the thread ends here.
        if (hwnd == IntPtr.Zero) return;

        // GetMessage returns 0 for the quit message and -1 on an error, and either one ends the
        // loop.
        while (GetMessage(out var message, IntPtr.Zero, 0, 0) > 0)
        {
            // TranslateMessage produces character messages from key messages before each message
            // is dispatched to the window procedure.
            TranslateMessage(ref message);
            DispatchMessage(ref message);
        }
    }

    /// <summary>
    /// The string fields are marshalled as pointers to Unicode text, to match the wide-character
    /// version of the class structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize;
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public IntPtr hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public POINT pt;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WNDCLASSEX windowClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG message, IntPtr hwnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG message);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref MSG message);

    [DllImport("user32.dll")]
    public static extern IntPtr DefWindowProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern bool PostMessage(IntPtr hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern void PostQuitMessage(int exitCode);
}
