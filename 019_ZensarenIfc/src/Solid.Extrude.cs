using Zensaren.Geometry;

namespace Zensaren.Ifc;

public sealed partial class IfcModel
{
    /// <summary>A planar face: its outer loop and the loops cut out of it.</summary>
    private readonly record struct PolyFace(List<Vec3> Outer, List<List<Vec3>> Holes);
}
