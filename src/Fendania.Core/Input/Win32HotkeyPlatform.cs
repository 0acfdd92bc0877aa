using System.Runtime.InteropServices;

namespace Fendania.Core.Input;

/// <summary>
/// The Windows hotkey platform: RegisterHotKey on a dedicated message thread (WM_HOTKEY arrives in that
/// thread's queue), and modifier-only chords through a low-level keyboard hook on the same thread. A chord
/// fires when its keys were held together and released with no other key pressed in between.
/// </summary>
public sealed class Win32HotkeyPlatform : IHotkeyPlatform, IModifierChordHotkeyPlatform
{
    private const int WmHotkey = 0x0312;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const int WmInvoke = 0x8001; // WM_APP + 1: run queued work on the message thread.
    private const int WmQuit = 0x0012;
    private const int WhKeyboardLl = 13;
    private const uint ModNoRepeat = 0x4000;
    private const uint LlkhfExtended = 0x01;
    private const uint LlkhfInjected = 0x10;

    private readonly Thread _thread;
    private readonly Queue<Action> _work = new();
    private readonly object _gate = new();
    private readonly HashSet<uint> _down = new();
    /// <summary>
    /// Kept in a field so the delegate handed to SetWindowsHookEx stays reachable while the hook is
    /// installed.
    /// </summary>
    private readonly LowLevelKeyboardProc _hookProc;
    private uint _threadId;
    private IntPtr _hook;
    private IReadOnlyList<HashSet<uint>> _dictationChords = [];
    private IReadOnlyList<HashSet<uint>> _translateChords = [];
    private HashSet<uint>? _chordCandidate;
    private bool _chordSpoiled;
    private bool _disposed;

    public Win32HotkeyPlatform()
    {
        _hookProc = HookCallback;
        using var started = new ManualResetEventSlim();
        _thread = new Thread(() => Run(started)) { IsBackground = true, Name = "Fendania hotkeys" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Waits until the thread has stored its id and created its queue, so the first
        // PostThreadMessage cannot be lost.
        started.Wait();
    }

    public event EventHandler<int>? HotkeyPressed;

    public bool Register(int id, HotkeyModifiers modifiers, uint virtualKey, out int error)
    {
        // Side-specific flags are masked off because RegisterHotKey only takes the MOD_ bits.
        // MOD_NOREPEAT stops repeated WM_HOTKEY while the key is held.
        var win32Modifiers = (uint)(modifiers & (HotkeyModifiers.Alt | HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.Win));
        // With a null window the hotkey belongs to the calling thread, so registering and
        // unregistering must both run on the message thread.
        var (ok, lastError) = Invoke(() =>
            RegisterHotKey(IntPtr.Zero, id, win32Modifiers | ModNoRepeat, virtualKey) ? (true, 0) : (false, Marshal.GetLastWin32Error()));
        error = lastError;
        return ok;
    }

    public void Unregister(int id) => Invoke(() => UnregisterHotKey(IntPtr.Zero, id));

    public bool ConfigureModifierChords(IReadOnlyList<HotkeyBinding> dictation, IReadOnlyList<HotkeyBinding> translate)
    {
        // Only modifier-only bindings with at least one side-specific key become chords; bindings
        // with a key go through Register instead.
        var dictationSets = dictation.Where(b => b.IsModifierOnly).Select(b => b.ToModifierVkSet()).Where(s => s.Count > 0).ToList();
        var translateSets = translate.Where(b => b.IsModifierOnly).Select(b => b.ToModifierVkSet()).Where(s => s.Count > 0).ToList();
        // The chord lists are swapped on the message thread, where the hook callback also runs, so
        // a key event never sees a half-updated pair. Returns false only when a hook was needed
        // and could not be installed.
        return Invoke(() =>
        {
            _dictationChords = dictationSets;
            _translateChords = translateSets;
            var wanted = dictationSets.Count + translateSets.Count > 0;
            if (wanted && _hook == IntPtr.Zero)
            {
                _hook = SetWindowsHookEx(WhKeyboardLl, _hookProc, GetModuleHandle(null), 0);
                return _hook != IntPtr.Zero;
            }
            if (!wanted && _hook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(_hook);
                _hook = IntPtr.Zero;
            }
            return !wanted || _hook != IntPtr.Zero;
        });
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Marked under the gate so any later Invoke throws instead of queueing work that would
            // never run.
            if (_disposed) return;
            _disposed = true;
        }
        PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        // The wait is bounded: if the thread is stuck, Dispose still returns after two seconds.
        _thread.Join(TimeSpan.FromSeconds(2));
    }

