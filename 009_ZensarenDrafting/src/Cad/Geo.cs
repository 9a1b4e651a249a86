/*
 * Computes the geometry behind drafting shapes: angle arithmetic, point transforms, bounding
 * boxes, snap points, intersections, rays, shape transforms, length, area and polyline output.
 * Most queries first split a shape into primitives with Prims, where lines and polylines give
 * segments, circles and arcs give arc primitives, and ellipses give segments between their sampled
 * points. Intersections then run pairwise over those primitives, except that an ellipse against
 * straight segments is solved exactly in the ellipse's own axis frame. All methods are static and
 * keep no shared state, and every transform builds a new shape rather than changing its input.
 */
namespace Zensaren.Drafting.Cad;

using Zensaren.Geometry;
using Zensaren.Platform;

/// <summary>Geometry of shapes: projection, snapping, intersection, transforms.</summary>
public static class Geo
{
    /// <summary>
    /// Shared tolerance for angle containment, segment parameters, duplicate points and
    /// collinearity, so the same value decides both "hit" and "same point".
    /// </summary>
    public const double Eps = 1e-9;
    private const double TwoPi = 2 * Math.PI;

    /// <summary>
    /// Reduces any angle to [0, 2π): the remainder can be negative, so 2π is added back, e.g. -π/2
    /// becomes 3π/2; results within 1e-15 below 2π snap to 0.
    /// </summary>
    public static double NormAngle(double a) { a %= TwoPi; if (a < 0) a += TwoPi; return a >= TwoPi - 1e-15 ? 0 : a; }
    /// <summary>Sweep from start to end measured CCW in (0, 2π]; start == end means full circle.</summary>
    public static double Sweep(double start, double end) { var d = NormAngle(end - start); return d < 1e-12 ? TwoPi : d; }
    /// <summary>
    /// Measures the CCW offset of a from start and compares it to the arc's span; the second test
    /// accepts angles just below start, and with start equal to end only angles within Eps of start
    /// pass.
    /// </summary>
    public static bool AngleInArc(double a, double start, double end) => NormAngle(a - start) <= NormAngle(end - start) + Eps || NormAngle(a - start) >= TwoPi - Eps;

    /// <summary>
    /// Turns p counter-clockwise by angle around c with the standard rotation matrix, e.g. (1,0)
    /// about the origin by π/2 gives (0,1).
    /// </summary>
    public static Vec2 Rotate(Vec2 p, Vec2 c, double angle)
    {
        var (s, k) = (Math.Sin(angle), Math.Cos(angle)); var d = p - c; return new(c.X + d.X * k - d.Y * s, c.Y + d.X * s + d.Y * k);
    }
    /// <summary>
    /// Reflects p across the infinite line through a and b by projecting p onto it and taking
    /// 2·proj − p, e.g. (0,1) across the x-axis gives (0,-1).
    /// </summary>
    public static Vec2 Mirror(Vec2 p, Vec2 a, Vec2 b)
    {
        var d = b - a; double l = Vec2.Dot(d, d);
        // A zero-length mirror line gives no direction, so the point comes back unchanged.
        if (l < 1e-18) return p;
        var proj = a + d * (Vec2.Dot(p - a, d) / l);
        return proj * 2 - p;
    }
    /// <summary>
    /// Returns the zero vector rather than dividing by a near-zero length.
    /// </summary>
    public static Vec2 Norm(Vec2 v) => v.Length < 1e-15 ? new(0, 0) : v * (1 / v.Length);

    // ---- Geometric primitives of a shape (for intersections and transforms) ----

    public static List<Prim> Prims(Shape s) => s switch
    {
        Line l => [new SegP(l.A, l.B)],
        Polyline p => Enumerable.Range(0, p.Closed ? p.Pts.Count : p.Pts.Count - 1).Select(i => new SegP(p.Pts[i], p.Pts[(i + 1) % p.Pts.Count])).ToList<Prim>(),
        Circle c => [new ArcP(c.C, c.R, 0, 0, true)],
        Arc a => [new ArcP(a.C, a.R, a.Start, a.End, false)],
        // ellipse discretized by its own points
        Ellipse e when e.Points() is var ep => Enumerable.Range(0, ep.Count - 1).Select(i => (Prim)new SegP(ep[i], ep[i + 1])).ToList(),
        _ => []
    };

