namespace Zensaren.Geometry;

/// <summary>Screen camera frame: an origin with screen-right, screen-up and view directions.</summary>
public sealed record ViewFrame(Vec3 Origin, Vec3 Right, Vec3 Up, Vec3 Dir)
{
    /// <summary>Project a world point to screen-plane coordinates (u, v). Origin is the screen center.</summary>
    public Vec2 Map(Vec3 p) => new(Vec3.Dot(p - Origin, Right), Vec3.Dot(p - Origin, Up));

    /// <summary>Depth along the view direction (0 at Origin; + is toward Dir).</summary>
    public double Depth(Vec3 p) => Vec3.Dot(p - Origin, Dir);

    /// <summary>Horizontal-frame factory: Right = Dir×Up, Up = Z.</summary>
    public static ViewFrame Horizontal(Vec3 origin, Vec2 dir)
    {
        // A zero plan direction cannot be normalized; the frame then depends on what Normalized
        // returns.
        var d = new Vec3(dir.X, dir.Y, 0).Normalized();
        // d × Z gives screen-right; for d = (0, 1, 0), Right = (1, 0, 0).
        return new(origin, Vec3.Cross(d, Vec3.UnitZ), Vec3.UnitZ, d);
    }
}
