// The outline an element stands on, read back from its tessellation alone: the plan loop, or a
// wall's elevation along its run, cleaned and then recognised as a wall axis, a rectangle, a
// regular polygon or a circle. No resources read.
using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>
/// Every result here is nullable: null means the outline is not that figure, not an error.
/// </summary>
public static class Footprints
{
    // The plan loop, then cleaned: collinear runs between true corners merge into one edge, so
    // what is left is what the drawn figure is made of.
    public static List<Vec2> Plan(IReadOnlyList<Vec3> loop) =>
        Clean(loop.Select(p => new Vec2(p.X, p.Y)).ToList());

    // The profile a wall stands on: loop offsets along its run against height. (The thickness
    // stays implicit — an elevation is read against the wall's own length.)
    public static List<Vec2> Elevation(IReadOnlyList<Vec3> loop, Vec2 origin, Vec2 along) =>
        Clean(loop.Select(p => new Vec2(Vec2.Dot(new Vec2(p.X, p.Y) - origin, along), p.Z)).ToList());

    // Drop a vertex that repeats its neighbour (the solid builders write the loop closed) and any
    // run of collinear vertices — in the IFC every edge is split, so a wall is eight of them.
    public static List<Vec2> Clean(List<Vec2> pts, double tol = 1e-6)
    {
        // Consecutive duplicates within tol collapse first, so a zero-length edge never reaches
        // the collinearity test.
        var pr = new List<Vec2>();
        foreach (var p in pts)
            if (pr.Count == 0 || (pr[^1] - p).Length > tol) pr.Add(p);
        // A closed loop repeats its first point at the end; dropping it keeps the wrap-around
        // neighbour real.
        if (pr.Count > 1 && (pr[0] - pr[^1]).Length <= tol) pr.RemoveAt(pr.Count - 1);
        for (int pass = 0; pass < 3; pass++)
        {
            bool ch = false;
            // A triangle is never reduced further, so a three-point figure survives even when
            // nearly flat.
            for (int i = 0; i < pr.Count && pr.Count > 3; i++)
            {
                var a = pr[(i + pr.Count - 1) % pr.Count]; var m = pr[i];
                var d = pr[(i + 1) % pr.Count] - a;
                var to = m - a;
                // The test is the middle point's distance from the chord a→next, floored at 2e-4
                // so tessellation noise still merges; e.g. a 0.1 mm kink on a 5 m edge is removed.
                if (d.Length > tol && Math.Abs(d.X * to.Y - d.Y * to.X) / d.Length <= Math.Max(tol, 2e-4))
                { pr.RemoveAt(i); i--; ch = true; } // a removal can make its neighbour collinear, so pass again
            }
            if (!ch) break;
        }
        return pr;
    }

