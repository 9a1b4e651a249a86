using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Civil;

// the boundary points of a terrain survey's grid, kept in the survey's own attributes, and the spreading of corner movements
// to the grid points around them
public static class Cage
{
    public const string Key = "cage", ReachKey = "cageReach";
    // how near a cage point must be to a grid point to find it again
    private const double Match = 0.001;

    public static List<Vec2> Of(Entity t) => PointLists.Xy(t.Attrs[Key]);

    // the grid point indices a cage selects, on the entity's own current grid
    public static List<int> Indices(Entity t) => IndicesOf(Terrains.Points(t), Of(t));

    // the grid point indices a cage selects of a given grid: the point each cage corner snaps to, or the nearest one within Match
    public static List<int> IndicesOf(IReadOnlyList<Vec3> pts, IReadOnlyList<Vec2> cage)
    {
        if (cage.Count == 0) return new();
        var at = new System.Collections.Generic.Dictionary<(long, long), int>();
        // TryAdd keeps the lowest index when two grid points round to the same key.
        for (int i = 0; i < pts.Count; i++) at.TryAdd(KeyOf(pts[i].Xy), i);
        var ids = new System.Collections.Generic.SortedSet<int>();
        foreach (var c in cage)
            if (at.TryGetValue(KeyOf(c), out int direct)) ids.Add(direct);
            else
            {
                // Starting bd at Match means a corner with no grid point within 0.001 selects
                // nothing.
                int best = -1; double bd = Match;
                // Using <= means that at equal distance the later index wins.
                for (int i = 0; i < pts.Count; i++) { double d = (pts[i].Xy - c).Length; if (d <= bd) { bd = d; best = i; } }
                if (best >= 0) ids.Add(best);
            }
        // The sorted set removes duplicates and returns the indices in ascending order.
        return ids.ToList();
    }

    private static (long, long) KeyOf(Vec2 p) => ((long)System.Math.Round(p.X / Match), (long)System.Math.Round(p.Y / Match));

    public static void Write(JsonObject attrs, IReadOnlyList<Vec3> pts, System.Collections.Generic.IEnumerable<int> indices)
    {
        // Out-of-range and repeated indices are dropped, and the points are written in index
        // order, not in path order.
        var outline = indices.Where(i => i >= 0 && i < pts.Count).Distinct().OrderBy(i => i).Select(i => pts[i].Xy).ToList();
        // An empty selection removes the attribute instead of writing an empty list.
        if (outline.Count > 0) attrs[Key] = Terrains.ContourJson(outline); else attrs.Remove(Key);
    }

    // keeps only the cage points still found on the grid (and inside the given outline, if one is passed)
    public static void Prune(JsonObject attrs, IReadOnlyList<Vec3> pts, IReadOnlyList<Vec2> within = null)
    {
        if (attrs[Key] == null) return;
        // pts[i] is always in range here, because IndicesOf only returns indices into pts.
        var kept = IndicesOf(pts, PointLists.Xy(attrs[Key])).Where(i => within == null || Polygon2.Contains(within, pts[i].Xy));
        Write(attrs, pts, kept);
    }

    // a cage's reach: the passed one if positive, else twice the mean distance from each control point to its nearest other,
    // else half the smaller side of the points' bounding box (at least 1)
    public static double Reach(IReadOnlyList<Vec2> controls, IReadOnlyList<Vec3> pts, double? set)
    {
        if (set is > 0) return set.Value;

        if (controls.Count >= 2)
        {
            double total = 0;
            // Points that share a position give a nearest distance of zero; when they all do, the
            // spacing check below sends it to the bounding-box fallback.
            for (int i = 0; i < controls.Count; i++) total += controls.Where((_, j) => j != i).Min(o => (o - controls[i]).Length);
            double spacing = total / controls.Count;
            if (spacing > 1e-6) return 2 * spacing;
        }

        // A fixed reach of 10 is used when there are no points to measure.
        if (pts.Count == 0) return 10;
        double w = pts.Max(p => p.X) - pts.Min(p => p.X), h = pts.Max(p => p.Y) - pts.Min(p => p.Y);
        return System.Math.Max(1, System.Math.Min(w, h) / 2);
    }

