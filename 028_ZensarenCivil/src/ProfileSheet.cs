/*
 * Turns a profile view entity into paper pages, each a width, a height and a list of pens. Pages
 * resolves the line the view refers to and reads its scale and exaggeration, then hands off to
 * Long for the section along the line or Cross for sections across it. If the line is missing or
 * LineProfiles.Of throws a CommandException, it returns a one-page note instead. Both layouts use
 * the same pen names and colours. Both use Step to pick grid spacings and Runs to split sampled
 * heights where a value is missing. Higher elevations get smaller y values, so y grows down the
 * page.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>A <c>ZensarenProfileView</c> drawn on the paper: the long section
/// along its line, broken into sheets, or the cross-sections at its stations.
/// Pure: the same model and view properties produce the same pages.</summary>
public sealed class ProfileSheet : ISheetContent
{
    /// <summary>
    /// The same three colours are used for existing ground, design surface and line in both
    /// layouts, so long and cross sections match.
    /// </summary>
    public const string ExistingColor = "#6b6b6b", DesignColor = "#2e7d32", LineColor = "#c0392b";

    public bool Handles(Entity e) => e.Class == "ZensarenProfileView";

    /// <summary>
    /// Candidate spacings in ascending order; Step takes the first one that is wide enough on
    /// paper.
    /// </summary>
    private static readonly double[] StationSteps = { 1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000 };
    private static readonly double[] LevelSteps = { 0.1, 0.2, 0.25, 0.5, 1, 2, 2.5, 5, 10, 20, 50, 100 };
    /// <summary>
    /// Formats with the invariant culture, so the decimal separator does not change with the
    /// machine's locale.
    /// </summary>
    private static string F(double v, string f = "0.00") => v.ToString(f, CultureInfo.InvariantCulture);
    /// <summary>
    /// Here k is paper millimetres per model unit. Step returns the first step s where s*k reaches
    /// mm, or the largest step if none does. At scale 500, k = 2: stations need 18 mm, 10*2 = 20 ≥
    /// 18, so the step is 10 m; levels need 8 mm, 5*2 = 10 ≥ 8, so the step is 5 m.
    /// </summary>
    private static double Step(double k, double mm, double[] steps) =>
        steps.FirstOrDefault(s => s * k >= mm, steps[^1]);

    /// Both lines' samples as runs of finite points — the terrain can end or
    /// begin somewhere along the path, and a gap in the model is not a line in
    /// the section.
    private static List<List<(double, double)>> Runs(IEnumerable<(double, double?)> samples)
    {
        // Each missing height closes the current run, and the next present height starts a new
        // list. For example, (0,1),(5,null),(10,2),(15,3) becomes [[(0,1)],[(10,2),(15,3)]]. A
        // one-point run draws nothing, because the drawing helpers need pairs.
        var runs = new List<List<(double, double)>>();
        List<(double, double)>? run = null;
        foreach (var (s, z) in samples)
            if (z is { } h)
            {
                if (run is null) { run = new List<(double, double)>(); runs.Add(run); }
                run.Add((s, h));
            }
            else run = null;
        return runs;
    }

    /// <summary>
    /// Linear interpolation on the first segment whose ends bracket s, allowing 1e-9 of slack. It
    /// returns null if either end has no height, or if no segment brackets s, which includes lists
    /// shorter than two. A zero-length segment gives its later height. Example: (0,10),(10,12) at s
    /// = 2.5 gives 10.5.
    /// </summary>
    private static double? At(IReadOnlyList<(double, double?)> samples, double s)
    {
        for (int i = 1; i < samples.Count; i++)
            if (s <= samples[i].Item1 + 1e-9 && s >= samples[i - 1].Item1 - 1e-9)
            {
                if (samples[i - 1].Item2 is not { } a || samples[i].Item2 is not { } b) return null;
                var span = samples[i].Item1 - samples[i - 1].Item1;
                return span < 1e-12 ? b : a + (b - a) * (s - samples[i - 1].Item1) / span;
            }
        return null;
    }

    /// The <c>[offset, z]</c> pairs of a sampled line; anything else is no samples.
    internal static List<(double, double?)> Samples(JsonNode? n) =>
        (n as JsonArray ?? new JsonArray()).OfType<JsonArray>()
            .Select(p => (Json.Number(p[0]) ?? 0, Json.Number(p[1]))).ToList();

    public IReadOnlyList<(double Width, double Height, List<Pen> Pens)> Pages(
        IQueryContext q, Entity e, double maxWidth, double? maxHeight)
    {
        var note = new Pen("TEXT", "#000000");
        // A missing line attribute is looked up as an empty id.
        var line = q.Model.Get(e.Str("line") ?? "");
        if (line is null || !LineProfiles.Has(line))
        {
            note.Texts.Add(new PenText(new Vec2(0, 6), e.Name, 4, Bold: true));
            note.Texts.Add(new PenText(new Vec2(0, 12),
                "The line this profile was drawn along is gone.", 2.5));
            // The error note is a fixed 120 by 16 mm page.
            const double Wide = 120, High = 16;
            return new[] { (Wide, High, new List<Pen> { note }) };
        }
        LineProfiles.Line l;
        try { l = LineProfiles.Of(q.Model, line); }
        catch (CommandException err)
        {
            note.Texts.Add(new PenText(new Vec2(0, 6), e.Name, 4, Bold: true));
            note.Texts.Add(new PenText(new Vec2(0, 12), err.Message, 2.5));
            const double Wide = 120, High = 16;
            return new[] { (Wide, High, new List<Pen> { note }) };
        }
        // The view's own scale and height exaggeration.
        double scale = Math.Max(1.0, e.Num("scale") is > 0 and var s ? s : 500);
        double exag = Math.Max(1.0, e.Num("exaggeration") is > 0 and var x ? x : 1);

        // Each layout gets a minimum usable width: 60 mm for cross sections, 80 mm for the long
        // section.
        if (e.Str("kind") == "cross") return Cross(q, e, l, scale, exag, Math.Max(60, maxWidth), maxHeight);
        return Long(q, e, l, scale, exag, Math.Max(80, maxWidth));
    }

    // The long section, broken so each sheet can show its station range: one
    // strip per sheet, its own axes, and the same elevation grid from the
    // overall range so strips line up.
    public static IReadOnlyList<(double Width, double Height, List<Pen> Pens)> Long(
        IQueryContext q, Entity view, LineProfiles.Line l, double scale, double ex, double maxWidth)
    {
        // Up leaves room for the two title lines above the grid; Beside is the left margin for
        // level labels and table row names.
        const double Up = 14, Beside = 24;
        // Horizontal and vertical millimetres per metre. At scale 500 with 5× exaggeration, k = 2
        // and kv = 10.
        double k = 1000.0 / scale, kv = k * ex;
        // With no terrain, both sample lists are empty and only the laid line and points are
        // drawn.
        var existing = l.Terrain is { } terrain ? LineProfiles.Sample(Terrains.Existing(terrain), l.Path) : new();
        var plan = l.Terrain is { } planTerrain ? LineProfiles.Sample(Terrains.Of(planTerrain), l.Path) : new();
        // Every height from both surfaces, the laid line and the points goes into one range, so
        // every strip gets the same datum and grid.
        var zs = existing.Select(p => p.Item2).OfType<double>()
            .Concat(plan.Select(p => p.Item2).OfType<double>())
            .Concat(l.Laid.Select(p => p.Item2))
            .Concat(l.Points.Select(p => p.Z)).Where(double.IsFinite).ToList();
        // With no heights at all, a nominal 0 to 1 range still gives a drawable grid.
        if (zs.Count == 0) zs = new() { 0, 1 };
        double step = Step(kv, 8, LevelSteps);
        // The range is padded by one step and snapped to the step. With min 101.3, max 104.2 and
        // step 1, datum = floor(100.3) = 100 and top = ceil(105.2) = 106.
        double datum = Math.Floor((zs.Min() - step) / step) * step;
        double top = Math.Ceiling((zs.Max() + step) / step) * step;
        double stStep = Step(k, 18, StationSteps);
        double gh = (top - datum) * kv;
        double dTop = Up + gh + 4;            // top of the station table
        // The station table has four 6 mm rows, plus a 2 mm margin.
        double hDiag = dTop + 24 + 2;         // height of each sheet
        // Metres of station that fit on one sheet. With maxWidth 200 and k 2, that is (200 - 30) /
        // 2 = 85 m. The 40 mm floor keeps narrow sheets from collapsing.
        double perSheet = Math.Max(40, maxWidth - Beside - 6) / k;
        // A 200 m line needs ceil(2.35) = 3 sheets. The 1e-9 stops an exact multiple from adding
        // an empty last sheet.
        int sheets = Math.Max(1, (int)Math.Ceiling(l.Length / perSheet - 1e-9));
        var pages = new List<(double, double, List<Pen>)>();

        for (int p = 0; p < sheets; p++)
        {
            // The last sheet covers only what is left, so it can be narrower.
            double s0 = p * perSheet, s1 = Math.Min(l.Length, s0 + perSheet);
            double wide = Beside + (s1 - s0) * k + 6;
            double x(double st) => Beside + (st - s0) * k;
            double y(double z) => Up + gh - (z - datum) * kv;
            var text = new Pen("TEXT", "#000000");
            void lab(double xx, double yy, string s, double size, string anchor = "start", bool bold = false) =>
                text.Texts.Add(new PenText(new Vec2(xx, yy), s, size, 0, anchor, "bottom", bold));
            // Clips each segment to [s0, s1] by interpolating the height at the clipped ends.
            // Segments entirely outside the sheet, and those with no forward length, are skipped.
            void line(Pen pen, IReadOnlyList<(double, double)> pts)
            {
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    var a = pts[i];
                    var b = pts[i + 1];
                    if (b.Item1 < s0 || a.Item1 > s1 || b.Item1 - a.Item1 < 1e-12) continue;
                    double lo = Math.Max(a.Item1, s0), hi = Math.Min(b.Item1, s1);
                    double along(double st) => a.Item2 + (b.Item2 - a.Item2) * (st - a.Item1) / (b.Item1 - a.Item1);
                    pen.Segments.Add((new(x(lo), y(along(lo))),
                                       new(x(hi), y(along(hi)))));
                }
            }
            var grid = new Pen("PROFILE-GRID", "#cccccc", 0.1);
            var axes = new Pen("PROFILE-AXIS", "#000000", 0.25);
            var existingPen = new Pen("PROFILE-EXISTING", ExistingColor, 0.25, null, new double[] { 1.5, 1 });
            var designPen = new Pen("PROFILE-DESIGN", DesignColor, 0.25);
            var aline = new Pen("PROFILE-LINE", LineColor, 0.5);
            var pts = new Pen("PROFILE-POINT", LineColor, 0.25);

            lab(0, 5, view.Name ?? "", 4, bold: true);
            // The vertical scale is the horizontal scale divided by the exaggeration. The sheet
            // count is added only when there is more than one sheet.
            lab(0, 10, $"H 1:{F(scale, "0")} · V 1:{F(scale / ex, "0.#")} ({F(ex, "0.#")}×) · datum {F(datum)}"
                + (sheets > 1 ? $" · {p + 1}/{sheets}" : ""), 2.5);

            for (double z = datum; z <= top + 1e-9; z += step)
            {
                grid.Segments.Add((new(Beside, y(z)), new(x(s1), y(z))));
                lab(Beside - 1.5, y(z) + 0.8, F(z, step < 1 ? "0.00" : "0.0"), 2.2, "end");
            }
            // The first grid station lands on a round chainage (station + Start), not a round
            // offset. With Start 1003, step 20 and s0 = 0: ceil(50.15) = 51, and 1020 - 1003 = 17.
            double sFirst = Math.Ceiling((s0 + l.Start) / stStep - 1e-9) * stStep - l.Start;
            var stations = new List<double>();
            for (double st = sFirst; st <= s1 + 1e-9; st += stStep) stations.Add(st);
            foreach (double st in stations) grid.Segments.Add((new(x(st), Up), new(x(st), Up + gh)));
            axes.Segments.Add((new(Beside, Up), new(Beside, Up + gh)));
            axes.Segments.Add((new(Beside, Up + gh), new(x(s1), Up + gh)));

            foreach (var run in Runs(existing))
                line(existingPen, run);
            foreach (var run in Runs(plan))
                line(designPen, run);
            line(aline, l.Laid);
            // Only points inside this sheet with a finite height are drawn; designed points get a
            // larger circle.
            foreach (var point in l.Points.Where(p => p.Station >= s0 - 1e-9 && p.Station <= s1 + 1e-9 && double.IsFinite(p.Z)))
            {
                var at = new Vec2(x(point.Station), y(point.Z));
                pts.Curves.Add(PenCurve.Circle(at, point.Designed ? 0.8 : 0.5));
                string label = Chain.Label(point.Station + l.Start) + "  " + F(point.Z)
                    + (point.Curve > 0 ? "  L=" + F(point.Curve, "0.##") : "");
                // Labels at the sheet edges are anchored inward, so they stay on the page.
                string anchor = point.Station <= s0 + 1e-6 ? "start" : point.Station >= s1 - 1e-6 ? "end" : "middle";
                lab(at.X, at.Y - 2, label, 2, anchor);
                // Where the point has a curve length, a bar just below the grid spans half that
                // length each side of the point, clipped to the sheet.
                if (point.Curve > 0)
                    pts.Segments.Add((new(x(Math.Max(s0, point.Station - point.Curve / 2)), Up + gh + 1),
                        new(x(Math.Min(s1, point.Station + point.Curve / 2)), Up + gh + 1)));
            }

            // Grade of the designed line between consecutive points.
            for (int i = 0; i + 1 < l.Points.Count; i++)
            {
                // Grades are computed only between two consecutive designed points with finite
                // heights and a real station gap. For example, 100 m at station 0 and 101 m at
                // station 50 gives 2.00 %.
                var a = l.Points[i];
                var b = l.Points[i + 1];
                if (!a.Designed || !b.Designed || b.Station - a.Station < 1e-6
                    || !double.IsFinite(a.Z) || !double.IsFinite(b.Z)) continue;
                double mid = (a.Station + b.Station) / 2;
                // A grade is labelled only on the sheet that holds its midpoint, so one that
                // straddles a break is not repeated.
                if (mid < s0 || mid > s1) continue;
                double g = (b.Z - a.Z) / (b.Station - a.Station);
                lab(x(mid), y((a.Z + b.Z) / 2) + 3.5, F(g * 100, "0.00") + " %", 2, "middle");
            }

            // The table sits under the grid, one 6 mm row per entry, with row names in the left
            // margin.
            string[] rows = { "Station", "Existing", "Design", "Fill / cut" };
            for (int r = 0; r <= rows.Length; r++)
                axes.Segments.Add((new(0, dTop + r * 6), new(x(s1), dTop + r * 6)));
            axes.Segments.Add((new(Beside, dTop), new(Beside, dTop + rows.Length * 6)));
            for (int r = 0; r < rows.Length; r++)
                lab(1, dTop + r * 6 + 4, rows[r], 2.2);
            // Table columns come from the grid stations plus every designed point, de-duplicated
            // and sorted within the sheet.
            var marks = stations.Concat(l.Points.Where(p => p.Designed).Select(p => p.Station))
                .Distinct().Where(st => st >= s0 - 1e-9 && st <= s1 + 1e-9).OrderBy(st => st).ToList();
            double lastShown = double.NegativeInfinity;
            foreach (double st in marks)
            {
                double xx = x(st);
                // A column closer than 9 mm to the last one shown is dropped, so its labels cannot
                // overlap. The first column is always shown.
                if (xx - lastShown < 9) continue;
                lastShown = xx;
                grid.Segments.Add((new(xx, dTop), new(xx, dTop + rows.Length * 6)));
                double? existingZ = At(existing, st);
                // The design height comes from the line itself, and the existing height from the
                // sampled terrain.
                double? planZ = l.ZAt(st);
                lab(xx, dTop + 4, Chain.Label(st + l.Start), 1.8, "middle");
                if (existingZ is { } ez) lab(xx, dTop + 6 + 4, F(ez), 1.8, "middle");
                if (planZ is { } pz) lab(xx, dTop + 12 + 4, F(pz), 1.8, "middle");
                // Fill or cut is design minus existing, with a plus sign when it is zero or more:
                // 102.4 over 101.9 prints +0.50.
                if (existingZ is { } ee && planZ is { } pp)
                    lab(xx, dTop + 18 + 4, (pp - ee >= 0 ? "+" : "") + F(pp - ee), 1.8, "middle");
            }
            pages.Add((wide, hDiag, new List<Pen> { grid, axes, existingPen, designPen, aline, pts, text }));
        }
        return pages;
    }

    // The cross-sections at the view's stations, as many to a sheet as fit:
    // existing ground, design surface and line across the width either side
    // of the centre.
    public static IReadOnlyList<(double Width, double Height, List<Pen> Pens)> Cross(
        IQueryContext q, Entity view, LineProfiles.Line l, double scale, double ex, double maxWidth, double? maxHeight)
    {
        double k = 1000.0 / scale, kv = k * ex;
        // Half-width of each section either side of the centre: 10 by default, at least 0.5.
        double width = Math.Max(0.5, view.Num("width") is > 0 and var w ? w : 10);
        // Each station is paired with a JSON sample that holds "existing", "design" and "line"
        // arrays and a centre "z".
        var cross = LineProfiles.ViewStations(l, view.Attrs)
            .Select(st => (Station: st, Sample: LineProfiles.Cross(q.Model, l, st, width))).ToList();
        double levelStep = Step(kv, 6, LevelSteps);
        // The widest height range over all stations, plus one step each side, becomes a shared
        // band, so every cell has the same height. With no stations, the band is 1 plus two steps.
        double band = cross.Select(x =>
            {
                var zs = Samples(x.Sample["existing"]).Concat(Samples(x.Sample["design"]))
                    .Concat(Samples(x.Sample["line"])).Select(p => p.Item2).OfType<double>().ToList();
                return zs.Count > 0 ? zs.Max() - zs.Min() : levelStep;
            }).DefaultIfEmpty(1).Max() + 2 * levelStep;
        const double Up = 6;
        double topOff = 16;                       // room for the level labels
        // Room for level labels, the full width, and a 6 mm gap. With width 10 and k 2, that is 16
        // + 40 + 6 = 62 mm.
        double cellW = topOff + 2 * width * k + 6;
        double cellH = Up + band * kv + 6;
        // The +6 lets the last cell's trailing gap fall off the edge. A 180 mm page fits floor(186
        // / 62) = 3 cells per row.
        int perRow = Math.Max(1, (int)Math.Floor((maxWidth + 6) / cellW));
        // Rows per page come from the height left under the 8 mm title. Without a maximum height,
        // up to 1000 rows go on one page.
        int perPage = perRow * Math.Max(1, maxHeight is { } h ? (int)Math.Floor((h - 8) / cellH) : 1000);

        var pages = new List<(double, double, List<Pen>)>();
        if (cross.Count == 0)
        {
            var none = new Pen("TEXT", "#000000");
            none.Texts.Add(new PenText(new Vec2(0, 5), view.Name, 4, Bold: true));
            none.Texts.Add(new PenText(new Vec2(0, 11),
                "No stations: give an interval or pick stations.", 2.5));
            return new[] { (120.0, 14.0, new List<Pen> { none }) };
        }

        // The stations are cut into page-sized batches in station order.
        for (int offPage = 0; offPage < cross.Count; offPage += perPage)
        {
            var batch = cross.Skip(offPage).Take(perPage).ToList();
            var grid = new Pen("PROFILE-GRID", "#cccccc", 0.1);
            var axes = new Pen("PROFILE-AXIS", "#000000", 0.25);
            var existingPen = new Pen("PROFILE-EXISTING", ExistingColor, 0.25, null, new double[] { 1.5, 1 });
            var designPen = new Pen("PROFILE-DESIGN", DesignColor, 0.25);
            var aline = new Pen("PROFILE-LINE", LineColor, 0.5);
            var pts = new Pen("PROFILE-POINT", LineColor, 0.25);
            var pageText = new Pen("TEXT", "#000000");
            pageText.Texts.Add(new PenText(new Vec2(0, 5),
                view.Name + " · 1:" + F(scale, "0") + (ex > 1 ? " · heights " + F(ex, "0.#") + "×" : ""), 3, Bold: true));
            for (int i = 0; i < batch.Count; i++)
            {
                var (st, s) = batch[i];
                // Cells fill row by row: index 4 with 3 per row sits in column 1 of row 1.
                double cx = (i % perRow) * cellW;
                double cy = 8 + (i / perRow) * cellH;
                var existing = Samples(s["existing"]);
                var design = Samples(s["design"]);
                var line = Samples(s["line"]);
                var zs = existing.Concat(design).Concat(line).Select(p => p.Item2).OfType<double>().ToList();
                var centre = Json.Number(s["z"]);
                if (centre is { } cz) zs.Add(cz);
                if (zs.Count == 0) zs = new() { 0 };
                double stepZ = Step(kv, 6, LevelSteps);
                // Each cell snaps its own datum one step below its lowest height. The band height
                // stays shared, so levels differ between cells but their sizes match.
                double datum = Math.Floor((zs.Min() - stepZ) / stepZ) * stepZ;
                double gh = band * kv;
                // Offsets from -width to +width map left to right across the cell; heights map
                // upward from the datum.
                double X(double off) => cx + topOff + (off + width) * k;
                double Y(double h) => cy + 6 + (gh - (h - datum) * kv);
                pageText.Texts.Add(new PenText(new Vec2(X(0), cy + 4), Chain.Label(st), 2.5, Anchor: "middle", Bold: true));
                for (double z = datum; z <= datum + band + 1e-9; z += stepZ)
                {
                    grid.Segments.Add((new(X(-width), Y(z)), new(X(width), Y(z))));
                    pageText.Texts.Add(new PenText(new Vec2(X(-width) - 1, Y(z) + 0.7),
                        F(z, stepZ < 1 ? "0.00" : "0.0"), 1.8, 0, "end"));
                }
                axes.Segments.Add((new(X(-width), Y(datum)), new(X(width), Y(datum))));
                axes.Segments.Add((new(X(0), Y(datum)), new(X(0), Y(datum + band))));   // centreline
                // Offset labels at the left edge, the centre and the right edge, with a plus sign
                // on the right.
                foreach (double off in new[] { -width, 0, width })
                    pageText.Texts.Add(new PenText(new Vec2(X(off), Y(datum) + 3.2), (off > 0 ? "+" : "") + F(off, "0.0"), 1.8,
                        Anchor: "middle", Baseline: "bottom"));
                void poly(Pen pen, IReadOnlyList<(double, double)> run)
                {
                    for (int i = 0; i + 1 < run.Count; i++)
                        pen.Segments.Add((new(X(run[i].Item1), Y(run[i].Item2)),
                                           new(X(run[i + 1].Item1), Y(run[i + 1].Item2))));
                }
                foreach (var run in Runs(existing)) poly(existingPen, run);
                foreach (var run in Runs(design)) poly(designPen, run);
                foreach (var run in Runs(line)) poly(aline, run);
                // The point of definition sits at offset 0.
                if (centre is { } ppz)
                    pts.Curves.Add(PenCurve.Circle(new Vec2(X(0), Y(ppz)), 0.8));
            }
            // Rows used, by ceiling division. The page width counts only the columns actually
            // filled, so a short last page is narrower.
            int rows = (batch.Count + perRow - 1) / perRow;
            pages.Add((Math.Min(perRow, batch.Count) * cellW, 8 + rows * cellH,
                new List<Pen> { grid, axes, existingPen, designPen, aline, pts, pageText }));
        }
        return pages;
    }
}
