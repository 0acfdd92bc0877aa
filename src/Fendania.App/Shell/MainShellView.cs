/*
 * Builds the signed-in shell entirely in code as a two-column grid. The 220-pixel sidebar holds
 * route buttons above an account block, and the content column stacks the microphone banner, a
 * notice bar and the current page. SelectRoute is the single switch point: it records the route,
 * closes the notice, prepares the target page, swaps it into the page host and redraws the nav so
 * the highlight follows. History, settings and billing events are queued through
 * ShellUi.SafeEnqueue and rebuild only what the visible route or a language change needs, while a
 * theme change rebuilds everything. Each home rebuild recomputes a summary from stored history and
 * draws stat tiles, a 14- or 30-day bar chart and recent items with copy buttons.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Fendania.App.Pages;
using Fendania.Core.Audio;
using Fendania.Core.Auth;
using Fendania.Core.Billing;
using Fendania.Core.Diagnostics;
using Fendania.Core.Localization;
using Fendania.Core.Privacy;
using Fendania.Core.Session;
using Fendania.Core.Storage;
using Fendania.Core.Sync;

namespace Fendania.App.Shell;

/// <summary>
/// Control center after sign-in: sidebar (routes + account block), microphone banner, and the
/// home, history, uploads and settings pages. Settings rows live in MainShellView.Settings.cs.
/// </summary>
public sealed partial class MainShellView : Grid
{
    private readonly DpapiCredentialStore _credentials;
    private readonly AppSettingsStore _settings;
    private readonly HistoryStore _history;
    private readonly DictionaryStore _dictionary;
    private readonly BubbleSoundPlayer _soundPlayer;
    private readonly BillingService _billing;
    private readonly VoiceTextSharingService _voiceSharing;
    private readonly PersonalizationSyncClient _personalSync;
    private readonly HistoryCloudSyncClient _historySync;
    private readonly SupportService _support;
    private readonly AuthService _auth;
    private readonly DevicePairingService _pairing;
    private readonly DeleteAccountFlow _deleteAccount;
    /// <summary>
    /// Called on every RefreshPermissionBanner rather than cached, so the banner reflects the
    /// permission at the moment of each refresh.
    /// </summary>
    private readonly Func<bool> _hasMicPermission;

    /// <summary>
    /// Emptied and refilled by every RebuildNav call; it never keeps old buttons.
    /// </summary>
    private readonly StackPanel _nav = new() { Spacing = 2, Margin = new Thickness(8, 12, 8, 0) };
    private readonly Border _sidebar = new() { BorderThickness = new Thickness(0, 0, 1, 0) };
    private readonly SidebarAccountView _sidebarAccount;
    private readonly InfoBar _micBanner = new() { Severity = InfoBarSeverity.Warning, Margin = new Thickness(24, 12, 24, 0) };
    private readonly InfoBar _notice = new() { Margin = new Thickness(24, 12, 24, 0) };
    /// <summary>
    /// Shows one page at a time; SelectRoute replaces its Child.
    /// </summary>
    private readonly Border _page = new();
    private readonly StackPanel _homeStack = new() { Spacing = 12, Padding = new Thickness(24, 16, 24, 32) };
    /// <summary>
    /// Assigned in the constructor to wrap _homeStack; RebuildHome refills that same stack, so the
    /// scroller instance stays the same across rebuilds.
    /// </summary>
    private readonly ScrollViewer _homeScroller;
    /// <summary>
    /// Built once and kept. SelectRoute calls Rebuild each time the history route opens, and
    /// OnSettingsChanged calls it on a language change.
    /// </summary>
    private readonly HistoryPageView _historyPage;
    /// <summary>
    /// Stays empty until SetUploadsContent supplies an element.
    /// </summary>
    private readonly Border _uploadsHost = new();

    /// <summary>
    /// SelectRoute keeps this to one of four values. Event handlers check it so they skip
    /// rebuilding home while another page is shown.
    /// </summary>
    private string _route = "home";
    /// <summary>
    /// False selects the 14-day bars and true the 30-day bars; the choice survives home rebuilds
    /// because only the toggle click changes it.
    /// </summary>
    private bool _homeBars30;
    /// <summary>
    /// The language the UI was last built in. OnSettingsChanged compares against it so only a real
    /// language change triggers a full rebuild.
    /// </summary>
    private UiLanguage _builtLanguage;

    public MainShellView(
        DpapiCredentialStore credentials,
        AppSettingsStore settings,
        HistoryStore history,
        DictionaryStore dictionary,
        BubbleSoundPlayer soundPlayer,
        BillingService billing,
        VoiceTextSharingService voiceSharing,
        PersonalizationSyncClient personalSync,
        HistoryCloudSyncClient historySync,
        SupportService support,
        AuthService auth,
        DevicePairingService pairing,
        DeleteAccountFlow deleteAccount,
        HistoryReclean reclean,
        Func<nint> windowHandle,
        Func<bool> hasMicPermission)
    {
        _credentials = credentials;
        _settings = settings;
        _history = history;
        _dictionary = dictionary;
        _soundPlayer = soundPlayer;
        _billing = billing;
        _voiceSharing = voiceSharing;
        _personalSync = personalSync;
        _historySync = historySync;
        _support = support;
        _auth = auth;
        _pairing = pairing;
        _deleteAccount = deleteAccount;
        _hasMicPermission = hasMicPermission;
        // Captured before the first build, so a later settings change that keeps the same language
        // does not cause a redundant full rebuild.
        _builtLanguage = Lang;
        // Both scrollers are created here because the RebuildAll at the end of the constructor
        // rebuilds settings whatever the route is.
        _homeScroller = new ScrollViewer { Content = _homeStack };
        _settingsScroller = new ScrollViewer { Content = _settingsStack };

        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Sidebar: routes on top, account block at the bottom (opens the account section of settings).
        _sidebarAccount = new SidebarAccountView(billing, settings, credentials, () =>
        {
            // Switching the route first makes the settings scroller the current page; a vertical
            // offset of 0 then returns it to the top, wherever it was left.
            SelectRoute("settings");
            _settingsScroller.ChangeView(null, 0, null);
        });
        var sidebarGrid = new Grid();
        sidebarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        sidebarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sidebarGrid.Children.Add(_nav);
        Grid.SetRow(_sidebarAccount, 1);
        sidebarGrid.Children.Add(_sidebarAccount);
        _sidebar.Child = sidebarGrid;
        Children.Add(_sidebar);

        // Content: microphone banner, notice, page.
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var openMicSettings = new Button();
        // Only opens the system microphone privacy page. The banner does not close on its own;
        // RefreshPermissionBanner must run again to re-read the permission.
        openMicSettings.Click += async (_, _) => await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-microphone"));
        _micBanner.ActionButton = openMicSettings;
        // Fixed automation ids let UI automation find the banner and notice regardless of
        // language.
        AutomationProperties.SetAutomationId(_micBanner, "mic-permission-banner");
        AutomationProperties.SetAutomationId(_notice, "shell-notice");
        // Rows 0 and 1 are Auto-sized, so the banner and notice take only the height they need and
        // the page fills the star row.
        Grid.SetRow(_notice, 1);
        Grid.SetRow(_page, 2);
        content.Children.Add(_micBanner);
        content.Children.Add(_notice);
        content.Children.Add(_page);
        Grid.SetColumn(content, 1);
        Children.Add(content);

        // The window handle is passed as a delegate, so the history page reads it when it needs it
        // rather than at construction.
        _historyPage = new HistoryPageView(history, settings, reclean, windowHandle);

        // Each subscription goes through ShellUi.SafeEnqueue with this control's DispatcherQueue
        // and a tag naming its source. History changes rebuild home only while it is visible; the
        // history page rebuilds itself on each visit instead.
        _history.HistoryChanged += (_, _) => ShellUi.SafeEnqueue(DispatcherQueue, "shell-home", () =>
        {
            if (_route == "home") RebuildHome();
        });
        _settings.SettingsChanged += (_, _) => ShellUi.SafeEnqueue(DispatcherQueue, "shell-settings", OnSettingsChanged);
        _billing.ActionFailed += (_, e) => ShellUi.SafeEnqueue(DispatcherQueue, "shell-billing",
            () => ShowNotice(BillingFailureCopy.Message(e.Error, Lang), InfoBarSeverity.Error));
        // A theme change rebuilds everything, because palette brushes are read from ShellUi.For at
        // build time and would otherwise keep the old theme.
        ActualThemeChanged += (_, _) => ShellUi.SafeDefer(DispatcherQueue, "shell-theme", RebuildAll);

        // Sound settings are applied before the first build; the banner is refreshed last so its
        // text and open state match the built UI.
        ApplySoundSettings();
        RebuildAll();
        RefreshPermissionBanner();
    }

    public event EventHandler? CheckForUpdatesRequested;
    public event EventHandler<ThemePreference>? ThemeChangeRequested;
    public event EventHandler? HotkeyRebindRequested;
    public event EventHandler<bool>? HotkeyCaptureStateChanged;
    public event EventHandler? SignedOutOrDeleted;

    /// <summary>
    /// Resolved from settings on every access, so each rebuild uses the current language without
    /// caching it.
    /// </summary>
    private UiLanguage Lang => _settings.ResolveUiLanguage();

    /// <summary>
    /// Returns the English or Chinese string according to the current language.
    /// </summary>
    private string L(string en, string zh) => I18n.L(Lang, en, zh);

    /// <summary>The two cards MainWindow owns: plan/quota (account section) and voice translation.</summary>
    public void SetSettingsSlots(AccountQuotaCardView quotaCard, TranslatePreviewBarView translateBar)
    {
        // The cards are stored first and the settings page is then rebuilt, so they appear without
        // waiting for a route change.
        _quotaCard = quotaCard;
        _translateBar = translateBar;
        RebuildSettings();
    }

    public void SetUploadsContent(UIElement uploads) => _uploadsHost.Child = uploads;

    /// <summary>Routes: home, history, uploads, settings.</summary>
    public void SelectRoute(string route)
    {
        // The match is exact and case-sensitive: SelectRoute("Settings"), SelectRoute(null) or any
        // unknown string all land on home.
        _route = route is "history" or "uploads" or "settings" ? route : "home";
        // Closes any notice from the previous page so it does not carry over to the new one.
        _notice.IsOpen = false;
        switch (_route)
        {
            case "history":
                _historyPage.Rebuild();
                _page.Child = _historyPage;
                break;
            case "uploads":
                _page.Child = _uploadsHost;
                break;
            case "settings":
                RebuildSettings();
                // Device loading is started without awaiting, so the settings page is shown at
                // once and the devices arrive later.
                _ = LoadDevicesAsync();
                _page.Child = _settingsScroller;
                break;
            default:
                // Only the home route refreshes the sidebar account block before its rebuild.
                _sidebarAccount.Refresh();
                RebuildHome();
                _page.Child = _homeScroller;
                break;
        }
        // The nav is redrawn last so the highlighted button matches the _route just set.
        RebuildNav();
    }

    public void SetUpdateStatus(string text)
    {
        // The text is kept even when no status control exists yet, so it can be applied once the
        // settings page builds that control; until then _updateStatus is null.
        _updateStatusText = text;
        if (_updateStatus is not null)
            _updateStatus.Text = text;
    }

    public void RefreshPermissionBanner()
    {
        _micBanner.Title = L("Microphone is off", "麦克风未开启");
        _micBanner.Message = L("Allow microphone access in Windows Settings so Fendania can hear you.",
            "请在 Windows 隐私设置中开启麦克风权限，Fendania 才能听到你说话。");
        _micBanner.ActionButton.Content = L("Open Settings", "打开设置");
        // The banner opens only when the permission callback returns false; its text is reset on
        // every call so a language change is picked up.
        _micBanner.IsOpen = !_hasMicPermission();
    }

    private void ShowNotice(string message, InfoBarSeverity severity)
    {
        _notice.Message = message;
        _notice.Severity = severity;
        _notice.IsOpen = true;
    }

    /// <summary>Runs a service call from a control; a failure shows the friendly network message.</summary>
    private async Task<bool> RunAsync(string where, Func<Task> action)
    {
        try
        {
            await action();
            return true;
        }
        catch (Exception ex)
        {
            ShellUi.LogFailure(where, ex);
            // BillingFailureCopy turns the exception into localized user text, the same helper the
            // billing failure event uses.
            ShowNotice(BillingFailureCopy.Message(ex, Lang), InfoBarSeverity.Error);
            return false;
        }
    }

    private void OnSettingsChanged()
    {
        // Sound settings are reapplied on every change, but the pages are rebuilt only when the
        // resolved language differs from the one they were built in.
        ApplySoundSettings();
        if (Lang != _builtLanguage)
        {
            // Updated before rebuilding, so nested rebuilds that compare languages see the new
            // value.
            _builtLanguage = Lang;
            _historyPage.Rebuild();
            RebuildAll();
        }
    }

    private void ApplySoundSettings()
    {
        var s = _settings.Current;
        _soundPlayer.Enabled = s.Sounds;
        _soundPlayer.Volume = s.SoundVolume;
    }

    private void RebuildAll()
    {
        // The palette is read for this control, and the page and sidebar brushes are set here
        // because they live outside the nav and pages that RebuildNav and the page rebuilds
        // redraw.
        ShellUi.Palette p = ShellUi.For(this);
        Background = p.PageBg;
        _sidebar.Background = p.SidebarBg;
        _sidebar.BorderBrush = p.SidebarStroke;
        RebuildNav();
        RefreshPermissionBanner();
        // Home is rebuilt only when it is visible, because SelectRoute rebuilds it on entry;
        // settings is rebuilt unconditionally.
        if (_route == "home") RebuildHome();
        RebuildSettings();
    }

    private void RebuildNav()
    {
        ShellUi.Palette p = ShellUi.For(this);
        // All four buttons are recreated; only the one matching _route gets the Pill background,
        // and the others are transparent.
        _nav.Children.Clear();
        (string Route, string Glyph, string En, string Zh)[] routes =
        [
            ("home", "\uE80F", "Home", "首页"),
            ("history", "\uE81C", "History", "历史"),
            ("uploads", "\uE898", "Uploads", "上传空间"),
            ("settings", "\uE713", "Settings", "设置"),
        ];
        // A foreach variable is fresh on each iteration, so each click handler captures its own
        // route string.
        foreach ((string route, string glyph, string en, string zh) in routes)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(ShellUi.Icon(glyph));
            row.Children.Add(ShellUi.Body(L(en, zh), false));
            var item = new Button
            {
                Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 7, 10, 7),
                Background = route == _route ? p.Pill : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            };
            AutomationProperties.SetAutomationId(item, "nav-" + route);
            item.Click += (_, _) => SelectRoute(route);
            _nav.Children.Add(item);
        }
    }

    // ---------- Home: DesktopHomeSummary of the history ----------
    private void RebuildHome()
    {
        UiLanguage lang = Lang;
        bool zh = I18n.IsChinese(lang);
        ShellUi.Palette p = ShellUi.For(this);
        // Entries are queried with no search text and the All filter, limited to the configured
        // HistoryDays. The summary uses local time (DateTime.Now), so today and streak boundaries
        // follow the machine's clock.
        IReadOnlyList<HistoryEntry> entries = _history.Query(null, HistoryFilter.All, _settings.Current.HistoryDays);
        DesktopHomeSummary summary = DesktopHomeSummary.Compute(entries, DateTime.Now, zh, null, I18n.Culture(lang), lang);

        _homeStack.Children.Clear();
        _homeStack.Children.Add(ShellUi.PageTitle(L("Home", "首页")));
        // The speed caption is omitted when Wpm is zero or less, for example when there is no
        // history yet.
        if (summary.Wpm > 0)
        {
            _homeStack.Children.Add(ShellUi.Caption(string.Format(
                L("{0} words per minute, {1:0.0}× faster than typing.", "每分钟 {0} 字，是打字的 {1:0.0} 倍。"),
                summary.Wpm, summary.TypingMultiplier), p));
        }

        (string savedValue, string savedUnit) = DesktopHomeSummary.FormatSavedDuration(summary.TotalSavedMinutes, zh);
        (string todaySavedValue, string todaySavedUnit) = DesktopHomeSummary.FormatSavedDuration(summary.TodaySavedMinutes, zh);
        var tiles = new Grid { ColumnSpacing = 12 };
        (string Label, string Value, string Detail)[] stats =
        [
            (L("Total words", "总字数"), summary.TotalWords.ToString("N0"), string.Format(L("Today {0:N0}", "今天 {0:N0}"), summary.TodayWords)),
            (L("This week", "本周"), summary.WeekWords.ToString("N0"), L("words", "字")),
            (L("Time saved", "节省时间"), $"{savedValue} {savedUnit}", string.Format(L("Today {0} {1}", "今天 {0} {1}"), todaySavedValue, todaySavedUnit)),
            (L("Streak", "连续天数"), string.Format(L("{0} days", "{0} 天"), summary.CurrentStreak), string.Format(L("Longest {0} days", "最长 {0} 天"), summary.LongestStreak)),
        ];
        // Each of the four stats gets an equal star column, so the tiles share the row width
        // evenly.
        for (int i = 0; i < stats.Length; i++)
        {
            tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var tile = new StackPanel { Spacing = 2, Padding = new Thickness(16, 12, 16, 12) };
            tile.Children.Add(ShellUi.Caption(stats[i].Label, p));
            tile.Children.Add(ShellUi.PageTitle(stats[i].Value));
            tile.Children.Add(ShellUi.Caption(stats[i].Detail, p));
            var card = ShellUi.SettingsCard(p, tile);
            Grid.SetColumn(card, i);
            tiles.Children.Add(card);
        }
        _homeStack.Children.Add(tiles);

        // Bars: the last 14 or 30 days.
        var range = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach ((bool thirty, string en, string zhLabel) in new[] { (false, "14 days", "14 天"), (true, "30 days", "30 天") })
        {
            // Each toggle is checked when it matches _homeBars30. A click stores its range and
            // rebuilds the whole home page, which recreates both toggles with the new checked
            // state.
            var pill = new ToggleButton { Content = L(en, zhLabel), IsChecked = _homeBars30 == thirty, CornerRadius = new CornerRadius(14) };
            pill.Click += (_, _) =>
            {
                _homeBars30 = thirty;
                RebuildHome();
            };
            range.Children.Add(pill);
        }
        IReadOnlyList<DesktopHomeBar> bars = _homeBars30 ? summary.Bars30 : summary.Bars14;
        // The maximum is at least 1, so an empty list or all-zero days never divide by zero. For
        // example, with max 500 a 250-word day gets a height of 2 + 96*250/500 = 50, and a
        // zero-word day gets the 2-pixel minimum. 96.0 keeps the division in floating point.
        int max = Math.Max(1, bars.Count == 0 ? 1 : bars.Max(b => b.Words));
        var chart = new Grid { ColumnSpacing = 4, Height = 140, Padding = new Thickness(16, 12, 16, 8) };
        for (int i = 0; i < bars.Count; i++)
        {
            DesktopHomeBar bar = bars[i];
            chart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var column = new Grid();
            column.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            column.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            // The colour is chosen in order: today takes the accent, then a day flagged IsHigh
            // takes yellow, and any other day takes the Pill brush.
            var fill = new Border
            {
                Height = 2 + 96.0 * bar.Words / max,
                VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(3),
                Background = bar.IsToday ? ShellUi.Solid(ShellUi.Accent()) : bar.IsHigh ? ShellUi.Solid(ShellUi.Yellow) : p.Pill,
            };
            ToolTipService.SetToolTip(fill, $"{bar.DateKey}: {string.Format(L("{0:N0} words", "{0:N0} 字"), bar.Words)}");
            column.Children.Add(fill);
            // Axis labels appear only on bars flagged ShowAxisLabel; the others leave the 18-pixel
            // label row empty.
            if (bar.ShowAxisLabel)
            {
                TextBlock label = ShellUi.Caption(bar.Label, p, false);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                Grid.SetRow(label, 1);
                column.Children.Add(label);
            }
            Grid.SetColumn(column, i);
            chart.Children.Add(column);
        }
        _homeStack.Children.Add(ShellUi.SettingsCard(p, ShellUi.SettingsBlock(L("Activity", "使用记录"), string.Empty, range, p), chart));

        // Recent items with copy.
        var recent = new List<UIElement>();
        foreach (DesktopHomeRecentItem item in summary.Recent)
        {
            var copy = ShellUi.IconButton("\uE8C8", L("Copy", "复制"), "home-recent-copy");
            // The copy button is disabled when the item has no copy text (null or empty).
            copy.IsEnabled = !string.IsNullOrEmpty(item.CopyText);
            // Success and failure both use an informational notice; only the wording depends on
            // what CopyToClipboard returns.
            copy.Click += (_, _) => ShowNotice(
                ShellUi.CopyToClipboard(item.CopyText ?? string.Empty) ? L("Copied", "已复制") : L("Couldn't copy, try again", "复制失败，请重试"),
                InfoBarSeverity.Informational);
            recent.Add(ShellUi.SettingsRow(item.DisplayText, item.Subtitle, copy, p));
        }
        // A single placeholder row is shown, so the Recent card is never empty.
        if (recent.Count == 0)
            recent.Add(new Border { Padding = new Thickness(16), Child = ShellUi.Caption(L("No history yet", "还没有记录"), p) });
        _homeStack.Children.Add(ShellUi.GroupHeader(L("Recent", "最近内容")));
        _homeStack.Children.Add(ShellUi.SettingsCard(p, recent.ToArray()));
    }
}
