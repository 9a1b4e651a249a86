using System.Collections.Concurrent;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// The still body — a part's foreign neighbours, as surfaces to sit on or hang from.
/// A producer is a pure function of <c>(element, model revision)</c>, so each
/// neighbour's sampled body is one Build away and one cache apart — rebuilt only when
/// the model has moved past its ref. The sampler here is the change-detection nerve:
/// the cache discards the instant the model revision ticks.
public static class BodySampler
{
    /// <summary>One sampled triangle, outward normal taken as read; the cheap
    /// horizontal extent precomputed for the rays that ask which triangles could at
    /// all answer a question about a given point.</summary>
    public sealed record Tri(Vec3 A, Vec3 B, Vec3 C, double X0, double X1, double Y0, double Y1, bool Down)
    {
        public bool Up => !Down;
    }

    private static readonly RevisionCache<List<Tri>> Cache = new();
    private static readonly RevisionCache<List<Tri>> Uncut = new();

    /// The still answer and how many times it was actually computed, per target.
    /// A proposal that only re-ran because its <em>own</em> ref moved is the
    /// per-element-ref bug: its target did not change and its body must not be
    /// recomputed. Counting here makes that contract testable against the engine.
    private static readonly ConcurrentDictionary<string, int> Computed = new();

    /// How many times this target's still answer was computed, across this process.
    public static int Reads(string targetId) => Computed.TryGetValue(targetId, out var n) ? n : 0;

    [ThreadStatic] static List<string>? _building;
    /// Ids closed at their own origin on the current walk: a body they resest on may
    /// answer, but must not resest on it.
    [ThreadStatic] static HashSet<string>? _closed;

    public sealed record Sampled(List<Tri> Tris, IReadOnlyList<string> Cycle, bool Closed)
    {
        public bool InCycle => Closed || Cycle.Count > 0;

        /// The bodies the triangles above were read from — the processor's own ledger,
        /// entity for entity, in the walk's order. What was actually read is what is
        /// acknowledged to the scene: derived here once, rather than re-walked off to
        /// the side where different criteria could quietly choose a different set.
        public IReadOnlyList<(Zensaren.Model.Entity Target, List<Tri> Tris)> PerTarget { get; init; }
            = System.Array.Empty<(Zensaren.Model.Entity, List<Tri>)>();
    }

    public static Sampled Sample(
        Entity element, IEnumerable<Entity> targets, IModelView m, IServices services, bool uncut = false)
    {
        _building ??= [];
        _closed ??= [];
        // Re-entering an element already being built on this thread is a cycle. It answers empty
        // and closed instead of recursing.
        if (_building.Contains(element.Id))
        {
            return new Sampled([], [element.Id], true);
        }

        var tris = new List<Tri>();
        var cycle = new List<string>();
        var per = new List<(Entity Target, List<Tri> Tris)>();
        _building.Add(element.Id);
        try
        {
            foreach (var target in targets)
            {
                if (target.Id == element.Id)
                {
                    continue;
                }
                // A target that is further up this thread's walk is not sampled. It is marked
                // closed, so that frame can see on its own return that it rests on itself.
                if (_building.Contains(target.Id))
                {
                    _closed.Add(target.Id);
                    cycle.Add(target.Id);
                    continue;
                }
                var body = TrianglesOf(target, m, services, uncut);
                tris.AddRange(body);
                per.Add((target, body));
            }
        }
        finally
        {
            // The element is removed from the end of the list. This relies on Sample calls nesting
            // strictly, each adding and removing its own id last.
            _building.RemoveAt(_building.Count - 1);
        }

        // Remove both tests and clears the mark, so a closed flag is consumed by exactly the frame
        // it names.
        if (!_closed.Remove(element.Id))
        {
            return new Sampled(tris, cycle, false) { PerTarget = per };
        }

        /// A body that rests on itself has no contact with the world — the staircase
        /// treads show it: each tread's sockets close on the opening in the floor
        /// above it, and a closed ring of those is the staircase itself, one body in
        /// its own upright stance. Its reading is the available zero: nothing lands
        /// on a body before the body exists, and overlapping nothing is not
        /// overlapping.
        return new Sampled([], cycle, true);
    }

