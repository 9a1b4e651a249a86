using System.IO.Compression;
using System.Linq;

namespace Zensaren.Drawing.Documents;

/// <summary>
/// The built-in text sizes and the helpers every output format shares: resolving fields, escaping XML,
/// sizing table columns and images, converting units and writing package parts.  The sizes are the
/// preset ones; a document's own sizes are these scaled by its <see cref="DocLook"/>.
/// </summary>
public static class DocText
{
    /// <summary>The body size in points.</summary>
    public const double BodyPt = 10.5;
    /// <summary>Captions.</summary>
    public const double CaptionPt = 9;
    /// <summary>The note under an image.</summary>
    public const double NotePt = 9;
    /// <summary>The running page head.</summary>
    public const double HeaderPt = 9;
    /// <summary>A table not asked to be set large or small.</summary>
    public const double TablePt = 9.5;

    /// <summary>The default family for a document that names none.</summary>
    public const string Font = "Arial";

    /// <summary>
    /// Ends in a newline, so a part's root element starts on the next line.
    /// </summary>
    public const string XmlHead = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";

    /// <summary>Point size of a heading by level — level 1 and below 16, level 2 13, deeper 11.5.</summary>
    public static double HeadingPt(int level) => level switch { <= 1 => 16, 2 => 13, _ => 11.5 };

    /// <summary>The text of a run, with a page number (<c>page</c>) or page count (<c>pages</c>) field resolved from what the caller supplies.</summary>
    public static string Of(DocRun r, int? page = null, int? pages = null) =>
        r.Missing ? ""
        : r.Field switch
        {
            "page"  => page?.ToString()  ?? "",
            "pages" => pages?.ToString() ?? "",
            _       => r.Text ?? ""
        };

    /// <summary>Plain text of some runs, with no page number or count supplied.</summary>
    public static string Plain(IEnumerable<DocRun> runs) => string.Concat(runs.Select(r => Of(r)));

