using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace Zensaren.Platform.Cde.PdfRemarks;

/// <summary>PDF text-string decoding: the encoding a Text Markup annotation's
/// /Contents and /Subj are stored in.</summary>
public static class PdfText
{
    /// <summary>Decodes a PDF text string: UTF-16BE with a byte-order mark,
    /// UTF-8 with its mark, otherwise PDFDocEncoding.</summary>
    public static string Decode(byte[] b)
    {
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Clean(Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2));
        // UTF-16LE with its mark is accepted too, besides the big-endian form.
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Clean(Encoding.Unicode.GetString(b, 2, b.Length - 2));
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Clean(Encoding.UTF8.GetString(b, 3, b.Length - 3));
        var sb = new StringBuilder(b.Length);
        foreach (var x in b) sb.Append(PdfDoc(x));
        return Clean(sb.ToString());
    }

    // Normalise line ends and drop NUL characters.
    private static string Clean(string s) => s.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\0", "");

    /// <summary>Maps one PDFDocEncoding byte to its character.</summary>
    private static char PdfDoc(byte x) => x switch
    {
        0x18 => '˘',
        0x19 => 'ˇ',
        0x1A => 'ˆ',
        0x1B => '˙',
        0x1C => '˝',
        0x1D => '˛',
        0x1E => '˚',
        0x1F => '˜',
        >= 0x80 and <= 0x9E => LatinBand[x - 0x80],
        0x9F => '�',
        0xA0 => '€',
        0xAD => '�',
        _ => (char)x,
    };

    /// <summary>
    /// Bytes 0x80 to 0x9E index into this string in order, so it must keep exactly 31 characters.
    /// </summary>
    private static readonly char[] LatinBand = "•†‡…—–ƒ⁄‹›−‰„“”‘’‚™ﬁﬂŁŒŠŸŽıłœšž".ToCharArray();

    /// <summary>PDF date string "D:YYYYMMDDHHmmSS+HH'mm'" → ISO-8601. Missing fields
    /// default to their lowest value and out-of-range fields are clamped; null when
    /// no year is given.</summary>
    public static string Date(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        if (t.StartsWith("D:", StringComparison.Ordinal)) t = t[2..];
        var digits = new StringBuilder();
        int i = 0;
        while (i < t.Length && char.IsAsciiDigit(t[i]) && digits.Length < 14) digits.Append(t[i++]);
        // A date needs at least four digits for the year; "D:202" returns null.
        if (digits.Length < 4) return null;
        var d = digits.ToString().PadRight(14, '0');
        int Part(int at, int len, int min, int max) =>
            Math.Clamp(int.Parse(d.AsSpan(at, len), NumberStyles.None, CultureInfo.InvariantCulture), min, max);
        // The day is clamped against the month's length after the month itself is clamped, so
        // month "13" becomes 12 and day "31" in month "02" of 2024 becomes 29.
        int year = Part(0, 4, 1, 9999), month = Part(4, 2, 1, 12),
            day = Part(6, 2, 1, DateTime.DaysInMonth(year, Part(4, 2, 1, 12))),
            hour = Part(8, 2, 0, 23), min = Part(10, 2, 0, 59), sec = Part(12, 2, 0, 59);
        var core = $"{year:D4}-{month:D2}-{day:D2}T{hour:D2}:{min:D2}:{sec:D2}";
        // Any text past the first fourteen date digits is the zone part; when fewer digits come
        // before it, those missing fields are zero-padded above, so "D:2023+05'00'" keeps its
        // offset.
        var tz = t[i..];
        if (tz.Length > 0 && (tz[0] == '+' || tz[0] == '-' || tz[0] == 'Z'))
        {
            if (tz[0] == 'Z') return core + "Z";
            var sign = tz[0];
            // A zone with an offset but no valid hour digits falls back to "00", so "D:20240101+"
            // ends in "+00:00".
            var hh = tz.Length >= 3 && char.IsAsciiDigit(tz[1]) && char.IsAsciiDigit(tz[2]) ? tz.Substring(1, 2) : "00";
            var mm = tz.Length >= 6 && char.IsAsciiDigit(tz[4]) && char.IsAsciiDigit(tz[5]) ? tz.Substring(4, 2) : "00";
            return $"{core}{sign}{hh}:{mm}";
        }
        return core;
    }
}
