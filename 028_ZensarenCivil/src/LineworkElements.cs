using Zensaren.Alignments;
using Zensaren.Civil;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Civil;

/// <summary>Act on linework by its kind: a drafted line or open polyline, or one brought in from a DXF layer, becomes a road, a path,
/// a terrain breakline, or a kind a registered maker builds; every result says what it came from.</summary>
public static class LineworkElements
{
    /// <summary>Makers for further kinds of linework, by kind: each builds its element from the line and returns what to report.
    /// The menu of kinds is <see cref="Kinds"/> plus these.</summary>
    public static IReadOnlyDictionary<string, LineworkMaker> Makers { get; set; } = new Dictionary<string, LineworkMaker>();

    public static void Register(IModuleRegistry r)
    {
        r.Command("fromLinework", "From linework", From);
    }

    /// <summary>Turns a line into the kind asked for (`as`; by default a track where a maker offers one, else a road). The line is joined with
    /// the pieces on its layer that meet it end to end; its levels, where it carries them, become a road's profile or a breakline's levels.
    /// `name` names the road or path.</summary>
    private static JsonNode From(ICommandContext ctx, JsonObject a)
    {
        var e = ctx.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Which line?");
        if (Points(e) is null) throw new CommandException("Pick a line or an open polyline: one drafted, or one a DXF brought in.");
        // Without `as`, a registered "track" maker is preferred over the built-in road.
        var kind = (string?)a["as"] ?? (Makers.ContainsKey("track") ? "track" : "road");
        if (!Kinds.Contains(kind) && !Makers.ContainsKey(kind))
        {
            var were = Makers.Keys.Concat(Kinds).Select(k => "a " + k).ToList();
            // The message lists the makers' kinds, then the built-in ones, ending "…, a road, a
            // path or a breakline".
            throw new CommandException($"Linework becomes {string.Join(", ", were.SkipLast(1))} or {were[^1]}, not „{kind}”.");
        }
        var layer = e.Str("layer"); var viewId = e.Str("viewId");
        var polylines = ctx.Model.OfClass("IfcAnnotation").Where(x => x.Str("viewId") == viewId && x.Str("layer") == layer)
            .Select(x => (e: x, pts: Points(x))).Where(x => x.pts is not null).Select(x => (e: x.e, pts: x.pts!)).ToList();
        // Points never returns null for this line, so it is always among the polylines and `at` is
        // never -1.
        var at = polylines.FindIndex(p => p.e.Id == e.Id);
        var chains = Chains(polylines.Select(p => (IReadOnlyList<Vec3>)p.pts).ToList(), a["tolerance"].Number() ?? 0.001);
        var chain = chains.First(c => c.Members.Contains(at));    // the chain holding this line, level included
        var pts = chain.Closed ? chain.Pts.Append(chain.Pts[0]).ToList() : chain.Pts;
        if (pts.Count < 2) throw new CommandException("The line has one point.");
        var plan = pts.Select(p => new Vec2(p.X, p.Y)).ToList();
        // Heights are kept when any point has a level; points without one stay NaN and are skipped
        // when the profile is built.
        var heights = pts.Any(p => !double.IsNaN(p.Z)) ? pts.Select(p => p.Z).ToList() : null;
        static JsonObject Side() => new() { ["kerb"] = true, ["sidewalk"] = true, ["kerbWidth"] = 0.15, ["kerbHeight"] = 0.12, ["sidewalkWidth"] = 1.5 };
        var storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id ?? throw new CommandException("The project has no storey.");
        var named = ((string?)a["name"])?.Trim(); var name = named is { Length: > 0 } ? named : null;
        var made = new JsonObject { ["kind"] = kind, ["points"] = pts.Count, ["pieces"] = chains.First(c => c.Members.Contains(at)).Members.Count, ["heights"] = heights is not null, ["layer"] = layer };
        // A registered maker builds this kind from the line and, where it wants a level per point, the line's heights.
        if (Makers.TryGetValue(kind, out var maker)) { foreach (var (key, v) in maker(ctx, a, storeyId, name, layer, plan, heights)) made[key] = v?.DeepClone(); return made; }
        if (kind is "road" or "path")
        {
            var spec = new JsonObject { ["storeyId"] = storeyId, ["points"] = new JsonArray([.. plan.Select(p => (JsonNode)new JsonArray(p.X, p.Y))]) };
            if (name is not null) spec["name"] = name;
            if (kind == "road") { spec["name"] ??= "Road"; spec["template"] = "road"; spec["laneWidth"] = 3; spec["crossfall"] = 2.5; spec["fall"] = "crown";
                    spec["surfaceThickness"] = 0.08; spec["baseThickness"] = 0.3; spec["left"] = Side(); spec["right"] = Side(); }
            var chainId = (string?)((SiteCommands.AddPath(ctx, spec) as JsonObject)!)["id"]!;
            // The line's levels become the corridor's vertical design: its PVIs sit at the levels' stations along it.
            if (heights is not null && ctx.Model.Get(chainId) is { } roadE)
            {
                // Cumulative plan length at each point, e.g. points (0,0), (3,4), (3,10) give
                // stations 0, 5, 11.
                var cum = new double[plan.Count]; for (var i = 1; i < cum.Length; i++) cum[i] = cum[i - 1] + (plan[i] - plan[i - 1]).Length;
                var cs = CorridorSpec.Of(roadE); var pvis = PvisFrom(cum, heights, cs.StationStart);
                // A profile needs at least two PVIs; with fewer the corridor keeps the profile the
                // path was made with.
                if (pvis is not null && pvis.Count >= 2)
                {
                    var attrs = roadE.CloneAttrs(); attrs["corridor"] = (cs with { Mode = "design", Pvis = pvis }).ToJson();
                    ctx.Replace(roadE.With(null, attrs));
                }
            }
            made["id"] = chainId; return made;
        }
        // A breakline on the first terrain under the line's start: levels from the line's points where they carry them,
        // else sampled off the terrain.
        var terrain = ctx.Model.OfClass("IfcGeographicElement").FirstOrDefault(t => t.PredefinedType == "TERRAIN" && Terrains.Of(t).ElevationAt(plan[0].X, plan[0].Y) is not null)
            ?? throw new CommandException("No terrain under the line's start: make the terrain first, then its breaklines.");
        var ground = Terrains.Of(terrain);
        // A point without its own level takes the terrain's level there, and 0 where the terrain
        // does not reach.
        var bl = pts.Select((p, i) => new Vec3(p.X, p.Y, heights is not null && !double.IsNaN(heights[i]) ? heights[i] : ground.ElevationAt(p.X, p.Y) ?? 0)).ToList();
        // Existing breaklines are copied so the new list can be built without touching the terrain
        // in the model before Replace.
        var lines = (((terrain.Attrs["breaklines"]) as JsonArray)?.Select(x => x!.DeepClone()).ToList() ?? [])!;
        lines.Add(Terrains.PointsJson(bl));
        var attrs2 = terrain.CloneAttrs(); attrs2["breaklines"] = new JsonArray(lines.ToArray());
        ctx.Replace(terrain.With(null, attrs2));
        made["id"] = terrain.Id; made["breaklines"] = lines.Count; return made;
    }

