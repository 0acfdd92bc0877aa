namespace Fendania.Core.Input;

/// <summary>
/// Active trigger hotkey registration state.
/// </summary>
public sealed record HotkeyRegistrationStatus(
    bool DictationRegistered,
    bool DictationConflict,
    bool TranslateRegistered,
    bool TranslateConflict,
    bool EscapeArmed);
