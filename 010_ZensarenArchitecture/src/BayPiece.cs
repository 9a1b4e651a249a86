using Zensaren.Geometry;

namespace Zensaren.Architecture;

/// <summary>
/// One piece of a bay: a named, keyed part in a material, given by a joinery box on a face,
/// a footprint between <see cref="Z0"/> and <see cref="Z1"/>, a swept profile or a set of faces.
/// </summary>
public sealed record BayPiece(
    string Role,
    string Name,
    string Key,
    string Material,
    JoineryBox Box = null,
    int Face = -1,
    IReadOnlyList<Vec2> Footprint = null,
    double Z0 = 0, double Z1 = 0,
    IReadOnlyList<Vec3> Profile = null,
    Vec3 Sweep = default,
    IReadOnlyList<IReadOnlyList<Vec3>> Faces = null);