    /// <summary>The points of one drafted line or open polyline, with its levels where it carries one per point (NaN otherwise); null if it is neither.</summary>
    public static List<Vec3>? Points(Entity e)
    {
        if (e.Class != "IfcAnnotation" || (e.Attrs["shape"] as JsonObject) is not { } s) return null;
        List<Vec2>? all = (string?)s["type"] switch
        {
            "line" when s["a"].Xy() is { } a && s["b"].Xy() is { } b => [a, b],
            "polyline" when s["pts"] is JsonArray pts && !((s["closed"] as JsonValue)?.TryGetValue<bool>(out var cl) == true && cl) =>
                pts.Select(z => z.Xy()).OfType<Vec2>().ToList(),
            _ => null,
        };
        if (all is null || all.Count < 2) return null;
        // Levels are used only when there is exactly one per point; a missing or non-numeric entry
        // becomes NaN.
        List<double>? zs = (e.Attrs["heights"] as JsonArray)?.Count == all.Count ? [.. ((JsonArray)e.Attrs["heights"]!).Select(z => z.Number() ?? double.NaN)] : null;
        return all.Select((p, i) => new Vec3(p.X, p.Y, zs?[i] ?? double.NaN)).ToList();
    }

    /// <summary>The linework there is, put together: pieces that meet end to end, and continue where they do, are one line though the work
    /// keeps them as pieces — material another tool brought in (a DXF layer's) comes in pieces, and a road revised from two sides leaves two
    /// pieces meeting at a bend. Each point is kept as the material has it, level included. `tolerance` is how near two ends may be and still
    /// be one line (DXF precision).</summary>
    public static List<Chain> Chains(IReadOnlyList<IReadOnlyList<Vec3>> pieces, double tolerance)
    {
        // A zero or negative tolerance would divide by zero in the grid below, so it is held to a
        // tiny positive floor.
        var tol = Math.Max(tolerance, 1e-12);
        var cells = new Dictionary<(long, long), List<int>>();
        var nodes = new List<Vec2>();
        int Node(Vec3 q)
        {
            var p = new Vec2(q.X, q.Y);
            // Ends are snapped on a grid of cells one tolerance wide; an end within tolerance of a
            // known node lies in its own cell or one of the eight around it, so only those are
            // searched.
            var i = (long)Math.Floor(p.X / tol); var j = (long)Math.Floor(p.Y / tol);
            for (long x = -1; x <= 1; x++) for (long y = -1; y <= 1; y++)
                if (cells.TryGetValue((i + x, j + y), out var ns)) foreach (var n in ns) if ((nodes[n] - p).Length <= tol) return n;
            // No node within tolerance: this point starts a new node, filed in its own cell.
            nodes.Add(p); var id = nodes.Count - 1;
            if (!cells.TryGetValue((i, j), out var bin)) cells[(i, j)] = bin = [];
            bin.Add(id); return id;
        }
        var ends = new (int a, int b)[pieces.Count];
        var incident = new Dictionary<int, List<int>>();
        for (var i = 0; i < pieces.Count; i++)
        {
            // Pieces with fewer than two points get (-1, -1) and are never walked or joined.
            var pts = pieces[i]; if (pts.Count < 2) { ends[i] = (-1, -1); continue; }
            ends[i] = (Node(pts[0]), Node(pts[^1]));
            // A piece whose two ends snap to one node counts once there, so a ring alone at a node
            // still shows one incident piece and stays an end.
            foreach (var n in ends[i].a == ends[i].b ? [ends[i].a] : new[] { ends[i].a, ends[i].b })
                (incident.TryGetValue(n, out var js) ? js : incident[n] = []).Add(i);
        }
        var used = new bool[pieces.Count];
        var chains = new List<Chain>();
        Chain Follow(int piece, int from)
        {
            var pts = new List<Vec3>(); var members = new List<int>(); var here = from;
            var i = piece; while (true)
            {
                used[i] = true; members.Add(i);
                // The piece is walked as drawn when it leaves from the node reached so far,
                // otherwise backwards, so joined pieces always run one way.
                var p = pieces[i]; var asDrawn = ends[i].a == here;
                foreach (var q in asDrawn ? (IReadOnlyList<Vec3>)p : [.. p.Reverse()])
                    if (pts.Count == 0 || new Vec2(pts[^1].X - q.X, pts[^1].Y - q.Y).Length > tol) pts.Add(q);
                here = asDrawn ? ends[i].b : ends[i].a;
                if (ends[i].a == ends[i].b) break;                    // a whole ring: home again by construction
                var ps = incident[here];                              // two pieces meeting clean, not already walked: one line
                // Only where exactly two pieces meet does the line go on; at a fork or a free end
                // it stops there.
                if (ps.Count != 2) break;
                var other = ps[0] == i ? ps[1] : ps[0]; if (used[other]) break;
                i = other;
            }
            // At least four points are needed before the two ends may count as one, so a piece
            // folded back on itself with three points stays open.
            var closed = pts.Count >= 4 && new Vec2(pts[0].X - pts[^1].X, pts[0].Y - pts[^1].Y).Length <= tol;
            if (closed) pts.RemoveAt(pts.Count - 1);                  // a closed ring keeps no duplicate seam point
            return new Chain(pts, closed, members);
        }
        // Walking from nodes with other than two pieces first means each open line starts at a
        // true end and is not cut in the middle.
        foreach (var (n, js) in incident.Where(kv => kv.Value.Count != 2).ToList()) foreach (var j in js)   // from a real end first
            if (!used[j]) chains.Add(Follow(j, n));
        // What is left unwalked are rings where every node joins two pieces; each starts at its
        // first piece's start, and a walked ring marks all its pieces used so it is taken once.
        for (var i = 0; i < pieces.Count; i++) if (!used[i] && ends[i].a >= 0) chains.Add(Follow(i, ends[i].a));   // rings, once
        return chains;
    }

