/// <summary>
/// Triangle crossing: both triangles' planes take a cut of each other, and
/// where those cuts overlap is a segment.  The two triangles meet in that
/// segment when each of them reaches the plane of the other one, and the
/// two cuts reach across each other.
/// </summary>

namespace Zensaren.Geometry;

public static partial class Collisions
{
    /// <summary>Plane tests are snapped to zero inside this much.  The
    /// seams of a shell are not as flat as they look, and the two tests
    /// at hand are not the same sum taken in the same order.</summary>
    public const double Epsilon = 1e-6;

    /// <summary>
    /// Three jittered directions, one near each axis, so that a ray is
    /// unlikely to run exactly along a triangle edge; a point is decided
    /// by whichever two of them agree.
    /// </summary>
    static readonly Vec3[] Rays = [
        new Vec3(0.0131, 0.0217, 1).Normalized(),
        new Vec3(1, 0.0173, 0.0291).Normalized(),
        new Vec3(0.0237, 1, 0.0119).Normalized(),
    ];

    /// <summary>
    /// Out-of-range indices are clamped, so any int picks one of the three rays.
    /// </summary>
    public static Vec3 InsideRay(int i) => Rays[System.Math.Clamp(i, 0, 2)];

    public static Vec3 Min(Vec3 a, Vec3 b) => new(System.Math.Min(a.X, b.X),
        System.Math.Min(a.Y, b.Y), System.Math.Min(a.Z, b.Z));
    public static Vec3 Max(Vec3 a, Vec3 b) => new(System.Math.Max(a.X, b.X),
        System.Math.Max(a.Y, b.Y), System.Math.Max(a.Z, b.Z));

    static double Snap(double d) => System.Math.Abs(d) < Epsilon ? 0 : d;

    static bool SameSide(double a, double b, double c)
        => a > 0 && b > 0 && c > 0 || a < 0 && b < 0 && c < 0;
    static bool BothSides(double a, double b, double c)
        => System.Math.Max(a, System.Math.Max(b, c)) > 0 && System.Math.Min(a, System.Math.Min(b, c)) < 0;

