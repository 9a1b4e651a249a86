using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.Documents;

namespace Zensaren.Platform;

// Sheets: the paper a drawing is set down on, the views placed on it, its title block and
// revision table, and the page they compose into for print.
public static class Sheets
{
    public const string Class = "ZensarenSheet";

    // Paper sizes in millimetres, landscape: ISO 216, multiples of ISO sheets, and the US
    // letter, tabloid and architectural sizes.
    public static readonly Dictionary<string, (double W, double H)> Papers = new()
    {
        ["A0"] = (1189, 841),
        ["A1"] = (841, 594),
        ["A2"] = (594, 420),
        ["A3"] = (420, 297),
        ["A4"] = (297, 210),
        ["A0x2"] = (1682, 1189),
        ["A1x3"] = (1783, 841),
        ["A2x3"] = (1261, 594),
        ["A3x3"] = (891, 420),
        ["A3x4"] = (1189, 420),
        ["A4x3"] = (630, 297),
        ["Letter"] = (279.4, 215.9),
        ["Tabloid"] = (431.8, 279.4),
        ["ARCH D"] = (914.4, 609.6),
        ["ARCH E"] = (1219.2, 914.4),
    };

    // A custom paper size: width and height set on the sheet, in millimetres. The bounds keep
    // a mistyped paper between 10 cm and 5 m across.
    public const string Custom = "custom";
    public static readonly string[] PaperChoices = Papers.Keys.Concat([Custom]).ToArray();
    const double MinPaper = 100, MaxPaper = 5000;

    // Standard drawing scales, 1:n.
    public static readonly int[] Scales = [1, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000];

    // The paper's margin, the standard title block's size and the pen widths, in millimetres.
    public const double Margin = 10;
    public static readonly (double W, double H) TitleBlock = (180, 50);
    const double FramePen = 0.5;
    const double RulePen = 0.25;

    static string CheckPaper(string paper)
    {
        if (paper != Custom && !Papers.ContainsKey(paper))
            throw new CommandException($"A sheet's paper is one of {string.Join(", ", PaperChoices)}.");
        return paper;
    }

    static void CustomSize(JsonObject attrs, JsonObject a)
    {
        // A missing width or height defaults to 1000 by 700 mm, and any value is held between 100
        // mm and 5 m.
        double Size(string k, double d) => Math.Clamp(Json.Number(a[k]) ?? d, MinPaper, MaxPaper);
        attrs["paperWidth"] = Size("paperWidth", 1000);
        attrs["paperHeight"] = Size("paperHeight", 700);
    }

    // The paper's size in millimetres, the way the sheet is held: portrait turns it.
    public static (double W, double H) PaperOf(Entity sheet)
    {
        // A custom paper takes its width and height as given; orientation does not turn it.
        if (sheet.Str("paper") == Custom)
            return (Math.Clamp(sheet.NumOrNull("paperWidth") ?? 1000, MinPaper, MaxPaper),
                Math.Clamp(sheet.NumOrNull("paperHeight") ?? 700, MinPaper, MaxPaper));
        // An unknown or missing paper reads as A1.
        var (w, h) = Papers.GetValueOrDefault(sheet.Str("paper") ?? "A1", Papers["A1"]);
        return sheet.Str("orientation") == "portrait" ? (h, w) : (w, h);
    }

    public static List<SheetViewport> Viewports(Entity sheet) =>
        (sheet.Attrs["viewports"] as JsonArray)?.Select(SheetViewport.From).OfType<SheetViewport>().ToList() ?? [];

    // The size a view takes on the sheet from its scale: at 1:scale a model metre is
    // 1000/scale paper millimetres, with 20 mm of headroom and at least 40 × 30 mm.
    public static (double W, double H) Fit((Vec2 Min, Vec2 Max) bounds, double scale)
    {
        var k = 1000 / scale;
        // At least 40 by 30 mm. For example, a view 2 m wide at 1:50 is 2 × 20 + 20 = 60 mm
        // across.
        return (Math.Max(40, (bounds.Max.X - bounds.Min.X) * k + 20), Math.Max(30, (bounds.Max.Y - bounds.Min.Y) * k + 20));
    }

    static Entity? BoundaryOf(IModelView m, SheetViewport vp)
    {
        var b = vp.Boundary is { } id ? m.Get(id) : null;
        // A boundary id that names another class or another view's boundary is ignored, and the
        // view draws uncropped.
        return b is { Class: "ZensarenViewBoundary" } && b.Str("viewId") == vp.ViewId ? b : null;
    }

    // Where the frame's usable window lies, in paper millimetres: the margins and the strip
    // left for the title block.
    public static (double W, double H) FrameSize(Entity sheet)
    {
        var (pw, ph) = PaperOf(sheet);
        // Four millimetres of slack beyond the margins. For example, A1 landscape gives 841 − 20 −
        // 4 = 817 by 594 − 20 − 50 − 4 = 520 mm.
        return (pw - 2 * Margin - 4, ph - 2 * Margin - TitleBlock.H - 4);
    }

    // With a title-block template: the template's frame, less the block's height.
    public static (double W, double H) FrameSize(IModelView m, Entity sheet)
    {
        if (TitleBlocks.TemplateOf(m, sheet) == null) return FrameSize(sheet);
        var l = TitleBlocks.Layout(m, sheet);
        return (l.Frame.R - l.Frame.L - 4, l.Frame.T - l.Frame.B - (l.Block.T - l.Block.B) - 4);
    }

