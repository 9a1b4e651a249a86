namespace Zensaren.Geometry;

/// <summary>An affine point in homogeneous coordinates: (X, Y, Z, W) stands for the point (X/W, Y/W, Z/W).</summary>
/// <remarks>
///  Sums of weighted points never divide—the linear sum of the control net is done once, here, and the
///  division to return to a point is done last.
/// </remarks>
public readonly record struct Vec4(double X, double Y, double Z, double W)
{
    /// <summary>A control-net point of a rational surface, standing for (X, Y, Z) with weight W.</summary>
    public static Vec4 Of(Vec3 p, double w) => new(p.X * w, p.Y * w, p.Z * w, w);

    /// <summary>The weighted coordinates, without the weight.</summary>
    public Vec3 Xyz => new(X, Y, Z);

    /// <summary>This point, as the weights are removed.</summary>
    public Vec3 Point => new(X / W, Y / W, Z / W);

    /// <summary>
    /// The additive start for sums. Its W is zero, so it is not itself a point, and Point on it
    /// divides by zero.
    /// </summary>
    public static readonly Vec4 Zero = new(0, 0, 0, 0);

    /// <summary>
    /// Every operator also acts on W, so a weighted sum stays homogeneous. For example,
    /// Of((1,0,0),2) + Of((3,0,0),1) = (5,0,0,3), and Point gives (5/3,0,0).
    /// </summary>
    public static Vec4 operator +(Vec4 a, Vec4 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
    public static Vec4 operator -(Vec4 a, Vec4 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W);
    public static Vec4 operator *(Vec4 a, double s) => new(a.X * s, a.Y * s, a.Z * s, a.W * s);
    public static Vec4 operator *(double s, Vec4 a) => a * s;
}
