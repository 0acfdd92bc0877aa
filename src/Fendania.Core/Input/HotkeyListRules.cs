/*
 * Pure checks for editing one action's list of at most three hotkey bindings, comparing bindings
 * by value.
 */
namespace Fendania.Core.Input;

public static class HotkeyListRules
{
    public const int MaxCount = 3;

    public static HotkeyValidationError ValidateCandidate(
        HotkeyBinding candidate,
        IReadOnlyList<HotkeyBinding> list,
        int? replacingIndex,
        IReadOnlyList<HotkeyBinding> otherList)
    {
        // The other list is checked first, so a candidate found in both lists reports
        // ConflictWithOther.
        if (otherList.Contains(candidate))
            return HotkeyValidationError.ConflictWithOther;

        for (var i = 0; i < list.Count; i++)
        {
            // Skipping the slot being replaced lets a binding be saved unchanged.
            if (replacingIndex is { } skip && skip == i)
                continue;

            if (list[i].Equals(candidate))
                return HotkeyValidationError.DuplicateInSelf;
        }

        return HotkeyValidationError.None;
    }

    public static List<HotkeyBinding> RemoveOrClear(
        IReadOnlyList<HotkeyBinding> list,
        int index)
    {
        // An out-of-range index returns an unchanged copy, while a one-item list always becomes
        // empty.
        if (index < 0 || index >= list.Count)
            return [.. list];

        if (list.Count <= 1)
            return [];

        var next = new List<HotkeyBinding>(list);
        next.RemoveAt(index);
        return next;
    }

    public static bool CanAddAnother(
        IReadOnlyList<HotkeyBinding> list,
        bool isAddingDraft) =>
        list.Count > 0 && list.Count < MaxCount && !isAddingDraft;
}
