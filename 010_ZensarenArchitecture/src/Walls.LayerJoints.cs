using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Architecture;

public static partial class Walls
{
    // A band's outline with the end caps its joints fill in, and its corners
    // wrapped where the wrap belongs to this band; unchanged when neither applies.
    private static Vec2[] WithFill(Vec2[] whole, Band band,
        (int, Vec2[])?[] fills, WallEndWraps.Wrapping wrap = null)
    {
        // A fill counts only when its index matches this band; otherwise the default tuple with a
        // null outline is taken.
        var a = fills[0] is { } fa && fa.Item1 == band.Index ? fa : default((int, Vec2[]));
        var b = fills[1] is { } fb && fb.Item1 == band.Index ? fb : default((int, Vec2[]));
        var marked = wrap != null && wrap.Band == band.Index;
        // Nothing to add: the original array is returned as is, not a copy.
        if (a.Item2 == null && b.Item2 == null && !marked) return whole;

        var corners = marked
            ? wrap.Corners(whole, band)
            : whole.Select(p => new List<Vec2> { p }).ToArray();
        // The corners are walked in order 0, 1, 2, 3 with the caps spliced in between, so the ring
        // stays one closed loop.
        var ring = new List<Vec2>(corners[0]);
        ring.AddRange(corners[1]);                      // the start edges
        if (b.Item2 != null) ring.AddRange(b.Item2);    // the far end cap
        ring.AddRange(corners[2]);                      // back along the far edge
        ring.AddRange(corners[3]);
        if (a.Item2 != null) ring.AddRange(a.Item2);    // the near end cap
        var outline = new List<Vec2>();
        // Points within 1e-9 of the previous one are dropped, so shared corner and cap points do
        // not repeat.
        foreach (var p in ring)
            if (outline.Count == 0 || (outline[outline.Count - 1] - p).Length > 1e-9)
                outline.Add(p);
        // A closing point equal to the first is trimmed, but at least three points are always
        // kept.
        while (outline.Count > 3 && (outline[outline.Count - 1] - outline[0]).Length <= 1e-9)
            outline.RemoveAt(outline.Count - 1);
        return outline.ToArray();
    }

    // The highest Core Rank; with no core band, the Rank of the widest band.
    private static int CoreRank(IReadOnlyList<Band> bands) =>
        bands.Where(b => b.Core).Select(b => b.Rank)
            .DefaultIfEmpty(bands.OrderByDescending(b => b.To - b.From).First().Rank).Max();

    // Whether this wall holds the joint: the greater Core Rank, then, when asked,
    // the element ranking; otherwise the fallback, which may be null.
    private static bool? CoreThrough(IReadOnlyList<Band> mine,
        IReadOnlyList<Band> theirs, int elements, bool byElement, bool? fallback)
    {
        // A higher Core Rank decides first; the element ranking only breaks a tie.
        var byCore = CoreRank(mine).CompareTo(CoreRank(theirs));
        if (byCore != 0) return byCore > 0;
        // An element ranking of zero leaves the tie to the fallback.
        if (byElement && elements != 0) return elements > 0;
        return fallback;
    }

    // Where a band that does not hold the joint stops on the given side: the
    // outermost edge of the first band of the other wall ranked at least as high.
    // Without such a band the stops cross over, leaving an empty span.
    private static double TeeStop(Band layer, IReadOnlyList<Band> other, int side)
    {
        // From the outer face inwards on the side taken, so the first band with enough Rank gives
        // the outermost stop.
        foreach (var b in side > 0
            ? other.OrderByDescending(b => b.To).ThenByDescending(b => b.From)
            : other.OrderBy(b => b.From).ThenBy(b => b.To))
            if (b.Rank >= layer.Rank) return side > 0 ? b.To : b.From;
        // Min on the high side and Max on the low side make the stops cross, so no gap is
        // produced.
        return side > 0 ? other.Min(b => b.From) : other.Max(b => b.To);
    }