    // a grid point's shift: the corners' movements weighted by inverse squared distance, damped by the reach -- a point on a
    // corner takes that corner's own movement
    public static double Shift(IReadOnlyList<Vec2> controls, IReadOnlyList<double> moves, Vec2 at, double reach)
    {
        // The weight starts at 1/reach², which pulls the result toward zero: one corner at
        // distance reach moving by 2 shifts the point by 2·(1/r²)/(2/r²) = 1.
        double pull = 0, weight = 1 / (reach * reach);
        for (int i = 0; i < controls.Count; i++)
        {
            var d = controls[i] - at; double d2 = Vec2.Dot(d, d);
            // This also keeps the division 1/d2 away from zero.
            if (d2 < 1e-12) return moves[i]; // on the entered corner: its own movement
            double w = 1 / d2; pull += w * moves[i]; weight += w;
        }
        return pull / weight;
    }

    // raises every grid point that is neither a cage corner nor fixed by the shift the cage corners' movements give it
    public static void Follow(Entity t, List<Vec3> pts, IReadOnlyDictionary<int, double> moves, ISet<int> fixedOnes)
    {
        var cage = IndicesOf(pts, Of(t));
        // Nothing moves unless at least one of the moved indices is a cage corner.
        if (cage.Count == 0 || !moves.Keys.Any(cage.Contains)) return;
        var corners = cage.Select(i => pts[i].Xy).ToList();
        // Corners that are not in moves count as moving by 0, so they hold the surface around them
        // down.
        var movesOf = cage.Select(i => moves.TryGetValue(i, out double m) ? m : 0).ToList();
        double reach = Reach(corners, pts, t.Attrs[ReachKey]?.Number());
        var isCorner = cage.ToHashSet();
        for (int i = 0; i < pts.Count; i++) if (!isCorner.Contains(i) && !fixedOnes.Contains(i)) { var m = Shift(corners, movesOf, pts[i].Xy, reach); if (m != 0) pts[i] = pts[i] with { Z = pts[i].Z + m }; }
    }

    // the points nearest each node of a grid of the given spacing laid from the points' lower-left corner
    public static List<int> Grid(IReadOnlyList<Vec3> pts, double spacing)
    {
        if (pts.Count == 0) return new();
        double minX = pts.Min(p => p.X), minY = pts.Min(p => p.Y);
        var nearest = new System.Collections.Generic.Dictionary<(long, long), (int, double)>();
        for (int i = 0; i < pts.Count; i++)
        {
            long x = (long)System.Math.Round((pts[i].X - minX) / spacing), y = (long)System.Math.Round((pts[i].Y - minY) / spacing);
            var at = new Vec2(minX + x * spacing, minY + y * spacing);
            double d = (pts[i].Xy - at).Length;
            // The 1e-9 margin keeps the earlier index when two distances tie.
            if (!nearest.TryGetValue((x, y), out var b) || d < b.Item2 - 1e-9) nearest[(x, y)] = (i, d);
        }
        return nearest.Values.Select(b => b.Item1).OrderBy(i => i).ToList();
    }

    // the grid points nearest each vertex of the survey's boundary outline (or of its boundary loop when it has no outline)
    public static List<int> Rim(Entity t, IReadOnlyList<Vec3> pts)
    {
        var outline = Terrains.BoundaryOutline(t);
        // An outline with fewer than three vertices is not a polygon, so the boundary loop is used
        // in its place.
        var perimeter = outline != null && outline.Count >= 3 ? outline.ToList() : Terrains.BoundaryLoop(Terrains.Of(t));
        var ids = new System.Collections.Generic.SortedSet<int>();
        foreach (var p in perimeter)
        {
            int best = -1; double bd = double.MaxValue;
            for (int i = 0; i < pts.Count; i++) { double d = (pts[i].Xy - p).Length; if (d < bd) { bd = d; best = i; } }
            if (best >= 0) ids.Add(best);
        }
        return ids.ToList();
    }
}
