using System.Runtime.CompilerServices;

namespace Zensaren.Geometry;

/// <summary>Builds Solids. No OpenCASCADE involved.</summary>
public static class SolidBuilder
{
    private readonly struct Cell
    {
        public readonly long I, J, K;

        public Cell(long i, long j, long k)
        {
            I = i;
            J = j;
            K = k;
        }
    }

    private sealed class CellComparer : IEqualityComparer<Cell>
    {
        public static readonly CellComparer Instance = new();

        public bool Equals(Cell a, Cell b) => a.I == b.I && a.J == b.J && a.K == b.K;

        /// <summary>
        /// Mixes each cell index with a large multiplier so nearby cells spread across buckets; the
        /// high 32 bits are folded in so cells far apart in range do not collide on truncation.
        /// </summary>
        public int GetHashCode(Cell c) =>
            unchecked((int)((c.I * 73856093L) ^ (c.J * 19349663L) ^ (c.K * 83492791L)) ^ (int)((c.I ^ c.J ^ c.K) >> 32));
    }

    /// <summary>
    /// Merges points that lie within <paramref name="tol"/> of one another.
    /// Returns the welded points and a map from the input index to the welded one.
    /// </summary>
    public static (List<Vec3> Points, int[] Map) Weld(IReadOnlyList<Vec3> pts, double tol)
    {
        // Cell size equals the tolerance, so any point within tol of another lies in the same or
        // an adjacent cell; the floor of 1e-12 avoids dividing by zero when tol is zero.
        var h = Math.Max(tol, 1e-12);
        var grid = new Dictionary<Cell, List<int>>(CellComparer.Instance);
        var unique = new List<Vec3>();
        var map = new int[pts.Count];
        var tol2 = tol * tol;
        for (int a = 0; a < pts.Count; a++)
        {
            var p = pts[a];
            // Example: with h = 0.5, a point at X = -0.2 falls in cell -1, not 0, because Floor
            // rounds down.
            long ci = (long)Math.Floor(p.X / h), cj = (long)Math.Floor(p.Y / h), ck = (long)Math.Floor(p.Z / h);
            int hit = -1;
            // The first welded point within tol wins, so the result depends on input order and a
            // chain of points each within tol of the next is not merged into one.
            for (long di = -1; di <= 1 && hit < 0; di++)
                for (long dj = -1; dj <= 1 && hit < 0; dj++)
                    for (long dk = -1; dk <= 1 && hit < 0; dk++)
                        if (grid.TryGetValue(new Cell(ci + di, cj + dj, ck + dk), out var list))
                        {
                            for (int i = 0; i < list.Count; i++)
                                if (Vec3.DistanceSquared(unique[list[i]], p) <= tol2)
                                {
                                    hit = list[i];
                                    break;
                                }
                        }
            // Only a point that starts a new welded vertex is filed in the grid; merged points
            // leave no entry.
            if (hit < 0)
            {
                hit = unique.Count;
                unique.Add(p);
                var key = new Cell(ci, cj, ck);
                if (grid.TryGetValue(key, out var l))
                    l.Add(hit);
                else
                    grid[key] = [hit];
            }
            map[a] = hit;
        }
        return (unique, map);
    }

    /// <summary>Removes consecutive duplicates and the closing vertex, remapped through <paramref name="remap"/>.</summary>
    private static int[] CleanLoop(int[] loop, int[] remap)
    {
        var r = new List<int>(loop.Length);
        foreach (var i in loop)
        {
            // Indices outside the input are skipped silently rather than thrown on.
            if (i < 0 || i >= remap.Length) continue;
            var m = remap[i];
            if (r.Count == 0 || r[^1] != m) r.Add(m);
        }
        while (r.Count > 1 && r[0] == r[^1]) r.RemoveAt(r.Count - 1);
        return [.. r];
    }

