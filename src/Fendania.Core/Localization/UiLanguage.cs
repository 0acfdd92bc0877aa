namespace Fendania.Core.Localization;

/// <summary>Concrete UI language; the stored preference may also be "system".</summary>
public enum UiLanguage
{
    En,
    ZhHans,
    ZhHant,
    Ja,
    Ko,
    Es,
    Fr,
    De,
    Pt,
    It
}

public enum ThemePreference
{
    System,
    Light,
    Dark
}