    /// True while this thread is building <paramref name="id"/>'s own body — the re-entrancy
    /// that would otherwise run a producer around its own cut.
    public static bool Building(string id) => _building?.Contains(id) ?? false;

    /// Uncut: a cutter's run bounds are made here, at the raw body the genesis hands it —
    /// cutting a cutter would invent edges it never produces, disagreeing with a run the
    /// path point cuts to.
    public static List<Tri> TrianglesOf(Entity t, IModelView m, IServices services, bool uncut = false) =>
        uncut ? Uncut.Get(t, m, v => Triangles(t, v, new WithoutCuts(services))) : Cache.Get(t, m, v => Triangles(t, v, services));

    private static List<Tri> Triangles(Entity t, IModelView m, IServices services)
    {
        // The counter is bumped on every real build, including a producer that yields nothing.
        // Cache hits never reach here.
        Computed.AddOrUpdate(t.Id, 1, (_, n) => n + 1);
        var producer = StoredBodies.Has(t)
            ? new GeometryProducer(StoredBodies.Geometry)
            : services.Get<IGeometryProducers>()?.Geometry(t.Class);
        var tris = new List<Tri>();
        var parts = producer?.Invoke(t, m, services)?.Parts ?? [];
        foreach (var p in parts)
        foreach (var (a, b, c) in Measure.Triangles(p.Solid))
        {
            var (v0, v1, v2) = (p.Solid.Vertices[a], p.Solid.Vertices[b], p.Solid.Vertices[c]);
            var n = Vec3.Cross(v1 - v0, v2 - v0);
            // A triangle whose normal has no vertical part is a wall. It can never answer a height
            // query, so it is dropped.
            if (System.Math.Abs(n.Z) < 1e-12)
            {
                continue;
            }
            // The normal's Z sign decides the facing: a negative Z means the triangle faces down
            // and can be hung from.
            tris.Add(Of(v0, v1, v2, n.Z < 0));
        }
        return tris;
    }

    public static Tri Of(Vec3 p, Vec3 q, Vec3 r, bool down) =>
        new(p, q, r, System.Math.Min(p.X, System.Math.Min(q.X, r.X)), System.Math.Max(p.X, System.Math.Max(q.X, r.X)),
            System.Math.Min(p.Y, System.Math.Min(q.Y, r.Y)), System.Math.Max(p.Y, System.Math.Max(q.Y, r.Y)), down);

    /// The height of a horizontal triangle over a point, or nothing off it: the plane
    /// through the three corners, evaluated at the ground.
    public static double? ZAt(Tri t, Vec2 p)
    {
        var u = t.B.Xy - t.A.Xy;
        var v = t.C.Xy - t.A.Xy;
        var det = Vec2.Cross(u, v);
        // The projected area is near zero here, so the triangle's barycentric coordinates cannot
        // be solved.
        if (System.Math.Abs(det) < 1e-14)
        {
            return null; // vertical: the ground meets no more of it than an edge
        }
        var w = p - t.A.Xy;
        var b = Vec2.Cross(w, v) / det;
        var c = Vec2.Cross(u, w) / det;
        // The 1e-9 slack keeps points on a shared edge counted in, so no gap opens between
        // neighbouring triangles.
        if (b < -1e-9 || c < -1e-9 || b + c > 1 + 1e-9)
        {
            return null;
        }
        return t.A.Z + b * (t.B.Z - t.A.Z) + c * (t.C.Z - t.A.Z);
    }

    /// What is over <paramref name="p"/> above the given height: the lowest horizontal
    /// under-facing triangle overlapping it.
    public static double? UnderAt(IEnumerable<Tri> tris, Vec2 p, double above)
    {
        var best = double.PositiveInfinity;
        foreach (var t in tris)
        {
            if (!t.Down || p.X < t.X0 || p.X > t.X1 || p.Y < t.Y0 || p.Y > t.Y1)
            {
                continue;
            }
            // Only faces strictly above `above` by more than 1e-6 count, so a face at the query
            // height itself is not reported.
            if (ZAt(t, p) is { } z && z > above + 1e-6 && z < best) { best = z; }
        }
        return double.IsPositiveInfinity(best) ? null : best;
    }

