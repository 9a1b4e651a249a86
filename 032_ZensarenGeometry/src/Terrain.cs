using System.Numerics;

namespace Zensaren.Geometry;

/// <summary>A terrain surface defined by a triangulated irregular network.</summary>
public sealed class Terrain
{
    public Tin Tin { get; }
    public (Vec3 Min, Vec3 Max) Bounds { get; }

    private readonly double _minX, _minY, _cell;
    private readonly int _nx, _ny;
    private readonly List<int>[] _cells;

    public Terrain(Tin tin)
    {
        Tin = tin;
        var pts = tin.Points;
        Bounds = pts.Count == 0
            ? default
            : (new Vec3(pts.Min(q => q.X), pts.Min(q => q.Y), pts.Min(q => q.Z)),
               new Vec3(pts.Max(q => q.X), pts.Max(q => q.Y), pts.Max(q => q.Z)));
        _minX = Bounds.Min.X; _minY = Bounds.Min.Y;
        double w = Bounds.Max.X - _minX, h = Bounds.Max.Y - _minY;
        // Cell side is twice the side of a square with the average triangle area, so each cell
        // holds a few triangles; e.g. a 100 × 100 extent with 200 triangles gives √50 ≈ 7.07, a
        // cell of 14.14 and 9 cells per axis.
        _cell = Math.Max(2.0 * Math.Sqrt(Math.Max(w * h, 1e-9) / Math.Max(tin.Triangles.Count, 1)), 1e-6);
        // The +1 keeps the maximum coordinate inside the grid; Cx and Cy also clamp.
        _nx = Math.Max(1, (int)Math.Ceiling(w / _cell) + 1);
        _ny = Math.Max(1, (int)Math.Ceiling(h / _cell) + 1);
        _cells = new List<int>[_nx * _ny];
        for (int n = 0; n < tin.Triangles.Count; n++)
        {
            var (a, b, c) = tin.Triangles[n];
            double x0 = Math.Min(pts[a].X, Math.Min(pts[b].X, pts[c].X)), x1 = Math.Max(pts[a].X, Math.Max(pts[b].X, pts[c].X));
            double y0 = Math.Min(pts[a].Y, Math.Min(pts[b].Y, pts[c].Y)), y1 = Math.Max(pts[a].Y, Math.Max(pts[b].Y, pts[c].Y));
            // Each triangle is listed in every cell its bounding box touches, so a point lookup
            // only needs that point's own cell.
            for (int jx = Cx(x0); jx <= Cx(x1); jx++)
                for (int jy = Cy(y0); jy <= Cy(y1); jy++)
                    (_cells[jy * _nx + jx] ??= new List<int>()).Add(n);
        }
    }

    private int Cx(double x) => Math.Clamp((int)Math.Floor((x - _minX) / _cell), 0, _nx - 1);
    private int Cy(double y) => Math.Clamp((int)Math.Floor((y - _minY) / _cell), 0, _ny - 1);

    /// <summary>Elevation of the surface above (x, y), or null outside the cloud.</summary>
    public double? ElevationAt(double x, double y) => TriangleAt(x, y).Elevation;

    public (int Index, double? Elevation) TriangleAt(double x, double y)
    {
        if (Tin.Triangles.Count == 0 || x < Bounds.Min.X - 1e-9 || x > Bounds.Max.X + 1e-9 || y < Bounds.Min.Y - 1e-9 || y > Bounds.Max.Y + 1e-9)
            return (-1, null);
        var pts = Tin.Points;
        foreach (int n in _cells[Cy(y) * _nx + Cx(x)] ?? new List<int>())
        {
            var (a, b, c) = Tin.Triangles[n];
            var (A, B, C) = (pts[a], pts[b], pts[c]);
            // den is twice the signed area; zero-area triangles are skipped.
            double den = (B.Y - C.Y) * (A.X - C.X) + (C.X - B.X) * (A.Y - C.Y);
            if (Math.Abs(den) < 1e-300) continue;
            double u = ((B.Y - C.Y) * (x - C.X) + (C.X - B.X) * (y - C.Y)) / den;
            double v = ((C.Y - A.Y) * (x - C.X) + (A.X - C.X) * (y - C.Y)) / den;
            double w = 1.0 - u - v;
            // The small tolerance lets points on a shared edge or vertex match, and the first
            // matching triangle wins.
            if (u >= -1e-9 && v >= -1e-9 && w >= -1e-9)
                return (n, u * A.Z + v * B.Z + w * C.Z);
        }
        return (-1, null);
    }

    /// <summary>Triangle indices whose extent overlaps the given rectangle.</summary>
    public IEnumerable<int> TrianglesIn(Vec2 min, Vec2 max)
    {
        if (Tin.Triangles.Count == 0 || max.X < Bounds.Min.X || min.X > Bounds.Max.X ||
            max.Y < Bounds.Min.Y || min.Y > Bounds.Max.Y) yield break;
        var ids = new HashSet<int>();
        var pts = Tin.Points;
        for (int jx = Cx(min.X); jx <= Cx(max.X); jx++)
            for (int jy = Cy(min.Y); jy <= Cy(max.Y); jy++)
                foreach (int n in _cells[jy * _nx + jx] ?? new List<int>())
                    if (ids.Add(n))
                    {
                        var (a, b, c) = Tin.Triangles[n];
                        // Cells are coarse, so the triangle's own box is tested against the
                        // rectangle.
                        if (Math.Max(pts[a].X, Math.Max(pts[b].X, pts[c].X)) < min.X ||
                            Math.Min(pts[a].X, Math.Min(pts[b].X, pts[c].X)) > max.X ||
                            Math.Max(pts[a].Y, Math.Max(pts[b].Y, pts[c].Y)) < min.Y ||
                            Math.Min(pts[a].Y, Math.Min(pts[b].Y, pts[c].Y)) > max.Y) continue;
                        yield return n;
                    }
    }