    // Where each viewport of a sheet lands on its paper and what it draws — the single
    // source behind composing and the drawing query. Geometry only; titles and marks are
    // the page's.
    public static List<Placement> Place(IQueryContext q, Entity sheet)
    {
        var list = new List<Placement>();
        foreach (var vp in Viewports(sheet))
        {
            var other = q.Model.Get(vp.ViewId);
            // Content drawn by a provider comes page by page, each page its own size.
            ISheetContent? provider = other == null ? null
                : q.Services.All<ISheetContent>().FirstOrDefault(c => c.Handles(other));
            if (provider != null)
            {
                var (fw, fh) = FrameSize(q.Model, sheet);
                // A provider's width is the viewport's own, kept between 60 mm and the frame's
                // width; zero or a negative width takes the whole frame.
                var width = vp.Width > 0 ? Math.Max(60, Math.Min(vp.Width, fw)) : fw;
                var pages = provider.Pages(q, other!, width, fh);
                // A page past the content's last is an empty placeholder, not a crash.
                var offSheet = vp.Page - 1 >= pages.Count;
                const double HeadroomPt = 40;
                // A page number past the provider's last page still gets a placement: a 40 by 10
                // mm box with no pens, so the viewport stays selectable instead of failing.
                var (cw, ch, pens) = offSheet ? (HeadroomPt, Margin, new List<Pen>()) : pages[vp.Page - 1];
                // The placed width is never less than the viewport's asked width, even when the
                // page is narrower.
                var pw = Math.Max(cw, vp.Width > 0 ? vp.Width : 0);
                var x0 = vp.X - pw / 2;
                var y0 = vp.Y - ch / 2;
                // The page's pens are in paper millimetres already: they only move to the
                // viewport's corner.
                list.Add(new Placement(vp, other!,
                    new Views.Rendered(pens, [], null, 1000, "content", null, [], null, null, null, null),
                    x0, y0, x0 + pw, y0 + ch, p => new Vec2(p.X + x0, p.Y + y0), Content: true, Pages: pages.Count));
                continue;
            }
            var ent = Views.Find(q.Model, vp.ViewId);
            if (ent is null) continue;
            var r = Views.Render(q, ent);
            // Paper millimetres per model metre: at 1:50 a metre is 20 mm, at 1:100 it is 10 mm.
            var k = 1000 / r.Scale;
            var turn = Views.Turn(q.Model, ent);
            // The frame follows the plan: a turned view's box is the rotated geometry.
            var box = turn == 0 ? r.Bounds : Drawing.Views.Turning.Bounds(r.Pens, turn);
            // An explicit width and height win; else the turned box is fitted to the scale; a view
            // with no bounds gets 120 by 80 mm. For example, a box 10 m by 6 m at 1:100 fits to
            // 120 by 80 mm, headroom included.
            var (w, h) = vp.Width > 0 && vp.Height > 0 ? (vp.Width, vp.Height) : box is { } fitted ? Fit(fitted, r.Scale) : (120d, 80d);
            // Without a stored centre, the box's middle is turned back by the view's turn, so
            // turning it forward again at the transform below lands it on the viewport's point.
            var center = vp.Center ?? Drawing.Views.Turning.Turn(((box?.Min ?? new Vec2(0, 0)) + (box?.Max ?? new Vec2(0, 0))) * 0.5, -turn);
            // An active crop sizes the viewport: the annotation box when the crop has one,
            // else the model box grown to the picture's extent.
            if (vp.Width <= 0 || vp.Height <= 0)
                if (ViewCrops.ActiveOf(q.Model, ent, r.Scale) is { } crop)
                {
                    var (lo, hi) = crop.Annotations ?? crop.Model;
                    // With no annotation box, the model crop is grown to cover everything the view
                    // draws, so nothing drawn outside the model box is cut away.
                    if (crop.Annotations is null && Drawing.Views.Turning.Bounds(r.Pens, turn) is { } ab)
                    {
                        lo = new Vec2(Math.Min(lo.X, ab.Min.X), Math.Min(lo.Y, ab.Min.Y));
                        hi = new Vec2(Math.Max(hi.X, ab.Max.X), Math.Max(hi.Y, ab.Max.Y));
                    }
                    (w, h) = ((hi.X - lo.X) * k, (hi.Y - lo.Y) * k);
                    center = vp.Center ?? crop.World((lo + hi) * 0.5);
                }
            // A boundary crop: the viewport takes the boundary's size, turned with the plan,
            // and centres on it.
            var bnd = BoundaryOf(q.Model, vp);
            if (bnd is not null)
            {
                var (lo, hi) = ViewBoundaries.Box(bnd);
                var pts = new[] { lo, new Vec2(hi.X, lo.Y), hi, new Vec2(lo.X, hi.Y) }.Select(p => Drawing.Views.Turning.Turn(p, turn)).ToList();
                w = (pts.Max(p => p.X) - pts.Min(p => p.X)) * k;
                h = (pts.Max(p => p.Y) - pts.Min(p => p.Y)) * k;
                center = (lo + hi) * 0.5;
            }
            // The centre is turned once here, so each point below only has to be turned and
            // offset.
            var tc = Drawing.Views.Turning.Turn(center, turn);
            list.Add(new Placement(vp, ent, r, vp.X - w / 2, vp.Y - h / 2, vp.X + w / 2, vp.Y + h / 2,
                p =>
                {
                    // Paper y runs opposite to model y, hence the subtraction on the Y axis.
                    var c = Drawing.Views.Turning.Turn(p, turn) - tc;
                    return new Vec2(vp.X + c.X * k, vp.Y - c.Y * k);
                }) with
            { Middle = center, Boundary = bnd, Turn = turn });
        }
        return list;
    }

    // Liang–Barsky against one axis-aligned box; mutates the ends in place.
    internal static bool ClipSegment(ref Vec2 a, ref Vec2 b, double x0, double y0, double x1, double y1)
    {
        double t0 = 0, t1 = 1;
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        foreach (var (p, q) in new[] { (-dx, a.X - x0), (dx, x1 - a.X), (-dy, a.Y - y0), (dy, y1 - a.Y) })
        {
            // A segment parallel to this edge: it is kept only if it lies on the inner side.
            if (Math.Abs(p) < 1e-15)
            {
                if (q < 0) return false;    // Parallel and outside.
                continue;
            }
            var r = q / p;
            // A negative p means the line enters across this edge and raises the start; a positive
            // p means it leaves and lowers the end. Once the start passes the end, nothing is
            // inside.
            if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
        }
        (a, b) = (new Vec2(a.X + dx * t0, a.Y + dy * t0), new Vec2(a.X + dx * t1, a.Y + dy * t1));
        return true;
    }

    // A ring clipped against the same box. The ring is already in paper space.
    internal static List<Vec2>? ClipLoop(IReadOnlyList<Vec2> loop, double x0, double y0, double x1, double y1) =>
        Polygon2.ClipBox(loop, x0, y0, x1, y1, 0);

    public static Pen? ClipToBox(Pen pen, Func<Vec2, Vec2> toPaper, double x0, double y0, double x1, double y1, string? viewport = null, double turnDeg = 0, double unitsPerMm = 0)
    {
        var dst = new Pen(pen.Layer, pen.Stroke, pen.Width, pen.Fill, pen.Dash) { Viewport = viewport };
        foreach (var (a, b) in pen.Segments)
        {
            var p1 = toPaper(a);
            var p2 = toPaper(b);
            if (ClipSegment(ref p1, ref p2, x0, y0, x1, y1))
                dst.Segments.Add((p1, p2));
        }
        // Curves are not cut: they are carried whole, and only when some straight segment of the
        // pen survived.
        if (dst.Segments.Count > 0)
            dst.Curves.AddRange(pen.Curves.Select(c => c.Map(toPaper)));
        foreach (var loop in pen.Loops)
        {
            var clipped = ClipLoop([.. loop.Select(toPaper)], x0, y0, x1, y1);
            // A clipped ring of fewer than three points has no area and is dropped.
            if (clipped is { Count: >= 3 })
                dst.Loops.Add(clipped);
        }
        // A text is upright on the sheet, whatever the view's turn; it is kept when its
        // anchor lies inside the box.
        foreach (var t in pen.Texts)
        {
            var u = Drawing.Views.Turning.Upright(t, turnDeg, unitsPerMm);
            var p = toPaper(u.At);
            // Text is kept or dropped whole by its anchor alone, so a label anchored inside may
            // run past the box.
            if (p.X < x0 || p.X > x1 || p.Y < y0 || p.Y > y1) continue;
            dst.Texts.Add(u with { At = p });
        }
        // `record with` keeps each image's source; only its corners move to the paper.
        foreach (var img in pen.Images)
            dst.Images.Add(img with { Corners = [.. img.Corners.Select(toPaper)] });
        // Images are not cut like segments, so they carry the viewport's box as their clip.
        if (dst.Images.Count > 0) dst.Clip = (x0, y0, x1, y1);
        // Null when nothing survives, so the page gains no empty pens.
        return dst.Segments.Count + dst.Loops.Count + dst.Texts.Count + dst.Images.Count > 0 ? dst : null;
    }

