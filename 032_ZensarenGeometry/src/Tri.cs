/// <summary>
/// A planar triangle, with the things needed to work with it cached on it.
/// The bounds and the normal are pulled out once, because both the
/// triangle tree and the crossing test want to look at them a lot.
/// </summary>

namespace Zensaren.Geometry;

public readonly record struct Tri(Vec3 A, Vec3 B, Vec3 C,
    Vec3 Min, Vec3 Max, Vec3 Normal)
{
    public static Tri Make(Vec3 a, Vec3 b, Vec3 c)
    {
        Vec3 n = Vec3.Cross(b - a, c - a);
        double l = n.Length;
        // Min and Max are the box of the three corners, which the tree's boxes are built from.
        return new Tri(a, b, c, Collisions.Min(a, Collisions.Min(b, c)),
            Collisions.Max(a, Collisions.Max(b, c)),
            l > 1e-12 ? n * (1 / l) : Vec3.Zero);
    }

    public bool IsDegenerate => Normal == Vec3.Zero;

    public Tri Shifted(Vec3 by)
        => new(A + by, B + by, C + by, Min + by, Max + by, Normal);
}
