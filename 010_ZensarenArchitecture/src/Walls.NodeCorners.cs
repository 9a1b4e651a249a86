using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>The layered wall construction: the single authority for where a wall&apos;s layers stand, the joints between them, and the element&apos;s footprint. Pure geometry and maths: no Avalonia types, usable headless.
/// <para>
/// The model expresses a wall&apos;s construction two ways, in one layer format: as a flat list of materialised layers owned by <c>Layer</c> relations (the general form, <see cref="Platform.Construction.Layers"/>), or — a type-built wall only — as a <c>MaterialLayerSet</c> shared by every wall of the type, whose thicknesses the type form derives into that list with the wall&apos;s own layer functions (<see cref="Architecture.Construction.Materialise"/>). Every function here works in terms of a flat layer list, so the two forms share everything else: joints, footprint, hosting and measuring. A type-set wall never keeps overrides of its own — the material is the type&apos;s.
/// </para>
/// <para>
/// <see cref="Layers"/> is the resolved list — the wall&apos;s own <c>Layer</c>s, or a type-set wall&apos;s materialised set (own layers refused while the wall is typed, so the two never mix) — in plan order, face a outward, alongside the axis offset of each: the chain is centred on the axis (the plan length line), so the offsets sum to zero, and a wall sits either way of it while the join and extent geometry reads each band explicitly (<see cref="Bands"/>): no thickness is derived anywhere.
/// </para>
/// </summary>
public static partial class Walls
{
    /// <summary>Per end of the element: a corner function over the bands, taken from the node the end is chained into or else from a wall-to-wall joint at that end; null where neither applies.</summary>
    static Func<Band, (double P, double Q)>[] LayerCorners(IModelView m, Entity wall, IPathElements paths, Vec2 start, Vec2 dir, double length, IReadOnlyList<Band> bands, Func<Entity, int?> ranked)
    {
        // Index 0 is the start end and index 1 is the far end. An entry stays null when neither a
        // node nor a joint resolves it.
        var corner = new Func<Band, (double P, double Q)>[2];
        for (int end = 0; end < 2; end++)
            if (Joins.NodeOf(m, wall, end) is { } chain) corner[end] = NodeCorner(m, end, start, dir, length, bands, chain);
        // A wall-to-wall joint at an end no node has claimed.
        foreach (var r in Joins.Of(m, wall.Id))
        {
            var join = Joins.Compute(m, r, paths, out _);
            // A join with no resolution gives no corner.
            if (join is null or { A: null } or { B: null }) continue;
            // The relating element takes side A of the joint and the other element takes side B.
            int side = r.Relating == wall.Id ? 0 : 1;
            var end = side == 0 ? join.A : join.B;
            int e = end!.Connection switch { Connection.AtStart => 0, Connection.AtEnd => 1, _ => -1 };
            // An end already claimed by a node keeps its node corner. A joint that touches neither
            // start nor end is skipped.
            if (e < 0 || corner[e] is not null) continue;
            if (m.Get(Joins.Other(r, wall.Id)) is not { } other || Joins.IsNode(m, wall, e)) continue;
            // The rank is only -1, 0 or 1. An unranked wall counts as rank 0, so it ties with a
            // ranked 0.
            int rank = Math.Sign((ranked(wall) ?? 0) - (ranked(other) ?? 0));
            corner[e] = LayerCorner(m, start, dir, length, e == 0, bands, other, join.Style, end.RunsThrough, join.Kind == JoinKind.T, rank);
        }
        return corner;
    }

    /// <summary>The corner function of a chained end: each band&apos;s two face edges along the wall, nothing for a band without thickness; null where the node does not resolve.</summary>
    static Func<Band, (double P, double Q)>? NodeCorner(IModelView m, int end, Vec2 start, Vec2 dir, double length, IReadOnlyList<Band> bands,
        IReadOnlyList<(Entity, int)> partners)
    {
        var edge = NodeEdges(m, end, start, dir, length, bands, partners);
        if (edge is null) return null;
        // A band thinner than 1e-12 gets (0, 0) rather than edges read at both faces.
        return band => band.To - band.From < 1e-12 ? (0d, 0d) : (edge(band.From), edge(band.To));
    }

    /// <summary>The unit direction an element leaves the given end at; null for an element shorter than <see cref="MinLength"/>.</summary>
    static Vec2? Leaving(Entity e, int end)
    {
        var d = End(e) - Start(e);
        if (d.Length < MinLength) return null;
        var u = d.Normalized();
        // At the far end the direction is reversed, so it always points away from the node.
        return end == 0 ? u : -u;
    }

