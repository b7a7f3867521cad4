/*
 * Small text helper for layout ids that end in a number, such as "cam3".
 */
namespace PelbeVel;

public static class SplitLayout
{
    /// <summary>The number at the end of the text: "cam3" gives 3, "cam12" 12; 0 when there is none.</summary>
    public static int TrailingInt(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        int start = text.Length;
        while (start > 0 && char.IsAsciiDigit(text[start - 1])) start--;
        return int.TryParse(text.AsSpan(start), out int value) ? value : 0;
    }
}