    // Compose a sheet's page: each viewport's pens clipped to its box, view titles, sheet
    // symbols, the title block and revision table, then the sheet's own annotations.
    // `annotations` false leaves those annotations out.
    public static PaperPage Compose(IQueryContext q, Entity sheet, List<Placement>? placed = null, Issuing? issuing = null, bool annotations = true)
    {
        if (issuing is not null)
        {
            var attrs = sheet.CloneAttrs();
            // The issue's revision and status print in the title block.
            var stamped = attrs["titleBlock"] as JsonObject is { } from ? (JsonObject)from.DeepClone() : new JsonObject();
            stamped["revision"] = issuing.Revision;
            stamped["status"] = issuing.Status;
            attrs["titleBlock"] = stamped;
            sheet = sheet.With(attrs: attrs);
        }
        var (pw, ph) = PaperOf(sheet);
        var pens = new List<Pen>();
        var placements = placed ?? Place(q, sheet);
        foreach (var p in placements)
            foreach (var raw in p.Drawing.Pens)
                if (ClipToBox(raw, p.ToPaper, p.X0, p.Y0, p.X1, p.Y1, p.Viewport.Id,
                    p.Turn * 180 / Math.PI, p.Drawing.Scale / 1000) is { } pp)
                    pens.Add(pp);

        var frame = new Pen("FRAME", "#000000", FramePen);

        void Rect(Pen p, double x0, double y0, double x1, double y1) =>
            p.Segments.AddRange(new[] {
                    (new Vec2(x0, y0), new Vec2(x1, y0)), (new Vec2(x1, y0), new Vec2(x1, y1)),
                    (new Vec2(x1, y1), new Vec2(x0, y1)), (new Vec2(x0, y1), new Vec2(x0, y0)) });
        var rules = new Pen("TITLE", "#000000", RulePen);
        var text = new Pen("TEXT", "#000000", 0);
        var template = TitleBlocks.TemplateOf(q.Model, sheet);
        // Without a template the frame is the paper less its margin; a template draws its own.
        if (template is null) Rect(frame, Margin, Margin, pw - Margin, ph - Margin);
        // Provider content carries no view title or scale.
        foreach (var p in placements.Where(x => !x.Content))
        {
            // The view's title: a symbol in the view-title slot, drawn at the viewport's
            // corner with the view's name and scale; without one, the name, a rule and the
            // scale just below the viewport.
            var title = SymbolSlots.SymbolFor(q.Model, "viewTitle", p.View);
            if (title is not null)
            {
                foreach (var pen in SymbolSlots.SheetPens(q, title, new Vec2(p.X0, p.Y1), p.View,
                    SymbolSlots.MarkTokens(q.Model, p.View,
                        key => key is "view.name" or "mark.name"
                            ? (true, p.Boundary is null ? p.View.Name : p.View.Name + " · " + p.Boundary.Name)
                            : key is "view.scale" or "mark.scale"
                                ? (true, $"1:{p.Drawing.Scale:0}") : (false, null))))
                {
                    pen.Viewport = p.Viewport.Id;
                    pens.Add(pen);
                }
            }
            else
            {
                // The fallback title sits 7 mm past the viewport's Y1 edge, at its X0 corner.
                var ty = p.Y1 + 7;
                var tp = new Pen("TEXT", "#000000", 0) { Viewport = p.Viewport.Id };
                var tr = new Pen("TITLE", "#000000", RulePen) { Viewport = p.Viewport.Id };
                var label = p.Boundary is null ? p.View.Name : $"{p.View.Name} · {p.Boundary.Name}";
                tp.Texts.Add(new PenText(new Vec2(p.X0, ty), label, 3.5, 0, "start", "bottom", true));
                var w = Drawing.TextMeasure.Width(label, 3.5, null, true);
                // The rule under the name runs at least 34 mm, and 4 mm past a longer name.
                tr.Segments.Add((new Vec2(p.X0, ty + 1.5), new Vec2(p.X0 + Math.Max(w, 30) + 4, ty + 1.5)));
                // The scale follows the name with a 4 mm gap.
                tp.Texts.Add(new PenText(new Vec2(p.X0 + w + 4, ty), $"1:{p.Drawing.Scale:0}", 2.5, 0, "start", "bottom"));
                pens.AddRange([tr, tp]);
            }
        }
        // Symbols placed on the sheet itself.
        pens.AddRange(Symbols.SheetPens(q, sheet, placements));
        if (template is not null)
        {
            // A title-block template draws the block itself.
            var layout = TitleBlocks.Layout((pw, ph), template);
            TitleBlocks.Draw(q, sheet, template, layout, placements, issuing, pens, null);
            if (annotations) pens.AddRange(PaperViews.PrintPens(q, sheet, placements));
            return new PaperPage(pw, ph, pens, sheet.Name, DraftingResources.Book(q.Model).LineCap);
        }
        var (bw, bh) = TitleBlock;
        // The standard block sits in the corner at the high x and high y, inside the margin.
        var bx0 = pw - Margin - bw;
        var by0 = ph - Margin - bh;
        var (bx1, by1) = (pw - Margin, ph - Margin);
        Rect(frame, bx0, by0, bx1, by1);
        // Rules at 20 and 35 mm split the block into project, sheet and the cell row.
        rules.Segments.Add((new Vec2(bx0, by0 + 20), new Vec2(bx1, by0 + 20)));
        rules.Segments.Add((new Vec2(bx0, by0 + 35), new Vec2(bx1, by0 + 35)));
        // Four dividers make five equal cells of the cell row, 36 mm each for the 180 mm block.
        for (var i = 1; i < 5; i++) rules.Segments.Add((new Vec2(bx0 + i * bw / 5, by0 + 35), new Vec2(bx0 + i * bw / 5, by1)));
        var tb = sheet.Attrs["titleBlock"] as JsonObject;
        string Ruled(string k, string fallback = "") =>
            (string?)tb?[k] is { Length: > 0 } s ? s : fallback;
        text.Texts.Add(new PenText(new Vec2(bx0 + 3, by0 + 4.5), ZaltanorLocale.L("PROJECT"), 1.8, 0, "start", "bottom"));
        text.Texts.Add(new PenText(new Vec2(bx0 + 3, by0 + 15), Ruled("project", ProjectName(q)), 5, 0, "start", "bottom", true));
        text.Texts.Add(new PenText(new Vec2(bx0 + 3, by0 + 24.5), ZaltanorLocale.L("SHEET"), 1.8, 0, "start", "bottom"));
        text.Texts.Add(new PenText(new Vec2(bx0 + 3, by0 + 32), sheet.Name, 4, 0, "start", "bottom", true));
        // Revision and status columns, where the issue stamps its values.
        var revX = bx0 + bw - 54;
        var stX = bx0 + bw - 27;
        rules.Segments.Add((new Vec2(revX, by0 + 20), new Vec2(revX, by0 + 35)));
        rules.Segments.Add((new Vec2(stX, by0 + 20), new Vec2(stX, by0 + 35)));
        text.Texts.Add(new PenText(new Vec2(revX + 3, by0 + 24.5), ZaltanorLocale.L("REV"), 1.8, 0, "start", "bottom"));
        text.Texts.Add(new PenText(new Vec2(revX + 3, by0 + 32), Ruled("revision", "—"), 4, 0, "start", "bottom", true));
        text.Texts.Add(new PenText(new Vec2(stX + 3, by0 + 24.5), ZaltanorLocale.L("STATUS"), 1.8, 0, "start", "bottom"));
        text.Texts.Add(new PenText(new Vec2(stX + 3, by0 + 32), Ruled("status", "—"), 4, 0, "start", "bottom", true));

        // Every distinct view scale, smallest first, e.g. "1:20, 1:50, 1:100"; content placements
        // have no scale.
        var scales = placements.Where(p => !p.Content).Select(p => p.Drawing.Scale)
            .Distinct().OrderBy(x => x).Select(s => $"1:{s:0}").ToList();
        // Five cells, one per column of the cell row; the loop below relies on exactly five.
        var cells = new[] { (ZaltanorLocale.L("NUMBER"), sheet.Str("number") ?? ""), (ZaltanorLocale.L("SCALE"), scales.Count == 0 ? "—" : string.Join(", ", scales)),
            (ZaltanorLocale.L("DATE"), Ruled("date", Drawing.DrawingDates.Format(DraftingResources.Book(q.Model), DateTime.Now))),
            (ZaltanorLocale.L("DRAWN BY"), Ruled("drawnBy", ProjectInfo.Get(q.Model, "author") ?? "")),
            (ZaltanorLocale.L("CHECKED BY"), Ruled("checkedBy", ProjectInfo.Get(q.Model, "checkedBy") ?? "")) };
        for (var i = 0; i < 5; i++)
        {
            var x = bx0 + i * bw / 5 + 3;
            text.Texts.Add(new PenText(new Vec2(x, by0 + 39.5), cells[i].Item1, 1.8, 0, "start", "bottom"));
            // The first cell, the sheet number, prints larger and bold.
            text.Texts.Add(new PenText(new Vec2(x, by0 + 46.5), cells[i].Item2, i == 0 ? 4 : 3, 0, "start", "bottom", i == 0));
        }
        RevisionTable(RevisionRows(q.Model, sheet, issuing), frame, rules, text, bx0, by0, bw);
        pens.AddRange([frame, rules, text]);

        if (annotations) pens.AddRange(PaperViews.PrintPens(q, sheet, placements));
        return new PaperPage(pw, ph, pens, sheet.Name, DraftingResources.Book(q.Model).LineCap);
    }

