/*
 * Builds the settings page as one stack of cards that is cleared and refilled from the current
 * settings snapshot on every RebuildSettings call. Each control writes its change straight back
 * through _settings.Update, or through a service call wrapped in RunAsync. The devices, hotkeys
 * and dictionary sections live in long-lived Border hosts whose content is rebuilt on its own, so
 * those sections can refresh without redrawing the whole page. Recording a hotkey works as a small
 * state machine: a click on a slot starts a capture, key-down and key-up events collect a chord,
 * and releasing the last held key validates and saves the chord, after which both hotkey lists are
 * redrawn.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Fendania.App.Pages;
using Fendania.Core.Auth;
using Fendania.Core.Input;
using Fendania.Core.Localization;
using Fendania.Core.Speech;
using Fendania.Core.Translation;
using Fendania.Core.Updates;

namespace Fendania.App.Shell;

/// <summary>Settings page: account, general, shortcuts, sounds, languages, translation, dictionary,
/// history, sync and privacy, support and updates.</summary>
public sealed partial class MainShellView
{
    /// <summary>
    /// Reused across rebuilds: RebuildSettings clears its children and refills them rather than
    /// creating a new panel.
    /// </summary>
    private readonly StackPanel _settingsStack = new() { Spacing = 4, Padding = new Thickness(24, 16, 24, 32), MaxWidth = 860 };
    private readonly ScrollViewer _settingsScroller;
    /// <summary>
    /// These hosts keep their identity across page rebuilds so their content can be reloaded
    /// independently; each one is detached from the card built last time before it is placed in the
    /// new card.
    /// </summary>
    private readonly Border _devicesHost = new();
    private readonly Border _hotkeysHost = new();
    private readonly Border _dictionaryHost = new();
    /// <summary>
    /// The quota card and translate bar are added only when they are non-null, and they are
    /// reparented with Detached on every rebuild.
    /// </summary>
    private AccountQuotaCardView? _quotaCard;
    private TranslatePreviewBarView? _translateBar;
    private TextBlock? _updateStatus;
    /// <summary>
    /// Keeps the last update status text so that a rebuilt page shows it again in the freshly
    /// created caption.
    /// </summary>
    private string _updateStatusText = string.Empty;

    // Hotkey capture: the slot being recorded and the keys of the chord.
    private sealed record HotkeyCapture(Button Slot, bool Translation, int? ReplacingIndex);
    /// <summary>
    /// Non-null only while a slot is recording; at most one capture runs at a time.
    /// </summary>
    private HotkeyCapture? _capture;
    /// <summary>
    /// The slot whose capture ended last. BeginCapture ignores a click on it, because the key
    /// release that finishes a capture can arrive afterwards as a click on that same button.
    /// </summary>
    private Button? _endedSlot;
    /// <summary>
    /// Holds only the keys currently pressed. _chord keeps every key pressed during the capture, so
    /// releasing a key removes it here but leaves it in the chord.
    /// </summary>
    private readonly HashSet<uint> _keysDown = new();
    private readonly HashSet<uint> _chord = new();
    /// <summary>
    /// The last validation message, paired with the list it belongs to, so it is shown only under
    /// that list.
    /// </summary>
    private (bool Translation, string Message)? _hotkeyError;

    /// <summary>
    /// Reads the snapshot once at the start, and the initial control states come from it. Handlers
    /// that need fresh values read _settings.Current when they run. Cloud actions call this method
    /// again so that toggles and their enabled states follow the stored settings.
    /// </summary>
    private void RebuildSettings()
    {
        ShellUi.Palette p = ShellUi.For(this);
        AppSettingsSnapshot s = _settings.Current;
        _settingsStack.Children.Clear();
        _settingsStack.Children.Add(ShellUi.PageTitle(L("Settings", "设置")));

        // Account
        var signOut = new Button { Content = L("Sign out", "退出登录") };
        // Logout is awaited before SignedOutOrDeleted is raised, so listeners run only after the
        // logout call has completed.
        AutomationProperties.SetAutomationId(signOut, "settings-sign-out");
        signOut.Click += async (_, _) =>
        {
            await _auth.LogoutAsync();
            SignedOutOrDeleted?.Invoke(this, EventArgs.Empty);
        };
        var delete = new Button { Content = L("Delete account", "注销账户"), Foreground = ShellUi.Solid(ShellUi.Danger) };
        AutomationProperties.SetAutomationId(delete, "settings-delete-account");
        delete.Click += async (_, _) => await DeleteAccountAsync();
        var accountActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        accountActions.Children.Add(signOut);
        accountActions.Children.Add(delete);
        _settingsStack.Children.Add(ShellUi.GroupHeader(L("Account", "账户")));
        // The devices host sits inside the account card; its content is filled separately by
        // LoadDevicesAsync.
        _settingsStack.Children.Add(ShellUi.SettingsCard(p,
            ShellUi.SettingsRow(L("Email", "邮箱"), _credentials.Email ?? string.Empty, accountActions, p),
            Detached(_devicesHost)));
        // A XAML element can have only one parent, and on a rebuild the same element may still sit
        // in a card built last time, so it is detached first.
        if (_quotaCard is not null)
            _settingsStack.Children.Add(Detached(_quotaCard));

        // General
        _settingsStack.Children.Add(ShellUi.GroupHeader(L("General", "通用")));
        _settingsStack.Children.Add(ShellUi.SettingsCard(p,
            ShellUi.SettingsRow(L("Language", "界面语言"), string.Empty, LanguageChoice(s), p),
            ShellUi.SettingsRow(L("Appearance", "外观"), string.Empty, ThemeChoice(), p),
            ShellUi.SettingsRow(L("Launch at startup", "开机自动启动"), L("Start Fendania when you sign in to Windows.", "登录 Windows 时自动启动 Fendania。"),
                BoundToggle(s.LaunchAtStartup, "settings-launch-at-startup", on => _settings.Update(x => x.LaunchAtStartup = on)), p)));

        // Shortcuts
        _settingsStack.Children.Add(ShellUi.GroupHeader(L("Shortcuts", "快捷键")));
        // Refreshes the host's content before the host is re-added to the new stack.
        RebuildHotkeys();
        _settingsStack.Children.Add(Detached(_hotkeysHost));

        // Sounds
        var volume = new Slider { Minimum = 0, Maximum = 100, StepFrequency = 5, Width = 180, Value = Math.Round(s.SoundVolume * 100) };
        // The slider works in percent while the setting stores a fraction: a stored 0.42 shows as
        // 42, and moving the slider to 45 stores 0.45. Every ValueChanged event writes the
        // setting.
        AutomationProperties.SetAutomationId(volume, "settings-sound-volume");
        volume.ValueChanged += (_, e) => _settings.Update(x => x.SoundVolume = e.NewValue / 100);
        _settingsStack.Children.Add(ShellUi.GroupHeader(L("Sounds", "提示音")));
        _settingsStack.Children.Add(ShellUi.SettingsCard(p,
            ShellUi.SettingsRow(L("Start and stop sounds", "开始/结束提示音"), string.Empty,
                BoundToggle(s.Sounds, "settings-sounds", on => _settings.Update(x => x.Sounds = on)), p),
            ShellUi.SettingsRow(L("Volume", "音量"), string.Empty, volume, p)));

        // Languages you speak
        _settingsStack.Children.Add(ShellUi.GroupHeader(L("Speaking", "说话语言")));
        _settingsStack.Children.Add(ShellUi.SettingsCard(p, ShellUi.SettingsBlock(
            L("Languages you speak", "你说的语言"),
            L("Recognition listens for these; none selected means English and Chinese.", "识别时优先听这些语言；都不选时按英语和中文识别。"),
            SpeakLanguageChoice(s), p)));

        // Translation
        _settingsStack.Children.Add(ShellUi.GroupHeader(L("Translation", "翻译")));
        if (_translateBar is not null)
            _settingsStack.Children.Add(Detached(_translateBar));
        // The description is filled with TranslationTargets.MinPinned and MaxPinned, so the text
        // always matches the limits TogglePin uses.
        _settingsStack.Children.Add(ShellUi.SettingsCard(p, ShellUi.SettingsBlock(
            L("Pinned target languages", "固定的目标语言"),
            string.Format(L("Pin {0} to {1} languages to switch between.", "固定 {0}–{1} 种语言，方便切换。"), TranslationTargets.MinPinned, TranslationTargets.MaxPinned),
            PinnedTargetChoice(s), p)));

        // Dictionary
        _settingsStack.Children.Add(ShellUi.GroupHeader(L("Dictionary", "词典")));
        RebuildDictionary();
        _settingsStack.Children.Add(Detached(_dictionaryHost));

        // History
        _settingsStack.Children.Add(ShellUi.GroupHeader(L("History", "历史")));
        _settingsStack.Children.Add(ShellUi.SettingsCard(p,
            ShellUi.SettingsRow(L("Save history", "保存历史"), L("Keep what you said on this computer.", "在本机保存说过的内容。"),
                BoundToggle(s.SaveHistory, "settings-save-history", on => _settings.Update(x => x.SaveHistory = on)), p),
            ShellUi.SettingsRow(L("Keep history for", "历史保留时长"), string.Empty, RetentionChoice(s), p)));

        // Sync and privacy
        var historySync = BoundToggle(s.SyncHistory, "settings-history-sync", on =>
        {
            // Turning the switch on stores the setting and also starts one history sync for the
            // current retention days in the background. Turning it off only stores the setting.
            _settings.Update(x => x.SyncHistory = on);
            if (on)
                _ = RunAsync("history-sync", () => _historySync.SyncOnceAsync(_settings.Current.HistoryDays));
        });
        // History sync can be switched only while cloud sync is on in the snapshot; cloud-sync
        // changes rebuild the page, so this state follows them.
        historySync.IsEnabled = s.CloudSyncEnabled;
        var clearCloud = new Button { Content = L("Clear cloud data", "清除云端数据") };
        AutomationProperties.SetAutomationId(clearCloud, "settings-clear-cloud");
        clearCloud.Click += async (_, _) =>
        {
            // The && short-circuit means nothing is cleared unless the user confirms. Cloud sync
            // is turned off in settings, and the page rebuilt, only when the clear call succeeds.
            // ApplySyncHistory lets the service update the history-sync setting.
            if (await ConfirmAsync(L("Clear cloud data?", "清除云端数据？"),
                    L("Synced dictionary and history are removed from the cloud and cloud sync turns off. Data on this computer stays.",
                        "云端同步的词典和历史将被删除，云同步随之关闭。本机数据保留。"),
                    L("Clear", "清除"))
                && await RunAsync("clear-cloud", () => _personalSync.ClearCloudDataAsync(ApplySyncHistory)))
            {
                _settings.Update(x => x.CloudSyncEnabled = false);
                ShowNotice(L("Cloud data cleared.", "云端数据已清除。"), InfoBarSeverity.Success);
                RebuildSettings();
            }
        };
        _settingsStack.Children.Add(ShellUi.GroupHeader(L("Sync and privacy", "同步与隐私")));
        // The cloud-sync toggle starts SetCloudSyncAsync without awaiting it; that method rebuilds
        // the page when it finishes.
        _settingsStack.Children.Add(ShellUi.SettingsCard(p,
            ShellUi.SettingsRow(L("Cloud sync", "云同步"), L("Sync your dictionary across your devices, end-to-end encrypted.", "在你的设备间同步词典，端到端加密。"),
                BoundToggle(s.CloudSyncEnabled, "settings-cloud-sync", on => _ = SetCloudSyncAsync(on)), p),
            ShellUi.SettingsRow(L("Sync history", "同步历史"), L("Also sync history, end-to-end encrypted. Needs cloud sync.", "同时同步历史，端到端加密。需先开启云同步。"), historySync, p),
            ShellUi.SettingsRow(L("Cloud data", "云端数据"), string.Empty, clearCloud, p),
            ShellUi.SettingsRow(L("Share voice text", "共享语音文本"), L("Help improve Fendania with your dictated text.", "用你的听写文本帮助改进 Fendania。"),
                BoundToggle(s.VoiceTextSharing, "settings-voice-sharing", on => _ = SetVoiceSharingAsync(on)), p)));

        // Support and updates
        var report = new Button { Content = L("Send report", "发送报告") };
        AutomationProperties.SetAutomationId(report, "settings-support-report");
        report.Click += async (_, _) =>
        {
            // The button is disabled while sending so that repeated clicks cannot send duplicate
            // reports. It is re-enabled whether or not the send succeeded, and a null reference id
            // is shown as a dash.
            report.IsEnabled = false;
            string? reportId = null;
            if (await RunAsync("support-report", async () => reportId = await _support.SendReportAsync()))
                ShowNotice(string.Format(L("Report sent. Reference: {0}", "报告已发送，编号：{0}"), reportId ?? "–"), InfoBarSeverity.Success);
            report.IsEnabled = true;
        };
        var check = new Button { Content = L("Check for updates", "检查更新") };
        AutomationProperties.SetAutomationId(check, "settings-check-updates");
        // Only raises CheckForUpdatesRequested; the update check itself is not done in this
        // method.
        check.Click += (_, _) => CheckForUpdatesRequested?.Invoke(this, EventArgs.Empty);
        var updates = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        updates.Children.Add(check);
        // The caption is recreated on each rebuild from _updateStatusText and kept in a field so
        // its text can be changed after the page is built.
        _updateStatus = ShellUi.Caption(_updateStatusText, p);
        AutomationProperties.SetAutomationId(_updateStatus, "settings-update-status");
        updates.Children.Add(_updateStatus);
        AppVersionInfo version = AppVersionInfo.Resolve();
        _settingsStack.Children.Add(ShellUi.GroupHeader(L("Support and about", "支持与关于")));
        _settingsStack.Children.Add(ShellUi.SettingsCard(p,
            ShellUi.SettingsRow(L("Support report", "问题报告"), L("Send diagnostics to Fendania support.", "把诊断信息发送给 Fendania 支持。"), report, p),
            ShellUi.SettingsRow(L("Version", "版本"), $"{version.VersionName} ({version.Build})", updates, p)));
    }

    /// <summary>
    /// Removes the element from a Panel or Border parent so it can be added elsewhere. An element
    /// with no parent, or with a parent of another type, is returned unchanged. The element itself
    /// is returned so the call can be written inline.
    /// </summary>
    private static T Detached<T>(T element) where T : FrameworkElement
    {
        switch (element.Parent)
        {
            case Panel panel:
                panel.Children.Remove(element);
                break;
            case Border border:
                border.Child = null;
                break;
        }
        return element;
    }

    private ToggleSwitch BoundToggle(bool isOn, string automationId, Action<bool> changed)
    {
        // The callback receives the toggle's IsOn value as it stands when Toggled fires, which is
        // the new state.
        ToggleSwitch toggle = ShellUi.Toggle(Lang, isOn);
        AutomationProperties.SetAutomationId(toggle, automationId);
        toggle.Toggled += (_, _) => changed(toggle.IsOn);
        return toggle;
    }

    private ComboBox LanguageChoice(AppSettingsSnapshot s)
    {
        var combo = new ComboBox { MinWidth = 180 };
        AutomationProperties.SetAutomationId(combo, "settings-language");
        // The "System" entry comes first, and index 0 is the default, so a stored language that
        // matches no listed code shows as System.
        combo.Items.Add(new ComboBoxItem { Content = L("System", "跟随系统"), Tag = I18n.PreferenceSystem });
        (UiLanguage Language, string Name)[] languages =
        [
            (UiLanguage.En, "English"), (UiLanguage.ZhHans, "简体中文"), (UiLanguage.ZhHant, "繁體中文"),
            (UiLanguage.Ja, "日本語"), (UiLanguage.Ko, "한국어"), (UiLanguage.Es, "Español"), (UiLanguage.Fr, "Français"),
            (UiLanguage.De, "Deutsch"), (UiLanguage.Pt, "Português"), (UiLanguage.It, "Italiano"),
        ];
        // The selection is set before the SelectionChanged handler is attached, so filling the box
        // does not write the setting back.
        combo.SelectedIndex = 0;
        foreach ((UiLanguage language, string name) in languages)
        {
            combo.Items.Add(new ComboBoxItem { Content = name, Tag = I18n.Code(language) });
            // Codes are compared ignoring case, so a stored value that differs only in letter case
            // still selects the right item.
            if (string.Equals(I18n.Code(language), s.Language, StringComparison.OrdinalIgnoreCase))
                combo.SelectedIndex = combo.Items.Count - 1;
        }
        combo.SelectionChanged += (_, _) =>
        {
            // Stores the code kept in the selected item's Tag; a selection without a string tag
            // writes nothing.
            if (combo.SelectedItem is ComboBoxItem { Tag: string code })
                _settings.Update(x => x.Language = code);
        };
        return combo;
    }

    private ComboBox ThemeChoice()
    {
        var combo = new ComboBox { MinWidth = 180 };
        AutomationProperties.SetAutomationId(combo, "settings-theme");
        combo.Items.Add(L("System", "跟随系统"));
        combo.Items.Add(L("Light", "浅色"));
        combo.Items.Add(L("Dark", "深色"));
        // Item positions map directly to ThemePreference values in both directions, so reordering
        // the items would change which theme each item means. As with the language box, the
        // handler is attached after the initial selection.
        combo.SelectedIndex = (int)_settings.ResolveThemePreference();
        combo.SelectionChanged += (_, _) =>
        {
            var theme = (ThemePreference)combo.SelectedIndex;
            // Stored as the lowercase enum name, so Dark is saved as "dark". The event is raised
            // so the new theme can be applied.
            _settings.Update(x => x.Appearance = theme.ToString().ToLowerInvariant());
            ThemeChangeRequested?.Invoke(this, theme);
        };
        return combo;
    }

    private ComboBox RetentionChoice(AppSettingsSnapshot s)
    {
        var combo = new ComboBox { MinWidth = 180 };
        AutomationProperties.SetAutomationId(combo, "settings-history-days");
        // This array runs parallel to the items, and 0 means Forever. A stored value not in the
        // array, such as 14, gives IndexOf -1, which Math.Max turns into 0, so Forever is shown;
        // the stored value stays unchanged until the user picks an item.
        int[] days = [0, 7, 30];
        combo.Items.Add(L("Forever", "永久"));
        combo.Items.Add(L("7 days", "7 天"));
        combo.Items.Add(L("30 days", "30 天"));
        combo.SelectedIndex = Math.Max(0, Array.IndexOf(days, s.HistoryDays));
        // Math.Max maps a cleared selection, index -1, to the first entry instead of indexing out
        // of range.
        combo.SelectionChanged += (_, _) => _settings.Update(x => x.HistoryDays = days[Math.Max(0, combo.SelectedIndex)]);
        return combo;
    }

    private VariableSizedWrapGrid SpeakLanguageChoice(AppSettingsSnapshot s)
    {
        // Every code in SpeakLanguages.Supported needs an entry here; the indexer below throws
        // KeyNotFoundException for a missing code.
        var names = new Dictionary<string, (string En, string Zh)>
        {
            ["en"] = ("English", "英语"), ["zh"] = ("Chinese", "中文"), ["ja"] = ("Japanese", "日语"),
            ["ko"] = ("Korean", "韩语"), ["es"] = ("Spanish", "西班牙语"), ["fr"] = ("French", "法语"),
            ["de"] = ("German", "德语"), ["pt"] = ("Portuguese", "葡萄牙语"), ["it"] = ("Italian", "意大利语"),
        };
        var grid = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 130, MaximumRowsOrColumns = 5 };
        foreach (string code in SpeakLanguages.Supported)
        {
            var box = new CheckBox { Content = L(names[code].En, names[code].Zh), IsChecked = s.SpeakLanguages.Contains(code) };
            AutomationProperties.SetAutomationId(box, "settings-speak-" + code);
            // The handler uses Click, so only user clicks write the setting. Removing the code and
            // then adding it back only when checked keeps the code in the list at most once: a
            // checked box leaves it present once, and an unchecked box leaves it absent.
            box.Click += (_, _) => _settings.Update(x =>
            {
                x.SpeakLanguages.Remove(code);
                if (box.IsChecked == true)
                    x.SpeakLanguages.Add(code);
            });
            grid.Children.Add(box);
        }
        return grid;
    }

    private StackPanel PinnedTargetChoice(AppSettingsSnapshot s)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (TranslationTargetItem target in TranslationTargets.All)
        {
            var pill = new ToggleButton
            {
                Content = TranslationTargets.DisplayName(target.Code, Lang),
                IsChecked = s.TranslateTargets.Contains(target.Code),
                CornerRadius = new CornerRadius(14),
            };
            AutomationProperties.SetAutomationId(pill, "settings-pin-" + target.Code);
            // TogglePin may refuse a change at the pin limits, so after every update all pills are
            // reset from the stored list. This undoes the visual toggle that ToggleButton applied
            // by itself.
            pill.Click += (_, _) =>
            {
                _settings.Update(x => x.TranslateTargets = TranslationTargets.TogglePin(x.TranslateTargets, target.Code));
                // At the limit (or the last pin) the toggle does not change: show the stored state.
                foreach (ToggleButton sibling in row.Children.OfType<ToggleButton>())
                    sibling.IsChecked = _settings.Current.TranslateTargets.Contains((string)sibling.Tag);
            };
            // The resync loop reads the language code from Tag. Tag is set before the pill is
            // added, so every sibling already has one by the time a click can happen.
            pill.Tag = target.Code;
            row.Children.Add(pill);
        }
        return row;
    }

    // ---------- Cloud sync ----------
    private void ApplySyncHistory(bool on) => _settings.Update(x => x.SyncHistory = on);

    /// <summary>
    /// Starts from the stored value, so if the call fails the value written is unchanged. On
    /// success it stores what the service returned, which can differ from the requested value. The
    /// page is always rebuilt, which resets the toggle to the stored state and updates the
    /// history-sync switch's enabled state.
    /// </summary>
    private async Task SetCloudSyncAsync(bool on)
    {
        bool enabled = _settings.Current.CloudSyncEnabled;
        if (await RunAsync("cloud-sync", async () => enabled = await _personalSync.SetCloudSyncAsync(on, ApplySyncHistory)))
            _settings.Update(x => x.CloudSyncEnabled = enabled);
        RebuildSettings();
    }

    private async Task SetVoiceSharingAsync(bool on)
    {
        // No setting is written here. On failure the page is rebuilt, so the toggle is redrawn
        // from the settings snapshot.
        if (!await RunAsync("voice-sharing", () => _voiceSharing.SetEnabledAsync(on)))
            RebuildSettings();
    }

    // ---------- Account: devices, delete ----------
    private async Task LoadDevicesAsync()
    {
        // Without a session token the devices section is hidden. Otherwise a loading row is shown,
        // the list and device limit are fetched, and the host is filled with the result; if the
        // fetch fails, the host is emptied.
        ShellUi.Palette p = ShellUi.For(this);
        if (string.IsNullOrEmpty(_credentials.SessionToken))
        {
            _devicesHost.Child = null;
            return;
        }

        _devicesHost.Child = ShellUi.SettingsRow(L("Devices", "设备"), L("Loading…", "加载中…"), new ProgressRing { IsActive = true, Width = 16, Height = 16 }, p);
        IReadOnlyList<PairedDevice> devices = Array.Empty<PairedDevice>();
        int limit = 0;
        if (!await RunAsync("devices", async () => (devices, limit) = await _pairing.ListDevicesAsync()))
        {
            _devicesHost.Child = null;
            return;
        }

        var list = new StackPanel { Spacing = 6 };
        foreach (PairedDevice device in devices)
        {
            var remove = new Button { Content = L("Remove", "移除") };
            AutomationProperties.SetAutomationId(remove, $"settings-device-remove-{device.Id}");
            // The button is disabled during the call and re-enabled only if the call fails.
            // Removing the current device raises SignedOutOrDeleted; removing any other device
            // reloads the whole list.
            remove.Click += async (_, _) =>
            {
                remove.IsEnabled = false;
                if (!await RunAsync("device-remove", () => _pairing.RemoveDeviceAsync(device)))
                {
                    remove.IsEnabled = true;
                    return;
                }
                if (device.Current)
                    SignedOutOrDeleted?.Invoke(this, EventArgs.Empty);
                else
                    await LoadDevicesAsync();
            };
            // The current device shows its platform followed by the localized "This device",
            // joined with a middle dot; other devices show only their platform.
            string detail = device.Current ? $"{device.Platform} · {L("This device", "本机")}" : device.Platform;
            Grid row = ShellUi.SettingsRow(device.Name, detail, remove, p);
            row.Padding = new Thickness(0);
            list.Children.Add(row);
        }
        // Shows how many devices are signed in out of the limit returned with the list.
        _devicesHost.Child = ShellUi.SettingsBlock(
            L("Devices", "设备"),
            string.Format(L("{0} of {1} devices signed in. Removing this device signs you out.", "已登录 {0}/{1} 台设备。移除本机会退出登录。"), devices.Count, limit),
            list, p);
    }

    private async Task DeleteAccountAsync()
    {
        if (!await ConfirmAsync(L("Delete your account?", "注销账户？"),
                L("Your account and its cloud data are deleted. This cannot be undone.", "账户及其云端数据将被删除，且无法恢复。"),
                L("Delete", "注销")))
            return;

        DeleteAccountResult? result = null;
        // The null-forgiving access below assumes that a true result from RunAsync means the
        // lambda completed and assigned result.
        if (!await RunAsync("delete-account", async () => result = await _deleteAccount.DeleteAccountAsync(true)))
            return;
        // Deleted signs the user out of the view. SubscriptionActive lists where the subscription
        // must be cancelled first. Any other status asks the user to sign in again.
        switch (result!.Status)
        {
            case DeleteAccountStatus.Deleted:
                SignedOutOrDeleted?.Invoke(this, EventArgs.Empty);
                break;
            case DeleteAccountStatus.SubscriptionActive:
                ShowNotice(string.Format(
                    L("Cancel your subscription first at: {0}", "请先在以下位置取消订阅：{0}"),
                    DeleteAccountFlow.FormatSubscriptionPlaces(result.ActiveChannels)), InfoBarSeverity.Warning);
                break;
            default:
                ShowNotice(L("Please sign in again to delete your account.", "请重新登录后再注销账户。"), InfoBarSeverity.Warning);
                break;
        }
    }

    /// <summary>
    /// Returns true only for the primary button; Cancel or any other dismissal gives false. Close
    /// is the default button, so pressing Enter cancels. The dialog uses this view's XamlRoot and
    /// current theme.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string message, string confirm)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = message,
            PrimaryButtonText = confirm,
            CloseButtonText = L("Cancel", "取消"),
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = ActualTheme,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    // ---------- Dictionary ----------
    private void RebuildDictionary()
    {
        // Each add or remove rebuilds the whole card, including a new empty input box. The local
        // dictionary changes first, then the list is redrawn, and then a cloud sync is started
        // when cloud sync is on.
        ShellUi.Palette p = ShellUi.For(this);
        var input = new TextBox { PlaceholderText = L("Add a word or name", "添加词语或名字"), MinWidth = 240 };
        AutomationProperties.SetAutomationId(input, "dictionary-input");
        var add = new Button { Content = L("Add", "添加") };
        AutomationProperties.SetAutomationId(add, "dictionary-add");
        void AddTerm()
        {
            // The input is trimmed before use, so "  Foo " is added as "Foo" and text made only of
            // whitespace is ignored.
            if (input.Text.Trim() is { Length: > 0 } term)
            {
                _dictionary.Add(term);
                RebuildDictionary();
                SyncDictionary(term, removed: false);
            }
        }
        add.Click += (_, _) => AddTerm();
        input.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
                AddTerm();
        };
        var entry = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        entry.Children.Add(input);
        entry.Children.Add(add);

        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(entry);
        foreach (string term in _dictionary.ActiveTerms)
        {
            // Each term gets its own remove button, whose handler captures that term.
            var remove = ShellUi.IconButton("\uE711", L("Remove", "移除"), "dictionary-remove");
            remove.Click += (_, _) =>
            {
                _dictionary.Remove(term);
                RebuildDictionary();
                SyncDictionary(term, removed: true);
            };
            Grid row = ShellUi.SettingsRow(term, string.Empty, remove, p);
            row.Padding = new Thickness(0);
            row.MinHeight = 32;
            body.Children.Add(row);
        }
        _dictionaryHost.Child = ShellUi.SettingsCard(p, ShellUi.SettingsBlock(
            L("Your words", "你的词"),
            L("Names and terms Fendania should recognize and write as you spell them.", "让 Fendania 认得并按你的写法输出的名字和词语。"),
            body, p));
    }

    private void SyncDictionary(string term, bool removed)
    {
        // Runs only when cloud sync is on. The sync is started without awaiting it, and the list
        // is redrawn after it finishes so any change the sync makes to the dictionary is shown.
        if (_settings.Current.CloudSyncEnabled)
        {
            _ = RunAsync("dictionary-sync", async () =>
            {
                await _dictionary.SyncTermAsync(_personalSync, term, removed);
                RebuildDictionary();
            });
        }
    }

    // ---------- Shortcuts (HotkeyListRules) ----------
    private void RebuildHotkeys()
    {
        // Both lists are redrawn together; this runs after every capture ends and after every
        // save.
        ShellUi.Palette p = ShellUi.For(this);
        _hotkeysHost.Child = ShellUi.SettingsCard(p,
            ShellUi.SettingsBlock(L("Dictation", "听写"), L("Press once to start speaking, again to stop. Esc cancels.", "按一下开始说话，再按一下结束。Esc 取消。"), HotkeyList(false, p), p),
            ShellUi.SettingsBlock(L("Translation", "翻译"), L("Speak in your language and paste the translation.", "用母语说话，贴入译文。"), HotkeyList(true, p), p));
    }

    private StackPanel HotkeyList(bool translation, ShellUi.Palette p)
    {
        // Each binding gets a capture slot carrying its index, so recording on that slot replaces
        // the binding. Its remove button stores the list returned by RemoveOrClear.
        IReadOnlyList<HotkeyBinding> list = translation ? _settings.GetTranslationHotkeys() : _settings.GetDictationHotkeys();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        for (int i = 0; i < list.Count; i++)
        {
            // A for-loop variable is shared across iterations, so each closure needs its own copy
            // of the index.
            int index = i;
            row.Children.Add(HotkeySlot(list[i].DisplayLabel, translation, index));
            var remove = ShellUi.IconButton("\uE711", L("Remove", "移除"), "hotkey-remove");
            remove.Click += (_, _) => SaveHotkeys(translation, HotkeyListRules.RemoveOrClear(list, index));
            row.Children.Add(remove);
        }
        // An empty list shows one "Not set" slot. Otherwise an "Add" slot appears only while
        // CanAddAnother allows it. Both use a null index, so a capture on them appends.
        if (list.Count == 0)
            row.Children.Add(HotkeySlot(L("Not set", "未设置"), translation, null));
        else if (HotkeyListRules.CanAddAnother(list, false))
            row.Children.Add(HotkeySlot("+ " + L("Add", "添加"), translation, null));

        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(row);
        // The error is shown only under the list whose capture produced it.
        if (_hotkeyError is { } error && error.Translation == translation)
        {
            TextBlock message = ShellUi.Caption(error.Message, p);
            message.Foreground = ShellUi.Solid(ShellUi.Danger);
            stack.Children.Add(message);
        }
        return stack;
    }

    private Button HotkeySlot(string label, bool translation, int? index)
    {
        var slot = new Button { Content = label, MinWidth = 96 };
        AutomationProperties.SetAutomationId(slot, translation ? "translation-hotkey" : "dictation-hotkey");
        slot.Click += (_, _) => BeginCapture(slot, translation, index);
        // Registered with handledEventsToo set to true, so key events still reach the capture even
        // when the Button has already marked them handled, as it can for Space or Enter.
        slot.AddHandler(KeyDownEvent, new KeyEventHandler((_, e) => OnCaptureKey(slot, e, true)), true);
        slot.AddHandler(KeyUpEvent, new KeyEventHandler((_, e) => OnCaptureKey(slot, e, false)), true);
        // Moving focus away from the recording slot cancels the capture without saving.
        slot.LostFocus += (_, _) =>
        {
            if (_capture?.Slot == slot)
                EndCapture();
        };
        return slot;
    }

    private void BeginCapture(Button slot, bool translation, int? index)
    {
        // The slot of a finished capture is replaced; its late click (Space/Enter key up) is ignored.
        if (_capture?.Slot == slot || _endedSlot == slot)
            return;
        // Only one capture can run at a time, so a capture on another slot is ended first.
        if (_capture is not null)
            EndCapture();
        _capture = new HotkeyCapture(slot, translation, index);
        _hotkeyError = null;
        slot.Content = L("Press keys… (Esc cancels)", "请按下快捷键…（Esc 取消）");
        // Focus moves to the slot so that its key handlers receive the keys that follow.
        slot.Focus(FocusState.Programmatic);
        HotkeyCaptureStateChanged?.Invoke(this, true);
    }

    private void OnCaptureKey(Button slot, KeyRoutedEventArgs e, bool down)
    {
        // Keys on any slot other than the one recording are ignored and stay unhandled.
        if (_capture?.Slot != slot)
            return;
        // Marked handled so that the keys being recorded do not also operate the button or other
        // UI.
        e.Handled = true;
        uint vk = (uint)e.Key;
        // Shift with scan code 0x36 is recorded as right Shift; every modifier is then normalized
        // using the extended-key flag.
        if (vk == HotkeyBinding.VkShift && e.KeyStatus.ScanCode == 0x36)
            vk = HotkeyBinding.VkRShift;
        vk = HotkeyBinding.NormalizeModifierVk(vk, e.KeyStatus.IsExtendedKey);
        if (down)
        {
            // Escape cancels only as the first key. After other keys have been pressed, Escape
            // becomes part of the chord.
            if (vk == HotkeyBinding.VkEscape && _chord.Count == 0)
            {
                EndCapture();
                return;
            }
            _keysDown.Add(vk);
            _chord.Add(vk);
            // Shows the chord as recorded so far, or "…" while it does not yet form a valid
            // binding.
            slot.Content = ChordBinding(_chord)?.DisplayLabel ?? "…";
        }
        else if (_keysDown.Remove(vk) && _keysDown.Count == 0)
        {
            FinishCapture();
        }
    }

    private void FinishCapture()
    {
        HotkeyCapture capture = _capture!;
        // A chord that does not form a binding gets the modifier message. A valid chord is checked
        // against its own list, ignoring the slot it replaces, and against the other list.
        HotkeyBinding? candidate = ChordBinding(_chord);
        IReadOnlyList<HotkeyBinding> list = capture.Translation ? _settings.GetTranslationHotkeys() : _settings.GetDictationHotkeys();
        IReadOnlyList<HotkeyBinding> other = capture.Translation ? _settings.GetDictationHotkeys() : _settings.GetTranslationHotkeys();
        HotkeyValidationError error = candidate is { } c
            ? HotkeyListRules.ValidateCandidate(c, list, capture.ReplacingIndex, other)
            : HotkeyValidationError.None;
        string? message = candidate is null
            ? L("Use modifier keys, alone or with one other key.", "请使用修饰键，或修饰键加一个按键。")
            : error switch
            {
                HotkeyValidationError.DuplicateInSelf => L("This shortcut is already in the list.", "这个快捷键已在列表中。"),
                HotkeyValidationError.ConflictWithOther => capture.Translation
                    ? L("This shortcut is already used for dictation.", "这个快捷键已用于听写。")
                    : L("This shortcut is already used for translation.", "这个快捷键已用于翻译。"),
                _ => null,
            };
        // The error is stored before EndCapture, because EndCapture redraws the lists and that
        // redraw shows the message.
        _hotkeyError = message is null ? null : (capture.Translation, message);
        EndCapture();
        if (message is not null)
            return;

        List<HotkeyBinding> next = list.ToList();
        // A replacing index overwrites that entry; for example, index 1 in a two-item list
        // replaces the second binding. A null index, or one beyond a list that has since shrunk,
        // appends instead.
        if (capture.ReplacingIndex is { } index && index < next.Count)
            next[index] = candidate!.Value;
        else
            next.Add(candidate!.Value);
        SaveHotkeys(capture.Translation, next);
    }

    private void EndCapture()
    {
        // Remembers the slot so its late click is ignored. The redraw below replaces all slot
        // buttons, so a remembered slot can match only a late event from a button that is already
        // gone.
        _endedSlot = _capture?.Slot;
        _capture = null;
        _keysDown.Clear();
        _chord.Clear();
        HotkeyCaptureStateChanged?.Invoke(this, false);
        RebuildHotkeys();
    }

    private void SaveHotkeys(bool translation, List<HotkeyBinding> bindings)
    {
        // The new list is stored first; the rebind event is raised next so the new hotkeys can be
        // registered, and the list is then redrawn.
        if (translation)
            _settings.SetTranslationHotkeys(bindings);
        else
            _settings.SetDictationHotkeys(bindings);
        HotkeyRebindRequested?.Invoke(this, EventArgs.Empty);
        RebuildHotkeys();
    }

    /// <summary>Modifier-only chord, or modifiers (or none for F1–F24) with one other key.</summary>
    private static HotkeyBinding? ChordBinding(IReadOnlyCollection<uint> chord)
    {
        // An empty chord gives null, and a modifier-only chord becomes a modifier binding. More
        // than one non-modifier key gives null. Modifier keys map to flags, and any modifier that
        // is not Control, Shift or Alt counts as Win. Without modifiers the single key must lie in
        // 0x70–0x87. For example, Ctrl+Shift+A gives Control|Shift with A, and A alone gives null.
        List<uint> keys = chord.Where(vk => !HotkeyBinding.IsModifierVk(vk)).ToList();
        if (keys.Count == 0)
            return chord.Count == 0 ? null : HotkeyBinding.FromModifierVks(chord);
        if (keys.Count > 1)
            return null;
        var modifiers = HotkeyModifiers.None;
        foreach (uint vk in chord.Where(HotkeyBinding.IsModifierVk))
        {
            modifiers |= vk switch
            {
                HotkeyBinding.VkLControl or HotkeyBinding.VkRControl or HotkeyBinding.VkControl => HotkeyModifiers.Control,
                HotkeyBinding.VkLShift or HotkeyBinding.VkRShift or HotkeyBinding.VkShift => HotkeyModifiers.Shift,
                HotkeyBinding.VkLMenu or HotkeyBinding.VkRMenu or HotkeyBinding.VkMenu => HotkeyModifiers.Alt,
                _ => HotkeyModifiers.Win,
            };
        }
        if (modifiers == HotkeyModifiers.None && keys[0] is < 0x70 or > 0x87)
            return null;
        return new HotkeyBinding(modifiers, keys[0]);
    }
}
