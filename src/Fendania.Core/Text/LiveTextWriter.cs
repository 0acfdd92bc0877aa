/*
 * Writes dictated text straight into an editable field through ILiveTextField and replaces only
 * the span this writer owns. The constructor records the starting selection as the anchor and
 * probes whether ranged reads can be trusted. ReplaceUtterance may move the anchor before the
 * first write. WriteFinalSegment then replaces the owned span, reads the field back to verify it,
 * and records the expected length and caret. Any doubt sets FailureReason once, and every later
 * call returns false.
 */
namespace Fendania.Core.Text;

/// <summary>
/// Offsets are string indices; End is one past the last index in the range.
/// </summary>
public readonly record struct TextRange(int Location, int Length)
{
    public int End => Location + Length;
}

/// Borrowed-field writer: Fendania-owned, Value()-shaped. It anchors where dictation
/// begins, replaces this utterance's own segment, and detaches on any identity/readback doubt.
public sealed class LiveTextWriter
{
    private readonly ILiveTextField _field;
    private readonly bool _writesSelectedText;
    private readonly bool _readsRanges;
    /// <summary>
    /// Start of the owned span. Its length is _replaceLength before the first write and the
    /// inserted text's length after it.
    /// </summary>
    private int _anchor;
    private int _replaceLength;
    /// <summary>
    /// The length and selection this writer last saw or produced; before the first write, a
    /// mismatch makes it reanchor.
    /// </summary>
    private int _expectedCount;
    private TextRange _expectedSelection;
    private string _insertedText = string.Empty;
    private string _replacedText = string.Empty;
    private bool _hasWritten;

    public LiveTextWriter(
        ILiveTextField field,
        bool writesSelectedText,
        string initialValue,
        TextRange initialSelection)
    {
        _field = field ?? throw new ArgumentNullException(nameof(field));
        _writesSelectedText = writesSelectedText;
        initialValue ??= string.Empty;
        _anchor = initialSelection.Location;
        _replaceLength = initialSelection.Length;
        _expectedCount = initialValue.Length;
        _expectedSelection = initialSelection;
        // A selection outside the value gives null from SubstringSafe, which falls back to empty.
        _replacedText = initialSelection.Length > 0
            ? SubstringSafe(initialValue, initialSelection) ?? string.Empty
            : string.Empty;

        // Some CEF/Chromium controls expose Value() but fail or return unrelated data for
        // StringInRange. Use ranges only after a localized readback proves the
        // capability; otherwise use the same Value()-only capability as the replaced text read.
        var readsRanges = field.CharacterCount() == initialValue.Length;
        if (readsRanges && initialValue.Length > 0)
        {
            // Example: with a 100-character value and the caret at 50, the probe starts at 42 (one
            // earlier if that would split a surrogate pair) and covers 42 to 58; near either end
            // it clamps to what exists.
            var start = AlignedStart(initialValue, Math.Max(0, Math.Min(initialSelection.Location, initialValue.Length) - 8));
            var probe = new TextRange(start, Math.Min(initialValue.Length - start, 16));
            readsRanges = string.Equals(field.StringInRange(probe), SubstringSafe(initialValue, probe), StringComparison.Ordinal);
        }
        _readsRanges = readsRanges;
    }

    public string? FailureReason { get; private set; }
    public string InsertedText => _insertedText;
    public bool HasWritten => _hasWritten;
    public bool AnchorMoved { get; private set; }
    public int CurrentAnchor => _anchor;
    public Action<string, Dictionary<string, object?>?>? OnEvent { get; set; }

    /// The first write happens only when the utterance is replaced; before it, the anchor
    /// may safely move to the current caret.
    public bool ReplaceUtterance(string text)
    {
        text ??= string.Empty;
        // Once detached, the writer never writes again.
        if (FailureReason is not null)
        {
            return false;
        }
        // After the first write the anchor is fixed, and WriteFinalSegment instead checks that the
        // inserted text is still in place.
        if (!_hasWritten && !ReanchorToCaretIfChanged())
        {
            return false;
        }
        return WriteFinalSegment(text);
    }

