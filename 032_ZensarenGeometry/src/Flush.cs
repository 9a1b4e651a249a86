namespace Zensaren.Geometry;

using System.Linq;
using System.Collections.Generic;

/// <summary>
/// Moves a tool solid's faces that lie on a host solid's faces off those faces, so the two
/// no longer coincide. <see cref="Proud"/> raises tool faces that share a host face's plane
/// and facing and overlap it. <see cref="Sunk"/> moves tool faces that face a host face in
/// its plane and lie wholly within it. Each vertex on a moved face goes to where the shifted
/// planes around it meet. When no such point is found, the input comes back unchanged.
/// </summary>
public static class Flush
{
    /// <summary>
    /// Default distance to move faces by, and default distance within which a vertex counts as
    /// lying on a plane.
    /// </summary>
    public const double By = .0001;
    public const double On = 1e-6;

    /// <summary>How far two triangles or boxes must overlap to count as overlapping rather than touching.</summary>
    const double Share = 1e-6;

    /// <summary>Raises by <paramref name="by"/> the tool's faces that lie in a host face's plane
    /// (within <paramref name="tol"/>), face the same way and overlap it, together with the
    /// tool faces coincident with them at a shared vertex.</summary>
    public static Solid Proud(Solid tool, Solid host, double by = By, double tol = On) => Move(tool, host, true, by, tol);

    /// <summary>Moves by <paramref name="by"/> the tool's faces that lie in a host face's plane
    /// (within <paramref name="tol"/>), face the opposite way and lie wholly within it. Where
    /// that would spread to further coincident faces, the tool comes back unchanged.</summary>
    public static Solid Sunk(Solid tool, Solid host, double by = By, double tol = On) => Move(tool, host, false, by, tol);

    static Solid Move(Solid t, Solid host, bool same, double by, double tol)
    {
        // With no faces on either side there is nothing to compare, so the same instance comes
        // back.
        if (t.Faces.Length == 0 || host.Faces.Length == 0) return t;

        var n = t.Faces.Select(f => f.Normal.Normalized()).ToArray();

        // The host faces' planes: unit normal and offset.
        var hn = host.Faces.Select(f => f.Normal.Normalized()).ToArray();
        // Each host plane's offset is taken from the first outer vertex, so every face is assumed
        // to be planar.
        var hd = host.Faces.Select((f, ix) => Vec3.Dot(hn[ix], host.Vertices[f.Outer[0]])).ToArray();

        bool[] moved = new bool[t.Faces.Length];
        for (int fa = 0; fa < t.Faces.Length; fa++)
        {
            for (int j = 0; j < host.Faces.Length && !moved[fa]; j++)
            {
                double dot = Vec3.Dot(hn[j], n[fa]);
                // The normals are unit vectors. Proud needs them parallel (dot at least 1 - 1e-9)
                // and Sunk needs them opposite (dot at most -1 + 1e-9).
                if (same ? dot < 1 - 1e-9 : dot > -1 + 1e-9) continue;
                var face = t.Faces[fa];
                // Every vertex of the face, holes too, must lie on the host face's plane.
                if (!Loops(face).SelectMany(l => l).All(v => Math.Abs(Vec3.Dot(hn[j], t.Vertices[v]) - hd[j]) < tol)) continue;
                // The host loop stops at the first host face that accepts this tool face, so each
                // face is tested until one match is found.
                moved[fa] = same ? Overlap(t, face, host, host.Faces[j], hn[j])
                                 : Within(t, face, host, host.Faces[j], hn[j], tol);
            }
        }
        // When no face matches, the input instance is returned rather than a copy.
        if (!moved.Any(x => x)) return t;

        // at[v] lists the faces that use vertex v. Each face appears once, even when v is on both
        // its outer loop and a hole.
        var at = t.Vertices.Select(_ => new System.Collections.Generic.List<int>()).ToArray();
        for (int fa = 0; fa < t.Faces.Length; fa++)
            foreach (int v in Loops(t.Faces[fa]).SelectMany(l => l))
                if (!at[v].Contains(fa)) at[v].Add(fa);

        // Offset of each tool face's plane, taken from its first outer vertex.
        var plane = t.Faces.Select((f, ix) => Vec3.Dot(n[ix], t.Vertices[f.Outer[0]])).ToArray();
        // Coincide: the same normal and the same plane.
        bool Coincide(int i, int j) => Vec3.Dot(n[i], n[j]) > 1 - 1e-9 && Math.Abs(plane[i] - plane[j]) < tol;

        // Closure: every face coincident with a moved face at a shared vertex is moved too.
        bool changed = true;
        // Repeat until no face is added, because each newly moved face can pull in more coincident
        // faces at its other vertices.
        while (changed)
        {
            changed = false;
            for (int v = 0; v < at.Length; v++)
                foreach (int i in at[v])
                {
                    if (moved[i] || !at[v].Any(j => moved[j] && Coincide(i, j))) continue;
                    // Sunk does not spread. Any coincident neighbour of a moved face makes the
                    // whole call return the input.
                    if (!same) return t;
                    moved[i] = changed = true;
                }
        }

        var raised = t.Vertices.ToArray();
        for (int v = 0; v < raised.Length; v++)
        {
            // Vertices that touch no moved face keep their position.
            if (!at[v].Any(i => moved[i])) continue;
            // One plane per normal at the vertex, shifted by its rise; the vertex goes to where
            // the shifted planes meet.
            var p = new List<(Vec3 Normal, double Rise)>();
            foreach (int i in at[v])
                if (!p.Any(q => Vec3.Dot(q.Normal, n[i]) > 1 - 1e-9)) p.Add((n[i], moved[i] ? by : 0));
            Vec3? m = Corner(p);
            // Nearly parallel planes can meet far away. Any shift longer than 20 times the
            // distance counts as a failure; with the default .0001 the limit is .002.
            if (m is not { } d || !double.IsFinite(d.X + d.Y + d.Z) || d.Length > 20 * Math.Abs(by)) return t;
            raised[v] += d;
        }
        // The result shares the input's faces and tag, and only the vertex positions differ.
        return new Solid(raised, t.Faces, t.Tag);
    }

