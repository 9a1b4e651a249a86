using Zensaren.Geometry;

namespace Zensaren.Steel;

/// <summary>The plane a view breaks a project through.</summary>
public readonly record struct CutPlane(Vec3 Point, Vec3 Normal)
{
    /// <summary>Signed distance of a point from the plane: positive where Normal points.</summary>
    public double Side(Vec3 p) => Vec3.Dot(Normal, p - Point);
}
