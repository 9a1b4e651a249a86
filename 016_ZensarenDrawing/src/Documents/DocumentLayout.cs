/*
 * Lays a filled document out on paper pages, going down the page with a running cursor y and an
 * atTop flag that says nothing has been drawn on the current page yet. Run sends each block to its
 * own method. Each method wraps text with Wrap, checks the fit with Ensure or its own test, and
 * calls NewPage when content would pass Bottom. Drawing goes into the current Sheet's pens. After
 * all blocks are placed, Bands adds the logo, header and footer to every sheet, because only then
 * is the page total known. Each page's pens are then emitted, Under before Over, along with where
 * each heading landed.
 */
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Documents;

/// <summary>
/// Paper layout. Free-flowing blocks are placed on a page; when one does not fit, a new page
/// is started. Pages are emitted as pens: filled shades and the logo under everything; rules,
/// text and images on top.
/// </summary>
internal sealed class DocumentLayout
{
    const double PtMm = 25.4 / 72.0;        // a typographic point, in mm
    const string Ink = "#000000";
    const string Grey = "#555555";
    const string Rule = "#000000";
    const string Shade = "#E6E6E6";

    readonly FilledDocument doc;
    /// <summary>
    /// Page numbers for the table of contents, indexed by a heading's position among all DocHeading
    /// blocks in document order; when null or too short, an entry gets no number.
    /// </summary>
    readonly IReadOnlyList<int>? headingPages;
    /// <summary>
    /// Passed to DocText.Of while wrapping body runs; it may be null.
    /// </summary>
    readonly int? pageCount;
    readonly DocPage P;
    readonly DocLook L;

    /// <summary>The id the renderer registers the logo bytes under.</summary>
    public const string LogoId = "doc-logo";

    /// <summary>
    /// The last sheet is the one being composed, so Cur and PageNo both need NewPage to have run
    /// once; Run does that first.
    /// </summary>
    readonly List<Sheet> sheets = [];

    /// <param name="pageCount">The total a <c>{pages}</c> field in the body resolves to.</param>
    public DocumentLayout(FilledDocument doc, IReadOnlyList<int>? headingPages = null, int? pageCount = null)
    {
        this.doc = doc;
        this.headingPages = headingPages;
        this.pageCount = pageCount;
        P = doc.Page;
        L = DocLook.Of(doc.Page);
    }

    /// <summary>The body colour of heading blocks; black unless the note's print options sets it.</summary>
    string HeadingInk => L.HeadingColor ?? Ink;

    /// <summary>The generic family name a typographic pen is drawn in.</summary>
    string FontName => L.Times ? "times" : "sans";

    double Tw => P.TextWidth;
    double X0 => P.Left;
    /// <summary>
    /// Lowest y that content may reach; y grows downward from the top edge of the paper.
    /// </summary>
    double Bottom => P.H - P.Bottom;
    Sheet Cur => sheets[^1];

    /// <summary>The 1-based number of the sheet being composed.</summary>
    int PageNo => sheets.Count;

    /// <summary>
    /// Where a heading landed: its page (1-based sheet number) and its top.
    /// </summary>
    public sealed record Placed(DocHeading Heading, int Page, double Y);

    /// <summary>
    /// Pages are in sheet order; Headings are in the order Heading placed them.
    /// </summary>
    public sealed record Result(List<PaperPage> Pages, List<Placed> Headings);

    /// <summary>
    /// One page's pens: fills and the logo go under, lines, text and images over. Text pens
    /// are shared per colour, line pens per colour and width.
    /// </summary>
    sealed class Sheet
    {
        /// <summary>
        /// Holds the header-row shading from Rect and the logo image from Bands, so grid lines and
        /// text draw on top of them.
        /// </summary>
        public readonly List<Pen> Under = new();
        /// <summary>Pens drawn over <see cref="Under"/>, in the order they were opened.</summary>
        public readonly List<Pen> Over = new();
        /// <summary>One text pen per text colour.</summary>
        public readonly Dictionary<string, Pen> Texts = new();
        /// <summary>
        /// Keyed by stroke colour and width together, so a hairline and a thick rule of the same
        /// colour get separate pens.
        /// </summary>
        public readonly Dictionary<(string Stroke, double Width), Pen> Lines = new();
    }

