/*
 * Builds a history page entirely in code: four grid rows hold the title and search box, the filter
 * pills with today's stats, an error bar, and a scrolling list, with a toast drawn over all of
 * them. Rebuild applies the language and theme, then calls RenderList. RenderList queries the
 * store again, clamps the page, groups the page's entries by day and creates one RowParts per
 * entry in _rows. Row hover, re-cleanup state and audio playback all share _rows and the
 * _player/_playingId/_paused fields, so RefreshRow and ApplyRowState can update a single row
 * without redrawing the list. Store, re-cleanup and player events reach the UI only through
 * Dispatch on the captured dispatcher queue.
 */
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Fendania.Core.Localization;
using Fendania.Core.Session;
using Fendania.Core.Storage;
using Fendania.Core.Text;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Fendania.App.Shell;

/// <summary>
/// History page: local search, filtering, paging, audio controls, download, and single-entry re-cleanup.
/// </summary>
public sealed class HistoryPageView : Grid
{
    /// <summary>
    /// Source for queries, audio reads, exports and deletion. Its HistoryChanged event causes a
    /// full re-render.
    /// </summary>
    private readonly HistoryStore _history;
    private readonly AppSettingsStore _settings;
    private readonly HistoryReclean _reclean;
    /// <summary>
    /// Called only when a download starts, to get the owning window's handle for the save picker. A
    /// zero result cancels the download without a message.
    /// </summary>
    private readonly Func<nint> _windowHandle;
    /// <summary>
    /// Captured at construction so that event handlers can run their UI work on this queue through
    /// Dispatch.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;

