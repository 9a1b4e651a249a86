using System;
using System.Collections.Generic;

namespace Zensaren.Geometry;

/// <summary>How a true arc is drawn as a polyline: the chord counts and points for arcs, circles
/// and ellipses, held to the sagitta <see cref="Tolerance"/>, with the turning per chord capped at
/// <see cref="MaxStep"/> and floored at <see cref="MinStep"/>.</summary>
public static class Chords
{
    /// <summary>Sagitta tolerance in millimetres.</summary>
    public const double Tolerance = 1e-3;
    /// <summary>Max turning per chord (15°).</summary>
    public const double MaxStep = Math.PI / 12;
    /// <summary>Floor on the turning per chord (0.5°), which bounds the count at a large radius.</summary>
    public const double MinStep = Math.PI / 360;
    private const double KeepRadius = 2e-3;        // at or under this radius the cap is used as is

    /// <summary>The arc step the tolerance allows at <paramref name="radius"/> (millimetres):
    /// the central angle of a chord whose sagitta is <see cref="Tolerance"/>, clamped to
    /// [<see cref="MinStep"/>, <paramref name="maxStep"/>]. A radius of at most 2 µm gets
    /// <paramref name="maxStep"/>.</summary>
    public static double Step(double radius, double maxStep = MaxStep)
    {
        // !(radius > KeepRadius) also sends a NaN radius to maxStep and avoids Acos outside its
        // domain.
        if (!(radius > KeepRadius)) return maxStep;
        // A chord of angle θ has sagitta r(1 − cos(θ/2)); solving for sagitta 1e-3 gives θ. At r =
        // 10 it is about 0.0283 rad, under MinStep is never reached there.
        return Math.Clamp(2 * Math.Acos(1 - Tolerance / radius), MinStep, maxStep);
    }

    /// <summary>The chord count for an arc of <paramref name="sweep"/> radians at radius
    /// <paramref name="radius"/>, never fewer than <paramref name="min"/>.</summary>
    public static int Count(double radius, double sweep, int min = 1, double maxStep = MaxStep)
        => Math.Max(min, (int)Math.Ceiling(Math.Abs(sweep) / Step(radius, maxStep) - 1e-9));

    /// <summary>The whole-circle count at radius <paramref name="radius"/> (≥ 3, so a tiny ring is
    /// still a triangle).</summary>
    public static int Circle(double radius) => Count(radius, 2 * Math.PI, 3);

    /// <summary>A closed ring of Circle(radius) points; <paramref name="circumscribed"/> puts the
    /// chords' midpoints on the circle instead of the points.</summary>
    public static List<Vec2> Ring(Vec2 centre, double radius, bool circumscribed = false)
    {
        int n = Circle(radius);
        // Dividing by cos(π/n) pushes the vertices out so each chord's midpoint lies at radius,
        // e.g. n = 4 gives r·√2.
        double r = circumscribed ? radius / Math.Cos(Math.PI / n) : radius;
        var points = new List<Vec2>(n);
        for (int i = 0; i < n; i++)
        {
            double angle = 2 * Math.PI * i / n;
            points.Add(new Vec2(centre.X + r * Math.Cos(angle), centre.Y + r * Math.Sin(angle)));
        }
        return points;
    }

    /// <summary>The count for an ellipse's parametric chords (the longer semi-axis).</summary>
    public static int Ellipse(double a, double b, double sweep, int min = 1)
        => Count(Math.Max(Math.Abs(a), Math.Abs(b)), sweep, min);

    /// <summary>An elliptic arc <paramref name="major"/>·cos t + minor·sin t around
    /// <paramref name="centre"/>, with minor a quarter-turn from major and scaled by
    /// <paramref name="ratio"/>. <paramref name="from"/>/<paramref name="sweep"/> run in the
    /// parameter t, in radians. <paramref name="min"/> is the floor on the count.</summary>
    public static List<Vec2> EllipseArc(Vec2 centre, Vec2 major, double ratio,
                                        double from, double sweep, int min = 1)
    {
        var minor = new Vec2(-major.Y, major.X) * ratio;
        // The larger semi-axis drives the count, so the flatter side is chorded at least as finely
        // as needed.
        int n = Ellipse(major.Length, minor.Length, sweep, min);
        var points = new List<Vec2>(n + 1);
        // n + 1 points include both ends of the sweep.
        for (int i = 0; i <= n; i++)
        {
            double t = from + sweep * i / n;
            points.Add(centre + major * Math.Cos(t) + minor * Math.Sin(t));
        }
        return points;
    }

    /// <summary>An arc of radius <paramref name="radius"/> from <paramref name="from"/> through
    /// <paramref name="sweep"/> radians around <paramref name="centre"/>, chorded by
    /// <see cref="Count"/>. The point at the sweep's end is last. <paramref name="min"/> is the
    /// floor on the count.</summary>
    public static List<Vec2> Arc(Vec2 centre, double radius, double from, double sweep, int min = 1)
    {
        int n = Count(radius, sweep, min);
        var points = new List<Vec2>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            double angle = from + sweep * i / n;
            points.Add(new Vec2(centre.X + radius * Math.Cos(angle), centre.Y + radius * Math.Sin(angle)));
        }
        return points;
    }
}
