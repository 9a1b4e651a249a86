using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>Auto-dimension: one case at a time.</summary>
public static class RoomDimensions
{
    /// <summary>The shortest room edge worth a marker: narrower than this is a
    /// junction — slab jogs, offsets, tiny steps — not a side of the room.</summary>
    public const double MinSide = 0.3;

    /// <summary>
    /// A corner stops a run only if it lies within this of the edge's line and more than this
    /// inside either end, since the ends are already stops.
    /// </summary>
    const double OnSide = 0.002;

    /// <summary>The plan item kind of a room's outline, and the property a
    /// dimension keeps its room's id under.</summary>
    public const string RoomKey = "room";

    /// <summary>The property naming which string (by kind) a dimension belongs to.</summary>
    public const string StringKey = "roomString";

    /// <summary>Dimension rooms: each room's sides → dimension strings, set off
    /// at the view's scale; re-running replaces the room's earlier dimensions.
    /// Selected spaces, or every space of this view's storey.</summary>
    public static (int Rooms, int Dims) Add(
        ICommandContext ctx,
        Entity view,
        IReadOnlyCollection<string>? ids,
        double? offset,
        Func<Vec2, Vec2, DimEndRef> hold,
        ViewDrawing drawing,
        DimensionRules? rules = null)
    {
        var m = ctx.Model;
        var storey = view.Str("storeyId");
        // With ids, an id that is no space throws before anything is removed. An empty selection
        // dimensions nothing; only a null one takes the whole storey.
        var rooms = ids?.Select(id => m.Get(id) is { } r && r.Class == "IfcSpace"
                ? r
                : throw new CommandException("Only rooms are dimensioned this way: select rooms, or none for every room of the plan."))
            .ToList()
            ?? m.OfClass("IfcSpace").Where(r => Spatial.StoreyOf(m, r.Id)?.Id == storey).ToList();
        // The view's cut corners, minus the rooms' own: a room bounds what's
        // in it, so rooms aren't corners.
        var cuts = Corners(drawing, rooms.Select(r => r.Id).ToHashSet());
        // A view without a scale is treated as scale 100.
        var scale = view.NumOrNull("scale") ?? 100.0;
        rules ??= DimensionRules.RoomDefault;
        // The view's narrow openings: their jambs are not stops of a string,
        // so a narrow door doesn't split a run into pieces.
        var narrow = rules.MinOpening > 0
            ? ctx.Services.All<IWallOpenings>()
                .SelectMany(s => s.Openings(m)).Where(o => o.Width < rules.MinOpening)
                .Select(o => (new Vec2(o.Left.X, o.Left.Y), new Vec2(o.Right.X, o.Right.Y))).ToList()
            : [];
        // Counts only rooms that got at least one string.
        var rooms_ = 0; var dims = 0;
        foreach (var room in rooms)
        {
            var fp = ctx.Query.Geometry(room.Id)?.Plan?.FirstOrDefault(p => p.Kind == RoomKey);
            // An unusable outline is skipped before the removal below, so that room's earlier
            // dimensions stay.
            if (fp is null || fp.Points.Count < 3) continue;

            // Re-running replaces the room's dimensions.
            foreach (var old in m.OfClass("IfcAnnotation")
                .Where(a => a.PredefinedType == "DIMENSION" && a.Str("viewId") == view.Id && a.Str(RoomKey) == room.Id).ToList())
                ctx.Remove(old.Id);

            // The gap: the given offset, or the rules' offset at the view's scale.
            var offsetM = offset ?? rules.Offset * scale / 1000;
            var strings = Strings(fp.Points, cuts, offsetM);
            var k = 0;
            foreach (var (all, onWall, toRoom) in strings)
            {
                // A string's inner stops at a narrow opening's jambs are
                // dropped; its ends stay.
                var dir = (all[^1] - all[0]).Normalized();
                // The ends always pass, so onD never has fewer than two stops.
                var onD = all.Where((p, i) => i == 0 || i == all.Count - 1
                    || !narrow.Any(o => Jamb(p, dir, o.Item1) || Jamb(p, dir, o.Item2))).ToList();
                // si only advances for a written string, so a skipped overall leaves no empty row.
                int si = 0;
                foreach (var by in rules.Order)
                {
                    List<Vec2> ds = by == "overall" ? [onD[0], onD[^1]] : onD;
                    if (by == "overall" && onD.Count == 2 && rules.Has("details")) continue; // the details run already covers this stretch
                    // Each further string sits one spacing deeper into the room. For example,
                    // spacing 7 at scale 100 steps 0.7 per row.
                    var at = onWall + toRoom * (si++ * rules.Spacing * scale / 1000);
                    var props = new JsonObject { ["viewId"] = view.Id, ["at"] = new JsonArray(at.X, at.Y), [RoomKey] = room.Id };
                    // A details string carries no StringKey.
                    if (by != "details") props[StringKey] = by;
                    if (rules.DimStyle is not null) props["dimStyle"] = rules.DimStyle;
                    Dimensions.Write(props, ds.Select(p => (p, hold(p, dir))).ToList(), null);
                    ctx.Add(new Entity(ctx.NewId(), "IfcAnnotation",
                        $"Dimension {room.Name}".Trim(), props, "DIMENSION"));
                    k++; dims++;
                }
            }
            if (k > 0) rooms_++;
        }
        return (rooms_, dims);
    }

