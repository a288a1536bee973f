/*
 * Compares two strings run by run, taking digit runs by numeric value and the text between them
 * case-insensitively, so "clip2" comes before "clip10". Instance gives callers one shared
 * comparer.
 */
namespace Squeeze.Core;

/// <summary>Sorts numbers by value inside text: "clip2.mp4" before "clip10.mp4".</summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? a, string? b)
    {
        // Null sorts before any string.
        if (ReferenceEquals(a, b)) return 0;
        if (a == null) return -1;
        if (b == null) return 1;
        int x = 0, y = 0;
        while (x < a.Length && y < b.Length)
        {
            if (char.IsAsciiDigit(a[x]) && char.IsAsciiDigit(b[y]))
            {
                int x0 = x, y0 = y;
                while (x < a.Length && char.IsAsciiDigit(a[x])) x++;
                while (y < b.Length && char.IsAsciiDigit(b[y])) y++;
                // Leading zeros are dropped so that "007" and "7" compare as equal values; a
                // longer remaining run is then the larger number.
                var xs = a.AsSpan(x0, x - x0).TrimStart('0'); var ys = b.AsSpan(y0, y - y0).TrimStart('0');
                if (xs.Length != ys.Length) return xs.Length.CompareTo(ys.Length);       // 10 MB needs more places than 9 MB
                var c = xs.CompareTo(ys, StringComparison.Ordinal);
                if (c != 0) return Math.Sign(c);
            }
            else
            {
                int x0 = x, y0 = y;
                while (x < a.Length && !char.IsAsciiDigit(a[x])) x++;
                while (y < b.Length && !char.IsAsciiDigit(b[y])) y++;
                // Text runs ignore case, so "Clip" and "clip" only differ at the final tie-break.
                var c = a.AsSpan(x0, x - x0).CompareTo(b.AsSpan(y0, y - y0), StringComparison.OrdinalIgnoreCase);
                if (c != 0) return Math.Sign(c);
            }
        }
        // When one string runs out first, it sorts earlier; when both end together, the ordinal
        // comparison keeps "a01" and "a1" distinct so the order stays consistent.
        return x < a.Length ? 1 : y < b.Length ? -1 : string.CompareOrdinal(a, b);
    }
}
