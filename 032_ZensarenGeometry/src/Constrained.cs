/*
 * Inserts required edges into an existing triangulation of plan points and returns the updated
 * triangle list. Apply maps each directed edge to its owning triangle and builds a uniform grid
 * over the triangles' bounding box that records which triangles and vertices touch each cell. It
 * then forces each constraint in turn: vertices lying on the segment split it recursively, and
 * edges crossing it are flipped from a queue until the segment appears. The diagonals those flips
 * leave behind seed a stack-driven Lawson pass that flips non-fixed edges failing the in-circle
 * test. Flip keeps the owner map and the grid in step with tris, and every later lookup depends on
 * that.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Geometry;

/// <summary>CDT constraint insertion: each required edge is split into
/// collinear sub-edges (multi-point polyline vertices) and its crossing
/// triangles are flipped via Lawson until every sub-edge exists. Grid
/// location mirrors the Delaunay walk, so a crossing march is roughly
/// O(k) cells, not O(faces).</summary>
internal static class Constrained
{
    /// <summary>
    /// Returns input itself when there are no constraints or no triangles. Otherwise it returns a
    /// new list with the same triangle count, because a flip rewrites two existing slots and never
    /// adds or removes one.
    /// </summary>
    public static List<(int, int, int)> Apply(
        IReadOnlyList<Vec3> pts, List<(int, int, int)> input,
        IReadOnlyList<(int, int)> constraints)
    {
        // Triangles are copied into mutable arrays so Flip can overwrite a slot in place; the list
        // index is the triangle id used by owner and the grid.
        var tris = input.Select(t => new[] { t.Item1, t.Item2, t.Item3 }).ToList();
        if (constraints.Count == 0 || tris.Count == 0) return input;

        // Keyed by directed edge (from, to), so the two triangles sharing an edge are found as (u,
        // v) and (v, u); a boundary edge has only one direction.
        var owner = new Dictionary<(int, int), int>();
        void Reg(int t)
        {
            var e = tris[t];
            owner[(e[0], e[1])] = t;
            owner[(e[1], e[2])] = t;
            owner[(e[2], e[0])] = t;
        }
        for (int t = 0; t < tris.Count; t++) Reg(t);

        // A scoped grid over the faces' bounding box (queries only ever
        // probe triangle vertices, which lie inside it).
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (var t in tris) foreach (var i in t)
        {
            minX = Math.Min(minX, pts[i].X); maxX = Math.Max(maxX, pts[i].X);
            minY = Math.Min(minY, pts[i].Y); maxY = Math.Max(maxY, pts[i].Y);
        }
        // Cell side is about 1.5 times the side of a square with area bounding-box area divided by
        // triangle count. For example, a 100 by 100 box with 400 triangles gives sqrt(10000/400) =
        // 5, so h = 7.5; the floors keep h positive for flat boxes.
        double h = Math.Max(Math.Sqrt(Math.Max((maxX - minX) * (maxY - minY), 1e-12)
            / Math.Max(tris.Count, 1)) * 1.5, 1e-6);
        // Continuing the example, nx = ceil(100 / 7.5) + 1 = 15, capped at 4096 per axis.
        int nx = Math.Clamp((int)Math.Ceiling((maxX - minX) / h) + 1, 1, 4096);
        int ny = Math.Clamp((int)Math.Ceiling((maxY - minY) / h) + 1, 1, 4096);
        // Dividing by nx - 1 puts the maximum coordinate exactly at index nx - 1.
        double cw = Math.Max((maxX - minX) / Math.Max(nx - 1, 1), 1e-9), ch = Math.Max((maxY - minY) / Math.Max(ny - 1, 1), 1e-9);
        int Ix(double x) => Math.Clamp((int)Math.Floor((x - minX) / cw), 0, nx - 1);
        int Iy(double y) => Math.Clamp((int)Math.Floor((y - minY) / ch), 0, ny - 1);
        // Cells are allocated lazily, and null means empty; triCells holds triangle ids and
        // pointCells holds vertex ids.
        var triCells = new List<int>[nx * ny];
        var pointCells = new List<int>[nx * ny];
        // Entries are only ever added, so a cell may list a triangle whose current shape no longer
        // reaches it; lookups read tris[t] at the time of use.
        void Cover(int t, int a, int b, int c, int d = -1)
        {
            var xs = d >= 0 ? new[] { pts[a].X, pts[b].X, pts[c].X, pts[d].X } : new[] { pts[a].X, pts[b].X, pts[c].X };
            var ys = d >= 0 ? new[] { pts[a].Y, pts[b].Y, pts[c].Y, pts[d].Y } : new[] { pts[a].Y, pts[b].Y, pts[c].Y };
            for (int i = Ix(xs.Min()); i <= Ix(xs.Max()); i++)
                for (int j = Iy(ys.Min()); j <= Iy(ys.Max()); j++)
                    (triCells[j * nx + i] ??= new List<int>()).Add(t);
        }
        for (int t = 0; t < tris.Count; t++) Cover(t, tris[t][0], tris[t][1], tris[t][2]);
        // Each distinct vertex used by a triangle goes into exactly one cell.
        foreach (var p in tris.SelectMany(x => x).ToHashSet())
            (pointCells[Iy(pts[p].Y) * nx + Ix(pts[p].X)] ??= new List<int>()).Add(p);

        double Orient(int a, int b, int c) => PlanPredicates.Orient(pts[a].X, pts[a].Y, pts[b].X, pts[b].Y, pts[c].X, pts[c].Y);
        bool InCircle(int a, int b, int c, int d) => PlanPredicates.InCircle(pts[a].X, pts[a].Y, pts[b].X, pts[b].Y, pts[c].X, pts[c].Y, pts[d].X, pts[d].Y);
        // The third vertex of t that is neither u nor v.
        int Apex(int t, int u, int v) => tris[t].First(x => x != u && x != v);

        // Only a proper crossing counts: shared endpoints, touching, or collinear overlap all give
        // false.
        bool SegCross(int u, int v, int a, int b)
            => u != a && u != b && v != a && v != b
               && Math.Sign(Orient(a, b, u)) * Math.Sign(Orient(a, b, v)) < 0
               && Math.Sign(Orient(u, v, a)) * Math.Sign(Orient(u, v, b)) < 0;

        // Grid cells the segment a->b passes through, row by row.
        IEnumerable<int> CellsOnSegment(int a, int b)
        {
            // For each grid row between the endpoints, the segment is clipped to that row's
            // y-range and x is interpolated at both clip ends. The columns between them, widened
            // by 1e-9, are yielded; a near-horizontal segment uses its whole x span.
            var p = pts[a]; var q = pts[b];
            int jLow = Iy(Math.Min(p.Y, q.Y)), jHigh = Iy(Math.Max(p.Y, q.Y));
            for (int j = jLow; j <= jHigh; j++)
            {
                double xLo, xHi;
                if (Math.Abs(q.Y - p.Y) < 1e-12) { xLo = Math.Min(p.X, q.X); xHi = Math.Max(p.X, q.X); }
                else
                {
                    double y0 = Math.Max(Math.Min(p.Y, q.Y), minY + j * ch);
                    double y1 = Math.Min(Math.Max(p.Y, q.Y), minY + (j + 1) * ch);
                    if (j == 0) y0 = Math.Min(p.Y, q.Y);
                    if (j == ny - 1) y1 = Math.Max(p.Y, q.Y);
                    double xa = p.X + (q.X - p.X) * (y0 - p.Y) / (q.Y - p.Y),
                           xb = p.X + (q.X - p.X) * (y1 - p.Y) / (q.Y - p.Y);
                    xLo = Math.Min(xa, xb); xHi = Math.Max(xa, xb);
                }
                for (int i = Ix(xLo - 1e-9); i <= Ix(xHi + 1e-9); i++) yield return j * nx + i;
            }
        }

        // Flip the edge u-v into apex-to-apex, unless the quad is not
        // strictly convex.
        (int, int)? Flip(int u, int v)
        {
            // A boundary edge has no second triangle, so it cannot be flipped.
            if (!owner.TryGetValue((u, v), out int ta) || !owner.TryGetValue((v, u), out int tb)) return null;
            int apexA = Apex(ta, u, v), apexB = Apex(tb, u, v);
            double o1 = Orient(apexA, apexB, u), o2 = Orient(apexA, apexB, v);
            if (!(o1 * o2 < 0)) return null;
            foreach (int t in new[] { ta, tb })
            {
                // Both old triangles' edges are unregistered before the rewrite so owner never
                // points at a triangle that no longer has that edge.
                var f = tris[t]; owner.Remove((f[0], f[1])); owner.Remove((f[1], f[2])); owner.Remove((f[2], f[0]));
            }
            // The new diagonal is apexB->apexA in ta and apexA->apexB in tb, so both directions
            // register.
            tris[ta] = new[] { u, apexB, apexA };
            tris[tb] = new[] { apexB, v, apexA };
            Reg(ta); Reg(tb);
            // Both slots are covered with the whole quad's box, which contains either new
            // triangle.
            Cover(ta, u, v, apexA, apexB); Cover(tb, u, v, apexA, apexB);
            return (apexA, apexB);
        }

        // fixedEdges holds undirected keys of constraint edges that now exist, and the Lawson pass
        // never flips them; touched collects new diagonals that no longer cross a constraint.
        var fixedEdges = new HashSet<(int, int)>();
        var touched = new List<(int, int)>();
        var candidates = new HashSet<int>();
        void ForceEdge(int a, int b, int depth)
        {
            if (owner.ContainsKey((a, b)) || owner.ContainsKey((b, a)))
                { fixedEdges.Add(Key(a, b)); return; } // already a mesh edge
            Vec2 ab = new(pts[b].X - pts[a].X, pts[b].Y - pts[a].Y);
            // Orient is an area, so the collinearity tolerance scales with the squared length.
            double len2 = ab.X * ab.X + ab.Y * ab.Y;
            // Vertices lying on the open segment split it into sub-edges:
            // recurse through the nearest one to a.
            int mid = CellsOnSegment(a, b).SelectMany(cell => pointCells[cell] ?? new List<int>()).Where(p => p != a && p != b
                    && Math.Abs(Orient(a, b, p)) <= 1e-9 * len2)
                .Select(p => (p, t: (((pts[p].X - pts[a].X) * ab.X + (pts[p].Y - pts[a].Y) * ab.Y) / len2)))
                .Where(x => x.t > 1e-9 && x.t < 1.0 - 1e-9)
                .OrderBy(x => x.t).Select(x => x.p).FirstOrDefault(-1);
            // With on-segment vertices at t = 0.25 and 0.6, this forces a->p(0.25), then p->b,
            // which finds the 0.6 vertex in turn. At depth 1000 the split stops and crossings are
            // flipped on the whole segment.
            if (mid >= 0 && depth < 1000) { ForceEdge(a, mid, depth + 1); ForceEdge(mid, b, depth + 1); return; }
            candidates.Clear();
            foreach (var cell in CellsOnSegment(a, b))
                foreach (var t in triCells[cell] ?? new List<int>())
                    candidates.Add(t);
            var seed = new List<(int, int)>(); // directed crossing edges of the current CDT
            var seedSeen = new HashSet<(int, int)>();
            // Sorted ids make seed order deterministic. An interior edge is taken in the direction
            // with the smaller first vertex, a boundary edge in its only direction, and seedSeen
            // drops repeats.
            foreach (var t in candidates.Order())
            {
                var e = tris[t];
                foreach (var edge in new[] { (e[0], e[1]), (e[1], e[2]), (e[2], e[0]) })
                    if ((edge.Item1 < edge.Item2 || !owner.ContainsKey((edge.Item2, edge.Item1)))
                        && SegCross(edge.Item1, edge.Item2, a, b)
                        && seedSeen.Add(Key(edge.Item1, edge.Item2)))
                        seed.Add(edge);
            }
            var work = new Queue<(int, int)>(seed);
            int budget = 0;
            while (work.Count > 0 && budget++ < 100000)
            {
                var (u, v) = work.Dequeue();
                // An earlier flip may have left the edge owned only in the reverse direction.
                if (!owner.ContainsKey((u, v)))
                {
                    if (!owner.ContainsKey((v, u))) continue; // already removed
                    (u, v) = (v, u);
                }
                var flipped = Flip(u, v);
                // A non-convex quad is retried after other flips change its neighbourhood; the
                // budget of 100000 dequeues bounds the loop.
                if (flipped == null) { work.Enqueue((u, v)); continue; }
                var nu = flipped.Value;
                if (SegCross(nu.Item1, nu.Item2, a, b)) work.Enqueue(nu);
                else touched.Add(nu);
            }
            // The key is added only if the segment actually became an edge.
            if (owner.ContainsKey((a, b)) || owner.ContainsKey((b, a))) fixedEdges.Add(Key(a, b));
        }

        foreach (var c in constraints) ForceEdge(c.Item1, c.Item2, 0);

        // Lawson, Lawson again: restore the empty-circumcircle criterion
        // around the constraints only (the rest of the diagram is intact).
        var q = new Stack<(int, int)>(touched);
        int steps = 0;
        while (q.Count > 0 && steps++ < 200000)
        {
            var (u, v) = q.Pop();
            // Fixed, boundary, and vanished edges are skipped.
            if (fixedEdges.Contains(Key(u, v))
                || !owner.TryGetValue((u, v), out int ta)
                || !owner.TryGetValue((v, u), out int tb)) continue;
            int apexA = Apex(ta, u, v), apexB = Apex(tb, u, v);
            // Flips when apexB lies strictly inside the circumcircle of u, v, apexA; the quad's
            // four outer edges are then re-checked, up to 200000 pops.
            if (!InCircle(u, v, apexA, apexB)) continue;
            if (Flip(u, v) == null) continue;
            q.Push((u, apexB)); q.Push((apexB, v));
            q.Push((v, apexA)); q.Push((apexA, u));
        }
        return tris.Select(x => (x[0], x[1], x[2])).ToList();
    }

    /// <summary>
    /// Order-independent key, e.g. Key(7, 3) = (3, 7).
    /// </summary>
    internal static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
}
