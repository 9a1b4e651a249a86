using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>
/// Polyline offsetting, and the cleaning of a polyline before it.
/// </summary>
public static class Offsets
{
    /// <summary>The polyline without consecutive repeats, without a closing repeat, and without vertices lying straight between their neighbours.</summary>
    public static List<Vec2> Clean(IReadOnlyList<Vec2> pts, bool closed)
    {
        const double eps = 1e-9;
        var outPts = new List<Vec2>();
        foreach (var p in pts)
            if (outPts.Count == 0 || (p - outPts[^1]).Length > eps) outPts.Add(p);
        // A closed polyline given with its start repeated at the end loses that repeat.
        if (closed && outPts.Count > 1 && (outPts[^1] - outPts[0]).Length <= eps) outPts.RemoveAt(outPts.Count - 1);

        bool removed = true;
        // Stops at a triangle when closed, or two points when open, so the shape never collapses
        // further.
        while (removed && outPts.Count > (closed ? 3 : 2))
        {
            removed = false;
            var count = outPts.Count;
            // An open polyline keeps its end points; only inner vertices can be removed.
            var first = closed ? 0 : 1;
            for (int i = first; i < (closed ? count : count - 1); i++)
            {
                var prev = outPts[(i - 1 + count) % count];
                var cur = outPts[i];
                var next = outPts[(i + 1) % count];
                var d0 = (cur - prev).Normalized();
                var d1 = (next - cur).Normalized();
                // Removed only when collinear and going on in the same direction; a reversal (dot
                // below 0) is kept as a spike.
                if (Math.Abs(d0.X * d1.Y - d0.Y * d1.X) < eps && Vec2.Dot(d0, d1) > 0)
                {
                    outPts.RemoveAt(i);
                    removed = true;
                    // Restarts the scan after each removal because the indices have shifted.
                    break;
                }
            }
        }
        return outPts;
    }

    /// <summary>
    /// The offset direction at a vertex between two unit normals, scaled so both edges keep
    /// their distance; the second normal when the edges turn back on each other.
    /// </summary>
    private static Vec2 Mitre(Vec2 n1, Vec2 n2)
    {
        // 1 + cos of the angle between the normals; e.g. a right angle gives 1, so the mitre is n1
        // + n2, length √2.
        double l = 1 + Vec2.Dot(n1, n2);
        // Near a full reversal the mitre would grow without bound, so the second normal is used
        // instead.
        return l < 1e-6 ? n2 : (n1 + n2) * (1 / l);
    }

    /// <summary>The offset of a closed polyline, outward by <paramref name="d"/>; a counter-clockwise input grows, a clockwise one shrinks.</summary>
    public static List<Vec2> Loop(IReadOnlyList<Vec2> ccw, double d)
    {
        int n = ccw.Count;
        // The right-hand normal (e.Y, -e.X) of a counter-clockwise edge points outward.
        var normals = Enumerable.Range(0, n).Select(i => { var e = (ccw[(i + 1) % n] - ccw[i]).Normalized(); return new Vec2(e.Y, -e.X); }).ToList();
        // Each vertex takes the mitre of its incoming and outgoing edges' normals.
        return Enumerable.Range(0, n).Select(i => ccw[i] + Mitre(normals[(i - 1 + n) % n], normals[i]) * d).ToList();
    }

    /// <summary>The offset of an open polyline, <paramref name="left"/> along each segment's perpendicular (a negative value to the other side), mitred at the inner vertices.</summary>
    public static List<Vec2> Open(IReadOnlyList<Vec2> pts, double left)
    {
        int n = pts.Count;
        // Needs at least two points; with fewer n1 is empty and the ends fail.
        var n1 = Enumerable.Range(0, n - 1).Select(i => { var e = (pts[i + 1] - pts[i]).Normalized(); return e.Perp; }).ToList();
        // End points move straight along their one segment's normal, without a mitre.
        return Enumerable.Range(0, n).Select(i => pts[i] + (i == 0 ? n1[0] : i == n - 1 ? n1[^1] : Mitre(n1[i - 1], n1[i])) * left).ToList();
    }
}