    /// <summary>
    /// Where two triangles cross.  True when
    /// they do; then <paramref name="p"/> and <paramref name="q"/> are the
    /// two ends of the cut they make between them, which may be one point.
    /// <paramref name="proper"/> is false when they only touch: when either
    /// one does not reach both sides of the other's plane, or the two cuts
    /// overlap by no more than the slack.
    /// </summary>
    public static bool Crosses(in Tri t, in Tri u, out Vec3 p, out Vec3 q, out bool proper)
    {
        p = q = Vec3.Zero;
        proper = false;
        if (t.IsDegenerate || u.IsDegenerate) return false;

        // t's vertices under u's plane, and u's under t's.  If one is
        // all to one side there is no cut at all.
        double
            ta = Snap(Vec3.Dot(u.Normal, t.A - u.A)),
            tb = Snap(Vec3.Dot(u.Normal, t.B - u.A)),
            tc = Snap(Vec3.Dot(u.Normal, t.C - u.A));
        // A triangle lying wholly in the other's plane is turned away here, so coplanar overlaps
        // never count as crossings.
        if (SameSide(ta, tb, tc) || (ta == 0 && tb == 0 && tc == 0)) return false;
        double
            ua = Snap(Vec3.Dot(t.Normal, u.A - t.A)),
            ub = Snap(Vec3.Dot(t.Normal, u.B - t.A)),
            uc = Snap(Vec3.Dot(t.Normal, u.C - t.A));
        // The same test the other way round; both have to pass before any cut points are worked
        // out.
        if (SameSide(ua, ub, uc) || (ua == 0 && ub == 0 && uc == 0)) return false;

        if (!PlanePoints(t, ta, tb, tc, out Vec3 ua0, out Vec3 ua1)) return false;
        if (!PlanePoints(u, ua, ub, uc, out Vec3 ub0, out Vec3 ub1)) return false;

        // Slide both segments along their common direction and see whether
        // they overlap there.
        Vec3 dir = Vec3.Cross(t.Normal, u.Normal);
        // Parallel planes have no common line to slide along; coplanar cases were already refused
        // above.
        if (Vec3.Dot(dir, dir) < 1e-12) return false; // planes parallel
        double t0 = Vec3.Dot(dir, ua0), t1 = Vec3.Dot(dir, ua1);
        if (t1 < t0) { (t0, t1) = (t1, t0); (ua0, ua1) = (ua1, ua0); }
        double u0 = Vec3.Dot(dir, ub0), u1 = Vec3.Dot(dir, ub1);
        if (u1 < u0) { (u0, u1) = (u1, u0); (ub0, ub1) = (ub1, ub0); }
        // The two cuts are on the same line, but the sums the two sides
        // take them in are not the same sum, so they are compared with a
        // slack that grows with the length of the direction.
        double slack = Epsilon * System.Math.Max(1, dir.Length);
        if (t0 > u1 + slack || u0 > t1 + slack) return false;

        // The overlap starts at the later of the two starts and ends at the earlier of the two
        // ends, so p and q lie inside both cuts.
        p = t0 >= u0 ? ua0 : ub0;
        q = t1 <= u1 ? ua1 : ub1;
        // A crossing is proper only when each triangle reaches both sides
        // of the other's plane and the cuts overlap by more than the slack;
        // a seam lying flat on the other surface is not.
        bool withinT = BothSides(ta, tb, tc), withinU = BothSides(ua, ub, uc);
        proper = withinT && withinU
            && t1 - t0 > slack && u1 - u0 > slack
            && System.Math.Min(t1, u1) - System.Math.Max(t0, u0) > slack;
        return true;
    }

    public static bool Crosses(in Tri t, in Tri u, out Vec3 p, out Vec3 q)
        => Crosses(t, u, out p, out q, out _);

    /// <summary>
    /// Where a triangle meets a plane.  A vertex that lies exactly on the
    /// plane is taken as it is, and an edge is cut only where it passes
    /// strictly from one side to the other; a single point is returned as
    /// both ends.
    /// </summary>
    static bool PlanePoints(in Tri t, double d0, double d1, double d2,
        out Vec3 first, out Vec3 second)
    {
        first = second = Vec3.Zero;
        int n = 0;
        void Add(bool when, Vec3 at, ref Vec3 f, ref Vec3 s)
        {
            if (!when) return;
            if (n == 0) f = at; else if (n == 1) s = at;
            n++;
        }
        Add(d0 == 0, t.A, ref first, ref second);
        Add(d1 == 0, t.B, ref first, ref second);
        Add(d2 == 0, t.C, ref first, ref second);
        // Edges are cut only on a strict sign change; a vertex sitting on the plane was already
        // added above, so it is not counted twice.
        if (d0 * d1 < 0) Add(true, t.A + (t.B - t.A) * (d0 / (d0 - d1)), ref first, ref second);
        if (d1 * d2 < 0) Add(true, t.B + (t.C - t.B) * (d1 / (d1 - d2)), ref first, ref second);
        if (d2 * d0 < 0) Add(true, t.C + (t.A - t.C) * (d2 / (d2- d0)), ref first, ref second);
        // With one touching vertex the cut is a single point, handed back as both ends.
        if (n == 1) second = first;
        return n > 0;
    }

