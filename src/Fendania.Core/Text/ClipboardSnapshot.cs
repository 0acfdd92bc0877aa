namespace Fendania.Core.Text;

/// <summary>
/// 剪贴板快照：仅捕获 Unicode 文本 + 序列号，不保存图片 / 多格式 / 文件。
/// 由 <see cref="IClipboardAndPasteBridge"/> 端口产生与恢复。
/// </summary>
public sealed record ClipboardSnapshot(
    uint SequenceNumber,
    string UnicodeText);

/// <summary>
/// 剪贴板与粘贴端口：宿主提供真实现（剪贴板读写、SendInput 发送 Ctrl+V 等）。
/// 可选的 FocusTarget 默认 no-op。
/// </summary>
public interface IClipboardAndPasteBridge
{
    /// <summary>
    /// Only Unicode text and the sequence number are kept, so images, files or other formats cannot
    /// be restored from this snapshot.
    /// </summary>
    ClipboardSnapshot CaptureSnapshot();

    bool TrySetClipboardText(string text, bool suppressHistory);

    void TryRestoreSnapshot(ClipboardSnapshot snapshot);

    bool SendCtrlV();

    /// <summary>
    /// 注入前把键盘焦点临时切到目标窗口。
    /// 默认实现 no-op：未覆盖的端口（如测试桩）保持 no-op；真实实现可用 SetForegroundWindow 覆盖。
    /// </summary>
    void FocusTarget(nint hwnd)
    {
    }
}
