namespace Zensaren.Analysis.Solver;

using Zensaren.Geometry;

/// <summary>
/// Tributary-area band profile: a slab's area loads become trapezoidal line loads on the beams it
/// bears.
/// </summary>
public static class Tributary
{
    /// <summary>Clips a CCW ring against the half-plane n·p ≤ c, keeping the inside.</summary>
    public static List<Vec2> Clip(IReadOnlyList<Vec2> ring, Vec2 n, double c)
        => Polygon2.ClipHalf(ring, p => c - Vec2.Dot(n, p), 0);

    /// <summary>
    /// Intersect a ring with a convex polygon by clipping against each of its edge half-planes
    /// (Sutherland–Hodgman). <c>convex</c> is CCW. Returns an empty list when less than a triangle
    /// remains.
    /// </summary>
    public static List<Vec2> ClipTo(IReadOnlyList<Vec2> ring, IReadOnlyList<Vec2> convex)
    {
        // Works on a copy so the caller's ring is left untouched; the loop stops early once fewer
        // than three corners remain, since nothing more can be clipped away.
        var work = ring.ToList();
        for (var e = 0; e < convex.Count && work.Count >= 3; e++)
        {
            var a = convex[e]; var b = convex[(e + 1) % convex.Count];
            var d = b - a;
            var len = d.Length;
            // A repeated corner gives a zero-length edge with no direction, so it is skipped
            // rather than divided by zero.
            if (len < 1e-6) continue;
            var n = new Vec2(d.Y / len, -d.X / len);       // outside normal of a CCW boundary
            work = Clip(work, n, Vec2.Dot(n, a));
        }
        // Anything below a triangle has no area and is returned as an empty list, so callers test
        // only for Count == 0.
        return work.Count >= 3 ? work : new List<Vec2>();
    }

    /// <summary>Horizontal area of a list of rings (outline positive, holes negative – whatever sign they already carry). Rings with fewer than three corners are skipped.</summary>
    public static double Area(IEnumerable<IReadOnlyList<Vec2>> rings)
        => rings.Where(r => r.Count >= 3).Sum(r => Polygon2.SignedArea(r));

    /// <summary>A slab piece as a CCW outline with CW holes.</summary>
    public static List<IReadOnlyList<Vec2>> Oriented(IReadOnlyList<Vec2> outline, IEnumerable<IReadOnlyList<Vec2>> holes)
    {
        var rings = new List<IReadOnlyList<Vec2>> { Polygon2.EnsureCcw(outline).ToList() };
        // Holes with fewer than three corners are dropped; each kept hole is made CCW first and
        // then reversed, so it always ends up CW whatever its input winding.
        foreach (var hole in holes.Where(h => h.Count >= 3))
            rings.Add(Polygon2.EnsureCcw(hole).Reverse().ToList());
        return rings;
    }

    /// <summary>
    /// Partition a convex piece among its own supported edges: each supported edge gets the part of
    /// the piece on its side of the bisectors with the other supported edges' lines. Unsupported
    /// edges get no zone.
    /// </summary>
    public static List<Vec2>[] Zones(IReadOnlyList<Vec2> piece, IReadOnlyList<bool> supported)
    {
        var n = piece.Count;
        var outward = new Vec2[n];                          // unit normal of each edge
        for (var i = 0; i < n; i++) outward[i] = (piece[(i + 1) % n] - piece[i]).Normalized().Perp;

        var cells = new List<Vec2>[n];
        for (var i = 0; i < n; i++)
        {
            if (!supported[i]) { cells[i] = new List<Vec2>(); continue; }
            var cell = piece.ToList();
            for (var j = 0; j < n && cell.Count >= 3; j++)
            {
                if (j == i || !supported[j]) continue;
                var dir = outward[i] - outward[j];          // keep edge i's side of the bisector
                // Parallel supported edges, such as two opposite sides of a rectangle, have equal
                // normals and no bisector, so neither limits the other's cell.
                if (dir.Length < 1e-12) continue;           // parallel edges: no bisector
                // With unit normals, n_i·p − n_i·p_i = n_j·p − n_j·p_j is the bisector of the two
                // edge lines; keeping (n_i − n_j)·p ≤ this constant keeps the points nearer edge
                // i.
                var c0 = Vec2.Dot(outward[i], piece[i]) - Vec2.Dot(outward[j], piece[j]);
                cell = Clip(cell, dir, c0);
            }
            cells[i] = cell.Count >= 3 ? cell : new List<Vec2>();
        }
        return cells;
    }

