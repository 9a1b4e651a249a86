using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Each element's own frame: origin, orthonormal X/Y/Z and the box
/// its body spans in those axes. Derived, never stored.<para/>
///
/// The base frame comes from the first <see cref="IElementFrames"/> module
/// that answers, else from the element's own declaration (a path's start
/// tangent, a standing element's point and rotation), else from its body.
/// An element's mark then applies its Turn (quarter-turns about Z) and its
/// Flip (the mirror).</para></summary>
public static class ElementFrames
{
    /// <summary>Degrees: an axis this close to vertical reads as vertical.</summary>
    public const double SnapDegrees = 1.0;

    /// <summary><c>cos(SnapDegrees)</c>: at or above it an axis is vertical.</summary>
    private static readonly double SnapCos = System.Math.Cos(
        SnapDegrees * System.Math.PI / 180.0);

    /// <summary>The frame of a geometric element, read from the query
    /// context's model, services and the element's geometry.</summary>
    public static ElementFrame? Of(IQueryContext q, Entity e)
    {
        // An element with no geometry gives an empty body, and so a null frame.
        return Of(q.Model, q.Services, e,
            q.Geometry(e.Id)?.Parts.SelectMany(p => p.Solid.Vertices).ToList() ?? new());
    }

    /// <summary>The frame of a geometric element, given its body
    /// (<paramref name="body"/>). A Turn rotates the base X/Y about Z a
    /// quarter-turn at a time; a Flip then negates Y and Z. The origin stays
    /// and the box is rebuilt in the turned axes.</summary>
    public static ElementFrame? Of(IModelView m, IServices services, Entity e, IReadOnlyList<Vec3> body)
    {
        var f = Base(m, services, e, body);
        if (f == null) return null;

        if (Marks.EntryOf(m, e.Id) is not { } mk) return f;
        if (mk.Turn == 0 && !mk.Flip) return f;

        // Rotate, then mirror, then rebuild the box about the same origin.
        var (x, y, z) = (f.X, f.Y, f.Z);
        // Each pass turns X and Y a quarter-turn counter-clockwise about Z: X becomes the old Y
        // and Y becomes the old −X. For example X=(1,0,0), Y=(0,1,0) becomes X=(0,1,0),
        // Y=(−1,0,0). Four turns bring the axes back, and a Turn of zero or less leaves them
        // unchanged.
        for (var i = 0; i < mk.Turn; i++)
        {
            var rx = y;
            y = -x;
            x = rx;
        }
        // Negating both Y and Z mirrors the element but keeps the set right-handed, since (−Z) × X
        // = −Y. X is unchanged.
        if (mk.Flip)
        {
            var ry = -y;
            z = -z;
            y = ry;
        }
        // The origin is kept where it is, so only the box bounds change to the turned axes.
        return Boxed(f.Origin, x, y, z, body, f.Source, false);
    }

    /// <summary>An element's frame before its own Turn: a module's
    /// <see cref="IElementFrames.AxesOf"/>, else the element's declared
    /// axes, else the body's own reading.</summary>
    public static ElementFrame? Base(IModelView m, IServices services, Entity e, IReadOnlyList<Vec3> body)
    {
        // With an empty body there is no box to fill, so no frame is given even if a module could
        // answer.
        if (body.Count == 0) return null;

        (Vec3 Origin, Vec3 X, Vec3 Z)? axes = null;
        var source = "body";
        // Modules first (the first answer wins), then the element's declaration.
        if (services != null)
            foreach (var froms in services.All<IElementFrames>())
            {
                // Modules are asked in the order services.All returns them, and later modules are
                // not asked.
                if (froms.AxesOf(m, e) is { } a)
                {
                    (axes, source) = (a, "module");
                    break;
                }
            }
        if (axes == null && CoreAxes(m, services, e) is { } core)
            (axes, source) = (core.Axes, core.Source);

        // A declared or module-given frame keeps its own origin. Only the body fallback below
        // moves the origin to the box corner.
        if (axes is { } f)
            // A defective pair (zero, parallel) yields to the body's own reading.
            if (Orthonormal(f.X, f.Z) is { } o)
                return Boxed(f.Origin, o.X, o.Y, o.Z, body, source, false);

        bool plate = e.Class == "IfcPlate";
        var (x, y, z) = FromBody(body, plate);
        return Boxed(Vec3.Zero, x, y, z, body, plate ? "plate" : "body", true);
    }

