namespace Zensaren.Geometry;

/// <summary>
/// The ground truth for drawing: every face turned into triangles with per-corner normals.
/// The edge list holds the outline edges (used by one face only) and the creases, where
/// neighbouring normals differ by more than the crease angle.
/// </summary>
public static class Tessellator
{
    /// <summary>A crease: where neighbouring normals differ more than this, the edge line draws itself.</summary>
    public const double CreaseDeg = 20.0;

    public static TriMesh Tessellate(Solid s, double creaseDeg = CreaseDeg)
    {
        var pos = new List<float>(s.Faces.Length * 9);
        var nor = new List<float>(s.Faces.Length * 9);
        var idx = new List<int>(s.Faces.Length * 3);
        // Vertices are shared only within one face, so each face keeps its own flat normal.
        var local = new Dictionary<int, int>();
        var edgeNormals = new Dictionary<(int, int), (Vec3 n, bool crease, int count)>();
        var edgeOrder = new List<(int, int)>();
        // For example, the default of 20° gives a cosine of about 0.94. Neighbouring normals with
        // a dot product below that mark a crease.
        double cosCrease = Math.Cos(creaseDeg * Math.PI / 180.0);

        void Use(int a, int b, Vec3 n)
        {
            // Degenerate edges, where both ends are the same vertex, are skipped.
            if (a == b) { return; }
            // Edges are keyed by unordered vertex id, so two faces walking the same edge in
            // opposite directions share one entry.
            var key = a < b ? (a, b) : (b, a);
            if (edgeNormals.TryGetValue(key, out var e))
                edgeNormals[key] = (e.n, e.crease || Vec3.Dot(e.n, n) < cosCrease, e.count + 1);
            else
            {
                edgeNormals[key] = (n, false, 1);
                edgeOrder.Add(key);
            }
        }

        foreach (var f in s.Faces)
        {
            int Vi(int id)
            {
                if (local.TryGetValue(id, out int li)) { return li; }
                li = pos.Count / 3;
                var v = s.Vertices[id];
                pos.Add((float)v.X); pos.Add((float)v.Y); pos.Add((float)v.Z);
                nor.Add((float)f.Normal.X); nor.Add((float)f.Normal.Y); nor.Add((float)f.Normal.Z);
                local[id] = li;
                return li;
            }

            // Plain triangles get three new vertices each and skip the dictionary completely.
            if (f.Outer.Length == 3 && f.Holes.Length == 0)
            {
                int baseV = pos.Count / 3;
                for (int k = 0; k < 3; k++)
                {
                    var v = s.Vertices[f.Outer[k]];
                    pos.Add((float)v.X); pos.Add((float)v.Y); pos.Add((float)v.Z);
                    nor.Add((float)f.Normal.X); nor.Add((float)f.Normal.Y); nor.Add((float)f.Normal.Z);
                    idx.Add(baseV + k);
                }
                for (int k = 0; k < 3; k++) { Use(f.Outer[k], f.Outer[(k + 1) % 3], f.Normal); }
            }
            else
            {
                // The map is cleared for each face, so vertices are shared only inside this face
                // and each keeps this face's normal.
                local.Clear();
                double tol = 1e-14;
                foreach (var (a, b, c) in Triangulator.Face(s.Vertices, f.Outer, f.Holes, f.Normal, tol))
                {
                    idx.Add(Vi(a)); idx.Add(Vi(b)); idx.Add(Vi(c));
                }
                // Use ALL boundary edges (outer + holes) for crease detection.
                for (int r = -1; r < f.Holes.Length; r++)
                {
                    var loop = r < 0 ? f.Outer : f.Holes[r];
                    for (int k = 0; k < loop.Length; k++)
                        Use(loop[k], loop[(k + 1) % loop.Length], f.Normal);
                }
            }
        }

        var edges = new List<float>(edgeOrder.Count * 6);
        foreach (var key in edgeOrder)
        {
            var e = edgeNormals[key];
            // An edge used once lies on an outline. A crease is drawn however many faces share it.
            if (e.count == 1 || e.crease)
            {
                var a = s.Vertices[key.Item1];
                var b = s.Vertices[key.Item2];
                edges.Add((float)a.X); edges.Add((float)a.Y); edges.Add((float)a.Z);
                edges.Add((float)b.X); edges.Add((float)b.Y); edges.Add((float)b.Z);
            }
        }

        return new TriMesh(pos.ToArray(), nor.ToArray(), idx.ToArray(), edges.ToArray());
    }
}