    /// <summary>Bounding box AABB (min,max) of shape (for zoom "All" and selection).</summary>
    public static (Vec2 Min, Vec2 Max) Bounds(Shape s)
    {
        // An arc's box uses its two endpoints plus any axis direction (0, π/2, π, 3π/2) the arc
        // passes, since those are where a circular arc reaches its extremes.
        var pts = new List<Vec2>();
        switch (s)
        {
            case Line l: pts.AddRange([l.A, l.B]); break;
            case Polyline p: pts.AddRange(p.Pts); break;
            case Circle c: pts.AddRange([c.C - new Vec2(c.R, c.R), c.C + new Vec2(c.R, c.R)]); break;
            case Arc a:
                pts.AddRange([a.At(a.Start), a.At(a.End)]);
                for (int k = 0; k < 4; k++) if (AngleInArc(k * Math.PI / 2, a.Start, a.End)) pts.Add(a.At(k * Math.PI / 2));
                break;
            // Ellipses use their sampled points, so the box follows that sampling.
            case Ellipse e: pts.AddRange(e.Points()); break;
        }
        // A shape matching no case leaves the list empty, and Min then throws
        // InvalidOperationException.
        return (new Vec2(pts.Min(p => p.X), pts.Min(p => p.Y)), new Vec2(pts.Max(p => p.X), pts.Max(p => p.Y)));
    }

    // ---- Snap points (Endpoint/Middle/Center/Node/Quadrant) ----

    public static (Vec2 P, double Dist) NearestOnSegment(Vec2 p, Vec2 a, Vec2 b)
    {
        // t is the projection of p onto the segment clamped to [0,1], so points beyond an end snap
        // to that end; a zero-length segment gives t = 0 and returns a. Example: p=(2,5) on
        // (0,0)-(4,0) gives t=0.5, point (2,0), distance 5.
        var d = b - a; double t = Math.Clamp(Vec2.Dot(p - a, d) / Math.Max(Vec2.Dot(d, d), 1e-18), 0, 1);
        var n = a + d * t; return (n, (p - n).Length);
    }

    public static (Vec2 P, double Dist) NearestOnPrim(Prim pr, Vec2 p) => pr switch
    {
        SegP sp => NearestOnSegment(p, sp.A, sp.B),
        ArcP ar => AngleHit(p, ar),
        _ => (p, double.PositiveInfinity)
    };

    /// <summary>
    /// Projects p radially onto the circle when its direction lies within the arc, otherwise falls
    /// back to the nearer of the two arc endpoints.
    /// </summary>
    static (Vec2 P, double Dist) AngleHit(Vec2 p, ArcP ar)
    {
        double a = Math.Atan2(p.Y - ar.C.Y, p.X - ar.C.X);
        if (ar.Full || AngleInArc(a, ar.Start, ar.End))
        {
            var n = ar.C + new Vec2(Math.Cos(a), Math.Sin(a)) * ar.R;
            return (n, (p - n).Length);
        }
        var e1 = ar.C + new Vec2(Math.Cos(ar.Start), Math.Sin(ar.Start)) * ar.R;
        var e2 = ar.C + new Vec2(Math.Cos(ar.End), Math.Sin(ar.End)) * ar.R;
        return (p - e1).Length <= (p - e2).Length ? (e1, (p - e1).Length) : (e2, (p - e2).Length);
    }

    /// <summary>
    /// Picks the primitive point with the smallest distance; Item2 is the distance because the
    /// lambda returns an unnamed tuple.
    /// </summary>
    public static (Vec2 P, double Dist) Nearest(Shape s, Vec2 p)
        => Prims(s).Select(pr =>
        {
            var (q, d) = NearestOnPrim(pr, p);
            return (q, d);
        }).MinBy(x => x.Item2);