    // The issue history: one row per issue of the sheet, oldest first; the issue in hand,
    // when given, is added after the newest. Dates in the drafting book's format.
    public static List<(string Rev, string Date, string Status, string Name)> RevisionRows(IModelView m, Entity sheet, Issuing? issuing)
    {
        var rows = Cde.CdeIssues.OfSheet(m, sheet.Id)
            .Select(i => (i.Revision, i.At, i.Status, i.Name)).ToList();
        if (issuing is not null) rows.Add((issuing.Revision, issuing.At, issuing.Status, issuing.Name));
        // Parsed dates are read culture-invariant and taken to UTC before formatting; a date that
        // does not parse prints as stored.
        return rows.Select(it => (it.Revision,
            DateTime.TryParse(it.At, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var at)
                ? Drawing.DrawingDates.Format(DraftingResources.Book(m), at) : it.At,
            it.Status, it.Name)).ToList();
    }

    // The revision table above the title block: a head row, then one five-millimetre row
    // per issue, the table growing upward as issues are added.
    internal static void RevisionTable(IReadOnlyList<(string Rev, string Date, string Status, string Name)> issues, Pen frame, Pen rules,
        Pen text, double bx0, double by0, double bw)
    {
        if (issues.Count == 0) return;
        // For example, three issues put the table's edge 20 mm out from the block: a head row and
        // three rows of 5 mm.
        var bottom = by0 - (issues.Count + 1) * 5;   // The table's far edge: five millimetres a row.
        frame.Segments.AddRange([(new Vec2(bx0, bottom), new Vec2(bx0 + bw, bottom)), (new Vec2(bx0, bottom), new Vec2(bx0, by0)), (new Vec2(bx0 + bw, bottom), new Vec2(bx0 + bw, by0))]);
        var cols = new[] { bx0 + 3, bx0 + 18, bx0 + 42, bx0 + 60 };   // Rev, date, status, name.
        void Row(double y, string rev, string date, string status, string name, bool head)
        {
            text.Texts.Add(new PenText(new Vec2(cols[0], y), rev, head ? 1.8 : 2.5, 0, "start", "bottom", !head));
            text.Texts.Add(new PenText(new Vec2(cols[1], y), date, head ? 1.8 : 2.5, 0, "start", "bottom"));
            text.Texts.Add(new PenText(new Vec2(cols[2], y), status, head ? 1.8 : 2.5, 0, "start", "bottom"));
            text.Texts.Add(new PenText(new Vec2(cols[3], y), name, head ? 1.8 : 2.5, 0, "start", "bottom"));
        }
        // The head row, ruled off from the issues below it.
        Row(bottom + 5 - 1.3, "REV", "DATE", "STATUS", "DESCRIPTION", true);
        rules.Segments.Add((new Vec2(bx0, bottom + 5), new Vec2(bx0 + bw, bottom + 5)));
        for (var i = 0; i < issues.Count; i++)
        {
            var ix = issues[i];
            Row(bottom + (i + 2) * 5 - 1.3, ix.Rev, ix.Date, ix.Status, ix.Name, false);
        }
    }

    // What is wrong with a placement: it lies outside the frame, or over the title block.
    public static List<string> Problems(Entity sheet, Placement p) => Problems(TitleBlocks.Layout(PaperOf(sheet), null), p);

    // The same against the sheet's own layout, its template's when it has one.
    public static List<string> Problems(IModelView m, Entity sheet, Placement p) =>
        Problems(TitleBlocks.Layout(m, sheet), p);

    static List<string> Problems(TitleBlocks.SheetLayout l, Placement p)
    {
        var (flx, fby, ftx, fty) = l.Frame;
        var (bx0, by0, bx1, by1) = l.Block;
        var problems = new List<string>();
        // Half a millimetre of tolerance either way, so an edge set on the frame is not flagged.
        if (p.X0 < flx - .5 || p.Y0 < fby - .5 || p.X1 > ftx + .5 || p.Y1 > fty + .5) problems.Add("outside");
        // An overlap counts only past half a millimetre, so a viewport touching the block is
        // clear.
        if (p.X1 > bx0 + .5 && p.X0 < bx1 - .5 && p.Y1 > by0 + .5 && p.Y0 < by1 - .5) problems.Add("titleBlock");
        return problems;
    }

    // The project name: the project's own, unless it is the stock "Project"; else the
    // document's title; else a default.
    public static string ProjectName(IQueryContext q)
    {
        var named = Spatial.Project(q.Model)?.Name;
        return named is { Length: > 0 } && named.Trim() != "Project" ? named.Trim()
            : q.Title is { Length: > 0 } t ? t
            : ZaltanorLocale.Thai ? "โครงการ" : named is { Length: > 0 } ? named : "Project";
    }

    // What a sheet draws, as a hash: the composed pens that belong to its viewports, and
    // every annotation the sheet owns, with the definition of each placed symbol. The
    // title block and the sheet's name are not stamped.
    public static string DrawingHash(IQueryContext q, Entity sheet)
    {
        var sb = new StringBuilder();
        // Only viewport pens are hashed, so title-block text and the sheet's name do not change
        // the hash.
        foreach (var pen in Compose(q, sheet).Pens.Where(p => p.Viewport is not null))
            sb.Append(pen.ToJson().ToJsonString()).Append('\n');
        // Ordinal order by id keeps the hash the same for the same annotations.
        foreach (var a in PaperViews.Owned(q.Model, sheet.Id).OrderBy(x => x.Id, StringComparer.Ordinal))
        {
            sb.Append("paper ").Append(a.Class).Append(' ').Append(a.PredefinedType).Append(' ').Append(a.Id)
              .Append(' ').Append(a.Attrs.ToJsonString()).Append('\n');
            // A placed symbol's definition is hashed too, so editing the definition changes the
            // sheet's hash.
            if (a.PredefinedType == "SYMBOL" && q.Model.Get(a.Str("symbolId") ?? "") is { } def)
                sb.Append("symbol ").Append(def.Attrs.ToJsonString()).Append('\n');
        }
        return Cde.CdeTransmittal.Sha256(sb.ToString());
    }

    // One sheet's page as JSON: the paper, the frame and title-block boxes, the template,
    // the pens, and each viewport with its box, scale and warnings.
    internal static JsonObject PageJson(IModelView m, PaperPage page, Entity sheet, List<Placement> placements)
    {
        var (W, H) = (page.W, page.H);
        var layout = TitleBlocks.Layout(m, sheet);
        return new JsonObject
        {
            ["w"] = W,
            ["h"] = H,
            ["frame"] = new JsonArray(layout.Frame.L, layout.Frame.B, layout.Frame.R, layout.Frame.T),
            ["titleBlock"] = new JsonArray(layout.Block.L, layout.Block.B, layout.Block.R, layout.Block.T),
            ["titleBlockId"] = TitleBlocks.AssignedId(m, sheet),
            ["titleBlockName"] = TitleBlocks.NameOf(m, TitleBlocks.AssignedId(m, sheet)),
            ["pens"] = new JsonArray(page.Pens.Select(p => (JsonNode)p.ToJson()).ToArray()),
            ["viewports"] = new JsonArray(placements.Select(p => (JsonNode)new JsonObject
            {
                ["id"] = p.Viewport.Id,
                ["viewId"] = p.Viewport.ViewId,
                ["x0"] = p.X0, ["y0"] = p.Y0, ["x1"] = p.X1, ["y1"] = p.Y1,
                ["scale"] = p.Drawing.Scale,
                ["content"] = p.Content,
                ["page"] = p.Viewport.Page, ["pages"] = p.Pages,   // Of how many.
                ["width"] = p.Viewport.Width,
                ["pinned"] = p.Viewport.Pinned,
                ["boundary"] = p.Boundary?.Id, ["boundaryName"] = p.Boundary?.Name,
                ["name"] = p.View.Name,
                ["cx"] = p.Middle.X, ["cy"] = p.Middle.Y,
                ["warnings"] = new JsonArray(Problems(m, sheet, p).Select(w => (JsonNode)w).ToArray()),
            }).ToArray()),
        };
    }