    /// <summary>The levels where they are: a chain's level points (with their stations along it; NaN levels are skipped) become
    /// the corridor's profile — its PVIs, offset by `start`, the station of the line's start — with the levels read linearly between them.
    /// null where there are fewer than two known levels.</summary>
    public static List<Pvi>? PvisFrom(IReadOnlyList<double> s, IReadOnlyList<double> heights, double start)
    {
        var known = s.Select((d, i) => (d, z: i < heights.Count ? heights[i] : double.NaN)).Where(x => !double.IsNaN(x.z)).ToList();
        if (known.Count < 2) return null;
        Func<double, double?> at = d =>
        {
            // Levels are read linearly between the known points on either side; before the first
            // or past the last known point the nearest level holds.
            var k = known.FindIndex(x => x.d >= d);
            if (k < 0) return known[^1].z;
            if (k == 0) return known[0].z;
            var u = known[k - 1]; var v = known[k];
            // The divisor's floor keeps two known points at one station from dividing by zero.
            return u.z + (v.z - u.z) * (d - u.d) / Math.Max(1e-9, v.d - u.d);
        };
        // The profile runs from 0 to the chain's full length; stations are then moved by `start`
        // and rounded to the millimetre, e.g. start 100 and station 12.34567 give 112.346.
        return VerticalProfile.FromGround(0, s[^1], at, known[0].z, 5, 0.02).Select(p => p with { Station = Math.Round(start + p.Station, 3) }).ToList();
    }

    /// <summary>The kinds of linework the product knows how to become on its own — a <see cref="Makers"/> extension extends the menu.</summary>
    public static readonly string[] Kinds = ["road", "path", "breakline"];

    /// <summary>One corner from a `[x, y]` JSON pair.</summary>
    internal static Vec2? Xy(this JsonNode? n) => (n as JsonArray) is { Count: >= 2 } a && a[0].Number() is { } x && a[1].Number() is { } y ? new Vec2(x, y) : null;

    /// <summary>A line put together from pieces: its points, whether it closes, and the pieces it holds.</summary>
    public sealed record Chain(List<Vec3> Pts, bool Closed, List<int> Members);
}
