using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class BuildingTrace
{
    /// <summary>The outline round the walls of a storey: the block of walls round the point when one is
    /// given, else the block enclosing the most; run counter-clockwise along the walls' outer core faces.
    /// Null, with the reason, where the walls do not close.</summary>
    public static (Traced? Traced, string? Doubt) Of(IModelView m, IServices services, string storeyId, Vec2? at)
    {
        var walls = new List<W>();
        foreach (var e in m.OfClass("IfcWall"))
        {
            if (Spatial.StoreyOf(m, e.Id)?.Id != storeyId || e.Attrs["start"] is null || e.Attrs["end"] is null) continue;
            var c = PathCurve.Of(e);
            if (c.Length < Tol) continue;
            var bands = Walls.SectionPlumb(m, e);
            if (bands.Count == 0) continue;
            // The core band bounds the trace; a wall without one is taken whole.
            var core = bands.Where(b => b.Core).ToList();
            var span = core.Count > 0 ? core : bands.ToList();
            double lo = span.Min(b => b.From), hi = span.Max(b => b.To);
            walls.Add(new W(e, c, lo, hi, (bands.Max(b => b.To) - bands.Min(b => b.From)) / 2));
        }
        if (walls.Count == 0) return (null, "There are no walls on the storey.");

        // Each wall's ends are its first two anchors, 2w and 2w+1.
        var g = new Graph(walls);
        for (int i = 0; i < walls.Count; i++) { g.AddAnchor(i, 0); g.AddAnchor(i, walls[i].C.Length); }
        var index = walls.Select((w, i) => (w.E.Id, i)).ToDictionary(x => x.Id, x => x.i);
        var virtuals = new List<(int A, int B)>();
        // The joins the walls keep: each meeting links the anchors of the two walls there.
        if (services?.Get<IPathElements>() is { } paths)
            foreach (var r in walls.SelectMany(w => Joins.Of(m, w.E.Id)).DistinctBy(r => r.Id))
            {
                if (r.Related.Count == 0 || !index.TryGetValue(r.Relating, out int ia)
                    || !index.TryGetValue(r.Related[0], out int ib)) continue;
                if (Joins.Compute(m, r, paths, out _) is not { A: { } sa, B: { } sb } j) continue;
                virtuals.Add((g.Node(ia, sa, j), g.Node(ib, sb, j)));
            }
        // Ends drawn onto each other count as met, joined or not.
        for (int a = 0; a < 2 * walls.Count; a++)
            for (int b = a + 1; b < 2 * walls.Count; b++)
                if (a / 2 != b / 2 && (g.Pos(a) - g.Pos(b)).Length < Tol) virtuals.Add((a, b));

        var (all, _) = g.Build(virtuals);
        // A link of no length joins its two nodes into one place: the walk passes it by.
        var place = new UnionFind(g.NodeCount);
        bool Point(Edge e) => e.Wall < 0 && (e.P1 - e.P0).Length < 1e-9;
        var edges = Bridges.Without(all, g.NodeCount);
        foreach (var e in edges.Where(Point)) place.Union(e.N0, e.N1);
        edges = [.. edges.Where(e => !Point(e))];
        if (edges.Count == 0) return (null, "The walls do not close round the building.");

        // Half-edges leaving each place, with the heading they leave at.
        var leaving = Enumerable.Range(0, g.NodeCount).Select(_ => new List<(int Edge, bool Fwd, double Angle)>()).ToArray();
        for (int i = 0; i < edges.Count; i++)
            foreach (var fwd in new[] { true, false })
            {
                var (node, dir) = Leave(edges[i], fwd, walls);
                leaving[place.Find(node)].Add((i, fwd, Math.Atan2(dir.Y, dir.X)));
            }

        // Every face, walked with it on the left: at each node the sharpest turn to the left. The
        // outside of a block of walls comes out clockwise.
        var seen = new HashSet<(int, bool)>();
        var outsides = new List<List<(Edge Edge, bool Fwd)>>();
        for (int i = 0; i < edges.Count; i++)
            foreach (var fwd0 in new[] { true, false })
            {
                var face = new List<(Edge Edge, bool Fwd)>();
                var h = (i, fwd0);
                while (seen.Add(h) && face.Count <= 2 * edges.Count)
                {
                    var e = edges[h.Item1];
                    face.Add((e, h.Item2));
                    var (back, backDir) = Leave(e, !h.Item2, walls);
                    int at0 = place.Find(h.Item2 ? e.N1 : e.N0);
                    double reverse = Math.Atan2(backDir.Y, backDir.X);
                    var next = leaving[at0].MinBy(o =>
                    {
                        double d = (reverse - o.Angle) % (2 * Math.PI);
                        if (d < 0) d += 2 * Math.PI;
                        return d < 1e-9 ? 2 * Math.PI : d;
                    });
                    h = (next.Edge, next.Fwd);
                }
                if (face.Count >= 2 && Polygon2.SignedArea(Ring(face)) < -1e-9) outsides.Add(face);
            }
        if (outsides.Count == 0) return (null, "The walls do not close round the building.");

        var chosen = at is { } p
            ? outsides.Where(f => Polygon2.Contains(Ring(f), p)).MinBy(f => -Polygon2.SignedArea(Ring(f)))
            : outsides.MaxBy(f => -Polygon2.SignedArea(Ring(f)));
        if (chosen is null) return (null, $"No walls close round the point {Pt(at!.Value)}.");

        // The links between joined walls only carry the walk: the walls' own faces meet at the corners.
        var (corners, rises) = Offset(chosen.Where(h => h.Edge.Wall >= 0).ToList(), walls);
        // Counter-clockwise, as outlines are kept.
        corners.Reverse();
        var ids = chosen.Where(h => h.Edge.Wall >= 0).Select(h => walls[h.Edge.Wall].E.Id).Distinct().ToList();
        return (new Traced(corners, ArcOutline.Reversed(rises)!, ids), null);
    }

    /// <summary>The points a walk of half-edges leaves from.</summary>
    static List<Vec2> Ring(List<(Edge Edge, bool Fwd)> face) => [.. face.Select(h => h.Fwd ? h.Edge.P0 : h.Edge.P1)];

    /// <summary>The core face a half-edge runs along on its left: the wall's left core face walked
    /// forwards, its right one walked backwards; a virtual edge is its own chord.</summary>
    static Face FaceOf(Edge e, bool fwd, List<W> walls)
    {
        if (e.Wall < 0)
        {
            Vec2 a = fwd ? e.P0 : e.P1, b = fwd ? e.P1 : e.P0;
            return new Face(a, b, (b - a).Normalized(), false, default, 0, 0);
        }
        var w = walls[e.Wall];
        double y = fwd ? w.CoreHi : w.CoreLo;
        Vec2 from = w.C.At(fwd ? e.S0 : e.S1, y), to = w.C.At(fwd ? e.S1 : e.S0, y);
        if (!w.C.IsArc) return new Face(from, to, (to - from).Normalized(), false, default, 0, 0);
        // A positive rise runs clockwise about the centre; walking backwards turns the other way.
        int sense = (w.C.Rise > 0 ? -1 : 1) * (fwd ? 1 : -1);
        return new Face(from, to, (to - from).Normalized(), true, w.C.Centre, (from - w.C.Centre).Length, sense);
    }

    private sealed partial class Graph
    {
        /// <summary>Where an anchor lies in plan, on its wall's axis.</summary>
        public Vec2 Pos(int anchor) => walls[_anchors[anchor].Wall].C.PointAt(_anchors[anchor].S);

        /// <summary>The anchor on wall <paramref name="wi"/> nearest <paramref name="p"/>, added there.</summary>
        int FindAnchor(int wi, Vec2 p) =>
            AddAnchor(wi, Math.Clamp(walls[wi].C.Project(p), 0, walls[wi].C.Length));
    }
}