    // For a layer's band to stop short of, or reach to, at a corner: `self` taken
    // from the band, `other` from the crossing wall's bands there.
    private static System.Func<Band, (double self, double other)> LayerCorner(
        IModelView m, Vec2 start, Vec2 dir, double length, bool atStart,
        IReadOnlyList<Band> bands, Entity other, JoinStyle style, bool runsThrough,
        bool tee, int elements)
    {
        // Arcs, walls too short to give a direction and walls parallel to this one give no corner,
        // signalled by null.
        if (PathCurve.Of(other).IsArc) return null;
        var os = Start(other); var oe = End(other);
        var od = (oe - os).Length < MinLength ? (Vec2?)null : (oe - os).Normalized();
        if (od == null) return null;
        var cross = Vec2.Cross(dir, od.Value);
        if (System.Math.Abs(cross) < 1e-6) return null;
        var left = dir.Perp;
        var jointHere = atStart ? start : start + dir * length;
        var oppositeEnd = atStart ? start + dir * length : start;
        // The side is taken from the other wall's end farther from the joint, so it points to
        // where that wall goes.
        var side = System.Math.Sign(Vec2.Dot(((os - jointHere).Length > (oe - jointHere).Length
            ? os : oe) - jointHere, left));
        // Which side of the other wall this wall lies on, seen from the joint.
        var theirs = System.Math.Sign(Vec2.Dot(oppositeEnd - jointHere, od.Value.Perp));
        if (side == 0 || theirs == 0) return null;
        var theirBands = Section(m, other);
        var me = new CornerEdges(bands, side);
        var them = new CornerEdges(theirBands, theirs);
        var through = CoreThrough(bands, theirBands, elements,
            byElement: tee, fallback: tee ? runsThrough : null);
        // A joint neither wall holds is cut as the join itself cuts it.
        if (through is null) return null;
        return band =>
        {
            // A band of zero width yields (0, 0) and takes no corner stop.
            if (band.To - band.From < 1e-12) return default;
            // A band holding the joint reaches to the other wall's far face; one that does not stops
            // at the other wall's core, on the face towards this wall.
            var face = through == true ? them.Outer[^1] : them.Inner[0];
            return (Reach(band.From, face), Reach(band.To, face));
        };

        // How far this wall's face at offset y runs past its end to the other wall's face at
        // offset f.
        double Reach(double y, double f)
        {
            var p = jointHere + left * y;
            var s = Vec2.Cross(os + od.Value.Perp * f - p, od.Value) / cross;
            return atStart ? -s : s;
        }
    }

