using Zensaren.Geometry;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Civil;

/// <summary>
/// Shared point-list helpers for the feature/geometry/terrain opcodes.
/// </summary>
public static class PointLists
{
    /// <summary>An XY polyline from a JSON point list.</summary>
    public static List<Vec2> Xy(JsonNode? n) => Args.StoredPoints(n);

    /// <summary>An XYZ polyline from a JSON point list (Z optional where not needed).</summary>
    public static List<Vec3> Xyz(JsonNode? n, bool needZ = false) => Args.StoredPoints3(n, needZ);
}
