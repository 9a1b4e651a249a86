using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// One eave edge's slope and how far the roof reaches past the wall.
/// </summary>
public sealed record EdgeRule(EdgeKind Kind, double Pitch, double Overhang);

/// <summary>
/// The roof face rising from edge Edge, outlined by Points.
/// </summary>
public sealed record RoofPlane(int Edge, IReadOnlyList<Vec3> Points, double Pitch);

/// <summary>
/// A second, upper pitch that takes over at BreakHeight.
/// </summary>
public sealed record Mansard(double UpperPitch, double BreakHeight);

/// <summary>
/// A cylindrical roof sheet: in the section across the wall it is an arc of circle of radius
/// <see cref="R"/>, centred at arc coordinate <see cref="SMid"/> and height <see cref="Zc"/>.
/// </summary>
public sealed record BarrelArc(Vec2 A, Vec2 Dir, Vec2 In, double SMid, double Zc, double R)
{
    /// <summary>Signed arc coordinate of <paramref name="p"/>, measured from <see cref="A"/> along <see cref="In"/> in plan.</summary>
    public double S(Vec2 p) => Vec2.Dot(p - A, In);

    /// <summary>Height of the roof sheet at arc coordinate <paramref name="s"/>.</summary>
    public double Z(double s) => Zc + Math.Sqrt(Math.Max(0, R * R - (s - SMid) * (s - SMid)));

    /// <summary>The point <paramref name="t"/> out from <paramref name="p"/> along the sheet's normal through it.</summary>
    public Vec3 Out(Vec3 p, double t)
    {
        // (u, v) is the unit radial direction from the arc centre, valid because points on the
        // sheet lie at distance R; a point off the sheet gets a scaled direction.
        var u = (S(p.Xy) - SMid) / R; var v = (p.Z - Zc) / R;
        return new(p.X + In.X * u * t, p.Y + In.Y * u * t, p.Z + v * t);
    }
}

/// <summary>A roof line of the given kind, from <see cref="A"/> to <see cref="B"/>.</summary>
public sealed record RoofLine(LineKind Kind, Vec3 A, Vec3 B)
{
    /// <summary>
    /// Straight-line length in 3D, including rise.
    /// </summary>
    public double Length => (B - A).Length;
}
