using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Drafting.Cad;

/// <summary>Drawing-editor operations: Offset, Trim, Extend, Fillet, Chamfer. Pure
/// geometry: each returns the shapes it produces and leaves it to the caller to put
/// them in the drawing.</summary>
public static class Ops
{
    /// <summary>A copy of <paramref name="s"/> moved by <paramref name="d"/> toward the
    /// side of <paramref name="side"/>: a line sideways, a circle, arc or ellipse
    /// radially, a polyline along its segments. Null when nothing would be left.</summary>
    public static Shape? Offset(Shape s, double d, Vec2 side)
    {
        switch (s)
        {
            case Ellipse ell:
                return OffsetEllipse(ell, d, side);
            case Line li:
            {
                Vec2 n = Geo.Norm(li.B - li.A).Perp;
                int sign = Vec2.Cross(li.B - li.A, side - li.A) >= 0 ? 1 : -1;
                return new Line(li.A + n * (d * sign), li.B + n * (d * sign));
            }
            case Circle c:
            {
                Vec2 to = side - c.C;
                double r = to.Length > c.R ? c.R + d : c.R - d;
                return r > 1e-9 ? new Circle(c.C, r) : null;
            }
            case Arc a:
            {
                Vec2 to = side - a.C;
                double r = to.Length > a.R ? a.R + d : a.R - d;
                return r > 1e-9 ? a with { R = r } : null;
            }
            case Polyline pl:
            {
                var pts = Polyline2.Dedupe(pl.Pts, pl.Closed);
                if (pts.Count < 2) return null;
                int sign;
                if (pl.Closed)
                {
                    bool inside = Polygon2.Contains(pts, side);
                    bool ccw = Polygon2.SignedArea(pts) > 0;
                    sign = inside == ccw ? 1 : -1;   // inside ⇒ shrink (AutoCAD)
                }
                else
                {
                    var seg = Enumerable.Range(0, pts.Count - 1)
                        .Select(i => (a: pts[i], b: pts[i + 1])).MinBy(x => Geo.NearestOnSegment(side, x.a, x.b).Dist);
                    Vec2 n = seg.b - seg.a;
                    sign = Vec2.Cross(n, side - seg.a) >= 0 ? 1 : -1;
                }
                var off = Polyline2.Offset(pts, d * sign, pl.Closed);
                return off.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y)) ? new Polyline(off, pl.Closed) : null;
            }
        }
        return null;
    }

    /// <summary>Offset for an ellipse target, traced as a polyline: every point of the
    /// ellipse is pushed along its own normal by <paramref name="d"/>, and each step is
    /// split until its midpoint lies within tolerance of the chord. A click inside the
    /// ellipse shrinks it, a click outside grows it. Null for a degenerate ellipse, or
    /// when shrinking past the tightest radius of curvature.</summary>
    public static Polyline? OffsetEllipse(Ellipse e, double d, Vec2 side)
    {
        double a = e.A, b = Math.Abs(e.B);
        // A degenerate axis leaves no curve to offset.
        if (a <= 1e-12 || b <= 1e-12) return null;
        var (fx, fy) = Geo.EllipseFrame(e, side);
        // Inside shrinks; no further than the smallest radius of curvature,
        // min(a,b)²/max(a,b), past which the offset folds over itself.
        bool inside = fx * fx + fy * fy < 1.0;
        // Example: a=4, b=1 gives a limit of 1·1/4 = 0.25, so any d of 0.25 or more inside returns
        // null.
        if (inside && d >= Math.Min(a, b) * Math.Min(a, b) / Math.Max(a, b) - 1e-9)
            return null;
        // Every point moves along its own normal, the tangent turned by a quarter
        // turn and signed by the ellipse's orientation (+1 CCW, -1 CW).
        int orient = Math.Sign(Vec2.Cross(e.M, e.N));
        // Inside the ellipse the offset is negative. Only a positive dist enlarges the bounding
        // axes used for the chord count.
        double dist = inside ? -d : d;
        double phi0 = e.Whole ? 0 : e.Start, psweep = e.Sweep;
        (double bx, double by) = (a + Math.Max(0, dist), b + Math.Max(0, dist));
        // Chords are sized for the larger of the two curves, so an outward offset gets at least as
        // many steps as the ellipse itself. A whole ellipse asks for at least 8, an arc for at
        // least 2.
        int segs = Chords.Ellipse(bx, by, psweep, e.Whole ? 8 : 2);
        var pts = new List<Vec2> { At(phi0) };

        // Keep splitting until each midpoint lies within tolerance of the chord
        // between its neighbours, up to a fixed depth.
        const double errSquared = 0.0009000000000000001;
        // Below errSquared, or past depth5 halvings (about a million pieces per step), a step is
        // kept as it stands, so an At that never settles on a chord still returns.
        const int depth5 = 20;
        void Split(double ta, double tb, Vec2 pa, Vec2 pb, int depth)
        {
            double tm = (ta + tb) / 2; Vec2 pm = At(tm);
            // The distance NearestOnSegment returns is compared against a constant named as a
            // squared value; changing either side changes how finely the curve is traced.
            if (depth < depth5 && Geo.NearestOnSegment(pm, pa, pb).Dist > errSquared)
            {
                Split(ta, tm, pa, pm, depth + 1);
                Split(tm, tb, pm, pb, depth + 1);
            }
            else pts.Add(pb);
        }
        for (int k = 0; k < segs; k++)
            Split(phi0 + psweep * k / segs, phi0 + psweep * (k + 1) / segs, pts[^1], At(phi0 + psweep * (k + 1) / segs), 0);

        // A whole ellipse ends where it started, so the closing point repeats the first one; it is
        // dropped because the polyline is marked closed.
        if (e.Whole) pts.RemoveAt(pts.Count - 1);
        return pts.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y)) ? new Polyline(pts, e.Whole) : null;

        // The offset point of ellipse parameter t: e(t) pushed along its normal
        // (the tangent rotated a quarter turn) by the signed offset.
        Vec2 At(double t)
        {
            Vec2 tan = e.M * -Math.Sin(t) + e.N * Math.Cos(t);
            // The tangent (tx, ty) turned to (ty, -tx) points outward on a CCW ellipse, and orient
            // flips it for a CW one, so a positive dist always grows the curve.
            return e.At(t) + Geo.Norm(new(tan.Y, -tan.X)) * (orient * dist);
        }
    }

    /// <summary>Distance from <paramref name="p"/> to <paramref name="s"/> — to its
    /// <em>infinite extension</em> for a line, to its full circle for a circle or an
    /// arc, and to the nearest point of the shape itself otherwise.</summary>
    public static double ThroughDistance(Shape s, Vec2 p) => s switch
    {
        Line l => Math.Abs(Vec2.Cross(Geo.Norm(l.B - l.A), p - l.A)),
        Circle c => Math.Abs((p - c.C).Length - c.R),
        Arc a => Math.Abs((p - a.C).Length - a.R),
        _ => Geo.Nearest(s, p).Dist,
    };

    /// <summary>The parts of <paramref name="target"/> left standing once the piece
    /// between <paramref name="cutters"/>' crossings that holds <paramref name="pick"/>
    /// is taken out. Null when nothing crosses it (a circle, a whole ellipse or a closed
    /// polyline needs two crossings). Each surviving part is its own shape — an arc stays
    /// an arc, an ellipse an ellipse arc.</summary>
    public static List<Shape>? Trim(Shape target, IEnumerable<Shape> cutters, Vec2 pick)
    {
        // A shape never cuts itself, whether it is the same object or an equal copy.
        var others = cutters.Where(c => !ReferenceEquals(c, target) && !c.Equals(target)).ToList();
        switch (target)
        {
            case Line l:
            {
                // Crossings at the very ends (t of 0 or 1) would leave zero-length pieces, so they
                // are left out.
                var cuts = Params(others, target, q => T(l.A, l.B, q)).Where(t => t > 1e-9 && t < 1 - 1e-9);
                if (!cuts.Any()) return null;
                return Pieces(cuts, 0, 1, T(l.A, l.B, Geo.NearestOnSegment(pick, l.A, l.B).P))
                    .Select(x => (Shape)new Line(l.A + (l.B - l.A) * x.lo, l.A + (l.B - l.A) * x.hi)).ToList();
            }
            case Polyline pl when !pl.Closed: return TrimPath(pl.Pts, false, others, target, pick);
            case Polyline pl when pl.Closed: return TrimPath(pl.Pts, true, others, target, pick);
            case Circle c:
            {
                static double At(Vec2 q, Vec2 cc) => Geo.NormAngle(Math.Atan2(q.Y - cc.Y, q.X - cc.X));
                var cuts = Params(others, target, q => At(q, c.C));
                if (cuts.Count < 2) return null;
                double p = At(pick, c.C);
                return CyclicPieces(cuts, Math.Tau, p).Select(x => (Shape)new Arc(c.C, c.R, Geo.NormAngle(x.lo), Geo.NormAngle(x.hi))).ToList();
            }
            case Arc a:
            {
                double s = a.Sweep;
                var cuts = Params(others, target, q => Geo.NormAngle(Math.Atan2(q.Y - a.C.Y, q.X - a.C.X) - a.Start))
                    .Where(t => t > 1e-9 && t < s - 1e-9);
                if (!cuts.Any()) return null;
                double p = at(pick);
                // A pick in the arc's open gap (p beyond the sweep) is snapped to whichever end of
                // the arc is nearer in angle, so the end piece on that side is the one removed.
                if (p > s) p = p - s < Math.Tau - p ? s : 0;   // the side of the gap nearer the pick
                return Pieces(cuts, 0, s, p).Select(x => (Shape)new Arc(a.C, a.R, Geo.NormAngle(a.Start + x.lo), Geo.NormAngle(a.Start + x.hi))).ToList();
                // A local function declared after the return; it is still in scope for the line
                // that computes p.
                double at(Vec2 q) => Geo.NormAngle(Math.Atan2(q.Y - a.C.Y, q.X - a.C.X) - a.Start);
            }
            case Ellipse el:
            {
                var edge = new EllipseEdge(el.C, el.M, el.Ratio, true);
                // A whole ellipse has no ends: as for a circle, the piece between the
                // crossings either side of the pick is removed and the rest are kept.
                if (el.Whole)
                {
                    var cuts = Params(others, target, q => Geo.NormAngle(edge.Param(q)))
                        .Distinct(new Near()).OrderBy(t => t).ToList();
                    if (cuts.Count < 2) return null;
                    double p = Geo.NormAngle(edge.Param(pick));
                    return CyclicPieces(cuts, Math.Tau, p)
                        .Select(x => (Shape)(el with { Start = Geo.NormAngle(x.lo), End = Geo.NormAngle(x.hi) })).ToList();
                }
                double sweep = el.Sweep, p2 = el.Start;
                var cuts2 = Params(others, target, q => Geo.NormAngle(edge.Param(q) - el.Start))
                    .Where(t => t > 1e-9 && t < sweep - 1e-9);
                if (!cuts2.Any()) return null;
                double at2 = Geo.NormAngle(edge.Param(pick) - el.Start);
                // As for an arc: a pick in the gap of an ellipse arc snaps to the nearer end, at 0
                // or at sweep.
                if (at2 > sweep) at2 = at2 - sweep < Math.Tau - at2 ? sweep : 0;
                return Pieces(cuts2, 0, sweep, at2).Select(x => (Shape)(el with { Start = Geo.NormAngle(p2 + x.lo), End = Geo.NormAngle(p2 + x.hi) })).ToList();
            }
        }
        return null;
    }

    /// <summary>Parameter of <paramref name="p"/>'s projection onto the line through
    /// <paramref name="a"/> and <paramref name="b"/>: 0 at a, 1 at b.</summary>
    static double T(Vec2 a, Vec2 b, Vec2 p)
    {
        var ab = b - a;
        // The denominator has a floor of 1e-18, so a zero-length segment gives 0 and not NaN.
        return Vec2.Dot(p - a, ab) / Math.Max(Vec2.Dot(ab, ab), 1e-18);
    }

    /// <summary>Parameters along <paramref name="target"/> (<paramref name="param"/>) at
    /// every crossing with the <paramref name="others"/>, sorted and de-duplicated.</summary>
    static List<double> Params(List<Shape> others, Shape target, Func<Vec2, double> param)
        => others.SelectMany(o => Geo.Intersect(target, o)).Select(param).Distinct(new Near()).OrderBy(t => t).ToList();

    /// <summary>The sub-intervals of (<paramref name="lo"/>,<paramref name="hi"/>) left
    /// after cutting at <paramref name="cuts"/>, without the first one holding
    /// <paramref name="pick"/>.</summary>
    static List<(double lo, double hi)> Pieces(IEnumerable<double> cuts, double lo, double hi, double pick)
    {
        var edges = new List<double> { lo };
        edges.AddRange(cuts);
        edges.Add(hi);
        var result = new List<(double, double)>();
        bool dropped = false;
        for (int i = 0; i + 1 < edges.Count; i++)
        {
            double a = edges[i], b = edges[i + 1];
            // The interval the pick fell in is the one that is removed (AutoCAD's
            // reading of a trim pick).
            if (!dropped && pick >= a - 1e-12 && pick <= b + 1e-12) { dropped = true; continue; }
            result.Add((a, b));
        }
        return result;
    }

    /// <summary>As <see cref="Pieces"/>, but around a closed curve of the given
    /// <paramref name="period"/>: the intervals between consecutive cuts, the last one
    /// wrapping to the first, without those holding the pick.</summary>
    static List<(double lo, double hi)> CyclicPieces(List<double> cuts, double period, double pick)
    {
        var result = new List<(double, double)>();
        for (int i = 0; i < cuts.Count; i++)
        {
            double a = cuts[i], b = i + 1 < cuts.Count ? cuts[i + 1] : cuts[0] + period;
            // The interval the pick falls in is the one that goes, so a pick on the
            // seam or on an endpoint answers "remove the part you touched".
            double p = pick < a ? pick + period : pick;
            // With the slack, a pick exactly on a cut drops both intervals that meet there.
            if (p >= a - 1e-12 && p <= b + 1e-12) continue;
            result.Add((a, b));
        }
        return result;
    }

    /// <summary>Trim for a polyline, closed or open: cut it at every crossing with the
    /// cutters and drop the piece the pick fell on. An open path keeps the pieces before
    /// and after; a closed one needs two crossings and keeps the rest of the ring.</summary>
    static List<Shape>? TrimPath(IReadOnlyList<Vec2> pts, bool closed, List<Shape> others, Shape target, Vec2 pick)
    {
        if (!closed)
        {
            var cuts = Params(others, target, q => PathParam(pts, false, q)).Where(t => t > 1e-9 && t < pts.Count - 1 - 1e-9);
            if (!cuts.Any()) return null;
            return Pieces(cuts, 0, pts.Count - 1, PathParam(pts, false, pick))
                .Select(x => (Shape)new Polyline(SubPath(pts, false, x.lo, x.hi), false)).ToList();
        }
        // On a closed path the seam is not a cut: a crossing at the very end counts
        // as the start, and the piece holding the pick is removed from the ring.
        var wcuts = Params(others, target, q => PathParam(pts, true, q))
            .Select(t => t >= pts.Count - 1e-9 ? 0 : t).Distinct(new Near()).OrderBy(t => t).ToList();
        if (wcuts.Count < 2) return null;   // touched the seam only: nothing cut either side of it
        return CyclicPieces(wcuts, pts.Count, PathParam(pts, true, pick))
            .Select(x => (Shape)new Polyline(SubPath(pts, true, x.lo, x.hi), false)).ToList();
    }

    /// <summary>Position (in vertex units) of the nearest point of the path to <paramref name="p"/>;
    /// <paramref name="closed"/> counts the wrapping edge too, the open one stops short of it.</summary>
    static double PathParam(IReadOnlyList<Vec2> pts, bool closed, Vec2 p)
    {
        int n = closed ? pts.Count : pts.Count - 1;
        (double dist, double where) nearest = (double.PositiveInfinity, 0);
        for (int i = 0; i < n; i++)
        {
            var (a, b) = (pts[i], pts[(i + 1) % pts.Count]);
            var (q, dist) = Geo.NearestOnSegment(p, a, b);
            // A later segment has to be nearer by more than 1e-12 to win, so at a shared vertex
            // the earlier segment's position is kept.
            if (dist < nearest.dist - 1e-12) nearest = (dist, i + T(a, b, q));
        }
        return nearest.where;
    }

    /// <summary>The point at vertex position <paramref name="s"/> along the path.</summary>
    static Vec2 PointAt(IReadOnlyList<Vec2> pts, bool closed, double s)
    {
        int n = pts.Count;
        // s is clamped to the last segment, so s = Count-1 on an open path gives f = 1 at that
        // segment rather than reading past the end.
        int i = Math.Min((int)Math.Floor(s), closed ? n - 1 : n - 2);
        double f = s - i;
        var (a, b) = (pts[i % n], pts[(i + 1) % n]);
        return a + (b - a) * f;
    }

    /// <summary>The sub-path between vertex positions <paramref name="from"/> and
    /// <paramref name="to"/> (on a closed path these may wrap past the end). A cut that landed
    /// between vertices grows a new one at the cut, and so does a closed one's wrap-around.</summary>
    static List<Vec2> SubPath(IReadOnlyList<Vec2> pts, bool closed, double from, double to)
    {
        int n = pts.Count;
        // On a closed path the ends may lie past n, after CyclicPieces added one period; they are
        // brought back into [0, n) before a point is looked up.
        double west = closed ? from % n : from, east = closed ? (to >= n ? to - n : to) : to;
        var result = new List<Vec2> { PointAt(pts, closed, west) };
        // Walks the whole vertices strictly between the two ends. On a closed path k can pass n
        // and wraps through k % n.
        for (int k = (int)Math.Floor(from) + 1; k < to - 1e-9; k++) result.Add(pts[k % n]);
        var tail = PointAt(pts, closed, east);
        if (closed && Math.Abs(to - n) < 1e-9) tail = pts[0];   // a cut AT the seam joins it
        // Skip a repeat of the last point, so no zero-length segment is left.
        if ((tail - result[^1]).Length > 1e-12) result.Add(tail);
        return result;
    }

    /// <summary>Lengthens <paramref name="target"/> at the end nearer <paramref name="pick"/>
    /// up to the first of the <paramref name="boundaries"/> it reaches: a line or an open
    /// polyline along its end segment, an arc or an ellipse arc around its own curve. Null
    /// when nothing is reached, and for closed shapes.</summary>
    public static Shape? Extend(Shape target, IEnumerable<Shape> boundaries, Vec2 pick)
    {
        var others = boundaries.Where(c => !ReferenceEquals(c, target) && !c.Equals(target)).ToList();
        // The nearest boundary point on the ray from `from` along `dir`.
        Vec2? Hit(Vec2 from, Vec2 dir) => others.SelectMany(o => Geo.Ray(from, dir, o))
            .OrderBy(h => h.Item2).Select(h => (Vec2?)h.Item1).FirstOrDefault();
        switch (target)
        {
            case Line l:
            {
                // Ties go to the B end, which is extended.
                if ((pick - l.B).Length <= (pick - l.A).Length)
                    return Hit(l.B, l.B - l.A) is Vec2 end ? new Line(l.A, end) : null;
                return Hit(l.A, l.A - l.B) is Vec2 start ? new Line(start, l.B) : null;
            }
            case Polyline pl when !pl.Closed && pl.Pts.Count >= 2:
            {
                var pts = pl.Pts.ToList();
                if ((pick - pts[^1]).Length <= (pick - pts[0]).Length)
                {
                    if (Hit(pts[^1], pts[^1] - pts[^2]) is not Vec2 end) return null;
                    pts[^1] = end;
                }
                else
                {
                    if (Hit(pts[0], pts[0] - pts[1]) is not Vec2 start) return null;
                    pts[0] = start;
                }
                return new Polyline(pts, false);
            }
            case Ellipse el when !el.Whole:
            {
                // Start = End = 0 stands for the full ellipse here, so crossings anywhere on its
                // curve are found.
                var full = el with { Start = 0, End = 0 };
                var hits = others.SelectMany(o => Geo.Intersect(full, o))
                    .Select(q => { var (x, y) = Geo.EllipseFrame(full, q); return Math.Atan2(y, x); }).ToList();
                // Only the gap the arc leaves open can be reached.
                double room = Math.Tau - el.Sweep;
                if ((pick - el.At(el.End)).Length <= (pick - el.At(el.Start)).Length)
                {
                    // Angles past End, measured forward. Only hits inside the open gap count, so
                    // an extension never wraps over the arc itself.
                    var ahead = hits.Select(t => Geo.NormAngle(t - el.End)).Where(x => x > 1e-9 && x < room - 1e-9).ToList();
                    return ahead.Count != 0 ? el with { End = Geo.NormAngle(el.End + ahead.Min()) } : null;
                }
                var behind = hits.Select(t => Geo.NormAngle(el.Start - t)).Where(x => x > 1e-9 && x < room - 1e-9).ToList();
                return behind.Count != 0 ? el with { Start = Geo.NormAngle(el.Start - behind.Min()) } : null;
            }
            case Arc a:
            {
                // The arc's full circle, built from the ArcP primitive, so boundary crossings
                // beyond the arc's ends are found too.
                Prim circle = new ArcP(a.C, a.R, 0, 0, true);
                var hits = others.SelectMany(o => Geo.Prims(o)).SelectMany(pr => Geo.Intersect(circle, pr))
                    .Select(q => Math.Atan2(q.Y - a.C.Y, q.X - a.C.X)).ToList();
                double room = Math.Tau - a.Sweep;
                if ((pick - a.At(a.End)).Length <= (pick - a.At(a.Start)).Length)
                {
                    var ahead = hits.Select(t => Geo.NormAngle(t - a.End)).Where(x => x > 1e-9 && x < room - 1e-9).ToList();
                    return ahead.Count != 0 ? a with { End = Geo.NormAngle(a.End + ahead.Min()) } : null;
                }
                var behind = hits.Select(t => Geo.NormAngle(a.Start - t)).Where(x => x > 1e-9 && x < room - 1e-9).ToList();
                return behind.Count != 0 ? a with { Start = Geo.NormAngle(a.Start - behind.Min()) } : null;
            }
        }
        return null;
    }

    // ----- Fillet / Chamfer ------------------------------------------------

    /// <summary>The point where the two infinite lines through <c>l1</c> and <c>l2</c> meet,
    /// and each side's unit direction <em>toward the picked half-line</em> — the direction
    /// a corner reaches along, which is not necessarily the end the line stores. Null on
    /// parallel lines: there is no corner, and both commands refuse.</summary>
    static (Vec2 corner, Vec2 u1, Vec2 u2)? Corner(Line l1, Vec2 p1, Line l2, Vec2 p2)
    {
        var d1 = l1.B - l1.A;
        var d2 = l2.B - l2.A;
        double k = Vec2.Cross(d1, d2);
        // The cross-product test is made relative to the lengths, so short and long lines meet the
        // same parallel threshold.
        if (Math.Abs(k) < 1e-12 * Math.Max(d1.Length * d2.Length, 1e-18)) return null;
        // Solves A1 + d1·s = A2 + d2·u for s. The usual 2D cross-product formula for two lines
        // meeting.
        var corner = l1.A + d1 * (Vec2.Cross(l2.A - l1.A, d2) / k);
        // u1 points from the corner toward the pick, so the half-line that was picked is the one
        // kept.
        Vec2 u1 = Geo.Norm(d1) * (Vec2.Dot(p1 - corner, d1) >= 0 ? 1 : -1);
        Vec2 u2 = Geo.Norm(d2) * (Vec2.Dot(p2 - corner, d2) >= 0 ? 1 : -1);
        return (corner, u1, u2);
    }

    /// <summary><paramref name="l"/> with the end lying lower along <paramref name="u"/> —
    /// the one toward the corner — moved to <paramref name="to"/>.</summary>
    static Line EndAt(Line l, Vec2 corner, Vec2 u, Vec2 to)
        => Vec2.Dot(l.A - corner, u) <= Vec2.Dot(l.B - corner, u) ? new(to, l.B) : new(l.A, to);

    /// <summary>How far along <c>u</c> the line's own body reaches — the furthest its picked half-line goes.</summary>
    static double Reach(Line l, Vec2 corner, Vec2 u) => Math.Max(Vec2.Dot(l.A - corner, u), Vec2.Dot(l.B - corner, u));

    /// <summary>Fillets two lines with an arc of radius <paramref name="r"/> (0 = sharp corner),
    /// both cut back to the tangent points. <paramref name="p1"/>/<paramref name="p2"/> pick which
    /// half-lines keep their end at the corner; the other is cut off. Null when the lines are
    /// parallel or collinear, or when either is too short to reach its tangent point.</summary>
    public static (Line l1, Line l2, Arc? arc)? Fillet(Line l1, Vec2 p1, Line l2, Vec2 p2, double r)
    {
        if (Corner(l1, p1, l2, p2) is not var (q, u1, u2)) return null;
        // Radius 0 just brings both lines to the corner, with no arc.
        if (r <= 1e-12) return (EndAt(l1, q, u1, q), EndAt(l2, q, u2, q), null);
        // This is the angle between the half-lines, not its cosine.
        double cos = Math.Acos(Math.Clamp(Vec2.Dot(u1, u2), -1, 1));
        if (cos < 1e-9 || Math.PI - cos < 1e-9) return null;   // parallel / collinear corner
        // Tangent distance from the corner: r / tan(θ/2). Example: θ = 90° and r = 1 give d = 1,
        // and the centre lies at 1/sin 45° ≈ 1.414 along the bisector.
        double d = r / Math.Tan(cos / 2);
        if (d > Reach(l1, q, u1) + 1e-9 || d > Reach(l2, q, u2) + 1e-9) return null;
        var t1 = q + u1 * d;
        var t2 = q + u2 * d;
        var center = q + Geo.Norm(u1 + u2) * (r / Math.Sin(cos / 2));
        double a1 = Math.Atan2(t1.Y - center.Y, t1.X - center.X);
        double a2 = Math.Atan2(t2.Y - center.Y, t2.X - center.X);
        // The arc is stored counter-clockwise, so Start and End are swapped when a1→a2 would cover
        // more than half a turn.
        var arc = Geo.NormAngle(a2 - a1) <= Math.PI ? new Arc(center, r, Geo.NormAngle(a1), Geo.NormAngle(a2))
                                                    : new Arc(center, r, Geo.NormAngle(a2), Geo.NormAngle(a1));
        return (EndAt(l1, q, u1, t1), EndAt(l2, q, u2, t2), arc);
    }

    /// <summary>Fillets a line and an ellipse with an arc of radius <paramref name="r"/>.
    /// Candidate centres lie on the ellipse pushed out (or in) by <paramref name="r"/> along
    /// its normals; those lying <paramref name="r"/> from the line on the ellipse pick's side
    /// are found by a sign-change scan refined by bisection, and the one nearest both picks
    /// wins. The arc runs from its foot on the line to its foot on the ellipse, and both
    /// shapes are cut back to those feet. At radius 0 both are cut at the crossing nearest
    /// the picks. Null for a degenerate line or ellipse, or when no centre fits.</summary>
    public static (Line l, Ellipse e, Arc? arc)? Fillet(Line l, Vec2 pl, Ellipse e, Vec2 pe, double r)
    {
        double dl = (l.B - l.A).Length;
        if (dl < 1e-12 || e.A <= 1e-12 || Math.Abs(e.B) <= 1e-12) return null;
        Vec2 d = (l.B - l.A) * (1 / dl);
        double Along(Vec2 p) => Vec2.Dot(p - l.A, d);
        double OwnParam(Vec2 p)
        {
            var (cx, cy) = Geo.EllipseFrame(e, p);
            return Math.Atan2(cy, cx);
        }
        // Keeps the part of the line on the pick's side of the foot, running out to whichever
        // stored end lies furthest that way.
        Line RoomLine(Vec2 foot) => Along(pl) >= Along(foot)
            ? new(foot, Along(l.B) >= Along(foot) ? l.B : l.A)
            : new(Along(l.A) <= Along(foot) ? l.A : l.B, foot);
        Ellipse RoomEllipse(double tf)
        {
            if (e.Whole) return e;
            double inward = OwnParam(Geo.Nearest(e, pe).P);
            // When the foot lies on the drawn arc, the end on the pick's side of the foot is moved
            // to it. Otherwise the nearer of the two ends in angle is pulled out to the foot.
            if (Geo.OnEllipse(e, tf))
                return Geo.NormAngle(inward - e.Start) <= Geo.NormAngle(tf - e.Start)
                    ? e with { End = Geo.NormAngle(tf) }
                    : e with { Start = Geo.NormAngle(tf) };
            return Geo.NormAngle(tf - e.End) <= Geo.NormAngle(e.Start - tf)
                ? e with { End = Geo.NormAngle(tf) } : e with { Start = Geo.NormAngle(tf) };
        }
        // A sharp corner (radius 0): both shapes cut at the crossing nearest the picks,
        // as AutoCAD's FILLET does with no radius.
        if (r <= 1e-12)
        {
            var feet0 = Geo.LineEllipse(l.A, l.B, e);
            if (feet0.Count == 0) return null;
            var best0 = feet0.MinBy(h => (h.P - pe).Length + (h.P - pl).Length);
            return (RoomLine(best0.P), RoomEllipse(best0.T), null);
        }
        // Which side of the line the ellipse's pick lies on; the fillet centre must sit
        // on that side, so the residual below is measured there.
        double sideOfLine = Vec2.Cross(d, pe - l.A) >= 0 ? 1 : -1;
        // Whether the line's pick lies outside the ellipse decides which way the centre
        // curve leaves it: along the outward normal or the inward one.
        var (cx0, cy0) = Geo.EllipseFrame(e, pl);
        // A unit-circle test in the ellipse's own frame: 1 or more means the pick lies on or
        // outside the ellipse.
        double outward = (cx0 * cx0 + cy0 * cy0) >= 1 ? 1.0 : -1.0;
        int orient = Math.Sign(Vec2.Cross(e.M, e.N));
        Vec2 Runs(double t)
        {
            Vec2 tan = e.M * -Math.Sin(t) + e.N * Math.Cos(t);
            return e.At(t) + Geo.Norm(new(tan.Y, -tan.X)) * (orient * outward * r);
        }
        // A signed distance of the candidate centre from the line, on the ellipse pick's side,
        // minus r.
        double F(double t) => Vec2.Cross(d, Runs(t) - l.A) * sideOfLine - r;  // zero where the centre is r from the line
        var roots = new List<double>();
        double Ftm1 = F(0), tm1 = 0;
        const int scan = 720;
        // 720 samples are half a degree each. Two roots closer together than one step may cancel
        // and be missed.
        for (int i = 1; i <= scan; i++)
        {
            double tc = Math.Tau * i / scan, Fc = F(tc);
            // A sample that lands exactly on zero is kept as a root without bisection.
            if (Ftm1 == 0) roots.Add(tm1);
            else if (Math.Sign(Fc) != Math.Sign(Ftm1))
            {
                double lo = tm1, hi = tc, flo = Ftm1;
                // 80 halvings shrink the bracket below double precision for any step this size.
                for (int k = 0; k < 80; k++) { double m = (lo + hi) / 2, fm = F(m); if (Math.Sign(fm) == Math.Sign(flo)) { lo = m; flo = fm; } else hi = m; }
                roots.Add((lo + hi) / 2);
            }
            (Ftm1, tm1) = (Fc, tc);
        }
        // Each root gives a centre, its foot on the ellipse and its foot on the line; keep
        // those whose line foot really is r away, and take the one nearest both picks.
        var best = roots
            .Select(root => (t: root, center: Runs(root), ell: e.At(root), foot: RunsLine(root)))
            .Where(x => (x.ell - x.center).Length > 1e-12
                     && Math.Abs((x.foot - x.center).Length - r) < 1e-6 * Math.Max(1, r))
            .OrderBy(x => (x.ell - pe).Length + (x.foot - pl).Length)
            .Select(x => ((double t, Vec2 center, Vec2 ell, Vec2 foot)?)x)
            .FirstOrDefault();
        // The centre projected onto the line. It is declared after best but is in scope for the
        // query above.
        Vec2 RunsLine(double t) => l.A + d * Along(Runs(t));
        if (best is not var (tf, center, ellT, foot)) return null;   // no centre fits the gap
        double a1 = Math.Atan2(foot.Y - center.Y, foot.X - center.X);   // foot on the line
        double a2 = Math.Atan2(ellT.Y - center.Y, ellT.X - center.X);   // foot on the ellipse
        var arc = Geo.NormAngle(a2 - a1) <= Math.PI ? new Arc(center, r, Geo.NormAngle(a1), Geo.NormAngle(a2))
                                                    : new Arc(center, r, Geo.NormAngle(a2), Geo.NormAngle(a1));
        return (RoomLine(foot), RoomEllipse(tf), arc);
    }

    /// <summary>Chamfers two lines: a segment across the corner, each side cut <paramref name="d1"/>/
    /// <paramref name="d2"/> out along its own half-line (0 leaves that line's end at the corner).
    /// Null when the lines are parallel, or when a distance runs past its line's reach.</summary>
    public static (Line l1, Line l2, Line cham)? Chamfer(Line l1, Vec2 p1, Line l2, Vec2 p2, double d1, double d2)
    {
        if (Corner(l1, p1, l2, p2) is not var (q, u1, u2)) return null;
        // A zero distance puts t at the corner. A distance past the line's own body is refused
        // rather than lengthening the line.
        if (d1 > Reach(l1, q, u1) + 1e-9 || d2 > Reach(l2, q, u2) + 1e-9) return null;
        var t1 = q + u1 * d1;
        var t2 = q + u2 * d2;
        return (EndAt(l1, q, u1, t1), EndAt(l2, q, u2, t2), new Line(t1, t2));
    }

    /// <summary>Treats parameters within 1e-9 of each other as the same.</summary>
    sealed class Near : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;
        /// <summary>
        /// Every value hashes the same, so Distinct compares each pair by tolerance. This costs
        /// quadratic time, but closeness is not transitive and cannot be bucketed.
        /// </summary>
        public int GetHashCode(double a) => 0;
    }
}
