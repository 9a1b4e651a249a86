namespace Zensaren.Mesh.Fragments;

/// <summary>
/// forma-fragments' Transform: a position and two axis directions, the third axis
/// their cross product.
/// </summary>
public readonly record struct FragTransform(
    double X, double Y, double Z,
    float XDirX, float XDirY, float XDirZ,
    float YDirX, float YDirY, float YDirZ)
{
    private (double X, double Y, double Z) ZDir => (XDirY * (double)YDirZ - XDirZ * (double)YDirY, XDirZ * (double)YDirX - XDirX * (double)YDirZ, XDirX * (double)YDirY - XDirY * (double)YDirX);

    /// <summary>A point in this transform's axes, placed in the axes it sits in.</summary>
    public (double X, double Y, double Z) Apply(double x, double y, double z)
    {
        var w = ZDir;
        return (X + x * XDirX + y * YDirX + z * w.X, Y + x * XDirY + y * YDirY + z * w.Y, Z + x * XDirZ + y * YDirZ + z * w.Z);
    }

    /// <summary>The inverse of <see cref="Apply"/> for orthogonal axes.</summary>
    public (double X, double Y, double Z) Unapply(double x, double y, double z)
    {
        var (dx, dy, dz) = (x - X, y - Y, z - Z);
        var w = ZDir;
        static double Along(double dx, double dy, double dz, double ax, double ay, double az)
        {
            var length = ax * ax + ay * ay + az * az;
            return length == 0 ? 0 : (dx * ax + dy * ay + dz * az) / length;
        }
        return (Along(dx, dy, dz, XDirX, XDirY, XDirZ), Along(dx, dy, dz, YDirX, YDirY, YDirZ), Along(dx, dy, dz, w.X, w.Y, w.Z));
    }
}