    // The centreline of a wall-shaped outline: the longest edge's direction; project onto it for the
    // extent, measure in the perpendicular for the thickness, and count how much of the outline runs
    // along it for confidence. Null when the shape has no length or no thickness.
    public static (Vec2 a, Vec2 b, double thickness, double confidence)? Axis(IReadOnlyList<Vec2> poly)
    {
        // A loop with fewer than three points encloses nothing to read an axis from.
        if (poly.Count < 3) return null;
        var best = new Vec2();
        double longest = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var d = poly[(i + 1) % poly.Count] - poly[i];
            if (d.Length > longest) { longest = d.Length; best = d; }
        }
        // An all-coincident loop has no direction to take.
        if (longest <= 0) return null;
        var u = best.Normalized();
        var n = new Vec2(-u.Y, u.X);
        // lo/hi bound the extent along the axis, mlo/mhi across it; the centreline sits halfway
        // across.
        double lo = double.MaxValue, hi = double.MinValue, mlo = double.MaxValue, mhi = double.MinValue;
        foreach (var p in poly)
        {
            var s = Vec2.Dot(p, u); var k = Vec2.Dot(p, n);
            lo = Math.Min(lo, s); hi = Math.Max(hi, s); mlo = Math.Min(mlo, k); mhi = Math.Max(mhi, k);
        }
        var thick = mhi - mlo;
        // The negated comparisons also reject NaN from degenerate input.
        if (!(hi - lo > 0) || !(thick > 0)) return null;
        double along = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var d = poly[(i + 1) % poly.Count] - poly[i];
            // An edge counts as along the axis when its sine against it is under 0.02, about 1.1
            // degrees.
            if (d.Length > 0 && Math.Abs(Vec2.Dot(d.Normalized(), n)) < 0.02) along += d.Length; // the two long sides along it
        }
        var m = (mlo + mhi) / 2;
        // Confidence is the along-axis length over both long sides; a clean 4 m by 0.2 m wall
        // gives 8/8 = 1, and extra along-axis edges are capped at 1.
        return (u * lo + n * m, u * hi + n * m, thick, Math.Min(1.0, along / (2 * (hi - lo))));
    }

    // The centre, side lengths and angle of a four-sided shape with right angles at every corner;
    // the angle is that of the first edge.
    public static (Vec2 centre, double a, double b, double degrees)? Rectangle(IReadOnlyList<Vec2> poly)
    {
        // Callers should Clean first; a split edge would make five or more vertices and fail here.
        if (poly.Count != 4) return null;
        for (int i = 0; i < 4; i++)
        {
            var e = poly[(i + 1) % 4] - poly[i];
            var next = poly[(i + 2) % 4] - poly[(i + 1) % 4];
            // A cosine over 0.01 between neighbouring edges (about 0.6 degrees off square) rejects
            // the shape.
            if (e.Length <= 0 || next.Length <= 0
                || Math.Abs(Vec2.Dot(e.Normalized(), next.Normalized())) > 0.01) return null;
        }
        // Side a follows the first edge and b the second, so a and b swap with vertex order.
        var u = poly[1] - poly[0];
        var v = poly[2] - poly[1];
        return (new Vec2((poly[0].X + poly[1].X + poly[2].X + poly[3].X) / 4, (poly[0].Y + poly[1].Y + poly[2].Y + poly[3].Y) / 4),
            u.Length, v.Length, Math.Atan2(u.Y, u.X) * 180 / Math.PI);
    }

    // A regular polygon: vertices all at the same distance from the centroid, and every step between
    // neighbours the same central angle (distances alone would accept the concave star). Vertex zero
    // is measured within one sector — the same `Angle` the builder takes to be where it puts it.
    public static (Vec2 centre, double radius, int n, double degrees)? RegularPolygon(IReadOnlyList<Vec2> poly)
    {
        int n = poly.Count;
        if (n < 3) return null;
        var c = new Vec2(poly.Average(p => p.X), poly.Average(p => p.Y));
        double r = poly.Average(p => (p - c).Length);
        // Radii may differ by 0.5% of the mean, but by no less than 1e-5 for tiny shapes.
        if (!(r > 0) || poly.Any(p => Math.Abs((p - c).Length - r) > Math.Max(1e-5, 0.005 * r))) return null;
        double step = 2 * Math.PI / n;
        for (int i = 0; i < n; i++)
        {
            var a = poly[i] - c; var b = poly[(i + 1) % n] - c;
            // Each turn between neighbours must match 360/n within half a degree in size, either
            // direction.
            if (Math.Abs(Math.Abs(Math.Atan2(a.X * b.Y - a.Y * b.X, Vec2.Dot(a, b))) - step) > 0.5 * Math.PI / 180) return null;
        }
        var first = poly[0] - c;
        double sector = 360.0 / n;
        // For a hexagon the sector is 60, so a first vertex at 130 degrees reports 10, and at -50
        // reports 10.
        var deg = ((Math.Atan2(first.Y, first.X) * 180 / Math.PI) % sector + sector) % sector; // wrap below a whole sector
        if (sector - deg < 1e-6) deg = 0; // and a whole sector round again is none at all — the builder stores 0 for it, and so must we
        return (c, r, n, deg);
    }

    // A round profile: the same distance from the centre everywhere, and at least 8 vertices.
    public static (Vec2 centre, double diameter)? Circle(IReadOnlyList<Vec2> poly)
    {
        // Fewer than eight vertices is left to the polygon test instead.
        if (poly.Count < 8) return null;
        var c = new Vec2(poly.Average(p => p.X), poly.Average(p => p.Y));
        var rs = poly.Select(p => (p - c).Length).ToList();
        double r = rs.Average();
        // Unlike the polygon test this allows 2% radius spread and checks no angles; r is the mean
        // radius.
        if (!(r > 0) || !rs.All(x => Math.Abs(x - r) <= 0.02 * r)) return null;
        // The diameter is twice the mean radius, whereas RegularPolygon returns the mean radius
        // itself.
        return (c, 2 * r);
    }
}
