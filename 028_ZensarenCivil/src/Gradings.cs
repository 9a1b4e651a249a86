/*
 * Builds grading elements from their stored attributes, as either a patch surface spanning several
 * edges or a slope that runs from one edge down to the ground, to a width or to a level. Each edge
 * either follows another element's line by its id or carries points of its own. ShapeOf is the
 * single entry point: it finds the terrain, resolves the edges through Edges and LineOf, and
 * builds a patch (Join, Rulings, Delaunay) or a slope (Densify, Rays, Solve, Daylight, Weld).
 * Geometry, quantities, export classification, derived terrain lines, properties and every command
 * rebuild the Shape from the model on each call. Nothing is cached between calls.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// A static module with no mutable state: everything it knows about a grading lives in the entity's
/// attributes and in the elements its edges follow.
/// </summary>
public static class Gradings
{
    /// <summary>
    /// The entity class of every grading; Is, Of and Following all select by it.
    /// </summary>
    public const string Class = "ZensarenGrading";
    public const string Color = "#93c45f";
    public const string TerrainKey = "terrain";
    /// <summary>
    /// Surfaces[0], "auto", is what PatchShape uses when the stored surface is missing or not in
    /// this list.
    /// </summary>
    public static readonly string[] Surfaces = ["auto", "loft", "tin"];
    /// <summary>
    /// Targets[0], "ground", is the default that SlopeSpec.Of falls back to.
    /// </summary>
    public static readonly string[] Targets = ["ground", "width", "level"];
    /// <summary>
    /// An unknown or missing side is read as "out" by SlopeSpec.Of.
    /// </summary>
    public static readonly string[] Sides = ["out", "in", "left", "right"];

    /// <summary>
    /// Values of the "kind" attribute; ShapeOf treats anything other than Slope as a patch.
    /// </summary>
    public const string Patch = "patch";
    public const string Slope = "slope";

    public const string Material = "Grass";

    /// <summary>
    /// Written as "tol" on each derived line, and also the lower bound a stored spacing must exceed
    /// before SlopeSpec accepts it.
    /// </summary>
    public const double Tolerance = 0.05;

    /// <summary>
    /// Grades given as 1:N, that is N metres across for each metre of rise (cut) or fall (fill);
    /// used when cutSlope or fillSlope is missing or not positive.
    /// </summary>
    public const double DefaultCut = 2, DefaultFill = 3;
    /// <summary>
    /// The furthest a slope ray may reach in plan when maxWidth is unset or not positive; the width
    /// target is also clamped to it.
    /// </summary>
    public const double DefaultMaxWidth = 20;
    public const double DefaultSpacing = 1;
    public const double FanStep = 10; // °, between the rays of a fan round a corner

    /// <summary>
    /// Drawn for the patch ring, for daylight lines and as the grass hatch colour.
    /// </summary>
    public const string LineColor = "#4f7a35";
    /// <summary>
    /// Set to true on each area object that Derived yields, marking it as graded.
    /// </summary>
    public const string GradedKey = "graded";

    public static bool Is(Entity e) => e.Class == Class;

    /// <summary>
    /// Gradings saved as standalone have no terrain key, so they never match here.
    /// </summary>
    public static IEnumerable<Entity> Of(IModelView m, string terrainId) =>
        m.OfClass(Class).Where(e => e.Str(TerrainKey) == terrainId);

    /// <summary>The gradings whose edge follows <paramref name="id"/>, to re-shape when it moves or changes height.</summary>
    public static IEnumerable<Entity> Following(IModelView m, string id) =>
        m.OfClass(Class).Where(g => EdgeArgs(g).Any(a => (string?)a["id"] == id));

    /// <summary>
    /// Yields null when the grading has no terrain key, when the id is no longer in the model, or
    /// when the element found is not a terrain.
    /// </summary>
    public static Entity? TerrainOf(IModelView m, Entity e)
    {
        // An absent key becomes an empty id, so the lookup simply finds nothing.
        var t = m.Get(e.Str(TerrainKey) ?? "");
        return t is not null && Terrains.IsTerrain(t) ? t : null;
    }

    /// <summary>
    /// A missing or non-array "edges" attribute gives an empty list; entries that are not objects
    /// are skipped.
    /// </summary>
    private static List<JsonObject> EdgeArgs(Entity e) =>
        e.Attrs["edges"] is JsonArray a ? [.. a.OfType<JsonObject>()] : [];

    /// <summary>
    /// Compares in plan only, so two points stacked at different heights count as the same.
    /// </summary>
    private static bool Same(Vec2 a, Vec2 b) => (a - b).Length <= 1e-6;

    /// <summary>
    ///     The line a followed edge runs along: the breakline of a hardscape, a feature line with its
    ///     heights, the outline of a platform or a path's line. <c>Closed</c> when it bounds an area.
    /// </summary>
    private static (List<Vec3> Points, bool Closed)? LineOf(IModelView m, Entity x, List<string> problems, string name)
    {
        // A hardscape needs at least three corners; its breakline, not its corners, becomes the
        // closed line.
        if (Hardscapes.Is(x))
        {
            var corners = Hardscapes.Corners(x);
            if (corners.Count < 3) return null;
            return (Hardscapes.Breakline(x), true);
        }
        if (FeatureLines.Is(x))
        {
            // A single corner without a resolved height rejects the whole edge, so a partly
            // resolved line never reaches the surface.
            var (pts, _, unresolved) = FeatureLines.Resolve(m, x);
            if (unresolved.Count > 0 || pts.Count < 2)
            {
                problems.Add(name + ": " + x.Name + " has a corner without a height.");
                return null;
            }
            var closed = FeatureLines.SpecOf(x).Closed;
            var list = pts.ToList();
            // When the last point of a closed line repeats the first in plan, it is dropped:
            // closed rings in this file close implicitly back to vertex 0.
            if (closed && list.Count > 1 && Same(list[0].Xy, list[^1].Xy)) list.RemoveAt(list.Count - 1);
            return (list, closed);
        }
        // An earthworks cut that is not a ditch contributes its arc outline as a flat,
        // counter-clockwise ring at its "elevation", which is 0 when unset.
        if (x.Class == "IfcEarthworksCut" && !Ditches.Is(x))
        {
            var outline = ArcOutline.BuiltOf(x, "contour", "arcs");
            var z = x.Num("elevation", 0);
            if (outline.Count < 3) return null;
            return (Polygon2.EnsureCcw(outline).Select(p => p.At(z)).ToList(), true);
        }
        // For a corridor, the path vertices are kept only where the profile gives a height at
        // their station. The line stays open.
        if (Corridors.Is(x))
        {
            var line = LineProfiles.Of(m, x);
            var pts = new List<Vec3>();
            // Vertices with no profile height are skipped rather than guessed, so the line can
            // come out shorter than the path.
            for (var i = 0; i < line.Path.Count; i++)
                if (line.ZAt(line.Stations[i]) is { } z) pts.Add(line.Path[i].At(z));
            if (pts.Count < 2) return null;
            return (pts, false);
        }
        // Any other class leaves a problem and no line, so Edges skips that edge.
        problems.Add(name + ": a grading edge follows a hardscape, a feature line, a platform, or a path's, wall's or ditch's line.");
        return null;
    }

    /// <summary>The stored edges, each with its line and whether it closes an area.</summary>
    public static List<EdgeLine> Edges(IModelView m, Entity e, Func<Vec2, double?> ground,
        List<string> problems)
    {
        // Works in two passes: the first turns each stored argument into a 3D line; the second
        // opens closed lines where the argument or the patch asks for it.
        var args = EdgeArgs(e);
        var raw = new List<(EdgeLine Line, JsonObject Arg)>();
        for (var i = 0; i < args.Count; i++)
        {
            var a = args[i];
            // Names are numbered from 1 by position in the stored list and prefix every message
            // about that edge.
            var name = $"Edge {i + 1}";
            var src = (string?)a["id"];
            // A non-empty id means the edge follows another element. When that element has
            // vanished, only this edge is dropped and the others still resolve.
            if (!string.IsNullOrEmpty(src))
            {
                var x = m.Get(src);
                if (x is null) { problems.Add(name + ": what it followed is gone."); continue; }
                // LineOf has already recorded why it failed, so a null result is skipped here
                // without a second message.
                if (LineOf(m, x, problems, name) is { } line)
                    raw.Add((new EdgeLine(line.Points, line.Closed, src, name + " (" + x.Name + ")"), a));
                continue;
            }
            // An own edge stores plan points with optional heights; a missing height is taken from
            // the ground function.
            var (pts, heights) = FeatureLines.ReadPoints(a["points"]);
            if (pts.Count < 2) { problems.Add(name + ": it needs two points at least."); continue; }
            var list = new List<Vec3>();
            var ok = true;
            for (var k = 0; k < pts.Count; k++)
            {
                // For example, heights [null, 5] over ground at 2 give Zs of 2 and 5; a point with
                // neither a height nor ground under it stops the edge.
                var z = heights[k] ?? ground(pts[k]);
                if (z is null)
                {
                    problems.Add($"{name}: point {k + 1} has no elevation of its own and no terrain under it: give it one.");
                    ok = false;
                    // One point without a height drops the whole edge, not just that point.
                    break;
                }
                list.Add(pts[k].At(z.Value));
            }
            if (!ok) continue;
            // Only a literal true closes an own edge; a missing, non-boolean or false value leaves
            // it open.
            var closed = a["closed"] is JsonValue v && v.TryGetValue<bool>(out var c) && c;
            raw.Add((new EdgeLine(list, closed, null, name), a));
        }

        // A closed line opens between the two points the user gave; else, in a patch of several edges,
        // at the stretch of it that faces the other lines.
        var edges = new List<EdgeLine>();
        // Second pass. The raw list no longer lines up with the stored arguments by index wherever
        // an edge was dropped, so later lookups go by Source, not by position.
        for (var i = 0; i < raw.Count; i++)
        {
            var (line, a) = raw[i];
            // Open lines pass through unchanged.
            if (!line.Closed) { edges.Add(line); continue; }
            // Both openings are needed; with only one of them the line is treated as if neither
            // were given.
            var from = Vec(a["from"]); var to = Vec(a["to"]);
            if (from is not null && to is not null)
                edges.Add(line with { Points = Stretch(line.Points, from.Value, to.Value), Closed = false });
            else if (raw.Count > 1 && (string?)e.Attrs["kind"] == Patch)
            {
                // Auto-opening applies only to a patch with more than one resolved edge. Every
                // plan point of the other edges is offered to Facing as a target.
                var others = raw.Where((_, k) => k != i).SelectMany(x => x.Line.Points).Select(p => p.Xy).ToList();
                // The result is marked open even when Facing hands back the whole ring, which then
                // runs from vertex 0 to the last vertex without the closing segment.
                edges.Add(line with { Points = Facing(line.Points, others), Closed = false });
            }
            else edges.Add(line);
        }
        return edges;
    }

    private static Vec2? Vec(JsonNode? n) =>
        n is JsonArray a && a.Count >= 2 && Json.Number(a[0]) is { } x && Json.Number(a[1]) is { } y
            ? new Vec2(x, y) : null;

    // ----- opening a line: the stretch of it that faces the other edges ---------------------------

    /// <summary>Cumulative length along a ring, closing it back to its first vertex.</summary>
    private static double[] RingStations(IReadOnlyList<Vec3> ring)
    {
        // Holds Count + 1 stations, the last being the full perimeter with the closing segment
        // included; a unit square gives [0, 1, 2, 3, 4].
        var s = new double[ring.Count + 1];
        for (var i = 0; i < ring.Count; i++)
            s[i + 1] = s[i] + (ring[(i + 1) % ring.Count].Xy - ring[i].Xy).Length;
        return s;
    }

    /// <summary>Where on the ring the nearest point of it is, in length along it.</summary>
    private static double Project(IReadOnlyList<Vec3> ring, double[] st, Vec2 p)
    {
        // Starts at a distance of MaxValue so the first segment always wins; on a tie the earlier
        // segment is kept.
        var best = (d: double.MaxValue, s: 0.0);
        for (var i = 0; i < ring.Count; i++)
        {
            var a = ring[i].Xy; var b = ring[(i + 1) % ring.Count].Xy;
            var ab = b - a; var l2 = Vec2.Dot(ab, ab);
            // A zero-length segment is projected onto its start point, which avoids dividing by
            // zero.
            var f = l2 < 1e-18 ? 0 : Math.Clamp(Vec2.Dot(p - a, ab) / l2, 0, 1);
            var d = (a + ab * f - p).Length;
            // The station is interpolated within the winning segment, so the point can fall
            // between vertices.
            if (d < best.d) best = (d, st[i] + f * (st[i + 1] - st[i]));
        }
        return best.s;
    }

    /// <summary>The point of the ring at the given length along it.</summary>
    private static Vec3 RingAt(IReadOnlyList<Vec3> ring, double[] st, double s)
    {
        var total = st[^1];
        // Wraps s into [0, total): with total 4, s = 5 becomes 1 and s = -1 becomes 3.
        s = ((s % total) + total) % total;
        for (var i = 0; i < ring.Count; i++)
            if (s <= st[i + 1] + 1e-12)
            {
                // The 1e-12 slack in the check above lets a station sitting right at a segment's
                // end match that segment.
                var len = st[i + 1] - st[i];
                var f = len < 1e-12 ? 0 : (s - st[i]) / len;
                return ring[i] + (ring[(i + 1) % ring.Count] - ring[i]) * f;
            }
        // Reached only if rounding leaves s beyond every station.
        return ring[0];
    }

    /// <summary>The stretch of a closed line from where <paramref name="from"/> meets it, onward round
    ///     the ring, to where <paramref name="to"/> meets it.</summary>
    public static List<Vec3> Stretch(IReadOnlyList<Vec3> ring, Vec2 from, Vec2 to)
    {
        var st = RingStations(ring);
        var total = st[^1];
        var f0 = Project(ring, st, from);
        var f1 = Project(ring, st, to);
        // When to projects before from, the walk carries on past vertex 0 instead of running
        // backward. On a unit square, from at 3.5 and to at 0.5 gives f1 = 4.5; from equal to to
        // gives the whole ring.
        if (f1 <= f0 + 1e-9) f1 += total; // the other way round

        // The stretch starts at the projected point itself, which need not be a vertex.
        var o = new List<Vec3> { RingAt(ring, st, f0) };
        // Two laps, with stations on the second lap offset by the perimeter, so vertices after the
        // wrap are caught. In the example, vertex 0 at station 4 lies between 3.5 and 4.5 and is
        // the only vertex kept.
        for (var k = 0; k < 2 * ring.Count; k++)
        {
            var i = k % ring.Count;
            var at = st[i] + (k >= ring.Count ? total : 0);
            // Only vertices strictly between the two ends are kept, with a 1e-9 margin, so a cut
            // that lands on a vertex does not add it twice.
            if (at > f0 + 1e-9 && at < f1 - 1e-9) o.Add(ring[i]);
        }
        var e = RingAt(ring, st, f1);
        // The end point is skipped when it coincides with the last vertex added.
        if (!Same(e.Xy, o[^1].Xy)) o.Add(e);
        return o;
    }

    /// <summary>The stretch of a closed line that faces the given other edges: the longest run of
    ///     vertices whose outward side looks toward the nearest of them without crossing the line.
    ///     The whole line when every vertex faces them, or none does.</summary>
    public static List<Vec3> Facing(IReadOnlyList<Vec3> ring, IReadOnlyList<Vec2> others)
    {
        var n = ring.Count;
        var pts = ring.Select(p => p.Xy).ToList();
        // The ring's winding decides which side of travel counts as outward below.
        var ccw = Polygon2.SignedArea(pts) > 0;
        var facing = new bool[n];
        for (var i = 0; i < n; i++)
        {
            var p = pts[i];
            // Compares against the nearest point of the other edges, not the nearest segment.
            var nearest = others.MinBy(o => (o - p).Length);
            var toward = nearest - p;
            // A vertex touching another edge counts as facing it.
            if (toward.Length < 1e-9) { facing[i] = true; continue; }
            toward = toward.Normalized();
            var prev = (p - pts[(i - 1 + n) % n]).Normalized();
            var next = (pts[(i + 1) % n] - p).Normalized();
            // The direction along the ring at the vertex is the bisector of its incoming and
            // outgoing segments; at a full reversal the incoming direction is used.
            var along = (prev + next).Length > 1e-9 ? (prev + next).Normalized() : prev;
            // For a counter-clockwise ring the right-hand normal points out, for a clockwise one
            // the left-hand normal.
            var outward = ccw ? new Vec2(along.Y, -along.X) : new Vec2(-along.Y, along.X);
            // A vertex faces only when the direction to its nearest target lies within 80° of
            // outward, since cos 80° is about 0.17.
            if (Vec2.Dot(outward, toward) < Math.Cos(80 * Math.PI / 180)) continue;
            // And no ring edge is crossed on the way out to it.
            var crossed = false;
            // The two ring segments that meet at the vertex are skipped, because they share its
            // point and would otherwise always count.
            for (var k = 0; k < n && !crossed; k++)
                if (k != i && (k + 1) % n != i) crossed = Polyline2.Crosses(p, nearest, pts[k], pts[(k + 1) % n]);
            // A vertex that passed the angle test faces only if its sight line crosses no other
            // ring segment.
            facing[i] = !crossed;
        }
        // When every vertex faces, or none does, there is no stretch to single out and the whole
        // ring comes back.
        if (facing.All(f => f) || !facing.Any(f => f)) return ring.ToList();
        // The longest facing run.
        var bestStart = 0; var bestLen = 0;
        // A run starts at a facing vertex whose predecessor does not face, and it counts forward
        // with wraparound. With facing [T, F, T, T] the only start is vertex 2, and the run is
        // vertices 2, 3, 0.
        for (var i = 0; i < n; i++)
            if (facing[i] && !facing[(i - 1 + n) % n])
            {
                var l = 0; while (l < n && facing[(i + l) % n]) l++;
                // A strict comparison, so of equally long runs the first found is kept.
                if (l > bestLen) (bestStart, bestLen) = (i, l);
            }
        return Enumerable.Range(0, bestLen).Select(k => ring[(bestStart + k) % n]).ToList();
    }

    /// <summary>
    /// Removes only consecutive plan duplicates; it never compares the last point with the first.
    /// </summary>
    private static List<Vec3> Dedup(IEnumerable<Vec3> pts)
    {
        var o = new List<Vec3>();
        foreach (var p in pts)
            if (o.Count == 0 || !Same(o[^1].Xy, p.Xy)) o.Add(p);
        return o;
    }

    /// <summary>
    /// Length measured in plan; heights do not count.
    /// </summary>
    private static double PlanLength(IReadOnlyList<Vec3> pts)
    {
        double l = 0;
        for (var i = 1; i < pts.Count; i++) l += (pts[i].Xy - pts[i - 1].Xy).Length;
        return l;
    }

    /// <summary>
    /// Used for matching by fraction of plan length. For segments of lengths 3 and 1, u = 0.5 asks
    /// for 2 and lands two thirds of the way along the first segment.
    /// </summary>
    private static Vec3 AlongFraction(IReadOnlyList<Vec3> pts, double u)
    {
        var total = PlanLength(pts);
        // u is clamped to [0, 1], so out-of-range fractions snap to the ends.
        var want = Math.Clamp(u, 0, 1) * total;
        double acc = 0;
        for (var i = 1; i < pts.Count; i++)
        {
            var l = (pts[i].Xy - pts[i - 1].Xy).Length;
            // Zero-length segments are passed over; a line with no length at all falls through and
            // returns its last point.
            if (acc + l >= want - 1e-12 && l > 1e-12)
                return pts[i - 1] + (pts[i] - pts[i - 1]) * Math.Clamp((want - acc) / l, 0, 1);
            acc += l;
        }
        return pts[^1];
    }

    /// <summary>
    ///     The edges joined end to end into one counter-clockwise ring, with the edge each vertex came
    ///     from. With up to three edges every way round is tried, and the simple ring whose joins are
    ///     shortest wins; with more, each edge continues from its end nearer the last.
    /// </summary>
    private static (List<Vec3> Ring, List<int> Of)? Join(List<EdgeLine> edges)
    {
        // A single closed edge is already a ring, so no ordering is tried and the points are
        // returned in their own winding.
        if (edges.Count == 1 && edges[0].Closed)
            return (Dedup(edges[0].Points), edges[0].Points.Select(_ => 0).ToList());

        // The edges are joined in their stored order; only their directions vary.
        var ls = edges.Select(x => x.Points).ToList();
        (List<Vec3> Ring, List<int> Of)? best = null;
        var bestLen = double.MaxValue;

        // With up to three edges, each bit of the mask reverses one edge, so three edges give 8
        // tries. With more there is one greedy try.
        var tries = ls.Count <= 3 ? 1 << ls.Count : 1;
        for (var mask = 0; mask < tries; mask++)
        {
            var ring = new List<Vec3>();
            var of = new List<int>();
            for (var i = 0; i < ls.Count; i++)
            {
                // With more edges than three there is no bit to read: each edge continues where the last ended.
                var rev = ls.Count <= 3 ? (mask & (1 << i)) != 0
                    : i > 0 && (ls[i][^1].Xy - ring[^1].Xy).Length < (ls[i][0].Xy - ring[^1].Xy).Length;
                foreach (var p in rev ? ls[i].AsEnumerable().Reverse() : ls[i])
                {
                    // A point repeating the previous one in plan, such as where one edge ends at
                    // the next one's start, is kept once and credited to the earlier edge.
                    if (ring.Count > 0 && Same(ring[^1].Xy, p.Xy)) continue;
                    ring.Add(p); of.Add(i);
                }
            }
            // When the ring returns to its starting point, the duplicate closing vertex is dropped
            // together with its entry in the list of edge indices.
            if (ring.Count > 1 && Same(ring[0].Xy, ring[^1].Xy)) { ring.RemoveAt(ring.Count - 1); of.RemoveAt(of.Count - 1); }
            // A ring of fewer than three vertices is skipped as a candidate.
            if (ring.Count < 3) continue;
            var quad = ring.Select(p => p.Xy).ToList();
            // Candidates with almost no area, or whose outline crosses itself, are rejected.
            if (Math.Abs(Polygon2.SignedArea(quad)) < 1e-6 || !ArcOutline.Simple(quad)) continue;

            // The length of the joins between edges: the shortest wins.
            double across = 0;
            // Only segments joining vertices from different edges count as join length, the
            // closing segment included.
            for (var k = 0; k < ring.Count; k++)
                if (of[k] != of[(k + 1) % ring.Count]) across += (ring[(k + 1) % ring.Count].Xy - ring[k].Xy).Length;
            // An improvement must beat the best by more than 1e-9, so among equally long tries the
            // first stays.
            if (across < bestLen - 1e-9) { bestLen = across; best = (ring, of); }
        }
        if (best is null) return null;
        // Reversing Ring and Of together keeps each vertex paired with the edge it came from.
        if (Polygon2.SignedArea(best.Value.Ring.Select(p => p.Xy).ToList()) < 0)
        { best.Value.Ring.Reverse(); best.Value.Of.Reverse(); }
        return best;
    }

    /// <summary>
    ///     The rulings of a surface between two open edges: each inner vertex of one edge joined to the
    ///     point of the other at the same fraction of its length, counted from its other end. Null when
    ///     an edge has no length, a ruling leaves the ring or crosses it, or two rulings cross.
    /// </summary>
    private static List<List<Vec3>>? Rulings(List<Vec3> a, List<Vec3> b, List<Vec3> ring)
    {
        var pa = PlanLength(a); var pb = PlanLength(b);
        // A zero-length edge gives no fraction to match, so there can be no ruled surface.
        if (pa < 1e-9 || pb < 1e-9) return null;

        // Keys round both ends to 1e-5 m, so a ruling found from both sides is stored once.
        var seen = new HashSet<(long, long, long, long)>();
        var rulings = new List<List<Vec3>>();
        double acc;

        acc = 0;
        // Only inner vertices are used; the end vertices already meet the other edge at the ring's
        // corners.
        for (var i = 1; i + 1 < a.Count; i++)
        {
            acc += (a[i].Xy - a[i - 1].Xy).Length;
            // The ring runs along a and then back along b, so a fraction measured from a's start
            // maps to 1 minus that fraction along b. An inner vertex 4 m into an edge 10 m long
            // joins the point 60 % along b.
            Add(a[i], AlongFraction(b, 1 - acc / pa));
        }
        acc = 0;
        for (var i = 1; i + 1 < b.Count; i++)
        {
            acc += (b[i].Xy - b[i - 1].Xy).Length;
            // The same matching from b's side, so the inner vertices of both edges get rulings.
            Add(AlongFraction(a, 1 - acc / pb), b[i]);
        }

        var quad = ring.Select(p => p.Xy).ToList();
        foreach (var rel in rulings)
        {
            var x0 = rel[0].Xy; var x1 = rel[1].Xy;
            // Each ruling's midpoint must lie inside the ring, and the ruling must cross no ring
            // segment.
            if (!Polygon2.Contains(quad, (x0 + x1) * 0.5)) return null;
            for (var j = 0; j < quad.Count; j++)
                if (Polyline2.Crosses(x0, x1, quad[j], quad[(j + 1) % quad.Count])) return null;
        }
        // Every pair is checked, so the cost grows with the square of the number of rulings.
        for (var i = 0; i < rulings.Count; i++)
            for (var j = i + 1; j < rulings.Count; j++)
                if (Polyline2.Crosses(rulings[i][0].Xy, rulings[i][1].Xy, rulings[j][0].Xy, rulings[j][1].Xy)) return null;
        return rulings;

        void Add(Vec3 p, Vec3 q)
        {
            // A ruling with no length in plan is dropped.
            if ((p.Xy - q.Xy).Length < 1e-6) return;
            var key = ((long)Math.Round(p.X * 1e5), (long)Math.Round(p.Y * 1e5),
                       (long)Math.Round(q.X * 1e5), (long)Math.Round(q.Y * 1e5));
            if (seen.Add(key)) rulings.Add([p, q]);
        }
    }

    private static Shape PatchShape(IModelView m, Entity e, Func<Vec2, double?> ground)
    {
        var problems = new List<string>();
        var edges = Edges(m, e, ground, problems);
        var asked = e.Str("surface");
        // Any stored surface that is unknown, or missing, means "auto".
        var mode = asked is not null && Surfaces.Contains(asked) ? asked : Surfaces[0];

        // With no usable edge there is no surface; the edge problems are reported, or a generic
        // message when there were none.
        if (edges.Count == 0)
            return new Shape(Patch, [], [], [], null,
                problems.Count > 0 ? problems : ["A grading between edges needs two edges at least."], edges, mode);

        // A null result from Join means that no order or direction of the edges made a simple
        // ring.
        var joined = Join(edges);
        if (joined is null)
            return new Shape(Patch, [], [], [], null,
                [..problems,
                 "The edges do not close round an area: their joins would cross. Pick them in order round the patch, or pick the stretches that face each other."], edges, mode);
        var (ring, of) = joined.Value;

        var rulings = new List<List<Vec3>>();
        var surface = "tin";
        // A ruled surface is tried only with exactly two open edges and a mode other than "tin".
        // "auto" falls back quietly, while an explicit "loft" reports why it could not be used.
        if (mode != "tin" && edges.Count == 2 && !edges.Any(x => x.Closed))
        {
            // Part(0) and Part(1) pick each edge's vertices out of the ring, in ring order, which
            // Rulings relies on.
            if (Rulings(Part(0), Part(1), ring) is { } r) { rulings = r; surface = "loft"; }
            else if (mode == "loft") problems.Add("The two edges are too unlike for a ruled surface (its rulings would cross): the patch is triangulated from its edges instead.");
        }
        else if (mode == "loft")
            problems.Add("A ruled surface runs between two open edges: with more, the patch is triangulated from its edges.");

        // A triangulation inside the ring that keeps the ring and the rulings as its edges.
        var mesh = new List<Vec3>(ring);
        // Each ring segment, the closing one included, is a constraint.
        var constraints = new List<(int, int)>();
        for (var i = 0; i < ring.Count; i++)
            constraints.Add((i, (i + 1) % ring.Count));
        foreach (var ruling in rulings)
        {
            // Each ruling gets its own pair of vertices at the end of the mesh list, and a
            // constraint joins them.
            mesh.Add(ruling[0]); mesh.Add(ruling[1]);
            constraints.Add((mesh.Count - 2, mesh.Count - 1));
        }
        // The ring's plan outline is passed to the triangulation along with the vertices and
        // constraints.
        var tin = Tin.Delaunay(mesh, constraints, ring.Select(p => p.Xy).ToList());
        // An empty triangulation gives no surface; callers treat a null Surface as the grading
        // having failed.
        return new Shape(Patch, ring, rulings, [], tin.Triangles.Count > 0 ? tin : null, problems, edges, surface);

        // Relies on Of staying aligned with Ring after Join's orientation fix.
        List<Vec3> Part(int k) => ring.Where((_, i) => of[i] == k).ToList();
    }

    private static List<Vec3> Densify(IReadOnlyList<Vec3> pts, bool closed, double spacing)
    {
        var o = new List<Vec3>();
        // A closed line also densifies its closing segment; an open one stops at its last point.
        int n = pts.Count, count = closed ? n : n - 1;
        for (var i = 0; i < count; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % n];
            o.Add(a);
            // Each segment is split into ceil(length / spacing) equal steps: 2.5 m at spacing 1
            // gives 3 steps, with new points at one third and two thirds. SlopeSpec keeps spacing
            // above Tolerance, so this never divides by zero.
            var steps = (int)Math.Ceiling((b.Xy - a.Xy).Length / spacing);
            for (var k = 1; k < steps; k++) o.Add(a + (b - a) * ((double)k / steps));
        }
        // Closed output does not repeat the first point at its end.
        if (!closed) o.Add(pts[^1]);
        return o;
    }

    /// <summary>Where a ray from <paramref name="o"/>, rising by <paramref name="up"/> per metre in cut
    ///     or falling by <paramref name="down"/> in fill, meets the ground within <paramref name="max"/>;
    ///     and whether it is in cut. Null when it leaves the terrain or does not reach the ground.</summary>
    public static (Vec3 End, bool Cut)? Daylight(Terrain ground, Vec3 o, Vec2 dir,
        double up, double down, double max)
    {
        // With no ground under the origin there is no answer.
        if (ground.ElevationAt(o.X, o.Y) is not { } z0) return null;
        // An origin already on the ground ends where it starts and counts as fill.
        if (Math.Abs(z0 - o.Z) <= 1e-9) return (o.Xy.At(z0), false);
        // Ground above the origin means cut, and the ray climbs toward it; otherwise it is fill,
        // and the ray falls.
        var cut = z0 > o.Z;
        // up and down are rises per metre along the ray: a 1:2 cut with Factor 1 gives 0.5.
        var target = cut ? up : -down;
        var line = new List<Vec2> { o.Xy, o.Xy + dir * max };
        var prev = (s: 0.0, v: z0 - o.Z);
        // The ground is tested only at the stations that FeatureLines.Crossings returns along the
        // ray's plan line, after the start; between them the difference is taken as linear.
        foreach (var s in FeatureLines.Crossings(ground, line).Where(s => s > 1e-12))
        {
            var p = o.Xy + dir * s;
            if (ground.ElevationAt(p.X, p.Y) is not { } gz) return null;
            // v is the ground's height above the ray; the ray meets the ground where v changes
            // sign.
            var v = gz - (o.Z + target * s);        // the ground above the ray
            if (cut ? v <= 0 : v >= 0)
            {
                // The meeting point is interpolated linearly between two samples. With v = 1 at s
                // = 2 and v = -1 at s = 4, w = 0.5 and the ray meets the ground at s = 3.
                var w = Math.Abs(prev.v - v) < 1e-15 ? 1 : prev.v / (prev.v - v);
                var s0 = prev.s + w * (s - prev.s);
                return ((o.Xy + dir * s0).At(o.Z + target * s0), cut);
            }
            prev = (s, v);
        }
        // No sign change within max means the ray never reaches the ground.
        return null;
    }

    private static Shape SlopeShape(IModelView m, Entity e, Terrain? ground)
    {
        var problems = new List<string>();
        // Own points without heights take the base terrain's elevation.
        var edges = Edges(m, e, p => ground?.ElevationAt(p.X, p.Y), problems);
        // No edge means no slope; no terrain (next) means nowhere to daylight.
        if (edges.Count == 0) return new Shape(Slope, [], [], [], null, problems.Count > 0 ? problems : ["A slope to the ground needs an edge."], edges, "");
        if (ground is null) return new Shape(Slope, [], [], [], null, [..problems, "A slope to the ground needs a terrain under its edge."], edges, "");
        // Read once; every ray of the slope shares the same grades, target and limits.
        var spec = SlopeSpec.Of(e);

        var strips = new List<Strip>();
        // A slope runs from its first edge.
        foreach (var edge in edges.Take(1))
        {
            // Treated as a ring only when closed with at least three points.
            var ring = edge.Closed && edge.Points.Count >= 3;
            var pts = Dedup(edge.Points);
            if (ring && pts.Count > 1 && Same(pts[0].Xy, pts[^1].Xy)) pts.RemoveAt(pts.Count - 1);
            // Rings are turned counter-clockwise, so that the right-hand side is their outside.
            if (ring && Polygon2.SignedArea(pts.Select(p => p.Xy).ToList()) < 0) pts.Reverse();
            // Densifying first gives rays at least every spacing metres along straight runs.
            var dense = Densify(pts, ring, spec.Spacing);
            // Out of a counter-clockwise ring is its right.
            var right = spec.Side switch
            {
                "left" => false,
                "right" => true,
                "in" => false,
                _ => true,
            };
            // On an open line, out means right and in means left, the same as the switch gives.
            if (!ring && spec.Side is "out" or "in") right = spec.Side == "out";
            // Rays are cast from the densified points, then solved to their ends.
            var rays = Rays(dense, ring, right);
            strips.AddRange(Solve(rays, ring, ground, spec, problems, edge.Name));
        }

        // Two triangles between each pair of neighbouring rays, from the edge out to the daylight.
        var points = new List<Vec3>();
        var tris = new List<(int, int, int)>();
        foreach (var s in strips)
        {
            var n = s.Origins.Count;
            // Neighbouring rays are paired, and for a ring the last ray also pairs with the first.
            for (var i = 0; i < (s.Closed ? n : n - 1); i++)
            {
                var j = (i + 1) % n;
                var o1 = s.Origins[i]; var e1 = s.Ends[i]; var o2 = s.Origins[j]; var e2 = s.Ends[j];
                // Rays of a fan share their origin, so the first triangle would have no area and
                // is skipped.
                if (!Same(o1.Xy, o2.Xy)) Face(o1, o2, e2);
                Face(o1, e2, e1);
            }
        }
        // A null field means no triangle had any area, usually because every ray ended at its
        // origin.
        var field = tris.Count > 0 ? Weld(points, tris) : null;
        if (field is null && problems.Count == 0)
            problems.Add("The slope meets the ground right at its edge: there is nothing to grade.");
        return new Shape(Slope, [], [], strips, field, problems, edges, spec.Target);

        void Face(Vec3 a, Vec3 b, Vec3 c)
        {
            // The sign of the plan cross product gives the winding; near-zero means collinear, and
            // the triangle is dropped.
            var z = Vec2.Cross(b.Xy - a.Xy, c.Xy - a.Xy);
            if (Math.Abs(z) < 1e-10) return;
            var v = points.Count;
            points.Add(a); points.Add(b); points.Add(c);
            // Vertices are swapped when needed so every triangle winds counter-clockwise in plan.
            tris.Add(z > 0 ? (v, v + 1, v + 2) : (v, v + 2, v + 1));
        }
    }

    private static Tin Weld(List<Vec3> points, List<(int A, int B, int C)> tris)
    {
        var map = new Dictionary<(long X, long Y), int>();
        var pts = new List<Vec3>();
        int Index(int i)
        {
            var p = points[i];
            // Points are merged by plan position rounded to 1e-6 m, and the first height seen is
            // kept for the merged point.
            var key = ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6));
            if (!map.TryGetValue(key, out var v)) { map[key] = v = pts.Count; pts.Add(p); }
            return v;
        }
        var o = new List<(int, int, int)>();
        foreach (var t in tris)
        {
            int a = Index(t.A), b = Index(t.B), c = Index(t.C);
            // Triangles that collapse once their corners are merged are dropped.
            if (a != b && b != c && a != c) o.Add((a, b, c));
        }
        return new Tin(pts, o);
    }

    /// <summary>
    ///     The rays of a slope from each vertex of its line, square to it on the given side. A convex
    ///     corner gets a fan of rays, one every <see cref="FanStep"/> degrees at most; elsewhere one ray
    ///     runs along the bisector, its <c>Factor</c> the share of it that goes square out.
    /// </summary>
    private static List<Ray> Rays(List<Vec3> pts, bool closed, bool right)
    {
        // Each ray carries its origin, its unit direction, its Factor, its vertex index and, for
        // concave corners, its turn angle.
        var rays = new List<Ray>();
        var n = pts.Count;
        for (var i = 0; i < n; i++)
        {
            // The ends of an open line have only one neighbouring segment.
            Vec2? before = !closed && i <= 0 ? null : pts[i].Xy - pts[(i - 1 + n) % n].Xy;
            Vec2? after = !closed && i >= n - 1 ? null : pts[(i + 1) % n].Xy - pts[i].Xy;
            if (before is { Length: < 1e-12 }) before = null;
            if (after is { Length: < 1e-12 }) after = null;
            if (before is null && after is null) continue;

            // n0 is the normal of the incoming segment, or of the outgoing one at a line's start;
            // n1 is the outgoing normal, or n0 at the line's end.
            var n0 = before is { } b0 ? Normal(b0.Normalized()) : Normal(after!.Value.Normalized());
            var n1 = after is { } a1 ? Normal(a1.Normalized()) : n0;
            // The sign of the turn between the segment directions tells which side of the corner
            // opens up.
            var turn = Vec2.Cross(before?.Normalized() ?? n0, after?.Normalized() ?? n0);
            // Turning left opens the right side and turning right opens the left, so convexity
            // depends on the side the slope is on.
            var convex = right ? turn > 1e-12 : turn < -1e-12;
            // The angle between the two normals equals the turn at the vertex.
            var angle = Math.Acos(Math.Clamp(Vec2.Dot(n0, n1), -1, 1));
            // The 0.999 factor lets a corner of exactly FanStep degrees still get a fan.
            if (convex && angle > FanStep * 0.999 * Math.PI / 180)
            {
                // A 90° corner takes 9 steps, giving 10 rays from n0 round to n1, each square out
                // with Factor 1.
                var steps = (int)Math.Ceiling(angle / (FanStep * Math.PI / 180));
                var start = Math.Atan2(n0.Y, n0.X);
                // The fan sweeps the shorter way from n0 to n1.
                var sign = Vec2.Cross(n0, n1) >= 0 ? 1 : -1;
                for (var k = 0; k <= steps; k++)
                {
                    var t = start + sign * angle * k / steps;
                    rays.Add(new Ray(pts[i], new Vec2(Math.Cos(t), Math.Sin(t)), 1, i, 0));
                }
            }
            else
            {
                // Concave corners, and convex ones too slight to fan, get one ray along the
                // bisector of the two normals; opposite normals fall back to n0.
                var dir = n0 + n1;
                if (dir.Length < 1e-9) dir = n0;
                dir = dir.Normalized();
                // Factor is the cosine of the half angle, for example 0.707 at a 90° concave
                // corner, and never below 1e-6. Turn is recorded only for concave corners.
                rays.Add(new Ray(pts[i], dir, Math.Max(1e-6, Vec2.Dot(dir, n0)), i, convex ? 0 : angle));
            }
        }
        return rays;

        // The right-hand normal of a direction (x, y) is (y, -x).
        Vec2 Normal(Vec2 d) => right ? new Vec2(d.Y, -d.X) : new Vec2(-d.Y, d.X);
    }

    /// <summary>
    ///     Where each ray ends: where it meets the ground (<c>ground</c>), the ground at the given width
    ///     (<c>width</c>) or the given level (<c>level</c>). A ray that crosses one already kept is left
    ///     out, those at concave bends kept first; the rays that reach run in strips between those that
    ///     do not.
    /// </summary>
    private static List<Strip> Solve(List<Ray> rays, bool closed, Terrain ground, SlopeSpec spec,
        List<string> problems, string name)
    {
        // One entry per ray; null means that ray found no end.
        var ends = new (Vec3 End, bool Cut)?[rays.Count];
        for (var i = 0; i < rays.Count; i++)
        {
            var ray = rays[i];
            // Dividing by the grade's N gives the rise per metre square out. Multiplying by Factor
            // keeps that grade along a bisector, which moves only Factor metres square out per
            // metre along it.
            var up = ray.Factor / spec.Cut;
            var down = ray.Factor / spec.Fill;
            switch (spec.Target)
            {
                case "width":
                {
                    // The width is 3 m when unset and is clamped between 0.01 m and MaxWidth.
                    var width = Math.Clamp(spec.Width ?? 3, 0.01, spec.MaxWidth);
                    // Bisector rays run 1 / Factor times further, so their offset square out still
                    // equals the width.
                    var reach = width * (ray.Factor < 1 ? 1 / ray.Factor : 1);
                    var p = ray.O.Xy + ray.Dir * reach;
                    // The end sits on the ground at that reach and counts as cut when the ground
                    // there is above the origin; off the terrain it is null.
                    ends[i] = ground.ElevationAt(p.X, p.Y) is { } z ? (p.At(z), z > ray.O.Z) : null;
                    break;
                }
                case "level":
                {
                    // With no level set, the origin's own height is the level, giving a run of
                    // zero.
                    var level = spec.Level ?? ray.O.Z;
                    var cut = level > ray.O.Z;
                    // The plan run is the height difference over the rate: 2 m up on a 1:2 cut
                    // with Factor 1 gives up = 0.5 and a run of 4 m.
                    var run = Math.Abs(level - ray.O.Z) / (cut ? up : down);
                    // A run longer than MaxWidth, stretched by 1 / Factor, is rejected as too far.
                    ends[i] = run <= spec.MaxWidth / Math.Max(ray.Factor, 1e-6)
                        ? ((ray.O.Xy + ray.Dir * run).At(level), cut) : null;
                    break;
                }
                default:
                    // The ground target searches out to MaxWidth, scaled by 1 / Factor like the
                    // other targets.
                    ends[i] = Daylight(ground, ray.O, ray.Dir, up, down, spec.MaxWidth / Math.Max(ray.Factor, 1e-6));
                    break;
            }
        }

        // Only rays with an end take part. Concave rays with the larger turn go first, then
        // shorter rays, so the rays at concave bends are kept ahead of those that would cross
        // them.
        var order = Enumerable.Range(0, rays.Count).Where(i => ends[i].HasValue)
            .OrderByDescending(i => rays[i].Turn)
            .ThenBy(i => (ends[i]!.Value.End.Xy - rays[i].O.Xy).Length)
            .ToList();
        var kept = new List<int>();
        var alive = new bool[rays.Count];
        var crossing = 0;
        // Each ray is kept greedily unless it crosses a ray already kept; rays sharing its origin,
        // as in a fan, are not tested against it.
        foreach (var i in order)
        {
            var a = rays[i].O.Xy;
            var b = ends[i]!.Value.End.Xy;
            if (kept.Any(j => !Same(a, rays[j].O.Xy) && Polyline2.Crosses(a, b, rays[j].O.Xy, ends[j]!.Value.End.Xy)))
                crossing++;
            else
            {
                kept.Add(i);
                alive[i] = true;
            }
        }
        if (crossing > 0)
            problems.Add($"{name}: {crossing} ray(s) of the slope meet another before the ground at a concave bend: left out, the slope there is the bend's.");

        // Reached counts every ray with an end, including those dropped for crossing, so a dropped
        // ray does not split a strip.
        var reached = Enumerable.Range(0, rays.Count).Select(i => ends[i].HasValue).ToArray();
        var missing = rays.Count - reached.Count(x => x);
        if (missing > 0)
        {
            var what = spec.Target switch
            {
                "level" => $"reach its level within {spec.MaxWidth:0.##} m",
                "width" => "find the ground at its width",
                _ => $"meet the ground within {spec.MaxWidth:0.##} m",
            };
            problems.Add($"{name}: the slope does not {what} at {missing} of its {rays.Count} ray(s) (it leaves the terrain, or the ground is too far): it stops there.");
        }

        var strips = new List<Strip>();
        // A ring where every ray reached becomes one closed strip of the kept rays, if at least
        // three remain.
        if (missing == 0 && closed)
        {
            var all = Enumerable.Range(0, rays.Count).Where(i => alive[i]).ToList();
            if (all.Count >= 3) strips.Add(StripOf(all, true));
            return strips;
        }
        // On a ring with gaps, the walk starts just after the first miss, so a strip never
        // straddles the wrap.
        var first = closed ? Array.FindIndex(reached, x => !x) + 1 : 0;
        var runOf = new List<int>();
        for (var k = 0; k < rays.Count; k++)
        {
            var i = (first + k) % rays.Count;
            // A ray with no end closes the current run; a run of fewer than two rays cannot form a
            // strip and is discarded.
            if (!reached[i])
            {
                if (runOf.Count >= 2) strips.Add(StripOf(runOf, false));
                runOf = [];
            }
            else if (alive[i]) runOf.Add(i);
        }
        if (runOf.Count >= 2) strips.Add(StripOf(runOf, false));
        return strips;

        // Each strip copies the origins, ends and cut flags of its rays, in order.
        Strip StripOf(List<int> ids, bool ring) => new(
            ids.Select(i => rays[i].O).ToList(),
            ids.Select(i => ends[i]!.Value.End).ToList(),
            ids.Select(i => ends[i]!.Value.Cut).ToList(),
            ring);
    }

    public static Shape ShapeOf(IModelView m, Entity e)
    {
        var terrain = TerrainOf(m, e);
        // Both kinds use the terrain's base surface as their ground; standalone gradings have
        // none.
        var ground = terrain is not null ? Terrains.Base(terrain) : null;
        // Only "slope" picks the slope builder; every other kind, including a missing one, is
        // built as a patch.
        if ((string?)e.Attrs["kind"] == Slope) return SlopeShape(m, e, ground);
        return PatchShape(m, e, p => ground?.ElevationAt(p.X, p.Y));
    }

    /// <summary>The lines of every grading on a terrain, clipped to its ground and raised by the datum,
    ///     and the areas each of them grades.</summary>
    public static IEnumerable<JsonObject> Derived(IModelView m, Entity terrain, Terrain ground, double datum)
    {
        // The gradings are collected into a list before any shape is built.
        foreach (var g in Of(m, terrain.Id).ToList())
        {
            var s = ShapeOf(m, g);
            // A grading without a surface contributes neither lines nor areas.
            if (s.Surface is null) continue;
            // Each line is clipped to the ground, and its heights are raised by the datum and
            // rounded to 9 decimals.
            foreach (var line in s.Lines())
                foreach (var piece in FeatureLines.Clip(line, ground))
                    yield return new JsonObject
                    {
                        ["id"] = g.Id,
                        ["points"] = new JsonArray(piece.Select(p =>
                            (JsonNode)new JsonArray(p.X, p.Y, Math.Round(p.Z + datum, 9))).ToArray()),
                        ["tol"] = Tolerance,
                    };
            // Each graded area is yielded in plan with the GradedKey flag.
            foreach (var area in s.Areas())
                yield return new JsonObject
                {
                    ["id"] = g.Id,
                    ["inside"] = new JsonArray(area.Select(p => (JsonNode)new JsonArray(p.X, p.Y)).ToArray()),
                    [GradedKey] = true,
                };
        }
    }

    /// <summary>Cut and fill between a surface and the existing ground, sampled at points spread over
    ///     each of its triangles.</summary>
    public static (double, double) Earthwork(Tin surface, Terrain existing)
    {
        // Volumes are approximated by sampling the height difference at points spread over each
        // triangle.
        double cut = 0, fill = 0;
        // The sample step is at least 0.25 m and grows with the surface's size: a plan area of
        // 20,000 m² gives about 0.32 m, and 2,000,000 m² gives about 3.16 m.
        var step = Math.Max(0.25, Math.Sqrt(Terrains.PlanArea(surface) / 200000));
        foreach (var (ia, ib, ic) in surface.Triangles)
        {
            var a = surface.Points[ia];
            var b = surface.Points[ib];
            var c = surface.Points[ic];
            var longest = Math.Max((b.Xy - a.Xy).Length, Math.Max((c.Xy - b.Xy).Length, (a.Xy - c.Xy).Length));
            // The longest side sets n, the number of subdivisions per side, kept between 1 and
            // 200.
            var n = Math.Clamp((int)Math.Ceiling(longest / step), 1, 200);
            var area = Math.Abs(Vec2.Cross(b.Xy - a.Xy, c.Xy - a.Xy)) / 2;
            // Each triangle is cut into n² equal small triangles, each of which carries area / n²
            // as its weight.
            var piece = area / (n * n);
            // Row i holds n − i upward small triangles and n − i − 1 downward ones, which adds up
            // to n² in all.
            for (var i = 0; i < n; i++)
                for (var j = 0; j < n - i; j++)
                {
                    // The first call samples the centroid of an upward small triangle, the second
                    // that of the downward one beside it.
                    Count((i + 1.0 / 3) / n, (j + 1.0 / 3) / n);
                    if (j < n - i - 1) Count((i + 2.0 / 3) / n, (j + 2.0 / 3) / n);
                }

            void Count(double u, double v)
            {
                var t = a + (b - a) * u + (c - a) * v;
                // Samples off the existing ground add nothing to either volume.
                if (existing.ElevationAt(t.X, t.Y) is not { } z) return;
                var dz = t.Z - z;
                // A surface above the existing ground is fill and one below is cut; a zero
                // difference adds nothing.
                if (dz > 0) fill += dz * piece;
                else cut += -dz * piece;
            }
        }
        return (cut, fill);
    }

    /// <summary>
    ///     On a terrain a grading shows that terrain's surface over the areas it grades; elsewhere, its
    ///     own. In plan its ring is drawn solid and its daylight dashed.
    /// </summary>
    public static ElementGeometry Geometry(Entity e, IModelView m, IServices a)
    {
        // The shape is rebuilt here, and its problems are shown with the geometry.
        var built = ShapeOf(m, e);
        var problems = built.Problems.ToList();
        // Without a surface nothing is drawn, and the problems explain why.
        if (built.Surface is null)
            return new ElementGeometry([], null, null,
                problems.Count > 0 ? problems : ["The grading has no surface."], null, null, null, null);

        var terrain = TerrainOf(m, e);
        var material = e.Str("material");
        var shown = Materials.ColorOf(m, material);
        // When the material's colour is "#c9ced6", the grading's own green is used instead.
        var color = shown != "#c9ced6" ? shown : Color;
        Tin? surface = null;
        // On a terrain, the drawn surface is the terrain's own surface cut to each graded area;
        // when none of those cuts yields a surface, the grading's own surface is drawn.
        if (terrain is not null)
        {
            var ground = Terrains.Of(terrain);
            var parts = new List<Tin>();
            foreach (var area in built.Areas())
                if (Terrains.SubregionSurface(ground, area) is { } part) parts.Add(part);
            surface = parts.Count > 0 ? Merge(parts) : null;
        }
        surface ??= built.Surface;

        var result = new List<GeometryPart>();
        // A part is added only when Terrains.Skin returns one.
        if (Terrains.Skin(surface, e.Name, color, material, "grading") is { } skin) result.Add(skin);

        var faint = new List<PlanItem>();
        var polys = new List<IReadOnlyList<Vec3>>();
        var footprint = new List<Vec2>();
        // A patch shows its ring as a solid line; the strips below give a slope's daylight as
        // dashed lines.
        if (built.Kind == Patch)
        {
            var ring = built.Ring.Select(p => p.Xy).ToList();
            faint.Add(new PlanItem("symbol", true, ring, 0, 2, new(1, LineColor, "solid"), null, null));
            // The 3D outline is lifted 0.02 m above the surface and closed by repeating its first
            // point.
            polys.Add(built.Ring.Append(built.Ring[0]).Select(p => new Vec3(p.X, p.Y, p.Z + 0.02)).ToList());
            footprint.AddRange(ring);
        }
        foreach (var s in built.Strips)
        {
            var pts = s.Ends.Select(p => p.Xy).ToList();
            faint.Add(new PlanItem("symbol", s.Closed, pts, 0, 2, new(2, LineColor, "dashed"), null, null));
            var line = s.Ends.Select(p => new Vec3(p.X, p.Y, p.Z + 0.02)).ToList();
            // Closed daylight lines repeat their first point so the polyline closes.
            if (s.Closed) line.Add(line[0]);
            polys.Add(line);
            footprint.AddRange(pts);
        }
        return new ElementGeometry(result, faint, footprint,
            problems.Count > 0 ? problems : null, null, polys, LineColor, null);
    }

    private static Tin Merge(List<Tin> parts)
    {
        var points = new List<Vec3>();
        var tris = new List<(int, int, int)>();
        foreach (var part in parts)
        {
            // Each part's triangle indices are shifted by the number of points already gathered,
            // and Weld then merges the shared points.
            var at = points.Count;
            points.AddRange(part.Points);
            tris.AddRange(part.Triangles.Select(t => (t.Item1 + at, t.Item2 + at, t.Item3 + at)));
        }
        return Weld(points, tris);
    }

    /// <summary>
    ///     The areas and heights of a grading's surface, and its cut and fill against the terrain it lies on.
    /// </summary>
    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        // Without a surface nothing is reported at all.
        var built = ShapeOf(m, e);
        if (built.Surface is not { } surface) yield break;
        double area = 0;
        // The surface area is the sum of the true 3D triangle areas, so it is at least the plan
        // area.
        foreach (var (a, b, c) in surface.Triangles)
        {
            var p = surface.Points[a]; var q = surface.Points[b]; var r = surface.Points[c];
            area += Vec3.Cross(q - p, r - p).Length / 2;
        }
        // The lowest and highest points are taken over every point of the surface.
        var t = surface.Points;
        var quantities = new List<Quantity>
        {
            new Quantity("PlanArea", built.PlanArea, "AREA", "Plan area"),
            new Quantity("SurfaceArea", area, "AREA", "Surface area"),
            new Quantity("MinElevation", t.Min(p => p.Z), "LENGTH", "Lowest point"),
            new Quantity("MaxElevation", t.Max(p => p.Z), "LENGTH", "Highest point"),
        };
        if (built.Kind == Slope)
        {
            // Closed daylight lines are measured with their closing segment.
            var daylight = built.Strips.Sum(x => PlanLength(x.Closed ? [..x.Ends, x.Ends[0]] : x.Ends));
            // The widest reach is the largest plan distance from a ray's origin to its end, or 0
            // when there are no strips.
            var widest = built.Strips.SelectMany(x => x.Origins.Zip(x.Ends, (o, d) => (d.Xy - o.Xy).Length)).DefaultIfEmpty(0).Max();
            quantities.Add(new Quantity("DaylightLength", daylight, "LENGTH", "Daylight line"));
            quantities.Add(new Quantity("MaxWidth", widest, "LENGTH", "Widest"));
        }
        yield return new QuantitySet("Zensaren_GradingQuantities", quantities, null, null, null);

        // Earthwork volumes are reported only for a grading on a terrain, measured against that
        // terrain's existing ground.
        if (TerrainOf(m, e) is { } terrain)
        {
            var (cut, fill) = Earthwork(surface, Terrains.Existing(terrain));
            yield return new QuantitySet("Zensaren_EarthworkQuantities", [
                new Quantity("CutVolume", cut, "VOLUME", "Cut"),
                new Quantity("FillVolume", fill, "VOLUME", "Fill"),
                new Quantity("NetVolume", cut - fill, "VOLUME", "Net cut − fill"),
            ], null, null, null);
        }
    }

    /// <summary>A grading is exported as a fill when its fill is at least its cut, else as a cut.</summary>
    public static void Classify(ICommandContext ctx, Entity e)
    {
        var built = ShapeOf(ctx.Model, e);
        // With no surface or no terrain, both volumes are 0, and the tie below makes the grading a
        // fill.
        var (cut, fill) = built.Surface is null || TerrainOf(ctx.Model, e) is not { } t ? (0.0, 0.0)
            : Earthwork(built.Surface, Terrains.Existing(t));
        // A tie, including 0 against 0, counts as fill.
        var f = fill >= cut;
        var export = f ? "IfcEarthworksFill" : "IfcEarthworksCut";
        // A fill slope becomes SLOPEFILL, a fill patch USERDEFINED, and any cut CUT.
        var custom = f ? (built.Kind == Slope ? "SLOPEFILL" : "USERDEFINED") : "CUT";
        var wanted = e.CloneAttrs();
        wanted["exportAs"] = export;
        // Only USERDEFINED carries an objectType, which is "Grading".
        if (custom == "USERDEFINED") wanted["objectType"] = "Grading"; else wanted.Remove("objectType");
        // The entity is replaced only when its attributes or its predefined type would actually
        // change.
        if (wanted.ToJsonString() == e.Attrs.ToJsonString() && e.PredefinedType == custom) return;
        ctx.Replace(e.With(null, wanted, custom));
    }

    /// <summary>
    /// A missing id, an unknown id or an element of another class all give the same error.
    /// </summary>
    public static Entity Require(IModelView m, string? id) =>
        m.Get(id ?? "") is { } e && Is(e) ? e : throw new CommandException("There is no such grading.");

    private static JsonArray EdgesArg(IModelView m, JsonNode? node)
    {
        // An empty or missing list is refused, since a grading needs at least one edge.
        if (node is not JsonArray arr || arr.Count == 0)
            throw new CommandException("A grading needs its edges: [{id} | {points}…].");
        var o = new JsonArray();
        foreach (var n in arr)
        {
            // A bare string is taken as the id of the element to follow.
            if (n is JsonValue v && v.TryGetValue<string>(out var id)) { o.Add(new JsonObject { ["id"] = id }); continue; }
            if (n is not JsonObject e)
                throw new CommandException("An edge is {id} (what it follows) or {points}.");
            var src = (string?)e["id"];
            if (!string.IsNullOrEmpty(src))
            {
                // A followed element must exist and be a hardscape, a feature line, a corridor or
                // an earthworks cut that is not a ditch, the same classes LineOf can read.
                var found = m.Get(src) ?? throw new CommandException("An edge follows an element that is not in the project.");
                if (!Hardscapes.Is(found) && !FeatureLines.Is(found) && !Corridors.Is(found)
                    && !(found.Class == "IfcEarthworksCut" && !Ditches.Is(found)))
                    throw new CommandException("„" + found.Name + "” cannot be a grading edge: pick a hardscape, a feature line, a platform, or a path, wall or ditch.");
                var link = new JsonObject { ["id"] = src };
                foreach (var k in new[] { "from", "to" })    // where a closed line opens, as coordinates
                    if (Vec(e[k]) is { } p)
                        link[k] = new JsonArray(p.X, p.Y);
                o.Add(link);
                continue;
            }
            var (pts, heights) = FeatureLines.ReadPoints(e["points"]);
            if (pts.Count < 2) throw new CommandException("An edge of points of its own needs two at least.");
            // Own points are rewritten in the stored points format, whatever form they arrived in.
            var own = new JsonObject { ["points"] = FeatureLines.PointsJson(pts, heights) };
            // The closed flag is stored only when it is true.
            if (e["closed"] is JsonValue c && c.TryGetValue<bool>(out var closed) && closed) own["closed"] = true;
            o.Add(own);
        }
        return o;
    }

    private static void WriteOptions(ICommandContext ctx, JsonObject attrs, JsonObject a)
    {
        // Each option is checked only when the input supplies it; absent options leave the stored
        // attributes as they were.
        var surface = (string?)a["surface"];
        if (surface is not null)
        {
            if (!Surfaces.Contains(surface))
                throw new CommandException("A patch's surface is auto, loft or tin.");
            attrs["surface"] = surface;
        }
        var side = (string?)a["side"];
        if (side is not null)
        {
            if (!Sides.Contains(side))
                throw new CommandException("A slope's side is out, in, left or right.");
            attrs["side"] = side;
        }
        var target = (string?)a["target"];
        if (target is not null)
        {
            if (!Targets.Contains(target))
                throw new CommandException("A slope goes to the ground, over a width or to a level.");
            attrs["target"] = target;
        }
        // Grades go through SlopeArg, so 2, "1:2" and "50%" are all stored as 2.
        foreach (var key in new[] { "cutSlope", "fillSlope" })
            if (a[key] is not null)
                attrs[key] = SlopeArg(a[key]) is { } s ? s : throw new CommandException(
                    "A slope is 1:N: give N (2), „1:2” or a percentage (50 %).");
        // Widths and the spacing must be numbers above zero.
        foreach (var key in new[] { "width", "maxWidth", "spacing" })
            if (a[key] is not null)
                attrs[key] = Json.Number(a[key]) is > 0 and var v ? v
                    : throw new CommandException($"The {key} is a length over 0.");
        // A number sets the level; a present value that is not a number removes it.
        if (a["level"] is not null)
        {
            if (Json.Number(a["level"]) is { } l) attrs["level"] = l;
            else attrs.Remove("level");
        }

        // A material is given as the id of an existing material or as a name. The name "Grass"
        // gives the shared grass material, and any other name goes to Materials.Ensure.
        var material = (string?)a["material"];
        if (material is { Length: > 0 })
            attrs["material"] = ctx.Model.Get(material) is { Class: "IfcMaterial" } found ? found.Id
                : material == Material ? Grass(ctx).Id
                : Materials.Ensure(ctx, material, null).Id;
    }

    /// <summary>Green, found by name so several gradings share one material.</summary>
    public static Entity Grass(ICommandContext ctx)
    {
        // It is looked up by name first, so repeated calls reuse one material.
        if (Materials.Find(ctx.Model, Material) is { } m) return m;
        // A new grass material takes the grading colour and a GRASS hatch in the line colour, and
        // is added through the command context.
        var entity = new Entity(ctx.NewId(), "IfcMaterial", Material, new JsonObject
        {
            ["color"] = Color,
            ["elevation"] = new JsonObject { ["hatch"] = "GRASS", ["hatchColor"] = LineColor },
        }, null);
        ctx.Add(entity);
        return entity;
    }

    /// <summary>
    ///     A slope's grade, as 1:N (the metres to go along for one down), whatever way the user gave it:
    ///     a plain number, „1:2” or a percentage („50%”). Null when it is no grade at all.
    /// </summary>
    public static double? SlopeArg(JsonNode? node)
    {
        // A JSON number is used as N directly if it is above zero.
        if (Json.Number(node) is { } n) return n > 0 ? n : null;
        // Spaces are removed throughout, so "1 : 3" reads the same as "1:3".
        var s = ((string?)node)?.Trim().Replace(" ", "");
        if (string.IsNullOrEmpty(s)) return null;
        // "1:2" gives 2.
        if (s.StartsWith("1:") && double.TryParse(s[2..], NumberStyles.Float, CultureInfo.InvariantCulture, out var denom) && denom > 0) return denom;
        // A percentage is a rise per 100 m across, so "50%" gives 100 / 50 = 2.
        if (s.EndsWith('%') && double.TryParse(s[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var pct) && pct > 0) return 100 / pct;
        // Any other positive number in the text is taken as N; everything else gives null.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;
    }

    public static JsonObject Add(ICommandContext ctx, JsonObject a)
    {
        var m = ctx.Model;
        // The kind defaults to a patch.
        var kind = (string?)a["kind"] ?? Patch;
        if (kind is not (Patch or Slope))
            throw new CommandException("A grading is a patch between edges or a slope to the ground.");

        // The edges are normalised and checked before anything is stored.
        var edges = EdgesArg(m, a["edges"]);
        if (kind == Slope && edges.Count != 1)
            throw new CommandException("A slope to the ground runs from one edge.");

        // Every new grading starts out exported as a fill.
        var ap = new JsonObject
        {
            ["kind"] = kind,
            ["edges"] = edges,
            ["exportAs"] = "IfcEarthworksFill",
        };
        // Only a literal true makes a grading standalone.
        var standalone = a["standalone"] is JsonValue v && v.TryGetValue<bool>(out var f) && f;

        // Where it runs: on a terrain you choose, one under its edges, or — standalone — on its own.
        Entity? terrain = null;
        if (!standalone)
        {
            if (!string.IsNullOrEmpty((string?)a["terrainId"]))
                terrain = Terrains.Require(m, (string)a["terrainId"]!);
            else
            {
                // The first terrain under a point of its edges.
                var probe = new Entity("probe", Class, "probe", (JsonObject)ap.DeepClone(), null);
                // A throwaway probe resolves the edges with a ground of 0, just so own points
                // without heights still give plan positions. The first of those positions with a
                // terrain under it decides the terrain.
                terrain = Edges(m, probe, _ => 0, [])
                    .SelectMany(e => e.Points).Select(p => p.Xy).ToList()
                    .Select(p => Terrains.Under(m, p)).FirstOrDefault(t => t is not null);
            }
        }
        // With no terrain found, the grading is stored without a terrain key and behaves as
        // standalone.
        if (terrain is not null) ap[TerrainKey] = terrain.Id;

        WriteOptions(ctx, ap, a);
        // A grading without a chosen material gets the shared grass.
        if (ap["material"] is null) ap["material"] = Grass(ctx).Id;
        // The default number counts gradings of both kinds, so with two already present a new
        // slope is named "Slope 3".
        var n = m.OfClass(Class).Count() + 1;
        var name = ((string?)a["name"])?.Trim();
        var prefix = kind == Slope ? "Slope" : "Grading";
        var entity = new Entity(ctx.NewId(), Class, name is { Length: > 0 } ? name : $"{prefix} {n}",
            ap, kind == Slope ? "SLOPEFILL" : "USERDEFINED");

        // The shape is built from the entity before it is added; a grading without a surface is
        // refused with its first problem.
        var built = ShapeOf(m, entity);
        if (built.Surface is null)
            throw new CommandException(built.Problems.FirstOrDefault() ?? "The grading has no surface.");
        ctx.Add(entity);

        // The storey is the one given, else the terrain's, else the project's first; a project
        // with no storey at all is refused.
        var storeyId = (string?)a["storeyId"];
        if (storeyId is null)
        {
            storeyId = terrain is not null ? Spatial.StoreyOf(m, terrain.Id)?.Id : null;
            storeyId ??= Spatial.Storeys(m).FirstOrDefault()?.Id
                ?? throw new CommandException("The project has no storey.");
        }
        Spatial.Contain(ctx, storeyId, entity.Id);

        var result = new JsonObject { ["id"] = entity.Id };
        if (terrain is not null) result["terrainId"] = terrain.Id;
        // Problems that still allow a surface are returned as notes rather than errors.
        if (built.Problems.Count > 0) result["notes"] = new JsonArray(built.Problems.Select(p => (JsonNode)p).ToArray());
        return result;
    }

    /// <summary>
    /// Coordinates are rounded to 9 decimals.
    /// </summary>
    internal static JsonArray PointsOf(IEnumerable<Vec3> pts) =>
        new(pts.Select(p => (JsonNode)new JsonArray(Math.Round(p.X, 9), Math.Round(p.Y, 9), Math.Round(p.Z, 9))).ToArray());

    public static void Register(IModuleRegistry r)
    {
        // These fields are the grading's editable options, the same attributes WriteOptions
        // checks.
        r.Class(new ClassDescriptor(Class, "Grading",
        [
            new FieldDescriptor("surface", "Surface between its edges", "choice", null, null, Surfaces, false, null, null),
            new FieldDescriptor("side", "Side", "choice", null, null, Sides, false, null, null),
            new FieldDescriptor("cutSlope", "Cut slope 1:N", "number", 0.1, 100, null, false, null, null),
            new FieldDescriptor("fillSlope", "Fill slope 1:N", "number", 0.1, 100, null, false, null, null),
            new FieldDescriptor("target", "Down to", "choice", null, null, Targets, false, null, null),
            new FieldDescriptor("width", "Width (to a width)", "length", 0.01, null, null, false, null, null),
            new FieldDescriptor("level", "Level (to a level)", "length", null, null, null, false, null, null),
            new FieldDescriptor("maxWidth", "At most", "length", 0.1, null, null, false, null, null),
        ], Color, "element", null));

        // Geometry and quantities are both rebuilt from ShapeOf on each call.
        r.Geometry(Class, Geometry);
        r.Quantities(Class, Quantities);
        Generator.SymbolicInPlan.Add(Class);               // drawn as a symbol in plan
        SitePlans.SiteClasses.Add(Class);                   // shown on site plans
        r.Service<INodeProps>(new Props());
        r.Service<IElementPlacement>(new Placement());
        r.Service<IElementRise>(new Rise());

        r.Command("addGrading", "Grading", Add);

        // Edges, terrain and options are changed only where the input gives them, and the result
        // must still have a surface before it replaces the entity.
        r.Command("updateGrading", "Change grading", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"]);
            var attrs = e.CloneAttrs();
            // A slope must still have exactly one edge after the change.
            if (a["edges"] is not null)
            {
                var args = EdgesArg(ctx.Model, a["edges"]);
                if ((string?)attrs["kind"] == Slope && args.Count != 1)
                    throw new CommandException("A slope to the ground runs from one edge.");
                attrs["edges"] = args;
            }
            // standalone: true removes the terrain link; otherwise a given terrain id replaces it.
            if (a["standalone"] is JsonValue sv && sv.TryGetValue<bool>(out var sf) && sf)
                attrs.Remove(TerrainKey);
            else if (!string.IsNullOrEmpty((string?)a["terrainId"]))
                attrs[TerrainKey] = Terrains.Require(ctx.Model, (string)a["terrainId"]!).Id;
            WriteOptions(ctx, attrs, a);
            var name = ((string?)a["name"])?.Trim();
            var updated = e.With(name is { Length: > 0 } ? name : null, attrs, null);
            // When the updated grading would have no surface, the entity stays unchanged and the
            // first problem is raised.
            if (ShapeOf(ctx.Model, updated).Surface is null)
                throw new CommandException(
                    ShapeOf(ctx.Model, updated).Problems.FirstOrDefault() ?? "The grading would have no surface.");
            ctx.Replace(updated);
            return null;
        });

        // Heights of an edge of points of its own: an elevation, a change, or back to the ground.
        r.Command("setGradingPoints", "Grading heights", (ctx, a) =>
        {
            // The edge index is 0-based and defaults to 0.
            var e = Require(ctx.Model, (string?)a["id"]);
            var args = EdgeArgs(e);
            var edge = Json.Number(a["edge"]) is { } ei ? (int)ei : 0;
            if (edge < 0 || edge >= args.Count)
                throw new CommandException("The grading has no such edge.");
            // A followed edge gets its heights from the element it follows, so only own edges can
            // be edited here.
            var src = (string?)args[edge]["id"];
            if (src is not null)
                throw new CommandException($"Edge {edge + 1} follows {ctx.Model.Get(src)?.Name ?? "an element"}: its heights are that element's. Change them there, or detach the edge to type its own.");
            var (pts, heights) = FeatureLines.ReadPoints(args[edge]["points"]);
            // Indices are truncated to integers; without any indices, every point of the edge is
            // changed.
            var at = a["indices"] is JsonArray js ? js.Select(v => (int?)Json.Number(v)).OfType<int>().ToList()
                : pts.Select((_, i) => i).ToList();
            var terrain = TerrainOf(ctx.Model, e);
            var ground = terrain is not null ? Terrains.Base(terrain) : null;
            // An out-of-range index fails the whole command before anything is stored.
            foreach (var i in at)
            {
                if (i < 0 || i >= pts.Count)
                    throw new CommandException($"Edge {edge + 1} has no point {i + 1}.");
                // ground: true clears the height, z sets it outright, and dz adds to the stored
                // height, else to the ground, else to 0: a missing height over ground at 12.3 with
                // dz 0.5 becomes 12.8.
                if (a["ground"] is JsonValue v0 && v0.TryGetValue<bool>(out var f0) && f0) heights[i] = null;
                else if (Json.Number(a["z"]) is { } z) heights[i] = z;
                else if (Json.Number(a["dz"]) is { } dz) heights[i] = (heights[i] ?? ground?.ElevationAt(pts[i].X, pts[i].Y) ?? 0) + dz;
                else throw new CommandException("Give an elevation (z), a change (dz) or ground: true.");
            }
            // The edited edge is rebuilt from its points alone, and the other edges are copied as
            // they were.
            var nodes = new JsonArray(args.Select((x, k) =>
                k == edge ? (JsonNode)new JsonObject { ["points"] = FeatureLines.PointsJson(pts, heights) }
                    : x.DeepClone()).ToArray());
            // The closed flag of the edited edge is carried over.
            if (args[edge]["closed"] is not null) ((JsonObject)nodes[edge]!)["closed"] = args[edge]["closed"]!.DeepClone();
            var attrs = e.CloneAttrs();
            attrs["edges"] = nodes;
            ctx.Replace(e.With(null, attrs, null));
            return null;
        });

        r.Command("detachGradingEdge", "Detach grading edge", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"]);
            var args = EdgeArgs(e);
            // The index is 0-based and defaults to 0.
            var edge = Json.Number(a["edge"]) is { } ei ? (int)ei : 0;
            if (edge < 0 || edge >= args.Count) throw new CommandException("The grading has no such edge.");
            // An edge that already has points of its own is left as it is.
            if ((string?)args[edge]["id"] is not { } src) return null;
            // The edge's current line is found by its source id, so its points are whatever the
            // followed element gives now.
            var built = ShapeOf(ctx.Model, e);
            var line = built.Edges.FirstOrDefault(x => x.Source == src)
                ?? throw new CommandException($"Edge {edge + 1} has no line now: what it follows is gone or has no heights.");
            var argsOut = new JsonArray(args.Select((x, k) =>
                k == edge ? (JsonNode)new JsonObject
                {
                    // Heights are frozen at the resolved Z, rounded to 9 decimals. The closed flag
                    // comes from the resolved line, which is false when the line had been opened.
                    ["points"] = FeatureLines.PointsJson([.. line.Points.Select(p => p.Xy)],
                        [.. line.Points.Select(p => (double?)Math.Round(p.Z, 9))]),
                    ["closed"] = line.Closed,
                }
                : x.DeepClone()).ToArray());
            var attrs = e.CloneAttrs();
            attrs["edges"] = argsOut;
            ctx.Replace(e.With(null, attrs, null));
            return null;
        });

        r.Query("gradingShape", (q, a) =>
        {
            var e = Require(q.Model, (string?)a["id"]);
            // The query reports everything the shape holds: its resolved edges, ring, rulings,
            // strips, plan area and notes.
            var s = ShapeOf(q.Model, e);
            return new JsonObject
            {
                ["kind"] = s.Kind,
                ["surface"] = s.Mode,
                ["edges"] = new JsonArray(s.Edges.Select(x => (JsonNode)new JsonObject
                {
                    ["points"] = PointsOf(x.Points),
                    ["closed"] = x.Closed,
                    ["source"] = x.Source,
                }).ToArray()),
                ["ring"] = PointsOf(s.Ring),
                ["rulings"] = new JsonArray(s.Rulings.Select(x => (JsonNode)PointsOf(x)).ToArray()),
                ["strips"] = new JsonArray(s.Strips.Select(x => (JsonNode)new JsonObject
                {
                    ["origins"] = PointsOf(x.Origins),
                    ["ends"] = PointsOf(x.Ends),
                    ["closed"] = x.Closed,
                    ["cut"] = new JsonArray(x.Cut.Select(c => (JsonNode)c).ToArray()),
                }).ToArray()),
                ["planArea"] = s.PlanArea,
                ["notes"] = new JsonArray(s.Problems.Select(p => (JsonNode)p).ToArray()),
            };
        });
    }

    /// <summary>
    /// Factor is the share of the direction that goes square out; Turn is the concave angle that
    /// Solve sorts by.
    /// </summary>
    private readonly record struct Ray(Vec3 O, Vec2 Dir, double Factor, int Vertex, double Turn);

    /// <summary>
    /// Source holds the id of the followed element, or null for an edge with points of its own.
    /// </summary>
    public sealed record EdgeLine(List<Vec3> Points, bool Closed, string? Source, string Name)
    {
        public bool Own => Source is null;
    }

    /// <summary>The surface between edges, or the daylight of a slope, with the lines each of them shows.</summary>
    public sealed record Shape(string Kind, List<Vec3> Ring, List<List<Vec3>> Rulings,
        List<Strip> Strips, Tin? Surface, List<string> Problems, List<EdgeLine> Edges, string Mode)
    {
        /// <summary>The patch's ring, or the areas between a slope's edge and its daylight.</summary>
        public List<List<Vec2>> Areas()
        {
            // A patch has a single area, its ring, when the ring has at least three vertices.
            if (Kind == Patch)
                return Ring.Count >= 3 ? [Ring.Select(p => p.Xy).ToList()] : [];
            var areas = new List<List<Vec2>>();
            // An open strip forms one area from its first ray to its last.
            foreach (var s in Strips)
                if (!s.Closed) areas.Add(s.Polygon(0, s.Origins.Count - 1));
                else
                {
                    // a closed strip is split into two halves, each a simple area
                    var half = s.Origins.Count / 2;
                    // A closed strip of 10 rays is split into rays 0–5 and 5–10, the 10 wrapping
                    // back to ray 0, so the two halves share their end rays.
                    areas.Add(s.Polygon(0, half));
                    areas.Add(s.Polygon(half, s.Origins.Count));
                }
            // Areas of fewer than three points are dropped.
            return areas.Where(a => a.Count >= 3).ToList();
        }

        /// <summary>The lines a grading shows: a patch's ring and rulings; a slope's edge, its daylight and the rays between.</summary>
        public List<List<Vec3>> Lines()
        {
            var lines = new List<List<Vec3>>();
            if (Kind == Patch)
            {
                // The ring is closed by repeating its first vertex.
                if (Ring.Count >= 3) lines.Add([.. Ring, Ring[0]]);
                lines.AddRange(Rulings);
                return lines;
            }
            foreach (var s in Strips)
            {
                // Rays of a fan share an origin, so duplicate origins are removed before the edge
                // line is drawn.
                var o = Dedup(s.Origins);
                if (s.Closed && o.Count > 2) o.Add(o[0]);
                var e = s.Ends.ToList();
                if (s.Closed) e.Add(e[0]);
                if (o.Count >= 2) lines.Add(o);
                lines.Add(e);
                // Each ray is drawn from its origin to its end unless the two coincide in plan.
                for (var i = 0; i < s.Origins.Count; i++)
                    if ((s.Ends[i].Xy - s.Origins[i].Xy).Length > 1e-6) lines.Add([s.Origins[i], s.Ends[i]]);
            }
            return lines;
        }

        /// <summary>
        /// The plan area is 0 without a surface.
        /// </summary>
        public double PlanArea => Surface is null ? 0 : Terrains.PlanArea(Surface);
    }

    public sealed record Strip(List<Vec3> Origins, List<Vec3> Ends, List<bool> Cut, bool Closed)
    {
        /// <summary>The counter-clockwise outline of the strip from ray <paramref name="from"/> to ray
        ///     <paramref name="to"/> (inclusive, indices mod the count): its origins there and its ends back.</summary>
        public List<Vec2> Polygon(int from, int to)
        {
            var n = Origins.Count;
            var forward = new List<Vec2>();
            var back = new List<Vec2>();
            // The indices wrap modulo the count, so a range can run past the last ray back to the
            // first.
            for (var i = from; i <= to; i++)
            {
                var v = i % n;
                // Consecutive origins shared by a fan are added only once; the ends are always
                // kept.
                if (forward.Count == 0 || !Same(forward[^1], Origins[v].Xy)) forward.Add(Origins[v].Xy);
                back.Add(Ends[v].Xy);
            }
            // The ends run backward, so the outline goes out along the origins and back along the
            // daylight.
            back.Reverse();
            var ring = forward.Concat(back).ToList();
            var list = new List<Vec2>();
            foreach (var p in ring)
                if (list.Count == 0 || !Same(list[^1], p)) list.Add(p);
            // The closing duplicate is dropped, and the outline is returned counter-clockwise.
            if (list.Count > 1 && Same(list[0], list[^1])) list.RemoveAt(list.Count - 1);
            return Polygon2.EnsureCcw(list).ToList();
        }
    }

    public sealed record SlopeSpec(string Side, double Cut, double Fill, string Target,
        double? Width, double? Level, double MaxWidth, double Spacing)
    {
        public static SlopeSpec Of(Entity e)
        {
            var side = e.Str("side");
            // Unknown or missing sides read as "out".
            var s = side is not null && Sides.Contains(side) ? side : "out";
            // Grades that are missing or not positive fall back to the defaults.
            var cut = e.NumOrNull("cutSlope") is > 0 and var c ? c : DefaultCut;
            var fill = e.NumOrNull("fillSlope") is > 0 and var f ? f : DefaultFill;
            var t0 = e.Str("target");
            // Unknown or missing targets read as the first, "ground".
            var target = t0 is not null && Targets.Contains(t0) ? t0 : Targets[0];
            var w = e.NumOrNull("width");
            var level = e.NumOrNull("level");
            // A maximum width that is missing or not positive falls back to DefaultMaxWidth.
            var max = e.NumOrNull("maxWidth") is > 0 and var m ? m : DefaultMaxWidth;
            // A spacing is accepted only above Tolerance; otherwise 1 m is used.
            var step = e.NumOrNull("spacing") is > Tolerance and var sp ? sp : 1.0;
            return new(s, cut, fill, target, w, level, max, step);
        }
    }

    /// <summary>What a selected grading shows among its properties.</summary>
    private sealed class Props : INodeProps
    {
        public void Add(Entity e, IModelView m, JsonObject props)
        {
            if (!Gradings.Is(e)) return;
            var s = Gradings.ShapeOf(m, e);
            // The stored arguments are listed alongside the resolved edges, so a followed edge
            // whose element has gone still shows.
            var edges = Gradings.EdgeArgs(e);
            var fromTerrain = new JsonArray();
            for (var i = 0; i < edges.Count; i++)
            {
                var src = (string?)edges[i]["id"];
                var o = new JsonObject { ["own"] = src is null };
                if (src is not null)
                {
                    o["source"] = src;
                    // A followed element that no longer exists is shown as "(gone)".
                    o["name"] = m.Get(src)?.Name ?? "(gone)";
                }
                if (src is null && edges[i]["points"] is JsonArray p1)
                    o["points"] = p1.DeepClone();   // an edge of its own shows its points
                fromTerrain.Add(o);
            }
            props["gradingEdges"] = fromTerrain;
            // The resolved edges are the lines actually used, after openings and after dropping
            // edges that failed.
            props["resolvedEdges"] = new JsonArray(s.Edges.Select(x => (JsonNode)new JsonObject
            {
                ["points"] = PointsOf(x.Points), ["closed"] = x.Closed, ["own"] = x.Own,
            }).ToArray());
            // The ring and the daylight lines are added only when the shape has them.
            if (s.Ring.Count >= 3) props["ring"] = PointsOf(s.Ring);
            if (s.Strips.Count > 0) props["daylight"] = new JsonArray(s.Strips.Select(x => (JsonNode)PointsOf(x.Ends)).ToArray());
            props["surfaceUsed"] = s.Mode;
            // The plan area is rounded to 6 decimals.
            props["planArea"] = Math.Round(s.PlanArea, 6);
            var terrain = Gradings.TerrainOf(m, e);
            if (terrain is not null) props["terrainId"] = terrain.Id;
        }

        /// <summary>
        /// This PointsOf hides the outer one inside this class, so the properties carry coordinates
        /// rounded to 6 decimals, not 9.
        /// </summary>
        internal static JsonArray PointsOf(IEnumerable<Vec3> pts) =>
            new(pts.Select(p => (JsonNode)new JsonArray(Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6))).ToArray());
    }

    /// <summary>Moving a grading moves its own points and the openings of its closed lines.</summary>
    private sealed class Placement : IElementPlacement
    {
        public bool Handles(Entity e) => Gradings.Is(e);

        /// <summary>
        /// Only the plan positions of own points and of the openings are transformed; own heights
        /// are kept, and followed edges keep only their id.
        /// </summary>
        public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
        {
            var a = e.CloneAttrs();
            var args = new JsonArray();
            foreach (var oo in EdgeArgs(e))
            {
                var o = (JsonObject)oo.DeepClone();
                if (o["points"] is not null)                    // an edge of points of its own
                {
                    var (keep, heights) = FeatureLines.ReadPoints(o["points"]);
                    // Heights stay paired with their points, so a missing height still means the
                    // ground at the new position.
                    o["points"] = FeatureLines.PointsJson(keep.Select(t.Point).ToList(), heights);
                }
                foreach (var k in new[] { "from", "to" })    // the openings, given as coordinates
                    if (Vec(o[k]) is { } p0)
                    {
                        var p = t.Point(p0);
                        o[k] = new JsonArray(p.X, p.Y);
                    }
                args.Add(o);
            }
            a["edges"] = args;
            ctx.Replace(e.With(null, a, null));
        }
    }

    private sealed class Rise : IElementRise
    {
        public bool Handles(Entity e) => Gradings.Is(e);

        /// <summary>
        /// Only explicit heights and a stored level are raised; points that follow the ground stay
        /// on it.
        /// </summary>
        public bool Lift(ICommandContext ctx, Entity e, double dz)
        {
            var a = e.CloneAttrs();
            var changed = false;
            var args = new JsonArray();
            foreach (var oo in EdgeArgs(e))
            {
                var o = (JsonObject)oo.DeepClone();
                if (o["points"] is not null)
                {
                    var (keep, heights) = FeatureLines.ReadPoints(o["points"]);
                    // Any explicit height means the entity will change.
                    if (heights.Any(v => v is not null)) changed = true;
                    // Missing heights stay missing, so those points keep following the ground.
                    o["points"] = FeatureLines.PointsJson(keep, heights.Select(v => v is { } z ? z + dz : (double?)null).ToList());
                }
                args.Add(o);
            }
            // The level is raised and rounded to 9 decimals.
            if (e.NumOrNull("level") is { } l) { a["level"] = Math.Round(l + dz, 9); changed = true; }
            // Without an explicit height or a level, nothing changes and false is returned.
            if (!changed) return false;
            a["edges"] = args;
            ctx.Replace(e.With(null, a, null));
            return true;
        }
    }
}