    /// <summary>Snap points of shape by category provided at the point.</summary>
    public static KeyPoints Keys(Shape s)
    {
        var k = new KeyPoints([], [], [], []);
        switch (s)
        {
            case Line l: k.Endpoints.AddRange([l.A, l.B]); k.Midpoints.Add((l.A + l.B) * 0.5); break;
            case Polyline p:
                k.Endpoints.AddRange(p.Pts);
                foreach (var sp in Prims(p).Cast<SegP>()) k.Midpoints.Add((sp.A + sp.B) * 0.5);
                break;
            // Circle quadrants are taken at 0, π/2, π and 3π/2, in that order.
            case Circle c: k.Centers.Add(c.C); for (int i = 0; i < 4; i++) k.Quadrants.Add(c.C + new Vec2(Math.Cos(i * Math.PI / 2), Math.Sin(i * Math.PI / 2)) * c.R); break;
            case Arc a:
                k.Endpoints.AddRange([a.At(a.Start), a.At(a.End)]);
                // The arc midpoint is at half the sweep past Start, which stays correct when the
                // arc crosses angle 0.
                k.Midpoints.Add(a.At(a.Start + a.Sweep / 2));
                k.Centers.Add(a.C);
                for (int i = 0; i < 4; i++) if (AngleInArc(i * Math.PI / 2, a.Start, a.End)) k.Quadrants.Add(a.At(i * Math.PI / 2));
                break;
            case Ellipse e:
                k.Centers.Add(e.C);
                // For ellipses the quadrant parameters go through e.At, and an open ellipse keeps
                // only those whose parameter lies in its range.
                for (int i = 0; i < 4; i++) if (e.Whole || AngleInArc(i * Math.PI / 2, e.Start, e.End)) k.Quadrants.Add(e.At(i * Math.PI / 2));
                if (!e.Whole) { k.Endpoints.AddRange([e.At(e.Start), e.At(e.End)]); k.Midpoints.Add(e.At(e.Start + e.Sweep / 2)); }
                break;
        }
        return k;
    }

    // ---- Intersections between primitives ----

    static void AddUnique(List<Vec2> list, Vec2 p)
    {
        // Linear scan: a point within Eps of one already stored is dropped, so near-identical hits
        // from neighbouring primitives merge.
        if (!list.Any(q => (q - p).Length < Eps)) list.Add(p);
    }

    /// <summary>
    /// Dispatches on the pair of primitive kinds; segment–arc is handled in either order, and any
    /// other combination yields an empty list.
    /// </summary>
    public static List<Vec2> Intersect(Prim p, Prim q)
    {
        var pts = new List<Vec2>();
        switch (p, q)
        {
            case (SegP s1, SegP s2): SegSeg(s1, s2, pts); break;
            case (SegP sp, ArcP ar): SegArc(sp, ar, pts); break;
            case (ArcP ar, SegP sp): SegArc(sp, ar, pts); break;
            case (ArcP ar1, ArcP ar2): ArcArc(ar1, ar2, pts); break;
        }
        return pts;
    }

