/*
 * Two WinUI controls that show the current billing plan: a quota card for account settings and a
 * compact account block for the sidebar. Each one rebuilds its whole visual tree in Rebuild from
 * BillingService.CurrentPlan and the UI language resolved by AppSettingsStore, then puts the new
 * tree inside one Border that it owns. The PlanChanged and SettingsChanged events only queue a
 * Rebuild through SafeEnqueue on the control's DispatcherQueue. Buttons call BillingService's
 * async methods for redeeming a code, checkout and the billing portal. Every text is chosen
 * between English and Chinese with I18n.L.
 */
using Fendania.Core.Billing;
using Fendania.Core.Localization;
using Fendania.Core.Storage;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using static Fendania.App.Shell.ShellUi;

namespace Fendania.App.Pages;

/// <summary>账户设置里的方案/额度卡片，数据来自 BillingService。</summary>
public sealed class AccountQuotaCardView : UserControl
{
    private readonly BillingService _billing;

    private readonly AppSettingsStore _settings;

    /// <summary>
    /// This Border is the only part of the card that lasts between rebuilds. Rebuild swaps its
    /// Child, so nothing else keeps state.
    /// </summary>
    private readonly Border _frame;

    public AccountQuotaCardView(BillingService billing, AppSettingsStore settings)
    {
        _billing = billing;
        _settings = settings;
        _frame = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 14, 16, 14),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x18, 0, 0, 0)),
            Background = new SolidColorBrush(Color.FromArgb(0x0E, 0, 0, 0))
        };
        Content = _frame;
        // The event handlers only queue a rebuild. The direct Rebuild call below fills the card
        // right away, before any event fires.
        _billing.PlanChanged += (_, _) => DispatchRebuild();
        _settings.SettingsChanged += (_, _) => DispatchRebuild();
        Rebuild();
    }

    private void DispatchRebuild()
    {
        // Rebuild is passed as a delegate, so it runs later on this control's queue and not inside
        // the event handler.
        SafeEnqueue(DispatcherQueue, "account-quota", Rebuild);
    }

    private void Rebuild()
    {
        UiLanguage language = _settings.ResolveUiLanguage();
        PlanInfo? plan = _billing.CurrentPlan;
        var stack = new StackPanel { Spacing = 10 };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // With no plan the heading is the generic "Subscription" text. A Pro plan shows the
        // product name without translation, and any other plan shows the localized "Free".
        string title = plan == null
            ? I18n.L(language, "Subscription", "方案与额度")
            : plan.IsPro ? "Fendania Pro" : I18n.L(language, "Free", "免费版");
        var titleBlock = new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titleBlock, 0);
        header.Children.Add(titleBlock);
        // The more menu appears only when the service allows redemption. Without it the Auto
        // column stays empty and the title takes the full width.
        if (_billing.AllowsRedemption)
        {
            var flyout = new MenuFlyout();
            var redeem = new MenuFlyoutItem { Text = I18n.L(language, "Redeem Code", "兑换码") };
            AutomationProperties.SetAutomationId(redeem, "AccountRedeemCodeButton");
            redeem.Click += async (_, _) => await _billing.OpenRedeemAsync();
            flyout.Items.Add(redeem);
            var more = new Button { Content = "···", Flyout = flyout };
            AutomationProperties.SetAutomationId(more, "AccountQuotaMoreButton");
            Grid.SetColumn(more, 1);
            header.Children.Add(more);
        }
        stack.Children.Add(header);
        // While there is no plan, the card shows only a dash and returns early, so it has no rows
        // and no action buttons. Child must be set before the return, or the old tree would stay.
        if (plan == null)
        {
            stack.Children.Add(new TextBlock { Text = "–", Foreground = new SolidColorBrush(Color.FromArgb(0xA0, 0x60, 0x60, 0x60)) });
            _frame.Child = stack;
            return;
        }
        if (plan.IsPro)
        {
            (string sourceValue, string sourceCopy) = QuotaDisplay.FormatSubscriptionChannelCopy(plan, language);
            stack.Children.Add(BuildInfoRow(I18n.L(language, "Channel", "来源渠道"), sourceValue));
            string? billingValue = QuotaDisplay.FormatBillingText(plan, language);
            // Both the billing row and the renewal row are optional. A null result from
            // QuotaDisplay simply leaves that row out.
            if (billingValue != null)
                stack.Children.Add(BuildInfoRow(I18n.L(language, "Billing", "计费"), billingValue));
            if (QuotaDisplay.FormatRenewal(plan, language) is { } renewalRow)
                stack.Children.Add(BuildInfoRow(renewalRow.Label, renewalRow.Value));
            stack.Children.Add(new TextBlock
            {
                Text = sourceCopy,
                FontSize = CaptionSize,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromArgb(0xB4, 0x60, 0x60, 0x60))
            });
            // CanManage is checked first. If it is false, an "apple" source (any letter case)
            // still gets a button with its own label and automation id. Both buttons open the same
            // billing portal, and all other sources get no button.
            if (plan.CanManage)
            {
                var manage = new Button { Content = I18n.L(language, "Manage Subscription", "管理订阅") };
                AutomationProperties.SetAutomationId(manage, "QuotaCardManageButton");
                manage.Click += async (_, _) => await _billing.OpenBillingPortalAsync();
                stack.Children.Add(manage);
            }
            else if (string.Equals(plan.Source, "apple", StringComparison.OrdinalIgnoreCase))
            {
                var manage = new Button { Content = I18n.L(language, "Manage in Apple Subscriptions", "前往 Apple 订阅页管理") };
                AutomationProperties.SetAutomationId(manage, "QuotaCardManageAppleButton");
                manage.Click += async (_, _) => await _billing.OpenBillingPortalAsync();
                stack.Children.Add(manage);
            }
        }
        else
        {
            // A free plan shows this week's usage and the reset time in place of channel and
            // billing details, followed by the upgrade button.
            stack.Children.Add(BuildInfoRow(I18n.L(language, "This week", "本周"), QuotaDisplay.FormatUsageText(plan, language)));
            stack.Children.Add(BuildInfoRow(I18n.L(language, "Resets", "额度重置"), QuotaDisplay.FormatResetText(plan, language)));
            var upgrade = new Button
            {
                Content = I18n.L(language, "Upgrade to Pro", "升级 Pro"),
                Background = new SolidColorBrush(Yellow),
                Foreground = new SolidColorBrush(Navy),
                FontWeight = FontWeights.SemiBold
            };
            AutomationProperties.SetAutomationId(upgrade, "QuotaCardUpgradeButton");
            upgrade.Click += async (_, _) => await _billing.StartCheckoutAsync();
            stack.Children.Add(upgrade);
        }
        _frame.Child = stack;
    }

    /// <summary>
    /// The label fills the star column and the value sits in the Auto column, so values line up on
    /// the right edge.
    /// </summary>
    private static Grid BuildInfoRow(string label, string value)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var labelBlock = new TextBlock { Text = label, FontSize = 13 };
        var valueBlock = new TextBlock { Text = value, FontSize = 13, Foreground = new SolidColorBrush(Color.FromArgb(0xB4, 0x60, 0x60, 0x60)) };
        Grid.SetColumn(labelBlock, 0);
        Grid.SetColumn(valueBlock, 1);
        row.Children.Add(labelBlock);
        row.Children.Add(valueBlock);
        return row;
    }
}

