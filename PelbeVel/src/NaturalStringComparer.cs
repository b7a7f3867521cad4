/*
 * Compares two strings by walking both in step. When both current characters are digits, it reads
 * the whole digit run from each string and compares the runs as numbers. Otherwise it compares one
 * pair of case-folded characters at a time. The shared Instance lets callers sort without creating
 * their own comparer.
 */
using System;
using System.Collections.Generic;

namespace PelbeVel;

/// <summary>
/// Sorts strings the way a person reads them: "Camera 2" comes before
/// "Camera 10" (plain alphabetical order puts "Camera 10" first because
/// "1" < "2"). Compares embedded runs of digits by their numeric value
/// (leading zeros insignificant), ignoring case for letters.
/// </summary>
public sealed class NaturalStringComparer : IComparer<string?>
{
    public static NaturalStringComparer Instance { get; } = new NaturalStringComparer();

    public int Compare(string? x, string? y)
    {
        // The same reference, or both null, counts as equal, and null sorts before any string.
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                int startI = i, startJ = j;
                while (i < x.Length && char.IsDigit(x[i])) i++;
                while (j < y.Length && char.IsDigit(y[j])) j++;
                // Stripping leading zeros leaves only significant digits, so an all-zero run such
                // as "000" becomes empty and sorts before "1".
                ReadOnlySpan<char> numX = x.AsSpan(startI, i - startI).TrimStart('0');
                ReadOnlySpan<char> numY = y.AsSpan(startJ, j - startJ).TrimStart('0');

                // Runs are compared as text, so long runs can't overflow: fewer significant digits
                // means a smaller number, e.g. "9" against "12" gives length 1 vs 2, so -1.
                if (numX.Length != numY.Length) return numX.Length.CompareTo(numY.Length);
                int byValue = numX.SequenceCompareTo(numY);
                if (byValue != 0) return byValue;

                // Same numeric value (e.g. "2" vs "02"): the non-padded run
                // sorts first.
                int byLength = (i - startI).CompareTo(j - startJ);
                if (byLength != 0) return byLength;
            }
            else
            {
                int c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                if (c != 0) return c;
                i++;
                j++;
            }
        }

        // Once either string runs out, the one with characters left sorts after, e.g. "Cam"
        // against "Cam2" gives 0 vs 1 remaining, so -1.
        return (x.Length - i).CompareTo(y.Length - j);
    }
}