    public Result Run()
    {
        NewPage();
        var blocks = doc.Blocks;
        for (var i = 0; i < blocks.Count; i++)
        {
            // Lookahead block, or null for the last one; Heading uses it to keep the heading on
            // the same page as the start of what follows.
            var next = i + 1 < blocks.Count ? blocks[i + 1] : null;
            switch (blocks[i])
            {
                case DocHeading h: Heading(h, next); break;
                case DocParagraph p: Paragraph(p); break;
                case DocList l: List(l); break;
                case DocTable t: Table(t); break;
                case DocImage im: Image(im); break;
                case DocToc toc: Toc(toc); break;
                // A break on a page that has no content yet is ignored, so repeated breaks, or a
                // break at the very start, never leave a blank page.
                case DocPageBreak: if (!atTop) NewPage(); break;
            }
        }

        // Headers, footers and page numbers are laid out last, now that the page count is
        // known.
        var count = sheets.Count;
        var output = new List<PaperPage>();
        for (var p = 0; p < count; p++)
        {
            // Bands writes into the sheet's Under and Over lists, so it must run before those
            // lists are copied into the PaperPage.
            Bands(sheets[p], p + 1, count);
            var s = sheets[p];
            output.Add(new PaperPage(P.W, P.H,
                // Fills and the logo first, then the other pens in the order they were opened.
                [.. s.Under, .. s.Over], doc.Title, "round"));
        }
        return new Result(output, headings);
    }

    // ---------------------------------------------------------------- pages and text

    List<Placed> headings = [];
    /// <summary>
    /// Top of the next thing to draw, in mm from the top of the paper.
    /// </summary>
    double y;
    /// <summary>
    /// True from NewPage until the first line, row or image lands on the page; it suppresses
    /// leading space and stops a new page from being started on a page that is still empty.
    /// </summary>
    bool atTop;

    void NewPage()
    {
        sheets.Add(new Sheet());
        y = P.Top;
        atTop = true;
    }

    void Ensure(double h)
    {
        // When already at the top, nothing is done even if h is taller than the page, so a block
        // too tall for any page still goes on and runs past the bottom instead of opening pages
        // without end; 1e-6 absorbs rounding.
        if (!atTop && y + h > Bottom + 1e-6) NewPage();
    }

    void Space(double mm)
    {
        // Dropped at the top of a page, so a page never opens with a gap.
        if (!atTop) y += mm;
    }

    // One text pen per colour on a sheet, opened on first use.
    Pen TextPen(Sheet s, string color)
    {
        if (!s.Texts.TryGetValue(color, out var pen))
        {
            pen = new Pen("TEXT", color, 0.1);
            s.Texts[color] = pen;
            // A pen is added to Over only on first use, so pens stack in the order content first
            // needed them.
            s.Over.Add(pen);
        }
        return pen;
    }

    /// <summary>A stroke pen, by <i>colour</i> as well as width.</summary>
    Pen LinePen(Sheet s, string color, double width)
    {
        if (!s.Lines.TryGetValue((color, width), out var pen))
        {
            pen = new Pen("LINE", color, width);
            s.Lines[(color, width)] = pen;
            s.Over.Add(pen);
        }
        return pen;
    }

    /// <summary>
    /// Filled rectangle, given by its top-left corner and size, placed under everything on the
    /// current sheet.
    /// </summary>
    void Rect(double x, double top, double w, double h, string fill)
    {
        var pen = new Pen("FILL", null, 0, fill);
        pen.Loops.Add([new Vec2(x, top), new Vec2(x + w, top), new Vec2(x + w, top + h), new Vec2(x, top + h)]);
        Cur.Under.Add(pen);
    }

    /// <summary>
    /// Line height with 1.3 leading; for example, 10 pt gives 10 × 1.3 × 0.3528 ≈ 4.59 mm.
    /// </summary>
    static double LineH(double pt) => pt * 1.3 * PtMm;

    /// <summary>Cap height of a line of the given point size in mm; approximate.</summary>
    static double Cap(double pt) => pt * PtMm * 0.718;

    // ---------------------------------------------------------------- wrapping

    sealed record Seg(string Text, bool Bold, bool Italic, double X, double W);
    /// <summary>
    /// W is the line's full measured width, including inner spaces; Draw uses it to centre or
    /// right-align the line.
    /// </summary>
    sealed record Line(List<Seg> Segs, double W);