/// <summary>
/// 侧边栏账户块：邮箱 + 方案 → 本周用量进度条 → Upgrade to Pro。
/// 数据来自 BillingService.CurrentPlan；整块点击跳转账户设置。
/// </summary>
public sealed class SidebarAccountView : UserControl
{
    private readonly BillingService _billing;
    private readonly AppSettingsStore _settings;
    private readonly DpapiCredentialStore _credentials;
    private readonly Action _openAccountSettings;
    private readonly Border _frame;

    public SidebarAccountView(BillingService billing, AppSettingsStore settings, DpapiCredentialStore credentials, Action openAccountSettings)
    {
        _billing = billing;
        _settings = settings;
        _credentials = credentials;
        _openAccountSettings = openAccountSettings;
        _frame = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(8, 4, 8, 8), BorderThickness = new Thickness(1) };
        Content = _frame;
        _billing.PlanChanged += (_, _) => DispatchRebuild();
        _settings.SettingsChanged += (_, _) => DispatchRebuild();
        // Theme changes call Rebuild directly because the palette brushes are read once per build
        // through For(this). Without this, the old colors would stay after the theme changes.
        ActualThemeChanged += (_, _) => Rebuild();
        Rebuild();
    }

    /// <summary>刷新显示。</summary>
    public void Refresh() => DispatchRebuild();

    private void DispatchRebuild() => SafeEnqueue(DispatcherQueue, "sidebar-account", Rebuild);

    private void Rebuild()
    {
        // The palette is read first so the frame brushes follow the current theme on every
        // rebuild.
        Palette p = For(this);
        _frame.Background = p.Card;
        _frame.BorderBrush = p.CardStroke;
        UiLanguage language = _settings.ResolveUiLanguage();
        PlanInfo? plan = _billing.CurrentPlan;
        // Exhaustion comes from the service and is not computed here from ShownUsed and Limit. It
        // controls both the caption text and the bar color.
        bool exhausted = _billing.IsExhausted;     // 本周额度已用完
        string? email = _credentials.Email;
        var stack = new StackPanel { Spacing = 8 };
        // 点击账户区跳转账户设置
        var block = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4)
        };
        // The accessible name and the tooltip use the same localized text, because the button's
        // content is a panel and not a label.
        AutomationProperties.SetAutomationId(block, "sidebar-account");
        AutomationProperties.SetName(block, I18n.L(language, "Account settings", "账户设置"));
        ToolTipService.SetToolTip(block, I18n.L(language, "Account settings", "账户设置"));
        block.Click += (_, _) => _openAccountSettings();
        var info = new StackPanel { Spacing = 6 };
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A null, empty or whitespace email falls back to the word "Account". MaskEmail only ever
        // receives a non-blank value, and the ! only silences the nullable warning.
        row.Children.Add(Body(string.IsNullOrWhiteSpace(email) ? I18n.L(language, "Account", "账户") : MaskEmail(email!)));
        // The tag matches the card's title states: a dash while the plan is missing, "Pro", or the
        // localized "Free".
        var tag = Caption(plan == null ? "–" : (plan.IsPro ? "Pro" : I18n.L(language, "Free", "免费版")), p);
        tag.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(tag, 1);
        row.Children.Add(tag);
        info.Children.Add(row);
        if (plan != null)
        {
            if (plan.IsPro)
            {
                info.Children.Add(Caption(I18n.L(language, "Unlimited words", "不限字数"), p));
            }
            else
            {
                // The N0 format adds group separators and drops decimals. For example, 12345 and
                // 20000 give "12,345 / 20,000" under an English culture.
                string usedText = $"{plan.ShownUsed:N0} / {plan.Limit:N0}";
                // When exhausted, the usage figures are replaced by the reset weekday, and the
                // caption turns orange.
                var line = Caption(exhausted
                    ? string.Format(I18n.L(language, "Used up, back {0}", "本周额度已用完，{0}恢复"), QuotaDisplay.FormatResetWeekday(plan, language))
                    : string.Format(I18n.L(language, "This week  {0}", "本周额度  已用 {0} 字"), usedText), p);
                if (exhausted) line.Foreground = Solid(Orange);
                info.Children.Add(line);
                // The bar runs from 0 to 1, so Progress is a fraction and 0.5 fills half the bar.
                // A null Progress shows an empty bar.
                var bar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 1,
                    Value = plan.Progress ?? 0,
                    Foreground = Solid(exhausted ? Orange : p.Dark ? Yellow : Navy)
                };
                AutomationProperties.SetAutomationId(bar, "sidebar-quota");
                info.Children.Add(bar);
            }
        }
        block.Content = info;
        stack.Children.Add(block);
        // Only a loaded free plan gets the upgrade button. Pro plans and a missing plan get none.
        if (plan != null && !plan.IsPro)
        {
            var upgrade = YellowButton(I18n.L(language, "Upgrade to Pro", "升级 Pro"), "sidebar-upgrade");
            upgrade.HorizontalAlignment = HorizontalAlignment.Stretch;
            upgrade.Click += async (_, _) => await _billing.StartCheckoutAsync();
            stack.Children.Add(upgrade);
        }
        // The new stack replaces the previous one as a whole, the same way as in the quota card.
        _frame.Child = stack;
    }
}
