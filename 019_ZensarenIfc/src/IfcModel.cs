/*
 * Turns IFC boundary-represented faces into triangle meshes. AdvancedFaces reads each face's
 * bounds through Loop and EdgePoints, which tessellate edge curves, including B-splines through
 * KnotVector, Basis and SplineCurve. It then picks a mesher by surface type: Planar, Unrolled for
 * cylinders, cones and surfaces of revolution, or Doubly for spheres and tori. The curved meshers
 * lay the loops out in a parameter plane, cut them into bands or cells and triangulate each piece.
 * Tessellated edges are cached in _edges by entity id, and lengths are scaled by _len.
 */
using Zensaren.Geometry;

namespace Zensaren.Ifc;

public sealed partial class IfcModel
{
    static Dictionary<string, string>? knownByUpper;
    const int FacesInParts = 20000;
    Dictionary<int, Style2d> _styles2d;
    Dictionary<int, int> _typeOf;
    const int MaxPrismFaces = 4000;
    Dictionary<string, int> _uses;

    /// <summary>
    /// Returns null when the id resolves to no entity; otherwise the entity is meshed by Solid.
    /// </summary>
    public MeshBuilder? ItemMesh(int id)
    {
        var item = File.Get(new StepRef(id));
        return item is null ? null : Solid(item);
    }

    MeshBuilder AdvancedFaces(IEnumerable<StepEntity> faces)
    {
        var m = new MeshBuilder();
        foreach (var face in faces)
        {
            var edges = Items(face[0]);
            var surface = File.Get(face[1]);
            // Any value other than the enumeration F, including a missing one, counts as the face
            // agreeing with its surface.
            var same = face[2] is not StepEnum { Value: "F" };
            // A face with no resolvable surface is meshed by Faces instead of by the surface
            // meshers.
            if (surface is null) { m.Append(Faces([face])); continue; }
            // A bound whose orientation flag is F has its loop reversed. Loops with fewer than two
            // points are dropped.
            var loops = edges.Select(e =>
            {
                var l = Loop(File.Get(e[0]));
                if (e[1] is StepEnum { Value: "F" }) l.Reverse();
                return l;
            }).Where(l => l.Count >= 2).ToList();
            int outer = edges.FindIndex(e => e.Type == "IFCFACEOUTERBOUND");
            // Every mesher below treats loops[0] as the outer boundary and the rest as holes, so
            // the outer bound is swapped to the front.
            if (outer > 0) (loops[0], loops[outer]) = (loops[outer], loops[0]);
            // The when guard applies only to the B-spline cases, so a spline face with holes falls
            // through to Planar.
            var piece = surface.Type switch
            {
                "IFCBSPLINESURFACEWITHKNOTS" or "IFCRATIONALBSPLINESURFACEWITHKNOTS" when loops.Count <= 1
                    => SplineGrid(surface),
                "IFCSPHERICALSURFACE" or "IFCTOROIDALSURFACE" => Doubly(loops, surface),
                "IFCCYLINDRICALSURFACE" or "IFCCONICALSURFACE" => Unrolled(loops, Axis2(surface[0])),
                // A surface of revolution turns about its axis (argument 2), set in its position (1).
                "IFCSURFACEOFREVOLUTION" => Unrolled(loops, Axis2(surface[1]).Then(Axis2(surface[2]))),
                _ => Planar(loops)
            };
            // Reversing the triangle winding flips the normal of a face that runs against its
            // surface.
            if (!same) piece.Triangles.ReverseInPlace();
            m.Append(piece);
        }
        return m;
    }

    static MeshBuilder Planar(List<List<Vec3>> loops)
    {
        var m = new MeshBuilder();
        // There is nothing to triangulate without an outer loop of at least three points.
        if (loops.Count == 0 || loops[0].Count < 3) return m;
        // Points are added loop by loop, so idx[0] holds the outer loop's vertex indices and the
        // rest hold the holes.
        var idx = loops.Select(l => l.Select(m.Add).ToArray()).ToList();
        m.Polygon(idx[0], idx.Skip(1).ToArray());
        return m;
    }

