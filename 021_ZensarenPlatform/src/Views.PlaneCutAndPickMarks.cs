/*
 * Computes view-space geometry for section drawings: a plane's trace clipped to a view rectangle,
 * piece joints and chainage ticks along a section route, and pickable outlines for drawn elements
 * and for the openings that void them. PickMarks and OpeningPickMarks both return ViewMark objects
 * flagged Pick. Each mark's Data holds a "loops" array of flat coordinate lists rounded to four
 * decimals. OpeningPickMarks shifts each piece's outlines by that piece's station so the pieces
 * line up along X.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
namespace Zensaren.Platform;
public static partial class Views
{
    /// <summary>
    /// Returns the line where plane meets the view's plane, in view coordinates and clipped to
    /// x0..x1 by y0..y1, or null when the planes are parallel or the line misses the rectangle.
    /// </summary>
    public static (Vec2, Vec2)? PlaneCut(WorkPlane view, WorkPlane plane, double x0, double x1, double y0, double y1)
    {
        // The cross product of the two normals runs along the intersection line; near-zero length
        // means parallel planes.
        Vec3 line = Vec3.Cross(plane.Normal, view.Normal);
        if (line.Length < 1e-6)
            return null;
        Vec3 outward = plane.Normal;
        // perp is the plane normal with its view-normal part removed, so it lies in the view
        // plane.
        Vec3 perp = outward - view.Normal * Vec3.Dot(outward, view.Normal);
        // along makes view.Origin + perp*along satisfy the plane equation; the divisor is |n|²
        // minus (n·viewNormal)², which is positive unless the planes are parallel.
        double along = Vec3.Dot(plane.Origin - view.Origin, outward) / Vec3.Dot(perp, outward);
        Vec2 point = view.Local(view.Origin + perp * along).Item1;
        Vec2 dir = new Vec2(Vec3.Dot(line, view.Right), Vec3.Dot(line, view.Up)).Normalized();
        double lo = double.NegativeInfinity, hi = double.PositiveInfinity;
        // Slab clipping narrows [lo, hi] along dir axis by axis. Example: point (0,0), dir (1,0),
        // x in -2..3, y in -1..1: the x slab gives -2..3, the y slab is parallel and passes, so
        // the result is (-2,0) to (3,0).
        foreach ((double o, double d, double a, double b) in (ReadOnlySpan<(double, double, double, double)>)[(point.X, dir.X, x0, x1), (point.Y, dir.Y, y0, y1)])
        {
            // A line parallel to this axis never crosses its bounds, so the point must already lie
            // between them.
            if (Math.Abs(d) < 1e-12)
            {
                if (o < a || o > b)
                    return null;
                continue;
            }
            double l = (a - o) / d, h = (b - o) / d;
            (l, h) = l <= h ? (l, h) : (h, l);
            lo = Math.Max(lo, l);
            hi = Math.Min(hi, h);
        }
        // An empty or single-point interval yields no segment.
        if (lo >= hi)
            return null;
        return (point + dir * lo, point + dir * hi);
    }
    static ViewMark? SectionMarks(ViewContext c, (Vec2 Lo, Vec2 Hi) bounds, double k, TextStyle text)
    {
        (List<Vec2>? route, double from, _) = SectionPaths.Resolve(c.Model, c.Services, c.View);
        if (route == null)
            return null;
        List<SectionPaths.Piece> cuts = SectionPaths.Cuts(c.View, route).Item1;
        // Only fromIndex < 1 matters below; it holds when the view projects or the route has at
        // most one piece, and then no joint lines are drawn.
        int fromIndex = SectionPaths.Projects(c.View) ? 0 : cuts.Count - 1;
        double? station = SectionPaths.Stations(c.View, c.Scale);
        if (fromIndex < 1 && station == null)
            return null;

        ViewMark mark = new(null);
        // Marks reach half of k beyond the drawing bounds; k also scales tick and text offsets.
        double y0 = bounds.Lo.Y - 0.5 * k, y1 = bounds.Hi.Y + 0.5 * k;
        // Every piece after the first gets a dashed vertical line at its starting station.
        foreach (SectionPaths.Piece piece in cuts.Skip(fromIndex < 1 ? cuts.Count : 1))
            mark.Line(new Vec2(piece.Station, y0), new Vec2(piece.Station, y1), "SECTION",
                Pens.Default.Item3, "#777777", LineStyles.DashOf("dashed"));
        if (station != null)
        {
            double step = station.Value;
            double length = cuts.Count == 0 ? 0 : cuts[^1].Station + cuts[^1].Length;
            double tick = 1 * k;
            // Labels are offsets from the route start; the set and the 6-decimal rounding drop a
            // multiple of step that coincides with 0 or length. Example: from 12, step 10, length
            // 25: m is 20 and 30, giving labels 0, 8, 18, 25 shown as chainages 12, 20, 30, 37.
            SortedSet<double> labels = [0, length];
            for (double m = Math.Ceiling(from / step) * step; m <= from + length + 1e-9; m += step)
                labels.Add(Math.Round(m - from, 6));
            foreach (double s in labels)
            {
                if (s < -1e-9 || s > length + 1e-9)
                    continue;
                // Ticks point down from y0, with the label 0.4k below the tick end.
                mark.Line(new Vec2(s, y0), new Vec2(s, y0 - tick), "SECTION",
                    Pens.Default.Item2, "#333333");
                mark.Text(new PenText(new Vec2(s, y0 - tick - 0.4 * k), SectionPaths.Station(from + s),
                    text.Height * 0.8, 0, "middle", "bottom", false, text.Font), "#333333");
            }
            mark.Line(new Vec2(0, y0), new Vec2(length, y0), "SECTION", Pens.Default.Item2, "#333333");
        }
        return mark;
    }

    static IEnumerable<ViewMark> PickMarks(ViewDrawing drawing, bool hiddenLines)
    {
        Dictionary<string, ViewMark> byElement = [];
        Dictionary<string, JsonArray> loops = [];

        // Gets or creates the element's mark, so each element id yields one mark however many
        // primitives it has.
        ViewMark Of(string id) => byElement.TryGetValue(id, out ViewMark? value)
            ? value : byElement[id] = new ViewMark(id) { Pick = true };

        void Loop(string id, IReadOnlyList<Vec2> loop)
        {
            // Only loops of three or more points are stored as data; two-point loops still get a
            // pick polyline.
            if (loop.Count < 3)
                return;
            if (!loops.TryGetValue(id, out JsonArray? array))
                loops[id] = array = [];
            // Stored flat as x0, y0, x1, y1 and so on.
            array.Add(new JsonArray(loop.SelectMany(new Func<Vec2, IEnumerable<double>>(static x => [x.X, x.Y])).Select(static v => (JsonNode)Math.Round(v, 4)).ToArray()));
        }

        foreach (DPolygon c in drawing.Cuts)
            foreach (Vec2[] loop in c.Loops)
                if (loop.Length >= 2)
                {
                    Of(c.Element).Polyline(loop, true, "PICK", 0);
                    Loop(c.Element, loop);
                }
        foreach (DLine l in drawing.Lines)
            if (l.Role is not ("hidden" or "overhead"))
                Of(l.Element).Line(l.A, l.B, "PICK", 0);
            else if (l.Role == "overhead" || hiddenLines)
                Of(l.Element);
        foreach (DFill f in drawing.Fills ?? [])
            foreach (Vec2[] loop in f.Loops)
                if (loop.Length >= 2)
                {
                    Of(f.Element).Polyline(loop, true, "PICK", 0);
                    Loop(f.Element, loop);
                }
        // Loops are attached after all passes so an element's data holds its cut and fill loops
        // together.
        foreach ((string id, JsonArray array) in loops)
            Of(id).Data = new JsonObject { ["loops"] = array };
        return byElement.Values;
    }

    static List<ViewMark> OpeningPickMarks(IQueryContext q, Entity view,
        IReadOnlyList<(ViewSpec View, double Station, ViewDrawing Drawing)> pieces, VisibilityGraphics vg)
    {
        List<ViewMark> marks = [];
        IReadOnlyList<IVoidShapes> all = q.Services.All<IVoidShapes>();
        // Without a void-shape provider no opening can be outlined.
        if (all.Count == 0)
            return marks;
        IModelView m = q.Model;
        HashSet<string> hidden = ViewHiding.Hidden(view);
        // For each section piece, the drawn segments of each source element.
        List<ILookup<string, DLine>> drawnIn = [.. pieces.Select(static p =>
            p.Drawing.Lines.Where(static l => l.Role is not ("hidden" or "overhead")).ToLookup(static l => l.Element))];
        foreach (Entity v in m.OfClass("IfcOpeningElement"))
        {
            // Only openings the model cuts for display: one still fitted with a
            // window or door is gone already when the base elements cut their void.
            if (hidden.Contains(v.Id) || m.RelatedOf(v.Id, "IfcRelFillsElement").Any())
                continue;
            Entity? host = m.RelatingOf(v.Id, "IfcRelVoidsElement");
            if (host == null || hidden.Contains(host.Id) || vg.Hides(v))
                continue;
            // The base elements cut the void; the drawings show where.
            if (!drawnIn.Any(s => s.Contains(host.Id)))
                continue;
            Solid? shape = null;
            // Providers are tried in order; the first shape with vertices wins, and a
            // ModelException moves on to the next provider.
            foreach (IVoidShapes p in all)
            {
                try { if ((shape = p.Shape(v, m)) != null && shape.Vertices is { Length: > 0 }) break; }
                catch (ModelException) { shape = null; }
            }
            if (shape is not { Vertices.Length: > 0 })
                continue;
            ViewMark? mark = null;
            JsonArray json = [];
            for (int i = 0; i < pieces.Count; i++)
            {
                (ViewSpec piece, double station, _) = pieces[i];
                // The lookup yields an empty sequence for a host not drawn in this piece.
                List<DLine> drawn = [.. drawnIn[i][host.Id]];
                if (drawn.Count == 0)
                    continue;
                double near = double.PositiveInfinity, far = double.NegativeInfinity;
                foreach (Vec3 v3 in shape.Vertices)
                {
                    double d = piece.Frame.Depth(v3);
                    near = Math.Min(near, d);
                    far = Math.Max(far, d);
                }
                // A cut piece slices the opening only when its vertices lie on both sides of depth
                // zero.
                bool cut = piece.Cut && near < -1e-9 && far > 1e-9;
                List<Vec2[]> rings;
                if (cut)
                    rings = HiddenLines.Section(shape, piece.Frame);
                else if (!(piece.Cut ? near >= -1e-9 && near <= piece.Below : near <= piece.Below))
                    continue;
                else
                    rings = [Polygon2.ConvexHull(shape.Vertices.Select(piece.Frame.Map))];
                if (!cut)
                    drawn = [.. drawn.Where(static l => l.Role != "cut")];
                foreach (Vec2[] loop in rings)
                {
                    // Rings outside the piece's optional X span are dropped.
                    if (loop.Length < 3 || piece.Span is { } x
                        && (loop.Max(static p => p.X) < x.Item1 - 1e-9 || loop.Min(static p => p.X) > x.Item2 + 1e-9))
                        continue;
                    // A ring counts only if some host line longer than 0.002 has both ends within
                    // 0.002 of it, so outlines appear only where the host drawing shows the
                    // opening's edge.
                    if (!drawn.Any(l => DistanceToLoop(l.A, loop) < 0.002 && DistanceToLoop(l.B, loop) < 0.002 && (l.B - l.A).Length > 0.002))
                        continue;
                    Vec2[] outline = [.. loop.Select(p => new Vec2(p.X + station, p.Y))];
                    (mark ??= new ViewMark(v.Id) { Pick = true }).Polyline(outline, true, "PICK", 0);
                    json.Add(new JsonArray([.. outline.SelectMany(static p => new[] { p.X, p.Y }).Select(static value => (JsonNode)Math.Round(value, 4))]));
                }
            }
            // Openings with no accepted ring in any piece get no mark.
            if (mark != null)
            {
                mark.Data = new JsonObject { ["loops"] = json };
                marks.Add(mark);
            }
        }
        return marks;
    }
    /// <summary>
    /// Reads the first two entries as numbers for a point [x, y]; extra entries are ignored, and
    /// anything else throws naming the point.
    /// </summary>
    static JsonArray P2(JsonNode? n, string what) =>
        (n is JsonArray a && a.Count >= 2 && Json.Number(a[0]) is { } x && Json.Number(a[1]) is { } y
            ? [x, y] : throw new CommandException("A section needs its " + what + " point [x, y]."));
}
