using Zensaren.Geometry;

namespace Zensaren.Architecture.Roofs;

public static partial class RoofSolver
{
    const double Eps = 1e-9;

    /// <summary>Checks a roof's outline and rules against the rules the solver accepts: at least three corners, at least one eave, every eave's slope within its bounds, and every
    /// overhang within its bounds. Null when it is solvable.</summary>
    public static string? Problem(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules)
    {
        if (outline.Count < 3) return "A roof's outline needs at least 3 corners.";
        if (!rules.Any(r => r.Kind == EdgeKind.Eave)) return "At least one edge must be an eave.";
        foreach (var r in rules)
        {
            if (r.Kind == EdgeKind.Eave && !(r.Pitch >= 1 && r.Pitch <= 85)) return "An eave's pitch is between 1° and 85°.";
            if (!(r.Overhang >= 0) || r.Overhang > 5) return "An overhang is between 0 and 5 m.";
        }
        return null;
    }

    /// <summary>An outline as a list (closing repeat removed) with one rule per edge (padded with the last rule, or a default eave, and cut to the edge count), both run
    /// counter-clockwise (the rules reversed along with the outline).</summary>
    public static (List<Vec2> Pts, List<EdgeRule> Rules) Orient(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules)
    {
        var pts = outline.ToList();
        // A closing point that repeats the first corner within Eps is dropped, so it does not make
        // a zero-length edge.
        if (pts.Count > 1 && (pts[0] - pts[^1]).Length < Eps) pts.RemoveAt(pts.Count - 1);
        var rs = rules.ToList();
        while (rs.Count < pts.Count) rs.Add(rs.Count > 0 ? rs[^1] : new EdgeRule(EdgeKind.Eave, 30, 0.5));
        rs = rs.Take(pts.Count).ToList();

        // Orientation is fixed only when there are three or more corners; with fewer, the points
        // and rules come back in their given order.
        if (pts.Count >= 3 && Polygon2.SignedArea(pts) < 0)
        {
            int n = pts.Count;
            pts.Reverse();
            // Reversing the points turns edge j into edge n-2-j, so the rules are remapped the
            // same way. With n = 4, new edge 0 takes old rule 2, and new edge 3 takes old rule 3.
            rs = Enumerable.Range(0, n).Select(j => rs[(2 * n - 2 - j) % n]).ToList();
        }

        return (pts, rs);
    }

    /// <summary>
    /// A polygon with each edge offset by its own distance.
    /// </summary>
    public static Vec2[] OffsetEdges(IReadOnlyList<Vec2> pts, IReadOnlyList<double> d) => Polygon2.Offset(pts, d);

    /// <summary>
    /// Solves a roof with a mansard break: the roof below the break height is kept, and above it a second roof at the upper pitch is solved over the break's outline and
    /// raised onto it. Throws when the break does not fit the outline.
    /// </summary>
    public static RoofShape Solve(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules, Mansard mansard)
    {
        if (mansard is null) return Solve(outline, rules);
        var basePart = Solve(outline, rules);
        var (pts, rs) = Orient(outline, rules);
        double hb = mansard.BreakHeight;

        // A negative offset moves each eave inward by the run that covers the break height at its
        // pitch. At 45° with hb = 3 m, that is 3 m in. Gables do not move.
        double Drop(EdgeRule r) => r.Kind == EdgeKind.Eave ? -hb / Math.Tan(r.Pitch * Math.PI / 180) : 0;
        var brk = OffsetEdges(pts, rs.Select(Drop).ToArray());
        // The break outline must keep real area, and each edge must keep its length and direction.
        // An edge that flips or collapses means the lower slopes have met before the break height.
        if (Polygon2.SignedArea(brk) <= 1 || !Enumerable.Range(0, pts.Count).All(i =>
        {
            var e = brk[(i + 1) % pts.Count] - brk[i];
            var o = pts[(i + 1) % pts.Count] - pts[i];
            return e.Length > 1e-6 && Vec2.Dot(e, o) > 1e-4 * e.Length * o.Length;
        })
            || hb <= 0 || basePart.Height <= hb + 1e-6)
            throw new ArgumentException("The mansard does not fit: its break is too high for this outline.");
        // The upper roof rises from the break outline itself, so its overhangs are zeroed. Only
        // eave pitches change; gables keep theirs.
        var upperPart = Solve(brk, rs.Select(r => r with { Pitch = r.Kind == EdgeKind.Eave ? mansard.UpperPitch : r.Pitch, Overhang = 0 }).ToList());

        // The lower roof is cut at hb, and the upper roof is lifted by hb so its eaves sit on the
        // cut.
        var planes = basePart.Planes.Select(p => p with { Points = RoofSolver.ClipHalf(p.Points, q => hb - q.Z) }).Where(p => p.Points.Count >= 3)
            .Concat(upperPart.Planes.Select(p => p with { Points = p.Points.Select(q => { var r = q; r.Z = q.Z + hb; return r; }).ToArray() }))
            .ToList();
        var gables = basePart.Gables.Select(g => (g.Edge, RoofSolver.ClipHalf(g.Points, q => hb - q.Z).ToArray()))
            .Concat(upperPart.Gables.Select(g => (g.Edge, g.Points.Select(q => { var r = q; r.Z = q.Z + hb; return r; }).ToArray())))
            .ToList();
        // The roof lines are worked out again over the merged planes, so the joins at the break
        // get classified too.
        return new(planes, gables, RoofSolver.Lines(planes), pts, rs, null);
    }

