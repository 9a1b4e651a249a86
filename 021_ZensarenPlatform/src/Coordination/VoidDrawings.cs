/*
 * Draws opening voids as view marks, each with its outline, a cross and a text label. Marks
 * filters the voids by the view's graphics, hiding and storey display, then calls Mark once per
 * void and view piece. Mark works out how the view sees the void's solid (cut, seen, hidden or
 * overhead), picks a pen and draws the lines. It places the label at a stored offset, or else asks
 * Place to test candidate spots against a shared Obstacles set. Each label is added to that set,
 * so later labels avoid it. Register's command writes moved label offsets into the view's
 * "voidLabels" attribute, which Mark reads back.
 */
using Zensaren.Model;
using Zensaren.Geometry;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using System.Text.Json.Nodes;

namespace Zensaren.Platform.Coordination;

/// Opening voids in views: each void is drawn as its outline with a cross and a label that can be moved on its view.
public static class VoidDrawings
{
    public const string Category = "voids";

    /// <summary>
    /// Passed as the class argument when the line style resolver is asked for a role's style.
    /// </summary>
    public const string Class = "ZensarenOpeningVoid";

    public const string Layer = "VOIDS";

    /// <summary>
    /// Fallback widths when neither graphics nor styles give one: first for cut, second for
    /// projection, third for overhead, hidden and as the cap for the cross.
    /// </summary>
    public static readonly (double, double, double) Widths = (0.35, 0.25, 0.18);

    private sealed class Pens
    {
        private readonly LineStyles.Resolver? styles;
        private readonly CategoryGraphics? graphics;

        public Pens(LineStyles.Resolver? styles, CategoryGraphics? graphics)
        {
            this.styles = styles;
            this.graphics = graphics;
        }

        public (double, string, double[]?) Of(string role, double width, double[]? dash = null)
        {
            ResolvedLine? line = styles?.Invoke(role, Class, null);
            // Width order: the category's own line weight, then the resolved style's width, then
            // the caller's default.
            double w = Zensaren.Drawing.Views.Pens.WeightMm(graphics?.LineWeight) ?? line?.WidthMm ?? width;
            string? own = graphics?.LineColor;
            // Colour order: the category colour, then the style colour, then a fixed fallback.
            string color = !string.IsNullOrEmpty(own) ? own
                : !string.IsNullOrEmpty(line?.Color) ? line!.Color! : "#b05cff";
            // A dash from the resolved style replaces the caller's dash.
            return (w, color, line?.Dash ?? dash);
        }
    }

    private sealed class Obstacles
    {
        /// <summary>
        /// Each segment keeps its endpoints plus its bounding box (min x, min y, max x, max y), so
        /// Hits can reject far segments before the exact test.
        /// </summary>
        private readonly List<(Vec2, Vec2, double, double, double, double)> segments = [];

        public Obstacles(ViewContext c, IReadOnlyList<ViewMark>? others)
        {
            foreach (DLine l in c.Drawing.Lines) Add(l.A, l.B);
            foreach (DPolygon p in c.Drawing.Cuts)
                foreach (Vec2[] L in p.Loops)
                    for (int i = 0; i < L.Length; i++) Add(L[i], L[(i + 1) % L.Length]);
            foreach (DText t in c.Drawing.Texts ?? [])
                Box(LabelParts.BoxOf(new PenText(t.At, t.Text, t.Height ?? 2.5, t.Angle), c.Mm));
            // Marks with Pick set add nothing.
            foreach (var m in others ?? [])
                if (!m.Pick)
                {
                    foreach (var (p, q, _, _, _, _) in m.Lines) Add(p, q);
                    foreach (var (txt, _) in m.Texts) Box(LabelParts.BoxOf(txt, c.Mm));
                }
        }