    static void SegSeg(SegP s1, SegP s2, List<Vec2> o)
    {
        var r = s1.B - s1.A; var s = s2.B - s2.A;
        // den divided by the product of lengths is the sine of the angle between the segments,
        // making the parallel test independent of their size.
        double den = Vec2.Cross(r, s), len = Math.Max(r.Length * s.Length, 1e-18);
        if (Math.Abs(den) / len < 1e-12)
        {
            // parallel or collinear: only reports if collinear, endpoints of one within other
            if (Math.Abs(Vec2.Cross(s2.A - s1.A, r)) / Math.Max(r.Length, 1e-18) > Eps) return;
            // Collinear overlap is reported by its end points only, e.g. (0,0)-(4,0) with
            // (2,0)-(6,0) gives (4,0) and (2,0).
            foreach (var (p, a, b) in new[] { (s1.A, s2.A, s2.B), (s1.B, s2.A, s2.B), (s2.A, s1.A, s1.B), (s2.B, s1.A, s1.B) })
                if (NearestOnSegment(p, a, b).Dist < Eps) AddUnique(o, p);
            return;
        }
        // Solves A + t·r = C + u·s, with t along s1 and u along s2. Example: (0,0)-(2,0) against
        // (1,-1)-(1,1) gives den=4, t=u=0.5, point (1,0).
        double t = Vec2.Cross(s2.A - s1.A, s) / den, u = Vec2.Cross(s2.A - s1.A, r) / den;
        // The Eps margin on both parameters lets hits exactly at segment ends count.
        if (t >= -Eps && t <= 1 + Eps && u >= -Eps && u <= 1 + Eps) AddUnique(o, s1.A + r * t);
    }

    static void SegArc(SegP s, ArcP a, List<Vec2> o)
    {
        var d = s.B - s.A; var f = s.A - a.C;
        double A = Vec2.Dot(d, d);
        if (A < 1e-18) return;
        // Coefficients of |f + t·d|² = R², a quadratic in the segment parameter t. Example:
        // (-2,0)-(2,0) against the unit circle gives A=16, B=-16, Cc=3, disc=64, t=0.25 and 0.75,
        // points (-1,0) and (1,0).
        double B = 2 * Vec2.Dot(f, d), Cc = Vec2.Dot(f, f) - a.R * a.R;
        double disc = B * B - 4 * A * Cc;
        double tol = Eps * Math.Max(1, B * B);            // relative tolerance: robust for any size
        if (disc < -tol) return;
        // A discriminant within tolerance of zero is treated as tangency and yields one root.
        var ts = Math.Abs(disc) <= tol ? new[] { -B / (2 * A) } : new[] { (-B - Math.Sqrt(disc)) / (2 * A), (-B + Math.Sqrt(disc)) / (2 * A) };
        foreach (var t in ts)
        {
            if (t < -Eps || t > 1 + Eps) continue;
            var pt = s.A + d * t;
            // Partial arcs keep only points whose direction from the centre falls inside their
            // angular range.
            if (!a.Full && !AngleInArc(Math.Atan2(pt.Y - a.C.Y, pt.X - a.C.X), a.Start, a.End)) continue;
            AddUnique(o, pt);
        }
    }

    static void ArcArc(ArcP a, ArcP b, List<Vec2> o)
    {
        var d = b.C - a.C; double dist = d.Length;
        // Concentric arcs return nothing, even when they coincide.
        if (dist < 1e-12) return; // concentric: ambiguous
        // Circles too far apart, or one inside the other, cannot meet; Eps lets near-touching
        // cases through.
        if (dist > a.R + b.R + Eps || dist < Math.Abs(a.R - b.R) - Eps) return;
        // along is the distance from a.C to the chord midpoint and half the squared half-chord.
        // Example: both radii 5, centres 6 apart give along=3, half=16, points (3,±4).
        double along = (dist * dist + a.R * a.R - b.R * b.R) / (2 * dist);
        double half = a.R * a.R - along * along;
        var u = d * (1 / dist);
        var mid = a.C + u * along;
        // A half at or below 1e-12, including slightly negative values from the tolerance, counts
        // as one tangent point.
        Vec2[] pts = half <= 1e-12 ? [mid] : [mid + u.Perp * Math.Sqrt(half), mid - u.Perp * Math.Sqrt(half)];
        foreach (var pt in pts)
        {
            // Each candidate has to lie on both arcs, so both angular ranges are tested.
            if (!a.Full && !AngleInArc(Math.Atan2(pt.Y - a.C.Y, pt.X - a.C.X), a.Start, a.End)) continue;
            if (!b.Full && !AngleInArc(Math.Atan2(pt.Y - b.C.Y, pt.X - b.C.X), b.Start, b.End)) continue;
            AddUnique(o, pt);
        }
    }

    // ---- Intersections and rays with ellipses ----

