using Zensaren.Geometry;

namespace Zensaren.Mesh;

/// <summary>
/// One renderable thing: a colour, points, triangles over those points.
/// </summary>
public sealed record MeshPiece(
    string Name,
    string Color,
    List<Vec3> Vertices,
    List<(int A, int B, int C)> Triangles,
    string? Material = null,
    string? Element = null);