    // Issue the sheet set: one PDF of the given sheets in order, each page composed as for
    // any other output.
    public static byte[] Pdf(IQueryContext q, IEnumerable<Entity> sheets, Issuing? issuing = null) =>
        PdfWriter.Write(sheets.Select(s => Compose(q, s, issuing: issuing)).ToList(), ImageOf(q));

    // The bytes of an image entity, for the images a page embeds.
    public static Func<string, byte[]?> ImageOf(IQueryContext q) => id =>
        q.Model.Get(id) is { Class: "ZensarenImage" } im ? Images.Bytes(im) : null;

    // One sheet as a DXF, laid out exactly as its composed page.
    public static byte[] Dxf(IQueryContext q, Entity sheet, Issuing? issuing = null) =>
        DxfWriter.Page(Compose(q, sheet, issuing: issuing), "Zensaren · " + sheet.Str("number") + " " + sheet.Name);

    static Entity Require(IModelView m, string? id)
    {
        var e = m.Get(id ?? "");
        // Any entity that is not a sheet is refused as if it did not exist.
        return e is { Class: Class } ? e : throw new CommandException("There is no such sheet.");
    }

    static (List<SheetViewport> Vps, int I, Placement P) Placed(ICommandContext ctx, Entity sheet, string? viewportId)
    {
        var vps = Viewports(sheet);
        var i = vps.FindIndex(v => v.Id == viewportId);
        if (i < 0) throw new CommandException("The sheet has no such view.");
        // A pinned view is refused before the placement is computed.
        if (vps[i].Pinned) throw new CommandException("The view is pinned to the sheet: unpin it first.");
        var p = Place(ctx.Query, sheet).FirstOrDefault(q => q.Viewport.Id == viewportId)
            ?? throw new CommandException("The view does not draw.");
        // A provider's page has a width but no model scale to crop or pan by.
        if (p.Content) throw new CommandException("A schedule is set by its width.");
        return (vps, i, p);
    }

    // Place a view at a scale of its own: a copy of the view at that scale, showing the part
    // drawn on the placed one, placed on the same sheet in one step.
    public static JsonObject PlaceAtScale(ICommandContext ctx, JsonObject a)
    {
        var scale = Json.Number(a["scale"]) ?? throw new CommandException("Give the scale.");
        // Scales are 1:1 to 1:10000; fractional scales are allowed.
        if (scale < 1 || scale > 10000) throw new CommandException("A scale is 1:1 to 1:10000.");
        // By the placement given, or by the view's first placement on any sheet.
        Entity sheet;
        string vpId;
        if ((string?)a["viewportId"] is { } given) { sheet = Require(ctx.Model, (string?)a["id"]); vpId = given; }
        else
        {
            var viewId = (string?)a["viewId"] ?? throw new CommandException("Which view?");
            var hit = ctx.Model.OfClass(Class).SelectMany(s => Viewports(s).Where(v => v.ViewId == viewId)
                .Select(v => (S: s, V: v))).FirstOrDefault();
            if (hit.S is null) throw new CommandException("The view is on no sheet: place it on one first.");
            (sheet, vpId) = (hit.S, hit.V.Id);
        }
        var now = Place(ctx.Query, sheet).FirstOrDefault(p => p.Viewport.Id == vpId)
            ?? throw new CommandException("The sheet has no such view.");
        if (now.Content) throw new CommandException("A schedule has no scale.");
        // The part to show, in paper millimetres, kept within the placement.
        var (x0, y0, x1, y1) = (Json.Number(a["x0"]) ?? now.X0, Json.Number(a["y0"]) ?? now.Y0, Json.Number(a["x1"]) ?? now.X1, Json.Number(a["y1"]) ?? now.Y1);
        // A box dragged in any direction is normalised first.
        if (x1 < x0) (x0, x1) = (x1, x0);
        if (y1 < y0) (y0, y1) = (y1, y0);
        (x0, y0, x1, y1) = (Math.Max(x0, now.X0), Math.Max(y0, now.Y0), Math.Min(x1, now.X1), Math.Min(y1, now.Y1));
        if (x1 - x0 < 1 || y1 - y0 < 1) throw new CommandException("Draw the part to show on the view.");
        // The model point under the part's centre, found from its offset from the viewport's
        // point.
        var middle = now.Middle + now.FromPaper((x0 + x1) / 2 - now.Viewport.X, (y0 + y1) / 2 - now.Viewport.Y);
        // The part's paper size scales by the ratio of scales. For example, a 30 mm part of a
        // 1:100 view shown at 1:20 is 30 × 5 = 150 mm.
        var ratio = now.Drawing.Scale / scale;
        var (w, h) = ((x1 - x0) * ratio, (y1 - y0) * ratio);
        // Ten millimetres on the paper is the least a placed part may be.
        if (w < Margin || h < Margin) throw new CommandException(string.Create(CultureInfo.InvariantCulture,
            $"At 1:{scale:0.##} the part would be under 10 mm across on the paper: draw a larger part, or a larger scale."));
        var m = Views.Find(ctx.Model, now.Viewport.ViewId)!;
        var stem = string.Create(CultureInfo.InvariantCulture, $"{m.Name} 1:{scale:0.##}");
        // A given name wins; a taken stem gets a copy name, so two views never share the same
        // scaled name.
        var name = (string?)a["name"] is { Length: > 0 } n ? n
            : ctx.Model.OfClass("ZensarenView").Any(v => v.Name == stem) ? Views.CopyName(ctx.Model, stem, "ZensarenView") : stem;
        // The new view, a copy of the placed one, at the asked scale.
        var target = Views.Duplicate(ctx, now.Viewport.ViewId, name, null, false).Item1;
        var at = target.CloneAttrs();
        at["scale"] = scale;
        ctx.Replace(target.With(attrs: at));
        // Where no place is said: the first clear seat beside the placed view — right,
        // left, above, below — inside the frame and off every other placement and the
        // title block; failing all, to its right.
        var (x, y) = (Json.Number(a["x"]), Json.Number(a["y"]));
        if (x is null || y is null)
        {
            var l = TitleBlocks.Layout(ctx.Model, sheet);
            var (flx, fby, ftx, fty) = l.Frame;
            List<(double X0, double Y0, double X1, double Y1)> taken =
                [.. Place(ctx.Query, sheet).Select(p => (p.X0, p.Y0, p.X1, p.Y1)), l.Block];
            bool Clear(double cx, double cy)
            {
                // The seat must lie wholly inside the frame.
                if (cx - w / 2 < flx || cx + w / 2 > ftx || cy - h / 2 < fby || cy + h / 2 > fty) return false;
                // Edges that only touch are not an overlap.
                return !taken.Any(t => cx - w / 2 < t.X1 && cx + w / 2 > t.X0 && cy - h / 2 < t.Y1 && cy + h / 2 > t.Y0);
            }
            (double X, double Y)[] seats =
            [
                (now.X1 + Margin + w / 2, Along(now.Viewport.Y, h / 2, fby, fty)),   // Right.
                (now.X0 - Margin - w / 2, Along(now.Viewport.Y, h / 2, fby, fty)),   // Left.
                (Along(now.Viewport.X, w / 2, flx, ftx), now.Y1 + Margin + h / 2),   // Above.
                (Along(now.Viewport.X, w / 2, flx, ftx), now.Y0 - Margin - h / 2),   // Below.
            ];
            // When no seat is clear the new view goes to the right regardless, possibly off the
            // frame or over another.
            var pick = seats.FirstOrDefault(s => Clear(s.X, s.Y), seats[0]);
            (x, y) = (x ?? pick.X, y ?? pick.Y);
        }
        // The upper bound is never below the lower, so a view wider than the frame clamps to its
        // low edge instead of throwing.
        static double Along(double c, double half, double lo, double hi) =>
            Math.Clamp(c, lo + half, Math.Max(lo + half, hi - half));
        var vps = Viewports(sheet);
        // Width, height and centre are set explicitly, so the copy shows just the chosen part
        // rather than refitting.
        var updated = new SheetViewport(ctx.NewId(), target.Id, x.Value, y.Value, w, h, middle, 1, null, false);
        vps.Add(updated);
        Write(ctx, sheet, vps);
        return new JsonObject { ["viewId"] = target.Id, ["viewportId"] = updated.Id, ["sheetId"] = sheet.Id };
    }

