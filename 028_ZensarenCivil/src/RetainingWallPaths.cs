using System;
using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Civil;

// a retaining wall run's plan polyline exposed as each segment's own length and turn from the previous one (its first bare), so one
// segment can be changed at a time and the path rebuilt from there
public static class RetainingWallPaths
{
    public static System.Collections.Generic.List<Zensaren.Geometry.Vec2> WithSegment(System.Collections.Generic.IReadOnlyList<Zensaren.Geometry.Vec2> path, int index, double? length, double? turn)
    {
        // Needs at least two points; k is the segment count, so three points give two segments.
        int k = path.Count - 1;
        var segLen = new double[k]; var segAng = new double[k];
        for (int i = 0; i < k; i++) { var d = path[i + 1] - path[i]; segLen[i] = d.Length; segAng[i] = System.Math.Atan2(d.Y, d.X); }
        var bends = new double[k];
        // Bends are raw heading differences, not wrapped to a range; summing them back still
        // reproduces each heading exactly.
        for (int i = 1; i < k; i++) bends[i] = segAng[i] - segAng[i - 1];
        if (length is double l) segLen[index] = l;
        // The turn is given in degrees: 90 becomes about 1.5708 radians.
        if (turn is double t) { if (index == 0) segAng[0] = t * System.Math.PI / 180.0; else bends[index] = t * System.Math.PI / 180.0; } // the absolute heading of the first segment, the turn at each later one
        var p = new System.Collections.Generic.List<Zensaren.Geometry.Vec2> { path[0] };
        double ang = segAng[0];
        for (int i = 0; i < k; i++)
        {
            // Headings are built up from the first one, so changing one bend rotates every later
            // segment with it while their lengths stay.
            if (i > 0) ang += bends[i];
            // Each point follows from the one before it, so a changed length moves every later
            // point along the same direction.
            p.Add(p[p.Count - 1] + new Zensaren.Geometry.Vec2(System.Math.Cos(ang), System.Math.Sin(ang)) * segLen[i]);
        }
        return p;
    }
}