    /// <summary>Coordinates (u, w) of a point relative to the axes of the ellipse.</summary>
    public static (double U, double W) EllipseFrame(Ellipse e, Vec2 p)
    {
        var n = e.N; var m = e.M; var d = p - e.C;
        double det = Vec2.Cross(m, n);
        // Solves d = u·M + w·N by Cramer's rule with det = M×N.
        return (Vec2.Cross(d, n) / det, Vec2.Cross(m, d) / det);
    }

    public static bool OnEllipse(Ellipse e, double t) => e.Whole || AngleInArc(t, e.Start, e.End);

    public static List<(Vec2 P, double S, double T)> LineEllipse(Vec2 a, Vec2 b, Ellipse e)
    {
        var r = new List<(Vec2 P, double S, double T)>();
        // Returns no hits when e.A or e.Ratio is within 1e-12 of zero.
        if (e.A <= 1e-12 || Math.Abs(e.Ratio) <= 1e-12) return r;
        var (ua, wa) = EllipseFrame(e, a);
        var (ub, wb) = EllipseFrame(e, b);                       // affine image of the ellipse is the unit circle
        double dux = ub - ua, dwx = wb - wa;
        double A = dux * dux + dwx * dwx;
        if (A < 1e-30) return r;
        // In the (u, w) frame the ellipse is the unit circle, so this is the circle quadratic in
        // q, where q is 0 at a and 1 at b; an affine map keeps q valid on the original line.
        double B = 2 * (ua * dux + wa * dwx), C = ua * ua + wa * wa - 1;
        double disc = B * B - 4 * A * C;
        if (disc < -1e-12) return r;
        double sq = Math.Sqrt(Math.Max(0, disc));
        // Roots are not clipped to [0,1] here; callers filter on S.
        foreach (var q in disc <= 1e-12 ? new[] { -B / (2 * A) } : new[] { (-B - sq) / (2 * A), (-B + sq) / (2 * A) })
        {
            double u = ua + q * dux, w = wa + q * dwx;
            // T is the angle in the unit-circle frame, which is the parameter passed to e.At and
            // checked by OnEllipse.
            r.Add((e.At(Math.Atan2(w, u)), q, Math.Atan2(w, u)));
        }
        return r;
    }

    /// <summary>General intersection between two shapes (an ellipse is solved analytically against straight segments).</summary>
    public static List<Vec2> Intersect(Shape a, Shape b)
    {
        // An ellipse against any non-ellipse shape takes the analytic path; two ellipses fall
        // through to their sampled segments.
        if (a is Ellipse ea && b is not Ellipse) return IntersectEllipse(ea, b);
        if (b is Ellipse eb && a is not Ellipse) return IntersectEllipse(eb, a);
        var o = new List<Vec2>();
        foreach (var pa in Prims(a)) foreach (var pb in Prims(b)) foreach (var pt in Intersect(pa, pb)) AddUnique(o, pt);
        return o;
    }

    static List<Vec2> IntersectEllipse(Ellipse e, Shape other)
    {
        var o = new List<Vec2>();
        var own = Prims(e);
        foreach (var pr in Prims(other))
        {
            // Segments of the other shape are solved exactly and kept only within the segment and
            // the ellipse's parameter range; arcs are intersected against the ellipse's sampled
            // segments.
            if (pr is SegP s) // exact straight segment vs ellipse: analytic
            {
                foreach (var (q, t, par) in LineEllipse(s.A, s.B, e))
                    if (t >= -Eps && t <= 1 + Eps && OnEllipse(e, par)) AddUnique(o, q);
            }
            else
                foreach (var prim in own) foreach (var pt in Intersect(prim, pr)) AddUnique(o, pt);
        }
        return o;
    }

