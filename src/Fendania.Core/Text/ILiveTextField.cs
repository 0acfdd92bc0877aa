namespace Fendania.Core.Text;

/// <summary>The borrowed text field LiveTextWriter writes into; null readings mean the field cannot be read.</summary>
public interface ILiveTextField
{
    bool FocusMatches();

    bool IsEditable();

    string? Value();

    int? CharacterCount();

    /// <summary>
    /// Some fields return unrelated text here, so callers check it against Value() before relying
    /// on it.
    /// </summary>
    string? StringInRange(TextRange range);

    TextRange? Selection();

    bool SetSelection(TextRange range);

    bool SetSelectedText(string text);

    bool SetValue(string value);
}
