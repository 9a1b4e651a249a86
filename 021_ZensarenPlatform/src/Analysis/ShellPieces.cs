/*
 * Breaks a polygon outline into convex pieces and then refines them. Pieces runs the pipeline:
 * ConvexPieces cuts the outline at reflex vertices, preferring the direction of a nearby guide
 * line. Split then recuts every piece along each line, and each point cuts its piece along
 * `through`. Finally each hole is decomposed with ConvexPieces, subtracted with Minus, and slivers
 * are dropped by Width. Clean normalizes every intermediate polygon, and all members are static
 * with no shared state.
 */
using Zensaren.Geometry;
namespace Zensaren.Platform.Analysis;

/// <summary>Splits an outline into simple convex polygons along cut lines and points,
/// minus convex holes.</summary>
public static class ShellPieces
{
    private const double Eps = 1e-9;

    /// <summary>
    /// Expects counter-clockwise order; only a vertex whose normalized turn is below -1e-7 fails
    /// the test, so collinear and zero-length edges count as convex.
    /// </summary>
    public static bool Convex(IReadOnlyList<Vec2> ccw)
    {
        for (var i = 0; i < ccw.Count; i++)
            if (Turn(ccw[(i - 1 + ccw.Count) % ccw.Count], ccw[i], ccw[(i + 1) % ccw.Count]) < -1e-7)
                return false;
        return true;
    }

    /// <summary>
    /// Returns the sine of the turn from edge ab to edge bc, which is positive for a left turn;
    /// e.g. a=(0,0), b=(1,0), c=(1,1) gives cross((1,0),(0,1))/(1·1) = 1.
    /// </summary>
    private static double Turn(Vec2 a, Vec2 b, Vec2 c)
    {
        var u = b - a;
        var v = c - b;
        var la = u.Length;
        var lb = v.Length;
        // A degenerate edge yields 0, so repeated points read as straight rather than reflex.
        return la < Eps || lb < Eps ? 0 : Vec2.Cross(u, v) / (la * lb);
    }

    /// <summary>Removes near-duplicate points and collinear spikes.</summary>
    public static List<Vec2> Clean(IEnumerable<Vec2> poly)
    {
        var c = new List<Vec2>();
        foreach (var p in poly)
            if (c.Count == 0 || (c[^1] - p).Length > 1e-7) c.Add(p);
        while (c.Count > 1 && (c[0] - c[^1]).Length <= 1e-7) c.RemoveAt(c.Count - 1);
        var changed = true;
        while (changed && c.Count >= 3)
        {
            changed = false;
            for (var i = 0; i < c.Count && c.Count >= 3; i++)
            {
                var p = c[(i - 1 + c.Count) % c.Count];
                var b = c[i];
                var n = c[(i + 1) % c.Count];
                // Only vertices where the path continues forward (positive dot) are removed; a
                // vertex where the path doubles back has a zero turn but a negative dot and stays.
                if (Math.Abs(Turn(p, b, n)) < Eps && Vec2.Dot(b - p, n - b) > 0)
                {
                    c.RemoveAt(i);
                    changed = true;
                    // Stepping back re-examines the vertex that slid into index i; the outer loop
                    // repeats because a removal can make an earlier neighbour straight.
                    i--;
                }
            }
        }
        // Results with fewer than three points are returned unoriented; otherwise the order is
        // flipped whenever the signed area is negative.
        return c.Count < 3 ? c : Polygon2.SignedArea(c) < 0 ? [.. c.Reverse<Vec2>()] : c;
    }