    /// <summary>The end edge of a chained end as a function of the offset across the wall, read from the legs either side of it at the node; null when the wall has no bands or a partner is degenerate.</summary>
    static Func<double, double>? NodeEdges(IModelView m, int end, Vec2 start, Vec2 dir, double length, IReadOnlyList<Band> bands,
        IReadOnlyList<(Entity, int)> partners)
    {
        if (bands.Count == 0) return null;
        var towards = end == 0 ? dir : -dir;
        // A null element marks this wall in the angle-sorted list, so it can be found again after
        // sorting.
        var rs = new List<(Entity a, int index, Vec2 d, double angle)> { (null!, end, dir, Math.Atan2(towards.Y, towards.X)), };
        foreach (var (other, index) in partners)
        {
            if (Leaving(other, index) is not { } leaving) return null;
            var o = End(other) - Start(other);
            rs.Add((other, index, o.Normalized(), Math.Atan2(leaving.Y, leaving.X)));
        }

        var ps = rs.OrderBy(x => x.angle).ToList();
        int i = ps.FindIndex(x => x.a is null);
        // Neighbours wrap round the sorted list, so the last leg's next leg is the first.
        var next = ps[(i + 1) % ps.Count];
        var previous = ps[(i - 1 + ps.Count) % ps.Count];
        var overlap = next;

        double thickness = bands.Max(b => b.To) - bands.Min(b => b.From);
        var left = dir.Perp;
        int sign = end == 0 ? 1 : -1;
        var hiEdge = SideEdge(overlap, sign, overlap.index == 0 ? -1 : 1);
        var loEdge = SideEdge(previous, -sign, previous.index == 0 ? 1 : -1);
        var edges = new CornerEdges(bands, +1);
        double coreLo = edges.CoreLo;
        double coreHi = edges.CoreHi;
        double hi = coreHi;
        double lo = coreLo;
        var loSide = sign > 0 ? loEdge : hiEdge;
        var hiSide = sign > 0 ? hiEdge : loEdge;
        return EdgeAt;

        // Beyond the core a face runs to the neighbour's face on its side; across the core the end
        // runs straight between the two core corners.
        double EdgeAt(double y) => y >= hi ? hiSide(y) : y <= lo ? loSide(y)
            : hi - lo < 1e-12 ? loSide(lo) : loSide(lo) + (hiSide(hi) - loSide(lo)) * (y - lo) / (hi - lo);

        // How far a face of this wall at offset y reaches past the node to meet the face of a
        // neighbouring leg (lying on the ySign side of this wall) that faces it, on that leg's own
        // side `side`; nothing for a leg running in line, and at most twice the wall's thickness.
        Func<double, double> SideEdge((Entity a, int index, Vec2 d, double angle) leg, int ySign, int side)
        {
            var theirs = Section(m, leg.a);
            var face = side > 0 ? theirs.Max(b => b.To) : theirs.Min(b => b.From);
            var node = end == 0 ? start : start + dir * length;
            var q = (leg.index == 0 ? Start(leg.a) : End(leg.a)) + leg.d.Perp * face;
            var cross = Vec2.Cross(dir, leg.d);
            return y =>
            {
                if (Math.Abs(cross) < 1e-4) return 0;
                var p = node + left * y;
                var t = Vec2.Cross(q - p, leg.d) / cross;
                return Math.Min(end == 0 ? -t : t, 2 * thickness);
            };
        }
    }

    /// <summary>Every leg meeting at a node: its span (a wall running through is cut at the node), direction, section, end edge function and the angle it leaves the node at; null when any leg is degenerate.</summary>
    private static List<(Entity Element, int End, bool RunsThrough, Vec2 Start, Vec2 Dir, double Length, double Angle, IReadOnlyList<Band> Bands, Func<double, double> Edge)>? NodeRound(IModelView m, Vec2 node, IReadOnlyList<(Entity Element, int End)> all)
    {
        var legs = new List<(Entity Element, int End, bool RunsThrough, Vec2 Start, Vec2 Dir, double Length, double Angle, IReadOnlyList<Band> Bands, Func<double, double> Edge)>();
        foreach (var (element, end) in all)
        {
            if (Leaving(element, end) is not { } leaving) return null;
            // The same element listed twice means the wall runs through the node rather than
            // ending there.
            bool runs = all.Count(w => ReferenceEquals(w.Element, element)) > 1;
            var start = Start(element);
            var far = End(element);
            // The direction is taken before the span is cut, so both halves of a wall running
            // through keep the whole wall's direction.
            Vec2 dir = (far - start).Normalized();
            if (runs)
            {
                if (end == 0) start = node;
                else far = node;
            }
            double length = (far - start).Length;
            var bands = Section(m, element);
            if (bands.Count == 0 || length < MinLength) return null;
            // legs gains one entry per pass, so legs.Count is the index of the current leg. Every
            // other leg becomes its partner, including the other half of a wall running through.
            var others = all.Where((_, index) => index != legs.Count).ToList();
            var edges = NodeEdges(m, end, start, dir, length, bands, others);
            if (edges is null) return null;
            legs.Add((element, end, runs, start, dir, length, Math.Atan2(leaving.Y, leaving.X), bands, edges));
        }
        return legs;
    }

