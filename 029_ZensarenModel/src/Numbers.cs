using System.Globalization;

namespace Zensaren.Model;

/// <summary>How a cell's text is read as a number.</summary>
public enum NumberMode
{
    /// <summary>The whole cell is a number, with at most one ',' or '.' mark;
    /// anything else reads as no number.</summary>
    Strict,
    /// <summary>The whole cell is a number, thousand groups (including space-like
    /// marks) folded.</summary>
    Grouped,
    /// <summary>The first number in the cell, with whatever precedes or follows it.</summary>
    Anywhere,
    /// <summary>A number at the start of the cell; whatever follows it (a unit
    /// suffix, a trailing note) is ignored.</summary>
    Leading,
}

/// <summary>
/// Numeric reading of authored strings.  A threshold stated as "&lt;35" or "> 35,0"
/// must compare as the number it already is, not as the whole sentence.
/// </summary>
public static class Numbers
{
    /// <summary>
    /// The number a cell reads as, in the mode's sense, or null.  The last ',' or
    /// '.' mark, when it is the only one of its kind, is the decimal point; other
    /// marks are thousand groups of exactly three digits ("1.234,5", "1,234,567").
    /// </summary>
    public static double? Parse(string? text, NumberMode mode = NumberMode.Strict)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        if (mode == NumberMode.Leading)
            return Scan(t, 0, true, false, out _);
        if (mode is NumberMode.Strict or NumberMode.Grouped)
        {
            // Strict does no grouping, so Scan reads at most one ',' or '.' mark. Grouped folds
            // thousand groups. Either way, text left after the number rejects the cell.
            var bare = Scan(t, 0, mode == NumberMode.Grouped, true, out var end);
            return bare is not null && end == t.Length ? bare : null;
        }
        for (var i = 0; i < t.Length; i++)
        {
            var c = t[i];
            // A sign starts a candidate only when a digit follows it, so a hyphen inside words is
            // skipped.
            if (!char.IsAsciiDigit(c) && !(IsSign(c) && i + 1 < t.Length && char.IsAsciiDigit(t[i + 1])))
                continue;
            if (Scan(t, i, true, false, out _) is { } v) return v;
            // Skip the rest of this run of digits and marks before looking for
            // the next number.
            while (i + 1 < t.Length && (char.IsAsciiDigit(t[i + 1]) || t[i + 1] == ',' || t[i + 1] == '.'))
                i++;
        }
        return null;
    }

    /// <summary>Whether two values are equal within a relative tolerance of 1e-9
    /// (absolute below 1).</summary>
    public static bool Near(double a, double b) =>
        Math.Abs(a - b) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));

    /// <summary>The number at the start of the text (after leading white space),
    /// with <paramref name="rest"/> the text after it; when there is none, null
    /// and the whole text.</summary>
    public static double? ParseLeading(string text, out string rest)
    {
        var i = 0;
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        var v = Scan(text, i, true, false, out var end);
        rest = v is null ? text : text[end..];
        return v;
    }

    /// <summary>A leading sign: plus, hyphen-minus or the minus sign U+2212.</summary>
    static bool IsSign(char c) => c is '+' or '-' or '−';

    /// <summary>Space-like thousand-group marks: space, apostrophes, no-break
    /// space and narrow no-break space.</summary>
    static bool IsSpaceGroup(char c) => c is ' ' or '\'' or '\u00A0' or '’' or '\u202F';

    /// <summary>The number starting at <paramref name="start"/> (reading a
    /// leading sign) and where it ends, or null.  Space-like group marks count
    /// only when <paramref name="grouping"/>; without it at most one mark is read.
    /// An exponent may follow the digits.</summary>
    static double? Scan(string t, int start, bool grouping, bool whole, out int end)
    {
        end = start;
        var i = start;
        var neg = false;
        if (i < t.Length && IsSign(t[i]))
        {
            neg = t[i] != '+';
            i++;
        }
        // The digit RUNS between separators, and the marks themselves: digit counts
        // decide the group interpretation, so the digits themselves cannot stay inline.
        var runs = new List<(int s, int e)>();
        var marks = new List<char>();
        var s0 = i;
        while (i < t.Length && char.IsAsciiDigit(t[i])) i++;
        runs.Add((s0, i));
        while (i + 1 < t.Length && char.IsAsciiDigit(t[i + 1])
                && (t[i] == ',' || t[i] == '.' || (grouping && IsSpaceGroup(t[i]))))
        {
            // Without grouping the loop stops at the second mark, so "1.234.567" strictly reads
            // only up to "1.234" and is then rejected by the whole-cell check.
            if (!grouping && marks.Count == 1) break;
            marks.Add(t[i]);
            var e0 = i + 1;
            while (e0 < t.Length && char.IsAsciiDigit(t[e0])) e0++;
            runs.Add((i + 1, e0));
            i = e0;
        }
        int pr(int r) => runs[r].e - runs[r].s;
        // The index of the decimal mark among the first n marks (-1 for none),
        // or -2 when the other marks are not consistent three-digit groups.
        int ps(int n)
        {
            var point = n > 0 && (marks[n - 1] == ',' || marks[n - 1] == '.')
                        && marks.Take(n).Count(m => m == marks[n - 1]) == 1 ? n - 1 : -1;
            if (pr(0) == 0 && point != 0) return -2;
            char? group = null;
            for (var k = 0; k < n; k++)
            {
                if (k == point) continue;
                var g = IsSpaceGroup(marks[k]) ? ' ' : marks[k];
                // Every non-point mark must be the same group character, with space-like marks
                // counted as one kind, followed by exactly three digits.
                if ((group is { } prev && prev != g) || pr(k + 1) != 3) return -2;
                group = g;
            }
            // Any grouping limits the leading run to three digits, so "1234,567" with a point
            // elsewhere is rejected.
            return group is null || pr(0) <= 3 ? point : -2;
        }
        // A missing integer part is allowed only before a ',' or '.' mark, as in ".025".
        if (pr(0) == 0 && !(marks.Count > 0 && (marks[0] == ',' || marks[0] == '.'))) return null;
        var count = marks.Count;
        var pivot = ps(count);
        if (pivot == -2) // no consistent reading of every mark: cut the number
        {                // before a space-like mark where the prefix reads consistently
            if (whole) return null;
            // Non-whole scans retry with shorter prefixes ending before a space-like mark. For
            // example, "12 34" reads as 12.
            do pivot = --count >= 0 && IsSpaceGroup(marks[count]) ? ps(count) : -2;
            while (count > 0 && pivot == -2);
            if (pivot == -2) return null;
        }
        // An absent integer part reads as 0 — a leading point (".025") is a
        // fraction, not a rejected scan.
        var sb = new System.Text.StringBuilder();
        if (neg) sb.Append('-');
        sb.Append(pr(0) > 0 ? t[runs[0].s..runs[0].e] : "0");
        for (var k = 0; k < count; k++)
        {
            if (k == pivot) sb.Append('.');
            sb.Append(t, runs[k + 1].s, pr(k + 1));
        }
        end = runs[count].e;
        // A lone trailing mark after an unpointed number, as in "35.", is consumed, so a
        // whole-cell parse accepts it as 35.
        if (whole && pivot < 0 && end == t.Length - 1 && (t[end] == ',' || t[end] == '.'))
            end++; // "35." / "35," — the whole-cell parse takes what the writer wrote
        if (end < t.Length && (t[end] == 'E' || t[end] == 'e'))
        {
            var j = end + 1;
            var sign = "";
            if (j < t.Length && IsSign(t[j]))
            {
                sign = t[j] == '+' ? "" : "-";
                j++;
            }
            var d = j;
            while (j < t.Length && char.IsAsciiDigit(t[j])) j++;
            // An 'e' with no digits after it is not consumed, so "5e" reads the number 5 and
            // leaves "e" as the rest.
            if (j > d) { sb.Append('e').Append(sign).Append(t, d, j - d); end = j; }
        }
        return double.TryParse(sb.ToString(), System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var v)
               && double.IsFinite(v) ? v : null;
    }

    /// <summary>Metres as a whole number of millimetres, in the invariant culture
    /// and without a negative zero.</summary>
    public static string Mm(double metres)
    {
        var v = Math.Round(metres * 1000);
        // Rounding can give -0, as for -0.0001 m, which would print as "-0". Mapping it to 0
        // prints "0".
        return (v == 0 ? 0 : v).ToString("0", CultureInfo.InvariantCulture);
    }
}