    /// <summary>
    /// Split a convex piece among the given corners: each corner owns its Voronoi cell within the
    /// piece, bounded by the perpendicular bisectors to the other corners. Where two corners
    /// coincide neither constrains the other.
    /// </summary>
    public static List<Vec2>[] Cells(IReadOnlyList<Vec2> piece, IReadOnlyList<Vec2> corners)
    {
        var z = new List<Vec2>[corners.Count];
        for (var i = 0; i < corners.Count; i++)
        {
            var cell = piece.ToList();
            for (var j = 0; j < corners.Count && cell.Count >= 3; j++)
            {
                if (j == i) continue;
                // (p−c_i)² ≤ (p−c_j)² reduces to 2(c_j−c_i)·p ≤ |c_j|² − |c_i|²: below the bisector line
                var dir = (corners[j] - corners[i]) * 2;
                // Coinciding corners give a zero direction; skipping them lets both cells cover
                // the shared region instead of clipping each other to nothing.
                if (dir.Length < 1e-12) continue;
                var c0 = Vec2.Dot(corners[j], corners[j]) - Vec2.Dot(corners[i], corners[i]);
                cell = Clip(cell, dir, c0);
            }
            z[i] = cell.Count >= 3 ? cell : new List<Vec2>();
        }
        return z;
    }

    /// <summary>
    /// Width profile of a region along direction <c>dir</c> (unit): the area load per unit length
    /// on a beam lying along the axis p = origin + t·dir. Returns trapezoids in ascending t, pieces
    /// with zero load dropped. Multi-ring regions (holes) are handled by the same edge crossings:
    /// holes carry opposite orientation.
    /// </summary>
    public static List<Trapezoid> Profile(IReadOnlyList<IReadOnlyList<Vec2>> rings,
        Vec2 origin, Vec2 dir)
    {
        var n = dir.Perp;                                   // load (width) direction
        // rings in beam coordinates (t along dir, s along n)
        var st = rings.Where(r => r.Count >= 3)
            .Select(r => r.Select(p => new Vec2(Vec2.Dot(p - origin, dir), Vec2.Dot(p - origin, n)))
                .ToList()).ToList();

        // breakpoints: every vertex abscissa
        var xs = st.SelectMany(r => r.Select(p => p.X)).OrderBy(x => x).ToList();
        var bp = new List<double>();
        // Abscissas closer than 1e-9 merge into one breakpoint, so no zero-width trapezoid arises
        // from vertices at the same t.
        foreach (var x in xs) if (bp.Count == 0 || x - bp[^1] > 1e-9) bp.Add(x);

        double Gamma(double s0)
        {
            // signed width of the region across the axis at t = s0, from its edge crossings
            double g = 0;
            foreach (var r in st)
                for (var i = 0; i < r.Count; i++)
                {
                    var a = r[i]; var b = r[(i + 1) % r.Count];
                    // Edges that only touch t = s0 at an endpoint are skipped; evaluating strictly
                    // inside a span keeps every sample clear of vertices.
                    if ((a.X - s0) * (b.X - s0) >= 0) continue;       // edge entirely on one side
                    var y = a.Y + (b.Y - a.Y) * (s0 - a.X) / (b.X - a.X);   // chord crossing y(x₀)
                    // An edge running forward in t subtracts its crossing height and one running
                    // back adds it, so a CCW outline gives a positive width and a CW hole takes
                    // its own width away.
                    g -= Math.Sign(b.X - a.X) * y;
                }
            return g;
        }
        var profile = new List<Trapezoid>();
        for (var i = 0; i + 1 < bp.Count; i++)
        {
            var x0 = bp[i]; var x1 = bp[i + 1]; var m = x1 - x0;
            // Inside a span the width is linear, so samples at one and two thirds are enough.
            // Example: g1 = 4, g2 = 5 give ends qb = 3 and qe = 6.
            var g1 = Gamma(x0 + m / 3);
            var g2 = Gamma(x0 + 2 * m / 3);
            var qb = 2 * g1 - g2;
            var qe = 2 * g2 - g1;
            if (Math.Abs(qb) + Math.Abs(qe) > 1e-12)
                profile.Add(new Trapezoid(x0, x1, qb, qe));
        }
        return profile;
    }
}
