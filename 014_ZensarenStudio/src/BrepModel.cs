/*
 * Models planar faces with holes and edges joining two faces, and serialises both as JSON
 * coordinate arrays. A face derives its centre, area and boundary segments from its rings, and an
 * edge derives its direction and length from its endpoints.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Studio;

public sealed record BrepFace(IReadOnlyList<Vec3> Outer, IReadOnlyList<IReadOnlyList<Vec3>> Holes, Vec3 Normal)
{
    /// <summary>
    /// This is a plain vertex average, not an area-weighted centroid, and an empty outline makes
    /// Average throw.
    /// </summary>
    public Vec3 Centre => new(Outer.Average(p => p.X), Outer.Average(p => p.Y), Outer.Average(p => p.Z));
    /// <summary>
    /// Math.Abs makes each ring's term independent of its winding, so holes are subtracted whatever
    /// their orientation.
    /// </summary>
    public double Area => Math.Abs(Vec3.Dot(VecMath.NewellNormal(Outer), Normal)) -
                          Holes.Sum(h => Math.Abs(Vec3.Dot(VecMath.NewellNormal(h), Normal)));

    public IEnumerable<(Vec3 A, Vec3 B)> Segments()
    {
        // The outer ring comes first, then the holes, and the modulo adds each ring's closing
        // segment from its last point back to its first.
        foreach (var ring in Holes.Prepend(Outer))
            for (var i = 0; i < ring.Count; i++)
                yield return (ring[i], ring[(i + 1) % ring.Count]);
    }

    public JsonObject ToJson() => new()
    {
        ["normal"] = new JsonArray(Normal.X, Normal.Y, Normal.Z),
        ["outline"] = new JsonArray(Outer.Select(p => (JsonNode)new JsonArray(p.X, p.Y, p.Z)).ToArray()),
        ["holes"] = new JsonArray(Holes.Select(h =>
            (JsonNode)new JsonArray(h.Select(p => (JsonNode)new JsonArray(p.X, p.Y, p.Z)).ToArray())).ToArray()),
        ["area"] = Math.Round(Area, 6),
    };
}

public sealed record BrepEdge(Vec3 A, Vec3 B, BrepFace First, BrepFace Second)
{
    public Vec3 Dir => (B - A).Normalized();
    public double Length => (B - A).Length;

    public JsonObject ToJson() => new()
    {
        ["a"] = new JsonArray(A.X, A.Y, A.Z), ["b"] = new JsonArray(B.X, B.Y, B.Z),
        ["length"] = Math.Round(Length, 6),
        ["normal"] = new JsonArray(First.Normal.X, First.Normal.Y, First.Normal.Z),
    };
}