    /// <summary>
    /// A stop counts as a jamb within 0.03 along the string and up to 1.0 across it.
    /// </summary>
    static bool Jamb(Vec2 p, Vec2 u, Vec2 jamb)
        => Math.Abs(Vec2.Dot(p - jamb, u)) <= 0.03 && Math.Abs(Vec2.Cross(u, p - jamb)) <= 1.0;

    /// <summary>The view's cut corners: every loop vertex of every cut, bar
    /// the cuts of the given rooms.</summary>
    static List<Vec2> Corners(ViewDrawing? d, ISet<string> rooms)
        => d is null ? [] : [.. d.Cuts.Where(p => !rooms.Contains(p.Element)).SelectMany(p => p.Loops.SelectMany(l => l))];

    /// <summary>One string per outline edge of at least <see cref="MinSide"/>:
    /// the edge's run, stopped at every corner lying on it. Each string comes
    /// with its anchor, `offset` off the edge's midpoint, and the normal into
    /// the room.</summary>
    public static List<(List<Vec2> Points, Vec2 OnWall, Vec2 ToRoom)> Strings(IReadOnlyList<Vec2> outline, IReadOnlyList<Vec2> corners, double offset)
    {
        var all = Sides(outline);
        var result = new List<(List<Vec2>, Vec2, Vec2)>();
        // Fewer than three sides after tidying is no room, so it gets no strings.
        if (all.Count < 3) return result;
        var area = Polygon2.SignedArea(all);
        // A zero-area outline has no inside. The area's sign decides which normal points into the
        // room.
        if (Math.Abs(area) < 1e-9) return result;
        // The offset is capped at a quarter of the room's smaller extent.
        offset = Math.Min(offset, Math.Min(all.Max(p => p.X) - all.Min(p => p.X), all.Max(p => p.Y) - all.Min(p => p.Y)) / 4);
        for (int i = 0; i < all.Count; i++)
        {
            var a = all[i]; var b = all[(i + 1) % all.Count];
            var edge = b - a; var l = edge.Length;
            if (l < MinSide) continue; // a jog, not a side
            var u = edge * (1 / l);
            var n = area > 0 ? new Vec2(-u.Y, u.X) : new Vec2(u.Y, -u.X);
            // Both ends are always stops.
            var dd = new List<double> { 0, l };
            foreach (var c in corners)
            {
                var s = Vec2.Dot(c - a, u);
                if (s <= OnSide || s >= l - OnSide || Math.Abs(Vec2.Cross(u, c - a)) > OnSide) continue;
                dd.Add(s);
            }
            // Sorted, so stops run from a to b. Any stop within 0.005 of the last one kept is
            // dropped.
            dd.Sort();
            var pts = new List<Vec2>();
            foreach (var s in dd)
                if (pts.Count == 0 || Vec2.Dot(a + u * s - pts[^1], u) > 0.005) pts.Add(a + u * s);
            // If a corner lies just short of b, the end stop l is the one dropped. Overwriting
            // restores b exactly.
            pts[^1] = b; // the walked corners build the run — the closing vertex comes back exact
            // The string lands at the OUTLINE'S edge — the wall face you measure
            // from — and the dimension runs `offset` off it.
            result.Add((pts, a + u * (l / 2) + n * offset, n));
        }
        return result;
    }

    /// <summary>The outline, tidied for dimensioning: repeated vertices and a
    /// repeated closing vertex are dropped, and so is every vertex where the
    /// outline runs straight on; a reversal (a spur's tip) stays a corner.</summary>
    static List<Vec2> Sides(IReadOnlyList<Vec2> outline)
    {
        var ps = new List<Vec2>();
        foreach (var p in outline)
            if (ps.Count == 0 || (p - ps[^1]).Length > 1e-6) ps.Add(p);
        // Drops the closing vertex that repeats the first.
        if (ps.Count > 1 && (ps[0] - ps[^1]).Length <= 1e-6) ps.RemoveAt(ps.Count - 1);
        bool removed = true;
        // Each removal changes its neighbours' turns, so the scan restarts. It stops once fewer
        // than three points remain.
        while (removed && ps.Count >= 3)
        {
            removed = false;
            for (int i = 0; i < ps.Count; i++)
            {
                var prev = ps[(i + ps.Count - 1) % ps.Count];
                var cur = ps[i]; var next = ps[(i + 1) % ps.Count];
                var da = cur - prev; var db = next - cur;
                // A vertex on a zero-length edge, or where the walk runs straight
                // on (within half a degree), is dropped. A REVERSAL (antiparallel
                // — a spur's tip, a dead-end nub) is a real corner and stays.
                if (da.Length < 1e-9 || db.Length < 1e-9 || (Math.Abs(Vec2.Cross(da.Normalized(), db.Normalized())) < Math.Sin(0.008726646259971648) && Vec2.Dot(da, db) > 0)) { ps.RemoveAt(i); removed = true; break; }
            }
        }
        return ps;
    }
}
