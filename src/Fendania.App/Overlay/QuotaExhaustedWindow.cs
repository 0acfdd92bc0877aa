using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Fendania.App.Shell;

namespace Fendania.Overlay;

/// <summary>
/// Shown instead of recording when the week's quota is used up: the day it resets and, on the free plan,
/// Upgrade (raises <see cref="UpgradeRequested"/>). The hotkey path calls it from any thread.
/// </summary>
public sealed class QuotaExhaustedWindow : IDisposable
{
    private readonly DispatcherQueue? _dispatcher;
    private FloatingWindow? _window;
    private bool _disposed;

    public QuotaExhaustedWindow()
    {
        _dispatcher = DispatcherQueue.GetForCurrentThread();
    }

    public event EventHandler? UpgradeRequested;

    public void Show(string resetText, bool showUpgrade, bool isChinese) =>
        ShellUi.SafeEnqueue(_dispatcher, "quota-window", () =>
        {
            if (_disposed) return;
            _window ??= new FloatingWindow(420, 220);
            _window.Content = Build(resetText, showUpgrade, isChinese);
            _window.ShowCentered();
        });

    public void Hide() =>
        ShellUi.SafeEnqueue(_dispatcher, "quota-hide", () => _window?.AppWindow.Hide());

    public void Dispose() =>
        ShellUi.SafeEnqueue(_dispatcher, "quota-dispose", () =>
        {
            _disposed = true;
            _window?.CloseForGood();
            _window = null;
        });

    private UIElement Build(string resetText, bool showUpgrade, bool zh)
    {
        var root = new StackPanel { Padding = new Thickness(20, 18, 20, 16), Spacing = 10 };
        var palette = ShellUi.For(root);
        var title = ShellUi.Body(zh ? "本周额度已用完" : "This week's quota is used up");
        title.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        root.Children.Add(title);
        root.Children.Add(ShellUi.Caption(string.Format(
            zh ? "额度将在 {0} 重置，之后可以继续听写。" : "It resets on {0}; you can dictate again after that.",
            resetText), palette));
        if (showUpgrade)
        {
            root.Children.Add(ShellUi.Caption(zh ? "升级到 Pro，不再受每周额度限制。" : "Upgrade to Pro to keep dictating now.", palette));
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
        if (showUpgrade)
        {
            var upgrade = ShellUi.YellowButton(zh ? "升级" : "Upgrade", "QuotaUpgradeButton");
            upgrade.Click += (_, _) =>
            {
                Hide();
                UpgradeRequested?.Invoke(this, EventArgs.Empty);
            };
            actions.Children.Add(upgrade);
        }
        var close = new Button { Content = zh ? "关闭" : "Close" };
        AutomationProperties.SetAutomationId(close, "QuotaCloseButton");
        close.Click += (_, _) => Hide();
        actions.Children.Add(close);
        root.Children.Add(actions);
        return root;
    }
}
