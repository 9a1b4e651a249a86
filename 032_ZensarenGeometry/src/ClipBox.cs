namespace Zensaren.Geometry;

/// <summary>
/// One cutting plane, which is what a section cut is made of.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>Positive distance is the half-space the normal points into.</item>
/// <item>No length is assumed of the normal, so <see cref="Distance"/> is in the
/// normal's own units.</item>
/// <item>An immutable value.</item>
/// </list>
/// </remarks>
public readonly record struct ClipPlane(Vec3 Normal, double Constant)
{
    /// <summary>
    /// Positive on the side the normal points into, as one dot product and one add.
    /// </summary>
    public double Distance(Vec3 p) => Vec3.Dot(Normal, p) + Constant;

    /// <summary>The plane with this normal through this point, which is how a cut is given.</summary>
    public static ClipPlane Through(Vec3 point, Vec3 normal) =>
        new(normal, -Vec3.Dot(normal, point));
}

/// <summary>
/// One face of a cut: where it sits, its in-face axes, its normal, and its boundary
/// loops in the face's own coordinates.
/// </summary>
public sealed record CapFace(Vec3 Origin, Vec3 U, Vec3 V, Vec3 Normal, Vec2[][] Loops)
{
    /// <summary>The world point the in-face point stands at.</summary>
    public Vec3 At(Vec2 p) => Origin + U * p.X + V * p.Y;
}