    /// <summary>The convex pieces of <paramref name="poly"/> along the segment splits: for each
    /// reflex vertex, cut to the nearest subtended segment / ray hit, depth-first.</summary>
    public static List<List<Vec2>> ConvexPieces(IReadOnlyList<Vec2> poly,
        IReadOnlyList<(Vec2 A, Vec2 B)> lines)
    {
        // Works on a stack: each popped polygon is either accepted as convex or split in two at
        // its first reflex vertex. The guard caps the work at 2000 pops, and anything still
        // stacked then is not returned.
        var done = new List<List<Vec2>>();
        var stack = new Stack<List<Vec2>>();
        stack.Push(Clean(poly));
        for (var guard = 0; stack.Count > 0 && guard < 2000; guard++)
        {
            var p = stack.Pop();
            if (p.Count < 3) continue;
            var reflex = -1;
            for (var i = 0; i < p.Count && reflex < 0; i++)
                if (Turn(p[(i - 1 + p.Count) % p.Count], p[i], p[(i + 1) % p.Count]) < -1e-7) reflex = i;
            if (reflex < 0)
            {
                done.Add(p);
                continue;
            }
            var v = p[reflex];
            var prev = p[(reflex - 1 + p.Count) % p.Count];
            var next = p[(reflex + 1) % p.Count];
            // Accepts directions left of the outgoing edge and right of the incoming one. At a
            // reflex vertex this is the cone between the two extended edges, so a cut inside it
            // leaves both new angles at v no larger than 180°.
            bool InWedge(Vec2 d) => Vec2.Cross(next - v, d) >= -1e-9 && Vec2.Cross(d, prev - v) >= -1e-9;
            (Vec2 Point, int Edge, double T)? best = null;
            foreach (var ln in lines)
            {
                var a = ln.A;
                var b = ln.B;
                // Only guide lines passing within 0.02 of the reflex vertex steer the cut; both
                // orientations of each line are tried and the nearest boundary hit wins.
                if (Polyline2.SegmentDistance(v, a, b) > 0.02) continue;
                var sd = (b - a).Length;
                if (sd < Eps) continue;
                var t = (b - a).Normalized();
                foreach (var cand in new[] { t, -t })
                    if (InWedge(cand))
                    {
                        var r = Ray(p, reflex, cand);
                        if (r != null && (best == null || r.Value.T < best.Value.T)) best = r;
                    }
            }
            // Without a usable guide line, the cut extends the incoming edge forward or the
            // outgoing edge backward, both of which lie on the wedge boundary.
            if (best == null)
                foreach (var t in new[] { (v - prev).Normalized(), (v - next).Normalized() })
                {
                    var r = Ray(p, reflex, t);
                    if (r != null && (best == null || r.Value.T < best.Value.T)) best = r;
                }
            // No hit means the polygon is kept whole even though it is not convex.
            if (best == null) { done.Add(p); continue; }
            var stop = best.Value;
            // a1 runs from v forward to the start of the hit edge and then to the hit point; a2
            // runs from the hit point forward back to v. Together they share the cut segment.
            var a1 = new List<Vec2> { v };
            for (var i = (reflex + 1) % p.Count;; i = (i + 1) % p.Count) { a1.Add(p[i]); if (i == stop.Edge) break; }
            a1.Add(stop.Point);
            var a2 = new List<Vec2> { stop.Point };
            for (var i = (stop.Edge + 1) % p.Count;; i = (i + 1) % p.Count) { a2.Add(p[i]); if (i == reflex) break; }
            a1 = Clean(a1);
            var b2 = Clean(a2);
            // A degenerate half would recur forever, so the parent is accepted unsplit instead.
            if (a1.Count < 3 || b2.Count < 3
                || Math.Abs(Polygon2.SignedArea(a1)) < Eps
                || Math.Abs(Polygon2.SignedArea(b2)) < Eps)
            {
                done.Add(p);
                continue;
            }
            stack.Push(a1);
            stack.Push(b2);
        }
        return done;
    }

    /// <summary>
    /// Solves v + d·t = a + s·u for each edge not touching vertex iv and keeps the smallest t &gt;
    /// Eps with u in [0,1]. For example, v=(0,0), d=(1,0) and edge (2,-1)→(2,1) give den=2, t=2,
    /// u=0.5, hit (2,0). Near-parallel edges are skipped.
    /// </summary>
    private static (Vec2 Point, int Edge, double T)? Ray(IReadOnlyList<Vec2> p, int iv, Vec2 d)
    {
        var v = p[iv];
        (Vec2 Point, int Edge, double T)? best = null;
        for (var e = 0; e < p.Count; e++)
        {
            var e2 = (e + 1) % p.Count;
            if (e == iv || e2 == iv) continue;
            var a = p[e];
            var b = p[e2];
            var s = b - a;
            var den = Vec2.Cross(d, s);
            if (Math.Abs(den) < 1e-14) continue;
            var t = Vec2.Cross(a - v, s) / den;
            var u = Vec2.Cross(a - v, d) / den;
            if (t > Eps && u >= -1e-9 && u <= 1 + 1e-9 && (best == null || t < best.Value.T))
                best = (v + d * t, e, t);
        }
        return best;
    }