    /// <summary>
    /// Assembles a Solid from face loops. Welds coincident vertices, discards degenerate
    /// faces and unreferenced vertices, and turns every face to the normal it asks for.
    /// The result is <b>not</b> validated.
    /// </summary>
    public static Solid Make(IReadOnlyList<Vec3> vertices, IEnumerable<FaceInput> faces, string? tag = null, double tol = 1e-6)
    {
        var (pts, map) = Weld(vertices, tol);

        var built = new List<Face>();
        foreach (var f in faces)
        {
            var outer = CleanLoop(f.Outer, map);
            // Fewer than three distinct vertices cannot bound an area.
            if (outer.Length < 3) continue;

            // Area-weighted normal. Zero means the loop is degenerate or collinear.
            var probe = new Vec3[outer.Length];
            for (int i = 0; i < outer.Length; i++) probe[i] = pts[outer[i]];
            var n = VecMath.NewellNormal(probe);
            var len = n.Length;
            // A collinear or collapsed loop has a zero Newell normal, and normalising it would
            // divide by zero.
            if (len < 1e-12) continue;
            n = n * (1.0 / len);

            // Holes, minus the ones that collapse.
            var holes = new List<int[]>();
            if (f.Holes is not null)
                foreach (var h in f.Holes)
                {
                    var hl = CleanLoop(h, map);
                    if (hl.Length >= 3) holes.Add(hl);
                }

            // Only the sign is compared; the stored normal stays the computed one, flipped if
            // needed, so it always matches the winding.
            if (f.Normal is { } want && Vec3.Dot(n, want) < 0)
            {
                n = -n;
                Array.Reverse(outer);
                // Holes are reversed with the outer loop so they keep winding opposite to it.
                foreach (var h in holes) Array.Reverse(h);
            }

            built.Add(new Face(outer, holes.ToArray(), n, f.Tag));
        }

        // Welding and dropped faces can leave vertices no face uses; compaction removes them.
        return Compact(new Solid(pts.ToArray(), built.ToArray(), tag));
    }

    /// <summary>Drops vertices that no face references and renumbers the rest.</summary>
    private static Solid Compact(Solid s)
    {
        var used = new int[s.Vertices.Length];
        Array.Fill(used, -1);
        var verts = new List<Vec3>();

        int[] Renumber(int[] loop)
        {
            var r = new int[loop.Length];
            for (int i = 0; i < loop.Length; i++)
            {
                var v = loop[i];
                // Vertices are renumbered in order of first use across faces, outer loops before
                // holes.
                if (used[v] < 0) { used[v] = verts.Count; verts.Add(s.Vertices[v]); }
                r[i] = used[v];
            }
            return r;
        }

        var faces = new Face[s.Faces.Length];
        for (int i = 0; i < faces.Length; i++)
        {
            var f = s.Faces[i];
            var outer = Renumber(f.Outer);
            var holes = new int[f.Holes.Length][];
            for (int h = 0; h < holes.Length; h++) holes[h] = Renumber(f.Holes[h]);
            faces[i] = f with { Outer = outer, Holes = holes };
        }
        return s with { Vertices = verts.ToArray(), Faces = faces };
    }

    public static Solid Translate(Solid s, Vec3 d) =>
        s with { Vertices = s.Vertices.Select(p => p + d).ToArray() };

    /// <summary>
    /// Applies a deformation to every vertex and recomputes face normals.
    /// Orientation is preserved: if the result would invert the solid, every face is
    /// flipped.
    /// </summary>
    public static Solid Transform(Solid s, Func<Vec3, Vec3> fn)
    {
        var verts = s.Vertices.Select(fn).ToArray();
        var faces = s.Faces.Select(f =>
        {
            var n = VecMath.NewellNormal(f.Outer.Select(i => verts[i]).ToArray());
            var len = n.Length;
            return f with { Normal = len > 0 ? n * (1.0 / len) : f.Normal };
        }).ToArray();
        var built = s with { Vertices = verts, Faces = faces };
        // A negative signed volume means the deformation mirrored the solid, so the faces now
        // point inward; flipping restores outward faces.
        return Measure.SignedVolume(built) < 0 ? Flip(built) : built;
    }

    /// <summary>Reverses every face's winding and negates its normal.</summary>
    public static Solid Flip(Solid s) => s with
    {
        Faces = s.Faces.Select(f => f with
        {
            Outer = f.Outer.Reverse().ToArray(),
            Holes = f.Holes.Select(h => h.Reverse().ToArray()).ToArray(),
            Normal = -f.Normal
        }).ToArray()
    };
}

/// <summary>Boolean operations on Solids.</summary>
public interface ISolidBooleans
{
    Solid Difference(Solid a, IReadOnlyList<Solid> cutters, string? tag = null);

    Solid Union(IReadOnlyList<Solid> solids, string? tag = null);

    Solid Intersection(Solid a, Solid b, string? tag = null);

    /// <summary>The union of <paramref name="solids"/> with <paramref name="cutters"/> taken away.</summary>
    public Solid UnionLess(IReadOnlyList<Solid> solids, IReadOnlyList<Solid> cutters, string? tag = null)
    {
        var united = Union(solids, tag);
        // With no cutters the union is returned as is.
        if (united is null || cutters.Count == 0) return united;
        return Difference(united, cutters, tag);
    }
}
