using Zensaren.Geometry;

namespace Zensaren.RoofPanels;

/// <summary>One planar face: a polygon in a local 2D chart embedded in 3D.</summary>
public sealed class RoofFace
{
    public required string Id { get; init; }
    public required int Plane { get; init; }   // roof plane id (embedding)
    public required Vec3 Origin { get; init; }
    public required Vec3 X { get; init; }   // uv direction along X
    public required Vec3 Y { get; init; }   // uv direction along Y
    public required Vec3 N { get; init; }   // X × Y, outward
    public required IReadOnlyList<Vec3> World { get; init; }  // polygon boundary (world)
    public required IReadOnlyList<Vec2> Poly { get; init; }   // same boundary in (u, v)
    public List<Vec2> Target { get; set; } = new();           // target footprint
    public List<(double MinU, double MaxU)> EaveSpans { get; } = new();
    public double Eave { get; set; }                          // eave offset
    public double? FixedPhase { get; set; }          // forced panel offset
    public List<FaceHole> Holes { get; } = new(); // roof holes clipped to this face

    /// <summary>Target footprint area minus overlapping openings.</summary>
    public double TargetArea => Clip.Area(Target) - Holes.Sum(h => h.Area);
    /// <summary>
    /// N is unit length here, so N.Z is the cosine of the pitch; clamping keeps Acos defined
    /// against rounding past ±1. A flat face (N.Z = 1) gives 0°, N.Z = 0.5 gives 60°.
    /// </summary>
    public double PitchDegrees => Math.Acos(Math.Clamp(N.Z, -1, 1)) * 180 / Math.PI;

    /// <summary>
    /// Projects onto X and Y only, dropping any offset along N; Xyz(Uv(p)) returns p only when p
    /// lies on the face plane.
    /// </summary>
    public Vec2 Uv(Vec3 p) { var d = p - Origin; return new Vec2(Vec3.Dot(d, X), Vec3.Dot(d, Y)); }
    /// <summary>
    /// h lifts the point along the outward normal, e.g. h = 0.05 puts it 0.05 above the face.
    /// </summary>
    public Vec3 Xyz(Vec2 uv, double h = 0) => Origin + X * uv.X + Y * uv.Y + N * h;
}

/// <summary>An edge of a face with its classification. Kinds: roof
/// (eave/verge/ridge/hip/valley/topEdge/concaveBreak/convexBreak) or the
/// surrounding-body attachment (wallTop/wallSide/windowTop/windowBottom/
/// windowSide).</summary>
public sealed record RoofEdge(string Kind, IReadOnlyList<string> Faces, Vec3 A, Vec3 B, string? Opening = null)
{
    public double Length => (B - A).Length;
}

/// <summary>A roof surface's outer wall: infinite-plane frame (Origin,
/// Tangent along the wall, Normal outward) and the face's extent along that
/// frame — Lo/Hi along the tangent, Z0/Z1 the elevation.</summary>
public sealed record WallFace(Vec3 Origin, Vec3 Tangent, Vec3 Normal,
                              double Lo, double Hi, double Z0, double Z1);
