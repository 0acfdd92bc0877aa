/*
 * Counts words for quota purposes, treating each rune in the IsCjk ranges as one word and
 * splitting the remaining text on whitespace.
 */
using System.Text;

namespace Fendania.Core.Billing;

public static class WordCounter
{
    public static int CountWords(string? text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        int count = 0;
        var sb = new StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            if (IsCjk(rune.Value))
            {
                count++;
                // A space stands in for the counted rune so that text on either side splits into
                // separate tokens.
                sb.Append(' ');
            }
            else
            {
                sb.Append(rune.ToString());
            }
        }
        var words = sb.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        foreach (var word in words)
        {
            bool hasLD = false;
            foreach (var c in word) { if (char.IsLetterOrDigit(c)) { hasLD = true; break; } }
            // Punctuation-only tokens are skipped: "ab", two in-range runes, then "cd!" with no
            // spaces counts 4, while a lone "--" counts 0.
            if (hasLD) count++;
        }
        return count;
    }

    private static bool IsCjk(int v) =>
        (v >= 0x4E00 && v <= 0x9FFF)
        || (v >= 0x3400 && v <= 0x4DBF)
        || (v >= 0x20000 && v <= 0x2FA1F)
        || (v >= 0xF900 && v <= 0xFAFF)
        || (v >= 0x3040 && v <= 0x309F)
        || (v >= 0x30A0 && v <= 0x30FF)
        || (v >= 0x31F0 && v <= 0x31FF)
        || (v >= 0xAC00 && v <= 0xD7AF)
        || (v >= 0x1100 && v <= 0x11FF)
        || (v >= 0x3130 && v <= 0x318F);
}