    /// <summary>A string safe inside XML content: markup characters escaped, characters XML does not allow dropped.</summary>
    public static string Xml(string? s)
    {
        // Null and empty both give an empty string.
        if (string.IsNullOrEmpty(s)) return "";
        var b = new System.Text.StringBuilder(s.Length + 8);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                case '&': b.Append("&amp;"); break;
                case '<': b.Append("&lt;"); break;
                case '>': b.Append("&gt;"); break;
                case '"': b.Append("&quot;"); break;
                // a valid surrogate pair is kept whole.
                case var _ when char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]): b.Append(c).Append(s[++i]); break;
                default:
                    // lone surrogates, control characters other than tab and line ends, and U+FFFE/U+FFFF are dropped.
                    if (!char.IsSurrogate(c) && (c >= 0x20 || c is '\t' or '\n' or '\r') && c is not '\ufffe' and not '\uffff') b.Append(c);
                    break;
            }
        }
        return b.ToString();
    }

    /// <summary>Cell text as printed, or empty where the row has no such cell.</summary>
    public static string Cell(DocTable t, int row, int col) => col < t.Rows[row].Count ? Plain(t.Rows[row][col]) : "";

    /// <summary>Column widths in mm for a table over a given width.</summary>
    /// <remarks>
    /// Widths the table gives are scaled to the width.  Otherwise each column is measured by what it holds:
    /// when the columns fit, each takes its natural width, scaled to fill; when they don't, each keeps at
    /// least its widest word and the rest of the width is shared in proportion to what each could still take.
    /// </remarks>
    public static double[] ColumnWidths(DocTable t, double width, double padding = 3, Func<string, bool, double, double>? measure = null, double pt = TablePt)
    {
        measure ??= HelveticaMetrics.Mm;

        // Rows may be ragged; the widest row or the header sets the column count, and a short
        // row's missing cells count as empty.
        int n = Math.Max(t.Header.Count, t.Rows.Count == 0 ? 0 : t.Rows.Max(r => r.Count));
        // A table with no header and no cells has no columns.
        if (n == 0) return [];

        // widths the table gives are kept in proportion
        if (t.Widths is { } w && w.Count >= n && w.Take(n).All(x => x > 0))
        {
            // Given widths count only when every one of the first n is positive, so sum is never
            // zero here.
            double sum = w.Take(n).Sum();
            return [..w.Take(n).Select(c => c / sum * width)];
        }

        var natural = new double[n];
        var least = new double[n];

        // Headers are measured bold; a plain table's header is left out of the measure.
        if (!t.Plain) for (int c = 0; c < t.Header.Count; c++) Set(c, t.Header[c], bold: true);

        for (int r = 0; r < t.Rows.Count; r++)
            for (int c = 0; c < t.Rows[r].Count; c++)
                Set(c, Cell(t, r, c), bold: t.TotalRow && r == t.Rows.Count - 1);

        for (int c = 0; c < n; c++)
        {
            // Every column gets at least padding plus 4mm, so total and floor below are never zero
            // and an empty column does not vanish.
            natural[c] = Math.Max(natural[c], padding + 4);
            least[c] = Math.Max(least[c], padding + 4);
        }
        var total = natural.Sum();
        // Columns that fit are stretched in proportion to fill the whole width, not left at their
        // natural size.
        if (total <= width) return [..natural.Select(w => w / total * width)];

        // if even the least each column needs does not fit, those are scaled down to the width.
        var floor = least.Sum();
        // Scaling the least widths down can cut below a word's width; this is the last resort.
        if (floor >= width) return [..least.Select(w => w / floor * width)];

        var extra = natural.Select((w, c) => w - least[c]).ToArray();
        var spare = extra.Sum();
        // With least 10 and 20, natural 30 and 20 and 10mm to spare, the first column gets all of
        // it, since the second could take none.
        return [..least.Select((w, c) => w + (spare > 0 ? extra[c] / spare * (width - floor) : 0))];

        void Set(int c, string text, bool bold)
        {
            natural[c] = Math.Max(natural[c], measure(text, bold, pt) + padding);
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                least[c] = Math.Max(least[c], Math.Min(measure(word, bold, pt), width / n) + padding);
        }
    }

    /// <summary>An image's size, shrunk to the text width where it is wider; nothing for an image with no size.</summary>
    public static (double W, double H) Fit(DocImage image, double textWidth)
    {
        // An image with no width or height is laid out as nothing.
        if (image.W <= 0 || image.H <= 0) return (0, 0);
        // Images are only shrunk, never enlarged.
        double scale = Math.Min(1, textWidth / image.W);
        return (image.W * scale, image.H * scale);
    }

    /// <summary>The headings of levels 1 and 2 with the pages they fall on.</summary>
    public static IReadOnlyList<(DocHeading Heading, int Page)> Contents(FilledDocument doc) =>
        [..DocumentPdf.Headings(doc).Where(h => h.Heading.Level <= 2)];

    /// <summary>Millimetres in twentieths of a point.</summary>
    public static long Twips(double mm) => (long)Math.Round(mm * 1440 / 25.4);

    /// <summary>Millimetres in English Metric Units.</summary>
    public static long Emu(double mm) => (long)Math.Round(mm * 36000);

    /// <summary>Adds a text part to a package, as UTF-8 without a byte order mark.</summary>
    public static void Put(ZipArchive zip, string path, string text) =>
        Put(zip, path, new System.Text.UTF8Encoding(false).GetBytes(text));

    /// <summary>Adds a part to a package, stored uncompressed when asked.</summary>
    public static void Put(ZipArchive zip, string path, byte[] data, bool store = false)
    {
        // The entry stream is disposed before the next entry is made, as ZipArchive requires.
        using var s = zip.CreateEntry(path, store ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open();
        s.Write(data);
    }
}