    /// <summary>Distance from <paramref name="p"/> to the segment ab.</summary>
    public static double DistToSegment(Vec2 p, Vec2 a, Vec2 b)
        => Polyline2.SegmentDistance(p, a, b);

    /// <summary>Splits a convex piece along the line through <paramref name="a"/>→<paramref name="b"/>
    /// where the segment actually crosses it.</summary>
    public static IEnumerable<List<Vec2>> Split(
        List<Vec2> piece, Vec2 a, Vec2 b, double tolerance)
    {
        var d = b - a;
        var len = d.Length;
        // A segment no longer than the tolerance cannot define a cut.
        if (len <= tolerance) return [piece];
        var axis = d * (1 / len);
        var n = axis.Perp;
        double Side(Vec2 p) => Vec2.Dot(p - a, n);
        if (piece.All(p => Side(p) >= -tolerance) || piece.All(p => Side(p) <= tolerance))
            return [piece]; // the line misses this piece

        // does the segment itself reach across the piece?
        var hits = new List<double>();
        for (var i = 0; i < piece.Count; i++)
        {
            var p = piece[i];
            var q = piece[(i + 1) % piece.Count];
            var sp = Side(p);
            var sq = Side(q);
            // Precedence makes this compare the two sign tests; edges that do not change side are
            // skipped.
            if (sp < 0 == sq < 0 || Math.Abs(sp - sq) <= 1e-12) continue;
            // Each crossing is recorded as its distance along the axis from a.
            hits.Add(Vec2.Dot(p + (q - p) * (sp / (sp - sq)) - a, axis));
        }
        // The piece's chord, spanning the hits, must overlap the segment's own range [0, len] by
        // more than twice the tolerance. Hits at 1 and 5 with len 3 overlap by 2; once accepted,
        // the cut spans the whole piece.
        if (hits.Count < 2 || Math.Min(hits.Max(), len) - Math.Max(hits.Min(), 0) <= tolerance * 2)
            return [piece];
        var left = Clean(Clip(piece, a, n, 1));
        var right = Clean(Clip(piece, a, n, -1));
        // A split that leaves a half with area at most 1e-4 is discarded.
        return left.Count < 3 || right.Count < 3
               || Math.Abs(Polygon2.SignedArea(left)) <= 1e-4
               || Math.Abs(Polygon2.SignedArea(right)) <= 1e-4
            ? [piece]
            : [left, right];
    }

    /// <summary>Keeps the part of <paramref name="poly"/> with
    /// <c>sign·dot(p − a, n) ≥ 0</c>.</summary>
    private static List<Vec2> Clip(IReadOnlyList<Vec2> poly, Vec2 a, Vec2 n, int sign)
        => Polygon2.ClipHalf(poly, p => Vec2.Dot(p - a, n) * sign, 0);

    /// <summary>A convex <paramref name="piece"/> minus the (convex) <paramref name="hole"/>:
    /// up to len(hole) convex pieces; edges that miss the piece contribute nothing.</summary>
    public static List<List<Vec2>> Minus(List<Vec2> piece, IReadOnlyList<Vec2> hole)
    {
        var h = Clean(hole);
        if (h.Count < 3 || !Overlap(piece, h)) return [piece];
        var m = h.Count;
        // Cuts start with the longest hole edge and then the edge pointing most nearly opposite
        // it; the remaining edges follow in ring order from the first.
        var first = Enumerable.Range(0, m)
            .MaxBy(i => (h[(i + 1) % m] - h[i]).Length);
        var d0 = (h[(first + 1) % m] - h[first]).Normalized();
        var second = Enumerable.Range(0, m)
            .Where(i => i != first)
            .MinBy(i => Vec2.Dot((h[(i + 1) % m] - h[i]).Normalized(), d0));
        var order = new List<int> { first, second };
        for (var k = 1; k < m; k++)
        {
            var i = (first + k) % m;
            if (!order.Contains(i)) order.Add(i);
        }
        var pieces = new List<List<Vec2>>();
        var rest = piece;
        foreach (var i in order)
        {
            var p0 = h[i];
            var e = (h[(i + 1) % m] - p0).Normalized();
            var n = e.Perp; // CCW hole ⇒ inside is left of each edge
            // The part of what remains that lies outside this edge becomes a piece, and what
            // remains shrinks to the inside. Pieces therefore never overlap, and the final
            // remainder, the overlap with the hole, is discarded.
            var outside = Clean(Clip(rest, p0, n, -1));
            if (outside.Count >= 3 && Math.Abs(Polygon2.SignedArea(outside)) > 1e-6)
                pieces.Add(outside);
            rest = Clean(Clip(rest, p0, n, 1));
            if (rest.Count < 3) break;
        }
        return pieces;
    }