    /// The top — what sits over whatever stands there, floors, treads and ledges alike.
    public static double? OverAt(IEnumerable<Tri> tris, Vec2 p, double below)
    {
        var best = double.NegativeInfinity;
        foreach (var t in tris)
        {
            if (!t.Up || p.X < t.X0 || p.X > t.X1 || p.Y < t.Y0 || p.Y > t.Y1)
            {
                continue;
            }
            // The mirror of UnderAt: only faces lower than `below` by more than 1e-6 count, and
            // the highest of them wins.
            if (ZAt(t, p) is { } z && z < below - 1e-6 && z > best) { best = z; }
        }
        return double.IsNegativeInfinity(best) ? null : best;
    }

    /// A body's reading of its free area at each of <paramref name="points"/>: what is over
    /// it when the body stands on it — <c>true</c> — and what is under it when the body
    /// hangs from it — <c>false</c>. The near set is scanned from the cloud this function
    /// is handed, not read from the sampler: the sampler caches a body against the model
    /// revision, and a body that moves within a revision of its own — which is every
    /// proposal the answer is for — must be read from its own world.
    public static double?[] Area(IReadOnlyList<Tri> tris, IReadOnlyList<Vec2> points, double above, bool top)
    {
        if (points.Count == 0)
        {
            return System.Array.Empty<double?>();
        }
        // The triangles are pre-filtered once to the points' padded bounding box, instead of each
        // point scanning every triangle.
        var x0 = points.Min(p => p.X) - 1e-6;
        var x1 = points.Max(p => p.X) + 1e-6;
        var y0 = points.Min(p => p.Y) - 1e-6;
        var y1 = points.Max(p => p.Y) + 1e-6;
        var near = tris.Where(t => t.Down == top && t.X1 >= x0 && t.X0 <= x1 && t.Y1 >= y0 && t.Y0 <= y1).ToList();
        // The same height is the lower bound for a top reading and the upper bound for a hanging
        // one.
        return points.Select(p => top ? UnderAt(near, p, above) : OverAt(near, p, below: above)).ToArray();
    }

    /// The top of a slot along a line: the highest horizontal face under the round that can
    /// be on the ball at all — the one that hangs off it higher is the tile above, which the
    /// ball passes through rather than rests on. <c>null</c> where nothing is over the line
    /// this close; the caller settles there or not at all, on its own token.
    public static List<(double S, double Z)>? Underside(List<Tri> tris, Vec2 a, Vec2 dir, double length, double baseZ, double height) => Along(tris, a, dir, length, baseZ, height, true);

    /// The bottom of a slot along a line: the lowest horizontal face over the round whose
    /// undercut holds it — the one that stands up off it lower is the tile below, which the
    /// ball passes under rather than rests on.
    public static List<(double S, double Z)>? Overside(List<Tri> tris, Vec2 a, Vec2 dir, double length, double baseZ, double height) => Along(tris, a, dir, length, baseZ, height, false);

