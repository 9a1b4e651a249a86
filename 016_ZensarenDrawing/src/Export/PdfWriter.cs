/*
 * Turns a list of paper pages into one PDF byte array in two passes. Write first has Doc build
 * every page's content stream, which registers images, alpha states and the Thai font as it meets
 * them. Finish then writes the fonts, shared resources, pages, outlines and info as numbered
 * objects and closes with a cross-reference table. Objects 1 and 2 are reserved for the catalog
 * and page tree and are filled last, once the page ids are known. Millimetres with y down become
 * points with y up by scaling with Pt and subtracting y from the page height.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Export;

/// <summary>
/// Writes paper pages as one PDF: page by page, pen by pen, its images, its filled loops (even-odd),
/// its stroked segments and its texts, in millimetres with y down as the page has them. Text is set
/// in the core fonts (Helvetica or Times, WinAnsi), Greek letters in Symbol, and Thai through the
/// embedded Thai font where the assembly carries it. Images come from the pen or from
/// <c>images</c> by id (PNG or JPEG); outlines and document info come from <see cref="PdfInfo"/>.
/// </summary>
public static class PdfWriter
{
    /// <summary>
    /// Millimetres to points: 72 points per inch over 25.4 mm per inch, about 2.835, so a 210 mm
    /// width becomes about 595.3 pt.
    /// </summary>
    private const double Pt = 72 / 25.4;

    /// <summary>The width of a Greek letter as the writer sets it (Symbol), in ems; null for any
    /// other character.</summary>
    public static double? GreekWidth(char ch) => Greek(ch) is { } g ? g.Width / 1000.0 : null;

    // Greek → (Symbol code, width); upper case A..Ω then lower case α..ω.
    private static (char Code, int Width)? Greek(char ch)
    {
        // Both strings and both width arrays are indexed by the character's offset from the first
        // capital or small Greek letter; a '\0' in upper marks an offset with no letter, which
        // makes Greek return null.
        const string upper = "ABGDEZHQIKLMNXOPR\0STUFCYW", lower = "abgdezhqiklmnxoprVstufcyw";
        int[] upperW = [722, 667, 603, 612, 611, 611, 722, 741, 333, 722, 686, 889, 722, 645, 722, 768, 556, 0, 592, 611, 690, 763, 722, 795, 768];
        int[] lowerW = [631, 549, 411, 494, 439, 494, 603, 521, 329, 549, 549, 576, 521, 493, 549, 549, 549, 439, 603, 439, 576, 521, 549, 686, 686];
        // The range test keeps the offset inside the 25-entry tables before any indexing.
        if (ch is >= 'Α' and <= 'Ω' && upper[ch - 'Α'] != '\0') return (upper[ch - 'Α'], upperW[ch - 'Α']);
        if (ch is >= 'α' and <= 'ω') return (lower[ch - 'α'], lowerW[ch - 'α']);
        return null;
    }

    /// <summary>The core fonts, by resource name: regular, bold, italic and bold italic of each family, then Symbol.</summary>
    private static readonly string[] Fonts =
        ["Helvetica", "Helvetica-Bold", "Helvetica-Oblique", "Helvetica-BoldOblique",
         "Times-Roman", "Times-Bold", "Times-Italic", "Times-BoldItalic", "Symbol"];

    /// <summary>The pages as PDF bytes.</summary>
    public static byte[] Write(IReadOnlyList<PaperPage> pages, Func<string, byte[]?>? images = null, PdfInfo? info = null)
    {
        // Every page's content must be built before Finish, because building it is what registers
        // the images, alpha states and Thai font that the shared resources list.
        var doc = new Doc(images);
        // ToList forces all contents now rather than lazily inside Finish.
        var contents = pages.Select(doc.Content).ToList();
        return doc.Finish(pages, contents, info);
    }

    private sealed class Doc(Func<string, byte[]?>? images)
    {
        /// <summary>
        /// Index i holds object i+1, and Add returns Count, which is the new object's 1-based
        /// number; the two nulls reserve numbers 1 and 2 until Finish overwrites them.
        /// </summary>
        private readonly List<byte[]?> _objects = [null, null]; // 1: catalog, 2: page tree
        /// <summary>
        /// The value is the n in /GSn, handed out in first-seen order.
        /// </summary>
        private readonly Dictionary<string, int> _alphas = [];   // "ca:0.5" → ExtGState number
        /// <summary>
        /// Keyed by array reference: the same array seen twice yields one object, while equal bytes
        /// in separate arrays are embedded twice.
        /// </summary>
        private readonly Dictionary<byte[], int> _images = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Objects for images fetched through the callback, so the callback runs once per id.
        /// </summary>
        private readonly Dictionary<string, int> _imageById = [];
        private PdfThaiFont? _thai;
        /// <summary>
        /// Records that creation was attempted, so a failed TryCreate is not repeated on every
        /// call.
        /// </summary>
        private bool _thaiTried;

        private int Add(byte[]? body) { _objects.Add(body); return _objects.Count; }

        /// <summary>
        /// Three decimals with the invariant culture, so the separator is always a dot; NaN or
        /// infinity becomes 0 and the stream stays parseable. For example, 2.83465 gives "2.835"
        /// and 1.0 gives "1".
        /// </summary>
        private static string F(double v) =>
            double.IsFinite(v) ? Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture) : "0";

        private static string Rgb(string css)
        {
            // A colour that does not parse falls back to black.
            var (r, g, b) = HexColor.TryParseCss(css, out int rr, out int gg, out int bb) ? (rr, gg, bb) : (0, 0, 0);
            return $"{F(r / 255.0)} {F(g / 255.0)} {F(b / 255.0)}";
        }

        private string Alpha(string key, double a)
        {
            var k = key + ":" + F(a);
            // n is the count before insertion, so the first key gets 0 and the second gets 1.
            if (!_alphas.TryGetValue(k, out var n)) _alphas[k] = n = _alphas.Count;
            return $"/GS{n} gs\n";
        }

        /// <summary>One page's content stream.</summary>
        public string Content(PaperPage page)
        {
            // y is flipped against the page height: y = 0 mm lands at the top edge, h·Pt.
            double h = page.H;
            string P(Vec2 p) => $"{F(p.X * Pt)} {F((h - p.Y) * Pt)}";
            var s = new StringBuilder();
            // Square caps with mitre joins when asked for; otherwise round caps and round joins.
            s.Append(page.LineCap == "square" ? "2 J 0 j\n" : "1 J 1 j\n");
            // Each pen paints its images, fill, strokes and texts in that order, and later pens
            // paint over earlier ones.
            foreach (var pen in page.Pens)
            {
                if (pen.Images.Count > 0) Images(s, pen, P);
                // Loops under three points are left out both here and in the path below.
                if (pen.Fill is { } fill && pen.Loops.Any(l => l.Count >= 3))
                {
                    // q…Q scopes colour and alpha so the next block starts from the defaults.
                    s.Append("q\n");
                    // ca sets the fill alpha; values of 0.999 or more get no graphics state.
                    if (HexColor.Alpha(fill) is var fa and < 0.999) s.Append(Alpha("ca", fa));
                    s.Append(Rgb(HexColor.Opaque(fill))).Append(" rg\n");
                    foreach (var loop in pen.Loops.Where(l => l.Count >= 3))
                    {
                        s.Append(P(loop[0])).Append(" m\n");
                        foreach (var p in loop.Skip(1)) s.Append(P(p)).Append(" l\n");
                        s.Append("h\n");
                    }
                    // A single f* fills all loops together by the even-odd rule, so a loop inside
                    // another cuts a hole.
                    s.Append("f*\nQ\n");
                }
                if (pen.Stroke is { } stroke && pen.Segments.Count > 0)
                {
                    s.Append("q\n");
                    if (HexColor.Alpha(stroke) is var sa and < 0.999) s.Append(Alpha("CA", sa));
                    // The width floor of 0.05 mm (about 0.142 pt) keeps hairlines visible.
                    s.Append(Rgb(HexColor.Opaque(stroke))).Append(" RG ").Append(F(Math.Max(pen.Width, 0.05) * Pt)).Append(" w\n");
                    // A dash is written only when no entry is negative and at least one is
                    // positive; otherwise the line stays solid.
                    if (pen.Dash is { Length: > 0 } dash && dash.All(d => d >= 0) && dash.Any(d => d > 0))
                        s.Append('[').Append(string.Join(' ', dash.Select(d => F(d * Pt)))).Append("] 0 d\n");
                    foreach (var (a, b) in pen.Segments)
                    {
                        // A zero-length segment draws nothing, so a dot gets a tiny second point.
                        var to = (b - a).Length < 1e-9 ? b + new Vec2(0.01, 0) : b;
                        // Each segment is its own subpath, so neighbouring segments are never
                        // joined.
                        s.Append(P(a)).Append(" m ").Append(P(to)).Append(" l\n");
                    }
                    s.Append("S\nQ\n");
                }
                if (pen.Texts.Count > 0)
                {
                    // Text is filled, so the pen's stroke colour (black when it has none) is set
                    // as the fill colour.
                    var ink = pen.Stroke ?? "#000000";
                    s.Append("q\n");
                    if (HexColor.Alpha(ink) is var ta and < 0.999) s.Append(Alpha("ca", ta));
                    s.Append(Rgb(HexColor.Opaque(ink))).Append(" rg\nBT\n");
                    foreach (var t in pen.Texts) Text(s, t, h);
                    s.Append("ET\nQ\n");
                }
            }
            return s.ToString();
        }

        private void Images(StringBuilder s, Pen pen, Func<Vec2, string> P)
        {
            s.Append("q\n");
            // PDF's re takes the lower-left corner, which on a y-down page is (x0, y1), with a
            // height that runs upward. W n clips without painting, and the clip holds until the Q
            // at the end.
            if (pen.Clip is var (x0, y0, x1, y1))
                s.Append(P(new Vec2(x0, y1))).Append(' ').Append(F((x1 - x0) * Pt)).Append(' ').Append(F((y1 - y0) * Pt)).Append(" re W n\n");
            foreach (var im in pen.Images)
            {
                // Images without exactly four corners, or without readable data, are skipped.
                if (im.Corners.Length != 4 || Image(im) is not { } n) continue;
                // The image's unit square: (0,1) is its top-left corner a, (1,1) its top-right b,
                // (0,0) its bottom-left d.
                var (a, b, d) = (im.Corners[0], im.Corners[1], im.Corners[3]);
                s.Append("q\n");
                if (im.Opacity < 0.999) s.Append(Alpha("ca", Math.Clamp(im.Opacity, 0, 1)));
                // cm maps the unit square with b−a as its x axis, a−d as its y axis and d as its
                // origin, negating the y parts for the flip. With a = (10, 20), b = (40, 20) and d
                // = (10, 50), this gives 30·Pt 0 0 30·Pt P(d): a 30 mm square whose bottom-left
                // corner is d.
                s.Append(F((b.X - a.X) * Pt)).Append(' ').Append(F((a.Y - b.Y) * Pt)).Append(' ')
                 .Append(F((a.X - d.X) * Pt)).Append(' ').Append(F((d.Y - a.Y) * Pt)).Append(' ')
                 .Append(P(d)).Append(" cm /Im").Append(n).Append(" Do\nQ\n");
            }
            s.Append("Q\n");
        }

        /// <summary>The image object for a picture: its own bytes, else those the caller gives for
        /// its id; null when there are none or they are neither PNG nor JPEG.</summary>
        private int? Image(PenImage im)
        {
            // The id cache is used only when the pen carries no bytes of its own.
            if (im.Data is null && _imageById.TryGetValue(im.ImageId, out var known)) return known;
            var data = im.Data ?? images?.Invoke(im.ImageId);
            if (data is null) return null;
            if (_images.TryGetValue(data, out var n)) return n;
            // Data that Raster.Read cannot read gives null, and the image is skipped.
            if (Raster.Read(data) is not { } r) return null;
            // The alpha channel becomes a separate grayscale soft mask, added first so the image
            // can refer to its number.
            int? mask = r.Alpha is { } alpha
                ? Add(Stream($"/Type /XObject /Subtype /Image /Width {r.W} /Height {r.H} /ColorSpace /DeviceGray /BitsPerComponent 8", alpha, true))
                : null;
            var head = $"/Type /XObject /Subtype /Image /Width {r.W} /Height {r.H} /ColorSpace /{r.ColorSpace} /BitsPerComponent 8"
                + (mask is { } m ? $" /SMask {m} 0 R" : "");
            // JPEG bytes pass through under DCTDecode; other rasters are deflated.
            var id = r.Jpeg ? Add(Stream(head + " /Filter /DCTDecode", r.Data, false)) : Add(Stream(head, r.Data, true));
            _images[data] = id;
            if (im.Data is null) _imageById[im.ImageId] = id;
            return id;
        }

        /// <summary>One text: its runs of core, Greek and Thai letters, each placed by its own
        /// matrix along the text's direction.</summary>
        private void Text(StringBuilder s, PenText t, double pageH)
        {
            // The !(> 0) test also rejects a NaN height.
            if (t.Text.Length == 0 || !(t.Height > 0)) return;
            bool times = TextMeasure.IsTimes(t.Font);
            // Converts capital height to em size in mm; for a ratio of 0.7, for instance, 3.5 mm
            // capitals give a 5 mm em.
            double size = t.Height / TextMeasure.CapHeight;   // cap height → em, in mm
            double r = t.Angle * Math.PI / 180;
            var at = t.At;
            // A middle baseline centres the cap height on the point: the baseline drops by half of it.
            if (t.Baseline == "middle") at = new Vec2(at.X + Math.Sin(r) * t.Height / 2, at.Y + Math.Cos(r) * t.Height / 2);
            var runs = Runs(t.Text, t.Font, t.Bold);
            double width = runs.Sum(x => x.Em) * size;
            // Shifts the start back along the text by half the width for "middle" and by the whole
            // width for "end"; any other anchor starts at the point.
            double start = t.Anchor switch { "middle" => -width / 2, "end" => -width, _ => 0 };
            // Along the text on the page (y down): (cos, -sin).
            var dir = new Vec2(Math.Cos(r), -Math.Sin(r));
            // This is dir turned a quarter toward the page top; at angle 0 it is (0, −1).
            var up = new Vec2(-Math.Sin(r), -Math.Cos(r));
            double c = Math.Cos(r), sn = Math.Sin(r);
            // Index into Fonts: Times adds 4, bold adds 1 and italic adds 2, so Times bold italic
            // is 7, Times-BoldItalic; Symbol sits at 8.
            int font = (times ? 4 : 0) + (t.Bold ? 1 : 0) + (t.Italic ? 2 : 0);
            double x = start;
            foreach (var run in runs)
            {
                // Each shaped Thai glyph gets its own matrix because the shaper supplies x and y
                // offsets. Kind 2 is assigned only when Thai() returned a font.
                if (run.Kind == 2 && Thai() is { } thai)
                {
                    var (glyphs, _) = thai.Shape(run.Text);
                    foreach (var g in glyphs)
                    {
                        var p = at + dir * (x + g.Dx * size) + up * (g.Dy * size);
                        Matrix(s, p, c, sn, pageH);
                        // The glyph id is written as four hex digits, two bytes per glyph.
                        s.Append("/FT ").Append(F(size * Pt)).Append(" Tf <").Append(g.Id.ToString("X4")).Append("> Tj\n");
                        x += g.Advance * size;
                    }
                    continue;
                }
                var q = at + dir * x;
                Matrix(s, q, c, sn, pageH);
                // Greek runs use /F8, Symbol; all other runs use the chosen core font.
                s.Append("/F").Append(run.Kind == 1 ? 8 : font).Append(' ').Append(F(size * Pt)).Append(" Tf (")
                 .Append(Escape(run.Bytes)).Append(") Tj\n");
                x += run.Em * size;
            }
        }

        /// <summary>
        /// Tm sets an absolute rotation [c s −s c] at the flipped point, so each run's position
        /// does not depend on the runs before it.
        /// </summary>
        private static void Matrix(StringBuilder s, Vec2 p, double c, double sn, double pageH) =>
            s.Append(F(c)).Append(' ').Append(F(sn)).Append(' ').Append(F(-sn)).Append(' ').Append(F(c)).Append(' ')
             .Append(F(p.X * Pt)).Append(' ').Append(F((pageH - p.Y) * Pt)).Append(" Tm ");

        private PdfThaiFont? Thai()
        {
            if (!_thaiTried) { _thaiTried = true; _thai = PdfThaiFont.TryCreate(); }
            return _thai;
        }

        /// <summary>A run of one kind: 0 core (WinAnsi bytes), 1 Greek (Symbol bytes), 2 Thai (text).</summary>
        private sealed record Run(int Kind, string Text, byte[] Bytes, double Em);

        private List<Run> Runs(string text, string font, bool bold)
        {
            var runs = new List<Run>();
            // Greek is checked before Thai. Without the Thai font, Thai letters fall into core
            // runs, and WinAnsi turns them into '?'.
            int Kind(char ch) => Greek(ch) is not null ? 1 : PdfThaiFont.HasThai(ch.ToString()) && Thai() is not null ? 2 : 0;
            int i = 0;
            while (i < text.Length)
            {
                // A run extends while the kind stays the same; "αβ12" yields a Greek run "αβ"
                // followed by a core run "12".
                int k = Kind(text[i]), j = i;
                while (j < text.Length && Kind(text[j]) == k) j++;
                var part = text[i..j];
                // A Thai run's width comes from the shaper; the other kinds are measured by
                // TextMeasure.Em.
                if (k == 2) runs.Add(new Run(2, part, [], Thai()!.Shape(part).Width));
                else if (k == 1) runs.Add(new Run(1, part, [.. part.Select(ch => (byte)Greek(ch)!.Value.Code)], TextMeasure.Em(part, font, bold)));
                else
                {
                    var bytes = part.Select(WinAnsi).ToArray();
                    runs.Add(new Run(0, part, bytes, TextMeasure.Em(part, font, bold)));
                }
                i = j;
            }
            return runs;
        }

        /// <summary>
        /// Indexed from byte 0x80; '\0' entries mark bytes that have no character.
        /// </summary>
        private static readonly string Cp1252High = "€\0‚ƒ„…†‡ˆ‰Š‹Œ\0Ž\0\0‘’“”•–—˜™š›œ\0žŸ";

        /// <summary>A character's WinAnsi byte; '?' where it has none.</summary>
        private static byte WinAnsi(char ch)
        {
            // Printable ASCII and the Latin-1 range from U+00A0 map to the same byte value.
            if (ch is >= ' ' and <= '~' or >= '\u00A0' and <= '\u00FF') return (byte)ch;
            if (ch == '−') return (byte)'-';
            int i = Cp1252High.IndexOf(ch);
            // The ch != '\0' test keeps NUL from matching a gap marker.
            return ch != '\0' && i >= 0 ? (byte)(0x80 + i) : (byte)'?';
        }

        /// <summary>
        /// Parentheses and backslashes are escaped, and bytes outside printable ASCII become
        /// three-digit octal; 0xE9, for example, becomes \351.
        /// </summary>
        private static string Escape(byte[] bytes)
        {
            var b = new StringBuilder(bytes.Length);
            foreach (var x in bytes)
                if (x is (byte)'(' or (byte)')' or (byte)'\\') b.Append('\\').Append((char)x);
                else if (x < 32 || x > 126) b.Append('\\').Append(Convert.ToString(x, 8).PadLeft(3, '0'));
                else b.Append((char)x);
            return b.ToString();
        }

        private static byte[] Stream(string dict, byte[] data, bool deflate)
        {
            if (deflate)
            {
                using var ms = new MemoryStream();
                // Disposing z before ToArray flushes the final compressed block; ZLibStream's zlib
                // header is what FlateDecode expects.
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal)) z.Write(data);
                data = ms.ToArray();
                dict += " /Filter /FlateDecode";
            }
            return [.. Encoding.ASCII.GetBytes($"<< {dict} /Length {data.Length} >>\nstream\n"), .. data, .. Encoding.ASCII.GetBytes("\nendstream")];
        }

        private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

        /// <summary>A text string: ASCII as it is, anything else as UTF-16 with its byte order mark.</summary>
        private static string PdfText(string s) => s.All(ch => ch is >= ' ' and <= '~')
            ? "(" + s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")"
            : "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";

        public byte[] Finish(IReadOnlyList<PaperPage> pages, List<string> contents, PdfInfo? info)
        {
            var fonts = new StringBuilder();
            // Fonts become objects 3 onward in array order, so /F0 to /F8 match their indices.
            // Only the first eight get WinAnsi encoding; Symbol keeps its built-in encoding.
            for (int i = 0; i < Fonts.Length; i++)
                fonts.Append($"/F{i} {Add(Ascii($"<< /Type /Font /Subtype /Type1 /BaseFont /{Fonts[i]}{(i < 8 ? " /Encoding /WinAnsiEncoding" : "")} >>"))} 0 R ");
            if (_thai is { } thai)
            {
                // thai.Objects is told the number its first object will get so its internal
                // references match, and its objects are then added in order.
                int first = _objects.Count + 1;
                var bodies = thai.Objects(first);
                foreach (var body in bodies) Add(body);
                fonts.Append($"/FT {first} 0 R ");
                thai.Dispose();
            }
            // Splits each key back apart: "ca:0.5" becomes /GS0 << /ca 0.5 >>.
            var gs = string.Concat(_alphas.Select(a => $"/GS{a.Value} << /{a.Key[..2]} {a.Key[3..]} >> "));
            // Names each image object once as /Imn, where n is its object number.
            var xo = string.Concat(_images.Values.Distinct().Select(n => $"/Im{n} {n} 0 R "));
            var resources = $"<< /Font << {fonts}>> /ExtGState << {gs}>> /XObject << {xo}>> >>";
            var pageIds = new List<int>();
            for (int i = 0; i < pages.Count; i++)
            {
                // Content streams are ASCII, since numbers come from F and text bytes from Escape.
                int content = Add(Stream("", Encoding.ASCII.GetBytes(contents[i]), true));
                pageIds.Add(Add(Ascii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(pages[i].W * Pt)} {F(pages[i].H * Pt)}] /Resources {resources} /Contents {content} 0 R >>")));
            }
            // The page tree is written now that every page id is known.
            _objects[1] = Ascii($"<< /Type /Pages /Kids [{string.Join(' ', pageIds.Select(p => p + " 0 R"))}] /Count {pageIds.Count} >>");
            int? outlines = info?.Outline is { Count: > 0 } o ? Outlines(o, pages, pageIds) : null;
            _objects[0] = Ascii("<< /Type /Catalog /Pages 2 0 R" + (outlines is { } ol ? $" /Outlines {ol} 0 R /PageMode /UseOutlines" : "") + " >>");
            int? infoId = info is null ? (int?)null : Add(Ascii($"<< /Title {PdfText(info.Title)} /Author {PdfText(info.Author)} /Subject {PdfText(info.Subject)} /Producer (Zensaren) >>"));

            using var ms = new MemoryStream();
            // A header line followed by a comment line of high bytes.
            ms.Write([.. Ascii("%PDF-1.7\n%"), 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n']);
            // Records each object's byte offset for the cross-reference table; an unfilled slot is
            // written as null.
            var offsets = new long[_objects.Count];
            for (int i = 0; i < _objects.Count; i++)
            {
                offsets[i] = ms.Position;
                ms.Write(Ascii($"{i + 1} 0 obj\n"));
                ms.Write(_objects[i] ?? Ascii("null"));
                ms.Write(Ascii("\nendobj\n"));
            }
            long xref = ms.Position;
            // Entry 0 is the head of the free list, and every entry is exactly 20 bytes, hence the
            // trailing space.
            var x = new StringBuilder($"xref\n0 {_objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var off in offsets) x.Append(off.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            // Size counts object 0 as well.
            x.Append($"trailer\n<< /Size {_objects.Count + 1} /Root 1 0 R{(infoId is { } ii ? $" /Info {ii} 0 R" : "")} >>\nstartxref\n{xref}\n%%EOF\n");
            ms.Write(Ascii(x.ToString()));
            return ms.ToArray();
        }

        /// <summary>The outline tree: each entry under the nearest earlier entry of a lower level,
        /// pointing at its page and height.</summary>
        private int Outlines(IReadOnlyList<PdfOutline> items, IReadOnlyList<PaperPage> pages, List<int> pageIds)
        {
            // Entries pointing past the last page are dropped before any numbering.
            var valid = items.Where(o => o.Page >= 0 && o.Page < pages.Count).ToList();
            // The root and all entry numbers are reserved before any body is written, because
            // entries refer forward to siblings and children.
            int root = Add(null);
            var ids = valid.Select(_ => Add(null)).ToList();
            var parent = new int[valid.Count];
            var stack = new List<int>();   // indices of open entries
            for (int i = 0; i < valid.Count; i++)
            {
                while (stack.Count > 0 && valid[stack[^1]].Level >= valid[i].Level) stack.RemoveAt(stack.Count - 1);
                parent[i] = stack.Count > 0 ? stack[^1] : -1;
                stack.Add(i);
            }
            List<int> Children(int p) => [.. Enumerable.Range(0, valid.Count).Where(i => parent[i] == p)];
            // Counts all descendants; a positive Count shows the entry open.
            int Count(int p) => Children(p).Sum(ch => 1 + Count(ch));
            for (int i = 0; i < valid.Count; i++)
            {
                var sib = Children(parent[i]);
                int k = sib.IndexOf(i);
                var kids = Children(i);
                var o = valid[i];
                // The destination uses /XYZ with left 0, the entry's y flipped to a page top, and
                // zoom 0, which keeps the current zoom.
                var top = (pages[o.Page].H - o.Y) * Pt;
                var body = new StringBuilder($"<< /Title {PdfText(o.Title)} /Parent {(parent[i] < 0 ? root : ids[parent[i]])} 0 R");
                if (k > 0) body.Append($" /Prev {ids[sib[k - 1]]} 0 R");
                if (k + 1 < sib.Count) body.Append($" /Next {ids[sib[k + 1]]} 0 R");
                if (kids.Count > 0) body.Append($" /First {ids[kids[0]]} 0 R /Last {ids[kids[^1]]} 0 R /Count {Count(i)}");
                body.Append($" /Dest [{pageIds[o.Page]} 0 R /XYZ 0 {F(top)} 0] >>");
                _objects[ids[i] - 1] = Ascii(body.ToString());
            }
            var top0 = Children(-1);
            _objects[root - 1] = Ascii(top0.Count == 0 ? "<< /Type /Outlines /Count 0 >>"
                : $"<< /Type /Outlines /First {ids[top0[0]]} 0 R /Last {ids[top0[^1]]} 0 R /Count {valid.Count} >>");
            return root;
        }
    }
}