    // Per band, the gaps where joined walls cross this wall: each lies between
    // two cutters along the other wall's band faces and keeps the height range,
    // from this wall's base, that the other wall covers.
    private static System.Func<Band, System.Collections.Generic.List<Crossing>> LayerCrossings(
        IModelView m, Entity wall, IPathElements paths, Vec2 start, Vec2 dir,
        IReadOnlyList<Band> bands,
        System.Func<Entity, int?> ranked)
    {
        var gaps = new Dictionary<int, List<Crossing>>();
        // The height range is reset for each join, so a limit from one other wall does not carry
        // over to the next.
        double z0 = double.NegativeInfinity, z1 = double.PositiveInfinity;
        var reach = dir.Perp;
        var nodesDone = new List<Vec2>();
        var wallBase = Spatial.Base(m, wall);
        var wallTop = wallBase + HeightOf(m, wall);
        string detail = null;
        System.Action<Band, Cutter, Cutter> gap = (band, lo, hi) =>
        {
            if (!gaps.TryGetValue(band.Index, out var list)) gaps[band.Index] = list = new List<Crossing>();
            list.Add(new Crossing(lo, hi, z0, z1));
        };
        foreach (var rel in Joins.Of(m, wall.Id))
        {
            z0 = double.NegativeInfinity; z1 = double.PositiveInfinity;
            var join = Joins.Compute(m, rel, paths, out detail, null);
            if (join is not { Kind: JoinKind.L or JoinKind.X, A: not null, B: not null }) continue;
            var onA = rel.Relating == wall.Id;
            var mySide = (onA ? join.A : join.B)!;
            // An elbow gives gaps only when this wall is the one running through.
            if (join.Kind == JoinKind.L && !mySide.RunsThrough) continue;
            var other = m.Get(Joins.Other(rel, wall.Id));
            if (other == null || PathCurve.Of(other).IsArc) continue;
            var otherEnd = (onA ? join.B : join.A)!;
            var otherWhich = otherEnd.Connection == Connection.AtStart ? 0
                : otherEnd.Connection == Connection.AtEnd ? 1 : -1;
            if (join.Kind == JoinKind.L && otherWhich >= 0)
            {
                var node = Joins.NodeOf(m, other, otherWhich);
                // Exactly two other ends at the node, not counting this wall's start, make it a
                // node handled by NodeGaps.
                if (node != null && node.Count(e => !(e.Item1 == wall && e.Item2 == 0)) == 2)
                {
                    var at = otherWhich == 0 ? Start(other) : End(other);
                    // Each node is handled once, however many of its walls join this one.
                    if (nodesDone.Any(p => (p - at).Length < 1e-6)) continue;
                    nodesDone.Add(at);
                    NodeGaps(m, wall, at, node.Where(e => e.Item1 != wall).Prepend((other, otherWhich)).ToList(),
                             bands, gap);
                    continue;
                }
            }
            var os = Start(other); var oe = End(other);
            var od = (oe - os).Length < MinLength ? (Vec2?)null : (oe - os).Normalized();
            if (od == null) continue;
            if (System.Math.Abs(Vec2.Cross(dir, od.Value)) < 1e-6) continue;
            System.Func<double, Cutter> cut = offset => new Cutter(os + od.Value.Perp * offset, od.Value);
            // Where the other wall's face at an offset crosses this wall's axis, along it.
            double Along(double offset) => Vec2.Cross(os + od.Value.Perp * offset - start, od.Value) / Vec2.Cross(dir, od.Value);
            var otherBands = Section(m, other);
            var otherBase = Spatial.Base(m, other);
            var otherTop = otherBase + HeightOf(m, other);
            // The range is kept open-ended on a side where the other wall reaches as far as this
            // wall, or beyond.
            if (otherBase > wallBase + 1e-6) z0 = otherBase - wallBase;
            if (otherTop < wallTop - 1e-6) z1 = otherTop - wallBase;
            var myRank = ranked(wall) ?? 0;
            var otherRank = ranked(other) ?? 0;
            // Sign of the difference: +1, 0 or -1; walls with no ranking count as 0.
            var elements = System.Math.Sign(myRank - otherRank);
            // An elbow always runs through; at a beam joint the wall holding it does.
            var through = join.Kind == JoinKind.L ? true
                : CoreThrough(bands, otherBands, elements, byElement: true, mySide.RunsThrough) == true;
            if (!through)
            {
                foreach (var band in bands)
                {
                    var hiStop = TeeStop(band, otherBands, 1);
                    var loStop = TeeStop(band, otherBands, -1);
                    // Stops that cross or meet leave no gap for that band.
                    if (hiStop > loStop + 1e-9) gap(band, cut(loStop), cut(hiStop));
                }
                continue;
            }
            // A beam crosses both faces; an elbow only the face towards the other wall's far end.
            var sides = join.Kind == JoinKind.X
                ? new[] { 1, -1 }
                : new[] { System.Math.Sign(Vec2.Dot(((os - join.Point).Length
                    > (oe - join.Point).Length ? os : oe) - join.Point, reach)) };
            if (sides[0] == 0) continue;
            var openBands = otherBands
                .Where(e => e.To - e.From > 1e-12)
                .Select(e => (band: e,
                    sides: sides.Select(s => (s, along: Along(e.Rank >= bands[0].Rank ? e.To : e.From) * s)).ToList()))
                .ToList();
            foreach (var b in bands)
            {
                var visible = openBands.Where(x => x.band.From <= b.To + 1e-9 && x.band.To >= b.From - 1e-9)
                    .Select(x => (from: x.band.From, to: x.band.To)).OrderBy(x => x.from).ToList();
                // Overlapping or touching bands of the other wall merge into one run, so each run
                // makes one gap rather than several overlapping ones.
                var runs = new List<(double from, double to)>();
                foreach (var v in visible)
                    if (runs.Count > 0 && v.from <= runs[^1].to + 1e-9)
                        runs[^1] = (runs[^1].from, System.Math.Max(runs[^1].to, v.to));
                    else runs.Add(v);
                foreach (var (lo, hi) in runs)
                    gap(b, cut(lo), cut(hi));
            }
        }
        return b =>
        {
            var list = new List<Crossing>();
            // A copy is returned, so callers may change it without touching the stored gaps.
            list.AddRange(gaps.TryGetValue(b.Index, out var g) ? g : new());
            return list;
        };
    }