    /// <summary>Intersections of an infinite ray with a shape (sorted increasing; param = distance for unit direction).</summary>
    public static List<(Vec2 P, double Dist)> Ray(Vec2 origin, Vec2 dir, Shape s)
    {
        double n = dir.Length; if (n < 1e-15) return [];
        // For ellipses S counts multiples of dir from origin, and only hits ahead of the origin
        // and within the ellipse's range survive.
        if (s is Ellipse re)
            return LineEllipse(origin, origin + dir, re).Where(h => h.S > Eps && OnEllipse(re, h.T)).OrderBy(h => h.S).Select(h => (h.P, h.S)).ToList();
        // Hits farther than 1e6 units from origin are therefore not found.
        var line = new SegP(origin, origin + dir * (1e6 / n)); // finite extended segment
        var pts = new List<(Vec2 P, double Dist)>();
        foreach (var pr in Prims(s))
            foreach (var pt in Intersect(line, pr))
            {
                // Dividing by |dir|² expresses the hit in multiples of dir, matching the ellipse
                // branch.
                double t = Vec2.Dot(pt - origin, dir) / (n * n);   // distance for unit direction
                // t > Eps drops a hit at the origin itself, and hits whose distances differ by
                // less than Eps count as one.
                if (t > Eps && !pts.Any(h => Math.Abs(h.Dist - t) < Eps)) pts.Add((pt, t));
            }
        return pts.OrderBy(h => h.Dist).ToList();
    }

    // ---- Transforms (return new shape) ----

    /// <summary>Applies per-point transform to lines and polylines; other shapes are returned unchanged.
    /// Base for move/mirror/rotate/scale.</summary>
    public static Shape Map(Shape s, Func<Vec2, Vec2> f) => s switch
    {
        Line l => new Line(f(l.A), f(l.B)),
        Polyline p => new Polyline(p.Pts.Select(f).ToList(), p.Closed),
        _ => s
    };

    /// <summary>
    /// Centred shapes only move their centre; lines and polylines move every point through Map.
    /// </summary>
    public static Shape Translate(Shape s, Vec2 d)
        => s switch
        {
            Circle c => c with { C = c.C + d },
            Arc a => a with { C = a.C + d },
            Ellipse e => e with { C = e.C + d },
            _ => Map(s, p => p + d)
        };

    /// <summary>
    /// Arc angles shift by the rotation angle and are renormalised; an ellipse's M is a direction
    /// vector, so it turns about the origin, not about c.
    /// </summary>
    public static Shape Rotate(Shape s, Vec2 c, double angle)
        => s switch
        {
            Circle ci => ci with { C = Rotate(ci.C, c, angle) },
            Arc a => new Arc(Rotate(a.C, c, angle), a.R, NormAngle(a.Start + angle), NormAngle(a.End + angle)),
            Ellipse e => e with { C = Rotate(e.C, c, angle), M = Rotate(e.M, new Vec2(0, 0), angle) },
            _ => Map(s, p => Rotate(p, c, angle))
        };

    /// <summary>
    /// A negative factor is a half turn plus scaling, so arc angles shift by π while the radius
    /// uses |k|.
    /// </summary>
    public static Shape Scale(Shape s, Vec2 c, double k)
        => s switch
        {
            Circle ci => new Circle(c + (ci.C - c) * k, ci.R * Math.Abs(k)),
            Arc a => new Arc(c + (a.C - c) * k, a.R * Math.Abs(k), k < 0 ? NormAngle(a.Start + Math.PI) : a.Start, k < 0 ? NormAngle(a.End + Math.PI) : a.End),
            Ellipse e => e with { C = c + (e.C - c) * k, M = e.M * k },
            _ => Map(s, p => c + (p - c) * k)
        };

