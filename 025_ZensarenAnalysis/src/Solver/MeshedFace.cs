using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>One meshed surface of a shell: its counter-clockwise polygon, the by-node array in the
/// original order, its absolute area, and its bounding box.</summary>
public sealed record MeshedFace(int Shell, Vec2[] Poly, Vec2[] ByNode, double Area, Vec2 Min, Vec2 Max)
{
    /// <summary>Closes a projected face ring: reverses it to counter-clockwise when the signed shoelace
    /// area is negative, stamps the bounding box and takes the absolute area.</summary>
    public static MeshedFace Of(int shell, Vec2[] byNode)
    {
        // Min and Max throw on an empty ring.
        double a = Polygon2.SignedArea(byNode);
        // Only a negative signed area flips the ring; a zero-area or already counter-clockwise
        // ring keeps its order, and Poly is then the same array as ByNode.
        Vec2[] poly = a < 0 ? byNode.Reverse().ToArray() : byNode;
        return new MeshedFace(shell, poly, byNode, Math.Abs(a),
            new Vec2(byNode.Min(p => p.X), byNode.Min(p => p.Y)),
            new Vec2(byNode.Max(p => p.X), byNode.Max(p => p.Y)));
    }
}
