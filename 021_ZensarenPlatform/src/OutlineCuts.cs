using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Cutting one outline in two along a line: the outline broken at the
/// line's two crossings with it, each part running from one crossing
/// around the outline to the other and back along the line. An arc edge
/// a crossing falls inside is cut into arcs of the same circle. The line
/// is the infinite line through its two points.
/// </summary>
public static class OutlineCuts
{
    /// <summary>
    /// Tolerance for the side tests: a point within 1e-7 of the line counts as on it.
    /// </summary>
    const double Eps = 1e-7;

    /// <summary>One part of a cut: the corners in order, and the rise riding the edge between
    /// corner i and i+1 — null where all are straight.</summary>
    public sealed record Piece(List<Vec2> Corners, double[]? Rises);

    /// <summary>The outline cut in two: the part on the line's left first, then the other.</summary>
    public static (Piece First, Piece Second) Split(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, Vec2 a, Vec2 b)
    {
        int n = corners.Count;
        if (n < 3) throw new CommandException("The element has no outline.");
        // Two points closer than 1e-9 give no usable direction to normalize.
        if ((b - a).Length < 1e-9) throw new CommandException("The line has no length: give it two points apart.");
        Vec2 dir = (b - a).Normalized();
        double Side(Vec2 p) => Vec2.Cross(dir, p - a);

        //  Which side of the line each edge's midpoint is on: +1 left, -1
        //  right, 0 on the line.
        PathCurve Edge(int i) => new(corners[i], corners[(i + 1) % n], rises is null ? 0 : rises[i]);
        // Side values are mapped to +1, -1 or 0, with the Eps band counting as on the line.
        int Cwv(double d) => d > Eps ? 1 : d < -Eps ? -1 : 0;
        int[] cuts = Enumerable.Range(0, n).Select(i => { PathCurve c = Edge(i); return Cwv(Side(c.PointAt(c.Length / 2))); }).ToArray();

        //  Each edge broken at its crossings with the line, in order along
        //  the edge. A crossing lies strictly inside the edge, more than
        //  1e-6 from either end, with the edge changing sides there. Every
        //  crossing starts a node that counts as a cut point; an edge's own
        //  first corner counts only when it lies on the line between edges
        //  on opposite sides.
        var nodes = new List<(Vec2 At, double Rise, bool Crosses)>();
        PathEdits.Curve line = PathEdits.Curve.Line(a, b);
        for (int k = 0; k < n; k++)
        {
            PathCurve e = Edge(k);
            int touch = Cwv(Side(corners[k]));
            int before = cuts[(k + n - 1) % n], after = cuts[k];
            // A straight edge whose midpoint and end both lie on the line runs along the line, and
            // its crossings cannot be placed.
            if (after == 0 && !e.IsArc && Cwv(Side(e.End)) == 0)
                throw new CommandException("The line runs along an edge of the outline: move it off the edge.");
            //  A corner on the line between edges on opposite sides is where
            //  the outline passes through the line.
            bool coincides = touch == 0 && before != 0 && after != 0 && before != after;
            double length = e.Length;
            // A candidate is kept only if points 1e-4 either side of it lie on opposite sides of
            // the line, so a tangent touch is dropped; the 1e-6 margin leaves crossings at corners
            // to the coincides test.
            List<double> xs = PathEdits.Cross(e.IsArc ? PathEdits.Curve.Of(e, 0) : PathEdits.Curve.Line(e.Start, e.End), line).Select(p => e.IsArc ? PathEdits.Along(e, p) : Vec2.Dot(p - e.Start, (e.End - e.Start).Normalized())).Where(s => s > 1e-6 && s < length - 1e-6).Where(s => Cwv(Side(e.PointAt(Math.Max(0, s - 1e-4)))) * Cwv(Side(e.PointAt(Math.Min(length, s + 1e-4)))) < 0).OrderBy(s => s).ToList();
            var marks = new List<double> { 0 };
            marks.AddRange(xs);
            marks.Add(length);
            for (int m = 0; m < marks.Count - 1; m++)
            {
                double u = marks[m], v = marks[m + 1];
                Vec2 p = e.PointAt(u), q = e.PointAt(v);
                // Each piece of an arc gets the rise of the arc through its two ends and its own
                // midpoint, so it stays on the same circle.
                double rise = e.IsArc ? PathCurve.RiseThrough(p, q, e.PointAt((u + v) / 2)) : 0;
                // Only the first node of an edge sits at a corner; every later node starts at a
                // crossing.
                nodes.Add((p, rise, m is 0 ? coincides : true));
            }
        }
        List<int> crossings = Enumerable.Range(0, nodes.Count).Where(i => nodes[i].Crosses).ToList();
        if (crossings.Count == 0) throw new CommandException("The line does not cross the outline.");
        // Exactly two cut points are needed: one where the line enters the outline and one where
        // it leaves.
        if (crossings.Count != 2) throw new CommandException($"The line crosses the outline {crossings.Count} times: it must go in once and come out once. Split it where it crosses twice.");

        //  One part, node by node from one crossing to the other; its last
        //  edge runs back along the line, straight.
        Piece Part(int from, int to)
        {
            var pts = new List<Vec2>();
            var rises = new List<double>();
            for (int i = from; ; i = (i + 1) % nodes.Count)
            {
                pts.Add(nodes[i].At);
                // The part's last edge runs back along the line, so it is always straight.
                rises.Add(i == to ? 0 : nodes[i].Rise);
                if (i == to) break;
            }
            //  A part of only two corners joined by an arc gets the arc's
            //  midpoint as a third corner, the arc split into two halves.
            if (pts.Count == 2 && Math.Abs(rises[0]) > 1e-9)
            {
                PathCurve arc = new(pts[0], pts[1], rises[0]);
                double length = arc.Length;
                Vec2 mid = arc.PointAt(length / 2);
                pts.Insert(1, mid);
                rises[0] = PathCurve.RiseThrough(pts[0], mid, arc.PointAt(length / 4));
                rises.Insert(1, PathCurve.RiseThrough(mid, pts[2], arc.PointAt(length * 3 / 4)));
            }
            // Rises are dropped entirely when every edge is straight, matching the Piece
            // convention of null for all straight.
            return new Piece(pts, rises.Any(x => Math.Abs(x) > 1e-9) ? rises.ToArray() : null);
        }
        // Each part runs forward from one crossing to the other, so together the two parts cover
        // every node once.
        Piece one = Part(crossings[0], crossings[1]), two = Part(crossings[1], crossings[0]);

        //  A cut that only touches the outline leaves a part with no area.
        foreach (Piece p in new[] { one, two })
            if ((p.Corners.Count < 3 && (p.Rises is null || p.Corners.Count < 2)) || Math.Abs(ArcOutline.SignedArea(p.Corners, p.Rises)) < 1e-6)
                throw new CommandException("The line only touches the outline: a part would have no area.");

        //  The part left of the line first, then the rest.
        PathCurve first = new(one.Corners[0], one.Corners[1 % one.Corners.Count], one.Rises?[0] ?? 0);
        // The side is taken from the first edge's midpoint, which lies on the outline and not on
        // the cut line.
        return Side(first.PointAt(first.Length / 2)) > 0 ? (one, two) : (two, one);
    }
}