    /// <summary>
    /// Word wrap against measured widths, splitting at spaces, tabs and newlines. A word that
    /// does not fit on a line of its own is broken between its letters.
    /// </summary>
    List<Line> Wrap(IEnumerable<DocRun> runs, double pt, double maxW, bool bold = false, bool italic = false)
    {
        // Tokenise into hard newlines, spaces, and words, carrying the run's emphasis.
        var parts = new List<(char kind, List<(string t, bool b, bool i)> word)>();
        // The word being built; null after a space or newline, so the next letter starts a new
        // word. A '\r' leaves it alone, so it does not split a word.
        List<(string t, bool b, bool i)> cur = null;
        foreach (var r in runs)
        {
            // Field text is resolved with PageNo, the sheet being composed at the time this
            // paragraph is wrapped.
            var text = DocText.Of(r, PageNo, pageCount);
            var b = bold || r.Bold;
            var i = italic || r.Italic;
            foreach (var ch in text)
            {
                if (ch == '\n') { cur = null; parts.Add(('n', [])); continue; }
                if (ch == '\t' || ch == ' ')
                {
                    cur = null;
                    // Runs of spaces and tabs, even across runs, collapse into one space part
                    // carrying the emphasis of the first.
                    if (parts.Count == 0 || parts[^1].kind != ' ')
                        parts.Add((' ', [(" ", b, i)]));
                    continue;
                }
                if (ch == '\r') continue;
                if (cur == null) { cur = []; parts.Add(('w', cur)); }
                // Letters with the same emphasis merge into one chunk, so a word with no style
                // change stays one piece.
                if (cur.Count > 0 && cur[^1].b == b && cur[^1].i == i)
                    cur[^1] = (cur[^1].t + ch, b, i);
                else
                    cur.Add((ch.ToString(), b, i));
            }
        }

        var lines = new List<Line>();
        var cur2 = new List<Seg>();
        var x = 0.0;
        (string t, bool b, bool i)? space = null;

        // Starts a new line and drops any pending space, so a line never starts with a blank.
        void Break() { lines.Add(new Line(cur2, x)); cur2 = []; x = 0; space = null; }

        // Appends text at x and merges it into the last segment when the emphasis matches; Seg.X
        // keeps each segment's start for Draw.
        void Put(string t, bool b, bool it)
        {
            var w = L.Mm(t, b, pt);
            if (cur2.Count > 0 && cur2[^1].Bold == b && cur2[^1].Italic == it)
            {
                var l = cur2[^1];
                cur2[^1] = l with { Text = l.Text + t, W = l.W + w };
            }
            else cur2.Add(new Seg(t, b, it, x, w));
            x += w;
        }

        double Asc((string t, bool b, bool i) p) => L.Mm(p.t, p.b, pt);

        foreach (var (kind, word) in parts)
        {
            if (kind == 'n') { Break(); continue; }
            // A space is only kept as pending when the line already has text, so spaces after a
            // break or at the start are dropped.
            if (kind == ' ') { if (cur2.Count > 0) space = word[0]; continue; }
            var ww = word.Sum(Asc);
            var sp = space is { } s ? L.Mm(" ", s.b, pt) : 0;
            // The pending space counts toward the fit. For example, with maxW 50, x at 45, a 1.2
            // mm space and a 6 mm word, 52.2 > 50, so the word starts the next line.
            if (cur2.Count > 0 && x + sp + ww > maxW + 1e-6) Break();
            if (cur2.Count == 0 && ww > maxW)
            {
                // A slug with no space to break at: break between its letters, so it never
                // overruns the margin.
                foreach (var (t, b, i) in word)
                    foreach (var ch in t)
                    {
                        var cw = L.Mm(ch.ToString(), b, pt);
                        // Only a line that already has something on it is broken, so each line
                        // takes at least one letter even if that letter alone is wider than maxW.
                        if (cur2.Count > 0 && x + cw > maxW) Break();
                        Put(ch.ToString(), b, i);
                    }
                space = null;
                continue;
            }
            if (space is { } pending && cur2.Count > 0) Put(" ", pending.b, pending.i);
            space = null;
            foreach (var (t, b, i) in word) Put(t, b, i);
        }
        // Also emits one empty line when the input held nothing, so an empty block still takes one
        // line's height.
        if (cur2.Count > 0 || lines.Count == 0) Break();
        return lines;
    }

    // ---------------------------------------------------------------- drawing lines