    // The solid a crossing gap removes from one band: the band's strip between
    // the gap's two cutters, extruded over the gap's height range.
    private static Solid GapBody(Crossing g, Band band, Vec2 start, Vec2 dir,
        double length, double z, double built)
    {
        var left = dir.Perp;
        Vec2 P(double along, double across) => start + dir * along + left * across;
        // Wide enough to reach both end faces through the wall's own skew.
        var far = length + 10.0;
        IReadOnlyList<Vec2> quad = [P(-10, band.From - 0.01), P(far, band.From - 0.01),
                                    P(far, band.To + 0.01), P(-10, band.To + 0.01)];
        var mid = start + left * ((band.From + band.To) / 2.0);
        double AlongOf(Cutter c) => Vec2.Cross(c.Point - mid, c.Dir) / Vec2.Cross(dir, c.Dir);
        // Skew either way, whichever end meets it first.
        var lo = mid - dir * (length + 20.0);
        var hi = mid + dir * (2.0 * length + 20.0);
        var (first, second) = AlongOf(g.A) <= AlongOf(g.B) ? (g.A, g.B) : (g.B, g.A);
        // Signs are taken at points past each end so the clip keeps the side facing the other
        // cutter, whichever way each cutter's direction points.
        var sa = System.Math.Sign(SideOf(first, lo));
        var sb = System.Math.Sign(SideOf(second, hi));
        quad = Polygon2.ClipHalf(Polygon2.ClipHalf(quad, p => sa * SideOf(first, p), 0), p => sb * SideOf(second, p), 0);
        if (quad.Count < 3 || System.Math.Abs(Polygon2.SignedArea(quad)) < 1e-8) return null;
        // Open ends stand in 100 below the base and 100 above the built height.
        var g0 = double.IsNegativeInfinity(g.Z0) ? -100 : g.Z0;
        var g1 = double.IsPositiveInfinity(g.Z1) ? built + 100 : g.Z1;
        var zLo = g0; var zHi = g1;
        // A gap of no height gives no solid, like one of no area.
        if (zHi - zLo <= 1e-6) return null;
        return Prism.ExtrudeFootprint(quad, z + zLo, zHi - zLo, "gap");
    }

