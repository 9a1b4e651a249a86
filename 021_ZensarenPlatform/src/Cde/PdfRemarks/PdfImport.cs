/*
 * Reads one PDF page's content streams and turns the lines it strokes or fills and the pictures it
 * places into plain point lists and image bytes, plus a list of sheet sizes for the whole
 * document. Read loads the document, picks the page and runs an Interpreter over the page's
 * content. That walk follows nested forms, each under its own transformation, and keeps one point
 * budget for the whole page. Every collected point is then moved into page space. Pictures that
 * are not JPEG are rewritten as PNG by Png, which uses the BigEndian and Crc helpers.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.IO.Compression;
using Zensaren.Geometry;

namespace Zensaren.Platform.Cde.PdfRemarks;

// Pulls the line work and the pictures a PDF page already holds out of it, so
// a remark can sit on top of the document.
//
// Paths and pictures are collected in the document's own space, then put into
// page space: the origin moved to the corner of the page's box and the page
// turned by its rotation.

public static class PdfImport
{
    // Every sheet's size, in the document's own order. Read from its declared
    // box rather than from what the pages contain, so the list stays in step
    // with the document even when a page has nothing on it.
    public static List<(double Width, double Height)> Pages(byte[] data)
    {
        // Goes through Size, so a page turned 90 or 270 degrees reports its width and height
        // swapped, as it is shown rather than as it is stored.
        return [.. PdfDocument.Load(data).Pages().Select(Size)];
    }

    // The box the page is drawn inside, falling back to the media box when the
    // document names no crop box.
    static double[] BoxOf(PdfDocument.Page p) => p.CropBox ?? p.MediaBox;

    // The box's width and height, swapped when the page is turned a quarter.
    static (double, double) Size(PdfDocument.Page p)
    {
        // The box is read as two corners, [x1, y1, x2, y2], in either order, so Abs keeps the
        // sizes positive. For example, [0, 0, 612, 792] with Rotate 90 gives (792, 612).
        var b = BoxOf(p);
        var w = Math.Abs(b[2] - b[0]);
        var h = Math.Abs(b[3] - b[1]);
        return p.Rotate == 90 || p.Rotate == 270 ? (h, w) : (w, h);
    }

    public static Page Read(byte[] data, int index, int maxPoints = 400_000)
    {
        var doc = PdfDocument.Load(data);
        var pages = doc.Pages();
        // The index counts from zero. An out-of-range index reports how many pages there are,
        // rather than failing deeper in.
        if (index < 0 || index >= pages.Count)
            throw new CommandException($"The PDF has {pages.Count} page(s).");

        var page = pages[index];
        var b = BoxOf(page);
        var (w, h) = Size(page);

        // One Interpreter per call, so its point budget and warnings cover this page only, nested
        // forms included.
        var m = new Interpreter(doc, maxPoints);
        m.Run(page.Dict, Matrix.Identity, 0);

        // Into page space: origin at the box's corner, and the page turned the
        // way its rotation says.
        var x0 = Math.Min(b[0], b[2]);
        var y0 = Math.Min(b[1], b[3]);
        var bw = Math.Abs(b[2] - b[0]);
        var bh = Math.Abs(b[3] - b[1]);

        // Worked case: box 600 by 800 at Rotate 90, point (100, 50) becomes (50, 600 - 100) = (50,
        // 500), which lies inside the swapped 800 by 600 sheet. A rotation that is not 90, 180 or
        // 270 leaves the point only shifted.
        Vec2 Place(Vec2 p)
        {
            var x = p.X - x0;
            var y = p.Y - y0;
            return page.Rotate switch
            {
                90  => new Vec2(y, bw - x),
                180 => new Vec2(bw - x, bh - y),
                270 => new Vec2(bh - y, x),
                _   => new Vec2(x, y),
            };
        }

        // The records are rebuilt with new point lists, so the lists the interpreter built keep
        // the document's own space.
        var paths = m.Paths.Select(p => p with { Points = [.. p.Points.Select(Place)] }).ToList();
        var pics  = m.Pictures.Select(p => p with { Corners = [.. p.Corners.Select(Place)] }).ToList();

        // Repeated warnings are dropped within each source, and the document's warnings come
        // before the interpreter's.
        return new Page(w, h, paths, pics, [.. doc.Warnings.Distinct(), .. m.Warnings.Distinct()]);
    }

    // A picture built from raw pixels. Used when the picture in the PDF is not
    // stored as a JPEG.
    public static byte[] Png(byte[] pixels, int w, int h, int channels)
    {
        using var o = new MemoryStream();
        // The eight signature bytes every PNG file opens with.
        o.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        // Each chunk is its body length, then its type, then its body, then a CRC. The CRC covers
        // the type and body but not the length.
        void Chunk(string type, byte[] body)
        {
            var t = Encoding.ASCII.GetBytes(type);
            o.Write(BigEndian((uint)body.Length));
            o.Write(t);
            o.Write(body);
            o.Write(BigEndian(Crc(t.Concat(body))));
        }

        var ihdr = new List<byte>();
        ihdr.AddRange(BigEndian((uint)w));
        ihdr.AddRange(BigEndian((uint)h));
        // Bit depth 8, then the PNG colour type for the channel count: 4 gives grey-less colour
        // with alpha (6), 3 gives colour (2), 2 gives grey with alpha (4), and anything else gives
        // grey (0). Compression, filter and interlace are all 0.
        ihdr.AddRange([8, (byte)(channels == 4 ? 6 : channels == 3 ? 2 : channels == 2 ? 4 : 0), 0, 0, 0]);
        Chunk("IHDR", [.. ihdr]);

        // One filter byte ahead of every row, and the rows back to back in the stream.
        using (var z = new MemoryStream())
        {
            // leaveOpen is true so z can still be read once the deflate stream is disposed. That
            // dispose is what flushes the last compressed bytes, so IDAT must be written after the
            // inner using block ends.
            using (var deflate = new ZLibStream(z, CompressionLevel.Fastest, true))
            {
                // Rows are taken as w * channels bytes each, starting from offset 0. Any pixel
                // bytes past h rows are ignored.
                var stride = w * channels;
                for (int y = 0; y < h; y++)
                {
                    // Filter type 0, so each row is stored unchanged.
                    deflate.WriteByte(0);
                    deflate.Write(pixels, y * stride, stride);
                }
            }
            Chunk("IDAT", z.ToArray());
        }
        Chunk("IEND", []);
        return o.ToArray();
    }

    /// <summary>
    /// Most significant byte first, as PNG lengths and CRCs require.
    /// </summary>
    static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    /// <summary>
    /// The standard table-driven CRC-32 with the reflected polynomial PNG uses. Each entry is one
    /// byte value run through eight shift-and-xor steps.
    /// </summary>
    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (int k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    static uint Crc(IEnumerable<byte> data)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in data)
            c = CrcTable[(c ^ b) & 0xff] ^ (c >> 8);
        // The register starts at all ones and is inverted at the end, as the CRC-32 used by PNG
        // requires.
        return c ^ 0xFFFFFFFF;
    }

    // A page's contents: the paths it draws, the pictures it places, and anything it had to leave out.
    public sealed record Page(double Width, double Height, List<Path> Paths, List<Picture> Pictures, List<string> Warnings);
    public sealed record Path(List<Vec2> Points, bool Closed);
    public sealed record Picture(byte[] Bytes, string Mime, Vec2[] Corners, int PixelWidth, int PixelHeight);

    // The affine transformation a PDF writes as six numbers.
    readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
    {
        public static readonly Matrix Identity = new(1, 0, 0, 1, 0, 0);

        /// <summary>
        /// Uses the row-vector convention of PDF: x' = a·x + c·y + e and y' = b·x + d·y + f.
        /// </summary>
        public Vec2 Apply(double x, double y) => new(A * x + C * y + E, B * x + D * y + F);

        // This transformation first, then m.
        public Matrix Then(Matrix m) => new(
            A * m.A + B * m.C, A * m.B + B * m.D,
            C * m.A + D * m.C, C * m.B + D * m.D,
            E * m.A + F * m.C + m.E, E * m.B + F * m.D + m.F);
    }

    // Walks a page's content streams and collects the paths it paints and the
    // pictures it places, in the document's own space.
    sealed class Interpreter(PdfDocument doc, int maxPoints)
    {
        public readonly List<Path> Paths = [];
        public readonly List<Picture> Pictures = [];
        public readonly List<string> Warnings = [];
        /// <summary>
        /// Running total of points kept across every path on the page, nested forms included,
        /// checked against maxPoints.
        /// </summary>
        int _points;

        public void Run(PdfDict owner, Matrix ctm, int depth)
        {
            // Forms can place further forms, so nesting deeper than 12 levels is cut off without
            // drawing anything.
            if (depth > 12)
                return;

            // A missing Resources entry becomes an empty dictionary, so later lookups of named
            // objects find nothing instead of failing.
            var resources = doc.Dict(owner["Resources"]) ?? PdfDict.Empty();
            var bytes = new List<byte>();
            var contents = doc.Resolve(owner["Contents"]);
            // Contents may be one stream or an array of streams; a missing entry yields no
            // content.
            List<PdfObj> parts = contents switch
            {
                PdfArray arr => arr.Items,
                null => [],
                _ => [contents],
            };
            foreach (var part in parts)
            {
                if (doc.Resolve(part) is PdfStream s)
                {
                    var decoded = doc.Decoded(s);
                    if (decoded != null)
                    {
                        bytes.AddRange(decoded);
                        // A newline after each part keeps the last token of one stream from
                        // running into the first token of the next. Parts that fail to decode are
                        // skipped.
                        bytes.Add((byte)'\n');
                    }
                }
            }
            Content(bytes.ToArray(), resources, ctm, depth);
        }

        void Content(byte[] content, PdfDict resources, Matrix ctm, int depth)
        {
            var lex = new PdfLexer(content, 0);
            var operands = new List<PdfObj>();
            var saved = new Stack<Matrix>();
            var subpaths = new List<(List<Vec2> Points, bool Closed)>();
            // The subpath being built, or null when no point has been set since the last paint,
            // close or rectangle.
            List<Vec2> current = null;
            Vec2 cursor = default;
            Vec2 start = default;

            // A missing or non-numeric operand reads as 0, so malformed operators still draw
            // something rather than throwing.
            double Num(int i) => i < operands.Count && operands[i] is PdfNumber n ? n.Value : 0;

            void Close()
            {
                if (current != null)
                {
                    subpaths.Add((current, true));
                    current = null;
                }
            }

            // closeAll marks every pending subpath closed, as fills and "s" need. When paint is
            // false the pending shapes are dropped, as with "n". The list is cleared in every
            // case.
            void Finish(bool paint, bool closeAll)
            {
                if (current != null)
                {
                    subpaths.Add((current, closeAll));
                    current = null;
                }
                if (paint)
                {
                    foreach (var (points, closed) in subpaths)
                    {
                        // A lone move leaves fewer than 2 points and is skipped. A subpath that
                        // would overflow the budget is skipped, but a smaller later one may still
                        // fit.
                        if (points.Count >= 2 && _points + points.Count <= maxPoints)
                        {
                            _points += points.Count;
                            Paths.Add(new Path(points, closed || closeAll));
                        }
                    }
                }
                subpaths.Clear();
            }

            void LineTo(Vec2 p)
            {
                // Lines after a close or paint start again from the cursor, so the first segment
                // keeps its start point.
                if (current == null)
                    current = new List<Vec2> { ctm.Apply(cursor.X, cursor.Y) };
                current.Add(ctm.Apply(p.X, p.Y));
                cursor = p;
            }

            // A cubic curve, flattened into eight straight steps.
            void CurveTo(Vec2 c1, Vec2 c2, Vec2 end)
            {
                var from = cursor;
                // The loop starts at k = 1 because the start point is already in the path, and k =
                // 8 lands exactly on end. from is captured first because each LineTo moves the
                // cursor.
                for (int k = 1; k <= 8; k++)
                {
                    var t = k / 8.0;
                    var u = 1 - t;
                    LineTo(new Vec2(
                        u * u * u * from.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * end.X,
                        u * u * u * from.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * end.Y));
                }
            }

            while (lex.Pos < lex.Length)
            {
                var obj = lex.Parse(0);
                if (obj is not PdfKeyword op)
                {
                    operands.Add(obj);
                    // Only the last 64 operands are kept, so a run of stray values cannot grow
                    // without bound.
                    if (operands.Count > 64)
                        operands.RemoveAt(0);
                    continue;
                }
                // A keyword with no text ends the walk of this stream.
                if (op.Value.Length == 0)
                    break;

                switch (op.Value)
                {
                    case "q":
                        saved.Push(ctm);
                        break;
                    case "Q":
                        if (saved.Count > 0)
                            ctm = saved.Pop();
                        break;
                    case "cm":
                        // The new matrix is applied before the current one, so its coordinates are
                        // read in the space that is current at that point.
                        ctm = new Matrix(Num(0), Num(1), Num(2), Num(3), Num(4), Num(5)).Then(ctm);
                        break;
                    case "m":
                        if (current != null)
                            subpaths.Add((current, false));
                        current = null;
                        // Coordinates are kept untransformed in cursor and start, and are
                        // transformed only as they are added.
                        start = new Vec2(Num(0), Num(1));
                        cursor = start;
                        current = [ctm.Apply(cursor.X, cursor.Y)];
                        break;
                    case "l":
                        LineTo(new Vec2(Num(0), Num(1)));
                        break;
                    case "c":
                        CurveTo(new Vec2(Num(0), Num(1)), new Vec2(Num(2), Num(3)), new Vec2(Num(4), Num(5)));
                        break;
                    case "v":
                        CurveTo(cursor, new Vec2(Num(0), Num(1)), new Vec2(Num(2), Num(3)));
                        break;
                    case "y":
                        // In "y" the second control point is the end point itself.
                        CurveTo(new Vec2(Num(0), Num(1)), new Vec2(Num(2), Num(3)), new Vec2(Num(2), Num(3)));
                        break;
                    case "h":
                        if (current != null)
                        {
                            // Closing moves the cursor back to the subpath's start, so a following
                            // "l" draws from there. No extra point is added; the closed flag
                            // carries the return.
                            cursor = start;
                            Close();
                        }
                        break;
                    case "re":
                    {
                        if (current != null)
                            subpaths.Add((current, false));
                        // The four corners are transformed one by one, so a rotated or skewed
                        // matrix still yields the right quadrilateral.
                        double x = Num(0), y = Num(1), w = Num(2), h = Num(3);
                        var corners = new List<Vec2>
                        {
                            ctm.Apply(x, y),
                            ctm.Apply(x + w, y),
                            ctm.Apply(x + w, y + h),
                            ctm.Apply(x, y + h),
                        };
                        subpaths.Add((corners, true));
                        current = null;
                        start = new Vec2(x, y);
                        cursor = start;
                        break;
                    }
                    case "S":
                        Finish(true, false);
                        break;
                    case "s":
                        Finish(true, true);
                        break;
                    case "f":
                    case "F":
                    case "f*":
                    case "B":
                    case "B*":
                    case "b":
                    case "b*":
                        Finish(true, true);
                        break;
                    case "n":
                        Finish(false, false);
                        break;
                    case "Do":
                        // The name is the last operand before Do.
                        if (operands.Count > 0 && operands[^1] is PdfName name)
                            Draw(name.Value, resources, ctm, depth);
                        break;
                    case "BI":
                    {
                        // Inline image data is binary, so it is skipped as a whole up to the next
                        // "EI" rather than tokenised. Without an "EI" the rest of the stream is
                        // skipped.
                        var end = lex.IndexOf("EI", lex.Pos);
                        lex.Pos = end < 0 ? lex.Length : end + 2;
                        Warnings.Add("Inline images are left out.");
                        break;
                    }
                }
                operands.Clear();
            }
        }

        // A named object from the resources: a form is walked like a page, a
        // picture is placed on the unit square the current transformation maps.
        void Draw(string name, PdfDict resources, Matrix ctm, int depth)
        {
            var xobjects = doc.Dict(resources["XObject"]);
            if (xobjects == null || doc.Resolve(xobjects[name]) is not PdfStream s)
                return;

            var subtype = doc.Name(s.Dict["Subtype"]);
            if (subtype == "Form")
            {
                var n = doc.Numbers(s.Dict["Matrix"]);
                // A Matrix entry is used only when it holds exactly six numbers; otherwise the
                // form is placed with no extra transformation.
                var matrix = n != null && n.Length == 6 ? new Matrix(n[0], n[1], n[2], n[3], n[4], n[5]) : Matrix.Identity;
                // A copy of the form's dictionary with Contents pointing at the form stream itself
                // lets Run decode it exactly as it would a page. A form with no resources of its
                // own borrows the caller's.
                var owner = new PdfDict(new Dictionary<string, PdfObj>(s.Dict.Map) { ["Contents"] = s });
                if (!owner.Has("Resources"))
                    owner.Map["Resources"] = resources;
                Run(owner, matrix.Then(ctm), depth + 1);
                return;
            }
            if (subtype != "Image")
                return;

            if (Image(s) is not { } image)
                return;
            var (bytes, mime, pixelWidth, pixelHeight) = image;
            Pictures.Add(new Picture(bytes, mime,
                [ctm.Apply(0, 0), ctm.Apply(1, 0), ctm.Apply(1, 1), ctm.Apply(0, 1)],
                pixelWidth, pixelHeight));
        }

        // The picture's bytes, kind and size in pixels, or null when it cannot be read.
        (byte[], string, int, int)? Image(PdfStream s)
        {
            var w = (int)(doc.Number(s.Dict["Width"]) ?? 0);
            var h = (int)(doc.Number(s.Dict["Height"]) ?? 0);
            // Sizes that are missing, not positive, or over 60 million pixels are refused before
            // any decoding.
            if (w <= 0 || h <= 0 || (long)w * h > 60_000_000)
                return null;

            List<string> filters = doc.Resolve(s.Dict["Filter"]) switch
            {
                PdfName n => [n.Value],
                PdfArray arr => arr.Items.Select(x => doc.Name(x) ?? "").ToList(),
                _ => [],
            };
            // A stream whose only filter is a DCT one is passed on as its raw bytes, without being
            // decoded.
            if (filters is ["DCTDecode" or "DCT"])
                return (s.Raw, "image/jpeg", w, h);

            var space = doc.Resolve(s.Dict["ColorSpace"]) switch
            {
                PdfName n => n.Value,
                PdfArray arr when arr.Items.Count > 0 => doc.Name(arr.Items[0]),
                _ => null,
            };
            var bits = (int)(doc.Number(s.Dict["BitsPerComponent"]) ?? 8);
            var channels = space switch
            {
                "DeviceRGB" or "CalRGB" => 3,
                "DeviceGray" or "CalGray" => 1,
                "ICCBased" => (int)(doc.Number(doc.Dict((doc.Resolve(s.Dict["ColorSpace"]) as PdfArray)?.Items.ElementAtOrDefault(1))?["N"]) ?? 3),
                _ => 0,
            };

            // Only 8-bit grey or colour with no filter or only Flate filters is read. Anything
            // else adds a warning and no picture.
            if (bits != 8 || channels is not (1 or 3) || filters.Any(f => f is not ("FlateDecode" or "Fl")))
            {
                Warnings.Add("Some pictures are in a form the importer does not read (only JPEG, and 8-bit grey or colour).");
                return null;
            }

            var pixels = doc.Decoded(s);
            // Data shorter than the declared size is dropped with no warning, since Png reads w *
            // h * channels bytes.
            if (pixels == null || pixels.Length < (long)w * h * channels)
                return null;
            return (Png(pixels, w, h, channels), "image/png", w, h);
        }
    }
}
