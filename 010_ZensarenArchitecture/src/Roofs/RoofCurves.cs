using Zensaren.Geometry;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// The roof's curved edges, grouped the way the soffit board sweeps them.
/// </summary>
public static class RoofCurves
{
    /// <summary>For each drawn edge of the outline, the logical edge it
    /// belongs to and whether that edge rises (is curved). Null where the
    /// roof has no such mapping.</summary>
    public static (int[] idx, bool[] curved)? Edges(Roof.Resolved r, int n)
    {
        // Without an edge mapping there is nothing to group, so every caller gets null and falls
        // back to its own empty result.
        if (r.EdgeOf is null) return null;
        var rise = Slabs.Rises(r.Roof);
        // The mapping is by drawn-edge index, so an outline whose point count differs from n
        // cannot be matched and is refused.
        if (rise is null || r.Outline.Count != n) return null;
        bool ccw = n >= 3 && Geometry.Polygon2.SignedArea(r.Outline) < 0;
        var idx = new int[n];
        var curved = new bool[n];
        for (int i = 0; i < n; i++)
        {
            // A clockwise-stored outline is walked the other way, so drawn edge i reads stored
            // edge (2n-2-i) mod n; with n = 4, i = 0 reads 2 and i = 3 reads 3.
            int j = ccw ? (2 * n - 2 - i) % n : i;
            idx[i] = r.LogicalEdge(j);
            // A logical edge outside the rise table, or with a rise under 1e-6, counts as
            // straight.
            curved[i] = idx[i] >= 0 && idx[i] < rise.Length && Math.Abs(rise[idx[i]]) > 1e-6;
        }
        return (idx, curved);
    }

    /// <summary>The curved edges as runs of consecutive drawn edges that
    /// belong to the same logical edge.</summary>
    public static List<List<int>> Chains(Roof.Resolved r, RoofShape s)
    {
        int n = s.Outline.Count;
        var chains = new List<List<int>>();
        if (Edges(r, n) is not var (logical, curved)) return chains;
        bool Joins(int j, int k) => curved[j] && curved[k] && logical[j] == logical[k];
        // Starting at an edge that does not continue the previous one keeps a run that wraps past
        // index 0 in one piece. If every edge joins its predecessor, the start is 0.
        int start = Enumerable.Range(0, n).FirstOrDefault(j => !Joins((j + n - 1) % n, j));
        for (int step = 0; step < n; step++)
        {
            int i = (start + step) % n;
            if (!curved[i]) continue;
            // Only the last run is extended, because edges are visited in order round the outline.
            if (chains.Count > 0 && Joins(chains[^1][^1], i)) chains[^1].Add(i);
            else chains.Add([i]);
        }
        return chains;
    }

    /// <summary>The outline as runs of drawn edges, each flagged whether the
    /// marks run across them (<c>true</c>) or along them (<c>false</c>).
    ///
    /// Split where the outline turns more than 20° or where neither edge at
    /// the corner is curved; runs without a curved edge are dropped. An
    /// outline that never splits comes back as one run flagged across.</summary>
    public static List<(List<int> edges, bool across)> SmoothRuns(Roof.Resolved r, RoofShape s)
    {
        int n = s.Outline.Count;
        var runs = new List<(List<int> edges, bool across)>();
        if (Edges(r, n) is not var (_, curved)) return runs;
        if (!curved.Any(c => c)) return runs;
        var dir = new Func<int, Vec2>(i => (s.Outline[(i + 1) % n] - s.Outline[i]).Normalized());
        double cos = Math.Cos(20 * Math.PI / 180);
        bool Joins(int j)
        {
            int k = (j + n - 1) % n;
            // A corner joins when either neighbour is curved and the turn is at most 20°, so two
            // straight edges always split.
            return (curved[k] || curved[j]) && Vec2.Dot(dir(k), dir(j)) >= cos;
        }
        var across = Enumerable.Range(0, n).Where(j => !Joins(j)).ToList();
        // No corner splits, so the whole outline comes back as a single closed run.
        if (across.Count == 0) return [([.. Enumerable.Range(0, n)], true)];
        var run = new List<int>();
        for (int step = 0; step < n; step++)
        {
            // Starting at a split corner means no run straddles the wrap from the last edge back
            // to the first.
            int i = (across[0] + step) % n;
            if (!Joins(i) && run.Count > 0)
            {
                if (run.Any(k => curved[k])) runs.Add((run, false));
                run = [];
            }
            run.Add(i);
        }
        // The run still open at the end of the walk is closed here, since no split follows it.
        if (run.Any(k => curved[k])) runs.Add((run, false));
        return runs;
    }

    /// <summary>Which course run each drawn edge belongs to, -1 where none.</summary>
    public static int[] ChainOf(Roof.Resolved r, RoofShape s, List<List<int>> chains)
    {
        var of = Enumerable.Repeat(-1, s.Outline.Count).ToArray();
        for (int c = 0; c < chains.Count; c++)
            foreach (int i in chains[c]) of[i] = c;
        return of;
    }

