namespace Fendania.Core.Input;

/// <summary>
/// Alt, Control, Shift and Win keep the Win32 MOD_ values that RegisterHotKey takes; the
/// side-specific flags describe modifier-only chords watched by the keyboard hook.
/// </summary>
[Flags]
public enum HotkeyModifiers : uint
{
    None = 0,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    Win = 0x0008,
    /// <summary>
    /// Side flags start above the MOD_ bits so the two groups never overlap. LeftWin equals
    /// MOD_NOREPEAT (0x4000), so Register must mask down to the four MOD_ flags before adding it.
    /// </summary>
    LeftControl = 0x0100,
    RightControl = 0x0200,
    LeftShift = 0x0400,
    RightShift = 0x0800,
    LeftAlt = 0x1000,
    RightAlt = 0x2000,
    LeftWin = 0x4000,
    RightWin = 0x8000
}

public enum HotkeyValidationError
{
    None,
    DuplicateInSelf,
    ConflictWithOther
}

/// <summary>System-wide hotkey registration (RegisterHotKey on Windows).</summary>
public interface IHotkeyPlatform : IDisposable
{
    /// <summary>Registers <paramref name="id"/>; on failure <paramref name="error"/> is the Win32 error (1409: already registered).</summary>
    bool Register(int id, HotkeyModifiers modifiers, uint virtualKey, out int error);

    void Unregister(int id);

    /// <summary>
    /// The int is the hotkey id that fired.
    /// </summary>
    event EventHandler<int>? HotkeyPressed;
}

/// <summary>A platform that can also watch modifier-only chords (for example Right Ctrl alone).</summary>
public interface IModifierChordHotkeyPlatform
{
    bool ConfigureModifierChords(IReadOnlyList<HotkeyBinding> dictation, IReadOnlyList<HotkeyBinding> translate);
}