    /// <summary>
    /// How far apart two triangles are: zero when they cross, and otherwise
    /// the closest any two of their points come to each other.  The pair of
    /// points the answer comes from is where the two surfaces come closest,
    /// and they are the two witnesses the check hands back.
    /// </summary>
    public static double Distance(in Tri t, in Tri other, out Vec3 onT, out Vec3 onU)
    {
        var u = other;
        if (Crosses(t, u, out Vec3 cut, out Vec3 cutEnd))
        {
            // When the triangles cross, both witnesses are the middle of the cut, so the distance
            // and the gap between witnesses are both zero.
            onT = onU = (cut + cutEnd) * 0.5;
            return 0;
        }

        double best = double.MaxValue;
        Vec3 bt = Vec3.Zero, bu = Vec3.Zero;
        // A vertex against the other triangle's face, and the other way
        // round; and otherwise the two edges against each other.
        void Corner(Vec3 corner, Vec3 closest, bool onSecond)
        {
            double d2 = Vec3.DistanceSquared(corner, closest);
            if (d2 >= best) return;
            best = d2;
            // A vertex of u keeps its place as the witness on u, so onT always lies on t and onU
            // on u.
            if (onSecond) { bu = corner; bt = closest; }
            else { bt = corner; bu = closest; }
        }

        void Edges(Vec3 p1, Vec3 q1)
        {
            foreach (var (p2, q2) in new[] { (u.A, u.B), (u.B, u.C), (u.C, u.A) })
            {
                double d2 = ClosestBetweenSegments(p1, q1, p2, q2, out Vec3 o1, out Vec3 o2);
                if (d2 < best)
                {
                    best = d2;
                    bt = o1;
                    bu = o2;
                }
            }
        }
        Corner(t.A, ClosestOnTriangle(t.A, u), false);
        Corner(t.B, ClosestOnTriangle(t.B, u), false);
        Corner(t.C, ClosestOnTriangle(t.C, u), false);
        Corner(u.A, ClosestOnTriangle(u.A, t), true);
        Corner(u.B, ClosestOnTriangle(u.B, t), true);
        Corner(u.C, ClosestOnTriangle(u.C, t), true);
        Edges(t.A, t.B);
        Edges(t.B, t.C);
        Edges(t.C, t.A);
        onT = bt;
        onU = bu;
        // best holds squared distances throughout, and the root is taken only once at the end.
        return System.Math.Sqrt(best);
    }

    /// <summary>The point in a triangle nearest to a given point (the
    /// Ericson closest-point-on-triangle test, in full).</summary>
    public static Vec3 ClosestOnTriangle(Vec3 p, in Tri t)
    {
        Vec3 a = t.A, b = t.B, c = t.C;
        Vec3 ab = b - a, ac = c - a, ap = p - a;
        double d1 = Vec3.Dot(ab, ap), d2 = Vec3.Dot(ac, ap);
        if (d1 <= 0 && d2 <= 0) return a;
        Vec3 bp = p - b;
        double d3 = Vec3.Dot(ab, bp), d4 = Vec3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b;
        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        Vec3 cp = p - c;
        double d5 = Vec3.Dot(ab, cp), d6 = Vec3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
        double denom = va + vb + vc;
        // A near-zero sum means a flat triangle; vertex a is returned rather than dividing by it.
        if (System.Math.Abs(denom) < 1e-30) return a;
        return a + ab * (vb / denom) + ac * (vc / denom);
    }