    // Set a view boundary's box, its corners rounded to six decimals.
    static void SetBoundary(ICommandContext ctx, Entity b, Vec2 min, Vec2 max)
    {
        var attrs = b.CloneAttrs();
        attrs["min"] = new JsonArray(Math.Round(min.X, 6), Math.Round(min.Y, 6));
        attrs["max"] = new JsonArray(Math.Round(max.X, 6), Math.Round(max.Y, 6));
        ctx.Replace(b.With(attrs: attrs));
    }

    static void Write(ICommandContext ctx, Entity sheet, List<SheetViewport> vps)
    {
        var attrs = sheet.CloneAttrs();
        attrs["viewports"] = new JsonArray(vps.Select(v => (JsonNode)v.ToJson()).ToArray());
        ctx.Replace(sheet.With(attrs: attrs));
    }

    // A new sheet with its viewports, each placing a view, on a paper of the list.
    public static Entity AddSheet(ICommandContext ctx, string name, string paper, bool portrait,
        IEnumerable<(string ViewId, double X, double Y, int Page)> views, string? discipline = null)
    {
        CheckPaper(paper);
        var id = ctx.NewId();
        var vps = views.Select(v => (JsonNode)new SheetViewport(ctx.NewId(), v.ViewId, v.X, v.Y, 0, 0, null, v.Page).ToJson()).ToArray();
        var ent = new Entity(id, Class, name, new JsonObject
        {
            ["number"] = NextNumber(ctx.Model),
            ["paper"] = paper,
            ["orientation"] = portrait ? "portrait" : "landscape",
            ["titleBlock"] = new JsonObject(),   // Empty = the standard fields; write only what differs.
            ["viewports"] = new JsonArray(vps),
        });
        if (discipline is not null) ent.Attrs["discipline"] = discipline;
        ctx.Add(ent);
        return ent;
    }

    // Place a view, or a page of content drawn by a provider, on a sheet and persist it. A
    // view, page and boundary stand on one sheet only.
    public static SheetViewport AddViewport(ICommandContext ctx, JsonObject a, Entity sheet)
    {
        var viewId = (string?)a["viewId"] ?? throw new CommandException("Which view?");
        // Pages count from one; a page below one is the first, as the stored form reads it.
        var page = Math.Max(1, (int)(Json.Number(a["page"]) ?? 1));
        var ent = ctx.Model.Get(viewId);
        // Any view, and any entity a sheet-content provider draws.
        var provider = ent is not null && ctx.Services.All<ISheetContent>().Any(c => c.Handles(ent));
        if (Views.Find(ctx.Model, viewId) is null && !provider) throw new CommandException("There is no such view.");
        // A sheet's paper is never a view to place.
        if (PaperViews.SheetIdOf(viewId) is not null) throw new CommandException("A sheet's paper is not a view to place.");
        // A boundary must belong to the view placed.
        var bid = (string?)a["boundaryId"] is { Length: > 0 } b ? b : null;
        if (bid is not null)
        {
            var bnd = ctx.Model.Get(bid);
            if (bnd is not { Class: "ZensarenViewBoundary" } || bnd.Str("viewId") != viewId)
                throw new CommandException("The view has no such boundary.");
        }
        // The same view, page and boundary together may stand on only one sheet; a different page
        // or boundary of the view may stand elsewhere.
        if (ctx.Model.OfClass(Class).FirstOrDefault(s => Viewports(s).Any(v => v.ViewId == viewId && v.Page == page && v.Boundary == bid)) is { } dup)
            throw new CommandException(bid is null ? $"The view is on sheet {dup.Str("number")} already." : $"That boundary of the view is on sheet {dup.Str("number")} already.");
        var (pw, ph) = PaperOf(sheet);
        var block = TitleBlocks.Layout(ctx.Model, sheet).Block;
        // By default the view is centred across the paper less the title block's width, and down
        // the paper's middle.
        var x = Json.Number(a["x"]) ?? (pw - (block.R - block.L)) / 2;
        var y = Json.Number(a["y"]) ?? ph / 2;
        // Provider content with no place said: its page sits at the frame's corner.
        if (provider && a["x"] is null && a["y"] is null)
        {
            var content = ctx.Services.All<ISheetContent>().First(c => c.Handles(ent!));
            var pages = content.Pages(ctx.Query, ent!, FrameSize(ctx.Model, sheet).W, FrameSize(ctx.Model, sheet).H);
            // A page past the content's last keeps the default place.
            if (pages is not null && page - 1 < pages.Count)
            {
                var (pgW, pgH, _) = pages[page - 1];
                (x, y) = (TitleBlocks.Layout(ctx.Model, sheet).Frame.L + 4 + pgW / 2,
                    TitleBlocks.Layout(ctx.Model, sheet).Frame.B + 4 + pgH / 2);
            }
        }
        // In Thai drawings a view with no place said takes the first clear seat for its fitted
        // size: the frame's middle, then between the frame and the title block, then left of
        // the block.
        if (ZaltanorLocale.Thai && !provider && a["x"] is null && a["y"] is null && Views.Find(ctx.Model, viewId) is { } view)
            try
            {
                var r = Views.Render(ctx.Query, view);
                if (r.Bounds is { } bounds)
                {
                    var (bw, bh) = Fit(bounds, r.Scale);
                    var fr = TitleBlocks.Layout(ctx.Model, sheet).Frame;
                    bool ClearOf(double cx, double cy) => cx - bw / 2 >= fr.L && cx + bw / 2 <= fr.R
                        && cy - bh / 2 >= fr.B && cy + bh / 2 <= fr.T
                        && (cx + bw / 2 <= block.L || cx - bw / 2 >= block.R
                            || cy + bh / 2 <= block.B || cy - bh / 2 >= block.T);
                    (double X, double Y)[] seats =
                    [
                        ((fr.L + fr.R) / 2, (fr.B + fr.T) / 2),
                        ((fr.L + fr.R) / 2, (fr.B + block.B) / 2),
                        ((fr.L + block.L) / 2, (fr.B + fr.T) / 2),
                    ];
                    foreach (var (cx, cy) in seats)
                        if (ClearOf(cx, cy)) { (x, y) = (cx, cy); break; }
                }
            }
            catch (Exception) { }
        var vp = new SheetViewport(ctx.NewId(), viewId, x, y, 0, 0, null, page, bid);
        var vps = Viewports(sheet);
        vps.Add(vp);
        Write(ctx, sheet, vps);
        return vp;
    }

