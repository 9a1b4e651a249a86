using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Geometry;

public static partial class ExactCheck
{
    /// <summary>Orients a built body against its source mesh and checks it: the body, or the problem found.</summary>
    public static (ExactBody? Body, string? Problem) Fit(ExactBody raw, Solid reference, double tolerance)
    {
        var near = new Near(reference);
        var oriented = Orient(raw, near, tolerance);
        var b = oriented.Item1;
        // When orientation fails, its problem is passed on and the check is skipped.
        if (b == null) return (null, oriented.Item2);
        var problem = Problem(b, near, tolerance);
        return problem != null ? (null, problem) : (b, null);
    }

    /// <summary>Sets each face's sense from the source's outward normal nearest its inside point, and turns
    /// its loops so that the outer loop runs counterclockwise about that normal and the inner loops
    /// clockwise. A face with no source surface near it is reported as a problem.</summary>
    public static (ExactBody? Body, string? Problem) Orient(ExactBody b, Near near, double tolerance)
    {
        var faces = new List<ExactFace>(b.Faces.Count);
        for (int i = 0; i < b.Faces.Count; i++)
        {
            var f = b.Faces[i];
            // The search radius is four times the tolerance, but never under 0.005.
            var nearest = near.Nearest(f.Inside, Math.Max(4 * tolerance, 0.005));
            if (nearest == null) return (null, $"face {i} does not lie on the body.");
            var (_, outward) = nearest.Value;
            // The face keeps its surface and records only whether the surface normal at the inside
            // point agrees with the mesh.
            var same = Vec3.Dot(f.Surface.NormalAt(f.Inside), outward) > 0;
            var loops = f.Loops.Select((l, k) =>
            {
                // Newell's normal gives the loop's winding about the outward normal; the outer
                // loop (index 0) is reversed when clockwise, and inner loops when
                // counterclockwise, with a zero result counted as counterclockwise.
                var raw = Vec3.Dot(VecMath.NewellNormal(b.LoopPoints(l)), outward);
                return (k == 0 ? raw < 0 : raw >= 0) ? l.Reversed() : l;
            }).ToList();
            faces.Add(f with { SameSense = same, Loops = loops });
        }
        return (b with { Faces = faces }, null);
    }

    /// <summary>Checks an oriented body against its source mesh both ways: every loop point and inside point
    /// of each face lies within <paramref name="tolerance"/> of the mesh, and every mesh triangle's centroid
    /// lies within it of a face's surface, inside that face's padded box. Null when both hold.</summary>
    public static string? Problem(ExactBody b, Near near, double tolerance)
    {
        if (near.Triangles == 0) return "the mesh has no triangles.";
        for (int i = 0; i < b.Faces.Count; i++)
        {
            var f = b.Faces[i];
            if (f.Loops.SelectMany(b.LoopPoints).Append(f.Inside).Any(p => near.Nearest(p, tolerance) == null))
                return $"face {i} strays from the body.";
        }
        var boxes = b.Faces.Select(f => Box(b, f, tolerance)).ToList();
        foreach (var c in near.Centroids)
        {
            bool covered = false;
            for (int i = 0; i < b.Faces.Count && !covered; i++)
            {
                var (lo, hi) = boxes[i];
                covered = Collisions.Overlap(c, c, lo, hi) && b.Faces[i].Surface.Distance(c) <= tolerance;
            }
            if (!covered) return $"no face covers the body near ({c.X:0.###}, {c.Y:0.###}, {c.Z:0.###}).";
        }
        return null;
    }