    // At a node of walls, a gap for each band on the node's side of the core,
    // between the cutters of the two ends that NodeRound marks.
    private static void NodeGaps(IModelView m, Entity wall, Vec2 node,
        IReadOnlyList<(Entity, int)> ends, IReadOnlyList<Band> bands,
        System.Action<Band, Cutter, Cutter> gap)
    {
        var all = ends.Append((wall, 0)).Append((wall, 1)).ToList();
        var rounds = NodeRound(m, node, all);
        if (rounds == null) return;
        var round = rounds.Where(x => x.Item3).ToList();
        // Only a node with exactly two marked ends gives a gap.
        if (round.Count != 2) return;
        var into = (End(wall) - Start(wall)).Normalized();
        var other = ends[0].Item2 == 0 ? End(ends[0].Item1) : Start(ends[0].Item1);
        var side = System.Math.Sign(Vec2.Cross(into, other - node));
        var me = new CornerEdges(bands, 1);
        foreach (var b in bands)
        {
            if (b.To - b.From < 1e-12) continue;
            // Bands on the core's far side from the node are skipped; a side of zero counts as the
            // low side.
            if (side > 0 && b.From < me.CoreHi - 1e-9 || side <= 0 && b.To > me.CoreLo + 1e-9) continue;
            if (EndCutter(round[0], b) is not { } a || EndCutter(round[1], b) is not { } c) continue;
            gap(b, a, c);
        }
    }

    // Which side of a cutter's line a point lies on, and how far: positive to the cutter's left.
    private static double SideOf(Cutter c, Vec2 p) => Vec2.Cross(c.Dir, p - c.Point);

    // The cutter along a node leg's end edge across one band, or null where the edge has no length.
    private static Cutter? EndCutter((Entity Element, int End, bool RunsThrough, Vec2 Start, Vec2 Dir, double Length, double Angle, IReadOnlyList<Band> Bands, Func<double, double> Edge) leg, Band b)
    {
        var a = NodePoint(leg, b.From);
        var d = NodePoint(leg, b.To) - a;
        return d.Length < 1e-9 ? null : new Cutter(a, d.Normalized());
    }

    // The footprint cut at each gap: the parts before its first cutter and after
    // its second are kept, the part between them is dropped.
    private static List<System.Collections.Generic.IReadOnlyList<Vec2>> Pieces(
        System.Collections.Generic.IReadOnlyList<Vec2> footprint,
        System.Collections.Generic.IReadOnlyList<(Cutter, Cutter)> gaps,
        Vec2 start, Vec2 dir, double length)
    {
        var pieces = new List<System.Collections.Generic.IReadOnlyList<Vec2>> { footprint };
        // No gaps returns the footprint itself as the only piece.
        if (gaps.Count == 0) return pieces;
        var mid = start + dir.Perp * Vec2.Dot(Polygon2.Centroid(footprint) - start, dir.Perp);
        double Along(Cutter C) => Vec2.Cross(C.Point - mid, C.Dir) / Vec2.Cross(dir, C.Dir);
        var far = length + 1.0;
        foreach (var (l0, p0) in gaps)
        {
            var (first, second) = Along(l0) <= Along(p0) ? (l0, p0) : (p0, l0);
            var lo = mid - dir * far;
            var hi = mid + dir * (2.0 * length + 1.0);
            // Each sign is read at a point beyond the footprint's far end, so the kept side of
            // each cutter is the side away from the gap, whatever way the cutter faces.
            var sa = System.Math.Sign(SideOf(first, lo));
            var sb = System.Math.Sign(SideOf(second, hi));
            var split = new List<System.Collections.Generic.IReadOnlyList<Vec2>>();
            foreach (var piece in pieces)
            {
                // The part before the first cutter and the part after the second are kept
                // separately; the span between them is never added, so each gap removes its strip
                // from every piece.
                var keep = Polygon2.ClipHalf(piece, q => SideOf(first, q) * sa, 0);
                var gap = Polygon2.ClipHalf(piece, q => SideOf(second, q) * sb, 0);
                if (keep.Count >= 3 && System.Math.Abs(Polygon2.SignedArea(keep)) > 1e-8)
                    split.Add(keep);
                if (gap.Count >= 3 && System.Math.Abs(Polygon2.SignedArea(gap)) > 1e-8)
                    split.Add(gap);
            }
            pieces = split;
        }
        return pieces;
    }
}
