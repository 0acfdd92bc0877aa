/*
 * Removes ASCII spaces only where they follow a wide character (CJK, kana, Hangul or full-width
 * form) and precede another wide character or the end of the text. Unicode scalars are walked, so
 * supplementary characters count as one. Split runs Tidy on the committed text and on the
 * committed text plus partial. It returns the tidied committed text and whatever the tidied whole
 * has beyond that length.
 */
using System.Text;

namespace Fendania.Core.Text;

/// <summary>
/// CJK 空格修剪：定稿与历史共用的单一纯函数，只删除全角字符邻接处的空格，绝不碰英文词间空格。
/// </summary>
public static class CjkSpacing
{
    public static string Tidy(string input)
    {
        if (string.IsNullOrEmpty(input) || !input.Contains(' '))
        {
            return input ?? string.Empty;
        }

        // 按 Unicode 标量逐个遍历，代理对作为一个整体判定。
        var runes = input.EnumerateRunes().ToArray();
        var sb = new StringBuilder(input.Length);

        var i = 0;
        while (i < runes.Length)
        {
            // A run is a candidate only when the last kept rune is wide, so leading spaces and
            // spaces after Latin text are always kept; for example, "a 你" stays as it is.
            if (runes[i].Value == ' ' && sb.Length > 0 && TryGetLastRune(sb, out var last) && IsWide(last))
            {
                var j = i;
                while (j < runes.Length && runes[j].Value == ' ')
                {
                    j++;
                }

                // The whole run is dropped when a wide rune or the end follows: "你 好" becomes "你好"
                // and "你好  " becomes "你好", while "你 a" keeps its space.
                if (j == runes.Length || IsWide(runes[j]))
                {
                    i = j; // drop run ' '
                    continue;
                }
            }

            sb.Append(runes[i].ToString());
            i++;
        }

        return sb.ToString();
    }

    /// <summary>
    /// 先对 finalText 做 Tidy，再对 finalText+partial 做 Tidy，超出定稿长度的部分作为后缀返回。
    /// </summary>
    public static (string final, string suffix) Split(string finalText, string partialText)
    {
        var tidyFinal = Tidy(finalText);
        var tidyWhole = Tidy((finalText ?? string.Empty) + (partialText ?? string.Empty));
        // This is counted in runes to match the loop below. Example: final "你好 " tidies to "你好" (2
        // runes), while whole "你好 abc" keeps its space, so the suffix is " abc".
        var finalRuneCount = tidyFinal.EnumerateRunes().Count();
        var suffix = new StringBuilder();
        var index = 0;
        foreach (var r in tidyWhole.EnumerateRunes())
        {
            if (index >= finalRuneCount)
            {
                suffix.Append(r.ToString());
            }

            index++;
        }

        return (tidyFinal, suffix.ToString());
    }

    /// <summary>全角判定：CJK 符号标点 / 日文假名 / CJK 统一表意 / 谚文音节块 / 全角与半角形式。</summary>
    public static bool IsWide(Rune scalar)
    {
        var cp = scalar.Value;
        return (cp >= 0x3000 && cp <= 0x303F) ||
               (cp >= 0x3040 && cp <= 0x30FF) ||
               (cp >= 0x3400 && cp <= 0x4DBF) ||
               (cp >= 0x4E00 && cp <= 0x9FFF) ||
               (cp >= 0xAC00 && cp <= 0xD7AF) ||
               (cp >= 0xFF00 && cp <= 0xFFEF);
    }

    private static bool TryGetLastRune(StringBuilder sb, out Rune last)
    {
        if (sb.Length == 0)
        {
            last = default;
            return false;
        }

        var tail = sb[sb.Length - 1];
        if (char.IsLowSurrogate(tail) && sb.Length >= 2 && char.IsHighSurrogate(sb[sb.Length - 2]))
        {
            last = new Rune(sb[sb.Length - 2], tail);
            return true;
        }

        last = new Rune(tail);
        return true;
    }
}