    private static List<(double S, double Z)>? Along(List<Tri> tris, Vec2 a, Vec2 dir, double L, double baseZ, double H, bool top)
    {
        if (L < 1e-6)
        {
            return null;
        }
        var b = a + dir * L;
        // Only triangles facing the queried way whose extent overlaps the line's bounding box,
        // padded by 1e-6, are kept for the many At calls.
        var near = tris.Where(t => t.Down == top && t.X1 >= System.Math.Min(a.X, b.X) - 1e-6 && t.X0 <= System.Math.Max(a.X, b.X) + 1e-6 && t.Y1 >= System.Math.Min(a.Y, b.Y) - 1e-6 && t.Y0 <= System.Math.Max(a.Y, b.Y) + 1e-6).ToList();
        if (near.Count == 0)
        {
            return null;
        }
        // Heights returned are relative to baseZ, so own is measured from the slot's base as well.
        var own = top ? H : 0d;
        double? At(double u)
        {
            var q = a + dir * u;
            return top ? UnderAt(near, q, above: baseZ) - baseZ : OverAt(near, q, below: baseZ + H) - baseZ;
        }
        // The sample spacing is L/200, held between 0.02 and 0.1. For example, L = 3 gives 0.02
        // and 61 samples, and L = 50 gives 0.1 and 501 samples.
        var step = System.Math.Clamp(L / 200d, 0.02, 0.1);
        var n = System.Math.Max(1, (int)System.Math.Ceiling(L / step - 1e-9));
        var raw = new List<(double S, double Z)>();
        for (int i = 0; i <= n; i += 1)
        {
            // The last sample is capped at L, so the profile always ends exactly at the far point
            // even when L is not a whole number of steps.
            var s = System.Math.Min(L, i * step);
            // Where nothing answers, the height is own: H for a top slot and 0 for a bottom one,
            // so empty air reads as the slot's own limit.
            raw.Add((s, At(s) ?? own));
        }
        var pts = new List<(double S, double Z)> { raw[0] };
        for (int i = 1; i < raw.Count; i += 1)
        {
            var (sL, zL) = raw[i - 1];
            var (sR, zR) = raw[i];
            // Neighbouring samples closer than max(0.1, 2.5·step) count as one continuous surface.
            // For example, with step 0.05 the limit is 0.125, so a 0.2 rise between samples is
            // refined as a step.
            if (System.Math.Abs(zR - zL) <= System.Math.Max(0.1, 2.5 * step))
            {
                pts.Add(raw[i]);
                continue;
            }
            double lo = sL, hi = sR;
            (double s, double z) from = (sL, zL), to = (sR, zR);
            // The step edge is found by bisection: at most 12 halvings, stopping once the bracket
            // is under 0.001. Each midpoint moves whichever side its height is nearer to.
            for (int k = 0; k < 12 && hi - lo > 0.001; k += 1)
            {
                var m = (lo + hi) / 2;
                var zm = At(m) ?? own;
                if (System.Math.Abs(zm - from.z) <= System.Math.Abs(zm - to.z)) { from = (m, zm); lo = m; } else { to = (m, zm); hi = m; }
            }
            // The step is written as two points at the same S, the height before and the height
            // after, followed by the far sample itself.
            var edge = (lo + hi) / 2;
            pts.Add((edge, from.z));
            pts.Add((edge, to.z));
            pts.Add(raw[i]);
        }
        // A profile that never leaves own never met a face, and the caller is told null instead of
        // being given a flat line.
        if (pts.All(p => System.Math.Abs(p.Z - own) < 1e-6))
        {
            return null; // the slot never meets it — air, and the caller says so
        }
        return Simplify(pts);
    }

    /// Fewer points over the same shape: collinear and near-collinear runs are dropped.
    public static List<(double S, double Z)> Simplify(List<(double S, double Z)> p)
    {
        var o = new List<(double S, double Z)>();
        foreach (var pt in p)
        {
            // Exact repeats are skipped, but two points at the same S with different Z are kept,
            // since they form a step edge.
            if (o.Count > 0 && System.Math.Abs(o[^1].S - pt.S) < 1e-9 && System.Math.Abs(o[^1].Z - pt.Z) < 1e-9)
            {
                continue;
            }
            // A middle point lying within 5e-4 of the segment from its neighbour to the new point
            // is dropped. This repeats until the bend is real.
            while (o.Count >= 2 && Deviation(o[^2], o[^1], pt) < 5e-4)
            {
                o.RemoveAt(o.Count - 1);
            }
            o.Add(pt);
        }
        return o;
    }

    private static double Deviation((double S, double Z) a, (double S, double Z) b, (double S, double Z) c)
    {
        var (dx, dz) = (c.S - a.S, c.Z - a.Z);
        var len2 = dx * dx + dz * dz;
        if (len2 < 1e-18)
        {
            // When the outer points coincide, the distance is measured to that point alone.
            return System.Math.Sqrt((b.S - a.S) * (b.S - a.S) + (b.Z - a.Z) * (b.Z - a.Z));
        }
        // The projection is clamped to the segment, so a point beyond either end is measured to
        // the nearer end and not to the infinite line.
        var u = System.Math.Clamp(((b.S - a.S) * dx + (b.Z - a.Z) * dz) / len2, 0, 1);
        var (ex, ez) = (a.S + dx * u - b.S, a.Z + dz * u - b.Z);
        return System.Math.Sqrt(ex * ex + ez * ez);
    }

