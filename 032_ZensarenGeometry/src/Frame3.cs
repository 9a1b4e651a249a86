/// <summary>
/// A frame in space: an origin and two axes that are at right angles to
/// each other (when it was built rather than written out).
/// </summary>
using System;

namespace Zensaren.Geometry;

public readonly record struct Frame3(Vec3 Origin, Vec3 Z, Vec3 X)
{
    /// <summary>A frame built from a normal, with an X if you have one or
    /// one that falls out of the normal if you do not.</summary>
    public static Frame3 Of(Vec3 origin, Vec3 z, Vec3? xHint = null)
    {
        var zn = z.Normalized();
        Vec3 hint = xHint ?? default;
        // Whatever of the hint lies along Z is removed, so X ends up at right angles to Z.
        hint -= zn * Vec3.Dot(hint, zn);
        // A missing hint, or one along Z, falls back to a basis vector derived from the normal.
        if (hint.Length < 1e-9) hint = VecMath.PlaneBasis(zn).Item1;
        return new Frame3(origin, zn, hint.Normalized());
    }

    public Vec3 Y => Vec3.Cross(Z, X);

    /// <summary>A point given in this frame's own X and Y and Z, in the
    /// world's coordinates.</summary>
    public Vec3 World(double x, double y, double z)
        => Origin + X * x + Y * y + Z * z;

    /// <summary>The same frame carried through a transform: its origin by
    /// the point rule, its two axes by the direction rule, and its Z
    /// renormalised on the way through and turned round when
    /// <paramref name="flip"/> is set.</summary>
    public Frame3 Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir, bool flip = false)
    {
        // Z is normalised before flipping, and Of then makes X square to the moved Z again, since
        // the transform may not keep the right angle.
        Vec3 z = dir(Z).Normalized();
        return Of(point(Origin), flip ? -z : z, dir(X));
    }
}
