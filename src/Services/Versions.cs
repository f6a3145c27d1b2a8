/*
 * Compares dotted numeric versions by splitting them into lists of numbers and checking them left
 * to right.
 */
namespace PrivoTix.Launcher.Services;

/// <summary>Dotted numeric version comparison (1.2 vs 1.10, 0.6.0 vs 0.5.9, 1.7.0.0.1 vs 1.7).</summary>
internal static class Versions
{
    public static int Compare(string? a, string? b)
    {
        var pa = Parts(a);
        var pb = Parts(b);
        // The shorter list is padded with zeros: "1.10" against "1.2" compares 10 with 2 and
        // returns positive.
        for (var i = 0; i < Math.Max(pa.Count, pb.Count); i++)
        {
            var x = i < pa.Count ? pa[i] : 0;
            var y = i < pb.Count ? pb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }

        return 0;   // letter suffixes are ignored, so 1.98c and 1.98d compare equal
    }

    /// <summary>
    /// A blank candidate or installed version is never newer.
    /// </summary>
    public static bool IsNewer(string? candidate, string? installed) =>
        !string.IsNullOrWhiteSpace(candidate) && !string.IsNullOrWhiteSpace(installed) && Compare(candidate, installed) > 0;

    // "1.98.3-beta+x7" -> [1, 98, 3]
    private static List<long> Parts(string? v)
    {
        var list = new List<long>();
        if (string.IsNullOrWhiteSpace(v)) return list;
        foreach (var seg in v.TrimStart('v', 'V').Split(['.', '-', '+', ' ']))
        {
            var digits = new string(seg.TakeWhile(char.IsDigit).ToArray());
            if (digits.Length == 0) continue;   // segments without leading digits are ignored
            // A digit run too long for a long counts as 0.
            list.Add(long.TryParse(digits, out var n) ? n : 0);
        }

        while (list.Count > 1 && list[^1] == 0) list.RemoveAt(list.Count - 1);
        // Trailing zeros were dropped, keeping at least one part, so "1.7.0" equals "1.7".
        return list;
    }
}