    private readonly TextBlock _title;
    private readonly AutoSuggestBox _search;
    private readonly StackPanel _filterRow = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly TextBlock _stats = new()
    {
        FontSize = ShellUi.CaptionSize,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    private readonly InfoBar _infoBar;
    private readonly StackPanel _list = new() { Padding = new Thickness(12, 4, 24, 32) };
    private readonly ScrollViewer _scroller;
    private readonly Border _toast;
    private readonly TextBlock _toastText = new() { FontSize = ShellUi.BodySize, VerticalAlignment = VerticalAlignment.Center };
    private readonly DispatcherQueueTimer _toastTimer;
    private readonly DispatcherQueueTimer _progressTimer;
    /// <summary>
    /// Maps entry id to the controls of that rendered row. It ignores case, matching IsPlaying.
    /// RenderList clears and refills it, so it only holds rows on the current page, and RefreshRow
    /// and UpdateProgress do nothing for entries on other pages.
    /// </summary>
    private readonly Dictionary<string, RowParts> _rows = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Search text, filter and zero-based page index. A change to the search or the filter resets
    /// the page to 0, and RenderList clamps the page into range.
    /// </summary>
    private string _searchText = string.Empty;
    private HistoryFilter _filter = HistoryFilter.All;
    private int _page;
    /// <summary>
    /// Entries per page. For example, 65 matches render as pages of 30, 30 and 5.
    /// </summary>
    private const int PageSize = 30;

    /// <summary>
    /// Playback state used by TogglePlayAsync, StopPlayback, UpdateProgress and ApplyRowState. The
    /// player is created once and reused. _playingId marks the row that shows progress and stays
    /// highlighted. _paused keeps that id while playback is paused.
    /// </summary>
    private MediaPlayer? _player;
    /// <summary>
    /// Holds the WAV bytes behind the current media source. StopPlayback disposes it.
    /// </summary>
    private InMemoryRandomAccessStream? _playerStream;
    private string? _playingId;
    private bool _paused;
    /// <summary>
    /// Length in seconds, derived from the WAV byte count in TogglePlayAsync. It is the denominator
    /// for the progress bar and label.
    /// </summary>
    private double _duration;

    /// <summary>
    /// Theme that the current brushes were built for. EnsureTheme compares it with ActualTheme.
    /// </summary>
    private ElementTheme _builtTheme;

    public HistoryPageView(HistoryStore history, AppSettingsStore settings, HistoryReclean reclean, Func<nint> windowHandle)
    {
        _history = history;
        _settings = settings;
        _reclean = reclean;
        _windowHandle = windowHandle;
        // GetForCurrentThread returns the calling thread's queue, so the view must be constructed
        // on a thread that has a DispatcherQueue, or the timer creation below fails.
        _dispatcher = DispatcherQueue.GetForCurrentThread();

        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // title and search.
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // filter pills and today's stats.
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // load error.
        // Star-sized row, so the scroller gets all the height the three Auto rows leave.
        RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _title = ShellUi.PageTitle(string.Empty);
        _search = new AutoSuggestBox
        {
            Width = 260,
            QueryIcon = new SymbolIcon(Symbol.Find),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(_search, "HistorySearchBox");
        _search.TextChanged += (sender, args) =>
        {
            // Only typed input re-filters. Programmatic changes and chosen suggestions are ignored
            // here.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
                return;
            _searchText = sender.Text ?? string.Empty;
            _page = 0;
            RenderList();
        };
        Grid titleRow = new()
        {
            Margin = new Thickness(24, 16, 24, 8),
        };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(_title);
        Grid.SetColumn(_search, 1);
        titleRow.Children.Add(_search);
        Children.Add(titleRow);

        Grid toolbarRow = new()
        {
            Margin = new Thickness(24, 0, 24, 8),
            ColumnSpacing = 12,
        };
        toolbarRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbarRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbarRow.Children.Add(_filterRow);
        _stats.HorizontalAlignment = HorizontalAlignment.Right;
        AutomationProperties.SetAutomationId(_stats, "today-stats");
        Grid.SetColumn(_stats, 1);
        toolbarRow.Children.Add(_stats);
        Grid.SetRow(toolbarRow, 1);
        Children.Add(toolbarRow);

        // Starts closed. ShowError opens it, and the code closes it again only after a successful
        // download.
        _infoBar = new InfoBar { IsOpen = false, Severity = InfoBarSeverity.Error, Margin = new Thickness(24, 0, 24, 8) };
        AutomationProperties.SetAutomationId(_infoBar, "history-error");
        Grid.SetRow(_infoBar, 2);
        Children.Add(_infoBar);

        _scroller = new ScrollViewer { Content = _list };
        Grid.SetRow(_scroller, 3);
        Children.Add(_scroller);

        // Toast: bottom center.
        StackPanel toastBody = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        toastBody.Children.Add(ShellUi.Icon("\uE73E", 12));
        toastBody.Children.Add(_toastText);
        _toast = new Border
        {
            Child = toastBody,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 7, 16, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 24),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_toastText, "history-toast");
        // Spanning all four rows and aligned to the bottom, the toast overlays the list.
        // IsHitTestVisible set to false lets clicks pass through to the rows below.
        Grid.SetRowSpan(_toast, 4);
        Children.Add(_toast);

        // One-shot timer. Its tick only collapses the toast. ShowToast restarts it, so each new
        // toast gets the full 1.5 seconds.
        _toastTimer = _dispatcher.CreateTimer();
        _toastTimer.Interval = TimeSpan.FromMilliseconds(1500);
        _toastTimer.IsRepeating = false;
        _toastTimer.Tick += (_, _) => _toast.Visibility = Visibility.Collapsed;

        // Repeating 200 ms tick that drives UpdateProgress. TogglePlayAsync starts it and
        // StopPlayback stops it.
        _progressTimer = _dispatcher.CreateTimer();
        _progressTimer.Interval = TimeSpan.FromMilliseconds(200);
        _progressTimer.IsRepeating = true;
        _progressTimer.Tick += (_, _) => UpdateProgress();

        // A store change re-renders the whole list. A re-cleanup state change only rebuilds that
        // entry's action bar. Both handlers go through Dispatch so they touch controls on the
        // captured queue.
        _history.HistoryChanged += (_, _) => Dispatch(RenderList);
        _reclean.RunningChanged += (_, id) => Dispatch(() => RefreshRow(id));
        // Theme changes are routed through ShellUi.SafeDefer instead of rebuilding inside the
        // event handler.
        ActualThemeChanged += (_, _) => ShellUi.SafeDefer(_dispatcher, "history-theme", Rebuild);
        // The first build sets the texts, brushes and pills, and performs the first list render.
        Rebuild();
    }

    /// <summary>
    /// A host can call this cheaply: it rebuilds only when ActualTheme differs from the theme
    /// recorded by the last Rebuild.
    /// </summary>
    public void EnsureTheme()
    {
        if (ActualTheme != _builtTheme)
            Rebuild();
    }

    /// <summary>
    /// Reapplies the language and the palette to the fixed controls, recreates the pills and
    /// renders the list from scratch. The row brushes come from the palette at render time, so
    /// re-rendering is what recolors the rows.
    /// </summary>
    public void Rebuild()
    {
        _builtTheme = ActualTheme;
        bool zh = IsZh;
        _title.Text = zh ? "历史" : "History";
        _search.PlaceholderText = zh ? "搜索" : "Search";
        ShellUi.Palette palette = ShellUi.For(this);
        _stats.Foreground = palette.Secondary;
        _toast.Background = palette.ToastBackground;
        _toastText.Foreground = palette.ToastForeground;
        ((FontIcon)((StackPanel)_toast.Child).Children[0]).Foreground = palette.ToastForeground;
        BuildFilterPills(zh);
        RenderList();
    }

    /// <summary>
    /// Read again on every access, so a language change in settings applies on the next render.
    /// </summary>
    private bool IsZh => I18n.IsChinese(_settings.ResolveUiLanguage());

    private void BuildFilterPills(bool zh)
    {
        // Pills are recreated on each rebuild so their labels follow the language and the checked
        // pill follows _filter.
        _filterRow.Children.Clear();
        (HistoryFilter Value, string En, string Zh, string AutomationId)[] filters =
        [
            (HistoryFilter.All, "All", "全部", "history-filter-all"),
            (HistoryFilter.Dictation, "Dictation", "听写", "history-filter-dictation"),
            (HistoryFilter.Translation, "Translate", "翻译", "history-filter-translation"),
        ];
        foreach ((HistoryFilter value, string en, string labelZh, string automationId) in filters)
        {
            ToggleButton pill = new()
            {
                Content = zh ? labelZh : en,
                IsChecked = _filter == value,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 3, 12, 4),
                MinHeight = 0,
                FontSize = 13,
            };
            AutomationProperties.SetAutomationId(pill, automationId);
            pill.Click += (_, _) =>
            {
                _filter = value;
                _page = 0;
                // A ToggleButton toggles itself on click, so clicking the already checked pill
                // would uncheck it. Setting every sibling explicitly keeps exactly one pill
                // checked: the one just clicked.
                foreach (ToggleButton sibling in _filterRow.Children.OfType<ToggleButton>())
                    sibling.IsChecked = ReferenceEquals(sibling, pill);
                RenderList();
            };
            _filterRow.Children.Add(pill);
        }
    }

