/*
 * Exercises the foundation services with in-memory platforms: per-owner, normalized settings in
 * AppSettingsStore, I18n's rule for a remotely synced language, GlobalHotkeyManager's registration
 * and press routing, HotkeyListRules validation, and DiagnosticLogger's redaction, support export
 * and file rotation. FakeStartup records each SetEnabled call. FakeHotkeyPlatform keeps
 * registrations by id, refuses any binding in TakenByOtherApps and raises HotkeyPressed on Press,
 * so tests drive the manager by hotkey id. Settings are saved through a DpapiCredentialStore over
 * a FileSecretProtector in a fresh root.
 */
using Fendania.Core.Diagnostics;
using Fendania.Core.Input;
using Fendania.Core.Localization;
using Fendania.Core.Storage;
using Fendania.Stubs;

namespace Fendania.Core.Tests.Foundation;

public sealed class FoundationRulesTests
{
    private sealed class FakeStartup : IStartupRegistration
    {
        public List<bool> Calls { get; } = new();
        public void SetEnabled(bool enabled) => Calls.Add(enabled);
    }

    private sealed class FakeHotkeyPlatform : IHotkeyPlatform, IModifierChordHotkeyPlatform
    {
        public Dictionary<int, HotkeyBinding> Registered { get; } = new();
        public HashSet<HotkeyBinding> TakenByOtherApps { get; } = new();
        public IReadOnlyList<HotkeyBinding> DictationChords { get; private set; } = [];
        public event EventHandler<int>? HotkeyPressed;

        public bool Register(int id, HotkeyModifiers modifiers, uint virtualKey, out int error)
        {
            var binding = new HotkeyBinding(modifiers, virtualKey);
            // Answering with GlobalHotkeyManager.ErrorHotkeyAlreadyRegistered is what drives the
            // manager into its conflict status.
            error = TakenByOtherApps.Contains(binding) ? GlobalHotkeyManager.ErrorHotkeyAlreadyRegistered : 0;
            if (error != 0) return false;
            Registered[id] = binding;
            return true;
        }

        public void Unregister(int id) => Registered.Remove(id);

        /// <summary>
        /// Only the dictation list is kept, and the call always reports success, so the test can
        /// see which bindings the manager sends as modifier chords.
        /// </summary>
        public bool ConfigureModifierChords(IReadOnlyList<HotkeyBinding> dictation, IReadOnlyList<HotkeyBinding> translate)
        {
            DictationChords = dictation;
            return true;
        }

        public void Press(int id) => HotkeyPressed?.Invoke(this, id);
        public void Dispose() { }
    }

    [Fact]
    public void SettingsAreKeptPerOwnerAndNormalized()
    {
        var root = TestDevice.NewRoot();
        var credentials = new DpapiCredentialStore(root, new FileSecretProtector(root));
        var startup = new FakeStartup();
        var settings = new AppSettingsStore(credentials, startup);

        settings.Update(s =>
        {
            // Klingon is dropped, the second French is collapsed, and the list is cut to three, so
            // Korean (fourth of the remaining French, German, Japanese, Korean) is lost. The
            // active target Korean is then outside the list and falls back to French.
            s.TranslateTargets = new List<string> { "Klingon", "French", "French", "German", "Japanese", "Korean" };
            s.ActiveTranslateTarget = "Korean";
            s.HistoryDays = 12;
            s.LaunchAtStartup = true;
            s.Language = I18n.PreferenceZhHans;
        });
        settings.SetDictationHotkeys(new[] { new HotkeyBinding(HotkeyModifiers.Control | HotkeyModifiers.Alt, 0x44) });

        var current = settings.Current;
        Assert.Equal(new[] { "French", "German", "Japanese" }, current.TranslateTargets);
        Assert.Equal("French", current.ActiveTranslateTarget);
        // A HistoryDays of 12 is stored as 0.
        Assert.Equal(0, current.HistoryDays);
        Assert.Equal(new[] { true }, startup.Calls);
        Assert.Equal(UiLanguage.ZhHans, settings.ResolveUiLanguage());

        // Another owner starts from defaults, but keeps this PC's UI language.
        credentials.ActiveOwner = "someone@example.com";
        // Another owner gets default targets and the default dictation hotkey, but the UI language
        // stays zh-Hans because it belongs to the machine, not the owner.
        settings.ReloadForActiveOwner();
        Assert.Equal(new[] { "English" }, settings.Current.TranslateTargets);
        Assert.Equal(HotkeyBinding.DefaultDictation, settings.GetHotkey());
        Assert.Equal(UiLanguage.ZhHans, settings.ResolveUiLanguage());

        // Back to the first owner: its choices are read back from disk.
        credentials.ActiveOwner = DpapiCredentialStore.LocalOwner;
        // A new store for the first owner reads its hotkey and normalized targets back from disk.
        var reloaded = new AppSettingsStore(credentials, startup);
        Assert.Equal(new HotkeyBinding(HotkeyModifiers.Control | HotkeyModifiers.Alt, 0x44), reloaded.GetHotkey());
        Assert.Equal(new[] { "French", "German", "Japanese" }, reloaded.Current.TranslateTargets);
    }