    /// <summary>The z-range of the surface over a rectangle: the vertical span a section over that footprint needs. Null when no surface covers it.</summary>
    public (double Min, double Max)? HeightsIn(Vec2 min, Vec2 max)
    {
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        foreach (int n in TrianglesIn(min, max))
        {
            var (a, b, c) = Tin.Triangles[n];
            foreach (int v in new[] { a, b, c })
            {
                lo = Math.Min(lo, Tin.Points[v].Z);
                hi = Math.Max(hi, Tin.Points[v].Z);
            }
        }
        // With no triangles lo stays above hi, giving null.
        return lo <= hi ? (lo, hi) : null;
    }

    /// <summary>First point along a ray where it meets the surface, found by bisection on the sign of (ray z − surface z). Returns null if the ray leaves the surface or does not cross it within maxRun of horizontal distance.</summary>
    public Vec3? Hit(Vec3 origin, Vec3 dir, double maxRun)
    {
        double n = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
        if (n < 1e-12) return null;
        // Scaling by the horizontal length makes s a horizontal distance; the z rise per unit s
        // scales with it.
        var u = dir * (1.0 / n);
        double F(double s)
        {
            var p = origin + u * s;
            double? z = ElevationAt(p.X, p.Y);
            return z is null ? double.NaN : p.Z - z.Value;
        }
        // A crossing and recrossing between two samples is not detected.
        double step = Math.Max(_cell / 4, 0.05);
        double prevS = 0, prevF = F(0);
        if (double.IsNaN(prevF)) return null;
        for (double s = step; s <= maxRun + 1e-9; s += step)
        {
            double f = F(Math.Min(s, maxRun));
            if (double.IsNaN(f)) return null;
            // Math.Sign gives 0 at an exact touch, so that case also starts the bisection.
            if (Math.Sign(f) != Math.Sign(prevF) || f == 0)
            {
                double lo = prevS, hi = Math.Min(s, maxRun);
                // 40 halvings narrow the bracket by about 2^40, or 10^12.
                for (int i = 0; i < 40; i++)
                {
                    double m = (lo + hi) / 2;
                    if (Math.Sign(F(m)) == Math.Sign(prevF)) lo = m; else hi = m;
                }
                return origin + u * ((lo + hi) / 2);
            }
            prevS = s; prevF = f;
        }
        return null;
    }

    /// <summary>Contour segments of the surface at elevation z: for each triangle the level crosses, one segment from edge crossing to edge crossing.</summary>
    public List<(Vec2 A, Vec2 B)> Contour(double z)
    {
        var segs = new List<(Vec2, Vec2)>();
        var pts = Tin.Points;
        foreach (var (a, b, c) in Tin.Triangles)
        {
            var cross = new List<Vec2>(2);
            foreach (var (i, j) in new[] { (a, b), (b, c), (c, a) })
            {
                var pi = pts[i]; var pj = pts[j];
                // A vertex exactly at z counts as above, so each crossing edge is counted once;
                // the Z values differ here, so t never divides by zero.
                if (pi.Z < z != pj.Z < z)
                {
                    double t = (z - pi.Z) / (pj.Z - pi.Z);
                    cross.Add(new Vec2(pi.X + (pj.X - pi.X) * t, pi.Y + (pj.Y - pi.Y) * t));
                }
            }
            // Zero-length segments come from the level passing through a vertex.
            if (cross.Count == 2 && (cross[1] - cross[0]).Length > 1e-9) segs.Add((cross[0], cross[1]));
        }
        return segs;
    }

    /// <summary>Elevation levels at a uniform interval across the surface's z-range, ascending.</summary>
    public IEnumerable<double> Levels(double interval)
    {
        if (interval <= 0 || Tin.Triangles.Count == 0) yield break;
        // The −1e-9 keeps a minimum already on a multiple from moving up a level; e.g. min 12.3,
        // interval 5 gives 15.
        double lo = Math.Ceiling(Bounds.Min.Z / interval - 1e-9) * interval;
        for (double z = lo; z <= Bounds.Max.Z + 1e-9; z += interval)
        {
            // Rounding removes drift from repeated addition.
            yield return Math.Round(z / interval) * interval;
            // Stops when the interval is too small to advance z.
            if (z + interval == z) yield break;
        }
    }

    /// <summary>Elevation levels across the surface's z-range, ascending, chosen so that each level plus the offset is a multiple of the interval.</summary>
    public IEnumerable<double> Levels(double interval, double offset)
    {
        if (interval <= 0 || Tin.Triangles.Count == 0) yield break;
        // E.g. interval 5, offset 2, min 12.3: ceil(14.3 / 5) · 5 = 15, so the first level is 13.
        double lo = Math.Ceiling((Bounds.Min.Z + offset) / interval - 1e-9) * interval;
        for (double z = lo; z <= Bounds.Max.Z + offset + 1e-9; z += interval)
        {
            yield return Math.Round(z / interval) * interval - offset;
            if (z + interval == z) yield break;
        }
    }

    /// <summary>Edges used by exactly one triangle — the outer boundary.</summary>
    public List<(int A, int B)> Boundary()
    {
        var all = new HashSet<(int, int)>();
        foreach (var (a, b, c) in Tin.Triangles) { all.Add((a, b)); all.Add((b, c)); all.Add((c, a)); }
        // Assumes consistent winding: an interior edge appears reversed in its neighbour, so only
        // outer edges remain.
        return all.Where(e => !all.Contains((e.Item2, e.Item1))).ToList();
    }
}
