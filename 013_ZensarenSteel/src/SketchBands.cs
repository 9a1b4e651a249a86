using Zensaren.Geometry;

namespace Zensaren.Steel;

/// <summary>Reading a band from a drawn outline: two opposite long parallel sides, and at each end a cut across
/// them, possibly notched.</summary>
public static class SketchBands
{
    /// <summary>How close to parallel, in degrees, two of a band's sides must be.</summary>
    public const double ParallelTolerance = 0.5;

    /// <summary>
    /// Read a band from a closed outline. Its base is the pair of opposite long parallel sides whose shorter one
    /// is longest; the edges after the first of them, in outline order, make the band's end, and the edges after
    /// the second make its start.
    /// </summary>
    /// <param name="loop">The outline, not repeating its first point at the end.</param>
    /// <returns>The band and no error, or no band and a reason.</returns>
    public static (Band? Band, string? Error) Read(IReadOnlyList<Vec2> loop)
    {
        List<Vec2> pts = Clean(loop);
        if (pts.Count < 4) return (null, "The outline has fewer than four sides: it is not a band.");
        int n = pts.Count;
        Vec2 PointAt(int i) => pts[((i % n) + n) % n];
        Vec2 EdgeDirection(int i) => (PointAt(i + 1) - PointAt(i)).Normalized();
        double EdgeLength(int i) => (PointAt(i + 1) - PointAt(i)).Length;
        double sinTol = Math.Sin(0.5 * Math.PI / 180);

        // The band's base is the pair of opposite parallel sides whose shorter one is longest.
        (int A, int B, double Length)? best = null;
        for (int i = 0; i < n; i++)
            for (int j = i + 2; j < n; j++)
                if (i == 0 && j == n - 1) continue;
                else
                {
                    Vec2 u = EdgeDirection(i), w = EdgeDirection(j);
                    // Both tests must pass: the dot product below -0.9 keeps only opposite-running
                    // sides, and the cross product within sinTol keeps them within half a degree
                    // of parallel.
                    if (Vec2.Dot(u, w) > -0.9 || Math.Abs(Vec2.Cross(u, w)) > sinTol) continue;
                    double sep = Math.Abs(Vec2.Cross(u, PointAt(j) - PointAt(i)));
                    // Each base side must be longer than the gap between them, so a square or a
                    // short stub is never taken as the band's long sides.
                    if (sep < 1e-4 || EdgeLength(i) <= sep || EdgeLength(j) <= sep) continue;
                    // Overlap is measured along side i: from the later of its start and side j's
                    // end to the earlier of its end and side j's start, since j runs the opposite
                    // way.
                    double overlap = Math.Min(EdgeLength(i), Vec2.Dot(PointAt(j) - PointAt(i), u))
                        - Math.Max(0, Vec2.Dot(PointAt(j + 1) - PointAt(i), u));
                    if (overlap < sep) continue;
                    double longSide = Math.Min(EdgeLength(i), EdgeLength(j));
                    // The 1e-9 margin keeps the first pair found when two pairs tie.
                    if (best == null || longSide > best.Value.Length + 1e-9) best = (i, j, longSide);
                }
        if (best == null) return (null, "The outline has no two long parallel edges: it is not a band.");

        var (bi, bj, _) = best.Value;
        Vec2 along = EdgeDirection(bi), across = along.Perp;
        double width = Vec2.Dot(PointAt(bj) - PointAt(bi), across);
        // Flipping makes across point from the first base side towards the second, so width is
        // never negative.
        if (width < 0) { across = -across; width = -width; }
        Vec2 midPoint = PointAt(bi) + across * (width / 2);
        double SignedOffset(Vec2 p) => Vec2.Dot(p - midPoint, across);

        (BandEnd? End, string? Error) BuildEnd(List<int> edges, bool far)
        {
            if (edges.Count == 0) return (null, "An end of the outline has no edge across it: it is not a band.");
            // An edge spans the middle line when its ends lie on opposite sides or one touches it;
            // the second test drops edges lying along the line, which would divide by zero below.
            bool IsSpanningEdge(int k) => SignedOffset(PointAt(k)) * SignedOffset(PointAt(k + 1)) <= 1e-12 && Math.Abs(SignedOffset(PointAt(k)) - SignedOffset(PointAt(k + 1))) > 1e-9;
            var crossings = edges.Where(IsSpanningEdge).ToList();
            if (crossings.Count != 1) return (null, "An end of the outline is not one cut across the band.");
            int cut = crossings[0];
            Vec2 a = PointAt(cut), b = PointAt(cut + 1);
            // Fraction along the cut where the signed offset reaches zero; offsets of 3 and -1
            // give t = 0.75.
            double t = SignedOffset(a) / (SignedOffset(a) - SignedOffset(b));
            Vec2 at = a + (b - a) * t;
            Vec2 normal = (b - a).Normalized().Perp;
            Vec2 outward = far ? along : -along;
            if (Vec2.Dot(normal, outward) < 0) normal = -normal;  // out of the band
            // The cut's normal must lie within 80 degrees of the band's run, or the end is
            // rejected.
            if (Vec2.Dot(normal, outward) < Math.Sin(10 * Math.PI / 180))
                return (null, "An end's cut runs nearly along the band.");
            // The run holds the cut, which crosses the band's middle line, and on either side of it at most one
            // notch of two edges: a floor running along the band and a square step across it.
            bool Parallel(int k) => Math.Abs(Vec2.Cross(EdgeDirection(k), along)) <= sinTol;
            var copes = new List<SketchCope>();
            int cutIdx = edges.IndexOf(cut);
            foreach (var notch in new[] { edges.Take(cutIdx).ToList(), edges.Skip(cutIdx + 1).ToList() })
            {
                if (notch.Count == 0) continue;
                if (notch.Count != 2) return (null, "An end of the outline is neither a cut nor a cut with a cope.");
                // If no edge is parallel, floor falls to 0 and the count test below rejects the
                // notch.
                int floor = notch.FirstOrDefault(Parallel);
                int stair = notch.FirstOrDefault(k => k != floor);
                if (notch.Count(Parallel) != 1 || Math.Abs(Vec2.Dot(EdgeDirection(stair), along)) > Math.Sin(1 * Math.PI / 180))
                    return (null, "A notch at an end of the outline is not square: a cope steps in square and runs along the band.");
                // The corner where the step meets the floor.
                Vec2 inner = notch[0] == stair ? PointAt(stair + 1) : PointAt(floor + 1);
                // The depth runs across the band from the floor to the face on its side; the length runs along
                // the band from the corner to the cut.
                bool plus = SignedOffset(PointAt(floor)) > 0;
                // With width 10 and the floor 3 from the middle line, the notch cuts 2 in from the
                // face.
                double depth = width / 2 - Math.Abs(SignedOffset(PointAt(floor)));
                double length = Math.Abs(Vec2.Dot(inner - at, along));
                if (depth <= 1e-4 || length <= 1e-4)
                    return (null, "A notch at an end of the outline has no size.");
                copes.Add(new SketchCope(plus, length, depth));
            }
            return (new BandEnd(at, normal, copes), null);
        }

        // The edges strictly between the two base sides, in outline order: after the first, the band's end; after
        // the second, its start.
        var (onActiveBase, h) = BuildEnd(Enumerable.Range(bi + 1, (bj - bi - 1 + n) % n).Select(k => k % n).ToList(), far: true);
        if (onActiveBase == null) return (null, h);
        var (onFollowerBase, h2) = BuildEnd(Enumerable.Range(bj + 1, (bi - bj - 1 + n) % n).Select(k => k % n).ToList(), far: false);
        if (onFollowerBase == null) return (null, h2);
        // The ends must sit at least half a width apart along the run, so the start end is behind
        // the end end.
        if (Vec2.Dot(onActiveBase.At - onFollowerBase.At, along) < width / 2)
            return (null, "The outline is wider than it is long: it is not a band.");
        return (new Band(onFollowerBase, onActiveBase, width, across), null);
    }

    /// <summary>The outline with a repeated closing point, and any repeated point or point on a straight run,
    /// removed.</summary>
    private static List<Vec2> Clean(IReadOnlyList<Vec2> loop)
    {
        var pts = loop.ToList();
        // A closing point equal to the first is dropped so the loop has no zero-length edge.
        if (pts.Count > 1 && (pts[0] - pts[^1]).Length < 1e-6) pts.RemoveAt(pts.Count - 1);
        bool again = true;
        while (again && pts.Count >= 3)
        {
            again = false;
            for (int i = 0; i < pts.Count && pts.Count >= 3; i++)
            {
                Vec2 a = pts[(i - 1 + pts.Count) % pts.Count], b = pts[i], c = pts[(i + 1) % pts.Count];
                bool doubled = (b - a).Length < 1e-6;  // a point repeated in the loop
                bool folded = Math.Abs(Vec2.Cross((b - a).Normalized(), (c - b).Normalized())) < 1e-7 && Vec2.Dot(b - a, c - b) > 0;  // a point on a straight run
                // Restarting after each removal lets the new neighbours be checked again, since
                // removing one point can leave another on a straight run.
                if (doubled || folded) { pts.RemoveAt(i); again = true; break; }
            }
        }
        return pts;
    }
}