    /// <summary>Whether the convex <paramref name="q"/> actually overlaps the (convex)
    /// <paramref name="p"/> — by the separating axis theorem (touching edges do not count).</summary>
    private static bool Overlap(IReadOnlyList<Vec2> p, IReadOnlyList<Vec2> q)
    {
        bool Separates(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
        {
            for (var i = 0; i < a.Count; i++)
            {
                var s = a[i];
                var nrm = (a[(i + 1) % a.Count] - s).Normalized().Perp;
                // Every vertex of b lying on one side of this edge, within 1e-6, separates the
                // shapes, so touching counts as apart.
                if (b.All(v => Vec2.Dot(v - s, nrm) <= 1e-6)) return true;
            }
            return false;
        }
        return !Separates(p, q) && !Separates(q, p);
    }

    /// <summary>The shorter distance across a convex piece (2·area/perimeter) — small for slivers.</summary>
    public static double Width(IReadOnlyList<Vec2> p)
    {
        var perim = 0.0;
        for (var i = 0; i < p.Count; i++) perim += (p[(i + 1) % p.Count] - p[i]).Length;
        // For a 1×100 rectangle this is 200/202 ≈ 0.99, close to the thin side, while a square of
        // side s gives s/2; empty or zero-perimeter input gives 0.
        return perim > 0 ? 2 * Math.Abs(Polygon2.SignedArea(p)) / perim : 0;
    }

    /// <summary>Convex pieces of <paramref name="outline"/> split along <paramref name="lines"/>,
    /// then cut through each of <paramref name="points"/> in direction <paramref name="through"/>,
    /// minus the convex parts of <paramref name="holes"/>; pieces thinner than
    /// <paramref name="minWidth"/> are dropped.</summary>
    public static List<List<Vec2>> Pieces(IReadOnlyList<Vec2> outline,
        IReadOnlyList<(Vec2 A, Vec2 B)> lines, IReadOnlyList<Vec2> points, Vec2 through,
        IReadOnlyList<IReadOnlyList<Vec2>> holes, double tolerance, double minWidth)
    {
        var pieces = ConvexPieces(outline, lines);
        foreach (var (a, b) in lines)
        {
            var next = new List<List<Vec2>>();
            foreach (var p in pieces) next.AddRange(Split(p, a, b, tolerance));
            pieces = [.. next];
        }
        var holeTiles = holes.SelectMany(h => ConvexPieces(h, [])).ToList();
        // Stretches the cut through each point to 20000 units so it crosses any piece of smaller
        // extent; a zero `through` collapses the segment and Split then leaves the piece
        // unchanged.
        const double reach = 10000;
        foreach (var q in points)
        {
            if (holeTiles.Any(h => Polygon2.Contains(h, q))) continue;
            // Only the first piece that contains the point farther than the tolerance from its
            // boundary is cut.
            var i = pieces.FindIndex(p => Polygon2.Contains(p, q) && Boundary(p, q) > tolerance);
            if (i < 0) continue;
            var cut = Split(pieces[i], q - through * reach, q + through * reach, tolerance).ToList();
            if (cut.Count < 2) continue; // nothing to pull apart
            pieces.RemoveAt(i);
            pieces.AddRange(cut);
        }
        foreach (var h in holeTiles)
            pieces = [.. pieces.SelectMany(p => Minus(p, h))];
        return [.. pieces.Where(p => p.Count >= 3 && Width(p) >= minWidth)];
    }

    /// <summary>Distance from <paramref name="q"/> to the polygon boundary.</summary>
    public static double Boundary(IReadOnlyList<Vec2> p, Vec2 q)
    {
        var m = double.PositiveInfinity;
        for (var i = 0; i < p.Count; i++)
            m = Math.Min(m, Polyline2.SegmentDistance(q, p[i], p[(i + 1) % p.Count]));
        // With no vertices this stays positive infinity.
        return m;
    }
}
