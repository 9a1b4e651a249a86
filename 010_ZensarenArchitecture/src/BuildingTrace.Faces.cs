using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Architecture;

public static partial class BuildingTrace
{
    private readonly record struct Face(
        Vec2 From,
        Vec2 To,
        Vec2 Dir,
        bool Arc,
        Vec2 Centre,
        double Radius,
        int Sense);

    /// <summary>Where two faces meet: of the crossings of two lines, two circles, or a line
    /// and a circle, the one nearest <paramref name="near"/>; null where they do not
    /// cross.</summary>
    private static Vec2? Meet(Face a, Face b, Vec2 near)
    {
        var ms = new List<Vec2>();
        if (!a.Arc && !b.Arc)
        {
            double cross = Vec2.Cross(a.Dir, b.Dir);
            // Parallel or near-parallel lines are treated as not crossing.
            if (Math.Abs(cross) < 1e-6) return null;
            ms.Add(a.From + a.Dir * (Vec2.Cross(b.From - a.From, b.Dir) / cross));
        }
        else if (a.Arc && b.Arc)
        {
            Vec2 d = b.Centre - a.Centre;
            double L = d.Length;
            // Concentric circles, circles too far apart and circles nested inside one another have
            // no crossing.
            if (L < 1e-9 || L > a.Radius + b.Radius + 1e-9
                || L < Math.Abs(a.Radius - b.Radius) - 1e-9) return null;
            // This is the distance from a's centre to the common chord along the line of centres;
            // off is half that chord.
            double along = (L * L + a.Radius * a.Radius - b.Radius * b.Radius) / (2 * L);
            double off = Math.Sqrt(Math.Max(0, a.Radius * a.Radius - along * along));
            Vec2 u = d * (1 / L);
            ms.Add(a.Centre + u * along + u.Perp * off);
            ms.Add(a.Centre + u * along - u.Perp * off);
        }
        else
        {
            (Face line, Face arc) = a.Arc ? (b, a) : (a, b);
            Vec2 w = line.From - arc.Centre;
            // w+t·Dir lies on the circle where t² − 2·halfB·t + (|w|² − r²) = 0, which assumes
            // line.Dir has unit length.
            double halfB = -Vec2.Dot(w, line.Dir);
            double q = halfB * halfB - (w.Length * w.Length - arc.Radius * arc.Radius);
            if (q < -1e-9) return null;
            double root = Math.Sqrt(Math.Max(0, q));
            ms.Add(line.From + line.Dir * (halfB + root));
            ms.Add(line.From + line.Dir * (halfB - root));
        }
        // Of the two crossings, the one nearest the corner between the faces is taken.
        return ms.MinBy(p => (p - near).Length);
    }

    /// <summary>How far an arc face bows out between <paramref name="p"/> and
    /// <paramref name="q"/>: the offset of the arc's midpoint from the middle of the chord,
    /// measured along the chord's perpendicular; nothing for a chord of no length.</summary>
    private static double Rise(Face f, Vec2 p, Vec2 q)
    {
        double A(Vec2 v) => Math.Atan2(v.Y - f.Centre.Y, v.X - f.Centre.X);
        var chord = q - p;
        if (chord.Length < 1e-9) return 0;
        // Sense gives the direction of travel; reducing modulo 2π makes the span fall in [0, 2π),
        // so an arc that wraps past ±π still measures right.
        double span = f.Sense * (A(q) - A(p));
        span -= 2 * Math.PI * Math.Floor(span / (2 * Math.PI));
        // For example, with p at 0 and q at π/2 counter-clockwise, mid lands at π/4.
        double mid = A(p) + f.Sense * span / 2;
        Vec2 bulge = (f.Centre + new Vec2(Math.Cos(mid), Math.Sin(mid)) * f.Radius - (p + q) * 0.5);
        // The sign follows the chord's left-hand perpendicular, so reversing p and q flips the
        // sign.
        return Vec2.Dot(bulge, chord.Normalized().Perp);
    }
}