    static MeshBuilder Unrolled(List<List<Vec3>> loops, Affine3 frame)
    {
        var m = new MeshBuilder();
        if (loops.Count == 0) return m;
        // The radius is the largest distance of any loop point from the axis. DefaultIfEmpty keeps
        // Max from throwing when the loops hold no points.
        double radius = loops.SelectMany(l => l).Select(p => Radial(p, frame).Length).DefaultIfEmpty(1).Max();
        // When all points lie on the axis, there is no angle to unroll.
        if (radius < 1e-9) return Planar(loops);
        // Each point is unrolled to arc length and height, and each strip's points are added to
        // the mesh as they are laid out in the plane, so the triangles index both alike.
        var mapper = new RadialMapper { frame = frame, radius = radius, meshBuilder = m };
        var flats = loops.Select(mapper.ToFlats).ToList();
        // The band sweep starts at the smallest U, so the first band begins at the leftmost point.
        double seam = flats.SelectMany(l => l).Min(f => f.U);
        mapper.umax = flats.SelectMany(l => l).Max(f => f.U);
        // The band width is the radius times the chord step, in arc length like U.
        mapper.step = radius * Chords.Step(radius, Math.PI / 12);
        // With seam 0, umax 1.0 and step 0.4, bands start at 0, 0.4 and 0.8. The 1e-9 margin stops
        // a sliver band when the steps land on umax.
        for (double u0 = seam; u0 < mapper.umax - 1e-9; u0 += mapper.step)
        {
            var span = new UClipper { StartU = u0, Mapper = mapper };
            var band = flats.Select(span.ClipToSpan).ToList();
            // A band whose clipped outer loop has fewer than three points covers no area and is
            // skipped.
            if (band[0].Count < 3) continue;
            // Base is read before ToIndices adds this band's vertices, so adding Base turns the
            // triangulator's local indices into mesh indices.
            var cell = new FlatIndexer { plane = [], Base = m.Vertices.Count, Span = span };
            var idx = band.Where(l => l.Count >= 3).Select(cell.ToIndices).Select(cell.RebaseIndices).ToList();
            foreach (var t in Triangulator.Face(cell.plane, idx[0], idx.Skip(1).ToArray(), new(0, 0, 1), 1e-14))
                m.Triangles.Add((t.Item1 + cell.Base, t.Item2 + cell.Base, t.Item3 + cell.Base));
        }
        return m;
    }

    MeshBuilder Doubly(List<List<Vec3>> loops, StepEntity surface)
    {
        var m = new MeshBuilder();
        if (loops.Count == 0) return m;
        var frame = Axis2(surface[0]);
        bool sphere = surface.Type == "IFCSPHERICALSURFACE";
        // The radii are taken from the surface's arguments and scaled by _len.
        double major = Num(surface[1]) * _len;
        double minor = sphere ? major : Num(surface[2]) * _len;
        // The negated comparisons also reject NaN radii.
        if (!(major > 1e-9) || !(minor > 1e-9)) return Planar(loops);
        // Reach is the farthest the surface gets from its axis: the radius for a sphere, major
        // plus minor for a torus.
        double reach = sphere ? major : major + minor;
        // Both angles are unrolled to lengths, and each cell's points are added to the mesh as
        // they are laid out in the plane, so the triangles index both alike.
        var surfaceOf = new DoublyContext { frame = frame, sphere = sphere, major = major, minor = minor, reach = reach, Mesh = m };
        var flats = loops.Select(surfaceOf.ToFlats).ToList();
        double u0 = flats.SelectMany(l => l).Min(f => f.U), u1 = flats.SelectMany(l => l).Max(f => f.U);
        double v0 = flats.SelectMany(l => l).Min(f => f.V), v1 = flats.SelectMany(l => l).Max(f => f.V);
        // Each step is an arc length, found by multiplying the chord step angle by the radius it
        // is measured at.
        double ustep = reach * Chords.Step(reach, Math.PI / 12);
        double vstep = minor * Chords.Step(minor, Math.PI / 12);
        for (double u = u0; u < u1 - 1e-9; u += ustep)
        {
            // The last cell in each direction is clamped to the extent. For example, u0 0, u1 1
            // and ustep 0.4 give cells [0,0.4], [0.4,0.8] and [0.8,1].
            double uhi = Math.Min(u + ustep, u1);
            for (double v = v0; v < v1 - 1e-9; v += vstep)
            {
                var cell = new DoublyCell { MinU = u, MaxU = uhi, MinV = v, MaxV = Math.Min(v + vstep, v1), plane = [], Base = m.Vertices.Count, Surface = surfaceOf };
                var band = flats.Select(cell.ClipToBounds).ToList();
                if (band[0].Count < 3) continue;
                var idx = band.Where(l => l.Count >= 3).Select(cell.ToIndices).Select(cell.RebaseIndices).ToList();
                foreach (var t in Triangulator.Face(cell.plane, idx[0], idx.Skip(1).ToArray(), new(0, 0, 1), 1e-14))
                    m.Triangles.Add((t.Item1 + cell.Base, t.Item2 + cell.Base, t.Item3 + cell.Base));
            }
        }
        return m;
    }

