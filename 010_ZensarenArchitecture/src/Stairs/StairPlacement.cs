using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs;

/// <summary>Ground placement of an element's own coordinates: <c>At</c> the local origin,
/// <c>Dir</c> the local x axis, <c>Z0</c> the base height.</summary>
public sealed record StairPlacement(Vec2 At, Vec2 Dir, bool TurnLeft, double Z0 = 0)
{
    /// <summary>
    /// Local y runs along Dir.Perp, so (2, 1) lies 2 along Dir and 1 across it.
    /// </summary>
    public Vec2 World(Vec2 local) => At + Dir * local.X + Dir.Perp * local.Y;
    public Vec3 World(Vec2 local, double z)
    {
        var p = World(local);
        return new(p.X, p.Y, Z0 + z);
    }
}