    /// <summary>The point on all of <paramref name="p"/>'s planes, each shifted along its normal
    /// by its rise, or null when the planes leave none.</summary>
    static Vec3? Corner(System.Collections.Generic.List<(Vec3 Normal, double Rise)> p)
    {
        // With one plane, the vertex moves straight along the normal by the rise.
        if (p.Count == 1) return p[0].Normal * p[0].Rise;
        if (p.Count == 2)
        {
            // The point is a·n0 + b·n1 with n0·x = r0 and n1·x = r1, and d is the squared sine of
            // the angle between the normals. For perpendicular normals c = 0, so the point is
            // r0·n0 + r1·n1.
            double c = Vec3.Dot(p[0].Normal, p[1].Normal), d = 1 - c * c;
            // A d this small means the planes are nearly parallel, so they have no single meeting
            // line.
            if (d < 1e-12) return null;
            return p[0].Normal * ((p[0].Rise - c * p[1].Rise) / d) + p[1].Normal * ((p[1].Rise - c * p[0].Rise) / d);
        }
        // Three or more planes: least squares, retried with a tiny ridge when the normal
        // equations are singular.
        foreach (double ridge in new double[]{ 0, 1e-12 })
        {
            // These are the entries of the symmetric 3×3 matrix NᵀN (a b c / b dd e / c e f) and
            // the right side Nᵀr, solved below by Cramer's rule.
            double a = ridge, b = 0, c = 0, dd = ridge, e = 0, f = ridge, px = 0, py = 0, pz = 0;
            foreach (var (nrm, g) in p)
            {
                a += nrm.X * nrm.X; b += nrm.X * nrm.Y; c += nrm.X * nrm.Z; dd += nrm.Y * nrm.Y; e += nrm.Y * nrm.Z; f += nrm.Z * nrm.Z;
                px += nrm.X * g; py += nrm.Y * g; pz += nrm.Z * g;
            }
            double det = a * (dd * f - e * e) - b * (b * f - e * c) + c * (b * e - dd * c);
            // Only the unregularised pass can be skipped. The ridge pass always returns.
            if (ridge == 0 && Math.Abs(det) < 1e-9) continue;
            double x = px * (dd * f - e * e) - b * (py * f - e * pz) + c * (py * e - dd * pz);
            double y = a * (py * f - pz * e) - px * (b * f - e * c) + c * (b * pz - py * c);
            double z = a * (dd * pz - e * py) - b * (b * pz - py * c) + px * (b * e - dd * c);
            return new Vec3(x / det, y / det, z / det);
        }
        return null;
    }

    /// <summary>
    /// The outer loop comes first, which Inside relies on when it reads loops[0] as the boundary.
    /// </summary>
    static System.Collections.Generic.IEnumerable<int[]> Loops(Face f) => f.Holes.Prepend(f.Outer);

