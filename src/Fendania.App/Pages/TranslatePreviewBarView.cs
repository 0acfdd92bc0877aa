/*
 * Builds a bordered panel for the voice translation settings: a toggle for translation mode, a
 * selector of pinned target languages, and a multi-line box that shows a preview of spoken output.
 * User edits to the toggle and selector are written to the settings store. Every store change
 * flows back through SyncFromSettings, which reapplies the labels in the UI language and rebuilds
 * the selector items. The _isSyncing flag stops those programmatic updates from being written back
 * as if the user had made them.
 */
using System;
using Fendania.App.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Fendania.Core.Localization;
using Fendania.Core.Translation;

namespace Fendania.App.Pages;

public sealed class TranslatePreviewBarView : UserControl
{
    private readonly AppSettingsStore _settings;
    private readonly Border _frame;
    private readonly StackPanel _root = new() { Spacing = 10 };

    private readonly ToggleSwitch _modeToggle;
    private readonly ComboBox _targetSelector;
    private readonly TextBox _trySpeakPreviewBox;

    private readonly TextBlock _headingText;
    private readonly TextBlock _hintText;

    /// <summary>
    /// True only while SyncFromSettings is running, so control events raised by its own assignments
    /// can be told apart from user input.
    /// </summary>
    private bool _isSyncing;

    public TranslatePreviewBarView(AppSettingsStore settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _frame = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x28, 0x80, 0x80, 0x80)),
        };
        Content = _frame;

        _headingText = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold };
        _hintText = new TextBlock { FontSize = 13, Opacity = 0.75, TextWrapping = TextWrapping.Wrap };

        _modeToggle = new ToggleSwitch();
        AutomationProperties.SetAutomationId(_modeToggle, "TranslateModeToggle");
        _modeToggle.Toggled += (_, __) =>
        {
            // Setting IsOn inside SyncFromSettings raises Toggled, and without this check that
            // would write the value straight back into the store.
            if (_isSyncing) return;
            _settings.Update(s => s.TranslationModeEnabled = _modeToggle.IsOn);
        };

        _targetSelector = new ComboBox { MinWidth = 180 };
        AutomationProperties.SetAutomationId(_targetSelector, "TranslateTargetSelector");
        _targetSelector.SelectionChanged += (_, __) =>
        {
            if (_isSyncing) return;
            // Items.Clear and SelectedIndex during a sync also raise this event; the pattern skips
            // a null selection or an item without a string tag.
            if (_targetSelector.SelectedItem is ComboBoxItem { Tag: string code })
                _settings.Update(s => s.ActiveTranslateTarget = code);
        };

        _trySpeakPreviewBox = new TextBox
        {
            AcceptsReturn = true,
            Height = 72,
        };
        AutomationProperties.SetAutomationId(_trySpeakPreviewBox, "TranslateTrySpeakBox");

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
        };
        toolbar.Children.Add(_modeToggle);
        toolbar.Children.Add(_targetSelector);

        _root.Children.Add(_headingText);
        _root.Children.Add(_hintText);
        _root.Children.Add(toolbar);
        _root.Children.Add(_trySpeakPreviewBox);

        _frame.Child = _root;
        _settings.SettingsChanged += (_, __) =>
        {
            // Before the control has a dispatcher queue, the sync runs at once on the thread that
            // raised the event. Otherwise it is handed to ShellUi.SafeDefer on this control's
            // queue.
            if (DispatcherQueue == null) { SyncFromSettings(); return; }
            ShellUi.SafeDefer(DispatcherQueue, "translate-bar", SyncFromSettings);
        };
        // The first sync fills the labels, toggle state and selector items before the control is
        // shown.
        SyncFromSettings();
    }

    /// <summary>Text field for "Try speaking".</summary>
    public TextBox TrySpeakBox => _trySpeakPreviewBox;

    public void ShowPreviewOutput(string text)
    {
        // A caller on another thread has the assignment queued onto this control's dispatcher. A
        // missing queue or the UI thread sets the text directly, and null becomes an empty string.
        if (DispatcherQueue is { } q && !q.HasThreadAccess)
        {
            ShellUi.SafeEnqueue(q, "translate-preview", () => _trySpeakPreviewBox.Text = text ?? string.Empty);
            return;
        }
        _trySpeakPreviewBox.Text = text ?? string.Empty;
    }

    private void SyncFromSettings()
    {
        // The finally block clears the flag even if a step throws, so later syncs and user edits
        // are not blocked for good.
        if (_isSyncing) return;
        _isSyncing = true;
        try
        {
            var s = _settings.Current;
            var ui = _settings.ResolveUiLanguage(null);

            _headingText.Text = I18n.L(ui, "Voice Translation", "语音翻译");
            _hintText.Text = I18n.L(ui,
                "Speak naturally in your language; full translated text is inserted at once when you finish.",
                "用母语直接说话，说完后整段一次性贴入译文；网络异常时保底保留原话。");

            _modeToggle.OnContent = I18n.L(ui, "On", "开");
            _modeToggle.OffContent = I18n.L(ui, "Off", "关");
            _modeToggle.Header = I18n.L(ui, "Translate spoken sentences", "开启实时翻译输出");
            _modeToggle.IsOn = s.TranslationModeEnabled;

            _trySpeakPreviewBox.PlaceholderText = I18n.L(ui,
                "Focus here to try-speak a translated preview...",
                "点这里试说预览翻译结果（或复制失败回退的原话）……");

            var list = TranslationTargets.NormalizePinned(s.TranslateTargets);
            _targetSelector.Items.Clear();
            // If the active target is not in the list, the first item is chosen. For example, list
            // [a, b] with active c selects a. Because _isSyncing is set, this choice is not saved
            // and the store keeps c.
            var selectedIndex = 0;
            for (var i = 0; i < list.Count; i++)
            {
                var code = list[i];
                var item = new ComboBoxItem { Content = TranslationTargets.DisplayName(code, ui), Tag = code };
                _targetSelector.Items.Add(item);
                // Ordinal comparison, so codes that differ only in letter case do not match.
                if (string.Equals(code, s.ActiveTranslateTarget, StringComparison.Ordinal))
                    selectedIndex = i;
            }
            _targetSelector.SelectedIndex = selectedIndex;
        }
        finally
        {
            _isSyncing = false;
        }
    }
}
