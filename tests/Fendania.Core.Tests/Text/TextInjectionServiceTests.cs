/*
 * Tests TextInjectionService with fake process, clipboard-and-paste and host objects that record
 * what they are asked to do. The fake bridge logs each call as a string, so a test can compare the
 * exact order of capture, set, focus, paste and restore. The fake host records each text held back
 * together with its reason.
 */
using Fendania.Core.Diagnostics;
using Fendania.Core.Text;

namespace Fendania.Core.Tests.Text;

public sealed class TextInjectionServiceTests
{
    // Window 10 and 11 belong to process 1, window 20 to process 2, window 30 to elevated process 3.
    private readonly FakeProcesses _processes = new();
    private readonly FakeBridge _bridge = new();
    private readonly FakeHost _host = new();

    /// <summary>
    /// A new service is built per call on the same fakes, so assertions read the fakes after
    /// InjectAsync.
    /// </summary>
    private TextInjectionService Service() =>
        new(_bridge, _processes, _host, new DiagnosticLogger(TestDevice.NewRoot()), TimeSpan.Zero);

    [Theory]
    [InlineData(0, 10, false)]
    [InlineData(11, 10, false)]
    [InlineData(20, 20, true)]
    public async Task Paste_SetsTextSendsCtrlVToTargetAndRestoresClipboard(int foreground, int target, bool retargeted)
    {
        var outcome = await Service().InjectAsync("hello", 10, null, null, CancellationToken.None, foreground, true);

        Assert.Equal(new TextInjectionOutcome(true, target, retargeted, null), outcome);
        // The clipboard is captured before it is overwritten with history suppressed, focus and
        // Ctrl+V follow, and the captured "earlier" text is put back last.
        Assert.Equal(["capture", "set hello suppress=True", $"focus {target}", "ctrl+v", "restore earlier"], _bridge.Calls);
        Assert.Empty(_host.Shown);
    }

    [Theory]
    [InlineData(0, true, true, "no_foreground_window")]
    [InlineData(30, true, true, "uipi_elevated")]
    [InlineData(10, true, false, "paste_rejected")]
    [InlineData(10, false, true, "clipboard_unavailable")]
    public async Task HeldBack_GoesToDetachedHostWithReason(int target, bool clipboardOk, bool pasteOk, string reason)
    {
        _bridge.SetOk = clipboardOk;
        _bridge.PasteOk = pasteOk;

        var outcome = await Service().InjectAsync("hello", target, null, null, CancellationToken.None, target, true);

        Assert.False(outcome.Pasted);
        Assert.Equal(reason, outcome.DetachedReason);
        Assert.Equal([("hello", reason)], _host.Shown);
        // Only a rejected paste gets as far as Ctrl+V and then restores the earlier clipboard; the
        // other reasons stop before pasting.
        Assert.Equal(reason == "paste_rejected", _bridge.Calls.Contains("restore earlier"));
        Assert.Equal(reason == "paste_rejected", _bridge.Calls.Contains("ctrl+v"));
    }

    private sealed class FakeProcesses : IWindowProcessQuery
    {
        public uint ProcessId(nint hwnd) => hwnd switch { 10 or 11 => 1, 20 => 2, 30 => 3, _ => 0 };

        public bool IsElevated(uint processId) => processId == 3;
    }

    private sealed class FakeBridge : IClipboardAndPasteBridge
    {
        public List<string> Calls { get; } = [];
        public bool SetOk { get; set; } = true;
        public bool PasteOk { get; set; } = true;

        public ClipboardSnapshot CaptureSnapshot()
        {
            Calls.Add("capture");
            return new ClipboardSnapshot(1, "earlier");
        }

        public bool TrySetClipboardText(string text, bool suppressHistory)
        {
            Calls.Add($"set {text} suppress={suppressHistory}");
            return SetOk;
        }

        public void TryRestoreSnapshot(ClipboardSnapshot snapshot) => Calls.Add($"restore {snapshot.UnicodeText}");

        public bool SendCtrlV()
        {
            Calls.Add("ctrl+v");
            return PasteOk;
        }

        public void FocusTarget(nint hwnd) => Calls.Add($"focus {hwnd}");
    }

    private sealed class FakeHost : IDetachedResultHost
    {
        public List<(string Text, string Reason)> Shown { get; } = [];

        public void ShowDetachedResult(string text, string reason) => Shown.Add((text, reason));
    }
}
