using Zensaren.Geometry;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// The weighted straight skeleton of a counter-clockwise outline: every edge moves inward at its own
/// weight (run per unit of height; 0 keeps it in place), and the height at which its wavefront
/// passes a point is the roof's height there. Worked out by following the wavefront from event to
/// event: an edge shrinking to nothing, a reflex corner running into an edge, or a front closing.
/// </summary>
public static class WeightedSkeleton
{
    const double Eps = 1e-9;

    sealed class Corner
    {
        public Vec2 At, Velocity;
        public int Node, Before, After;
        public Corner Prev = null!, Next = null!;
    }

    /// <summary>
    /// The face each edge sweeps, as a ring from the edge's start and end up over the skeleton and
    /// back, with the height as Z; one ring per edge, in the outline's order.
    /// </summary>
    public static List<List<Vec3>> Faces(IReadOnlyList<Vec2> outline, IReadOnlyList<double> weights)
    {
        int n = outline.Count;
        var dir = new Vec2[n];
        var normal = new Vec2[n];
        for (int i = 0; i < n; i++)
        {
            dir[i] = (outline[(i + 1) % n] - outline[i]).Normalized();
            normal[i] = dir[i].Perp;
        }
        double W(int e) => e < weights.Count ? weights[e] : 1;
        var nodes = new List<Vec3>();
        var arcs = new List<(int From, int To, int Before, int After)>();
        int Node(Vec2 p, double z) { nodes.Add(p.At(z)); return nodes.Count - 1; }
        double time = 0;

        Vec2 Velocity(int a, int b)
        {
            double det = Vec2.Cross(normal[a], normal[b]);
            if (Math.Abs(det) > 1e-12)
                return new Vec2((W(a) * normal[b].Y - W(b) * normal[a].Y) / det, (normal[a].X * W(b) - normal[b].X * W(a)) / det);
            // In line: the two move on together; head on: the fronts have met and it stays.
            return Vec2.Dot(normal[a], normal[b]) > 0 ? normal[a] * ((W(a) + W(b)) / 2) : new Vec2(0, 0);
        }
        Corner Make(Vec2 at, int node, int before, int after) =>
            new() { At = at, Node = node, Before = before, After = after, Velocity = Velocity(before, after) };
        void End(Corner c, int node) => arcs.Add((c.Node, node, c.Before, c.After));

        var fronts = new List<Corner>();
        var corners = Enumerable.Range(0, n).Select(i => Make(outline[i], Node(outline[i], 0), (i + n - 1) % n, i)).ToList();
        for (int i = 0; i < n; i++) { corners[i].Next = corners[(i + 1) % n]; corners[i].Prev = corners[(i + n - 1) % n]; }
        if (n >= 3) fronts.Add(corners[0]);

        static List<Corner> Ring(Corner start)
        {
            var ring = new List<Corner> { start };
            for (var c = start.Next; c != start && ring.Count < 100000; c = c.Next) ring.Add(c);
            return ring;
        }
        // A front of two corners has closed: both end where they stand, joined by the ridge between.
        void Close(List<Corner> ring)
        {
            var ends = ring.Select(c => { int k = Node(c.At, time); End(c, k); return k; }).ToList();
            if (ring.Count == 2) arcs.Add((ends[0], ends[1], ring[0].Before, ring[0].After));
        }

        for (int guard = 0; fronts.Count > 0 && guard < 20 * n * n + 100; guard++)
        {
            // The earliest event of every front: an edge shrinking to nothing first, then a reflex
            // corner reaching an edge it faces.
            double best = double.PositiveInfinity;
            Corner? shrink = null, split = null, hit = null;
            foreach (var start in fronts)
            {
                var ring = Ring(start);
                foreach (var u in ring)
                {
                    int e = u.After;
                    double length = Vec2.Dot(u.Next.At - u.At, dir[e]), rate = Vec2.Dot(u.Next.Velocity - u.Velocity, dir[e]);
                    double t = length <= Eps ? time : rate < -Eps ? time + length / -rate : double.PositiveInfinity;
                    if (t < best - Eps) { best = t; shrink = u; split = null; }
                }
                foreach (var v in ring.Where(v => Vec2.Cross(dir[v.Before], dir[v.After]) < -Eps))
                    foreach (var s in ring)
                    {
                        int e = s.After;
                        if (s == v || s.Next == v || e == v.Before || e == v.After) continue;
                        double closing = W(e) - Vec2.Dot(v.Velocity, normal[e]);
                        if (closing <= Eps) continue;
                        double dt = (Vec2.Dot(v.At - outline[e], normal[e]) - W(e) * time) / closing;
                        if (dt < -Eps) continue;
                        dt = Math.Max(0, dt);
                        var x = v.At + v.Velocity * dt;
                        if (Vec2.Dot(x - (s.At + s.Velocity * dt), dir[e]) < -Eps
                            || Vec2.Dot(x - (s.Next.At + s.Next.Velocity * dt), dir[e]) > Eps) continue;
                        if (time + dt < best - Eps) { best = time + dt; shrink = null; split = v; hit = s; }
                    }
            }
            if (double.IsPositiveInfinity(best)) break;
            foreach (var start in fronts)
                foreach (var c in Ring(start)) c.At += c.Velocity * (best - time);
            time = best;
            if (shrink is not null)
            {
                var (u, v) = (shrink, shrink.Next);
                int k = Node(u.At, time);
                End(u, k); End(v, k);
                var x = Make(u.At, k, u.Before, v.After);
                fronts.Remove(fronts.First(f => Ring(f).Contains(u)));
                if (v.Next == u) continue;  // a front of two corners shrinks away altogether
                x.Prev = u.Prev; x.Next = v.Next; u.Prev.Next = x; v.Next.Prev = x;
                Settle(x);
            }
            else if (split is not null && hit is not null)
            {
                var v = split;
                int k = Node(v.At, time);
                End(v, k);
                fronts.Remove(fronts.First(f => Ring(f).Contains(v)));
                // One front keeps the edge's far part with the corner's incoming edge, the other its
                // near part with the corner's outgoing edge.
                var x1 = Make(v.At, k, v.Before, hit.After);
                var x2 = Make(v.At, k, hit.After, v.After);
                var (before, after, far) = (v.Prev, v.Next, hit.Next);
                before.Next = x1; x1.Prev = before; x1.Next = far; far.Prev = x1;
                hit.Next = x2; x2.Prev = hit; x2.Next = after; after.Prev = x2;
                Settle(x1); Settle(x2);
            }
        }
        foreach (var start in fronts) Close(Ring(start));

        void Settle(Corner c)
        {
            var ring = Ring(c);
            if (ring.Count <= 2) Close(ring); else fronts.Add(c);
        }

        // Each face: its edge, then up the arcs it has on its left, and down those on its right.
        var faces = new List<List<Vec3>>();
        for (int e = 0; e < n; e++)
        {
            var step = new Dictionary<int, int>();
            foreach (var (from, to, before, after) in arcs)
            {
                if (before == e) step.TryAdd(from, to);
                if (after == e) step.TryAdd(to, from);
            }
            int first = e, at = (e + 1) % n;
            var face = new List<Vec3> { nodes[first] };
            for (int k = 0; at != first && k <= nodes.Count; k++)
            {
                face.Add(nodes[at]);
                if (!step.TryGetValue(at, out at)) break;
            }
            faces.Add(face);
        }
        return faces;
    }
}