    /// <summary>Whether two coplanar faces overlap anywhere. Both are triangulated in the plane
    /// of <paramref name="normal"/>, and triangle boxes are compared before the triangles
    /// themselves.</summary>
    static bool Overlap(Solid a, Face fa, Solid b, Face fb, Vec3 normal)
    {
        var (u, v) = VecMath.PlaneBasis(normal);
        var ta = Tris(a, fa, normal, u, v);
        var tb = Tris(b, fb, normal, u, v);
        // A face that triangulates to nothing overlaps nothing.
        if (ta.Count == 0 || tb.Count == 0 || !Boxes(Box(ta), Box(tb))) return false;

        foreach (var x in ta)
        {
            var bx = Box(new[] { x });
            foreach (var y in tb)
                if (Boxes(bx, Box(new[] { y })) && Overlap(x, y)) return true;
        }
        return false;
    }

    /// <summary>A face's triangles in its own plane, as 2D points on its basis.</summary>
    static System.Collections.Generic.List<Vec2[]> Tris(Solid s, Face f, Vec3 normal, Vec3 u, Vec3 v) =>
        Triangulator.Face(s.Vertices, f.Outer, f.Holes, normal, 1e-14)
            .Select(t => new[] { VecMath.Project(s.Vertices[t.Item1], u, v), VecMath.Project(s.Vertices[t.Item2], u, v), VecMath.Project(s.Vertices[t.Item3], u, v) })
            .Where(t => Math.Abs(Vec2.Cross(t[1] - t[0], t[2] - t[0])) > 1e-18)
            .ToList();

