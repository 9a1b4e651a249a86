namespace Zensaren.Drafting.Cad;

using Zensaren.Geometry;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Joins the loose pieces of a poly- or multi-surface into chains: the open curves, in draw
/// order, a pick of a corner should produce.
/// </summary>
/// <remarks>
/// A freehand drag gives the document one surface per stroke, so each side of a poly-road is a
/// piece, and they join only by sitting about the same place. The joining is geometric, never
/// recorded:
/// <list type="number">
/// <item>Every stroke has two ends; the ends that sit within the tolerance of one
/// another are one <b>node</b>.</item>
/// <item>A chain starts at a node where one piece ends alone or three or more meet, and runs on
/// through every node where exactly two pieces meet.</item>
/// <item>A node where three or more meet is a <b>branch</b>; no single stroke continues it, so a
/// chain stops there.</item>
/// <item>What is left over, a stroke or a ring of strokes closed on itself with no free end and
/// no branch, is its own chain.</item>
/// </list>
/// <para>Pieces meet where they meet: the chain is the pieces' own vertices, end to end and
/// <b>both ends true</b>. It is never pinched between the two ends.
/// The gap where a hand-drawn stroke stopped short of the stroke beside it is nothing but a gap,
/// and stays one. This pass never edits the document.</para></remarks>
public static class Joins
{
    /// <summary>A maximal run of pieces read as one curve, and which pieces the run used.</summary>
    public sealed record Chain(List<Vec2> Pts, bool Closed, List<int> Members);

    /// <summary>
    /// The chains among <paramref name="pieces"/> (each an open run of vertices), in the order
    /// they are found. One piece is a chain; a closed loop is a chain of its own.
    /// </summary>
    public static List<Chain> Chains(IReadOnlyList<IReadOnlyList<Vec2>> pieces, double tolerance)
    {
        // A zero or negative tolerance would make the grid divide by zero, so it is held at a tiny
        // positive floor; ends then merge only when practically equal.
        var tol = System.Math.Max(tolerance, 1e-12);
        // Grid the ends by spacing one tolerance apart, so two equal points always share a cell
        // (or sit in adjacent ones).
        var cells = new Dictionary<(long, long), List<int>>();
        var nodes = new List<Vec2>();
        var ends = new (int A, int B)[pieces.Count];
        var incident = new Dictionary<int, List<int>>();   // node -> the pieces that meet there
        int Node(Vec2 p)
        {
            // With tol 0.5, a point at (1.2, -0.3) falls in cell (2, -1); a match within tol can
            // only be in that cell or one of its eight neighbours.
            var cx = (long)System.Math.Floor(p.X / tol);
            var cy = (long)System.Math.Floor(p.Y / tol);
            for (var dx = -1L; dx <= 1; dx++)
            {
                for (var dy = -1L; dy <= 1; dy++)
                {
                    if (!cells.TryGetValue((cx + dx, cy + dy), out var here)) continue;
                    // The first stored node within tol wins, so which node an end joins depends on
                    // the order ends are seen.
                    foreach (var i in here) if ((nodes[i] - p).Length <= tol) return i;
                }
            }
            // A new node is registered under its own cell only, which is why lookups scan the
            // neighbours.
            nodes.Add(p); var id = nodes.Count - 1;
            if (!cells.TryGetValue((cx, cy), out var cell)) cells[(cx, cy)] = cell = new List<int>();
            cell.Add(id);
            return id;
        }
        for (var i = 0; i < pieces.Count; i++)
        {
            var p = pieces[i];
            // Such a piece keeps (-1, -1) and is skipped by the leftover pass, so it never appears
            // in any chain.
            if (p.Count < 2) { ends[i] = (-1, -1); continue; }   // a lone point joins nothing
            ends[i] = (Node(p[0]), Node(p[p.Count - 1]));
            // A stroke whose two ends share a node is counted there once, so a lone closed stroke
            // gives its node a count of one and is started from there as a loop.
            foreach (var n in new[] { ends[i].A, ends[i].B }.Distinct())
            {
                if (!incident.TryGetValue(n, out var list)) incident[n] = list = new List<int>();
                list.Add(i);
            }
        }
        var used = new bool[pieces.Count];
        var chains = new List<Chain>();
        // Every node a chain starts from: a lone end, or a branch where three or more meet.
        // Nodes with exactly two pieces are run through, never started from.
        foreach (var (node, members) in incident.Where(kv => kv.Value.Count != 2).ToList())
        {
            foreach (var start in members)
            {
                if (used[start]) continue;
                chains.Add(Follow(start, node));
            }
        }
        // What is left has no such node at either end: a stroke or a ring of strokes closed on
        // itself.
        for (var start = 0; start < pieces.Count; start++)
        {
            if (used[start] || ends[start].A < 0) continue;
            chains.Add(Follow(start, ends[start].A));
        }
        return chains;

        // Runs from `piece`, entered at `from`, through every node with exactly two pieces, and
        // stops where there is nothing left to carry on into.
        Chain Follow(int piece, int from)
        {
            var pts = new List<Vec2>();
            var members = new List<int>();
            var node = from;
            var current = piece;
            while (true)
            {
                used[current] = true;
                members.Add(current);
                var path = pieces[current];
                // A stroke is walked forward only if it was entered at its first end; otherwise
                // its vertices are reversed so the chain stays continuous.
                var forward = ends[current].A == node;
                var walk = forward ? path : path.Reverse().ToList();
                foreach (var p in walk)
                {
                    // A vertex within tol of the last kept one is dropped, so shared meeting
                    // points appear once.
                    if (pts.Count == 0 || (pts[pts.Count - 1] - p).Length > tol) pts.Add(p);
                }
                node = forward ? ends[current].B : ends[current].A;
                if (ends[current].A == ends[current].B) break;        // the whole chain is a loop
                var continuing = incident[node];
                if (continuing.Count != 2) break;                    // a lone end, or a branch
                var next = continuing[0] == current ? continuing[1] : continuing[0];
                // Stops a ring of two-piece nodes once the walk comes back round to its first
                // stroke.
                if (used[next]) break;
                current = next;
            }
            // Fewer than four points cannot close a ring with a repeated end; the repeated last
            // point is dropped so a closed chain lists each vertex once.
            var closed = pts.Count >= 4 && (pts[0] - pts[pts.Count - 1]).Length <= tol;
            if (closed) pts.RemoveAt(pts.Count - 1);
            return new Chain(pts, closed, members);
        }
    }

}