    static List<Flat> Clip(List<Flat> loop, double u, bool above)
    {
        // The side test is U − u when above is true and u − U otherwise. Points made on the cut
        // get U exactly u, with V and Depth interpolated by the fraction f.
        var half = Polygon2.ClipHalf(loop, f => above ? f.U - u : u - f.U, (a, b, f) => new(u, a.V + (b.V - a.V) * f, a.Depth + (b.Depth - a.Depth) * f), 0);
        bool Same(Flat a, Flat b) => Math.Abs(a.U - b.U) < 1e-9 && Math.Abs(a.V - b.V) < 1e-9;
        var kept = new List<Flat>();
        foreach (var p in half)
            if (kept.Count == 0 || !Same(kept[^1], p)) kept.Add(p);
        while (kept.Count > 1 && Same(kept[0], kept[^1])) kept.RemoveAt(kept.Count - 1);
        return kept;
    }

    static Vec3 Radial(Vec3 p, Affine3 frame)
    {
        var r = p - frame.O;
        // Subtracting the component along Z, taken as unit length, leaves the offset perpendicular
        // to the axis; its length is the distance from the axis.
        return r - frame.Z * Vec3.Dot(r, frame.Z);
    }

    List<Vec3> Loop(StepEntity? loop)
    {
        var pts = new List<Vec3>();
        if (loop is null) return pts;
        // A poly loop lists its point references directly in argument 0.
        if (loop.Type == "IFCPOLYLOOP")
        {
            pts.AddRange(Refs(loop[0]).Select(r => Point(new StepRef(r))));
            return pts;
        }
        // Loop types other than poly and edge loops yield an empty list, which AdvancedFaces then
        // drops.
        if (loop.Type != "IFCEDGELOOP") return pts;
        foreach (var oe in Items(loop[0]))
        {
            var edge = oe.Type == "IFCORIENTEDEDGE" ? File.Get(oe[2]) : oe;
            if (edge is null) continue;
            var seg = EdgePoints(edge);
            if (oe.Type == "IFCORIENTEDEDGE")
                if (oe[3] is StepEnum { Value: "F" }) seg.Reverse();
            // Each edge's last point is the next edge's first point, so it is dropped here, and
            // the closing point stays implicit.
            pts.AddRange(seg.Take(seg.Count - 1));
        }
        return pts;
    }

    // The vertices are emitted beginning at the edge's start and ending where the next one
    // begins, so that a loop is the concatenation of its edges without repetition.
    List<Vec3> EdgePoints(StepEntity edge)
    {
        // The cache holds its own list and each call returns a copy, so a caller's Reverse cannot
        // alter the cached points.
        if (_edges.TryGetValue(edge.Id, out var memo)) return [.. memo];
        var p0 = Point(File.Get(edge[0])?[0]);
        var p1 = Point(File.Get(edge[1])?[0]);
        bool same = edge[3] is not StepEnum { Value: "F" };
        var c = File.Get(edge[2]);
        List<Vec3> pts;
        switch (c?.Type)
        {
            case "IFCCIRCLE" or "IFCELLIPSE":
            {
                var xf = Axis2(c[0]);
                double rx = Num(c[1]) * _len;
                double ry = c.Type == "IFCELLIPSE" ? Num(c[2]) * _len : rx;
                double Ang(Vec3 p)
                {
                    var r = p - xf.O;
                    return Math.Atan2(Vec3.Dot(r, xf.Y) / ry, Vec3.Dot(r, xf.X) / rx);
                }
                // With t0 0 and an end angle of π/2, a same-sense edge sweeps π/2. Otherwise 0 −
                // π/2 is raised to 3π/2 and then negated, running backwards to π/2. Coincident
                // endpoints sweep a full 2π.
                double t0 = Ang(p0), sweep = same ? Ang(p1) - t0 : t0 - Ang(p1);
                while (sweep <= 1e-9) sweep += 2 * Math.PI;
                if (!same) sweep = -sweep;
                int n = Chords.Count(Math.Max(rx, ry), sweep, 2, Math.PI / 12);
                pts = Enumerable.Range(0, n + 1).Select(i =>
                    xf.O + xf.X * (rx * Math.Cos(t0 + sweep * i / n)) + xf.Y * (ry * Math.Sin(t0 + sweep * i / n))).ToList();
                // Snapping the ends to the exact vertex points keeps neighbouring edges joined
                // despite rounding in the angles.
                pts[0] = p0; pts[^1] = p1;
                break;
            }
            case "IFCBSPLINECURVEWITHKNOTS" or "IFCRATIONALBSPLINECURVEWITHKNOTS"
                or "IFCPOLYLINE" or "IFCINDEXEDPOLYCURVE" or "IFCCOMPOSITECURVE" or "IFCTRIMMEDCURVE":
            {
                pts = c.Type.Contains("BSPLINE") ? SplineCurve(c) : Curve(c);
                if (pts.Count < 2) pts = [p0, p1];
                else
                {
                    // The sampled curve may run either way, so it is reversed when its first point
                    // is farther from p0 than its last point is.
                    if ((pts[0] - p0).Length > (pts[^1] - p0).Length) pts.Reverse();
                    pts[0] = p0; pts[^1] = p1;
                }
                break;
            }
            default:
                pts = [p0, p1];
                break;
        }
        _edges[edge.Id] = pts;
        return [.. pts];
    }