    void Draw(Sheet s, Line line, double x, double w, double top, double pt, string color, char align = 'l')
    {
        // Offset within the box of width w; with w 100 and a 40 mm line, 'c' gives 30 and 'r'
        // gives 60.
        var dx = align == 'c' ? (w - line.W) / 2 : align == 'r' ? w - line.W : 0;
        var baseline = top + pt * PtMm * 0.95;
        var pen = TextPen(s, color);
        // Segments that are only blanks are skipped; the positions of the others are unaffected,
        // since each Seg carries its own X.
        foreach (var seg in line.Segs)
            if (seg.Text.Trim().Length > 0)
                pen.Texts.Add(new PenText(new Vec2(x + dx + seg.X, baseline), seg.Text,
                    Cap(pt), 0, "start", "bottom", seg.Bold, FontName, seg.Italic));
    }

    void Lines(List<Line> lines, double x, double w, double pt, string color, char align = 'l')
    {
        var h = LineH(pt);
        foreach (var l in lines)
        {
            // Checked for each line, so a paragraph can split across pages between any two lines.
            Ensure(h);
            Draw(Cur, l, x, w, y, pt, color, align);
            y += h;
            atTop = false;
        }
    }

    // ---------------------------------------------------------------- blocks

    void Heading(DocHeading h, DocBlock next)
    {
        var pt = L.Heading(h.Level);
        // Space above the heading in mm, by level: 7 for level 1 and below, 5 for level 2, 4
        // deeper.
        var space = h.Level <= 1 ? 7.0 : h.Level == 2 ? 5.0 : 4.0;
        var lines = Wrap(h.Runs, pt, Tw, true);
        // Reserves the heading, the 2.2 mm after it, and the least start of the next block. If all
        // that does not fit, the heading moves to a new page and is not left alone at the bottom.
        var need = space + lines.Count * LineH(pt) + 2.2 + Least(next);
        if (!atTop && y + need > Bottom)
        {
            NewPage();
        }
        else Space(space);
        headings.Add(new Placed(h, PageNo, y));
        Lines(lines, X0, Tw, pt, HeadingInk);
        y += 2.2;
    }

    /// <summary>
    /// Minimum height a block needs to start properly; null or other kinds need nothing. For a
    /// plain table it is one row, otherwise a header plus one row, each sized like a one-line row
    /// in Table.
    /// </summary>
    double Least(DocBlock b) => b switch
    {
        DocParagraph p => LineH(Style(p.Style).pt) * 2,
        DocList => LineH(L.Body) * 2,
        DocTable t => (t.Title != null ? LineH(L.Body) + 1.5 : 0) + (t.Plain ? 1 : 2) * (LineH(L.Table) + 2.4),
        DocImage im => Math.Min(DocText.Fit(im, Tw).H, (Bottom - P.Top) * 0.6)
                       + (im.Caption != null ? LineH(L.Caption) + 2 : 0),
        _ => 0,
    };

    (double pt, bool italic, string color, double after) Style(string style) => style switch
    {
        "caption" => (L.Caption, true, Ink, 3.5),
        "note" => (L.Note, false, Grey, 2.5),
        _ => (L.Body, false, Ink, 2.5),
    };

    /// <summary>
    /// Unknown or null styles fall back to body text.
    /// </summary>
    void Paragraph(DocParagraph p)
    {
        var (pt, italic, color, after) = Style(p.Style);
        Lines(Wrap(p.Runs, pt, Tw, false, italic), X0, Tw, pt, color);
        y += after;
    }

    void List(DocList l)
    {
        var pt = L.Body;
        var h = LineH(pt);
        // Ordered lists widen the label column to fit the widest number; for example, if "12."
        // measures 4.2 mm the indent is max(6.5, 7.2) = 7.2 mm.
        var indent = l.Ordered ? Math.Max(6.5, L.Mm($"{l.Items.Count}.", false, pt) + 3) : 6;
        for (var n = 0; n < l.Items.Count; n++)
        {
            var lines = Wrap(l.Items[n], pt, Tw - indent);
            for (var i = 0; i < lines.Count; i++)
            {
                Ensure(h);
                // The label goes only on an item's first wrapped line, after Ensure, so it moves
                // to a new page with that line.
                if (i == 0)
                {
                    var lab = l.Ordered ? $"{n + 1}." : "•";
                    var lw = L.Mm(lab, false, pt);
                    // Numbers are right-aligned in a box ending 2 mm before the text, so their
                    // dots line up; bullets sit at the left margin.
                    Draw(Cur, new Line([new Seg(lab, false, false, 0, lw)], lw),
                        X0, indent - 2, y, pt, Ink, l.Ordered ? 'r' : 'l');
                }
                Draw(Cur, lines[i], X0 + indent, Tw - indent, y, pt, Ink);
                y += h;
                atTop = false;
            }
            y += 1;
        }
        y += 1.5;
    }