    /// <summary>Mirror across line (a,b): arcs become arcs (Start/End exchanged); a mirrored
    /// ellipse is an ellipse. Semi-ellipses (open arcs) mirror by reflecting the parameter.</summary>
    public static Shape Mirror(Shape s, Vec2 a, Vec2 b)
    {
        // A direction θ reflects to 2·ang − θ, and reflection reverses orientation, so the new arc
        // runs from the reflected End to the reflected Start. Example: 0..π/2 across the x-axis
        // gives 3π/2..0.
        double ang = Math.Atan2(b.Y - a.Y, b.X - a.X);
        return s switch
        {
            Circle c => c with { C = Mirror(c.C, a, b) },
            Arc r => new Arc(Mirror(r.C, a, b), r.R, NormAngle(2 * ang - r.End), NormAngle(2 * ang - r.Start)),
            Ellipse e => new Ellipse(Mirror(e.C, a, b), (Mirror(e.C + e.M, a, b) - Mirror(e.C, a, b)) * -1, e.Ratio,
                e.Whole ? 0 : NormAngle(Math.PI - e.End), e.Whole ? 0 : NormAngle(Math.PI - e.Start)),
            _ => Map(s, p => Mirror(p, a, b))
        };
    }

    // ---- Dimensional length and area ----

    public static double Length(Shape s) => s switch
    {
        Line l => (l.B - l.A).Length,
        Polyline p => Prims(p).Cast<SegP>().Sum(x => (x.B - x.A).Length),
        Circle c => TwoPi * c.R,
        Arc a => a.R * a.Sweep,
        Ellipse e => EllipseLength(e),
        _ => 0
    };

    // Perimeter through the platform's elliptic edge.
    static double EllipseLength(Ellipse e)
    {
        var edge = new EllipseEdge(e.C, e.M, e.Ratio, true);
        // A whole ellipse passes the same point e.At(0) as both start and end of the measured
        // edge.
        return e.Whole ? edge.Length(e.At(0), e.At(0)) : edge.Length(e.At(e.Start), e.At(e.End));
    }

    /// <summary>
    /// Only closed polylines, circles and whole ellipses have an area; the polygon's signed area is
    /// made positive, and every other shape gives null.
    /// </summary>
    public static double? Area(Shape s) => s switch
    {
        Polyline p when p.Closed => Math.Abs(Polygon2.SignedArea(p.Pts)),
        Circle c => Math.PI * c.R * c.R,
        Ellipse e when e.Whole => Math.PI * e.A * e.B,
        _ => null
    };

    /// <summary>Representation by polyline points (snapshot/export/renderer). Lines split into 2 points;
    /// circle/ellipse with enough points for a smooth curve.</summary>
    /// <param name="maxAngle">Maximum angle per segment (radians); 0 = automatic by radius (Zensaren.Geometry.Chords).</param>
    public static List<List<Vec2>> Polylines(Shape s, double maxAngle = 0)
    {
        // With maxAngle set, circles use at least 24 segments, e.g. π/6 needs 12 but gets 24;
        // otherwise Chords picks the count from the radius.
        int seg(double r) => maxAngle > 0 ? Math.Max(24, (int)Math.Ceiling(TwoPi / maxAngle))
            : Chords.Circle(r);
        // With maxAngle set, arcs use at least 4 segments, e.g. a π/2 sweep at π/6 needs 3 but
        // gets 4, five points in all.
        int arcN(double r, double sweep, int scale, double ang)
            => maxAngle > 0 ? Math.Max(4, (int)Math.Ceiling(sweep / maxAngle))
            : Chords.Count(r, sweep, scale, ang);
        // Closed polylines and circles repeat their first point at the end so the output closes
        // visibly.
        return s switch
        {
            Line l => [[l.A, l.B]],
            Polyline p => [p.Closed ? [.. p.Pts, p.Pts[0]] : [.. p.Pts]],
            Circle c => [Enumerable.Range(0, seg(c.R) + 1).Select(i => c.C + new Vec2(Math.Cos(TwoPi * i / seg(c.R)), Math.Sin(TwoPi * i / seg(c.R))) * c.R).ToList()],
            Arc a => [Enumerable.Range(0, arcN(a.R, a.Sweep, 2, Math.PI / 12) + 1)
                .Select(i => a.At(a.Start + a.Sweep * i / arcN(a.R, a.Sweep, 2, Math.PI / 12))).ToList()],
            Ellipse e => [e.Points()],
            _ => []
        };
    }
}