    /// The two profiles into the one the engine offers: at every parameter it
    /// contains, the lesser of the two heights. Crossings are split, so the merge
    /// keeps them.
    public static List<(double S, double Z)> Merge(List<(double S, double Z)> a, List<(double S, double Z)> b)
    {
        var us = new SortedSet<double>(a.Select(p => p.S).Concat(b.Select(p => p.S)));
        for (int i = 0; i + 1 < a.Count; i += 1)
        {
            for (int j = 0; j + 1 < b.Count; j += 1)
            {
                var (s0, z0) = a[i];
                var (s1, z1) = a[i + 1];
                var (t0, w0) = b[j];
                var (t1, w1) = b[j + 1];
                if (s1 - s0 < 1e-9 || t1 - t0 < 1e-9)
                {
                    continue;
                }
                var lo = System.Math.Max(s0, t0);
                var hi = System.Math.Min(s1, t1);
                if (hi - lo < 1e-9)
                {
                    continue;
                }
                var ma = (z1 - z0) / (s1 - s0);
                var mb = (w1 - w0) / (t1 - t0);
                if (System.Math.Abs(ma - mb) < 1e-12)
                {
                    // Equal slopes mean the two segments never cross inside their overlap, so no
                    // split point is added.
                    continue; // parallel: they never cross
                }
                // The crossing solves z0 + ma(s - s0) = w0 + mb(s - t0). For example, a rising 0→1
                // over [0,1] against a falling 1→0 over [0,1] gives s = 0.5.
                var s = (w0 - mb * t0 - (z0 - ma * s0)) / (ma - mb);
                // A crossing at or near either end of the overlap is already covered by an
                // endpoint of one of the profiles.
                if (s > lo + 1e-9 && s < hi - 1e-9)
                {
                    us.Add(s);
                }
            }
        }
        var pts = new List<(double S, double Z)>();
        foreach (var u in us)
        {
            // Reading just left and right of u shows a step in the lower envelope. A jump larger
            // than 1e-3 is kept as two points at the same S, so the vertical edge survives.
            var (za, zb) = (System.Math.Min(Eval(a, u - 1e-7), Eval(b, u - 1e-7)), System.Math.Min(Eval(a, u + 1e-7), Eval(b, u + 1e-7)));
            if (System.Math.Abs(za - zb) > 1e-3)
            {
                pts.Add((u, za));
                pts.Add((u, zb));
            }
            else
            {
                pts.Add((u, System.Math.Min(Eval(a, u), Eval(b, u))));
            }
        }
        return Simplify(pts);
    }

    public static double Eval(List<(double S, double Z)> p, double u)
    {
        // Outside its range a profile holds its end heights flat. This assumes p is non-empty and
        // sorted by S.
        if (u <= p[0].S)
        {
            return p[0].Z;
        }
        if (u >= p[^1].S)
        {
            return p[^1].Z;
        }
        for (int i = 0; i + 1 < p.Count; i += 1)
        {
            var (s0, z0) = p[i];
            var (s1, z1) = p[i + 1];
            // Zero-length pieces, the step edges, are skipped, so u exactly at a step takes the
            // piece that comes first.
            if (s1 - s0 < 1e-12 || u < s0 || u > s1)
            {
                continue;
            }
            return z0 + (z1 - z0) * (u - s0) / (s1 - s0);
        }
        return p[^1].Z;
    }

    /// The same services with the cutters hidden, so a body is read as its producer
    /// makes it, uncut.
    private sealed class WithoutCuts(IServices inner) : IServices
    {
        /// <summary>
        /// Only ICutters is hidden. Every other service passes through, so the producer runs
        /// exactly as before, only without cuts.
        /// </summary>
        public T? Get<T>() where T : class => typeof(T) == typeof(ICutters) ? null : inner.Get<T>();

        public IReadOnlyList<T> All<T>() where T : class =>
            typeof(T) == typeof(ICutters) ? (IReadOnlyList<T>)System.Array.Empty<T>() : inner.All<T>();
    }
}