        private void Add(Vec2 a, Vec2 b)
        {
            segments.Add((a, b, Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
        }

        public void Box((Vec2 C, double W, double H, double A) box)
        {
            foreach (var (p, q) in LabelParts.Sides(box)) Add(p, q);
            Vec2 right = LabelParts.Dir(box.A) * box.W;
            // Besides the four sides, a line through the centre along the text direction is added,
            // spanning the full width, so the box also has a segment inside its edge.
            Add(box.C - right, box.C + right);
        }

        /// <summary>
        /// Counts segments that meet an unrotated box centred at c with half sizes hw and hh: a
        /// bounding-box overlap check, then LabelParts.Crosses.
        /// </summary>
        public int Hits(Vec2 c, double hw, double hh)
        {
            int hits = 0;
            foreach (var (a, b, ax, ay, bx, by) in segments)
                if (bx >= c.X - hw && ax <= c.X + hw && by >= c.Y - hh && ay <= c.Y + hh
                    && LabelParts.Crosses((c, hw, hh, 0), a, b)) hits++;
            return hits;
        }
    }

    /// The first spot around the hull where the label crosses nothing, else the one with the fewest crossings.
    private static Vec2 Place(
        OpeningVoid v, ViewSpec s, bool inWall, Vec2[] hull, Vec2 shift, Vec2 middle,
        Vec2 u, Vec2 across, double bw, double bh, double h, Obstacles obstacles)
    {
        double gap = 0.6 * h;

        double Extent(Vec2 n)
        {
            // The hull is unshifted while middle already includes the shift, so shift is added
            // before measuring how far the hull reaches along n.
            return hull.Max(p => Vec2.Dot(p + shift - middle, n));
        }

        double Width(Vec2 n)
        {
            // Half the label box's extent along n, so the label's near edge, not its centre, sits
            // one gap beyond the hull.
            return Math.Abs(n.X) * bw / 2 + Math.Abs(n.Y) * bh / 2;
        }

        Vec2 Pull(Vec2 n, double extra = 0) => n * (Extent(n) + gap + Width(n) + extra);

        Vec2 outward;
        Vec2 sideways;
        // In plan, a wall void with a known direction puts its label across the wall, with
        // sideways along it.
        if (s.Kind == "plan" && inWall && v.Along is not null)
        {
            outward = across;
            sideways = u;
        }
        else if (hull.Max(p => p.X) - hull.Min(p => p.X) < hull.Max(p => p.Y) - hull.Min(p => p.Y))
        {
            outward = new Vec2(1, 0);
            sideways = new Vec2(0, 1);
        }
        else
        {
            outward = new Vec2(0, 1);
            sideways = new Vec2(1, 0);
        }
        // Turns outward towards +x/+y, so the first candidate is right or above.
        if (Vec2.Dot(outward, new Vec2(1, 1)) < 0) outward *= -1;
        // Ten candidates in order: both outward sides, the four corners, both sides pushed a
        // further label height plus gap, then both sideways sides.
        var starts = new List<Vec2>();
        foreach (Vec2 side in new[] { outward, outward * -1 }) starts.Add(middle + Pull(side));
        foreach (Vec2 side in new[] { outward, outward * -1 })
            foreach (Vec2 along in new[] { sideways, sideways * -1 })
                starts.Add(middle + Pull(side) + Pull(along));
        foreach (Vec2 side in new[] { outward, outward * -1 })
            starts.Add(middle + Pull(side, bh + gap));
        foreach (Vec2 along in new[] { sideways, sideways * -1 })
            starts.Add(middle + Pull(along));
        Vec2 first = starts[0];
        int most = int.MaxValue;
        Vec2 fewest = first;
        foreach (Vec2 at in starts)
        {
            // Half sizes are padded by half a gap, so neighbouring labels keep some clearance.
            int n = obstacles.Hits(at, bw / 2 + gap / 2, bh / 2 + gap / 2);
            // The first spot with no hits wins; otherwise the earliest spot with the fewest hits
            // is kept, since only a strictly smaller count replaces it.
            if (n == 0) return at;
            if (n < most)
            {
                (most, fewest) = (n, at);
            }
        }
        return fewest;
    }

    /// One mark per opening void and view piece, each labelled clear of lines, text and earlier marks; empty when the view shows none.
    public static List<ViewMark> Marks(
        IQueryContext q, ViewContext c, ViewSpec spec,
        IReadOnlyList<(ViewSpec Spec, double Offset)> pieces, bool sizes, LineStyles.Resolver styles, CategoryGraphics graphics,
        IReadOnlyList<ViewMark>? others = null)
    {
        IModelView m = q.Model;
        Entity view = c.View;
        var result = new List<ViewMark>();
        // Hidden category graphics, or a plan that is a site plan, give no marks.
        if (graphics?.Hidden == true
            || spec.Kind == "plan" && SitePlans.Of(view) is not null) return result;
        List<OpeningVoid> voids = OpeningVoids.Of(q, VoidOptions.From(m, null));
        if (voids.Count == 0) return result;
        HashSet<string> hidden = ViewHiding.Hidden(view);
        var hides = VisibilityGraphics.Of(m, view);
        var display = Views.StoreyDisplay.Of(view);
        string? levelId = view.Str("storeyId");
        // With one piece or none, the whole spec is used at offset zero.
        IReadOnlyList<(ViewSpec, double)> lanes = pieces.Count > 1 ? pieces : [(spec, 0)];
        var pens = new Pens(styles, graphics);
        // One obstacle set for all voids, so each label avoids the labels placed before it.
        var obstacles = new Obstacles(c, others);
        foreach (OpeningVoid v in voids)
        {
            Entity? host = m.Get(v.HostId);
            // A void is skipped when its host is missing, hidden or hidden by visibility graphics,
            // or when its opening is hidden.
            if (host is null || hidden.Contains(host.Id) || hides.Hides(host)
                || v.OpeningId is not null && hidden.Contains(v.OpeningId)) continue;
            if (spec.Kind == "plan"
                && display.Shows(levelId, Spatial.StoreyOf(m, host.Id)?.Id) is null) continue;
            foreach (var (s, station) in lanes)
                if (Mark(c, v, s, station, pieces.Count <= 1, sizes, pens, obstacles) is { } mark) result.Add(mark);
        }
        return result;
    }

    /// One piece's drawing of a void: a cut loop where the view plane passes through it, else its projected lines; null when the view does not show it.
    private static ViewMark? Mark(ViewContext c, OpeningVoid v, ViewSpec s, double station, bool plain,
        bool sizes, Pens pens, Obstacles obstacles)
    {
        Solid solid = v.Solid;
        if (solid.Vertices.Length == 0) return null;
        ViewFrame p = s.Frame;
        // Depth range and horizontal extent of the solid's vertices in the piece's frame.
        double near = double.PositiveInfinity, far = double.NegativeInfinity, lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        foreach (Vec3 x in solid.Vertices)
        {
            double d = p.Depth(x);
            Vec2 mapped = p.Map(x);
            near = Math.Min(near, d);
            far = Math.Max(far, d);
            lo = Math.Min(lo, mapped.X);
            hi = Math.Max(hi, mapped.X);
        }
        // A solid wholly left or right of the piece's span, within a small tolerance, is not drawn
        // in it.
        if (s.Span is { } span && (hi < span.Lo + 1e-9 || lo > span.Hi - 1e-9)) return null;
        bool inWall = v.Kind is "wall" or "door" or "window";
        Seen? kind;
        // Vertices on both sides of the view plane mean the plane passes through the solid.
        if (near < -1e-6 && far > 1e-6) kind = Seen.Cut;
        else if (s.Kind == "plan")
        {
            // Without a positive Above, upward views accept depths down to 10000.
            double layer = s.Above > 0 ? s.Above : 10000;
            if (s.Up) kind = far <= 1e-6 && -far < layer ? Seen.Seen : null;
            else if (near >= -1e-6 && near < s.Below + 1e-6) kind = inWall ? Seen.Hidden : Seen.Seen;
            else if (far <= 1e-6 && s.Above > 0 && -far < s.Above) kind = Seen.Overhead;
            else kind = null;
        }
        else
        {
            // Elevations and sections show only wall-type voids lying in front within Below, and
            // none in cut-only views.
            if (!inWall || near < -1e-6 || near > s.Below || s.CutOnly) return null;
            // The horizontal extent must be at least the depth range: 1.0 wide and 0.3 deep is
            // drawn, while 0.2 wide and 0.5 deep, seen nearly edge-on, is skipped.
            if (hi - lo < far - near) return null;
            kind = Seen.Seen;
        }
        if (kind == null) return null;
        var loops = new List<Vec2[]>();
        var lines = new List<(Vec2 A, Vec2 B)>();
        if (kind == Seen.Cut)
        {
            foreach (CutArea cut in HiddenLines.Draw([(solid, 0)], p, true, 1e-3).Item2)
                loops.AddRange(cut.Loops.Where(l => l.Length >= 3));
            foreach (Vec2[] loop in loops)
                for (int i = 0; i < loop.Length; i++) lines.Add((loop[i], loop[(i + 1) % loop.Length]));
        }
        else
        {
            // Upward views use a frame moved 1000 along Dir and reversed; overhead uses the frame
            // with its origin moved 1000 against Dir.
            ViewFrame ref_ = s.Up ? new ViewFrame(p.Origin + p.Dir * 1000, p.Right, p.Up, p.Dir * -1)
                : kind == Seen.Overhead ? p with { Origin = p.Origin - p.Dir * 1000 } : p;
            foreach (Seg2 seg in HiddenLines.Draw([(solid, 0)], ref_, false, double.PositiveInfinity).Item1)
                lines.Add((seg.A, seg.B));
        }
        if (lines.Count == 0) return null;
        Vec2[] hull = Polygon2.ConvexHull(lines.SelectMany(l => new[] { l.A, l.B }).ToList());
        // A hull with fewer than three points or with no area yields no mark.
        if (hull.Length < 3 || Math.Abs(Polygon2.SignedArea(hull)) < 1e-8) return null;
        // In a single elevation a void hidden behind other elements is left out.
        if (kind == Seen.Seen && s.Kind != "plan" && plain)
        {
            // The point tested is the centre of the hull's box, taken 1e-3 past the nearest depth;
            // the host, opening and fill do not count as occluding it.
            Vec2 spot = new((hull.Min(p => p.X) + hull.Max(p => p.X)) / 2, (hull.Min(p => p.Y) + hull.Max(p => p.Y)) / 2);
            Vec3 facing = p.Origin + p.Right * spot.X + p.Up * spot.Y + p.Dir * (near + 1e-3);
            var anchors = new HashSet<string> { v.HostId };
            if (v.OpeningId is not null) anchors.Add(v.OpeningId);
            if (v.FillId is not null) anchors.Add(v.FillId);
            if (c.Occluded(facing, anchors)) return null;
        }
        // Each piece's lines are moved sideways by its station offset.
        Vec2 shift = new(station, 0);
        var (width, color, dash) = kind switch
        {
            Seen.Cut => pens.Of("cut", Widths.Item1),
            Seen.Overhead => pens.Of("overhead", Widths.Item3, Dashes.Of("dashed")),
            Seen.Hidden => pens.Of("hidden", Widths.Item3, Dashes.Of("hidden")),
            _ => pens.Of("projection", Widths.Item2),
        };
        var mark = new ViewMark(v.SelectId);
        mark.Data = new JsonObject { ["void"] = v.Mark, ["key"] = v.Key };
        foreach (var (a, b) in lines) mark.Line(a + shift, b + shift, Layer, width, color, dash);
        // A cross marks the void's section.
        foreach (var (a, b) in Cross(hull))
            mark.Line(a + shift, b + shift, Layer, Math.Min(width, Widths.Item3), color, dash);
        foreach (Vec2 h in hull) mark.Snaps.Add(h + shift);
        TextStyle style = Standards.TextOf(c.Book);
        // height is the style's text height in drawing units.
        double mm = c.Mm, height = style.Height * mm;
        Vec2 shifted = new(hull.Min(p => p.X), hull.Min(p => p.Y)); shifted += shift;
        Vec2 far2 = new(hull.Max(p => p.X), hull.Max(p => p.Y)); far2 += shift;
        var lines2 = new List<string> { v.Mark };
        if (sizes) lines2.Add(Size(v, c.Book, LevelDatum.Of(c)));
        double tw = lines2.Max(t => LabelParts.Width(t, height, null, false, false));
        // Lines are spaced 1.4 heights apart: two lines of height 2 give 2 × (1 + 1.4) = 4.8.
        double th = height * (1 + 1.4 * (lines2.Count - 1));
        // In plan a wall void's label follows the wall, read left to right.
        Vec2 u = new(1, 0);
        if (s.Kind == "plan" && inWall)
            if (v.Along is { } along)
            {
                // The wall's direction is projected onto the view's right and up axes.
                Vec2 side = new(Vec3.Dot(along.At(0), p.Right), Vec3.Dot(along.At(0), p.Up));
                if (side.Length > 1e-9) u = side.Normalized();
            }
        // u is flipped to point right, or up when vertical, so the label reads left to right.
        if (u.X < -1e-9 || (Math.Abs(u.X) <= 1e-9 && u.Y < 0)) u *= -1;
        Vec2 across = new(-u.Y, u.X);
        Vec2 middle = (shifted + far2) * 0.5;
        var parts = LabelParts.Of(c.View.Attrs["voidLabels"] as JsonObject, v.Key);
        // A stored offset, in millimetres along u and across from the hull centre, overrides
        // automatic placement.
        Vec2 at = parts.D is { } foot
            ? middle + (u * foot.X + across * foot.Y) * mm
            : Place(v, s, inWall, hull, shift, middle, u, across, tw, th, height, obstacles);
        // The label stays at angle 0 unless a rotation is stored; then it is u's angle plus that
        // turn, kept upright.
        double angle = parts.Rot is { } turn ? LabelParts.Upright(LabelParts.AngleOf(u) + turn) : 0;
        Vec2 shown = LabelParts.Dir(angle);
        Vec2 perp = new(-shown.Y, shown.X);
        // Lines stack centred on at: with two lines th is 2.4 heights, so the offsets are +0.7 and
        // −0.7 heights along perp.
        for (int i = 0; i < lines2.Count; i++)
            mark.Text(new PenText(at + perp * (th / 2 - height / 2 - 1.4 * height * i),
                lines2[i], style.Height, angle, "middle", "middle", i == 0 || style.Bold, style.Font, style.Italic), color);
        // The placed label becomes an obstacle for the voids that follow.
        obstacles.Box((at, tw / 2, th / 2, angle));
        mark.Data["label"] = LabelParts.TextData("label", at, middle, u, across, mm, angle, LabelParts.AngleOf(u),
            at + shown * (tw / 2 + height), parts, (at, tw / 2, th / 2, angle));
        mark.Data["view"] = c.View.Id;
        return mark;
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("view.voidLabel", "Move void label", (ctx, a) =>
        {
            var (view, save) = GraphicsSets.Target(ctx, (string?)a["viewId"]
                ?? throw new CommandException("A void's label is on a view."));
            string? key = ((string?)a["key"])?.Trim();
            // The arguments are copied, with the trimmed key added as "part", for
            // LabelParts.Apply.
            JsonObject p = a.DeepClone().AsObject(); p["part"] = key;
            JsonObject attrs = view.CloneAttrs();
            JsonObject? all = LabelParts.Apply(attrs["voidLabels"] as JsonObject, p);
            // When Apply returns null, the attribute is removed rather than left empty.
            if (all is not null) attrs["voidLabels"] = all; else attrs.Remove("voidLabels");
            save(attrs);
            return null;
        });
    }

    /// A quadrilateral's two diagonals, otherwise the extreme points along both diagonal axes.
    private static IEnumerable<(Vec2, Vec2)> Cross(Vec2[] hull)
    {
        // A four-point hull gets its diagonals, joining opposite corners.
        if (hull.Length == 4) { yield return (hull[0], hull[2]); yield return (hull[1], hull[3]); yield break; }
        foreach (Vec2 axis in new[] { new Vec2(1, 1), new Vec2(1, -1) })
            yield return (hull.MinBy(p => Vec2.Dot(p, axis)), hull.MaxBy(p => Vec2.Dot(p, axis)));
    }

    private enum Seen { Cut, Seen, Hidden, Overhead }

    public static string Size(OpeningVoid v, StyleBook book, LevelDatum? datum = null)
    {
        string units = book.Units;
        string L(double metres) => TagText.Length(metres, "project", units);
        // Round voids show "Ø" and the diameter; others show width × height.
        string s = v.Diameter is double d ? "Ø" + L(d) : L(v.Width) + "×" + L(v.Height);
        if (v.Kind is "wall" or "door" or "window" && Measure.Bounds(v.Solid) is { } bounds)
            s += " " + (datum?.Text(bounds.Item1.Z, book) ?? LevelDatum.Number(bounds.Item1.Z, book));
        return s;
    }
}
