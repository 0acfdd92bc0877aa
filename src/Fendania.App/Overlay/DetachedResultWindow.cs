using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Fendania.App.Shell;
using Fendania.Core.Localization;
using Fendania.Core.Text;

namespace Fendania.Overlay;

/// <summary>
/// Shows a result that could not be pasted into the focused window (or a translation that fell back to the raw
/// words), with why and a Copy button. Text delivery calls it from any thread.
/// </summary>
public sealed class DetachedResultWindow : IDetachedResultHost, IDisposable
{
    private readonly Func<UiLanguage> _language;
    private readonly DispatcherQueue? _dispatcher;
    private FloatingWindow? _window;
    private bool _disposed;

    public DetachedResultWindow(Func<UiLanguage> language)
    {
        _language = language ?? throw new ArgumentNullException(nameof(language));
        _dispatcher = DispatcherQueue.GetForCurrentThread();
    }

    public void ShowDetachedResult(string text, string reason) =>
        ShellUi.SafeEnqueue(_dispatcher, "detached-result", () =>
        {
            if (_disposed) return;
            _window ??= new FloatingWindow(460, 300);
            _window.Content = Build(text ?? string.Empty, reason, _language());
            _window.ShowCentered();
        });

    public void Dismiss() =>
        ShellUi.SafeEnqueue(_dispatcher, "detached-dismiss", () => _window?.AppWindow.Hide());

    public void Dispose() =>
        ShellUi.SafeEnqueue(_dispatcher, "detached-dispose", () =>
        {
            _disposed = true;
            _window?.CloseForGood();
            _window = null;
        });

    private UIElement Build(string text, string reason, UiLanguage lang)
    {
        var root = new StackPanel { Padding = new Thickness(20, 16, 20, 16), Spacing = 10 };
        var palette = ShellUi.For(root);
        var title = ShellUi.Body(reason == "translate_failed"
            ? I18n.L(lang, "Translation didn't come through", "翻译没有成功")
            : I18n.L(lang, "Couldn't paste into the app", "没能贴入当前应用"));
        title.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        root.Children.Add(title);
        root.Children.Add(ShellUi.Caption(reason switch
        {
            "translate_failed" => I18n.L(lang, "Here is what you said; copy it from here.", "这是你的原话，可以从这里复制。"),
            "uipi_elevated" => I18n.L(lang,
                "The app in front runs as administrator, so Fendania can't paste into it. Copy the text from here.",
                "前台应用以管理员身份运行，Fendania 无法贴入。请从这里复制。"),
            _ => I18n.L(lang, "Copy the text from here and paste it where you need it.", "请从这里复制文字，再粘贴到需要的地方。"),
        }, palette));

        var box = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 110,
        };
        AutomationProperties.SetAutomationId(box, "DetachedResultText");
        root.Children.Add(box);

        var status = ShellUi.Caption(string.Empty, palette);
        var copy = ShellUi.YellowButton(I18n.L(lang, "Copy", "复制"), "DetachedResultCopyButton", "\uE8C8");
        copy.Click += (_, _) => status.Text = ShellUi.CopyToClipboard(text)
            ? I18n.L(lang, "Copied", "已复制")
            : I18n.L(lang, "Couldn't copy, try again", "复制失败，请重试");
        var close = new Button { Content = I18n.L(lang, "Close", "关闭") };
        AutomationProperties.SetAutomationId(close, "DetachedResultCloseButton");
        close.Click += (_, _) => Dismiss();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(copy);
        actions.Children.Add(close);
        status.VerticalAlignment = VerticalAlignment.Center;
        actions.Children.Add(status);
        root.Children.Add(actions);
        return root;
    }
}