    // The sheet's label: number then name.
    public static string Label(Entity sheet)
    {
        var n = sheet.Str("number");
        return n is { Length: > 0 } ? n + " · " + sheet.Name : sheet.Name;
    }

    // Which sheets place each view: every viewport scanned once.
    // `except` drops a sheet that is about to be deleted anyway.
    public static Dictionary<string, List<Entity>> PlacedOn(IModelView m, IReadOnlySet<string>? except = null)
    {
        var by = new Dictionary<string, List<Entity>>();
        foreach (var s in m.OfClass(Class))
        {
            if (except?.Contains(s.Id) == true) continue;
            foreach (var id in Viewports(s).Select(v => v.ViewId).Distinct())
                (by.TryGetValue(id, out var l) ? l : by[id] = []).Add(s);
        }
        return by;
    }

    // Deleting a placed view would leave its viewport pointing at nothing, so it is refused
    // with the sheets it stands on.
    public static void RefuseDeletingPlaced(IModelView m, IReadOnlySet<string> deleting)
    {
        var placed = PlacedOn(m, deleting);
        // Sheets being deleted in the same step do not count as holding a view.
        if (placed.Count == 0) return;
        var hits = new List<(string Name, List<Entity> Sheets)>();
        foreach (var id in deleting)
        {
            if (m.Get(id) is not { } ent) continue;
            if (placed.TryGetValue(id, out var l) ||
                ent.Class == "IfcBuildingStorey" && placed.TryGetValue("plan:" + id, out l))
                hits.Add((ent.Name, l!));
        }
        if (hits.Count == 0) return;
        if (hits.Count == 1)
        {
            var sheets = hits[0].Sheets;
            var which = sheets.Count == 1 ? "is on sheet " + Label(sheets[0]) + ": remove it from the sheet first, then delete it."
                : "is on sheets " + string.Join(", ", sheets.Select(Label)) + ": remove it from the sheets first, then delete it.";
            throw new CommandException($"„{hits[0].Name}” {which}");
        }
        var all = string.Join(", ", hits.SelectMany(h => h.Sheets).DistinctBy(s => s.Id).Select(s => s.Str("number") is { Length: > 0 } n ? n : s.Name));
        throw new CommandException($"{hits.Count} views are on sheets ({all}): remove them from the sheets first, then delete them. Nothing was deleted.");
    }

    // The next number for a new sheet: one past the highest number sharing the last
    // sheet's prefix, zero-padded alike ("A-101" → "A-102"); nothing to count on →
    // "<last>-2". The first sheet is "A-101".
    public static string NextNumber(IModelView m)
    {
        var nums = m.OfClass(Class).Select(s => s.Str("number")).OfType<string>().ToList();
        if (nums.Count == 0) return "A-101";
        var taken = new HashSet<string>(nums, StringComparer.OrdinalIgnoreCase);
        var last = nums[^1];
        var tail = SheetNumberTail(last);
        if (tail is { } t)
        {
            var (prefix, digits) = t;
            long? hi = null;
            foreach (var n in nums)
                if (SheetNumberTail(n) is { } nt && nt.Prefix == prefix && long.TryParse(nt.Digits, out var v))
                    hi = hi is null || v > hi.Value ? v : hi;
            // The search never wraps past the largest long.
            if (hi is { } high && high < long.MaxValue)
                for (var v = high + 1; v < long.MaxValue; v++)
                {
                    var candidate = prefix + v.ToString(CultureInfo.InvariantCulture).PadLeft(digits.Length, '0');
                    if (!taken.Contains(candidate)) return candidate;
                }
        }
        // Reached when the last number has no digit tail or no free number followed: "<last>-2",
        // then "-3", and so on.
        for (var i = 2; ; i++)
            if (!taken.Contains(last + "-" + i)) return last + "-" + i;
    }

    // The sheet number's tail: the run of digits at the end and whatever stands before it
    // (possibly nothing).
    internal static (string Prefix, string Digits)? SheetNumberTail(string n)
    {
        // The lazy prefix leaves the whole digit run to the tail: "A-101" gives "A-" and "101"; a
        // number without trailing digits gives null.
        var match = Regex.Match(n, @"^(.*?)(\d+)$");
        return match.Success ? (match.Groups[1].Value, match.Groups[2].Value) : null;
    }

