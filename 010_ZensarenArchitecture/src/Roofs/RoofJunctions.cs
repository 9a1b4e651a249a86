// RoofJunctions — valley crossings. Where a roof's eave footprint overlaps
// another's the two BODIES' slabs are cut where they actually intersect.
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

public static class RoofJunctions
{
    /// Plate-level difference above which one roof counts as sitting over the other.
    public const double Stacked = 0.05;
    const double Tol = 0.001, Proud = 0.001;

    readonly record struct Lin(double A, double B, double C)
    { public double At(Vec2 p) => A * p.X + B * p.Y + C; public static Lin operator -(Lin x, Lin y) => new(x.A - y.A, x.B - y.B, x.C - y.C); public Lin Plus(double d) => this with { C = C + d }; }
    sealed record Piece(Vec2[] Ring, Lin Bottom, Lin Top, int Plane, double Cos);
    sealed record Body(Entity Roof, double PlateZ, List<Piece> Pieces, Vec2 Min, Vec2 Max);

    /// One overlap: the eave portion where the two roofs' slabs actually
    /// meet, and this roof's plane over it (`Area` is its true slope
    /// area there). `Under` = this body is the lower of the pair.
    public sealed record Cut(int Plane, Vec2[] Region, double Cos)
    {
        public double ProjectedArea => Math.Abs(Polygon2.SignedArea(Region));
        public double Area => ProjectedArea / Cos;
        public bool Under { get; init; }
    }

    /// Where the two bodies' slabs intersect, seen vertically: per piece
    /// pair the vertical difference of the two bottoms and of the two tops
    /// is linear, the overlap is convex, and the zero set of a linear
    /// function on a convex set is one half-plane — so this is exact, each
    /// answer clipped to the projected overlap of that pair of pieces.
    public static List<Cut> Cuts(Roof.Resolved r, RoofShape? shape, IModelView m)
    {
        var cuts = new List<Cut>();
        // Imported roofs get no body and so are never cut.
        var me = r.Roof.Attrs["imported"] == null ? BodyOf(r, shape) : null;
        if (me == null) return cuts;
        foreach (var o in m.OfClass("IfcRoof"))
        {
            if (o.Id == r.Roof.Id) continue;
            var p = Roof.Resolve(o, m);
            if (p == null) continue;
            double dz = p.PlateZ - r.PlateZ;
            // A roof whose plate is more than Stacked below this one is handled from that roof's
            // side, so each pair is cut only once. Plates within ±Stacked count as level, and both
            // roofs then cut each other.
            if (dz < -Stacked) continue;
            bool under = dz > Stacked;
            var eaves = Roof.EaveOutline(p);
            if (!Overlap(me, eaves)) continue;
            var them = BodyOf(p, p.Flat ? null : Roof.Solve(p).Shape);
            if (them == null) continue;
            foreach (var a in me.Pieces)
            foreach (var b in them.Pieces)
            {
                var ov = Convex(a.Ring, b.Ring);
                if (ov.Count < 3) continue;
                // The higher roof's plane breaks the lower's bottom; the
                // zero set is one half-plane on the convex overlap.
                var keep = under ? a.Top - b.Bottom : b.Top - a.Top;
                var region = Polygon2.ClipHalf(ov, v => keep.At(v) - Proud);
                if (region.Count < 3 || Math.Abs(Polygon2.SignedArea(region)) <= 1e-6) continue;
                cuts.Add(new Cut(a.Plane, [.. region], a.Cos) { Under = under });
            }
        }
        return cuts;
    }

    /// Each overlap, extruded through the full height of the parts as a
    /// `roof-junction` prism, is subtracted from every part it meets
    /// (downpipes excepted). A part the boolean cannot cut stays whole and
    /// is reported.
    public static List<GeometryPart> Apply(IReadOnlyList<GeometryPart> parts, IReadOnlyList<Cut> cuts, ISolidBooleans booleans, List<string> diags)
    {
        static bool Cuttable(GeometryPart p) => p.Key?.StartsWith("downpipe:") != true;
        if (cuts.Count == 0) return parts.ToList();
        var bounds = parts.Where(Cuttable).Select(p => Measure.Bounds(p.Solid)).OfType<(Vec3, Vec3)>().ToList();
        if (bounds.Count == 0) return parts.ToList();
        double z0 = bounds.Min(b => b.Item1.Z) - 0.1, z1 = bounds.Max(b => b.Item2.Z) + 0.1;
        // Each region grows outward by Tol so the prism fully clears coincident faces. The prism
        // spans every cuttable part's height plus 0.1 above and below.
        var tools = cuts.Select(c => Prism.ExtrudeFootprint(Polygon2.Offset(c.Region, c.Region.Select(_ => Tol).ToArray()), z0, z1 - z0, "roof-junction"))
                        .OfType<Solid>().ToList();
        // The null-forgiving operator assumes every extruded tool has bounds.
        var boxes = tools.Select(t => Measure.Bounds(t)!.Value).ToList();
        var result = new List<GeometryPart>();
        foreach (var part in parts)
        {
            // Downpipes and parts without bounds pass through unchanged.
            if (!Cuttable(part) || Measure.Bounds(part.Solid) is not { } pb) { result.Add(part); continue; }
            // The box test only filters parts, so a part that passes it may still get a difference
            // that removes nothing.
            var hits = tools.Where((_, k) => Meets(boxes[k], pb)).ToList();
            if (hits.Count == 0) { result.Add(part); continue; }
            try
            {
                var cut = booleans.Difference(part.Solid, hits, part.Solid.Tag);
                // A null difference drops the part from the result.
                if (cut != null)
                    result.Add(part with { Solid = cut, Pieces = CutPriorities.CutPieces(part.Pieces, hits, booleans, null) });
            }
            catch (InvalidOperationException e)
            {
                diags.Add(part.Name + ": could not be cut where it meets another roof (" + e.Message + ").");
                result.Add(part);
            }
        }
        return result;
    }