    static (Vec2, Vec2) Box(System.Collections.Generic.IEnumerable<Vec2[]> tris)
    {
        // With no points the box is left inverted, and Boxes then reports no overlap.
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var t in tris) foreach (var p in t) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
        return (new Vec2(x0, y0), new Vec2(x1, y1));
    }

    /// <summary>
    /// The Share margin makes boxes that only touch along an edge count as apart.
    /// </summary>
    static bool Boxes((Vec2 A, Vec2 B) p, (Vec2 A, Vec2 B) q) =>
        p.A.X < q.B.X - Share && q.A.X < p.B.X - Share && p.A.Y < q.B.Y - Share && q.A.Y < p.B.Y - Share;

    /// <summary>Whether two triangles' interiors overlap in the plane (touching at their edges
    /// counts as nothing).</summary>
    static bool Overlap(Vec2[] a, Vec2[] b)
    {
        static bool Apart(Vec2[] s, Vec2[] t)
        {
            for (int i = 0; i < 3; i++)
            {
                // Degenerate edges give no usable axis.
                var e = s[(i + 1) % 3] - s[i]; double l = e.Length; if (l < 1e-15) continue;
                var side = new Vec2(-e.Y / l, e.X / l);
                double s0 = double.MaxValue, s1 = double.MinValue, t0 = double.MaxValue, t1 = double.MinValue;
                foreach (var p in s) { double d = Vec2.Dot(p, side); s0 = Math.Min(s0, d); s1 = Math.Max(s1, d); }
                foreach (var p in t) { double d = Vec2.Dot(p, side); t0 = Math.Min(t0, d); t1 = Math.Max(t1, d); }
                // Separating axis test: projections that overlap by no more than Share count as a
                // gap.
                if (Math.Min(s1, t1) - Math.Max(s0, t0) <= Share) return true;
            }
            return false;
        }
        return !Apart(a, b) && !Apart(b, a);
    }

    /// <summary>Whether face <paramref name="fa"/> lies wholly within the coplanar face
    /// <paramref name="fb"/>, within <paramref name="tol"/>: its box inside the other's, its
    /// vertices on or inside the other, none of the other's vertices strictly inside it, no
    /// boundaries crossing, and its area covered up to a strip of width tol along its
    /// boundary.</summary>
    static bool Within(Solid a, Face fa, Solid b, Face fb, Vec3 normal, double tol)
    {
        var (u, v) = VecMath.PlaneBasis(normal);
        var ta = Tris(a, fa, normal, u, v);
        var tb = Tris(b, fb, normal, u, v);
        if (ta.Count == 0 || tb.Count == 0) return false;

        var boxA = Box(ta);
        var boxB = Box(tb);
        // The face's box may stick out past the host's box by at most tol on any side.
        if (boxA.Item1.X < boxB.Item1.X - tol || boxA.Item1.Y < boxB.Item1.Y - tol || boxA.Item2.X > boxB.Item2.X + tol || boxA.Item2.Y > boxB.Item2.Y + tol)
            return false;

        List<Vec2> Ring(Solid s, int[] loop) => loop.Select(i => VecMath.Project(s.Vertices[i], u, v)).ToList();
        var la = Loops(fa).Select(l => Ring(a, l)).ToList();
        var lb = Loops(fb).Select(l => Ring(b, l)).ToList();
        bool OnAny(List<List<Vec2>> loops, Vec2 p) => loops.Any(l => Near(l, p, tol));

        // Every vertex of the face, holes included, must be on the host's boundary or inside the
        // host.
        if (!la.SelectMany(l => l).All(p => OnAny(lb, p) || Inside(lb, p))) return false;
        // A host vertex strictly inside the face, such as a corner of a host hole, means the face
        // is not wholly covered.
        if (lb.SelectMany(l => l).Any(p => p.X > boxA.Item1.X && p.X < boxA.Item2.X && p.Y > boxA.Item1.Y && p.Y < boxA.Item2.Y
                                           && Inside(la, p) && !OnAny(la, p)))
            return false;

        foreach (var ring in la)
            for (int i = 0; i < ring.Count; i++)
            {
                Vec2 p = ring[i], q = ring[(i + 1) % ring.Count];
                foreach (var other in lb)
                    for (int k = 0; k < other.Count; k++)
                        if (Cross(p, q, other[k], other[(k + 1) % other.Count], tol)) return false;
            }

        double area = 0, covered = 0, perimeter = 0;
        foreach (var ring in la)
            for (int i = 0; i < ring.Count; i++)
                perimeter += (ring[(i + 1) % ring.Count] - ring[i]).Length;
        foreach (var x in ta)
        {
            area += Math.Abs(Vec2.Cross(x[1] - x[0], x[2] - x[0])) / 2;
            var bx = Box(new[] { x });
            foreach (var y in tb)
            {
                var bb = Box(new[] { y });
                if (bx.Item1.X < bb.Item2.X && bb.Item1.X < bx.Item2.X && bx.Item1.Y < bb.Item2.Y && bb.Item1.Y < bx.Item2.Y)
                    covered += Clip(x, y);
            }
        }
        // The uncovered area may be at most a tol-wide strip along the boundary. For a 10×10
        // square with tol 1e-6, the perimeter is 40, so up to 4e-5 may be uncovered.
        return area - covered <= tol * perimeter + 1e-15;
    }

    /// <summary>Whether two segments cross properly: each one's ends lie more than
    /// <paramref name="tol"/> apart on opposite sides of the other.</summary>
    static bool Cross(Vec2 p0, Vec2 p1, Vec2 q0, Vec2 q1, double tol)
    {
        static bool Sides(Vec2 a, Vec2 b, Vec2 c, Vec2 d, double eps)
        {
            var e = b - a; double l = e.Length;
            if (l < 1e-15) return false;
            double sc = Vec2.Cross(e, c - a) / l, sd = Vec2.Cross(e, d - a) / l;
            return sc > eps && sd < -eps || sc < -eps && sd > eps;
        }
        if (Math.Max(p0.X, p1.X) < Math.Min(q0.X, q1.X) || Math.Max(q0.X, q1.X) < Math.Min(p0.X, p1.X)
            || Math.Max(p0.Y, p1.Y) < Math.Min(q0.Y, q1.Y) || Math.Max(q0.Y, q1.Y) < Math.Min(p0.Y, p1.Y))
            return false;
        return Sides(p0, p1, q0, q1, tol) && Sides(q0, q1, p0, p1, tol);
    }

    /// <summary>The area of triangle <paramref name="s"/> inside triangle <paramref name="t"/>.</summary>
    static double Clip(Vec2[] s, Vec2[] t)
    {
        // The triangle is oriented counter-clockwise so that the same side of every edge is its
        // interior.
        var ccw = Vec2.Cross(t[1] - t[0], t[2] - t[0]) > 0 ? t : new[] { t[0], t[2], t[1] };
        var poly = new List<Vec2>(s);
        for (int i = 0; i < 3 && poly.Count > 0; i++)
        {
            Vec2 e0 = ccw[i];
            Vec2 e = ccw[(i + 1) % 3] - e0;
            poly = Polygon2.ClipHalf(poly, p => Vec2.Cross(e, p - e0), 0);
        }
        return poly.Count >= 3 ? Math.Abs(Polygon2.SignedArea(poly)) : 0;
    }

    /// <summary>Whether <paramref name="p"/> lies within <paramref name="tol"/> of the ring's edges.</summary>
    static bool Near(List<Vec2> ring, Vec2 p, double tol)
    {
        for (int i = 0; i < ring.Count; i++)
            if (Polyline2.SegmentDistance(p, ring[i], ring[(i + 1) % ring.Count]) <= tol) return true;
        return false;
    }

    /// <summary>Whether <paramref name="p"/> lies inside the outer loop and outside every hole.</summary>
    internal static bool Inside(List<List<Vec2>> loops, Vec2 p) =>
        Polygon2.Contains(loops[0], p) && !loops.Skip(1).Any(h => Polygon2.Contains(h, p));
}