    private void RenderList()
    {
        bool zh = IsZh;
        ShellUi.Palette palette = ShellUi.For(this);
        _list.Children.Clear();
        _rows.Clear();

        // When storage failed, only a message is shown: no stats, no rows and no pager, and _rows
        // stays empty.
        if (_history.StorageFailed)
        {
            _stats.Text = string.Empty;
            _list.Children.Add(ShellUi.Caption(
                zh
                    ? "历史无法打开，原加密数据已完整保留。"
                    : "History could not be opened. Original encrypted data was preserved.",
                palette,
                true));
            return;
        }

        int retentionDays = _settings.Current.HistoryDays;
        DateTime today = DateTime.Now.Date;
        // This unfiltered query within the retention window feeds today's stats, so the stats line
        // ignores search and filter. It is also reused as the list when no search or filter
        // applies, which avoids a second query.
        IReadOnlyList<HistoryEntry> all = _history.Query(null, HistoryFilter.All, retentionDays);
        (int TodayCount, int TodaySeconds) stats = DesktopHistoryRules.TodayStats(all, today);
        _stats.Text = DesktopHistoryRules.TodayStatsLine(stats.TodayCount, stats.TodaySeconds, zh);

        IReadOnlyList<HistoryEntry> filtered = string.IsNullOrWhiteSpace(_searchText) && _filter == HistoryFilter.All
            ? all
            : _history.Query(_searchText, _filter, retentionDays);

        // Playback stops when its entry is gone from the store.
        if (_playingId is not null && !filtered.Any(e => string.Equals(e.Id, _playingId, StringComparison.OrdinalIgnoreCase)))
        {
            if (_history.Get(_playingId) is null)
                StopPlayback();
        }

        // The empty message distinguishes an empty retention window from a search or filter that
        // matches nothing.
        if (filtered.Count == 0)
        {
            TextBlock empty = ShellUi.Caption(all.Count == 0 ? (zh ? "还没有记录" : "No history yet") : (zh ? "没有符合的记录。" : "Nothing matches."), palette, true);
            empty.Margin = new Thickness(12, 24, 0, 0);
            AutomationProperties.SetAutomationId(empty, "history-empty");
            _list.Children.Add(empty);
            return;
        }

        // Ceiling division: 61 entries give (61 + 29) / 30 = 3 pages, and Math.Max keeps at least
        // one. The clamp below covers pages that vanished. For example, page index 2 with only 45
        // entries left becomes index 1.
        int pages = Math.Max(1, (filtered.Count + PageSize - 1) / PageSize);
        if (_page >= pages)
            _page = pages - 1;
        if (_page < 0)
            _page = 0;
        // Page index 1 takes entries 30 through 59.
        List<HistoryEntry> slice = filtered.Skip(_page * PageSize).Take(PageSize).ToList();

        DateTime todayDate = DateTime.Now.Date;
        bool firstGroup = true;
        // Grouping runs on the page slice only, so a day split across two pages gets its header
        // again at the top of the next page.
        foreach ((DateTime day, IReadOnlyList<HistoryEntry> entries) in DesktopHistoryRules.GroupByDay(slice))
        {
            UiLanguage uiLanguage = _settings.ResolveUiLanguage();
            TextBlock header = ShellUi.Caption(
                DesktopHistoryRules.DayTitle(day, todayDate, zh, I18n.Culture(uiLanguage), uiLanguage),
                palette);
            // The first header sits closer to the top. Later headers get 16 px of space above
            // them.
            header.Margin = new Thickness(12, firstGroup ? 4 : 16, 0, 4);
            _list.Children.Add(header);
            firstGroup = false;
            for (int i = 0; i < entries.Count; i++)
            {
                // The last row of each day has no divider, so dividers only separate rows within
                // one day.
                RowParts parts = CreateRow(entries[i], zh, palette, showDivider: i < entries.Count - 1);
                // Indexer assignment rather than Add, so a repeated id overwrites the earlier
                // entry instead of throwing.
                _rows[entries[i].Id] = parts;
                _list.Children.Add(parts.Wrapper);
            }
        }

        // The pager appears only with more than one page. Each button moves _page by one and
        // re-renders, and IsEnabled keeps the index within 0 to pages - 1.
        if (pages > 1)
        {
            UiLanguage uiLanguage = _settings.ResolveUiLanguage();
            StackPanel pager = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(12, 12, 0, 0),
            };
            Button previous = new() { Content = I18n.L(uiLanguage, "Previous page", "上一页"), IsEnabled = _page > 0 };
            AutomationProperties.SetAutomationId(previous, "page-prev");
            previous.Click += (_, _) => { _page--; RenderList(); };
            TextBlock pageLabel = new() { Text = $"{_page + 1} / {pages}", VerticalAlignment = VerticalAlignment.Center, FontSize = ShellUi.CaptionSize };
            AutomationProperties.SetAutomationId(pageLabel, "page-indicator");
            Button next = new() { Content = I18n.L(uiLanguage, "Next page", "下一页"), IsEnabled = _page + 1 < pages };
            AutomationProperties.SetAutomationId(next, "page-next");
            next.Click += (_, _) => { _page++; RenderList(); };
            pager.Children.Add(previous);
            pager.Children.Add(pageLabel);
            pager.Children.Add(next);
            _list.Children.Add(pager);
        }
    }

    private RowParts CreateRow(HistoryEntry entry, bool zh, ShellUi.Palette palette, bool showDivider)
    {
        // Cancelled is nullable, and only an explicit true counts.
        bool cancelled = entry.Cancelled == true;
        StackPanel content = new() { Spacing = 4 };

        // Only "recognition" and "cleanup" have their own labels. Any other non-null failure value
        // shows the no-speech text.
        if (entry.Failure is { } failure)
        {
            content.Children.Add(ShellUi.Caption(failure switch
            {
                "recognition" => zh ? "识别失败" : "Recognition failed",
                "cleanup" => zh ? "整理失败" : "Processing failed",
                _ => zh ? "无声" : "No speech detected",
            }, palette, true));
        }
        // Cancelled rows use the secondary color.
        TextBlock main = ShellUi.Body(DesktopHistoryRules.ShownText(entry), true);
        main.LineHeight = 22;
        if (cancelled)
            main.Foreground = palette.Secondary;
        content.Children.Add(main);

        // Every row gets a hidden progress strip. ApplyRowState shows it only for the playing row,
        // and UpdateProgress fills it.
        Grid progress = new() { ColumnSpacing = 12, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        progress.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        progress.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ProgressBar bar = new() { Minimum = 0, Maximum = 1, VerticalAlignment = VerticalAlignment.Center };
        TextBlock progressText = ShellUi.Caption("0:00 / 0:00", palette);
        Grid.SetColumn(progressText, 1);
        progress.Children.Add(bar);
        progress.Children.Add(progressText);
        AutomationProperties.SetAutomationId(bar, "history-progress");
        AutomationProperties.SetAutomationId(progressText, "history-progress-time");
        content.Children.Add(progress);

        // Row background is a full-size Button so one primitive owns hover and the whole-row
        // copy action.
        Button row = new()
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 10, 12, 10),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Colors.Transparent),
        };
        Subtle(row, palette);
        AutomationProperties.SetAutomationId(row, $"history-row-{entry.Id}");
        string rowText = DesktopHistoryRules.ShownText(entry);
        // The accessible name is the shown text, cut to its first 120 characters.
        AutomationProperties.SetName(row, rowText.Length > 120 ? rowText[..120] : rowText);
        row.Click += (_, _) => CopyRow(entry);
        // The context menu is built once per render from this entry snapshot. Its contents do not
        // change until the list re-renders.
        row.ContextFlyout = BuildMenu(entry, zh);

        Border divider = new()
        {
            Height = 1,
            Background = palette.Divider,
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
            Visibility = showDivider ? Visibility.Visible : Visibility.Collapsed,
        };

        Grid wrapper = new()
        {
            Background = new SolidColorBrush(Colors.Transparent),
        };
        wrapper.Children.Add(row);
        wrapper.Children.Add(divider);

        // A card floating above the row's top-right corner.
        Border actionBar = new()
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -16, 10, 0),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = palette.CardStroke,
            Background = palette.Flyout,
            Padding = new Thickness(10, 1, 2, 1),
            Visibility = Visibility.Collapsed,
            Shadow = new ThemeShadow(),
            Translation = new Vector3(0, 0, 8),
        };
        // The negative top margin lifts the bar 16 px above the row, so it overlaps the row above.
        // ApplyRowState raises the highlighted wrapper's ZIndex so the bar draws on top of that
        // neighbour.
        AutomationProperties.SetAutomationId(actionBar, "history-actions");
        // Taps on the action bar are marked handled, so these routed events stop bubbling past it.
        actionBar.Tapped += (_, e) => e.Handled = true;
        actionBar.DoubleTapped += (_, e) => e.Handled = true;
        wrapper.Children.Add(actionBar);

        // Audio presence is checked once per render and stored in parts. BuildBar uses it to
        // choose the actions.
        bool hasAudio = _history.HasAudio(entry.Id);
        RowParts parts = new()
        {
            Entry = entry,
            HasAudio = hasAudio,
            Wrapper = wrapper,
            Row = row,
            Bar = actionBar,
            Divider = divider,
            Progress = progress,
            ProgressBar = bar,
            ProgressText = progressText,
        };
        // Tag records whether this row should show its divider while not highlighted.
        // ApplyRowState tests it with "is true".
        wrapper.Tag = showDivider;
        BuildBar(parts, zh, palette);

        // Hover state is kept on parts. A cancelled pointer is treated like an exit, so a lost
        // pointer does not leave the bar stuck visible.
        wrapper.PointerEntered += (_, _) => { parts.Hovered = true; ApplyRowState(parts); };
        wrapper.PointerExited += (_, _) => { parts.Hovered = false; ApplyRowState(parts); };
        wrapper.PointerCanceled += (_, _) => { parts.Hovered = false; ApplyRowState(parts); };
        ApplyRowState(parts);
        return parts;
    }

    /// <summary>
    /// Replaces the bar's content in place. RefreshRow calls it again to reflect play, pause or
    /// re-cleanup state without re-rendering the list.
    /// </summary>
    private void BuildBar(RowParts parts, bool zh, ShellUi.Palette palette)
    {
        HistoryEntry entry = parts.Entry;
        StackPanel bar = new() { Orientation = Orientation.Horizontal, Spacing = 0 };
        TextBlock meta = ShellUi.Caption(DesktopHistoryRules.Meta(entry, zh, culture: I18n.Culture(_settings.ResolveUiLanguage())), palette);
        meta.VerticalAlignment = VerticalAlignment.Center;
        meta.Margin = new Thickness(0, 0, 6, 0);
        bar.Children.Add(meta);

        bool translated = entry.Translated == true;
        // Reset first, so these references only ever point at buttons in the bar being built.
        parts.PlayButton = null;
        parts.RecleanButton = null;
        foreach (DesktopHistoryAction action in DesktopHistoryRules.VisibleActions(entry, parts.HasAudio))
        {
            Button button;
            switch (action)
            {
                case DesktopHistoryAction.Play:
                    // The button shows the pause glyph and label only while this entry plays and
                    // is not paused. The accent color marks the current entry whether it is paused
                    // or playing.
                    bool isPlaying = IsPlaying(entry.Id) && !_paused;
                    button = ShellUi.IconButton(
                        isPlaying ? "\uE769" : "\uE768",
                        isPlaying ? (zh ? "暂停" : "Pause") : (zh ? "播放录音" : "Play recording"),
                        "history-play");
                    if (IsPlaying(entry.Id))
                        button.Foreground = ShellUi.Solid(ShellUi.Accent());
                    button.Click += async (_, _) => await TogglePlayAsync(entry);
                    parts.PlayButton = button;
                    break;
                case DesktopHistoryAction.Download:
                    button = ShellUi.IconButton("\uE896", zh ? "下载录音" : "Download recording", "history-download");
                    button.Click += async (_, _) => await DownloadAsync(entry);
                    break;
                case DesktopHistoryAction.CopyRaw:
                    button = ShellUi.IconButton("\uE8C8", translated ? (zh ? "复制原文" : "Copy source") : (zh ? "复制原话" : "Copy original"), "history-copy-raw");
                    button.Click += (_, _) => ShowCopyResult(ShellUi.CopyToClipboard(entry.Raw));
                    break;
                // Any action not matched above is built as the re-cleanup button. While a run is
                // active it shows a ring and is disabled, and the RunningChanged event triggers
                // RefreshRow to rebuild it afterwards.
                default:
                    bool running = _reclean.IsRunning(entry.Id);
                    button = ShellUi.IconButton("\uE72C", zh ? "重新整理" : "Redo cleanup", "history-reclean");
                    if (running)
                    {
                        button.Content = new ProgressRing { IsActive = true, Width = 14, Height = 14 };
                        button.IsEnabled = false;
                    }
                    button.Click += async (_, _) => await RecleanAsync(entry);
                    parts.RecleanButton = button;
                    break;
            }

            Subtle(button, palette);
            bar.Children.Add(button);
        }

        parts.Bar.Child = bar;
    }

    /// <summary>
    /// Derives all row visuals from hover state and playback. A playing row keeps its bar and
    /// highlight after the pointer leaves. For example, a hovered row that is not playing shows its
    /// bar and hover background, hides its divider and gets ZIndex 1.
    /// </summary>
    private void ApplyRowState(RowParts parts)
    {
        ShellUi.Palette palette = ShellUi.For(this);
        bool playing = IsPlaying(parts.Entry.Id);
        bool hoverVisible = parts.Hovered || playing;
        parts.Bar.Visibility = hoverVisible ? Visibility.Visible : Visibility.Collapsed;
        parts.Row.Background = hoverVisible ? palette.Hover : new SolidColorBrush(Colors.Transparent);
        // The divider is hidden while the row is highlighted. Otherwise it shows only if the row's
        // Tag allowed one.
        parts.Divider.Visibility = !hoverVisible && parts.Wrapper.Tag is true ? Visibility.Visible : Visibility.Collapsed;
        parts.Progress.Visibility = playing ? Visibility.Visible : Visibility.Collapsed;
        // The raised ZIndex lets the bar, lifted above the row, draw over the previous wrapper.
        Canvas.SetZIndex(parts.Wrapper, hoverVisible ? 1 : 0);
    }

    /// <summary>
    /// Does nothing for entries that are not rendered on the current page.
    /// </summary>
    private void RefreshRow(string id)
    {
        if (!_rows.TryGetValue(id, out RowParts? parts))
            return;
        BuildBar(parts, IsZh, ShellUi.For(this));
        ApplyRowState(parts);
    }

    private MenuFlyout BuildMenu(HistoryEntry entry, bool zh)
    {
        MenuFlyout menu = new();
        if (DesktopHistoryRules.CopyText(entry) is not null)
        {
            MenuFlyoutItem copy = new() { Text = zh ? "复制" : "Copy" };
            copy.Click += (_, _) => CopyRow(entry);
            menu.Items.Add(copy);
        }

        // Passes hasAudio as false and checks only CopyRaw and Reclean, so the menu never offers
        // play or download.
        IReadOnlyList<DesktopHistoryAction> actions = DesktopHistoryRules.VisibleActions(entry, hasAudio: false);
        if (actions.Contains(DesktopHistoryAction.CopyRaw))
        {
            MenuFlyoutItem rawCopy = new()
            {
                Text = entry.Translated == true
                    ? (zh ? "复制原文" : "Copy source")
                    : (zh ? "复制原话" : "Copy original"),
            };
            rawCopy.Click += (_, _) => ShowCopyResult(ShellUi.CopyToClipboard(entry.Raw));
            menu.Items.Add(rawCopy);
        }
        if (actions.Contains(DesktopHistoryAction.Reclean))
        {
            MenuFlyoutItem redo = new() { Text = zh ? "重新整理" : "Redo cleanup" };
            redo.Click += async (_, _) => await RecleanAsync(entry);
            menu.Items.Add(redo);
        }
        // Delete is always offered. It stops playback first when this entry is the one playing.
        menu.Items.Add(new MenuFlyoutSeparator());
        MenuFlyoutItem delete = new() { Text = zh ? "删除" : "Delete" };
        AutomationProperties.SetAutomationId(delete, "history-delete");
        delete.Click += (_, _) =>
        {
            if (IsPlaying(entry.Id))
                StopPlayback();
            _history.DeleteEntry(entry.Id);
        };
        menu.Items.Add(delete);
        return menu;
    }

    private void CopyRow(HistoryEntry entry)
    {
        // A null copy text means nothing is copied and no toast appears.
        string? text = DesktopHistoryRules.CopyText(entry);
        if (text is not null)
            ShowCopyResult(ShellUi.CopyToClipboard(text));
    }

    private void ShowCopyResult(bool copied)
    {
        ShowToast(copied ? (IsZh ? "已复制" : "Copied") : (IsZh ? "复制失败，请重试" : "Couldn't copy, try again"));
    }

    private void ShowToast(string text)
    {
        _toastText.Text = text;
        _toast.Visibility = Visibility.Visible;
        // Stopping before starting restarts the interval, so repeated toasts each stay visible for
        // the full time.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void ShowError(string message)
    {
        // The title is cleared so only the message shows. The same bar is reused for every error.
        _infoBar.Title = string.Empty;
        _infoBar.Message = message;
        _infoBar.Severity = InfoBarSeverity.Error;
        _infoBar.IsOpen = true;
    }

    // Re-cleanup: a vanished entry stays silent.
    private async Task RecleanAsync(HistoryEntry entry)
    {
        // A failure toast appears only if the entry still exists, so an entry deleted during the
        // run fails silently. Running-state changes arrive separately through RunningChanged.
        if (!await _reclean.RunAsync(entry.Id))
        {
            if (_history.Get(entry.Id) is not null)
                ShowToast(IsZh ? "整理失败" : "Cleanup failed");
        }
    }

    private async Task DownloadAsync(HistoryEntry entry)
    {
        bool zh = IsZh;
        nint windowHandle = _windowHandle();
        if (windowHandle == 0)
            return;
        try
        {
            // The extension is stripped from the suggested name because the single file type
            // choice supplies .wav.
            FileSavePicker picker = new()
            {
                SuggestedStartLocation = PickerLocationId.Downloads,
                SuggestedFileName = Path.GetFileNameWithoutExtension(DesktopHistoryRules.DownloadName(entry.DateMs)),
            };
            picker.FileTypeChoices.Add(zh ? "WAV 音频" : "WAV audio", [".wav"]);
            // A picker in a desktop app must be tied to a window handle before it is shown.
            InitializeWithWindow.Initialize(picker, windowHandle);
            StorageFile? file = await picker.PickSaveFileAsync();
            if (file is null)
                return;
            // The inner try reports export failures. Because it catches everything, the outer
            // message covers only picker failures.
            try
            {
                string path = file.Path;
                // Export runs on the thread pool. A false result is reported as the entry having
                // no recording.
                bool exported = await Task.Run(() => _history.ExportAudio(entry.Id, path));
                if (exported)
                {
                    _infoBar.IsOpen = false;
                    ShowToast(zh ? "已下载" : "Downloaded");
                }
                else
                {
                    ShowError(zh ? "这条没有录音。" : "This entry has no recording.");
                }
            }
            catch (Exception error)
            {
                ShowError((zh ? "录音没能保存：" : "Could not save the recording: ") + error.Message);
            }
        }
        catch (Exception error)
        {
            ShowError((zh ? "没能打开保存窗口：" : "Could not open the save dialog: ") + error.Message);
        }
    }

    private bool IsPlaying(string id) =>
        _playingId is not null && string.Equals(_playingId, id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Three paths. The current entry with a live player toggles between pause and resume. Any
    /// other entry stops the current playback, reads its WAV and starts it. A read failure shows an
    /// error.
    /// </summary>
    private async Task TogglePlayAsync(HistoryEntry entry)
    {
        if (_player is not null && IsPlaying(entry.Id))
        {
            if (_paused)
            {
                _player.Play();
                _paused = false;
                // The timer restarts on resume. Pausing leaves it running, so the bar simply holds
                // its position.
                _progressTimer.Start();
            }
            else
            {
                _player.Pause();
                _paused = true;
            }
            RefreshRow(entry.Id);
            return;
        }

        // Stopping first resets the previous row and disposes its stream before the new read
        // starts.
        StopPlayback();
        // The read runs off the UI thread. A null result means the audio could not be read.
        byte[]? wav = await Task.Run(() => _history.ReadAudio(entry.Id));
        if (wav is null)
        {
            ShowError(IsZh ? "这条录音读不出来。" : "This recording could not be read.");
            return;
        }

        try
        {
            InMemoryRandomAccessStream stream = new();
            // The stream is stored before writing so that StopPlayback, called in the catch,
            // disposes it if any later step throws.
            _playerStream = stream;
            await stream.WriteAsync(wav.AsBuffer());
            stream.Seek(0);
            // The player is created on first use only, so its MediaEnded and MediaFailed handlers
            // are attached once.
            _player ??= CreatePlayer();
            _player.Source = MediaSource.CreateFromStream(stream, "audio/wav");
            // Duration comes from the byte length, not from the player, so progress can be
            // computed right away.
            _duration = DesktopHistoryRules.WavSeconds(wav.Length);
            _playingId = entry.Id;
            _paused = false;
            _player.Play();
            _progressTimer.Start();
            // RefreshRow swaps in the pause button and shows the progress strip. UpdateProgress
            // then fills in the initial values.
            RefreshRow(entry.Id);
            UpdateProgress();
        }
        catch (Exception error)
        {
            StopPlayback();
            ShowError((IsZh ? "录音没能播放：" : "Could not play the recording: ") + error.Message);
        }
    }

    private MediaPlayer CreatePlayer()
    {
        MediaPlayer player = new()
        {
            AudioCategory = MediaPlayerAudioCategory.Media,
            AutoPlay = false,
        };
        // Player events are marshaled through Dispatch before they change state or controls.
        player.MediaEnded += (_, _) => Dispatch(StopPlayback);
        player.MediaFailed += (_, _) => Dispatch(() =>
        {
            StopPlayback();
            ShowError(IsZh ? "录音没能播放。" : "Could not play the recording.");
        });
        return player;
    }

    /// <summary>
    /// Clears the playback fields before touching the player, so the RefreshRow at the end sees
    /// nothing playing. Exceptions from Pause or clearing Source are swallowed so the stream is
    /// still disposed and the row refreshed.
    /// </summary>
    private void StopPlayback()
    {
        string? previous = _playingId;
        _playingId = null;
        _paused = false;
        _progressTimer.Stop();
        if (_player is not null)
        {
            try
            {
                _player.Pause();
                _player.Source = null;
            }
            catch
            {
            }
        }
        _playerStream?.Dispose();
        _playerStream = null;
        // Refreshing the previous row restores the play button and hides the progress strip unless
        // the row is hovered.
        if (previous is not null)
            RefreshRow(previous);
    }

    private void UpdateProgress()
    {
        // Returns when nothing is playing, or when the playing row is not on the current page.
        if (_player is null || _playingId is null || !_rows.TryGetValue(_playingId, out RowParts? parts))
            return;
        double position;
        // A failed position read skips this tick. The next tick tries again.
        try
        {
            position = _player.PlaybackSession.Position.TotalSeconds;
        }
        catch
        {
            return;
        }
        parts.ProgressBar.Value = DesktopHistoryRules.Progress(position, _duration);
        parts.ProgressText.Text = DesktopHistoryRules.ProgressLabel(position, _duration);
    }

    /// <summary>
    /// Overrides the button's theme resources per instance, so hover and pressed states use the
    /// palette and borders stay transparent. The disabled background is transparent as well, so a
    /// disabled re-cleanup button shows no fill.
    /// </summary>
    private static void Subtle(Button btn, ShellUi.Palette palette)
    {
        var pressedBrush = palette.Dark
            ? ShellUi.Solid(10, 255, 255, 255)
            : ShellUi.Solid(6, 0, 0, 0);
        btn.Resources["ButtonBackgroundPointerOver"] = palette.Hover;
        btn.Resources["ButtonBackgroundPressed"] = pressedBrush;
        btn.Resources["ButtonBorderBrushPointerOver"] = new SolidColorBrush(Colors.Transparent);
        btn.Resources["ButtonBorderBrushPressed"] = new SolidColorBrush(Colors.Transparent);
        btn.Resources["ButtonBackgroundDisabled"] = new SolidColorBrush(Colors.Transparent);
        btn.Resources["ButtonBorderBrushDisabled"] = new SolidColorBrush(Colors.Transparent);
    }

    /// <summary>
    /// Every event-driven UI update goes through this, tagged "history", onto the captured queue.
    /// </summary>
    private void Dispatch(Action action) => ShellUi.SafeEnqueue(_dispatcher, "history", action);

    /// <summary>
    /// Handles for one rendered row, kept in _rows. The init-only controls are fixed at creation.
    /// BuildBar reassigns PlayButton and RecleanButton, and the pointer handlers toggle Hovered.
    /// </summary>
    private sealed class RowParts
    {
        public required HistoryEntry Entry { get; init; }
        public required bool HasAudio { get; init; }
        public required Grid Wrapper { get; init; }
        public required Button Row { get; init; }
        public required Border Bar { get; init; }
        public required Border Divider { get; init; }
        public required Grid Progress { get; init; }
        public required ProgressBar ProgressBar { get; init; }
        public required TextBlock ProgressText { get; init; }
        public Button? PlayButton { get; set; }
        public Button? RecleanButton { get; set; }
        public bool Hovered { get; set; }
    }
}