    private void Run(ManualResetEventSlim started)
    {
        _threadId = GetCurrentThreadId();
        PeekMessage(out _, IntPtr.Zero, 0, 0, 0); // creates this thread's message queue
        started.Set();
        // GetMessage returns 0 for WM_QUIT and -1 on failure, and both end the loop.
        while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            if (msg.Message == WmHotkey)
            {
                // Raised on this thread for registered hotkeys and chords alike. The hook callback
                // runs here too, so a slow handler delays keyboard hook processing.
                HotkeyPressed?.Invoke(this, (int)msg.WParam);
            }
            else if (msg.Message == WmInvoke)
            {
                // Drains every queued item on each WmInvoke, so items whose posts race with one
                // message are still run.
                while (true)
                {
                    Action? next;
                    lock (_gate) { next = _work.Count > 0 ? _work.Dequeue() : null; }
                    if (next is null) break;
                    next();
                }
            }
        }
        // The hook is removed on the thread that installed it.
        if (_hook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
    }

    private T Invoke<T>(Func<T> action)
    {
        // Calls made from the message thread itself run inline; queueing them would wait on the
        // very thread that has to do the work.
        if (Environment.CurrentManagedThreadId == _thread.ManagedThreadId)
        {
            return action();
        }
        T result = default!;
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _work.Enqueue(() =>
            {
                try { result = action(); }
                catch (Exception ex) { failure = ex; }
                finally { done.Set(); }
            });
            // Posted under the lock, so Dispose's WM_QUIT cannot come before it.
            PostThreadMessage(_threadId, WmInvoke, IntPtr.Zero, IntPtr.Zero);
        }
        done.Wait();
        // An exception thrown by the work is rethrown on the calling thread.
        if (failure is not null) throw failure;
        return result;
    }

    private IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            var info = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            // Injected input, such as SendInput, is ignored and never counts toward a chord.
            if ((info.Flags & LlkhfInjected) == 0)
            {
                var message = (int)wParam;
                // Generic Shift always becomes Left Shift; the extended flag only picks left or
                // right for Control and Alt.
                var vk = HotkeyBinding.NormalizeModifierVk(info.VkCode, (info.Flags & LlkhfExtended) != 0);
                if (message is WmKeyDown or WmSysKeyDown)
                {
                    OnKeyDown(vk);
                }
                else if (message is WmKeyUp or WmSysKeyUp)
                {
                    OnKeyUp(vk);
                }
            }
        }
        // Every event is passed on, so the hook only observes and never swallows keys.
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private void OnKeyDown(uint vk)
    {
        // Any non-modifier key spoils the current chord until all modifiers are up.
        if (!HotkeyBinding.IsModifierVk(vk))
        {
            _chordSpoiled = true;
            return;
        }
        // Auto-repeat of a held modifier adds nothing. Each new modifier snapshots everything
        // held. For example, Right Ctrl down, then Right Shift down, then both released in any
        // order gives {Right Ctrl, Right Shift}.
        if (_down.Add(vk) && !_chordSpoiled)
        {
            _chordCandidate = new HashSet<uint>(_down);
        }
    }

    private void OnKeyUp(uint vk)
    {
        _down.Remove(vk);
        // A chord is judged only when the last held modifier is released.
        if (_down.Count > 0)
        {
            return;
        }

        var candidate = _chordCandidate;
        var spoiled = _chordSpoiled;
        // State is reset before matching, so the next chord starts clean even if a handler throws.
        _chordCandidate = null;
        _chordSpoiled = false;
        if (candidate is null || spoiled)
        {
            return;
        }
        // Translation is checked first, so a chord present in both lists fires translation only.
        if (_translateChords.Any(c => c.SetEquals(candidate)))
        {
            HotkeyPressed?.Invoke(this, GlobalHotkeyManager.TranslateHotkeyId);
        }
        else if (_dictationChords.Any(c => c.SetEquals(candidate)))
        {
            HotkeyPressed?.Invoke(this, GlobalHotkeyManager.DictationHotkeyId);
        }
    }

    private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public UIntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public IntPtr Hwnd;
        public uint Message;
        public UIntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int PtX;
        public int PtY;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out Msg msg, IntPtr hWnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out Msg msg, IntPtr hWnd, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostThreadMessage(uint threadId, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc callback, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);
}