    /// <summary>The axes an element's own declaration gives: a path's start
    /// point at the element's base elevation with its start tangent as X, or
    /// a column's or footing's <c>at</c> point with its <c>rotation</c> as X;
    /// Z is up in both. Null when neither applies.</summary>
    private static ((Vec3 Origin, Vec3 X, Vec3 Z) Axes, string Source)? CoreAxes(
        IModelView m, IServices services, Entity e)
    {
        var elevation = Spatial.Base(m, e);
        if (services?.Get<IPathElements>() is { } pe
            && pe.IsPath(e.Class)
            && e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray)
        {
            var curve = PathCurve.Of(e);
            // A zero-length path has no tangent, so the element's own declaration does not apply
            // to it.
            if (curve.Length < 1e-9) return null;
            var t = curve.TangentAt(0.0);
            if (curve.IsArc)
            {
                // An arc's bearing is its chord's, unless the chord is degenerate.
                t = (curve.End - curve.Start).Length > 1e-9
                    ? (curve.End - curve.Start).Normalized() : t;
            }
            var s = curve.Start;
            // The origin takes the element's base elevation. The tangent is flattened to level, so
            // a vertical tangent gives a zero X, and Base then falls back to the body.
            return ((new Vec3(s.X, s.Y, elevation), new Vec3(t.X, t.Y, 0), Vec3.UnitZ), "path");
        }

        var cls = e.Class;
        if (cls is "IfcColumn" or "IfcFooting" &&
            Args.TryPoint(e.Attrs["at"]) is { } at)
        {
            // rotation is in degrees from world X. For example 90 gives X=(6e-17,1,0), which Clean
            // makes (0,1,0).
            var th = e.Num("rotation", 0.0) * System.Math.PI / 180.0;
            return ((new Vec3(at.X, at.Y, elevation), new Vec3(System.Math.Cos(th), System.Math.Sin(th), 0), Vec3.UnitZ), "standing");
        }
        return null;
    }

    /// <summary>Derive an element's axes deterministically from its body.
    /// Z: for a plate, the body's smallest principal axis (its normal);
    /// otherwise the principal axis with the largest vertical component.
    /// Within <see cref="SnapDegrees"/> of vertical Z snaps to ±Z; it is then
    /// turned up, or toward +X when level. X is the long side of the smallest
    /// box about Z, Y = Z × X. For a tilted non-plate Z the upright reading
    /// wins when its box is no larger.</summary>
    public static (Vec3 X, Vec3 Y, Vec3 Z) FromBody(IReadOnlyList<Vec3> body, bool plate = false)
    {
        // One vertex per position: repeated vertices would weight the covariance.
        var pts = Distinct(body);
        var pca = Principal(pts);
        Vec3 z;
        if (plate)
        {
            // A plate's Z is its normal: the smallest principal axis.
            z = pca[2];
        }
        else
        {
            // The principal axis with the largest vertical component.
            var v = pca.OrderByDescending(a => System.Math.Abs(a.Z)).First();
            // A principal axis within SnapDegrees of vertical is replaced by exact +Z before the
            // sign is fixed below.
            z = System.Math.Abs(v.Z) >= SnapCos ? Vec3.UnitZ : v;
        }
        // Near vertical reads as vertical.
        if (System.Math.Abs(z.Z) >= SnapCos)
            z = z.Z > 0 ? Vec3.UnitZ : -Vec3.UnitZ;
        // Pointing down, or level and pointing west: turn it round.
        if (z.Z < -1e-12 ||
            (System.Math.Abs(z.Z) <= 1e-12 && Vec3.Dot(z, new Vec3(1.0, 1e-3, 0)) < 0))
            z = -z;

        var frame = Around(pts, z);
        // A tilted reading yields to the upright one unless its box is smaller.
        if (!plate && System.Math.Abs(z.Z) < 1.0 - 1e-12)
        {
            var pca3 = Around(pts, Vec3.UnitZ);
            // The 1e-6 relative margin lets the upright frame win when its box is equal to the
            // tilted one within rounding.
            if (Volume(pts, pca3) <= Volume(pts, frame) * (1 + 1e-6))
                frame = pca3;
        }
        return frame;
    }