    // Knots arrive as the set of distinct values with a multiplicity; they are expanded
    // into the full knot vector.
    static double[] KnotVector(object? knots, object? mults)
    {
        var k = knots as List<object> ?? [];
        var m = mults as List<object> ?? [];
        var ks = k.Select(Num).ToList();
        var ms = m.Select(x => (int)Num(x)).ToList();
        // Knots [0,1] with multiplicities [3,3] expand to [0,0,0,1,1,1]. A knot with no
        // multiplicity is used once.
        return ks.SelectMany((v, i) => Enumerable.Repeat(v, i < ms.Count ? ms[i] : 1)).ToArray();
    }

    // Span search and the triangular recurrence of the NURBS Book (A2.1, A2.2).
    static (int Span, double[] N) Basis(double[] U, int p, int count, double u)
    {
        // The span is the last knot at or below u, clamped to [p, count−1]. At u ≥ U[count] the
        // last nonempty span is forced, so the end parameter still evaluates.
        int k = Math.Clamp(Array.FindLastIndex(U, k => k <= u), p, count - 1);
        if (u >= U[count]) k = count - 1;
        var basis = new double[p + 1]; var left = new double[p + 1]; var right = new double[p + 1];
        basis[0] = 1;
        for (int j = 1; j <= p; j++)
        {
            left[j] = u - U[k + 1 - j]; right[j] = U[k + j] - u;
            double carry = 0;
            for (int r = 0; r < j; r++)
            {
                double den = right[r + 1] + left[j - r];
                // Repeated knots make zero denominators; these terms are taken as zero.
                double d = den == 0 ? 0 : basis[r] / den;
                basis[r] = carry + right[r + 1] * d;
                carry = left[j - r] * d;
            }
            basis[j] = carry;
        }
        // For degree 2, U=[0,0,0,1,1,1], count 3 and u=0.5, this returns span 0 with basis
        // [0.25,0.5,0.25]. N[j] weights control point span+j.
        return (k - p, basis);
    }

    List<Vec3> SplineCurve(StepEntity c)
    {
        int p = (int)Num(c[0]);
        var ctrl = Refs(c[1]).Select(r => Point(new StepRef(r))).ToList();
        double[] U = KnotVector(c[6], c[5]);
        // Weights come from argument 8 only for rational curves. Otherwise every weight is 1.
        var w = c.Type.StartsWith("IFCRATIONAL", StringComparison.Ordinal) && c[8] is List<object> ws
            ? ws.Select(Num).ToList() : null;
        // A curve with too few control points, or a knot vector not of length count+p+1, is
        // returned as its control polygon.
        if (ctrl.Count <= p || U.Length != ctrl.Count + p + 1) return ctrl;
        // Four samples per control point are taken, clamped to 8..96. Five control points give 20
        // steps, or 21 points, evenly spaced over [U[p], U[count]].
        int steps = Math.Clamp(ctrl.Count * 4, 8, 96);
        double u0 = U[p], u1 = U[ctrl.Count];
        return Enumerable.Range(0, steps + 1).Select(k =>
        {
            var (span, N) = Basis(U, p, ctrl.Count, u0 + (u1 - u0) * k / steps);
            var num = Vec3.Zero; double den = 0;
            for (int j = 0; j <= p; j++)
            {
                double wj = w?[span + j] ?? 1;
                num += ctrl[span + j] * (N[j] * wj);
                den += N[j] * wj;
            }
            return den > 0 ? num * (1 / den) : num;
        }).ToList();
    }
}