    void Table(DocTable t)
    {
        var widths = DocText.ColumnWidths(t, Tw, 3, L.Mm, L.Table);
        var n = widths.Length;
        // With no columns nothing is drawn, not even the title.
        if (n == 0) return;
        var pt = L.Table;
        var lh = LineH(pt);
        var edges = new double[n + 1];
        edges[0] = X0;
        // Running sums give column edges; for example, widths 30 and 50 from X0 20 give edges 20,
        // 50 and 100.
        for (var c = 0; c < n; c++) edges[c + 1] = edges[c] + widths[c];

        // Wraps each cell to its column minus 1.5 mm of padding on each side; rows shorter than
        // the column count get empty cells.
        List<Line>[] T(IReadOnlyList<IReadOnlyList<DocRun>> cells, bool bold) =>
            [.. Enumerable.Range(0, n).Select(c => Wrap(c < cells.Count ? cells[c] : [],
                pt, widths[c] - 3, bold))];

        // Tallest cell sets the row height, plus 1.2 mm padding above and below.
        double Height(List<Line>[] cells) => cells.Max(c => c.Count) * lh + 2.4;

        var header = !t.Plain && t.Header.Count > 0
            ? T(t.Header.Select<string, IReadOnlyList<DocRun>>(h => [new DocRun(h, false, false, null, false)]).ToList(), true)
            : null;
        var headerH = header != null ? Height(header) : 0;
        var body = t.Rows.Select((r, i) => T(r, t.TotalRow && i == t.Rows.Count - 1)).ToList();

        var top = 0.0;
        // Bottom edge of each row placed on the current page's part of the table, flagged where a
        // thick rule is drawn instead of a hairline.
        var bottoms = new List<(double bottom, bool header)>();

        void Grid()
        {
            // Draws one page's part of the grid: a top hairline, a rule under each row, and
            // verticals at every edge down to the last row; plain tables get no rules.
            if (t.Plain || bottoms.Count == 0) return;
            var hairline = LinePen(Cur, Rule, 0.18);
            var thick = LinePen(Cur, Rule, 0.35);
            hairline.Segments.Add((new Vec2(edges[0], top), new Vec2(edges[n], top)));
            foreach (var (b, isHeader) in bottoms)
                (isHeader ? thick : hairline).Segments.Add((new Vec2(edges[0], b), new Vec2(edges[n], b)));
            var bottom = bottoms[^1].bottom;
            foreach (var e in edges) hairline.Segments.Add((new Vec2(e, top), new Vec2(e, bottom)));
        }

        void Put(List<Line>[] cells, double h, bool isHeader, bool bold = false)
        {
            if (isHeader) Rect(edges[0], y, edges[n] - edges[0], h, Shade);
            for (var c = 0; c < n; c++)
            {
                var align = t.Numeric.Contains(c) ? 'r' : 'l';
                var cy = y + 1.2;
                foreach (var l in cells[c])
                {
                    Draw(Cur, l, edges[c] + 1.5, widths[c] - 3, cy, pt, Ink, align);
                    cy += lh;
                }
            }
            y += h;
            atTop = false;
            // Recording the bottom here is what lets Grid draw the rule under this row later.
            bottoms.Add((y, isHeader));
        }

        // The header repeats at the top of every page the table continues onto.
        void Start()
        {
            // Each page's part of the table gets its own top and row list, and Grid draws them on
            // that page's sheet.
            top = y;
            bottoms.Clear();
            if (header != null) Put(header, headerH, true, true);
        }

        var title = t.Title;
        if (title != null)
        {
            var cap = Wrap([new DocRun(title, true, false, null, false)], L.Body, Tw);
            // Reserves the title, the header and the first row together, so the title never ends a
            // page alone.
            Ensure(cap.Count * LineH(L.Body) + 1.5
                   + headerH + (body.Count > 0 ? Height(body[0]) : 0));
            Lines(cap, X0, Tw, L.Body, Ink);
            y += 1.5;
        }
        else Ensure(headerH + (body.Count > 0 ? Height(body[0]) : 0));

        Start();
        for (var i = 0; i < body.Count; i++)
        {
            var h = Height(body[i]);
            // Rows are never split. A page break is only taken once a body row already sits on
            // this page, so a row taller than the space left after a repeated header still goes in
            // instead of looping.
            if (y + h > Bottom + 1e-6 && bottoms.Count > (header != null ? 1 : 0))
            {
                Grid();
                NewPage();
                Start();
            }
            var last = t.TotalRow && i == body.Count - 1;
            // Marks the rule above the total row as thick, whether that rule is under the header
            // or under the row before it.
            if (last && bottoms.Count > 0) bottoms[^1] = (bottoms[^1].bottom, true);
            Put(body[i], h, false, last);
        }
        // Closes the last page's part of the grid.
        Grid();
        y += 3.5;
    }