    /// <summary>
    /// The shape without the hip and valley lines between the planes of two
    /// adjacent edges that meet at less than 20°, where at least one of the
    /// two edges is curved.
    /// </summary>
    public static RoofShape WithoutCreases(Roof.Resolved r, RoofShape s)
    {
        int n = s.Outline.Count;
        if (Edges(r, n) is not var (_, curved)) return s;
        if (!curved.Any(c => c)) return s;
        double cos = Math.Cos(20 * Math.PI / 180);
        var dir = new Func<int, Vec2>(i => (s.Outline[(i + 1) % n] - s.Outline[i]).Normalized());
        bool Join(RoofLine l)
        {
            if (l.Kind is not (LineKind.Hip or LineKind.Valley)) return false;
            // A hip or valley belongs to the planes whose boundary holds that segment, in either
            // direction.
            var edges = s.Planes.Where(p => Has(p.Points, l.A, l.B))
                .Select(p => p.Edge).Distinct().ToList();
            // Lines touching one plane, or more than two planes, are kept.
            if (edges.Count != 2) return false;
            int a = edges[0], b = edges[1];
            // Adjacency is tested both ways, so the pair can come out of Distinct in either order.
            bool adjacent = (a + 1) % n == b || (b + 1) % n == a;
            return adjacent && (curved[a] || curved[b]) && Vec2.Dot(dir(a), dir(b)) >= cos;
        }
        var lines = s.Lines.Where(l => !Join(l)).ToList();
        // The same instance comes back when nothing is removed, so callers can compare by
        // reference.
        return lines.Count == s.Lines.Count ? s : s with { Lines = lines };
    }

    private static bool Has(IReadOnlyList<Vec3> loop, Vec3 a, Vec3 b)
    {
        for (int i = 0; i < loop.Count; i++)
        {
            var p = loop[i];
            var q = loop[(i + 1) % loop.Count];
            if (((p - a).Length < 1e-6 && (q - b).Length < 1e-6)
                || ((p - b).Length < 1e-6 && (q - a).Length < 1e-6)) return true;
        }
        return false;
    }

    /// <summary>The pieces joined end to end into polylines. Two pieces are
    /// joined where their ends meet and the path turns there by no more than
    /// <paramref name="maxTurn"/> degrees.</summary>
    public static List<List<Vec3>> Join(IEnumerable<(Vec3 a, Vec3 b)> pieces, double maxTurn = 180)
    {
        // Zero-length pieces are dropped, since they have no direction for the turn test.
        var done = pieces.Where(p => (p.b - p.a).Length > 1e-9).Select(p => new List<Vec3> { p.a, p.b }).ToList();
        // The small slack lets a turn exactly equal to maxTurn pass despite rounding. The default
        // of 180 accepts any turn.
        double cos = Math.Cos(maxTurn * Math.PI / 180) - 1e-9;
        bool Smooth(List<Vec3> a, List<Vec3> b)
            => Vec3.Dot((a[^1] - a[^2]).Normalized(), (b[1] - b[0]).Normalized()) >= cos;
        for (bool joined = true; joined; )
        {
            joined = false;
            for (int i = 0; i < done.Count && !joined; i++)
                for (int j = 0; j < done.Count && !joined; j++)
                {
                    if (i == j) continue;
                    var a = done[i]; var b = done[j];
                    // Ends meet within 1e-3, which is looser than the 1e-9 length cut.
                    if ((a[^1] - b[0]).Length < 1e-3 && Smooth(a, b)) { }
                    else if ((a[^1] - b[^1]).Length < 1e-3 && Smooth(a, b.AsEnumerable().Reverse().ToList())) b.Reverse();
                    else if ((a[0] - b[0]).Length < 1e-3 && Smooth(a.AsEnumerable().Reverse().ToList(), b)) a.Reverse();
                    else continue;
                    // The shared point is skipped so it is not doubled; b is then removed and the
                    // scan starts again.
                    a.AddRange(b.Skip(1));
                    done.RemoveAt(j);
                    joined = true;
                }
        }
        return done;
    }

    /// <summary>A path as a body: a level path as one extruded strip, any
    /// other as a box swept along each segment, combined.</summary>
    public static Solid? PathBody(IReadOnlyList<Vec3> path, double w, double d, string tag)
    {
        // A path where every point is within 1e-6 of the first point's height is extruded as one
        // strip.
        if (!path.Any(p => Math.Abs(p.Z - path[0].Z) > 1e-6))
            return LevelBody(path, w, d, tag);
        var runs = Enumerable.Zip(path, path.Skip(1), (a, b) => Prism.SweepBox(a, b, w, d, tag))
            .OfType<Solid>().ToList();
        // Segments the sweep rejects are dropped, and null comes back when none remain.
        return runs.Count == 0 ? null : Openings.Combine(runs, tag ?? "");
    }

    public static Solid? LevelBody(IReadOnlyList<Vec3> path, double w, double d, string tag)
    {
        var centre = Polyline2.Dedupe(path.Select(p => p.Xy).ToList(), false);
        if (centre.Count < 2) return null;
        var outer = Polyline2.Offset(centre, w / 2, false);
        var inner = Polyline2.Offset(centre, -w / 2, false);
        // Reversing the inner offset makes outer+inner one closed loop round the strip.
        inner.Reverse();
        var foot = outer.Concat(inner).ToList();
        // The footprint is turned to positive signed area before extrusion.
        if (Polygon2.SignedArea(foot) < 0) foot.Reverse();
        // The strip is centred on the path height: it spans from Z-d/2 up by d.
        return Prism.ExtrudeFootprint(foot, path[0].Z - d / 2, d, tag);
    }
}
