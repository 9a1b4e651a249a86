using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// Counts from <see cref="Sheeting.Restrain"/>: member groups that got links,
/// links added, spans between held nodes, and the groups that were skipped.
/// </summary>
public sealed record SheetingSummary(int Members, int Nodes, int Spans, List<string> Skipped);

/// <summary>
/// Restraint from sheeting or decking. Each named group of collinear elements
/// has its interior nodes tied, by stiff three-node links, to the line through
/// the nearest held nodes on either side.
///</summary>
public static class Sheeting
{
    public const string LinkPrefix = "sheeting:";

    /// <summary>
    /// A member meeting a node holds it if its axis lies within 30° of the
    /// beam's local z axis.
    ///</summary>
    public static readonly double Across = Math.Cos(Math.PI / 6);

    /// <summary>
    /// Adds one link per free interior node of each member group and returns
    /// the counts together with the groups that were left out.
    ///</summary>
    public static SheetingSummary Restrain(
        FrameProblem p,
        IReadOnlyList<(string Item1, List<int> Item2)> members)
    {
        var skipped = new System.Collections.Generic.List<string>();
        if (members.Count == 0)
            return new SheetingSummary(0, 0, 0, skipped);

        foreach (var e in p.Elements) e.Prepare(p.Nodes);

        // The elements meeting at each node.
        var touching = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>();
        for (int i = 0; i < p.Elements.Count; i++)
            foreach (int a in new[]{ p.Elements[i].I, p.Elements[i].J })
            {
                if (!touching.TryGetValue(a, out var l)) touching[a] = l = new();
                l.Add(i);
            }

        int made = 0, nodes = 0, panels = 0;
        foreach (var (name, own) in members)
        {
            if (own.Count == 0) continue;
            var e0 = p.Elements[own[0]];
            var ex = e0.Ex;
            var d = e0.Ez;
            var s = e0.Ey;

            // Groups are checked against the first element's axis. A dot product of at least
            // 0.999999 means within about 0.08°. A reversed element also passes, since the
            // absolute value is taken.
            if (own.Any(k => Math.Abs(Vec3.Dot(p.Elements[k].Ex, ex)) < 0.999999)) { skipped.Add($"{name}: not straight"); continue; }

            // Each node's position along the beam, together with its offset.
            var own2 = own.ToHashSet();
            var val = new System.Collections.Generic.Dictionary<int, (double, Vec3)>();
            var pi = e0.Pi;
            foreach (int k in own)
                foreach (var (n, off) in new[]{ (p.Elements[k].I, p.Elements[k].OffI), (p.Elements[k].J, p.Elements[k].OffJ) })
                    if (!val.ContainsKey(n)) val[n] = (Vec3.Dot(p.Nodes[n] + off - pi, ex), off);
            var line = val.OrderBy(x => x.Value.Item1)
                          .Select(x => (x.Key, x.Value.Item1, x.Value.Item2)).ToList();
            // With fewer than three nodes there is no interior node, so the group is dropped
            // without being listed as skipped.
            if (line.Count < 3) continue;

            // A node is held if it is supported, or if a member outside the
            // group meets it running along the beam's local z axis.
            bool Defined(int n) => p.Held[n] != null
                || touching[n].Any(k => !own2.Contains(k)
                    && Math.Abs(Vec3.Dot(p.Elements[k].Ex, d)) >= Across);

            // The two end nodes are always held. Every node on the line belongs to an element, so
            // the touching lookup inside Defined always finds its key.
            var hold = Enumerable.Range(0, line.Count)
                .Where(i => i == 0 || i == line.Count - 1 || Defined(line[i].Key)).ToList();
            // Link stiffness is 1e4 times the largest EA/L in the group. L is floored at 1e-3 so a
            // zero-length element cannot divide by zero.
            double x = 1e4 * own.Max(k => p.Elements[k].E * p.Elements[k].A / Math.Max(p.Elements[k].L, 1e-3));
            int seg = 0;
            // Only spans with at least one free node between their held ends get links.
            for (int w = 0; w + 1 < hold.Count; w++)
                if (hold[w + 1] - hold[w] >= 2)
                {
                    var a = line[hold[w]];
                    var c = line[hold[w + 1]];
                    double ln = c.Item2 - a.Item2;
                    // Held nodes at the same position along the beam give no span.
                    if (ln < 1e-6) continue;
                    nodes++;
                    for (int i = hold[w] + 1; i < hold[w + 1]; i++)
                    {
                        var m = line[i];
                        // For example, with a at 0, c at 4 and m at 1, t is 0.25. The target for m
                        // is then 0.75·a + 0.25·c.
                        double t = (m.Item2 - a.Item2) / ln;
                        var f0 = new double[18];
                        var f1 = new double[18];
                        void Put(double[] f, int slot, Vec3 trans, Vec3 rot)
                        { f[slot*6] += trans.X; f[slot*6+1] += trans.Y; f[slot*6+2] += trans.Z;
                          f[slot*6+3] += rot.X; f[slot*6+4] += rot.Y; f[slot*6+5] += rot.Z; }
                        // The first row ties m's motion along d to the straight-line interpolation
                        // between a and c. The cross terms carry each node's offset.
                        Put(f0, 0, d * -(1 - t), Vec3.Cross(a.Item3, d) * (t - 1));
                        Put(f0, 1, d, Vec3.Cross(m.Item3, d));
                        Put(f0, 2, d * -t, Vec3.Cross(c.Item3, d) * -t);
                        // The second row ties m's rotation about local y to the chord slope (c −
                        // a)/ln along d.
                        Put(f1, 1, Vec3.Zero, s * ln);
                        Put(f1, 2, d, Vec3.Cross(c.Item3, d));
                        Put(f1, 0, -d, Vec3.Cross(a.Item3, d) * -1.0);
                        // Each link's stiffness matrix is 18×18, covering six freedoms at each of
                        // its three nodes. Its rank is two, so it resists only these two
                        // constraints.
                        var H = new double[18 * 18];
                        for (int u = 0; u < 18; u++)
                        for (int v = 0; v < 18; v++)
                            H[u*18+v] = x * (f0[u]*f0[v] + f1[u]*f1[v]);
                        p.Links.Add(new Link(new[]{ a.Item1, m.Item1, c.Item1 }, H, LinkPrefix + name + ":" + p.NodeIds[m.Item1]));
                        seg++;
                    }
                }
            // A group counts as a member only if it got at least one link.
            if (seg > 0) { made++; panels += seg; }
        }
        // The second count is the number of links, and the third is the number of spans.
        return new SheetingSummary(made, panels, nodes, skipped);
    }
}