    /// <summary>The two closest points of two segments, and the squared
    /// distance between them.</summary>
    public static double ClosestBetweenSegments(Vec3 p1, Vec3 q1, Vec3 p2, Vec3 q2,
        out Vec3 c1, out Vec3 c2)
    {
        Vec3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
        double a = Vec3.Dot(d1, d1), e = Vec3.Dot(d2, d2), f = Vec3.Dot(d2, r);
        double s, t;
        // Two segments that are both single points are simply the two points.
        if (a <= 1e-20 && e <= 1e-20)
        {
            c1 = p1;
            c2 = p2;
            return Vec3.DistanceSquared(c1, c2);
        }
        if (a <= 1e-20)
        {
            s = 0;
            t = System.Math.Clamp(f / e, 0, 1);
        }
        else
        {
            double c = Vec3.Dot(d1, r);
            if (e <= 1e-20)
            {
                t = 0;
                s = System.Math.Clamp(-c / a, 0, 1);
            }
            else
            {
                double b = Vec3.Dot(d1, d2), den = a * e - b * b;
                // Parallel segments give a zero denominator; s is started at 0 and the clamps
                // below settle t.
                s = den > 1e-20 ? System.Math.Clamp((b * f - c * e) / den, 0, 1) : 0;
                t = (b * s + f) / e;
                // When t is clamped to an end, s is worked out again for that end, which is what
                // keeps the pair closest.
                if (t < 0) { t = 0; s = System.Math.Clamp(-c / a, 0, 1); }
                else if (t > 1) { t = 1; s = System.Math.Clamp((b - c) / a, 0, 1); }
            }
        }
        c1 = p1 + d1 * s;
        c2 = p2 + d2 * t;
        return Vec3.DistanceSquared(c1, c2);
    }

    /// <summary>
    /// Whether a point is inside a closed mesh, by the parity of a ray's
    /// crossings.  Two of the three jittered rays have to agree; the third
    /// is cast only when the first two disagree.
    /// </summary>
    public static bool Inside(Vec3 point, System.ReadOnlySpan<Tri> mesh)
    {
        int agree = 0;
        for (int axis = 0; axis < 3; axis++)
        {
            // The third ray is cast only when the first two split one to one; two agreeing rays
            // already decide.
            if (axis == 2 && agree != 1) break;
            bool solid = (RayCrossings(point, Rays[axis], mesh) & 1) == 1;
            if (solid) agree++;
        }
        return agree >= 2;
    }

    /// <summary>
    /// The distance along a ray to where it meets this triangle, or null
    /// when it misses, runs parallel to the triangle, or meets it no
    /// further ahead than <see cref="Epsilon"/>.
    /// </summary>
    public static double? RayDistance(Vec3 origin, Vec3 direction, in Tri t)
    {
        Vec3 e1 = t.B - t.A, e2 = t.C - t.A;
        Vec3 p = Vec3.Cross(direction, e2);
        double det = Vec3.Dot(e1, p);
        if (System.Math.Abs(det) < 1e-20) return null;
        double inv = 1 / det;
        Vec3 s = origin - t.A;
        double u = Vec3.Dot(s, p) * inv;
        if (u < 0 || u > 1) return null;
        Vec3 q = Vec3.Cross(s, e1);
        double v = Vec3.Dot(direction, q) * inv;
        if (v < 0 || u + v > 1) return null;
        double d = Vec3.Dot(e2, q) * inv;
        // Hits at or behind the origin within Epsilon are dropped, so a ray leaving a surface
        // point does not count that surface.
        return d > Epsilon ? d : null;
    }

    /// <summary>Whether a ray meets this triangle (see <see cref="RayDistance"/>).</summary>
    public static bool RayHits(Vec3 origin, Vec3 direction, in Tri t) => RayDistance(origin, direction, t) is not null;

    /// <summary>How many triangles of a mesh a ray meets.</summary>
    static int RayCrossings(Vec3 origin, Vec3 direction, System.ReadOnlySpan<Tri> mesh)
    {
        int hits = 0;
        foreach (ref readonly Tri t in mesh)
            if (RayHits(origin, direction, t)) hits++;
        return hits;
    }

    /// <summary>Whether two boxes, as min/max corner pairs, overlap, with
    /// the first grown by <paramref name="grow"/>.</summary>
    public static bool Overlap(Vec3 aMin, Vec3 aMax, Vec3 bMin, Vec3 bMax, double grow = 0)
        => aMin.X <= bMax.X + grow && aMax.X + grow >= bMin.X
        && aMin.Y <= bMax.Y + grow && aMax.Y + grow >= bMin.Y
        && aMin.Z <= bMax.Z + grow && aMax.Z + grow >= bMin.Z;
}