    // The sheet class and its commands.
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Sheet",
            [
                new FieldDescriptor("number", "Number", "text"),
                new FieldDescriptor("paper", "Paper", "choice", null, null, PaperChoices),
                new FieldDescriptor("paperWidth", "Paper width (mm)", "number", MinPaper, MaxPaper, null, false, null,
                    FieldDescriptor.When("paper", [Custom])),
                new FieldDescriptor("paperHeight", "Paper height (mm)", "number", MinPaper, MaxPaper, null, false, null,
                    FieldDescriptor.When("paper", [Custom])),
                new FieldDescriptor("orientation", "Orientation", "choice", null, null, ["landscape", "portrait"], false, null,
                    FieldDescriptor.When("paper", ["!custom"])),
                new FieldDescriptor("discipline", "Discipline", "text"),
            ],
            "#555555", "view"));

        r.Command("sheet.create", "New sheet", (ctx, a) =>
        {
            var paper = CheckPaper((string?)a["paper"] ?? "A1");
            // The number given is kept; otherwise the scheme's next one.
            var number = ((string?)a["number"])?.Trim() is { Length: > 0 } n ? n : NextNumber(ctx.Model);
            var ent = new Entity(ctx.NewId(), Class, (string?)a["name"] ?? "Sheet", new JsonObject
            {
                ["number"] = number,
                ["paper"] = paper,
                ["orientation"] = (string?)a["orientation"] == "portrait" ? "portrait" : "landscape",
                ["titleBlock"] = new JsonObject(),   // Empty = the standard fields; write only what differs.
                ["viewports"] = new JsonArray(),
            });
            if ((string?)a["discipline"] is { Length: > 0 } d) ent.Attrs["discipline"] = d;   // Absent unless set.
            // Only a custom paper stores a width and height.
            if (paper == Custom) CustomSize(ent.Attrs, a);
            ctx.Add(ent);
            // A viewId places the new sheet's first view in the same step.
            return (string?)a["viewId"] is { Length: > 0 }
                ? new JsonObject { ["id"] = ent.Id, ["viewportId"] = AddViewport(ctx, a, ctx.Model.Get(ent.Id)!).Id }
                : new JsonObject { ["id"] = ent.Id };
        });

        // Duplicate the sheet: the copy takes the next number and none of the viewports; the
        // sheet's own annotations come along.
        r.Command("sheet.duplicate", "Duplicate sheet", (ctx, a) =>
        {
            var sheet = Require(ctx.Model, (string?)a["id"]);
            var attrs = sheet.CloneAttrs();
            attrs["number"] = NextNumber(ctx.Model);
            // The copy starts with no views, since a view stands on one sheet only.
            attrs["viewports"] = new JsonArray();
            var copy = new Entity(ctx.NewId(), Class,
                (string?)a["name"] is { Length: > 0 } n ? n : Views.CopyName(ctx.Model, sheet.Name, Class), attrs);
            ctx.Add(copy);
            PaperViews.Copy(ctx, sheet.Id, copy.Id);
            return new JsonObject { ["id"] = copy.Id };
        });

        // Title block fields, changed together in one edit: an empty value clears the
        // override and the sheet reads its default.
        r.Command("sheet.titleBlock", "Title block", (ctx, a) =>
        {
            var sheet = Require(ctx.Model, (string?)a["id"]);
            var attrs = sheet.CloneAttrs();
            var tb = attrs["titleBlock"] as JsonObject ?? new JsonObject();
            if (a["fields"] is JsonObject fields)
                foreach (var (k, v) in fields)
                {
                    var key = k;
                    var value = (string?)v;
                    // An empty or null value removes the field, so the sheet falls back to its
                    // default.
                    if (value is { Length: > 0 }) tb[key] = value;
                    else tb.Remove(key);
                }
            attrs["titleBlock"] = tb;
            ctx.Replace(sheet.With(attrs: attrs));
            return null;
        });

        r.Command("sheet.addViewport", "Place view", (ctx, a) =>
        {
            var sheet = Require(ctx.Model, (string?)a["id"]);
            return new JsonObject { ["viewportId"] = AddViewport(ctx, a, sheet).Id };
        });

        r.Command("sheet.updateViewport", "Move view", (ctx, a) =>
        {
            var sheet = Require(ctx.Model, (string?)a["id"]);
            var vps = Viewports(sheet);
            var i = vps.FindIndex(v => v.Id == (string?)a["viewportId"]);
            if (i < 0) throw new CommandException("The sheet has no such view.");
            var moving = a.ContainsKey("x") || a.ContainsKey("y") || a.ContainsKey("width") || a.ContainsKey("height") || a.ContainsKey("center");
            // A pinned view may move only when the same call unpins it.
            if (vps[i].Pinned && moving && (a["pinned"] is not JsonValue pinArg || !pinArg.TryGetValue<bool>(out var pin) || pin))
                throw new CommandException("The view is pinned to the sheet: unpin it to move it.");
            var cur = vps[i];
            var v = cur with
            {
                X = Json.Number(a["x"]) ?? cur.X,
                Y = Json.Number(a["y"]) ?? cur.Y,
                Width = Json.Number(a["width"]) ?? cur.Width,
                Height = Json.Number(a["height"]) ?? cur.Height,
                Center = a.ContainsKey("center") ? Args.TryPoint(a["center"]) : cur.Center,
                Pinned = (a["pinned"] as JsonValue)?.TryGetValue<bool>(out var pv) == true ? pv : cur.Pinned,
            };
            // The view's boundary crop: none keeps the picture the boundary gave, as a plain crop.
            if (a.ContainsKey("boundary"))
                if ((string?)a["boundary"] is { Length: > 0 } bid)
                {
                    var b = ctx.Model.Get(bid);
                    if (b is not { Class: "ZensarenViewBoundary" } || b.Str("viewId") != cur.ViewId)
                        throw new CommandException("The view has no such boundary.");
                    // The viewport itself is excluded, so reassigning its current boundary is not
                    // refused.
                    if (ctx.Model.OfClass(Class).Any(s => Viewports(s).Any(o => o.Id != cur.Id && o.ViewId == cur.ViewId && o.Page == cur.Page && o.Boundary == bid)))
                        throw new CommandException("That boundary of the view is on a sheet already.");
                    v = v with { Boundary = bid };
                }
                else if (Place(ctx.Query, sheet).FirstOrDefault(p => p.Viewport.Id == cur.Id) is { } pl)
                    v = v with { Boundary = null, Width = pl.X1 - pl.X0, Height = pl.Y1 - pl.Y0, Center = pl.Middle };
            vps[i] = v;
            Write(ctx, sheet, vps);
            return null;
        });

        // Crop a viewport to a dragged box: a view with a boundary moves the boundary to the
        // box; any other takes the box as its size and centre.
        r.Command("sheet.cropViewport", "Crop view", (ctx, a) =>
        {
            var sheet = Require(ctx.Model, (string?)a["id"]);
            var (vps, i, p) = Placed(ctx, sheet, (string?)a["viewportId"]);
            var (x0, y0, x1, y1) = (Json.Number(a["x0"]) ?? p.X0, Json.Number(a["y0"]) ?? p.Y0, Json.Number(a["x1"]) ?? p.X1, Json.Number(a["y1"]) ?? p.Y1);
            if (x1 < x0) (x0, x1) = (x1, x0);
            if (y1 < y0) (y0, y1) = (y1, y0);
            // At least ten millimetres either way.
            if (x1 - x0 < Margin || y1 - y0 < Margin) throw new CommandException("A view on a sheet is 10 mm across at least.");
            // The model point under the box's centre.
            var (cx, cy) = ((x0 + x1) / 2, (y0 + y1) / 2);
            var middle = p.Middle + p.FromPaper(cx - p.Viewport.X, cy - p.Viewport.Y);
            if (p.Boundary is { } b)
            {
                // The boundary's box stays axis-aligned with the sheet only under quarter turns.
                var quarter = Math.Round(p.Turn / (Math.PI / 2));
                if (Math.Abs(p.Turn - quarter * Math.PI / 2) > 1e-9)
                    throw new CommandException("The plan is turned: crop its boundary in the view (View boundaries), not on the sheet.");
                // Half the box in model metres: paper millimetres divided by K.
                var half = new Vec2((x1 - x0) / 2 / p.K, (y1 - y0) / 2 / p.K);
                // An odd number of quarter turns swaps the box's width and height in the model.
                if (Math.Abs(quarter) % 2 == 1) half = new Vec2(half.Y, half.X);
                SetBoundary(ctx, b, middle - half, middle + half);
                vps[i] = vps[i] with { X = cx, Y = cy };
            }
            else vps[i] = vps[i] with { X = cx, Y = cy, Width = x1 - x0, Height = y1 - y0, Center = middle };
            Write(ctx, sheet, vps);
            return null;
        });

        // Pan a viewport over its drawing: the visible part moves by the drag while the
        // viewport stays where it is.
        r.Command("sheet.panViewport", "Pan view", (ctx, a) =>
        {
            var sheet = Require(ctx.Model, (string?)a["id"]);
            var (vps, i, p) = Placed(ctx, sheet, (string?)a["viewportId"]);
            // Negated so the picture follows the drag.
            var shift = -p.FromPaper(Json.Number(a["dx"]) ?? 0, Json.Number(a["dy"]) ?? 0);
            if (p.Boundary is { } b)
            {
                var (lo, hi) = ViewBoundaries.Box(b);
                SetBoundary(ctx, b, lo + shift, hi + shift);
            }
            else { vps[i] = vps[i] with { Width = p.X1 - p.X0, Height = p.Y1 - p.Y0, Center = p.Middle + shift }; Write(ctx, sheet, vps); }
            return null;
        });

        // Place a view at a scale of its own.
        r.Command("sheet.placeAtScale", "Place again at another scale", (ctx, a) => PlaceAtScale(ctx, a));

        // Take a view off the sheet; the view itself stays.
        r.Command("sheet.removeViewport", "Remove view from sheet", (ctx, a) =>
        {
            var sheet = Require(ctx.Model, (string?)a["id"]);
            var vps = Viewports(sheet);
            if (vps.RemoveAll(v => v.Id == (string?)a["viewportId"]) == 0) throw new CommandException("The sheet has no such view.");
            Write(ctx, sheet, vps);
            return null;
        });

        // The composed page, as the print and export draw it.
        r.Query("sheet.drawing", (q, a) =>
        {
            var sheet = Require(q.Model, (string?)a["id"]);
            var placed = Place(q, sheet);
            return PageJson(q.Model, Compose(q, sheet, placed), sheet, placed);
        });
    }

    // Where a viewport lands on the paper, what it draws, and how model points map to paper.
    public sealed record Placement(SheetViewport Viewport, Entity View, Views.Rendered Drawing, double X0, double Y0, double X1, double Y1,
        Func<Vec2, Vec2> ToPaper, bool Content = false, int Pages = 1)
    {
        public Vec2 Middle { get; init; }
        public Entity? Boundary { get; init; }
        // Paper millimetres per model metre.
        public double K => 1000 / Drawing.Scale;
        public double Turn { get; init; }

        // A paper offset back in model space, undoing the view's turn.
        public Vec2 FromPaper(double dx, double dy) =>
            Zensaren.Drawing.Views.Turning.Turn(new Vec2(dx / K, -dy / K), -Turn);
    }

    // The issue being made: what the title block and revision table print for it.
    public sealed record Issuing(string Revision, string Status, string Name, string At);
}
