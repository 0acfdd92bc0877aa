using Fendania.Core.Diagnostics;

namespace Fendania.Core.Text;

/// <summary>
/// Delivers a result into the focused window: the gate holds it back (no window, elevated target), a switch to
/// another process retargets, then the text goes through the clipboard and Ctrl+V and the earlier clipboard text
/// comes back. Whatever cannot be pasted goes to the detached result host.
/// </summary>
public sealed class TextInjectionService
{
    private static readonly TimeSpan DefaultRestoreDelay = TimeSpan.FromMilliseconds(250);

    private readonly IClipboardAndPasteBridge _bridge;
    private readonly IWindowProcessQuery _processes;
    private readonly IDetachedResultHost _detachedHost;
    private readonly DiagnosticLogger _logger;
    private readonly TimeSpan _restoreDelay;

    public TextInjectionService(
        IClipboardAndPasteBridge bridge,
        IWindowProcessQuery processes,
        IDetachedResultHost detachedHost,
        DiagnosticLogger logger,
        TimeSpan? restoreDelay = null)
    {
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        _processes = processes ?? throw new ArgumentNullException(nameof(processes));
        _detachedHost = detachedHost ?? throw new ArgumentNullException(nameof(detachedHost));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _restoreDelay = restoreDelay ?? DefaultRestoreDelay;
    }

    public static TextInjectionService CreateDefault(IDetachedResultHost detachedHost, DiagnosticLogger logger) =>
        new(new Win32ClipboardAndPasteBridge(), new Win32WindowProcessQuery(), detachedHost, logger);

    /// <param name="targetPid">The target's process when the caller captured it with the window; else it is queried.</param>
    /// <param name="currentForeground">The window in front now; another process there takes the paste.</param>
    public async Task<TextInjectionOutcome> InjectAsync(
        string text,
        nint targetHwnd,
        string? traceId = null,
        uint? targetPid = null,
        CancellationToken ct = default,
        nint currentForeground = 0,
        bool? isWindows = null)
    {
        // Cancellation is only observed here. Once delivery starts, it runs to the end so the
        // clipboard is always handed back.
        ct.ThrowIfCancellationRequested();
        // An explicit isWindows overrides the OS check.
        if (!(isWindows ?? OperatingSystem.IsWindows()))
        {
            return Detach(text, targetHwnd, false, "not_windows", traceId);
        }

        var pid = targetPid ?? _processes.ProcessId(targetHwnd);
        var currentPid = _processes.ProcessId(currentForeground);
        // On retarget, both the window and its process follow the foreground, so the elevation
        // check below applies to the window that receives the paste.
        var retargeted = DesktopDeliveryGate.ShouldRetarget(pid, currentForeground, currentPid);
        if (retargeted)
        {
            targetHwnd = currentForeground;
            pid = currentPid;
        }

        // Elevation is only queried for a known process; for pid 0 the gate is given false.
        var reason = DesktopDeliveryGate.DetachedReason(targetHwnd, pid, pid != 0 && _processes.IsElevated(pid));
        if (reason is not null)
        {
            return Detach(text, targetHwnd, retargeted, reason, traceId);
        }

        // The snapshot is taken before the clipboard is overwritten, so the earlier text can be
        // put back.
        var snapshot = _bridge.CaptureSnapshot();
        if (!_bridge.TrySetClipboardText(text, suppressHistory: true))
        {
            return Detach(text, targetHwnd, retargeted, "clipboard_unavailable", traceId);
        }

        _bridge.FocusTarget(targetHwnd);
        var pasted = _bridge.SendCtrlV();
        // The target reads the clipboard while it handles Ctrl+V; restore only after it has.
        if (pasted) await Task.Delay(_restoreDelay, CancellationToken.None).ConfigureAwait(false);
        // The restore runs whether or not the paste went through.
        _bridge.TryRestoreSnapshot(snapshot);
        if (!pasted)
        {
            return Detach(text, targetHwnd, retargeted, "paste_rejected", traceId);
        }

        Log(traceId, "pasted", null, retargeted);
        return new TextInjectionOutcome(true, targetHwnd, retargeted, null);
    }

    private TextInjectionOutcome Detach(string text, nint targetHwnd, bool retargeted, string reason, string? traceId)
    {
        _detachedHost.ShowDetachedResult(text, reason);
        Log(traceId, "detached", reason, retargeted);
        return new TextInjectionOutcome(false, targetHwnd, retargeted, reason);
    }

    private void Log(string? traceId, string result, string? reason, bool retargeted) =>
        _logger.Event("text_injection", traceId, new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["result"] = result,
            ["reason"] = reason,
            ["retargeted"] = retargeted,
        });
}
