using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>A working plane: its origin, the sheet's right and up directions and the plane's normal.</summary>
public sealed record WorkPlane(Vec3 Origin, Vec3 Right, Vec3 Up, Vec3 Normal)
{
    /// <summary>A point on the sheet, in world coordinates.</summary>
    public Vec3 World(Vec2 p) => Origin + Right * p.X + Up * p.Y;

    /// <summary>A world point on the sheet, and its distance along the normal.</summary>
    public (Vec2, double) Local(Vec3 p) => (new Vec2(Vec3.Dot(p - Origin, Right), Vec3.Dot(p - Origin, Up)), Vec3.Dot(p - Origin, Normal));
}
