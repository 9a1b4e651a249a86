using Zensaren.Geometry;

namespace Zensaren.Mesh;

/// <summary>
/// Cuts a <see cref="TriMesh"/> against a set of <see cref="ClipPlane"/>s —
/// the section box of the view. A triangle wholly outside is dropped, one
/// wholly inside is kept; one the planes pass through is cut into pieces
/// (a fan of triangles, 2-D clipping of the triangle against each plane).
/// </summary>
public static class MeshClip
{
    private const double Eps = 1e-6;

    /// <summary>The planes with a unit normal, for Distance to mean metres.</summary>
    public static ClipPlane[] Unit(IReadOnlyList<ClipPlane> planes) =>
        planes.Where(p => p.Normal.Length > 1e-12)
              .Select(p => new ClipPlane(p.Normal * (1.0 / p.Normal.Length), p.Constant / p.Normal.Length))
              .ToArray();

    public static TriMesh Clip(TriMesh mesh, IReadOnlyList<ClipPlane> planes)
    {
        // With no planes or no triangles the same mesh instance comes back, edges included, uncut.
        if (planes.Count == 0 || mesh.Indices.Length == 0)
        {
            return mesh;
        }
        var pos = mesh.Positions;
        // A vertex is inside only if no plane puts it more than Eps behind, so points on a plane
        // count as inside.
        bool Inside(int i)
        {
            var v = V(pos, i);
            foreach (var p in planes)
            {
                if (p.Distance(v) < -Eps)
                {
                    return false;
                }
            }
            return true;
        }

        // One flag per vertex: Positions holds three floats per vertex.
        var keep = new bool[pos.Length / 3];
        var all = true;
        for (var v = 0; v < keep.Length; v++)
        {
            keep[v] = Inside(v);
            all &= keep[v];
        }
        // When every vertex is inside, the triangles stand as they are and only the edge lines
        // still go through the planes.
        if (all)
        {
            return mesh with { Edges = ClipSegments(mesh.Edges, planes) };
        }

        var np = new List<float>();
        var nn = new List<float>();
        var ni = new List<int>();
        // A cut vertex takes the normal of its triangle's first corner.
        var reused = new Dictionary<int, int>();

        int Reuse(int i)
        {
            if (reused.TryGetValue(i, out var at))
            {
                return at;
            }
            at = np.Count / 3;
            np.Add(pos[(3 * i) + 0]);
            np.Add(pos[(3 * i) + 1]);
            np.Add(pos[(3 * i) + 2]);
            nn.Add(mesh.Normals[(3 * i) + 0]);
            nn.Add(mesh.Normals[(3 * i) + 1]);
            nn.Add(mesh.Normals[(3 * i) + 2]);
            return reused[i] = at;
        }
        // Cut corners are never shared between triangles, so two neighbours cut by the same plane
        // each get their own copy of the seam points.
        int Fresh(Vec3 v, int normalOf)
        {
            var at = np.Count / 3;
            np.Add((float)v.X);
            np.Add((float)v.Y);
            np.Add((float)v.Z);
            nn.Add(mesh.Normals[(3 * normalOf) + 0]);
            nn.Add(mesh.Normals[(3 * normalOf) + 1]);
            nn.Add(mesh.Normals[(3 * normalOf) + 2]);
            return at;
        }

        // The t + 2 bound drops a trailing partial triangle when Indices is not a multiple of
        // three.
        for (var t = 0; t + 2 < mesh.Indices.Length; t += 3)
        {
            var a = mesh.Indices[t];
            var b = mesh.Indices[t + 1];
            var c = mesh.Indices[t + 2];
            if (keep[a] && keep[b] && keep[c])
            {
                ni.Add(Reuse(a));
                ni.Add(Reuse(b));
                ni.Add(Reuse(c));
                continue;
            }

            // A triangle with any vertex outside is cut even if a plane does not cross it, and it
            // may come back empty.
            Span<Vec3> corners = [V(pos, a), V(pos, b), V(pos, c)];
            var cut = ClipPolygon([.. corners], planes);
            if (cut.Count < 3)
            {
                continue;
            }
            // Fan from the first corner to every later edge of the piece.
            var first = Fresh(cut[0], a);
            var prev = Fresh(cut[1], a);
            for (var i = 2; i < cut.Count; i++)
            {
                var next = Fresh(cut[i], a);
                ni.Add(first);
                ni.Add(prev);
                ni.Add(next);
                prev = next;
            }
        }

        return new TriMesh([.. np], [.. nn], [.. ni], ClipSegments(mesh.Edges, planes));
    }

    /// <summary>3-D polygon clipping against the planes, one plane after another.</summary>
    public static List<Vec3> ClipPolygon(List<Vec3> poly, IReadOnlyList<ClipPlane> planes)
    {
        foreach (var p in planes)
        {
            // Below three corners the piece has no area, and clipping further cannot bring it
            // back.
            if (poly.Count < 3)
            {
                break;
            }
            poly = Polygon2.ClipHalf(poly, p.Distance, Eps);
        }
        return poly;
    }

    /// <summary>
    /// Each segment cut to the inside of the planes; a wholly-outside one
    /// leaves nothing. Segments a parametric clip: [t0,t1] of the way
    /// along, shrunk by each plane's signed distance at its ends.
    /// </summary>
    public static float[] ClipSegments(float[] seg, IReadOnlyList<ClipPlane> planes)
    {
        if (planes.Count == 0 || seg.Length == 0)
        {
            return seg;
        }

        var kept = new List<float>(seg.Length);
        // Six floats per segment, both ends; a trailing partial segment is skipped.
        for (var k = 0; k + 5 < seg.Length; k += 6)
        {
            var a = new Vec3(seg[k], seg[k + 1], seg[k + 2]);
            var z = new Vec3(seg[k + 3], seg[k + 4], seg[k + 5]);
            double t0 = 0, t1 = 1;
            foreach (var p in planes)
            {
                var da = p.Distance(a);
                var dz = p.Distance(z);
                if (da < -Eps && dz < -Eps)
                {
                    // Both ends behind one plane: the empty range makes the check below drop the
                    // segment.
                    t0 = 1;
                    t1 = 0;
                    break;
                }
                if (da < -Eps)
                {
                    // The crossing lies at da / (da - dz) of the way along, e.g. da = -1 and dz =
                    // 3 give 0.25.
                    t0 = Math.Max(t0, da / (da - dz));
                }
                else if (dz < -Eps)
                {
                    t1 = Math.Min(t1, da / (da - dz));
                }
            }
            // Also drops segments that touch the inside only at a point.
            if (t1 - t0 < 1e-9)
            {
                continue;
            }
            var p0 = a + ((z - a) * t0);
            var p1 = a + ((z - a) * t1);
            kept.AddRange([(float)p0.X, (float)p0.Y, (float)p0.Z, (float)p1.X, (float)p1.Y, (float)p1.Z]);
        }
        return [.. kept];
    }

    private static Vec3 V(float[] pos, int i) => new(pos[(3 * i) + 0], pos[(3 * i) + 1], pos[(3 * i) + 2]);
}