    private static (Vec3, Vec3) Box(ExactBody b, ExactFace f, double tol)
    {
        // The box covers the loop points, the inside point and, for spline faces, every control
        // point, since a spline can bulge past its boundary.
        var pts = f.Loops.SelectMany(b.LoopPoints).Append(f.Inside).ToList();
        if (f.Surface is SplineSurface sp)
        {
            var arr = sp.Surface.Points;
            for (int u = arr.GetLowerBound(0); u <= arr.GetUpperBound(0); u++)
                for (int v = arr.GetLowerBound(1); v <= arr.GetUpperBound(1); v++)
                    pts.Add(arr[u, v]);
        }
        var mn = new Vec3(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
        var mx = new Vec3(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
        // Padding is the tolerance plus 2% of the box diagonal on every side.
        var pad = tol + (mx - mn).Length * 0.02; var g = new Vec3(pad, pad, pad);
        return (mn - g, mx + g);
    }

    /// <summary>The source's triangles, each with its face's outward normal, bucketed into a uniform grid
    /// for nearest-point queries.</summary>
    public sealed class Near
    {
        private readonly List<(Vec3 A, Vec3 B, Vec3 C, Vec3 Normal)> _t = new();
        private readonly Dictionary<(int, int, int), List<int>> _cells = new();
        private readonly Vec3 _min;
        private readonly double _size;

        public Near(Solid s)
        {
            // Every triangle carries its own face's unit normal, so nearest-point queries return
            // the mesh's outward direction directly.
            foreach (var f in s.Faces)
                foreach (var (a, b, c) in Triangulator.Face(s.Vertices, f.Outer, f.Holes, f.Normal, 1e-14))
                    _t.Add((s.Vertices[a], s.Vertices[b], s.Vertices[c], f.Normal.Normalized()));
            // A solid with no bounds keeps an empty grid and cell size 1, and every query returns
            // null.
            if (Measure.Bounds(s) is not { } bounds)
            {
                _size = 1; return;
            }
            var (lo, hi) = bounds;
            _min = lo;
            // Cells are about a 48th of the diagonal, but never under 0.001, so a tiny solid does
            // not make a huge grid.
            _size = Math.Max((hi - lo).Length / 48, 0.001);
            for (int i = 0; i < _t.Count; i++)
            {
                var (A, B, C, _) = _t[i];
                var a = Cell(new Vec3(Math.Min(A.X, Math.Min(B.X, C.X)), Math.Min(A.Y, Math.Min(B.Y, C.Y)), Math.Min(A.Z, Math.Min(B.Z, C.Z))));
                var b = Cell(new Vec3(Math.Max(A.X, Math.Max(B.X, C.X)), Math.Max(A.Y, Math.Max(B.Y, C.Y)), Math.Max(A.Z, Math.Max(B.Z, C.Z))));
                // Each triangle is listed in every cell its bounding box touches, so one triangle
                // can appear in many cells.
                for (int x = a.Item1; x <= b.Item1; x++)
                    for (int y = a.Item2; y <= b.Item2; y++)
                        for (int z = a.Item3; z <= b.Item3; z++)
                        {
                            if (!_cells.TryGetValue((x, y, z), out var list)) _cells[(x, y, z)] = list = new();
                            list.Add(i);
                        }
            }
        }

        public int Triangles => _t.Count;
        public IEnumerable<Vec3> Centroids => _t.Select(t => (t.A + t.B + t.C) * (1.0 / 3.0));
        private (int, int, int) Cell(Vec3 p) => ((int)Math.Floor((p.X - _min.X) / _size),
            (int)Math.Floor((p.Y - _min.Y) / _size), (int)Math.Floor((p.Z - _min.Z) / _size));

        /// <summary>Distance to the nearest source point within <paramref name="radius"/>, and the outward
        /// normal of the triangle it lies on; null when no triangle is that near.</summary>
        public (double Distance, Vec3 Outward)? Nearest(Vec3 p, double radius)
        {
            // Only cells inside the cube of the given radius around p are searched; a triangle
            // listed in several cells may be tested more than once, which cannot change the
            // result.
            var a = Cell(p - new Vec3(radius, radius, radius)); var b = Cell(p + new Vec3(radius, radius, radius));
            double best = double.PositiveInfinity; Vec3 n = Vec3.Zero;
            for (int x = a.Item1; x <= b.Item1; x++)
                for (int y = a.Item2; y <= b.Item2; y++)
                    for (int z = a.Item3; z <= b.Item3; z++)
                    {
                        if (!_cells.TryGetValue((x, y, z), out var list)) continue;
                        foreach (var i in list)
                        {
                            var (A, B, C, N) = _t[i];
                            var d = (Closest(p, A, B, C) - p).Length;
                            if (d < best) { best = d; n = N; }
                        }
                    }
            // Triangles found in the searched cells but farther than the radius do not count.
            return best <= radius ? (best, n) : null;
        }

        private static Vec3 Closest(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
        {
            // Closest point on a triangle by its vertex, edge and face regions, tested in turn
            // from barycentric dot products.
            var ab = b - a; var ac = c - a; var ap = p - a;
            var d1 = Vec3.Dot(ab, ap); var d2 = Vec3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b;
            var d3 = Vec3.Dot(ab, bp); var d4 = Vec3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            var vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c;
            var d5 = Vec3.Dot(ab, cp); var d6 = Vec3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            var vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            var va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            // Inside the face region, the barycentric weights vb and vc are normalised by their
            // sum with va.
            var den = 1.0 / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }
}
