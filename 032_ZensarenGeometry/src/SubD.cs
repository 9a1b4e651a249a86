namespace Zensaren.Geometry;

/// <summary>A Catmull–Clark control cage: points, faces (index rings) and creases.</summary>
public sealed class SubDCage
{
    public SubDCage(IReadOnlyList<Vec3> points, IReadOnlyList<int[]> faces, IReadOnlyList<SubDCrease>? creases = null)
    {
        // Points and faces are copied, so later changes to the caller's lists or face arrays do
        // not reach the cage.
        Points = points.ToArray();
        Faces = new int[faces.Count][];
        for (var i = 0; i < faces.Count; i++) Faces[i] = (int[])faces[i].Clone();
        Creases = creases is null ? Array.Empty<SubDCrease>() : creases.ToArray();
    }

    /// <summary>Cage vertices.</summary>
    public Vec3[] Points { get; }

    /// <summary>Polygon faces; each is an array of point indexes (3 or 4 for classic SubD).</summary>
    public int[][] Faces { get; }

    /// <summary>Crease edges with sharpness.</summary>
    public SubDCrease[] Creases { get; }

    /// <returns>True when every edge is shared by exactly two faces (a closed manifold cage).</returns>
    public bool IsClosed
    {
        get
        {
            var cnt = new Dictionary<long, int>();
            foreach (var f in Faces)
                for (var j = 0; j < f.Length; j++)
                {
                    // The wrap index closes each face ring, so a quad {0,1,2,3} yields edges 0-1,
                    // 1-2, 2-3 and 3-0.
                    var k = SubD.Key(f[j], f[(j + 1) % f.Length]);
                    cnt[k] = cnt.GetValueOrDefault(k) + 1;
                }
            // An empty cage has no edges and counts as not closed; an edge used once is a border
            // and one used three times is non-manifold, and either makes the cage open.
            return cnt.Count > 0 && cnt.Values.All(n => n == 2);
        }
    }

    /// <returns>Crease weight for edge (a,b), 0 when not creased.</returns>
    public double SharpnessOf(int a, int b)
    {
        // This is a linear scan over all creases on every call.
        var k = SubD.Key(a, b);
        var s = 0.0;
        foreach (var c in Creases)
            if (SubD.Key(c.A, c.B) == k) s = c.Sharpness;
        return s;
    }

    /// <returns>Every unique undirected edge of the cage as index pairs (min,max).</returns>
    public List<(int A, int B)> Edges()
    {
        var seen = new HashSet<long>();
        var e = new List<(int A, int B)>();
        foreach (var f in Faces)
            for (var j = 0; j < f.Length; j++)
            {
                var (u, v) = (f[j], f[(j + 1) % f.Length]);
                // The first face to use an edge decides when it is listed, and the pair is stored
                // as (min,max) whichever way the face walks it.
                if (seen.Add(SubD.Key(u, v))) e.Add((Math.Min(u, v), Math.Max(u, v)));
            }
        return e;
    }
}

/// <param name="MaxLevel">Limit subdivision iterations.</param>
/// <param name="Tolerance">Stop when the cage changes by less than this.</param>
/// <param name="FaceBudget">Stop before the face count would exceed this (guards memory/time).</param>
/// <param name="Thickness">0 = single sheet; >0 wraps a closed cage into a solid of this thickness.</param>
/// <param name="Side">Which way the shell grows when thickened.</param>
public sealed record SubDOptions(int MaxLevel = SubD.DefaultLevels, double Tolerance = 1e-3,
    int FaceBudget = SubD.DefaultBudget, double Thickness = 0.0, SubDSide Side = SubDSide.Out);

/// <param name="Solid">Mesh-backed result (watertight when <paramref name="Closed"/>).</param>
/// <param name="Level">Subdivision iterations actually performed.</param>
/// <param name="Deviation">Max distance the final mesh sits from the limit surface.</param>
/// <param name="Closed">True when the cage was closed; false for an open-edge patch.</param>
/// <param name="Problem">Empty on success; otherwise why no mesh came out.</param>
public sealed record SubDResult(Solid Solid, int Level, double Deviation, bool Closed, string Problem);