    /// Plan lines of the roof trimmed to the portions that survive the cuts.
    public static List<PlanItem> Plan(IReadOnlyList<PlanItem> items, Roof.Resolved r, RoofShape? shape, IReadOnlyList<Cut> cuts)
    {
        if (cuts.Count == 0) return items.ToList();
        var own = Own(r, shape);
        var result = new List<PlanItem>();
        foreach (var item in items)
        {
            if (item.Kind is not ("overhead" or "ridge" or "hip" or "valley" or "break") || item.Points.Count < 2)
            {
                result.Add(item);
                continue;
            }
            int n = item.Points.Count;
            var segs = Enumerable.Range(0, item.Closed ? n : n - 1)
                .Select(i => (a: item.Points[i], b: item.Points[(i + 1) % n]))
                .Select(s => (s.a, s.b, kept: Kept(cuts, own, s.a, s.b)))
                .ToList();
            // Items with nothing removed are kept whole, which preserves closed rings.
            if (segs.All(s => s.kept is [(0.0, 1.0)]))
            {
                result.Add(item);
                continue;
            }
            foreach (var (a, b, kept) in segs)
                foreach (var (t0, t1) in kept)
                    if (t1 - t0 > 1e-9)
                        result.Add(item with { Closed = false, Points = new[] { a + (b - a) * t0, a + (b - a) * t1 } });
        }
        return result;
    }

    /// Share (0..1) of the segment a→b that survives the cuts.
    public static double ShareKept(Roof.Resolved r, RoofShape? shape, IReadOnlyList<Cut> cuts, Vec2 a, Vec2 b)
        => cuts.Count == 0 ? 1 : Kept(cuts, Own(r, shape), a, b).Sum(x => x.Item2 - x.Item1);

    /// <summary>
    /// Sloped roofs use their plane outlines, while flat roofs and missing shapes fall back to the
    /// eave outline.
    /// </summary>
    static List<Vec2[]> Own(Roof.Resolved r, RoofShape? shape)
        => !r.Flat && shape != null
            ? shape.Planes.Select(p => p.Points.Select(q => q.Xy).ToArray()).ToList()
            : [Roof.EaveOutline(r)];

    /// Parameter intervals of a→b where either side of the line still has
    /// roof: not inside a cut and inside one of the roof's own outlines.
    static List<(double, double)> Kept(IReadOnlyList<Cut> cuts, List<Vec2[]> own, Vec2 a, Vec2 b)
    {
        // A point counts as gone if any cut contains it, or if none of the roof's own outlines
        // contain it.
        bool Gone(Vec2 y) => cuts.Any(c => Polygon2.Contains(c.Region, y)) || !own.Any(o => Polygon2.Contains(o, y));
        var d = b - a;
        // A zero-length segment is treated as fully kept.
        if (d.Length < 1e-12) return [(0.0, 1.0)];
        // Each segment is probed on both sides, 0.0001 off the line, so a ridge or valley lying
        // exactly on an outline edge stays while either adjacent face survives.
        var side = d.Normalized().Perp * 0.0001;
        var ts = new List<double> { 0, 1 };
        var hits = new List<(double, double)>();
        foreach (var ring in cuts.Select(c => c.Region).Concat(own))
            foreach (var off in new[] { side, -side })
            {
                hits.Clear();
                // Every boundary crossing on either offset line becomes a breakpoint. Between
                // breakpoints the state is uniform, so testing the midpoint decides the whole
                // interval.
                Polygon2.InsideIntervals(new[] { ring }, a + off, b + off, 0, 1, hits);
                foreach (var (t0, t1) in hits) { ts.Add(t0); ts.Add(t1); }
            }
        ts.Sort();
        var kept = new List<(double, double)>();
        for (int i = 0; i + 1 < ts.Count; i++)
        {
            double u = ts[i], v = ts[i + 1];
            if (v - u < 1e-12) continue;
            var w = a + d * ((u + v) / 2);
            if (Gone(w + side) && Gone(w - side)) continue;
            // Neighbouring kept intervals are merged so that an uncut segment comes back as
            // exactly [(0,1)].
            if (kept.Count > 0 && Math.Abs(kept[^1].Item2 - u) < 1e-12) kept[^1] = (kept[^1].Item1, v);
            else kept.Add((u, v));
        }
        return kept;
    }