    private static Vec2 NodePoint((Entity Element, int End, bool RunsThrough, Vec2 Start, Vec2 Dir, double Length, double Angle, IReadOnlyList<Band> Bands, Func<double, double> Edge) w, double core)
    {
        // At a start end the edge is stepped back from Start along the direction. At a far end it
        // is stepped out past Start plus the length.
        var at = w.End == 0 ? w.Start - w.Dir * w.Edge(core) : w.Start + w.Dir * (w.Length + w.Edge(core));
        return at + w.Dir.Perp * core;
    }

    /// <summary>The node fill of a chained wall: the ring of the legs&apos; core corners around the node, drawn by the leading leg only, as a chord starting at this wall, with the index of its widest core band; null when the node does not resolve, another leg leads, or the ring does not turn counter-clockwise.</summary>
    private static (int End, Vec2[] Chord)? NodeFill(IModelView m, Entity wall, int end, Func<Entity, int?> ranked)
    {
        if (Joins.NodeOf(m, wall, end) is not { } chain) return null;
        var o0 = Start(wall);
        var o1 = End(wall);
        var node = end == 0 ? o0 : o1;
        var all = chain.Prepend((wall, end)).ToList();
        var solved = NodeRound(m, node, all);
        if (solved is null) return null;
        // The lead is a leg that ends at the node. Ranked legs come before unranked ones, then the
        // higher rank, then the wider core, and the ordinal id breaks any tie so every leg picks
        // the same lead.
        var lead = solved.Where(w => !w.RunsThrough)
            .Select(w => (Leg: w, Ranked: ranked(w.Element) is null ? 0 : 1, Rank: ranked(w.Element) ?? 0, Edges: new CornerEdges(w.Bands, +1)))
            .OrderByDescending(x => x.Ranked)
            .ThenByDescending(x => x.Rank)
            .ThenByDescending(x => x.Edges.CoreHi - x.Edges.CoreLo)
            .ThenBy(x => x.Leg.Element.Id, StringComparer.Ordinal)
            .First();
        // Only the leading leg draws the fill, so a node is filled once however many walls meet
        // there.
        if (lead.Leg.Element.Id != wall.Id) return null;
        var sorted = solved.OrderBy(w => w.Angle).ToList();
        var ring = new List<(Vec2 At, int End, bool Beam)>();
        for (int k = 0; k < sorted.Count; k++)
        {
            var w = sorted[k];
            var edges = new CornerEdges(w.Bands, +1);
            var pLo = NodePoint(w, edges.CoreLo);
            var pHi = NodePoint(w, edges.CoreHi);
            var first = pLo; var last = pHi;
            // At an end-1 leg the core's high side comes first going counter-clockwise, so the two
            // corners swap.
            if (w.End != 0) (first, last) = (pHi, pLo);
            bool sameRun(int j) => ReferenceEquals(sorted[j].Element, w.Element);
            // A wall running through the node appears as two legs. Each half adds only its corner
            // that faces a different element in angle order, so no corner falls inside the wall
            // between the halves.
            if (!w.RunsThrough || !sameRun((k - 1 + sorted.Count) % sorted.Count)) ring.Add((first, k, false));
            if (!w.RunsThrough || !sameRun((k + 1) % sorted.Count)) ring.Add((last, k, true));
        }
        // The ring must turn counter-clockwise: a signed area below 1e-9 turns away a clockwise
        // ring and also one that has collapsed to nothing.
        if (Polygon2.SignedArea([.. ring.Select(x => x.At)]) < 1e-9) return null;
        int me = sorted.FindIndex(w => ReferenceEquals(w.Element, wall));
        // The chord starts at this wall's first corner on the ring and wraps round through every
        // other corner.
        int pickAt = ring.FindIndex(x => x.End == me);
        if (pickAt < 0) return null;
        var pick = new List<Vec2>();
        for (int k = 0; k < ring.Count; k++)
        {
            var a = ring[(pickAt + k) % ring.Count].At;
            // Consecutive corners within 1e-9 of each other are dropped, for example where two
            // legs share a core corner.
            if (pick.Count != 0 && (pick[^1] - a).Length <= 1e-9) continue;
            pick.Add(a);
        }
        var rest = lead.Leg.Bands;
        // The widest band with thickness is taken from the core bands. Only when the lead has no
        // such core band does any band with thickness count.
        var bands = rest.Where(b => b.Core && b.To > b.From + 1e-12).ToList() is { Count: > 0 } core ? core : [.. rest.Where(b => b.To > b.From + 1e-12)];
        if (bands.Count == 0) return null;
        return (bands.OrderByDescending(b => b.To - b.From).First().Index, pick.ToArray());
    }
}
