using System.Text.Json.Serialization;
using Fendania.Core.Input;

namespace Fendania.Core.Localization;

/// <summary>One owner's settings as stored in settings.json (see AppSettingsStore).</summary>
public sealed class AppSettingsSnapshot
{
    [JsonPropertyName("language")] public string Language { get; set; } = I18n.PreferenceSystem;
    [JsonPropertyName("appearance")] public string Appearance { get; set; } = "system";
    [JsonPropertyName("launchAtStartup")] public bool LaunchAtStartup { get; set; }
    [JsonPropertyName("speakLanguages")] public List<string> SpeakLanguages { get; set; } = new();
    [JsonPropertyName("translateTargets")] public List<string> TranslateTargets { get; set; } = new() { "English" };
    /// <summary>
    /// Raw HotkeyModifiers bits of the first dictation binding. It is kept with hotkeyVirtualKey
    /// and read only when dictationHotkeys is absent.
    /// </summary>
    [JsonPropertyName("hotkeyModifiers")] public int HotkeyModifiers { get; set; }
    [JsonPropertyName("hotkeyVirtualKey")] public uint HotkeyVirtualKey { get; set; }
    /// <summary>
    /// Null means never set, and the single-hotkey pair is used instead. An empty list means no
    /// dictation shortcut.
    /// </summary>
    [JsonPropertyName("dictationHotkeys")] public List<HotkeyBinding>? DictationHotkeys { get; set; }
    [JsonPropertyName("translationHotkeys")] public List<HotkeyBinding>? TranslationHotkeys { get; set; }
    [JsonPropertyName("sounds")] public bool Sounds { get; set; } = true;
    /// <summary>
    /// Clamped to 0..1 whenever settings are normalized.
    /// </summary>
    [JsonPropertyName("soundVolume")] public double SoundVolume { get; set; } = 0.6;
    [JsonPropertyName("saveHistory")] public bool SaveHistory { get; set; } = true;
    /// <summary>
    /// Only 0, 7 or 30 survive normalization; any other value becomes 0.
    /// </summary>
    [JsonPropertyName("historyDays")] public int HistoryDays { get; set; }
    [JsonPropertyName("syncHistory")] public bool SyncHistory { get; set; }
    [JsonPropertyName("cloudSyncEnabled")] public bool CloudSyncEnabled { get; set; }
    [JsonPropertyName("telemetryEnabled")] public bool TelemetryEnabled { get; set; }
    [JsonPropertyName("voiceTextSharing")] public bool VoiceTextSharing { get; set; }
    [JsonPropertyName("translationModeEnabled")] public bool TranslationModeEnabled { get; set; }
    [JsonPropertyName("activeTranslateTarget")] public string ActiveTranslateTarget { get; set; } = "English";
}
