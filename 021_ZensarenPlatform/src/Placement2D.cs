using System;
using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>
/// The rigid motion of the plan: a position transform, its matching direction transform (angles do
/// not see a point push) and its elevation shift. Move builds one with a displacement, Rotate a
/// turn, Mirror a reflection.
/// </summary>
public sealed record Placement2D(System.Func<Vec2, Vec2> Point, double Turn, bool Mirrored,
    double Axis = 0, double Rise = 0)
{
    /// <summary>Transforms a direction (a thickness or wall axis vector).</summary>
    public Vec2 Dir(Vec2 d)
    {
        if (Mirrored)
        {
            // A reflection across a line at angle Axis sends angle θ to 2·Axis − θ. For example, a
            // line at 45° sends the x direction (0°) to 90°.
            var a = 2 * Axis - Math.Atan2(d.Y, d.X);
            return new Vec2(Math.Cos(a), Math.Sin(a)) * d.Length;
        }
        // Rotation is applied as a standard 2×2 matrix, which keeps the vector's length. For
        // example, turning (1,0) by π/2 gives (0,1).
        var (c, s) = (Math.Cos(Turn), Math.Sin(Turn));
        return new Vec2(d.X * c - d.Y * s, d.X * s + d.Y * c);
    }

    /// <summary>A mirrored angle counts clockwise: a reflection is not a rotation.</summary>
    public double Angle(double a) => Mirrored ? 2 * Axis - a : a + Turn;

    /// <summary>Displacement by d, elevation included.</summary>
    public static Placement2D Move(Vec2 d, double rise = 0) =>
        new(p => p + d, 0, false, 0, rise);

    /// <summary>Rotation of angle around center c, the plan turning on itself.</summary>
    public static Placement2D Rotate(Vec2 c, double angle) =>
        new(p => { var (co, si) = (Math.Cos(angle), Math.Sin(angle)); var q = p - c;
            // Rotate passes no rise, so a rotation never changes elevation.
            return new Vec2(c.X + q.X * co - q.Y * si, c.Y + q.X * si + q.Y * co); }, angle, false);

    /// <summary>
    /// Reflection through the line a–b: each point goes to its mirror image across the line, a
    /// direction mirrors its angle around the line's direction (length kept).
    /// </summary>
    public static Placement2D Mirror(Vec2 a, Vec2 b)
    {
        var d = b - a;
        var l2 = Vec2.Dot(d, d);
        // The point is projected onto the line and the projection is doubled minus p, which
        // reflects it. With a=(0,0), b=(1,0), the point (2,3) maps to (2,−3). If a equals b, l2 is
        // zero.
        return new(p => (a + d * (Vec2.Dot(p - a, d) / l2)) * 2 - p, 0, true, Math.Atan2(d.Y, d.X));
    }
}