    /// <summary>
    /// A roof over an outline from its weighted straight skeleton: each eave gets a sloped plane at its pitch, each gable a vertical end triangle.
    /// </summary>
    public static RoofShape Solve(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules)
    {
        var (pts, rs) = Orient(outline, rules);
        if (Problem(pts, rs) is { } msg) throw new ArgumentException(msg);
        int n = pts.Count;
        var tan = rs.Select(r => r.Kind == EdgeKind.Eave ? Math.Tan(r.Pitch * Math.PI / 180) : double.PositiveInfinity).ToArray();
        //Overhangs: the skeleton is built over an outline pushed out far enough for the largest overhang's drop, then lowered by that drop and trimmed back to each overhang.
        double drop = Math.Max(0, rs.Select((r, i) => r.Kind == EdgeKind.Eave ? r.Overhang * tan[i] : 0).Max());
        // Each eave is pushed out by the run that reaches the common drop at its own pitch. Gables
        // are pushed out only by their overhang.
        var cull = rs.Select((r, i) => r.Kind == EdgeKind.Eave ? drop / tan[i] : r.Overhang).ToArray();
        // The weight is the run per unit of height: 1/tan for eaves and 0 for gables. A gable
        // therefore never moves inward, and its face stands vertical.
        var faces = WeightedSkeleton.Faces(OffsetEdges(pts, cull), rs.Select((r, i) => r.Kind == EdgeKind.Eave ? 1 / tan[i] : 0).ToArray());
        var planes = new List<RoofPlane>();
        var gables = new List<(int, Vec3[])>();
        for (int i = 0; i < n; i++)
        {
            var hp = faces[i];
            // Faces with fewer than three points are skipped, which leaves that edge with no plane
            // and no gable.
            if (hp.Count < 3) continue;
            var hpr = hp.Select(p => { p.Z -= drop; return p; }).ToList();
            var a = pts[i];
            var along = (pts[(i + 1) % n] - a).Normalized();
            var nIn = along.Perp;
            if (rs[i].Kind == EdgeKind.Gable)
            {
                //The apex stands over the edge, below the face's highest point.
                double top = hpr.Max(p => p.Z);
                // If several points share the top height, the first one found sets where the apex
                // sits along the edge.
                var ridge = hpr.First(p => Math.Abs(p.Z - top) < Eps);
                double apr = Vec2.Dot(ridge.Xy - a, along);
                gables.Add((i, [a.At(0), pts[(i + 1) % n].At(0), (a + along * apr).At(top)]));
            }
            else
            {
                //Trimmed back to the edge's own overhang.
                var clipped = ClipHalf(hpr, q => Vec2.Dot(q.Xy - a, nIn) + rs[i].Overhang);
                if (clipped.Count >= 3) planes.Add(new RoofPlane(i, clipped, rs[i].Pitch));
            }
        }
        return new(planes, gables, RoofSolver.Lines(planes), pts, rs, null);
    }