    void Image(DocImage img)
    {
        var (w, h) = DocText.Fit(img, Tw);
        List<Line> cap = null;
        var text = img.Caption;
        if (!string.IsNullOrEmpty(text))
            cap = Wrap([new DocRun(text, false, true, null, false)], L.Caption, Tw);
        var capH = cap != null ? cap.Count * LineH(L.Caption) + 1.5 : 0;
        if (w > 0)
        {
            // A new page is taken only when something is already on the page; an image on a fresh
            // page is scaled instead.
            if (y + h + capH > Bottom && !atTop) NewPage();
            var avail = Bottom - y - capH;
            // Shrinks both sides by the same factor to fit above the caption; for example, h 200
            // in 160 mm of room gives k 0.8, so a width of 120 becomes 96.
            if (h > avail && avail > 0) { var k = avail / h; var w2 = w * k; h *= k; w = w2; }
            // Scale from the image's own units to the fitted width in mm, applied to all its pens
            // by Moved.
            var sx = w / img.W;
            var left = X0 + (Tw - w) / 2;
            foreach (var pen in img.Pens)
                Cur.Over.Add(Moved(pen, left, y, sx));
            y += h;
            atTop = false;
        }
        // The caption is drawn even when the image has no width.
        if (cap != null)
        {
            y += 1.5;
            Lines(cap, X0, Tw, L.Caption, Ink, 'c');
        }
        y += 3.5;
    }

    /// <summary>
    /// Copies a pen, mapping each point p to (x + p.X·s, y + p.Y·s) and scaling stroke width, dash
    /// lengths and text height by s, so the given pen is left unchanged.
    /// </summary>
    static Pen Moved(Pen pen, double x, double y, double s)
    {
        Vec2 T(Vec2 p) => new(x + p.X * s, y + p.Y * s);
        var r = new Pen(pen.Layer, pen.Stroke, pen.Width * s, pen.Fill, pen.Dash?.Select(d => d * s)?.ToArray());
        foreach (var (a, b) in pen.Segments) r.Segments.Add((T(a), T(b)));
        foreach (var loop in pen.Loops) r.Loops.Add([.. loop.Select(T)]);
        foreach (var t in pen.Texts) r.Texts.Add(t with { At = T(t.At), Height = t.Height * s });
        return r;
    }

