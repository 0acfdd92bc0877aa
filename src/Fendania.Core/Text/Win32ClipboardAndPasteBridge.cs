/*
 * Does clipboard and paste work for text delivery, running every Win32 call on one dedicated STA
 * thread. Public methods queue a delegate through Invoke and wait up to two seconds. They return a
 * fixed fallback on timeout, on an exception, or on a non-Windows OS. A successful
 * TrySetClipboardText records the clipboard sequence number it produced. TryRestoreSnapshot later
 * compares against that number and skips restoring when too many other writes have happened since.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace Fendania.Core.Text;

// Borrowed write + paste mechanics. The snapshot step copies CF_UNICODETEXT bytes into app-owned
// managed strings, never a live clipboard HANDLE.
// Every Win32 clipboard call must run on one STA thread.
internal sealed class Win32ClipboardAndPasteBridge : IClipboardAndPasteBridge
{
    /// <summary>
    /// The queue the STA thread drains; every clipboard and input call reaches Win32 through it.
    /// </summary>
    private readonly BlockingCollection<Action> _work = new();
    private readonly Thread _sta;
    /// <summary>
    /// Sequence number read after this bridge's last successful write; null until one succeeds, and
    /// only touched on the STA thread.
    /// </summary>
    private uint? _expectedSeqAfterOurWrite;

    public Win32ClipboardAndPasteBridge()
    {
        // Background, so the thread does not keep the process alive.
        _sta = new Thread(Pump) { IsBackground = true, Name = "Fendania.ClipboardPaste" };
        _sta.SetApartmentState(ApartmentState.STA);
        _sta.Start();
    }

    public ClipboardSnapshot CaptureSnapshot()
    {
        if (!OperatingSystem.IsWindows()) return new(0, null);
        // The fallback has sequence 0 and no text, which TryRestoreSnapshot treats as nothing to
        // restore.
        return Invoke(CaptureSnapshotOnSta, new ClipboardSnapshot(0, null));
    }

    // suppress = keep history/other clipboard monitors from indexing our transient write.
    public bool TrySetClipboardText(string text, bool suppressHistory) =>
        OperatingSystem.IsWindows() && Invoke(() => TrySetClipboardTextOnSta(text, suppressHistory), false);

    public void TryRestoreSnapshot(ClipboardSnapshot snapshot)
    {
        if (!OperatingSystem.IsWindows()) return;
        Invoke(() => { TryRestoreSnapshotOnSta(snapshot); return true; }, false);
    }

    public void FocusTarget(nint hwnd)
    {
        if (!OperatingSystem.IsWindows() || hwnd == 0) return;
        Invoke(() => { SetForegroundWindow(hwnd); return true; }, false);
    }

    public bool SendCtrlV() =>
        OperatingSystem.IsWindows() && Invoke(SendCtrlVOnSta, false);

    private void Pump()
    {
        // Touch this thread's message queue before serving and keep the loop as the STA owner.
        PeekMessage(out _, 0, 0, 0, 0);
        // Blocks until work arrives; exceptions are swallowed so one failing action cannot end the
        // loop and strand later callers.
        foreach (var action in _work.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch
            {
            }
        }
    }

    private T Invoke<T>(Func<T> func, T fallback)
    {
        // Calls already on the STA thread run inline, since queueing and waiting would deadlock
        // the only consumer.
        if (Thread.CurrentThread == _sta)
        {
            try
            {
                return func();
            }
            catch
            {
                return fallback;
            }
        }

        var result = fallback;
        var state = 0; // 1 once the work runs, 2 once the caller gave up waiting for it
        using var done = new ManualResetEventSlim(false);
        _work.Add(() =>
        {
            // Only the first state change counts: if the caller already timed out and set 2, this
            // work is skipped.
            if (Interlocked.CompareExchange(ref state, 1, 0) != 0) return;
            try
            {
                result = func();
            }
            catch
            {
                result = fallback;
            }
            finally
            {
                done.Set();
            }
        });
        // Two seconds caps how long a caller blocks on a busy clipboard.
        if (done.Wait(TimeSpan.FromSeconds(2))) return result;
        // Too late: work still queued must not run after the caller has moved on to its fallback.
        Interlocked.CompareExchange(ref state, 2, 0);
        return fallback;
    }

    private ClipboardSnapshot CaptureSnapshotOnSta()
    {
        // Read before opening, so a snapshot still carries the sequence number when the clipboard
        // cannot be opened; its text is then null.
        var seq = GetClipboardSequenceNumber();
        if (!OpenClipboardWithRetry()) return new ClipboardSnapshot(seq, null);
        try
        {
            string? unicode = null;
            var handle = GetClipboardData(CfUnicodeText);
            if (handle != 0)
            {
                var locked = GlobalLock(handle);
                if (locked != 0)
                {
                    try
                    {
                        // Reads UTF-16 up to the first NUL.
                        unicode = Marshal.PtrToStringUni(locked);
                    }
                    finally
                    {
                        GlobalUnlock(handle);
                    }
                }
            }

            return new ClipboardSnapshot(seq, unicode);
        }
        finally
        {
            CloseClipboard();
        }
    }

    private bool TrySetClipboardTextOnSta(string text, bool suppressHistory)
    {
        if (!OpenClipboardWithRetry()) return false;
        var ok = false;
        try
        {
            // Clears every existing format, so afterwards the clipboard holds only this text and
            // any markers.
            if (!EmptyClipboard()) return false;
            if (!WriteUnicodeToClipboardLocked(text)) return false;
            if (suppressHistory)
            {
                // The markers are added after the text, and failing to add them does not fail the
                // write.
                MarkIgnoreHistoryLocked("ExcludeClipboardContentFromMonitorProcessing");
                MarkIgnoreHistoryLocked("CanIncludeInClipboardHistory");
            }

            ok = true;
            return true;
        }
        finally
        {
            CloseClipboard();
            // Read after CloseClipboard so the number already counts this write.
            if (ok) _expectedSeqAfterOurWrite = GetClipboardSequenceNumber();
        }
    }

    private void TryRestoreSnapshotOnSta(ClipboardSnapshot snapshot)
    {
        // A snapshot without text, including the fallback, restores nothing.
        if (snapshot.UnicodeText is null) return;

        var current = GetClipboardSequenceNumber();
        // With a recorded write, one further change is tolerated; otherwise up to five changes
        // since the snapshot. Example: a recorded 100 lets the restore proceed while the current
        // number is at most 101.
        var expectedMax = (_expectedSeqAfterOurWrite + 1) ?? (snapshot.SequenceNumber + 5);
        if (current > expectedMax) return;
        if (!OpenClipboardWithRetry()) return;
        try
        {
            EmptyClipboard();
            WriteUnicodeToClipboardLocked(snapshot.UnicodeText);
        }
        finally
        {
            CloseClipboard();
        }
    }

    private const uint CfUnicodeText = 13;
    private const uint GmemMoveable = 0x0002;
    private const uint InputKeyboard = 1;
    private const uint KeyeventfKeyup = 2;
    private const ushort VkControl = 0x11;
    private const ushort VkV = 0x56;

    /// <summary>
    /// Passed as cbSize to SendInput, so it must include the padded union below.
    /// </summary>
    internal static int NativeInputBytes => Marshal.SizeOf<Input>();

    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint hWndNewOwner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint uFormat);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint uFormat, nint hMem);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormatW(string lpszFormat);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint hMem);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint hMem);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint hMem);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint cInputs, Input[] pInputs, int cbSize);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")] private static extern bool PeekMessage(out NativeMessage msg, nint hwnd, uint min, uint max, uint remove);

    private struct NativeMessage
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    // The largest member of the native INPUT union is the mouse struct, which carries pointer-sized fields on x64.
    // Keyboard SendInput fails unless cbSize includes that padded union.
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint type;
        public InputUnion u;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public KeybdInput ki;
        [FieldOffset(0)] public MouseInputPadding mi;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInputPadding
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    private static Input KeyInput(ushort vk, uint flags) => new()
    {
        type = InputKeyboard,
        u = new InputUnion
        {
            ki = new KeybdInput
            {
                wVk = vk,
                dwFlags = flags,
            },
        },
    };

    private bool SendCtrlVOnSta()
    {
        // A physical Ctrl/Shift/Alt/Win may still be held at paste-decision time,
        // so release those modifiers before sending Ctrl+V in one SendInput call.
        ReleaseStuckModifiers();
        var inputs = new[]
        {
            KeyInput(VkControl, 0),
            KeyInput(VkV, 0),
            KeyInput(VkV, KeyeventfKeyup),
            KeyInput(VkControl, KeyeventfKeyup),
        };
        // Success only when all four key events were injected.
        return SendInput((uint)inputs.Length, inputs, NativeInputBytes) == inputs.Length;
    }

    private static void ReleaseStuckModifiers()
    {
        // L/R Ctrl, Shift, Alt, then Win.
        ushort[] modifiers = [0xA2, 0xA3, 0xA0, 0xA1, 0xA4, 0xA5, 0x5B, 0x5C];
        var inputs = new List<Input>();
        foreach (var vk in modifiers)
        {
            // A set high bit means the key is down right now.
            if ((GetAsyncKeyState(vk) & 0x8000) != 0)
            {
                inputs.Add(KeyInput(vk, KeyeventfKeyup));
            }
        }

        if (inputs.Count == 0) return;
        var array = inputs.ToArray();
        SendInput((uint)array.Length, array, NativeInputBytes);
        // Pauses 30 ms, only when at least one modifier was released.
        Thread.Sleep(30);
    }

    private static bool OpenClipboardWithRetry()
    {
        // Up to six attempts 10 ms apart, since another process may be holding the clipboard open.
        for (var index = 0; index < 6; index++)
        {
            if (OpenClipboard(0)) return true;
            Thread.Sleep(10);
        }

        return false;
    }

    private static bool WriteUnicodeToClipboardLocked(string text)
    {
        // The NUL terminates the text in the clipboard's Unicode format; the size is two bytes per
        // UTF-16 unit, plus two for the terminator.
        var bytes = Encoding.Unicode.GetBytes(text + "\0");
        var handle = GlobalAlloc(GmemMoveable, (nuint)bytes.Length);
        if (handle == 0) return false;
        var locked = GlobalLock(handle);
        if (locked == 0)
        {
            GlobalFree(handle);
            return false;
        }

        try
        {
            Marshal.Copy(bytes, 0, locked, bytes.Length);
        }
        finally
        {
            GlobalUnlock(handle);
        }

        // After a successful SetClipboardData the system owns the memory, so it is freed only on
        // failure.
        if (SetClipboardData(CfUnicodeText, handle) == 0)
        {
            GlobalFree(handle);
            return false;
        }

        return true;
    }

    private static void MarkIgnoreHistoryLocked(string formatName)
    {
        var format = RegisterClipboardFormatW(formatName);
        if (format == 0) return;
        var handle = GlobalAlloc(GmemMoveable, 4);
        if (handle == 0) return;
        var locked = GlobalLock(handle);
        if (locked != 0)
        {
            // Each marker's data is a 4-byte zero value.
            Marshal.WriteInt32(locked, 0);
            GlobalUnlock(handle);
        }

        if (SetClipboardData(format, handle) == 0)
        {
            GlobalFree(handle);
        }
    }
}
