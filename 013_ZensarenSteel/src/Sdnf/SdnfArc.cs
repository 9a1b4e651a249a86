using Zensaren.Geometry;

namespace Zensaren.Steel.Sdnf;

/// <summary>
/// SDNF's circular-member description: centre, start angle from a fixed reference axis, an
/// included sweep angle, and a normal. Angles are degrees.
/// </summary>
public sealed record SdnfArc(Vec3 Centre, double StartAngle, double Sweep, Vec3 Normal)
{
    /// <summary>
    /// The fixed in-plane reference direction <see cref="AngleOf"/> measures from: global X
    /// projected onto the arc's plane, falling back to global Y when the plane is parallel
    /// to X.
    /// </summary>
    public static Vec3 Reference(Vec3 normal)
    {
        // Normalising first makes the projection below a true removal of the normal component,
        // whatever the normal's length.
        var n = normal.Normalized();
        var refV = new Vec3(1, 0, 0) - n * n.X;
        // A normal parallel to X projects X to nothing; Y is used instead, since it cannot also be
        // parallel to that normal.
        if (refV.Length < 1e-6) refV = new Vec3(0, 1, 0) - n * n.Y;
        return refV.Normalized();
    }

    /// <summary>Angle, in degrees, of <paramref name="p"/> about <paramref name="centre"/>, measured from <see cref="Reference"/>.</summary>
    public static double AngleOf(Vec3 centre, Vec3 normal, Vec3 p)
    {
        var n = normal.Normalized();
        var r = Reference(n);
        var v = p - centre;
        // Atan2 gives -180 to 180 degrees, counterclockwise about the normal; with r = X, n = Z, a
        // point at (0, 1) reads 90, at (0, -1) reads -90.
        return System.Math.Atan2(Vec3.Dot(Vec3.Cross(r, v), n), Vec3.Dot(r, v)) * 180.0 / System.Math.PI;
    }
}