    [Fact]
    public void RemoteSystemLanguageNeverOverridesALocalChoice()
    {
        // A remote "system" does not replace a local zh-Hans, a JSON-quoted remote value is
        // unquoted and applied, and with neither value set the result is "system".
        Assert.Equal("zh-Hans", I18n.PreferenceAfterRemoteSync("zh-Hans", "system"));
        Assert.Equal("ja", I18n.PreferenceAfterRemoteSync("zh-Hans", "\"ja\""));
        Assert.Equal("system", I18n.PreferenceAfterRemoteSync(null, null));
    }

    [Fact]
    public void HotkeyManagerRegistersReportsConflictsAndRoutesPresses()
    {
        var platform = new FakeHotkeyPlatform();
        platform.TakenByOtherApps.Add(HotkeyBinding.DefaultDictationFallback);
        using var manager = new GlobalHotkeyManager(platform);
        int dictation = 0, translation = 0, escape = 0;
        manager.DictationTriggered += (_, _) => dictation++;
        manager.TranslationTriggered += (_, _) => translation++;
        manager.EscapeTriggered += (_, _) => escape++;

        // The fallback binding is taken by another app, so configuring it fails and sets
        // DictationConflict.
        Assert.False(manager.ConfigureDictationHotkey(HotkeyBinding.DefaultDictationFallback));
        Assert.True(manager.Status.DictationConflict);

        Assert.True(manager.ConfigureDictationHotkeys(new[] { HotkeyBinding.DefaultDictation, new HotkeyBinding(HotkeyModifiers.Alt, 0x44) }));
        // Of the two dictation bindings, only DefaultDictation is passed on as a modifier chord.
        Assert.Equal(new[] { HotkeyBinding.DefaultDictation }, platform.DictationChords);
        Assert.True(manager.ConfigureTranslationHotkey(new HotkeyBinding(HotkeyModifiers.Alt, 0x54)));

        platform.Press(GlobalHotkeyManager.DictationHotkeyId);
        platform.Press(GlobalHotkeyManager.TranslateHotkeyId);
        // The escape press before ArmEscapeCancel, and the dictation press while IsCapturePaused
        // is set, are both dropped, which leaves each counter at 1.
        platform.Press(GlobalHotkeyManager.EscapeCancelHotkeyId); // not armed: ignored
        Assert.True(manager.ArmEscapeCancel());
        platform.Press(GlobalHotkeyManager.EscapeCancelHotkeyId);
        manager.DisarmEscapeCancel();
        // DisarmEscapeCancel unregisters the escape hotkey id from the platform.
        Assert.DoesNotContain(GlobalHotkeyManager.EscapeCancelHotkeyId, platform.Registered.Keys);

        manager.IsCapturePaused = true; // the settings page is capturing a new chord
        platform.Press(GlobalHotkeyManager.DictationHotkeyId);
        Assert.Equal((1, 1, 1), (dictation, translation, escape));
    }

    [Fact]
    public void HotkeyListRulesRejectDuplicatesAndConflicts()
    {
        var dictation = new[] { HotkeyBinding.DefaultDictation };
        var translation = new[] { HotkeyBinding.DefaultTranslation };
        // The candidate is checked against its own list, an optional index being edited, and the
        // other list. DefaultTranslation clashes with the translation list, and DefaultDictation
        // repeats within its own list unless index 0, the slot that already holds it, is the one
        // being replaced.
        Assert.Equal(HotkeyValidationError.ConflictWithOther, HotkeyListRules.ValidateCandidate(HotkeyBinding.DefaultTranslation, dictation, null, translation));
        Assert.Equal(HotkeyValidationError.DuplicateInSelf, HotkeyListRules.ValidateCandidate(HotkeyBinding.DefaultDictation, dictation, null, translation));
        Assert.Equal(HotkeyValidationError.None, HotkeyListRules.ValidateCandidate(HotkeyBinding.DefaultDictation, dictation, 0, translation));
    }

    [Fact]
    public void DiagnosticLoggerRedactsRotatesAndExportsSupportRows()
    {
        var root = TestDevice.NewRoot();
        // The log file is capped at 2048 bytes before it rotates.
        var logger = new DiagnosticLogger(root, "1.2.0", "120", maxFileBytes: 2048);
        var trace = Guid.NewGuid().ToString("D");
        logger.Event("cleanup_request_start", trace, new Dictionary<string, object?>
        {
            ["mode"] = "translate",
            ["text"] = "my secret sentence",
            ["detail"] = "mail me at someone@example.com",
            ["Bad Key"] = 1
        });
        logger.Event("not_a_support_event", trace);

        // Only the support event is exported (count 1). Its "text" value and the key with a space
        // are dropped, the email is redacted, and "mode" is kept.
        var snapshot = logger.ExportSupportSnapshot();
        Assert.Equal(1, snapshot.Count);
        Assert.DoesNotContain("someone@example.com", snapshot.Json);
        Assert.Contains("translate", snapshot.Json);
        Assert.DoesNotContain("secret sentence", snapshot.Json);
        Assert.DoesNotContain("Bad Key", snapshot.Json);

        for (var i = 0; i < 60; i++)
        {
            logger.Event("process_start", null, new Dictionary<string, object?> { ["n"] = i });
        }
        // Sixty more events pass the 2048-byte cap, so the log rotates to a ".1" file and the
        // current file stays within the cap.
        Assert.True(File.Exists(logger.LogFilePath + ".1"));
        Assert.True(new FileInfo(logger.LogFilePath).Length <= 2048);
    }
}