    void Toc(DocToc toc)
    {
        Space(4);
        var ilh = L.Heading(1);
        Lines(Wrap([new DocRun(toc.Title, true, false, null, false)], ilh, Tw), X0, Tw, ilh, Ink);
        y += 3;
        // Indexed over all headings, not just listed ones, so k matches the index into
        // headingPages even when deeper levels are skipped.
        var heads = doc.Blocks.OfType<DocHeading>().ToList();
        var pt = L.Body;
        var h = LineH(pt);
        // Wrapping stops 4 mm short of this column.
        var num = L.Mm("0000", false, pt);          // a column wide enough for a page number
        var dot = L.Mm(" .", false, pt);            // one dot more than a blank

        for (var k = 0; k < heads.Count; k++)
        {
            var b = heads[k];
            if (b.Level > 2) continue;
            var indent = b.Level == 1 ? 0 : 6;
            var bold = b.Level == 1;
            var runs = Wrap(b.Runs, pt, Tw - indent - num - 4, bold);
            // Numbers come only from headingPages given to the constructor, not from the Placed
            // list this run builds.
            var pg = headingPages is { } pages && k < pages.Count ? pages[k].ToString() : "";
            for (var i = 0; i < runs.Count; i++)
            {
                Ensure(h);
                Draw(Cur, runs[i], X0 + indent, Tw - indent, y, pt, Ink);
                if (i == runs.Count - 1 && pg.Length > 0)
                {
                    // The page number sits at the right edge of the text measure, and the
                    // lead fills from the end of the heading text to just short of the
                    // number, so every entry's dots end at the same x.
                    var w = L.Mm(pg, bold, pt);
                    Draw(Cur, new Line([new Seg(pg, bold, false, 0, w)], w),
                        X0, Tw, y, pt, Ink, 'r');
                    var from = X0 + indent + runs[i].W + 1.5;
                    var to = X0 + Tw - w - 1.5;
                    // Count of " ." pairs that fit in the gap; for example, a 30 mm gap with 2 mm
                    // pairs gives 15.
                    var n = (int)Math.Floor((to - from) / dot);
                    if (n > 0)
                    {
                        var lead = string.Concat(Enumerable.Repeat(" .", n));
                        var lw = L.Mm(lead, false, pt);
                        // Drawn so that its right end lands on `to`, 1.5 mm before the page
                        // number.
                        Draw(Cur, new Line([new Seg(lead, false, false, 0, lw)], lw),
                            to - lw, lw, y, pt, Grey);
                    }
                }
                y += h;
                atTop = false;
            }
            // Level 1 entries get 1 mm after them, level 2 entries 0.4 mm.
            y += b.Level == 1 ? 1 : 0.4;
        }
        y += 4;
    }

    // ---------------------------------------------------------------- headers, footers, page numbers

    void Bands(Sheet s, int page, int total)
    {
        List<Line> Band(IReadOnlyList<DocRun> runs) => WrapAt(runs, page, total);

        var pt = L.Header;
        // The logo sits in the top band; the header text is narrowed to clear it.
        var logo = L.LogoBox(P);
        switch (logo)
        {
            // Matches only when LogoBox returns a box; the logo goes into Under, below the band
            // text.
            case (var lx, var ly, var lw, var lh):
                var img = new Pen("IMAGE");
                img.Images.Add(new PenImage(LogoId,
                    [new Vec2(lx, ly), new Vec2(lx + lw, ly),
                     new Vec2(lx + lw, ly + lh), new Vec2(lx, ly + lh)]));
                s.Under.Add(img);
                break;
        }
        if (P.Header.Count > 0)
        {
            double hx, hw;
            if (logo is (_, _, var w, _))
            {
                // The header gives up the logo's width plus a 4 mm gap on the logo's side.
                if (L.Logo.Right) { hx = X0; hw = Tw - w - 4; }
                else { hx = X0 + w + 4; hw = Tw - w - 4; }
            }
            else { hx = X0; hw = Tw; }
            var lines = WrapAt(P.Header, page, total, hw);
            // Beside the logo, ending at its bottom edge; otherwise centred in the top margin.
            var yTop = logo is (_, var ly, _, var lh)
                ? ly + lh - LineH(pt) * lines.Count + pt * PtMm * 0.25
                : Math.Max(3, P.Top * 0.5 - LineH(pt) * lines.Count / 2);
            foreach (var l in lines)
            {
                Draw(s, l, hx, hw, yTop, pt, Grey);
                yTop += LineH(pt);
            }
        }
        if (P.Footer.Count > 0)
        {
            var lines = Band(P.Footer);
            // Centres the footer block vertically within the bottom margin.
            var yTop = P.H - P.Bottom * 0.5 - LineH(pt) * lines.Count / 2;
            foreach (var l in lines)
            {
                Draw(s, l, X0, Tw, yTop, pt, Grey, 'c');
                yTop += LineH(pt);
            }
        }
    }

    /// <summary>Wraps runs with the page number and total already in them.</summary>
    List<Line> WrapAt(IReadOnlyList<DocRun> runs, int page, int total, double? width = null)
    {
        // The page number is put in here because Wrap resolves fields with PageNo, which during
        // Bands is the last sheet's number. For example, on page 3 of 7, a "page" run becomes "3"
        // and a "pages" run becomes "7".
        var resolved = runs.Select(r => r.Field is "page" or "pages" && !r.Missing
            ? r with { Text = r.Field == "page" ? page.ToString() : total.ToString(), Field = null }
            : r);
        return Wrap(resolved, L.Header, width ?? Tw);
    }
}