    /// <summary>The part of a loop on the inside of a cut (<c>Polygon2.ClipHalf</c>), without the points that repeat the one before them.</summary>
    internal static List<Vec3> ClipHalf(IReadOnlyList<Vec3> loop, Func<Vec3, double> inside)
    {
        var clipped = Polygon2.ClipHalf(loop, inside, Eps);
        // Consecutive points closer than Eps are dropped, including a last point that repeats the
        // first, so later edge keys do not get zero-length edges.
        return clipped.Where((p, i) => (p - clipped[(i + clipped.Count - 1) % clipped.Count]).Length > Eps).ToList();
    }

    /// <summary>
    /// The roof's lines: each plane edge listed once, as an eave or verge when only one plane has it, else as a ridge, hip, valley or break by how the planes sharing it
    /// fall away from it.
    /// </summary>
    private static List<RoofLine> Lines(IReadOnlyList<RoofPlane> planes)
    {
        // Points are rounded to six decimals, so corners that two planes compute slightly
        // differently still give the same key.
        static string Key(Vec3 p) => $"{p.X:F6},{p.Y:F6},{p.Z:F6}";
        var inc = new Dictionary<string, (Vec3 A, Vec3 B, List<int> Planes)>();
        var order = new List<string>();
        for (int pi = 0; pi < planes.Count; pi++)
        {
            var pts = planes[pi].Points;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                string ka = Key(a), kb = Key(b);
                // The ends are sorted in the key, so the same edge walked in either direction by
                // two planes is counted once.
                string key = string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka;
                if (!inc.TryGetValue(key, out var e)) { e = (a, b, []); inc[key] = e; order.Add(key); }
                e.Planes.Add(pi);
            }
        }

        var lines = new List<RoofLine>();
        foreach (var key in order)
        {
            var (pa0, pb0, shared) = inc[key];
            bool low = Math.Abs(pa0.Z - pb0.Z) < 1e-6;                                                       //level

            // An edge that belongs to only one plane is an eave when it is level and a verge when
            // it slopes.
            if (shared.Count == 1) { lines.Add(new(low ? LineKind.Eave : LineKind.Verge, pa0, pb0)); continue; }

            //A level shared edge is a ridge when every plane falls away from it, read just off the edge on each plane's own side.
            if (low)
            {
                var midH = ((pa0 + pb0) * 0.5).Xy;
                var across = (pb0 - pa0).Xy.Normalized().Perp;
                bool FallsAway(int k)
                {
                    var ps = planes[k].Points;
                    var c = new Vec2(ps.Average(q => q.X), ps.Average(q => q.Y));
                    var side = Vec2.Dot(c - midH, across) >= 0 ? across : -across;
                    // Height is read 0.01 m to the plane's side of the edge, using the side its
                    // centroid lies on.
                    return PlaneZ(ps)(midH + side * 0.01) < pa0.Z - Eps;
                }
                lines.Add(new(shared.All(FallsAway) ? LineKind.Ridge : LineKind.Break, pa0, pb0));
            }
            else
            {
                //A sloped shared edge is a hip when the first plane lies below the second one's extension just off the edge, else a valley; listed from its low end up.
                var pa = pa0.Z < pb0.Z ? pb0 : pa0;
                var pb = pa0.Z < pb0.Z ? pa0 : pb0;
                var a = new Vec2(planes[shared[0]].Points.Average(p => p.X), planes[shared[0]].Points.Average(p => p.Y));
                var mid = (pa.Xy + pb.Xy) * 0.5;
                var across = (pb0.Xy - pa0.Xy).Normalized().Perp;
                if (Vec2.Dot(across, a - mid) < 0) across = -across;                                         //toward the first plane
                var side = mid + across * 0.01;
                // Only the first two planes sharing the edge are compared; any further ones are
                // ignored.
                var other = PlaneZ(planes[shared[1]].Points)(side);
                lines.Add(new(PlaneZ(planes[shared[0]].Points)(side) < other - Eps ? LineKind.Hip : LineKind.Valley, pb, pa));
            }
        }
        return lines;
    }

    /// <summary>A plane's height over a plan point, read from its points (a vertical plane gives its first point's height).</summary>
    public static Func<Vec2, double> PlaneZ(IReadOnlyList<Vec3> pts) => p =>
    {
        var nrm = VecMath.NewellNormal(pts);
        var a = pts[0];
        return Math.Abs(nrm.Z) < 1e-12 ? a.Z : a.Z - (nrm.X * (p.X - a.X) + nrm.Y * (p.Y - a.Y)) / nrm.Z;
    };
}
