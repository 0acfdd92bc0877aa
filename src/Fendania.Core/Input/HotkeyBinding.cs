/*
 * Describes one hotkey as a modifier set plus a Windows virtual-key code, where a zero key with
 * modifiers means a modifier-only chord. Static helpers convert between modifier virtual keys and
 * HotkeyModifiers flags, and they map generic modifier keys to their left or right variants.
 * Instance methods build the labels shown in settings. Because it is a record struct, bindings
 * compare by value, which HotkeyListRules relies on for its Contains and Equals checks. The
 * default bindings for dictation, translation and the Escape cancel keys are defined at the end.
 */
namespace Fendania.Core.Input;

public readonly record struct HotkeyBinding(HotkeyModifiers Modifiers, uint VirtualKey)
{
    public const uint VkEscape = 0x1B;
    public const uint VkSpace = 0x20;
    public const uint VkShift = 0x10;
    public const uint VkControl = 0x11;
    public const uint VkMenu = 0x12;
    public const uint VkLWin = 0x5B;
    public const uint VkRWin = 0x5C;
    public const uint VkLShift = 0xA0;
    public const uint VkRShift = 0xA1;
    public const uint VkLControl = 0xA2;
    public const uint VkRControl = 0xA3;
    public const uint VkLMenu = 0xA4;
    public const uint VkRMenu = 0xA5;

    /// <summary>
    /// A binding with no key and no modifiers is neither modifier-only nor registrable.
    /// </summary>
    public bool IsModifierOnly => VirtualKey == 0 && Modifiers != HotkeyModifiers.None;

    /// <summary>Human-readable label for settings UI (e.g. "Right Ctrl", "Ctrl+Shift+Space").</summary>
    public string DisplayLabel => ToDisplayString();

    /// <summary>True when <paramref name="vk"/> is a modifier key Fendania may capture in modifier-only hotkeys.</summary>
    public static bool IsModifierVk(uint vk) =>
        vk is VkShift or VkControl or VkMenu
            or VkLWin or VkRWin
            or VkLShift or VkRShift
            or VkLControl or VkRControl
            or VkLMenu or VkRMenu;

    /// <summary>Normalizes generic modifier VKs to left/right specific codes when available.</summary>
    public static uint NormalizeModifierVk(uint vk, bool isExtended = false) =>
        vk switch
        {
            VkShift => VkLShift,
            VkControl => isExtended ? VkRControl : VkLControl,
            VkMenu => isExtended ? VkRMenu : VkLMenu,
            _ => vk
        };

    /// <summary>
    /// Codes not named here, including the generic Shift, Control and Menu codes, fall back to a
    /// two-digit hex label such as "0x07". NormalizeModifierVk output always has a name.
    /// </summary>
    public static string ModifierDisplayName(uint vk) =>
        vk switch
        {
            VkLControl => "Left Ctrl",
            VkRControl => "Right Ctrl",
            VkLShift => "Left Shift",
            VkRShift => "Right Shift",
            VkLMenu => "Left Alt",
            VkRMenu => "Right Alt",
            VkLWin => "Left Win",
            VkRWin => "Right Win",
            _ => $"0x{vk:X2}"
        };

    /// <summary>
    /// ORs in one flag per key. Generic codes count as the left side, and non-modifier codes add
    /// nothing. Empty input yields None with key 0, which is not modifier-only.
    /// </summary>
    public static HotkeyBinding FromModifierVks(IEnumerable<uint> vks)
    {
        var modifiers = HotkeyModifiers.None;
        foreach (var vk in vks)
        {
            modifiers |= vk switch
            {
                VkLControl => HotkeyModifiers.LeftControl,
                VkRControl => HotkeyModifiers.RightControl,
                VkLShift => HotkeyModifiers.LeftShift,
                VkRShift => HotkeyModifiers.RightShift,
                VkLMenu => HotkeyModifiers.LeftAlt,
                VkRMenu => HotkeyModifiers.RightAlt,
                VkLWin => HotkeyModifiers.LeftWin,
                VkRWin => HotkeyModifiers.RightWin,
                VkControl => HotkeyModifiers.LeftControl,
                VkShift => HotkeyModifiers.LeftShift,
                VkMenu => HotkeyModifiers.LeftAlt,
                _ => HotkeyModifiers.None
            };
        }

        return new HotkeyBinding(modifiers, 0);
    }

    /// <summary>
    /// Reverses FromModifierVks for side-specific flags; a binding with a key yields an empty set.
    /// </summary>
    public HashSet<uint> ToModifierVkSet()
    {
        var set = new HashSet<uint>();
        if (VirtualKey != 0) return set;

        if (Modifiers.HasFlag(HotkeyModifiers.LeftControl)) set.Add(VkLControl);
        if (Modifiers.HasFlag(HotkeyModifiers.RightControl)) set.Add(VkRControl);
        if (Modifiers.HasFlag(HotkeyModifiers.LeftShift)) set.Add(VkLShift);
        if (Modifiers.HasFlag(HotkeyModifiers.RightShift)) set.Add(VkRShift);
        if (Modifiers.HasFlag(HotkeyModifiers.LeftAlt)) set.Add(VkLMenu);
        if (Modifiers.HasFlag(HotkeyModifiers.RightAlt)) set.Add(VkRMenu);
        if (Modifiers.HasFlag(HotkeyModifiers.LeftWin)) set.Add(VkLWin);
        if (Modifiers.HasFlag(HotkeyModifiers.RightWin)) set.Add(VkRWin);
        return set;
    }

    /// <summary>Parts for settings UI; modifier-only uses side-specific labels when present.</summary>
    public IReadOnlyList<string> ToDisplayParts()
    {
        var parts = new List<string>(4);

        // Side labels are used only if at least one side flag is set; otherwise the generic labels
        // below apply.
        if (IsModifierOnly)
        {
            if (Modifiers.HasFlag(HotkeyModifiers.LeftControl)) parts.Add("Left Ctrl");
            if (Modifiers.HasFlag(HotkeyModifiers.RightControl)) parts.Add("Right Ctrl");
            if (Modifiers.HasFlag(HotkeyModifiers.LeftWin)) parts.Add("Left Win");
            if (Modifiers.HasFlag(HotkeyModifiers.RightWin)) parts.Add("Right Win");
            if (Modifiers.HasFlag(HotkeyModifiers.LeftAlt)) parts.Add("Left Alt");
            if (Modifiers.HasFlag(HotkeyModifiers.RightAlt)) parts.Add("Right Alt");
            if (Modifiers.HasFlag(HotkeyModifiers.LeftShift)) parts.Add("Left Shift");
            if (Modifiers.HasFlag(HotkeyModifiers.RightShift)) parts.Add("Right Shift");
            if (parts.Count > 0)
                return parts;
        }

        // Generic modifiers are listed in the order Ctrl, Win, Alt, Shift, followed by the key.
        if (Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
        if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");

        if (VirtualKey != 0)
        {
            // Function keys start at 0x70, so 0x70 gives F1 and 0x87 gives F24. Codes 0x41–0x5A
            // cast directly to the ASCII capital letters.
            parts.Add(VirtualKey switch
            {
                >= 0x70 and <= 0x87 => $"F{VirtualKey - 0x6F}",
                >= 0x41 and <= 0x5A => ((char)VirtualKey).ToString(),
                VkSpace => "Space",
                VkEscape => "Esc",
                VkLShift => "Left Shift",
                VkRShift => "Right Shift",
                VkLControl => "Left Ctrl",
                VkRControl => "Right Ctrl",
                VkLMenu => "Left Alt",
                VkRMenu => "Right Alt",
                VkLWin => "Left Win",
                VkRWin => "Right Win",
                _ => $"0x{VirtualKey:X2}"
            });
        }

        return parts;
    }

    public string ToDisplayString()
    {
        var parts = ToDisplayParts();
        // Modifier-only parts are joined with spaced plus signs, giving "Right Ctrl + Right
        // Shift", while key chords use a bare plus.
        return IsModifierOnly ? string.Join(" + ", parts) : string.Join('+', parts);
    }

    /// <summary>
    /// This default is modifier-only, so it is served by the chord platform rather than by key
    /// registration.
    /// </summary>
    public static readonly HotkeyBinding DefaultDictation = new(HotkeyModifiers.RightControl, 0);
    /// <summary>
    /// A key-based binding on Space that plain key registration can handle.
    /// </summary>
    public static readonly HotkeyBinding DefaultDictationFallback = new(HotkeyModifiers.Control | HotkeyModifiers.Shift, VkSpace);
    public static readonly HotkeyBinding DefaultTranslation = new(
        HotkeyModifiers.RightControl | HotkeyModifiers.RightShift,
        0);
    /// <summary>
    /// Plain Escape and Ctrl+Alt+Escape, which ArmEscapeCancel registers under separate ids.
    /// </summary>
    public static readonly HotkeyBinding EscapeCancel = new(HotkeyModifiers.None, VkEscape);
    public static readonly HotkeyBinding ElevatedEscapeCancel = new(HotkeyModifiers.Alt | HotkeyModifiers.Control, VkEscape);
}
