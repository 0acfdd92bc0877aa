/*
 * Builds the shell's WinUI controls and supplies their colors. A light and a dark Palette of
 * brushes is picked per element by its actual theme and passed into the text, card, row and block
 * factories. The button factories use fixed accent colors and override per-button theme resources
 * instead. Callbacks from other threads go through SafeEnqueue or SafeDefer, which catch
 * exceptions and hand them to LogFailure, which writes only when the settable Log delegate is
 * assigned. Clipboard copying and email masking are standalone helpers, and CopyToClipboard also
 * reports its final failure through LogFailure.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Fendania.Core.Localization;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;

namespace Fendania.App.Shell;

/// <summary>控件工厂 + 统一取色：浅/深两套，尽量贴近 Vibe（MD3 黄色 + 纯灰）。</summary>
internal static class ShellUi
{
    // ---- 全局字号（比系统默认略大，保证可读）----
    public const double BodySize = 14;        // 卡片标题 / 这块的标签 / 导航项
    public const double CaptionSize = 12;     // 说明文字 / 状态文字 / 卡片内边距
    public const double PageTitleSize = 20;   // 页标题

    /// <summary>
    /// The on and off labels come from I18n.L, given the language plus an English and a Chinese
    /// string; isOn only sets the starting state.
    /// </summary>
    public static ToggleSwitch Toggle(UiLanguage lang, bool isOn) => new()
    {
        IsOn = isOn,
        OnContent = I18n.L(lang, "On", "开"), OffContent = I18n.L(lang, "Off", "关"),
    };

    // ---------- 主题感知取色 ----------
    public static Palette For(FrameworkElement element) =>
        element.ActualTheme == ElementTheme.Dark ? DarkPalette : LightPalette;

    // ---------- 取色板（设计语言 v1.4：单蓝强调 + 灰阶；排版见 docs/design-language-v1.md §2/§7）----------
    // 语义层（Yellow/Navy/Orange/Danger）= 静态强调色。
    public static readonly Color Yellow = Color.FromArgb(255, 255, 201, 60);
    public static readonly Color Navy = Color.FromArgb(255, 27, 42, 74);
    public static readonly Color Orange = Color.FromArgb(255, 230, 106, 23);
    public static readonly Color Danger = Color.FromArgb(255, 196, 43, 28);

    // App 级资源 SystemAccentColor 是 v1.4 Cerulean；用户在系统设置里选了别的强调色时
    // 这里会跟着走（哲学：不自选橙/蓝）。
    public static Color Accent()
    {
        // Any exception while reading application resources is swallowed, so callers always get a
        // color back.
        try
        {
            // A missing Application.Current makes the comparison null rather than true, and a
            // resource that is not a Color fails the pattern, so both cases fall through to the
            // fallback below.
            if (Microsoft.UI.Xaml.Application.Current?.Resources.TryGetValue("SystemAccentColor", out var v) == true
                && v is Color c)
                return c;
        }
        catch { }
        // Fixed fallback used when the resource is absent, has the wrong type, or reading it
        // threw.
        return Color.FromArgb(255, 0, 95, 184);
    }

    /// <summary>
    /// Created once at type initialization, so every element given this palette shares the same
    /// brush instances. Alpha values below 255, such as 20 on black, make translucent overlays that
    /// tint whatever lies beneath.
    /// </summary>
    private static readonly Palette LightPalette = new(
        Dark: false,
        PageBg: Solid(255, 250, 250, 252),
        SidebarBg: Solid(255, 244, 244, 246),
        SidebarStroke: Solid(20, 0, 0, 0),
        Card: Solid(255, 255, 255, 255),
        CardStroke: Solid(255, 232, 232, 236),
        Hover: Solid(9, 0, 0, 0),
        Pill: Solid(20, 0, 0, 0),
        Secondary: Solid(255, 110, 110, 115),
        Divider: Solid(20, 0, 0, 0),
        Flyout: Solid(255, 252, 252, 252),
        ToastBackground: Solid(240, 43, 43, 43),
        ToastForeground: Solid(255, 255, 255, 255));

    /// <summary>
    /// Same fields as the light palette; the low-alpha white brushes lighten dark surfaces where
    /// the light palette's black ones darken.
    /// </summary>
    private static readonly Palette DarkPalette = new(
        Dark: true,
        PageBg: Solid(255, 18, 19, 23),
        SidebarBg: Solid(255, 27, 31, 40),
        SidebarStroke: Solid(20, 255, 255, 255),
        Card: Solid(255, 31, 36, 46),
        CardStroke: Solid(255, 45, 51, 63),
        Hover: Solid(15, 255, 255, 255),
        Pill: Solid(26, 255, 255, 255),
        Secondary: Solid(255, 156, 163, 175),
        Divider: Solid(26, 255, 255, 255),
        Flyout: Solid(255, 36, 42, 54),
        ToastBackground: Solid(240, 243, 243, 243),
        ToastForeground: Solid(255, 26, 26, 26));

    /// <summary>
    /// Returns a new brush on every call, so each caller gets its own instance.
    /// </summary>
    public static SolidColorBrush Solid(byte a, byte r, byte g, byte b) =>
        new(Color.FromArgb(a, r, g, b));

    public static SolidColorBrush Solid(Color c) => new(c);

    /// <summary>
    /// Bundles every theme-dependent brush; the factories read single members, such as Secondary
    /// for captions and Divider for the lines between card rows.
    /// </summary>
    public sealed record Palette(
        bool Dark,
        Brush PageBg,
        Brush SidebarBg,
        Brush SidebarStroke,
        Brush Card,
        Brush CardStroke,
        Brush Hover,
        Brush Pill,
        Brush Secondary,
        Brush Divider,
        Brush Flyout,
        Brush ToastBackground,
        Brush ToastForeground);

    // ---------- 控件工厂 ----------
    public static TextBlock PageTitle(string text) => new()
    {
        Text = text,
        FontSize = PageTitleSize,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// With wrap false the text stays on one line and is cut with an ellipsis; with wrap true it
    /// wraps and is never trimmed.
    /// </summary>
    public static TextBlock Body(string text, bool wrap = true) => new()
    {
        Text = text,
        FontSize = BodySize,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
    };

    /// <summary>
    /// Same wrapping rule as Body, but drawn smaller and in the palette's Secondary brush.
    /// </summary>
    public static TextBlock Caption(string text, Palette palette, bool wrap = true) => new()
    {
        Text = text,
        FontSize = CaptionSize,
        Foreground = palette.Secondary,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
    };

    /// <summary>
    /// The top margin of 16 against a bottom margin of 6 keeps the header closer to the card that
    /// follows it.
    /// </summary>
    public static TextBlock GroupHeader(string text) => new()
    {
        Text = text,
        FontSize = BodySize,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Margin = new Thickness(2, 16, 0, 6),
    };

    /// <summary>设置卡片：圆角灰卡，多行之间自动插分割线（Vibe SettingsCard）。</summary>
    public static Border SettingsCard(Palette palette, params UIElement[] rows)
    {
        var stack = new StackPanel();
        // A divider goes before every row except the first, so three rows yield row, line, row,
        // line, row, and zero rows give an empty card.
        for (int i = 0; i < rows.Length; i++)
        {
            if (i > 0)
                stack.Children.Add(new Border { Height = 1, Background = palette.Divider });
            stack.Children.Add(rows[i]);
        }
        return new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = palette.CardStroke,
            Background = palette.Card,
            Child = stack,
            Margin = new Thickness(0, 0, 0, 4),
        };
    }

    /// <summary>设置行：左边 标签 + 灰色说明，右边控件（Vibe SettingsRow）。</summary>
    public static Grid SettingsRow(string label, string description, UIElement control, Palette palette)
    {
        // Vertical padding reuses CaptionSize, giving 16,12,16,12, and MinHeight keeps short rows
        // as tall as their neighbours.
        var grid = new Grid
        {
            Padding = new Thickness(16, CaptionSize, 16, CaptionSize),
            MinHeight = 56,
            ColumnSpacing = 16,
        };
        // The star column takes all width left after the auto-sized control column, so long labels
        // wrap instead of pushing the control out.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(Body(label));
        // A null, empty or whitespace description adds no caption, leaving only the label.
        if (!string.IsNullOrWhiteSpace(description))
            text.Children.Add(Caption(description, palette));
        grid.Children.Add(text);

        // Only a FrameworkElement is aligned and placed in column 1; any other UIElement passed
        // here is not added to the row.
        if (control is FrameworkElement fe)
        {
            fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(fe, 1);
            grid.Children.Add(fe);
        }
        return grid;
    }

    /// <summary>设置区块：标签/灰色说明在上，下面放自由控件（下拉框/快捷键格子）。</summary>
    public static StackPanel SettingsBlock(string label, string description, UIElement body, Palette palette)
    {
        // Bottom padding uses BodySize, so the block is padded 16,12,16,14 around the label,
        // optional caption and body.
        var stack = new StackPanel { Padding = new Thickness(16, CaptionSize, 16, BodySize), Spacing = 8 };
        stack.Children.Add(Body(label));
        if (!string.IsNullOrWhiteSpace(description))
            stack.Children.Add(Caption(description, palette));
        stack.Children.Add(body);
        return stack;
    }

    /// <summary>
    /// The font family lists two icon fonts; the glyph is drawn with the first one available.
    /// </summary>
    public static FontIcon Icon(string glyph, double size = 16) => new()
    {
        FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
        Glyph = glyph,
        FontSize = size,
    };

    // ---------- 日志接力 ----------
    // 快捷键/托盘/后台任务等回调一律走 SafeEnqueue / SafeDefer，异常落日志不上浮
    // （WinUI 里未捕获的异常会直接退出程序，没有这道壳就是无提示闪退）。
    public static Action<string>? Log { get; set; }

    /// <summary>
    /// Writes the exception type, its HResult as eight hex digits (an HResult of -1 prints as
    /// 0xFFFFFFFF) and the stack trace; nothing is written while Log is null.
    /// </summary>
    public static void LogFailure(string where, Exception ex) =>
        Log?.Invoke($"ui failure [{where}]: {ex.GetType().Name} 0x{ex.HResult:X8}\n{ex.StackTrace}");

    public static void SafeEnqueue(DispatcherQueue? queue, string where, Action action)
    {
        // With no queue, or when already on the queue's thread, the action runs synchronously
        // before this method returns.
        if (queue is null || queue.HasThreadAccess) { RunSafe(); return; }
        // From another thread the action is queued, and this method returns without waiting for
        // it.
        queue.TryEnqueue(RunSafe);

        void RunSafe()
        {
            try { action(); }
            catch (Exception ex) { LogFailure(where, ex); }
        }
    }

    /// <summary>
    /// Unlike SafeEnqueue, this always queues, even on the queue's own thread, so the action runs
    /// after the current work finishes; a null queue means the action never runs.
    /// </summary>
    public static void SafeDefer(DispatcherQueue? queue, string where, Action action) =>
        queue?.TryEnqueue(() =>
        {
            try { action(); }
            catch (Exception ex) { LogFailure(where, ex); }
        });

    /// <summary>
    /// Borderless icon-only button with a transparent background; the tooltip text doubles as its
    /// accessible name, since there is no visible text.
    /// </summary>
    public static Button IconButton(string glyph, string tooltip, string automationId)
    {
        var btn = new Button
        {
            Content = Icon(glyph, BodySize),
            Width = 30, Height = 28, Padding = new Thickness(0),
            Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(4),
        };
        ToolTipService.SetToolTip(btn, tooltip);
        AutomationProperties.SetName(btn, tooltip);
        AutomationProperties.SetAutomationId(btn, automationId);
        return btn;
    }

    /// <summary>
    /// With a glyph, the content becomes a horizontal row of a small icon and semibold text;
    /// without one, the plain string is the content.
    /// </summary>
    public static Button YellowButton(string text, string automationId, string? glyph = null)
    {
        object content = text;
        if (glyph is not null)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(Icon(glyph, CaptionSize));
            row.Children.Add(new TextBlock { Text = text, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            content = row;
        }
        var btn = new Button
        {
            Content = content,
            Background = Solid(Yellow),
            Foreground = Solid(Navy),
            BorderThickness = new Thickness(0),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Padding = new Thickness(BodySize, 5, BodySize, 6),
            CornerRadius = new CornerRadius(4),
        };
        // The accessible name is the text alone, whether or not a glyph is shown.
        AutomationProperties.SetName(btn, text);
        AutomationProperties.SetAutomationId(btn, automationId);
        // Keeps the yellow fill with navy text on hover and switches to a slightly different
        // yellow while pressed.
        KeepColors(btn, Solid(Yellow), Solid(Navy), Solid(255, 240, 184, 46));
        return btn;
    }

    /// <summary>Button with custom colors at EVERY state. WinUI's Button uses
    /// SystemControlHighlight* brushes when a highlight color is set (accent),
    /// overriding Background on pointer-over. Overriding the named theme
    /// resources in code-behind resources takes MergedDictionaries precedence
    /// and keeps hover/press colors under our control.</summary>
    public static void KeepColors(Button btn, Brush background, Brush foreground, Brush? pressed = null)
    {
        // These keys are set in the button's own Resources, so its hover and pressed states
        // resolve to these brushes rather than the app theme ones.
        btn.Resources["ButtonBackgroundPointerOver"] = background;
        // When no pressed brush is given, the pressed state looks the same as hover.
        btn.Resources["ButtonBackgroundPressed"] = pressed ?? background;
        btn.Resources["ButtonForegroundPointerOver"] = foreground;
        btn.Resources["ButtonForegroundPressed"] = foreground;
        btn.Resources["ButtonBorderBrushPointerOver"] = background;
        btn.Resources["ButtonBorderBrushPressed"] = pressed ?? background;
    }

    /// <summary>用户主动复制必须成功：剪贴板仍被占用时的短暂重试，重试仍失败才如实失败
    /// （调用方据此提示"复制失败"）。</summary>
    public static bool CopyToClipboard(string text)
    {
        // At most two attempts: a first failure waits 60 ms and retries, and a second failure is
        // logged and returns false.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // A fresh package is built on each attempt; null text is stored as an empty
                // string.
                var package = new DataPackage();
                package.SetText(text ?? string.Empty);
                Clipboard.SetContent(package);
                // A failed Flush is ignored and the copy still counts as successful, because
                // SetContent already returned.
                try { Clipboard.Flush(); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                if (attempt == 1) { LogFailure("clipboard", ex); return false; }
                // Blocks the calling thread for the pause between attempts.
                System.Threading.Thread.Sleep(60);
            }
        }
        return false;
    }

    /// <summary>邮箱打码：只露首字母+域名，供界面显示。</summary>
    public static string MaskEmail(string email)
    {
        // Keeps the first character and everything from the @ onward, so "name@host" becomes
        // "n***@host".
        var at = email.IndexOf('@');
        // An @ at index 0, or no @ at all (IndexOf returns -1), leaves the string unchanged.
        return at > 0 ? email[0] + "***" + email[at..] : email;
    }
}
