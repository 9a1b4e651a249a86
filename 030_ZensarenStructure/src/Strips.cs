using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>The footprint a structural layer lays over a band of the wall it sits on, with its
/// ends placed and cut by the wall's joins.</summary>
internal static class Strips
{
    /// <summary>The footprint in plan of band (y0,y1), with its long faces the wall's own sides;
    /// <c>ends</c> is what each of its ends reaches — <c>null</c> for a loose end.</summary>
    public static Vec2[] Footprint(JoinWall f, (Vec2 Point, EndCut Cut)?[] ends, double y0, double y1)
    {
        Vec2 start = ends[0]?.Point ?? f.Start, end = ends[1]?.Point ?? f.End;
        EndCut a = ends[0]?.Cut ?? EndCut.Square, b = ends[1]?.Cut ?? EndCut.Square;
        Vec2 dir = (end - start).Normalized(), left = dir.Perp;
        // Same rule as the straight-axis overload, but the height range is always this wall's own,
        // not each end's.
        double At(EndCut c, double y) => f.YMax - f.YMin < 1e-12
            ? c.Right : c.Right + (c.Left - c.Right) * (y - f.YMin) / (f.YMax - f.YMin);
        // x runs along the axis from start, y across it to the left, so band edges y0 and y1 are
        // offsets from the axis line.
        Vec2 P(double x, double y) => start + dir * x + left * y;
        double length = (end - start).Length;
        // The start offset is negated so a positive cut pushes each end outward, past start and
        // past end alike.
        return
        [
            P(-At(a, y0), y0), P(length + At(b, y0), y0),
            P(length + At(b, y1), y1), P(-At(a, y1), y1),
        ];
    }

    /// <summary>The footprint of a band along a straight axis, each end given independently;
    /// a <c>null</c> end stops square at the axis's own end.</summary>
    public static Vec2[] Footprint(Vec2 axisStart, Vec2 axisEnd,
        End? start, End? end, double y0, double y1)
    {
        // A null end adds nothing past the axis end; a height range under 1e-12 uses the cut's
        // right offset alone, avoiding a divide by near zero. Otherwise the offset runs linearly
        // from Right at YMin to Left at YMax, so with YMin 0, YMax 2, Right 0.1 and Left 0.3, y =
        // 1 gives 0.2.
        double At(End? f, double y) => f is not { } v ? 0
            : v.YMax - v.YMin < 1e-12 ? v.Cut.Right
            : v.Cut.Right + (v.Cut.Left - v.Cut.Right) * (y - v.YMin) / (v.YMax - v.YMin);
        Vec2 a = start is { } s ? s.Point : axisStart, b = end is { } e ? e.Point : axisEnd;
        Vec2 dir = (b - a).Normalized(), left = dir.Perp;
        Vec2 P(double x, double y) => a + dir * x + left * y;
        double length = (b - a).Length;
        return
        [
            P(-At(start, y0), y0), P(length + At(end, y0), y0),
            P(length + At(end, y1), y1), P(-At(start, y1), y1),
        ];
    }

    /// <summary>A band's ends along its wall's axis, read from the wall's joins to others of its
    /// own path class: at each end the first join found gives the joined wall's end point and cut,
    /// <see cref="EndCut.Square"/> where it has none. <paramref name="style"/> overrides each
    /// join's own <see cref="JoinStyle"/>; a join that cannot be computed adds its message to
    /// <paramref name="problems"/> and is skipped.</summary>
    public static End?[] Ends(IModelView m, Entity e, IPathElements paths, List<string> problems,
        Func<Entity, JoinWall?> frameFor, JoinStyle? style = null)
    {
        End?[] ends = new End?[2];
        foreach (Relation r in Joins.Of(m, e.Id))
        {
            Entity? p = m.Get(r.Relating);
            if (p == null || r.Related.Count == 0) continue;
            Entity? q = m.Get(r.Related[0]);
            // Only joins between two walls of the same path class are read.
            if (q == null || !paths.IsPath(p.Class) || p.Class != q.Class) continue;
            JoinWall? pf = frameFor(p), qf = frameFor(q);
            if (pf == null || qf == null) continue;
            WallJoin join;
            // The style argument, where given, takes precedence over the join's own style.
            try { join = WallJoins.Compute(pf, qf, new JoinOptions(Priority: 'a', Style: style ?? Joins.StyleOf(r))); }
            catch (CommandException ex) { problems.Add(ex.Message); continue; }
            // The wall is side A when it is the relating element of the join, otherwise side B.
            JoinSide side = r.Relating == e.Id ? join.A : join.B;
            int idx = side.Connection switch
            {
                Connection.AtStart => 0,
                Connection.AtEnd => 1,
                _ => -1,
            };
            // Only the first join reaching each end counts; a join whose side meets neither end,
            // or an end already filled, is passed over.
            if (idx < 0 || ends[idx] != null) continue;
            (Vec2 ppoint, EndCut? pcut) = side.Connection == Connection.AtStart
                ? (side.Wall.Start, side.Wall.StartCut) : (side.Wall.End, side.Wall.EndCut);
            // A joined wall end with no cut of its own is treated as square.
            ends[idx] = new End(ppoint, pcut ?? EndCut.Square,
                side.Wall.YMin, side.Wall.YMax, join.Style);
        }
        return ends;
    }

    /// <summary>The footprint of a band along a path curve, its ends set by the curve's own end
    /// rules from <paramref name="ends"/> over the wall's height range.</summary>
    public static List<Vec2> Footprint(PathCurve c, JoinWall f,
        (Vec2 Point, EndCut Cut)?[] ends, double y0, double y1)
    {
        (Func<double, double> s, Func<double, double> t) = c.Ends(ends[0], ends[1], f.YMin, f.YMax);
        return c.Band(s, t, y0, y1);
    }

    /// <summary>How far each end of a band along the curve reaches, as the curve's end rules
    /// give it at height zero.</summary>
    public static (double Start, double End) Reach(PathCurve c, JoinWall f,
        (Vec2 Point, EndCut Cut)?[] ends)
    {
        (Func<double, double> s, Func<double, double> t) = c.Ends(ends[0], ends[1], f.YMin, f.YMax);
        // The reach is each end rule evaluated at height zero, not at the band's own heights.
        return (s(0), t(0));
    }

    /// <param name="YMin">The lower bound of the height range the cut runs over.</param>
    /// <param name="YMax">Its upper bound; where it equals <paramref name="YMin"/> the cut's right
    /// side holds throughout.</param>
    /// <param name="Style">The style of the join the end came from.</param>
    public readonly record struct End(Vec2 Point, EndCut Cut, double YMin, double YMax, JoinStyle Style);
}
