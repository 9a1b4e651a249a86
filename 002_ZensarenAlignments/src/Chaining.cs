using Zensaren.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Alignments;

/// <summary>
/// Deterministic repair of connectivity: re-derives each entity's start values from the evolved end
/// state of the entity before it. Entities before <paramref name="from"/> are left untouched.
/// </summary>
public static class Chaining
{
    /// <summary>
    /// Maps any angle into [-π, π). C# % keeps the dividend's sign, so a negative remainder is
    /// shifted up by 2π first; for example 3π/2 becomes -π/2.
    /// </summary>
    private static double Wrap(double a)
    {
        double t = (a + Math.PI) % (2.0 * Math.PI);
        return ((t < 0) ? (t + 2.0 * Math.PI) : t) - Math.PI;
    }

    /// <summary>Normalizes negative zero to positive zero.</summary>
    private static double Z(double v) => (v == 0.0) ? 0.0 : v;

    /// <summary>Rebuilds horizontal connectivity from <paramref name="from"/>.</summary>
    public static List<HorizontalSegment> Horizontal(IReadOnlyList<HorizontalSegment> segs, int from = 1, CantLayer? cant = null)
    {
        // Works on a copy, so the caller's list is never modified and entities before the start
        // index come back unchanged.
        var o = segs.ToList();
        // Extrinsic distance along, summed from the horizontal's own origin.
        double acc = 0.0;
        for (int i = 0; i < o.Count; i++)
        {
            // Index 0 has no predecessor, so a from value of 0 or below still starts relaying at
            // 1.
            if (i >= Math.Max(1, from))
            {
                // Relay the end state of the preceding segment as this segment's start.
                var prepared = PreparedHorizontal.Prepare(o[i - 1], Zensaren.Alignments.Cant.AngleChangeAt(cant, acc - o[i - 1].Length));
                var p = prepared.At(prepared.Length);
                // Z removes negative zero, so a repaired chain compares and prints the same as one
                // built from positive zeros.
                var relayed = o[i] with { Start = new Vec2(Z(p.X), Z(p.Y)), StartDirection = Z(Wrap(p.Direction)) };
                if (SegmentTypes.IsTransition(relayed.Type))
                {
                    // A transition takes its start radius from the previous segment's end, so
                    // curvature keeps running across the joint.
                    relayed = relayed with { StartRadius = o[i - 1].EndRadiusOf };
                }
                o[i] = relayed;
            }
            // Each segment's length is added after any relay, so for every i the distance to the
            // next segment's start is known.
            acc += o[i].Length;
        }
        return o;
    }

    /// <summary>Rebuilds vertical connectivity from <paramref name="from"/>.</summary>
    public static List<VerticalSegment> Vertical(IReadOnlyList<VerticalSegment> segs, int from = 1)
    {
        var o = segs.ToList();
        // Only distance, height and gradient are relayed; each segment keeps its own length and
        // its other fields.
        for (int i = Math.Max(1, from); i < o.Count; i++)
        {
            var prev = o[i - 1];
            var p = PreparedVertical.Prepare(prev).At(prev.HorizontalLength);
            var z = o[i] with { StartDistAlong = Z(prev.EndDistAlong), StartHeight = Z(p.Z), StartGradient = Z(p.Gradient) };
            // A constant gradient segment has the same gradient at both ends, so its end is reset
            // to the new start gradient.
            if (z.Type == VerticalType.ConstantGradient)
            {
                z = z with { EndGradient = z.StartGradient };
            }
            o[i] = z;
        }
        return o;
    }

    /// <summary>Rebuilds cant connectivity from <paramref name="from"/>.</summary>
    public static CantLayer Cant(CantLayer layer, int from = 1)
    {
        var o = layer.Segments.ToList();
        for (int i = Math.Max(1, from); i < o.Count; i++)
        {
            var prev = o[i - 1];
            // Cant end values are copied exactly as given, without being evaluated, and with no Z
            // normalization.
            var z = o[i] with { StartDistAlong = Z(prev.EndDistAlong), StartCantLeft = prev.EndLeft, StartCantRight = prev.EndRight };
            if (z.Type == CantType.ConstantCant)
            {
                // A constant cant segment ends at its start values, so any explicit end values are
                // cleared.
                z = z with { EndCantLeft = default(double?), EndCantRight = default(double?) };
            }
            o[i] = z;
        }
        return layer with { Segments = o };
    }
}