    static Body? BodyOf(Roof.Resolved r, RoofShape? shape)
    {
        var pieces = new List<Piece>();
        if (r.Flat)
        {
            var bottom = new Lin(0, 0, r.BaseZ);
            foreach (var t in Triangles(Roof.EaveOutline(r)))
                pieces.Add(new Piece(t, bottom, bottom.Plus(r.Thickness), -1, 1));
        }
        else if (shape != null)
        {
            for (int i = 0; i < shape.Planes.Count; i++)
            {
                var pts = shape.Planes[i].Points;
                var nrm = VecMath.NewellNormal(pts);
                // Planes that are near vertical are skipped because dividing by nrm.Z would blow
                // up. Degenerate planes are skipped as well.
                if (pts.Count < 3 || nrm.Length < 1e-12 || Math.Abs(nrm.Z) < 1e-6 * nrm.Length) continue;
                double cos = Math.Abs(nrm.Z) / nrm.Length;
                var p0 = pts[0];
                // The bottom plane is solved for z as a linear function of x and y through the
                // first point. The top is the bottom shifted up by Thickness / cos, which is the
                // vertical height of a slab measured normal to the slope. For example, thickness
                // 0.2 at cos 0.8 gives 0.25.
                var bottom = new Lin(-nrm.X / nrm.Z, -nrm.Y / nrm.Z, p0.Z + (nrm.X * p0.X + nrm.Y * p0.Y) / nrm.Z);
                foreach (var t in Triangles(pts.Select(p => p.Xy).ToList()))
                    pieces.Add(new Piece(t, bottom, bottom.Plus(r.Thickness / cos), i, cos));
            }
        }
        if (pieces.Count == 0) return null;
        var all = pieces.SelectMany(p => p.Ring).ToList();
        return new Body(r.Roof, r.PlateZ, pieces,
            new Vec2(all.Min(p => p.X), all.Min(p => p.Y)),
            new Vec2(all.Max(p => p.X), all.Max(p => p.Y)));
    }

    static bool Overlap(Body me, IReadOnlyList<Vec2> eaves)
    {
        if (eaves.Count < 3) return false;
        double x0 = eaves.Min(p => p.X), y0 = eaves.Min(p => p.Y),
               x1 = eaves.Max(p => p.X), y1 = eaves.Max(p => p.Y);
        // This is a bounding-box pretest. Boxes that merely touch within Tol do not count as
        // overlapping.
        return x0 < me.Max.X - Tol && x1 > me.Min.X + Tol && y0 < me.Max.Y - Tol && y1 > me.Min.Y + Tol;
    }

    static IEnumerable<Vec2[]> Triangles(IReadOnlyList<Vec2> ring)
    {
        var pts = ring.ToList();
        // A closing point that repeats the first is dropped so the triangulator does not see a
        // zero-length edge.
        if (pts.Count > 1 && (pts[0] - pts[^1]).Length < 1e-9) pts.RemoveAt(pts.Count - 1);
        if (pts.Count < 3) yield break;
        // Triangles and the clip in Convex both rely on counter-clockwise order, so clockwise
        // rings are flipped first.
        if (Polygon2.SignedArea(pts) < 0) pts.Reverse();
        var flat = pts.Select(p => new Vec3(p.X, p.Y, 0)).ToList();
        foreach (var (i, j, k) in Triangulator.Face(flat, Enumerable.Range(0, pts.Count).ToArray(), null, Vec3.UnitZ, 1e-14))
        {
            Vec2[] t = [pts[i], pts[j], pts[k]];
            double area = Polygon2.SignedArea(t);
            if (Math.Abs(area) < 1e-10) continue;
            // Triangles are re-ordered counter-clockwise and slivers are dropped.
            yield return area > 0 ? t : new[] { t[0], t[2], t[1] };
        }
    }

    static List<Vec2> Convex(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
    {
        var c = a.ToList();
        for (int i = 0; i < b.Count && c.Count >= 3; i++)
        {
            var p = b[i];
            var e = b[(i + 1) % b.Count] - p;
            // Each edge of b keeps the part of c on its left, so b must be convex and
            // counter-clockwise. Triangles always returns its triangles counter-clockwise.
            c = Polygon2.ClipHalf(c, x => Vec2.Cross(e, x - p));
        }
        return c;
    }

    static bool Meets((Vec3, Vec3) a, (Vec3, Vec3) b)
        => a.Item1.X < b.Item2.X && a.Item2.X > b.Item1.X
        && a.Item1.Y < b.Item2.Y && a.Item2.Y > b.Item1.Y
        && a.Item1.Z < b.Item2.Z && a.Item2.Z > b.Item1.Z;
}