    // Guard the content as well as the selection: a CEF field can keep its caret
    // while its editor replaces the content around that caret.
    private bool ReanchorToCaretIfChanged()
    {
        if (!_field.FocusMatches() || !_field.IsEditable())
        {
            return Detach("focus_changed");
        }
        var selection = _field.Selection();
        var count = CurrentCount();
        if (selection is null || count is null)
        {
            return Detach("focus_changed");
        }
        // An unchanged length and selection mean the recorded anchor still holds.
        if (count == _expectedCount && selection == _expectedSelection)
        {
            return true;
        }
        // A selection that is negative or runs past the field's length cannot serve as a new
        // anchor.
        if (selection.Value.Location < 0 || selection.Value.Length < 0 || selection.Value.End > count.Value)
        {
            return Detach("caret_unreadable");
        }
        _anchor = selection.Value.Location;
        _replaceLength = selection.Value.Length;
        _replacedText = selection.Value.Length > 0 ? ReadRange(selection.Value) ?? string.Empty : string.Empty;
        _expectedCount = count.Value;
        _expectedSelection = selection.Value;
        AnchorMoved = true;
        OnEvent?.Invoke("voice_anchor_moved", new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["reason"] = "content_or_caret_changed",
            ["count"] = selection.Value.Location,
        });
        return true;
    }

    private bool WriteFinalSegment(string text)
    {
        if (!_field.FocusMatches() || !_field.IsEditable())
        {
            return Detach("focus_changed");
        }
        // An empty first result writes nothing and leaves _hasWritten false, so a later utterance
        // can still reanchor.
        if (text.Length == 0 && !_hasWritten)
        {
            return true;
        }
        var selection = _field.Selection();
        var current = _field.Value();
        if (selection is null || current is null)
        {
            return Detach("focus_changed");
        }

        // Before the first write, the scope is the anchored selection; afterwards it is exactly
        // the earlier inserted text, which must still sit at the anchor.
        var replacedScope = new TextRange(_anchor, _hasWritten ? _insertedText.Length : _replaceLength);
        if (_hasWritten && !string.Equals(SubstringSafe(current, replacedScope), _insertedText, StringComparison.Ordinal))
        {
            return Detach("content_changed");
        }
        // Example: a 20-character field with 5 inserted characters at the anchor, replaced by 8,
        // must end 23 long with the caret at anchor + 8.
        var finalCount = current.Length - replacedScope.Length + text.Length;
        var finalSelection = new TextRange(_anchor + text.Length, 0);

        if (_writesSelectedText)
        {
            // The selection is read back after SetSelection because a field can accept the call
            // yet end up selecting something else or losing focus.
            if (selection != replacedScope)
            {
                if (!_field.SetSelection(replacedScope))
                {
                    return Detach("selection_rejected");
                }
                var selectedScope = _field.Selection();
                if (selectedScope != replacedScope || !_field.FocusMatches())
                {
                    return Detach("selection_moved");
                }
            }
            if (!_field.SetSelectedText(text))
            {
                return Detach("write_rejected");
            }
        }
        else
        {
            // Whole-value fields get the full string with the scope spliced out; an out-of-range
            // scope gives null and counts as rejected.
            var updated = Replacing(current, replacedScope, text);
            if (updated is null || !_field.SetValue(updated))
            {
                return Detach("write_rejected");
            }
        }

        if (!_field.FocusMatches())
        {
            return Detach("focus_changed");
        }
        var after = _field.Value();
        // Verification needs both the expected total length and the new text at the anchor.
        if (after is null || after.Length != finalCount ||
            !string.Equals(SubstringSafe(after, new TextRange(_anchor, text.Length)), text, StringComparison.Ordinal))
        {
            return Detach("write_unverified");
        }

        _insertedText = text;
        _hasWritten = true;
        _expectedCount = finalCount;
        _expectedSelection = finalSelection;
        // Moving the caret is attempted, but its result does not affect success.
        _field.SetSelection(finalSelection);
        return true;
    }

    private bool Detach(string reason)
    {
        // ??= keeps the first reason, so the earliest failure is the one reported.
        FailureReason ??= reason;
        return false;
    }

    private int? CurrentCount()
    {
        if (_readsRanges)
        {
            // If the field gives no count, the length of Value() is used instead.
            return _field.CharacterCount() ?? _field.Value()?.Length;
        }
        return _field.Value()?.Length;
    }

    private string? ReadRange(TextRange range)
    {
        if (range.Length == 0)
        {
            return string.Empty;
        }
        if (_readsRanges)
        {
            var ranged = _field.StringInRange(range);
            if (ranged is not null)
            {
                return ranged;
            }
        }
        return _field.Value() is { } value ? SubstringSafe(value, range) : null;
    }

    /// <summary>
    /// An offset on a low surrogate moves back one so a pair is not split; otherwise it is clamped
    /// to 0..length. Example: offset 5 on the second half of a pair gives 4.
    /// </summary>
    public static int AlignedStart(string text, int offset)
    {
        if (offset > 0 && offset < text.Length && char.IsLowSurrogate(text[offset]))
        {
            return offset - 1;
        }
        return Math.Clamp(offset, 0, text.Length);
    }

    /// <summary>
    /// Returns null instead of throwing when the range falls outside the string.
    /// </summary>
    public static string? SubstringSafe(string value, TextRange range) =>
        range.Location < 0 || range.Length < 0 || range.End > value.Length
            ? null
            : value.Substring(range.Location, range.Length);

    public static string? Replacing(string value, TextRange range, string replacement) =>
        range.Location < 0 || range.Length < 0 || range.End > value.Length
            ? null
            : string.Concat(value.AsSpan(0, range.Location), replacement, value.AsSpan(range.End));
}
