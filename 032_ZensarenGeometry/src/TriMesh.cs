/*
 * TriMesh stores positions and normals as xyz triples, triangle indices into those vertices, and
 * edges as pairs of xyz points; Merge joins meshes end to end.
 */
namespace Zensaren.Geometry;

/// <summary>A flat triangle list in GPU-friendly shape.</summary>
public sealed record TriMesh(float[] Positions, float[] Normals, int[] Indices, float[] Edges)
{
    public static readonly TriMesh Empty = new([], [], [], []);

    public static TriMesh Merge(IEnumerable<TriMesh> meshes)
    {
        var p = new List<float>(); var n = new List<float>(); var i = new List<int>(); var e = new List<float>();
        foreach (var m in meshes)
        {
            // Indices are shifted by the vertices already gathered: after a 4-vertex mesh (12
            // floats), the next mesh's index 0 becomes 4. Edges hold coordinates, so they need no
            // shift.
            int baseV = p.Count / 3;
            p.AddRange(m.Positions);
            n.AddRange(m.Normals);
            e.AddRange(m.Edges);
            i.AddRange(m.Indices.Select(x => x + baseV));
        }
        return new TriMesh(p.ToArray(), n.ToArray(), i.ToArray(), e.ToArray());
    }
}