    /// <summary><paramref name="pts"/> framed about <paramref name="z"/>: X the
    /// long side of the smallest box across the plane normal to Z, turned
    /// toward +X; Y the transverse. A vertical Z uses the world's X/Y as the
    /// level basis.</summary>
    private static (Vec3 X, Vec3 Y, Vec3 Z) Around(IReadOnlyList<Vec3> pts, Vec3 z)
    {
        // For an upright Z the world X/Y is used directly. For a tilted Z a level basis in its
        // plane is used.
        var (u, v) = System.Math.Abs(z.Z) > 1.0 - 1e-12
            ? (new Vec3(1, 0, 0), new Vec3(0, 1, 0))
            : LevelBasis(z);
        var side = LongSide(pts.Select(p => new Vec2(Vec3.Dot(p, u), Vec3.Dot(p, v))).ToList());
        var x = side is { } lsd ? u * lsd.X + v * lsd.Y : u;
        // The same kind of tie-break: the small Y and Z terms decide when X is exactly
        // perpendicular to world X.
        if (Vec3.Dot(x, new Vec3(1.0, 1e-3, 1e-6)) < 0)
            x = -x;
        var (xa, ya, za) = Orthonormal(x, z)!.Value;
        return (xa, ya, za);
    }

    /// <summary>The product of the body's extents along the frame's three axes.</summary>
    private static double Volume(IReadOnlyList<Vec3> pts, (Vec3 X, Vec3 Y, Vec3 Z) f)
    {
        double Spread(Vec3 axis)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (var p in pts)
            {
                var d = Vec3.Dot(p, axis);
                lo = System.Math.Min(lo, d);
                hi = System.Math.Max(hi, d);
            }
            return hi - lo;
        }
        return Spread(f.X) * Spread(f.Y) * Spread(f.Z);
    }

    /// <summary>The body in the model's user coordinate system: the UCS's
    /// origin and rotation about Z, Z up; null for an empty body.</summary>
    public static ElementFrame? InUcs(IModelView m, IReadOnlyList<Vec3> body)
    {
        if (body.Count == 0) return null;
        // With no UCS the origin is taken as 0 and the rotation as 0°.
        var (at, deg) = Location.Ucs(m) ?? (default(Vec2), 0.0);
        var d = deg * System.Math.PI / 180.0;
        var (x, y, z) = Orthonormal(
            new Vec3(System.Math.Cos(d), System.Math.Sin(d), 0), Vec3.UnitZ)!.Value;
        return Boxed(new Vec3(at.X, at.Y, 0), x, y, z, body, "ucs", false);
    }

    /// <summary>The orthonormal set from X and a Z hint; null when the vectors
    /// lack it — degenerate inputs (zero, or parallel).</summary>
    private static (Vec3 X, Vec3 Y, Vec3 Z)? Orthonormal(Vec3 x, Vec3 z)
    {
        // A zero X cannot be normalised, so the caller uses its fallback.
        if (x.Length < 1e-12) return null;
        x = Clean(x.Normalized());
        // Remove the hint's component along X.
        z -= x * Vec3.Dot(z, x);
        // A Z hint parallel to X leaves nothing after the projection.
        if (z.Length < 1e-9) return null;
        z = Clean(z.Normalized());
        var y = Clean(Vec3.Cross(z, x).Normalized());   // right-handed: Y = Z × X
        return (x, y, z);
    }

    /// <summary>Components below 1e-12 set to zero, then normalised.</summary>
    private static Vec3 Clean(Vec3 v) =>
        new Vec3(C(v.X), C(v.Y), C(v.Z)).Normalized();
    private static double C(double c) => System.Math.Abs(c) < 1e-12 ? 0 : c;

    private static ElementFrame Boxed(Vec3 origin, Vec3 x, Vec3 y, Vec3 z, IReadOnlyList<Vec3> body, string source,
        bool originAtMin)
    {
        double Round(double v) => System.Math.Round(v, 9);
        double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue;
        double xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue;
        foreach (var p in body)
        {
            var d = p - origin;
            var cx = Vec3.Dot(d, x);
            var cy = Vec3.Dot(d, y);
            var cz = Vec3.Dot(d, z);
            xMin = System.Math.Min(xMin, cx); xMax = System.Math.Max(xMax, cx);
            yMin = System.Math.Min(yMin, cy); yMax = System.Math.Max(yMax, cy);
            zMin = System.Math.Min(zMin, cz); zMax = System.Math.Max(zMax, cz);
        }

        if (!originAtMin)
            return new ElementFrame(origin, x, y, z,
                new Vec3(xMin, yMin, zMin),
                new Vec3(xMax, yMax, zMax),
                Source: source);

        // The origin moves to the box's minimum corner, so the box runs from zero to its extents.
        // It is rounded to 9 places so that equal bodies give equal origins.
        var o = origin + x * xMin + y * yMin + z * zMin;
        return new ElementFrame(
            new Vec3(Round(o.X), Round(o.Y), Round(o.Z)),
            x, y, z,
            Vec3.Zero,
            new Vec3(xMax - xMin, yMax - yMin, zMax - zMin),
            Source: source);
    }

    private static (Vec3 X, Vec3 Y) LevelBasis(Vec3 z)
    {
        // A level axis normal to Z; the world's X when Z is vertical.
        var x2 = Vec3.Cross(Vec3.UnitZ, z);
        // When Z is vertical the cross product vanishes, so world X is used instead.
        var up = x2.Length < 1e-9 ? new Vec3(1, 0, 0) : x2.Normalized();
        // Right-handed: Y = Z × X.
        return (up, Vec3.Cross(z, up).Normalized());
    }

    /// <summary>The distinct positions of a body — one vertex per position,
    /// keyed to micrometres.</summary>
    private static List<Vec3> Distinct(IReadOnlyList<Vec3> body)
    {
        var seen = new HashSet<(long, long, long)>();
        var pts = new List<Vec3>();
        // Positions are keyed after rounding to 1e-6 of the unit. The first vertex at each key is
        // kept.
        foreach (var p in body)
            if (seen.Add(((long)System.Math.Round(p.X * 1e6),
                          (long)System.Math.Round(p.Y * 1e6),
                          (long)System.Math.Round(p.Z * 1e6))))
                pts.Add(p);
        return pts;
    }

    /// <summary>The long side of the smallest-area rectangle around the
    /// points' convex hull, in the (u, v) basis the caller projected from;
    /// at a tie the side nearer the u axis wins. Axis-aligned results are
    /// snapped exact; null for a degenerate cloud.</summary>
    private static Vec2? LongSide(IReadOnlyList<Vec2> pts)
    {
        if (pts.Count < 2) return null;
        var hull = Polygon2.ConvexHull(pts);
        // If all points are coincident, the hull has fewer than two points and no side can be
        // found.
        if (hull.Length < 2) return null;
        (double Area, Vec2 Dir)? best = null;
        for (var i = 0; i < hull.Length; i++)
        {
            // The smallest-area enclosing rectangle has one side on a hull edge, so it is enough
            // to try each edge as a direction.
            var e = hull[(i + 1) % hull.Length] - hull[i];
            // Coincident hull points give an edge with no direction, so they are skipped.
            if (e.Length < 1e-9) continue;
            var du = e.Normalized();
            var dv = du.Perp;
            var lo = (DU: double.MaxValue, DV: double.MaxValue);
            var hi = (DU: double.MinValue, DV: double.MinValue);
            foreach (var p in hull)
            {
                var pu = Vec2.Dot(p, du);
                var pv = Vec2.Dot(p, dv);
                lo = (System.Math.Min(lo.DU, pu), System.Math.Min(lo.DV, pv));
                hi = (System.Math.Max(hi.DU, pu), System.Math.Max(hi.DV, pv));
            }
            var area = (hi.DU - lo.DU) * (hi.DV - lo.DV);
            // The long side is chosen here. At a near-tie (within 1e-9) du wins over its
            // perpendicular.
            var dir = hi.DU - lo.DU >= hi.DV - lo.DV - 1e-9 ? du : dv;   // the long side
            // A smaller area wins; at equal area, the direction nearer the u axis.
            if (best is { } b && !(area < b.Area - 1e-9) &&
                !(System.Math.Abs(area - b.Area) <= 1e-9 && System.Math.Abs(dir.X) > System.Math.Abs(b.Dir.X) + 1e-9))
                continue;
            best = (area, dir);
        }
        if (best == null) return null;
        var d = best.Value.Dir;
        // Directions within 1e-12 of an axis are set to the exact unit axis, so that rounding
        // noise cannot flip later sign tests.
        return System.Math.Abs(d.X) < 1e-12 ? new Vec2(0, System.Math.Sign(d.Y))
            : System.Math.Abs(d.Y) < 1e-12 ? new Vec2(System.Math.Sign(d.X), 0)
            : d;
    }

    /// <summary>Eigen-decomposition of the points' covariance (Jacobi): the
    /// principal orthonormal set, eigenvalues descending.</summary>
    public static Vec3[] Principal(IReadOnlyList<Vec3> pts)
    {
        var n = pts.Count;
        // With no points, the world axes are returned in their usual order.
        if (n == 0) return new[] { new Vec3(1, 0, 0), new Vec3(0, 1, 0), Vec3.UnitZ };
        var mean = pts.Aggregate(Vec3.Zero, (s, p) => s + p) * (1.0 / n);

        var cov = new double[3, 3];
        foreach (var p in pts)
        {
            var d = p - mean;
            double[] dv = { d.X, d.Y, d.Z };
            for (var i = 0; i < 3; i++)
                for (var j = 0; j < 3; j++)
                    cov[i, j] += dv[i] * dv[j] / n;
        }

        var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        // Scale for the convergence tests: the trace, kept off zero.
        var start = System.Math.Max(1e-30,
            System.Math.Abs(cov[0, 0]) + System.Math.Abs(cov[1, 1]) + System.Math.Abs(cov[2, 2]));
        // The loop is capped at 50 sweeps. If it has not converged by then, the last rotation is
        // used.
        for (var iter = 0; iter < 50; iter++)
        {
            var off = System.Math.Abs(cov[0, 1]) + System.Math.Abs(cov[0, 2]) + System.Math.Abs(cov[1, 2]);
            // Convergence is judged relative to the trace, so bodies at any scale stop at the same
            // relative precision.
            if (off <= 1e-15 * start) break;

            for (var p = 0; p < 2; p++)
                for (var q = p + 1; q < 3; q++)
                {
                    // Pairs already near zero are skipped, which also avoids dividing by zero in
                    // theta.
                    if (System.Math.Abs(cov[p, q]) <= 1e-18 * start) continue;
                    // This is a Jacobi rotation chosen to zero cov[p,q]. t is the smaller root, so
                    // the rotation stays within 45°.
                    var theta = (cov[q, q] - cov[p, p]) / (2.0 * cov[p, q]);
                    var t = System.Math.Sign(theta) / (System.Math.Abs(theta) + System.Math.Sqrt(theta * theta + 1));
                    // When theta is 0, Sign gives 0 and so t would be 0. Setting t to 1 makes the
                    // needed 45° rotation.
                    if (theta == 0) t = 1;
                    var cos = 1 / System.Math.Sqrt(t * t + 1);
                    var sin = t * cos;

                    for (var k = 0; k < 3; k++)
                    {
                        var vkp = cov[k, p]; var vkq = cov[k, q];
                        cov[k, p] = cos * vkp - sin * vkq;
                        cov[k, q] = sin * vkp + cos * vkq;
                    }
                    for (var k = 0; k < 3; k++)
                    {
                        var vpk = cov[p, k]; var vqk = cov[q, k];
                        cov[p, k] = cos * vpk - sin * vqk;
                        cov[q, k] = sin * vpk + cos * vqk;
                    }
                    for (var k = 0; k < 3; k++)
                    {
                        var vkp = v[k, p]; var vkq = v[k, q];
                        v[k, p] = cos * vkp - sin * vkq;
                        v[k, q] = sin * vkp + cos * vkq;
                    }
                }
        }

        // ThenBy keeps the order fixed when eigenvalues are equal, for example a cube.
        return Enumerable.Range(0, 3)
            .OrderByDescending(i => cov[i, i]).ThenBy(i => i)
            .Select(i => new Vec3(v[0, i], v[1, i], v[2, i]).Normalized()).ToArray();
    }
}
