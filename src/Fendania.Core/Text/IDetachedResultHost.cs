namespace Fendania.Core.Text;

/// <summary>Shows a result that could not be pasted into the focused window, with the reason it was held back.</summary>
public interface IDetachedResultHost
{
    /// <summary>
    /// The reason is the caller's short code, such as "paste_rejected" or "clipboard_unavailable".
    /// </summary>
    void ShowDetachedResult(string text, string reason);
}
