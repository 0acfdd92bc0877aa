/*
 * Keeps one settings snapshot in memory behind a lock. It is loaded from a JSON file chosen per
 * owner by SettingsPath and rewritten whole on every Update. Update applies the caller's change to
 * the live snapshot, normalizes it, saves it through a temp file and a move, and copies the UI
 * language into a device-wide text file. Outside the lock it then toggles startup registration
 * only when that flag flipped, and raises SettingsChanged. LoadForOwner merges the owner's stored
 * language with the device file through I18n.PreferenceAfterRemoteSync, and Current hands out
 * clones instead of the live object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Fendania.Core.Input;
using Fendania.Core.Storage;

namespace Fendania.Core.Localization;

/// <summary>
/// Reads and writes the app settings. Each owner gets its own snapshot under the
/// credential store's root directory (a local file when signed out, a hashed account
/// folder otherwise), so one account never sees another account's preferences.
/// </summary>
public sealed class AppSettingsStore
{
    /// <summary>
    /// NormalizeTranslateTargets stops after this many targets, and adds English when fewer than
    /// MinPinnedTranslateTargets remain.
    /// </summary>
    public const int MaxPinnedTranslateTargets = 3;
    public const int MinPinnedTranslateTargets = 1;

    /// <summary>
    /// Supplies ActiveOwner and RootDirectory; every file path here is derived from it.
    /// </summary>
    private readonly DpapiCredentialStore _credentials;
    private readonly IStartupRegistration _startup;
    private readonly object _gate = new();

    /// <summary>
    /// Replaced wholesale by LoadForOwner, but mutated in place by Update; only touch it while
    /// holding _gate.
    /// </summary>
    private AppSettingsSnapshot _current = new();

    public AppSettingsStore(DpapiCredentialStore credentials, IStartupRegistration? startup = null)
    {
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _startup = startup ?? new WindowsRegistryStartupRegistration();
        // _current is already a default snapshot at this point, so LoadForOwner falls back to the
        // default language when no device language file exists.
        LoadForOwner(_credentials.ActiveOwner);
    }

    public event EventHandler? SettingsChanged;

    public AppSettingsSnapshot Current
    {
        // Lists are copied, so a caller editing the returned snapshot's lists cannot change stored
        // state without going through Update.
        get { lock (_gate) { return Clone(_current); } }
    }

    public UiLanguage ResolveUiLanguage(string? cultureName = null)
    {
        lock (_gate)
        {
            return I18n.Resolve(_current.Language, cultureName);
        }
    }

    public ThemePreference ResolveThemePreference()
    {
        lock (_gate)
        {
            // Matching ignores case, and any value other than light or dark, such as "auto", maps
            // to System.
            return _current.Appearance.ToLowerInvariant() switch
            {
                "light" => ThemePreference.Light,
                "dark" => ThemePreference.Dark,
                _ => ThemePreference.System
            };
        }
    }

    /// <summary>
    /// An explicitly stored empty list yields DefaultDictation here, while GetDictationHotkeys
    /// itself returns the empty list.
    /// </summary>
    public HotkeyBinding GetHotkey() =>
        GetDictationHotkeys().FirstOrDefault(HotkeyBinding.DefaultDictation);

    /// <summary>
    /// Every combination that activates dictation. An explicitly stored empty list is
    /// returned as is and means "no keyboard shortcut for dictation".
    /// </summary>
    public IReadOnlyList<HotkeyBinding> GetDictationHotkeys()
    {
        lock (_gate)
        {
            // A stored list wins even when empty; entries with a zero key that are not
            // modifier-only are dropped on read.
            if (_current.DictationHotkeys is { } list)
            {
                return list.Where(b => b.IsModifierOnly || b.VirtualKey != 0).ToList();
            }
            // Without a list, the legacy single-binding fields are used, but a zero key or the
            // exact pair of modifiers 10 with Space falls through to DefaultDictation.
            if (_current.HotkeyVirtualKey != 0 && (_current.HotkeyModifiers != 10 || _current.HotkeyVirtualKey != HotkeyBinding.VkSpace))
            {
                return new[] { new HotkeyBinding((HotkeyModifiers)_current.HotkeyModifiers, _current.HotkeyVirtualKey) };
            }
            return new[] { HotkeyBinding.DefaultDictation };
        }
    }

    public IReadOnlyList<HotkeyBinding> GetTranslationHotkeys()
    {
        lock (_gate)
        {
            if (_current.TranslationHotkeys is { } list)
            {
                return list.Where(b => b.IsModifierOnly || b.VirtualKey != 0).ToList();
            }
            return new[] { HotkeyBinding.DefaultTranslation };
        }
    }

    public void SetDictationHotkeys(IEnumerable<HotkeyBinding> bindings)
    {
        // Filtering and Distinct run before the lock; for example [A, A, a zero-key non-modifier
        // binding] becomes [A].
        var normalized = bindings.Where(b => b.IsModifierOnly || b.VirtualKey != 0).Distinct().ToList();
        Update(s =>
        {
            s.DictationHotkeys = normalized;
            // Legacy fields track the first binding; an empty list writes the default into them,
            // yet GetDictationHotkeys still returns the empty list because the list takes
            // precedence.
            var primary = normalized.Count > 0 ? normalized[0] : HotkeyBinding.DefaultDictation;
            s.HotkeyModifiers = (int)primary.Modifiers;
            s.HotkeyVirtualKey = primary.VirtualKey;
        });
    }

    public void SetTranslationHotkeys(IEnumerable<HotkeyBinding> bindings)
    {
        var normalized = bindings.Where(b => b.IsModifierOnly || b.VirtualKey != 0).Distinct().ToList();
        Update(s => s.TranslationHotkeys = normalized);
    }

    public void Update(Action<AppSettingsSnapshot> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        // Read before taking the lock; the snapshot is saved under whichever owner is active at
        // this moment.
        var owner = _credentials.ActiveOwner;
        bool startupChanged;
        bool desiredStartup;
        lock (_gate)
        {
            var wasStartup = _current.LaunchAtStartup;
            // Runs under _gate against the live snapshot. If the later save throws, the exception
            // leaves Update with _current already changed and no event raised.
            mutate(_current);
            Normalize(_current);
            SaveForOwnerLocked(owner, _current);
            WriteDeviceLanguage(_current.Language);
            desiredStartup = _current.LaunchAtStartup;
            startupChanged = wasStartup != desiredStartup;
        }

        // The startup registration is called outside the lock, and only on a real change of the
        // flag.
        if (startupChanged)
        {
            _startup.SetEnabled(desiredStartup);
        }

        // Raised after every successful update, even when the mutation changed nothing.
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ReloadForActiveOwner()
    {
        // Replaces the in-memory snapshot with the active owner's file, for example after the
        // signed-in owner changes.
        LoadForOwner(_credentials.ActiveOwner);
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Keeps only supported, distinct targets (at most <see cref="MaxPinnedTranslateTargets"/>)
    /// and falls back to English when none remain.
    /// </summary>
    public static List<string> NormalizeTranslateTargets(IEnumerable<string>? candidates)
    {
        // Ordinal matching, so "english" is rejected; [" French ", "French", "Klingon", "German",
        // "Spanish", "Korean"] yields [French, German, Spanish].
        var supported = new HashSet<string>(
            new[] { "English", "Chinese", "Japanese", "Korean", "Spanish", "French", "German" },
            StringComparer.Ordinal);
        var result = new List<string>();
        if (candidates != null)
        {
            foreach (var name in candidates)
            {
                var trimmed = name?.Trim();
                if (string.IsNullOrEmpty(trimmed) || !supported.Contains(trimmed))
                {
                    continue;
                }
                if (result.Contains(trimmed, StringComparer.Ordinal))
                {
                    continue;
                }
                result.Add(trimmed);
                if (result.Count == MaxPinnedTranslateTargets)
                {
                    break;
                }
            }
        }
        // A null input or one with no supported names yields ["English"], so the list is never
        // empty.
        if (result.Count < MinPinnedTranslateTargets)
        {
            result.Add("English");
        }
        return result;
    }

    // -- persistence --

    private void LoadForOwner(string owner)
    {
        lock (_gate)
        {
            var path = SettingsPath(owner);
            var loaded = new AppSettingsSnapshot();
            string? remoteLanguage = null;
            // A missing or unreadable file leaves a default snapshot.
            if (File.Exists(path))
            {
                try
                {
                    var json = File.ReadAllText(path, Encoding.UTF8);
                    var snap = JsonSerializer.Deserialize<AppSettingsSnapshot>(json, JsonOptions);
                    if (snap is not null)
                    {
                        Normalize(snap);
                        loaded = snap;
                        // Only a property literally named "language" (case-sensitive) counts as
                        // stored; otherwise the snapshot's default language would override the
                        // device choice.
                        remoteLanguage = JsonHasLanguage(json) ? snap.Language : null;
                    }
                }
                catch
                {
                    // A corrupt settings file must never take the app down.
                }
            }

            // The device file acts as the local side; when it is absent, the previous in-memory
            // language is used.
            var deviceLanguage = ReadDeviceLanguage() ?? _current.Language;
            loaded.Language = I18n.PreferenceAfterRemoteSync(deviceLanguage, remoteLanguage);
            // ReadDeviceLanguage returns null for a missing or blank file, so the file is written
            // in that case too.
            if (!string.Equals(loaded.Language, ReadDeviceLanguage(), StringComparison.Ordinal))
            {
                WriteDeviceLanguage(loaded.Language);
            }
            // Runs again because loaded may be a fresh default that was never normalized.
            Normalize(loaded);
            _current = loaded;
        }
    }

    private static bool JsonHasLanguage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Any parse failure is treated as having no language property.
            return doc.RootElement.TryGetProperty("language", out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sits directly under the root and is shared by every owner, unlike the per-owner settings
    /// files.
    /// </summary>
    private string DeviceLanguagePath => Path.Combine(_credentials.RootDirectory, "ui-language.txt");

    private string? ReadDeviceLanguage()
    {
        try
        {
            if (!File.Exists(DeviceLanguagePath))
            {
                return null;
            }
            var raw = File.ReadAllText(DeviceLanguagePath, Encoding.UTF8).Trim();
            return raw.Length == 0 ? null : raw;
        }
        catch
        {
            return null;
        }
    }

    private void WriteDeviceLanguage(string language)
    {
        var path = DeviceLanguagePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp file sits beside the target so the move can replace the old file in a single
        // step.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, language, Encoding.UTF8);
        File.Move(temporary, path, overwrite: true);
    }

    private static void Normalize(AppSettingsSnapshot s)
    {
        // For example, a volume of 1.7 becomes 1, and HistoryDays 14 becomes 0, since only 0, 7
        // and 30 are kept.
        s.SoundVolume = Math.Clamp(s.SoundVolume, 0, 1);
        if (s.HistoryDays is not 0 and not 7 and not 30)
        {
            s.HistoryDays = 0;
        }
        s.SpeakLanguages = Fendania.Core.Speech.SpeakLanguages.Normalized(s.SpeakLanguages).ToList();
        s.TranslateTargets = NormalizeTranslateTargets(s.TranslateTargets);
        // TranslateTargets is never empty after NormalizeTranslateTargets, so index 0 is always
        // valid.
        if (!s.TranslateTargets.Contains(s.ActiveTranslateTarget, StringComparer.Ordinal))
        {
            s.ActiveTranslateTarget = s.TranslateTargets[0];
        }
        // Only when both legacy fields are zero is the default dictation binding written into
        // them.
        if (s.HotkeyVirtualKey == 0 && s.HotkeyModifiers == 0)
        {
            s.HotkeyModifiers = (int)HotkeyBinding.DefaultDictation.Modifiers;
            s.HotkeyVirtualKey = HotkeyBinding.DefaultDictation.VirtualKey;
        }
    }

    internal string SettingsPath(string owner)
    {
        // Trimmed and lowercased, so " A@B " and "a@b" share one file; a blank owner maps to the
        // local file.
        var normalized = string.IsNullOrWhiteSpace(owner) ? DpapiCredentialStore.LocalOwner : owner.Trim().ToLowerInvariant();
        if (string.Equals(normalized, DpapiCredentialStore.LocalOwner, StringComparison.Ordinal))
        {
            return Path.Combine(_credentials.RootDirectory, "settings.local.json");
        }

        // The lowercase hex SHA-256 gives a fixed 64-character folder name, so the raw owner
        // string never appears in the path.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
        return Path.Combine(_credentials.RootDirectory, "accounts", hash, "settings.json");
    }

    private void SaveForOwnerLocked(string owner, AppSettingsSnapshot snapshot)
    {
        var path = SettingsPath(owner);
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The leading dot and random part keep temp files distinct; on failure the temp file is
        // deleted and the exception is rethrown.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            var json = JsonSerializer.Serialize(snapshot, JsonOptions);
            File.WriteAllText(temporary, json, Encoding.UTF8);
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            if (File.Exists(temporary)) File.Delete(temporary);
            throw;
        }
    }

    private static AppSettingsSnapshot Clone(AppSettingsSnapshot s) =>
        new()
        {
            Language = s.Language,
            Appearance = s.Appearance,
            LaunchAtStartup = s.LaunchAtStartup,
            SpeakLanguages = new List<string>(s.SpeakLanguages),
            TranslateTargets = new List<string>(s.TranslateTargets),
            HotkeyModifiers = s.HotkeyModifiers,
            HotkeyVirtualKey = s.HotkeyVirtualKey,
            DictationHotkeys = s.DictationHotkeys is null ? null : new List<HotkeyBinding>(s.DictationHotkeys),
            TranslationHotkeys = s.TranslationHotkeys is null ? null : new List<HotkeyBinding>(s.TranslationHotkeys),
            Sounds = s.Sounds,
            SoundVolume = s.SoundVolume,
            SaveHistory = s.SaveHistory,
            HistoryDays = s.HistoryDays,
            SyncHistory = s.SyncHistory,
            CloudSyncEnabled = s.CloudSyncEnabled,
            TelemetryEnabled = s.TelemetryEnabled,
            VoiceTextSharing = s.VoiceTextSharing,
            TranslationModeEnabled = s.TranslationModeEnabled,
            ActiveTranslateTarget = s.ActiveTranslateTarget
        };

    /// <summary>
    /// Only indentation is set, so property names follow the serializer's defaults and any
    /// attributes on the snapshot type.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
