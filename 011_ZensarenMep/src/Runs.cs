using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>
/// The runs of a system: pipes, ducts and cables drawn as a polyline on a storey, each end
/// tied to a node's port or to a station on another run (a branch).
/// </summary>
public static class Runs
{
    /// <summary>The relation an end of a run is tied by.</summary>
    public const string Connects = "IfcRelConnectsPorts";

    public static readonly string[] Classes = ["IfcPipeSegment", "IfcDuctSegment", "IfcCableSegment"];

    public static readonly FieldDescriptor[] Fields =
    [
        new("size", "Size", "length", 0.001, 2),
        new("elevation", "Elevation", "length", -20, 50),
        new("slope", "Slope", "number", 0, 1),
        new("material", "Material", "text"),
    ];

    /// <summary>What a run is drawn with: its system's defaults with the run's own values in their stead.</summary>
    public sealed record Setting(string Service, double Size, string? Material, double Elevation, bool Pair,
        double Separation, double Slope, double BendRadius);

    public static string Label(string cls) => cls switch
    {
        "IfcDuctSegment" => "Duct",
        "IfcCableSegment" => "Cable",
        _ => "Pipe",
    };

    /// <summary>The class a run of a service is drawn as.</summary>
    public static string ClassFor(string service) =>
        Services.IsAir(service) ? "IfcDuctSegment"
        : service is Services.Electrical or Services.FireAlarm ? "IfcCableSegment" : "IfcPipeSegment";

    /// <summary>A run has a path and a system; a node of the same class has neither path.</summary>
    public static bool IsRun(Entity e) =>
        Classes.Contains(e.Class) && e.Attrs.ContainsKey("points") && e.Attrs.ContainsKey("systemId");

    public static IEnumerable<Entity> All(IModelView m) => Classes.SelectMany(m.OfClass).Where(IsRun);

    public static IEnumerable<Entity> Of(IModelView m, string systemId) =>
        All(m).Where(e => e.Str("systemId") == systemId);

    public static Entity? SystemOf(IModelView m, Entity run) => m.Get(run.Str("systemId") ?? "");

    public static List<Vec2> Points(Entity e) => Args.StoredPoints(e.Attrs["points"]);

    /// <summary>Points as stored: [[x, y], ...].</summary>
    public static JsonArray J(IEnumerable<Vec2> pts) =>
        new([.. pts.Select(p => (JsonNode)new JsonArray(p.X, p.Y))]);

    /// <summary>The run's own level per point (above its storey), or null where it carries none
    /// or a line that no longer matches its points.</summary>
    public static List<double?>? PointLevelsOf(Entity e) =>
        e.Attrs["levels"] is JsonArray a && a.Count == Points(e).Count ? [.. a.Select(Json.Number)] : null;

    /// <summary>Levels carried over onto a new path: each new point takes the level of the old path
    /// where it lies nearest, a point without a level the elevation. Null when there were none.</summary>
    public static JsonArray? RemapLevels(List<Vec2> old, List<double?>? levels, IReadOnlyList<Vec2> pts,
        double elevation, bool loop = false)
    {
        if (levels is null || old.Count < 2 || levels.Count != old.Count) return null;
        var path = loop ? [.. old, old[0]] : old;
        var lv = loop ? [.. levels, levels[0]] : levels;
        var result = new JsonArray();
        foreach (var p in pts)
        {
            var (station, _) = Pipes.Nearest(path, p);
            var (_, seg, _) = Pipes.AtStation(path, station);
            seg = Math.Clamp(seg, 0, path.Count - 2);
            double s0 = Pipes.Length(path.Take(seg + 1).ToList()), len = (path[seg + 1] - path[seg]).Length;
            double t = len < 1e-9 ? 0 : Math.Clamp((station - s0) / len, 0, 1);
            if (lv[seg] is null && lv[seg + 1] is null) { result.Add(null); continue; }
            double a = lv[seg] ?? elevation, b = lv[seg + 1] ?? elevation;
            result.Add(Math.Round(a + (b - a) * t, 4));
        }
        return result;
    }

    /// <summary>A run's setting: its own size, material, elevation and slope over its system's defaults.</summary>
    public static Setting SettingOf(IModelView m, Entity run)
    {
        var system = SystemOf(m, run);
        var service = system is null ? "heating" : Systems.Service(system);
        var d = system is null ? SystemDefaults.For(service) : Systems.Of(system);
        bool pair = run.Attrs["pair"] is JsonValue v && v.TryGetValue<bool>(out var p) ? p : d.Pair;
        return new Setting(service, run.NumOrNull("size") ?? d.Size, run.Str("material") ?? d.Material,
            run.NumOrNull("elevation") ?? d.ElevationOf(run.Str("plane")), pair,
            run.NumOrNull("separation") ?? d.Separation, run.NumOrNull("slope") ?? d.Slope,
            run.NumOrNull("bendRadius") ?? d.BendRadius);
    }

    /// <summary>The run's path in the model: its ends taken onto what they are tied to, each point
    /// at its level above the storey (<paramref name="baseZ"/>), falling by the slope along the run.</summary>
    public static List<Vec3> Centreline(IModelView m, Entity run, Setting s, out double baseZ)
    {
        double z = baseZ = Nodes.StoreyZ(m, run);
        var pts = Points(run);
        var lv = PointLevelsOf(run);
        var line = new List<Vec3>();
        double along = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            if (i > 0) along += (pts[i] - pts[i - 1]).Length;
            double level = lv?[i] ?? s.Elevation - s.Slope * along;
            line.Add(new Vec3(pts[i].X, pts[i].Y, z + level));
        }
        // An end on a node meets the port where it is.
        foreach (var end in new[] { "start", "end" })
            if (line.Count > 0 && EndOf(m, run, end) is { NodeId: { } nid } on && m.Get(nid) is { } node
                && Nodes.Ports(m, node).FirstOrDefault(p => p.Port.Key == on.Port) is { } port)
                line[end == "start" ? 0 : line.Count - 1] = port.At;
        return CableCarriers.Clean(line);
    }

    /// <summary>The height of a 3D line at the plan point nearest to <paramref name="p"/>.</summary>
    public static double ZAt(IReadOnlyList<Vec3> line, Vec2 p)
    {
        if (line.Count == 0) return 0;
        if (line.Count == 1) return line[0].Z;
        var plan = line.Select(q => q.Xy).ToList();
        var (station, _) = Pipes.Nearest(plan, p);
        double s = 0;
        for (int i = 1; i < line.Count; i++)
        {
            double len = (plan[i] - plan[i - 1]).Length;
            if (station <= s + len || i == line.Count - 1)
            {
                double t = len < 1e-9 ? 0 : Math.Clamp((station - s) / len, 0, 1);
                return line[i - 1].Z + (line[i].Z - line[i - 1].Z) * t;
            }
            s += len;
        }
        return line[^1].Z;
    }

    /// <summary>A 3D line moved sideways in plan by <paramref name="d"/> (left positive), heights kept.</summary>
    public static List<Vec3> Shift(IReadOnlyList<Vec3> line, double d)
    {
        var plan = line.Select(q => q.Xy).ToList();
        var off = line.Count < 2 ? plan : Pipes.Offset(plan, d);
        return [.. off.Select((q, i) => new Vec3(q.X, q.Y, line[Math.Min(i, line.Count - 1)].Z))];
    }

    /// <summary>The relation one end of a run is tied by, or null.</summary>
    public static Relation? Connection(IModelView m, string id, string end) =>
        m.RelationsOf(id, Connects).FirstOrDefault(r => r.Relating == id && (string?)r.Attrs?["end"] == end);

    /// <summary>What one end of a run meets: a node's port, or a station on another run.</summary>
    public static RunEnd? EndOf(IModelView m, Entity run, string end)
    {
        if (Connection(m, run.Id, end) is not { Related: { Count: > 0 } } r || m.Get(r.Related[0]) is not { } other)
            return null;
        if ((string?)r.Attrs?["port"] is { } port) return new RunEnd(other.Id, port, null, 0);
        return IsRun(other) ? new RunEnd(null, null, other.Id, Json.Number(r.Attrs?["station"]) ?? 0) : null;
    }

    /// <summary>The runs that branch off a run, each with the station it leaves at.</summary>
    public static IEnumerable<(Entity Branch, double Station)> BranchesOf(IModelView m, string id) =>
        m.RelationsOf(id, Connects)
            .Where(r => r.Related.Contains(id) && r.Relating != id && r.Attrs?["port"] is null)
            .Select(r => (Branch: m.Get(r.Relating), Station: Json.Number(r.Attrs?["station"]) ?? 0))
            .Where(x => x.Branch is not null && IsRun(x.Branch))
            .Select(x => (x.Branch!, x.Station));

    /// <summary>Whether a run already ends on a node's port.</summary>
    public static bool PortTaken(IModelView m, Entity node, string key) =>
        m.RelationsOf(node.Id, Connects).Any(r => r.Related.Contains(node.Id) && (string?)r.Attrs?["port"] == key);

    /// <summary>The port of a node a run's end is to meet: the one asked for, else the first free one
    /// for the service, one the flow enters by at a run's end and leaves by at its start first.</summary>
    public static RolePort PickPort(IModelView m, Entity node, string service, string end, string? port)
    {
        var ports = Nodes.Ports(m, node).Select(p => p.Port).Where(p => Roles.Takes(p, service)).ToList();
        if (port is not null)
        {
            var asked = ports.FirstOrDefault(p => p.Key == port)
                ?? throw new CommandException($"„{node.Name}” has no {port} port for {Services.Label(service).ToLowerInvariant()}.");
            if (PortTaken(m, node, asked.Key)) throw new CommandException($"The {port} port of „{node.Name}” is taken.");
            return asked;
        }
        var free = ports.Where(p => !PortTaken(m, node, p.Key)).ToList();
        var flow = end == "end" ? Flow.In : Flow.Out;
        return free.FirstOrDefault(p => p.Flow == flow || p.Flow == Flow.Both) ?? free.FirstOrDefault()
            ?? throw new CommandException($"„{node.Name}” has no free port for {Services.Label(service).ToLowerInvariant()}.");
    }

    /// <summary>Tie one end of a run to a node's port, or, with no port, to a station on another run
    /// (nearest the end where none is given). An end is tied once: an old tie is taken off first.</summary>
    public static void Connect(ICommandContext ctx, Entity run, string end, Entity to, string? port, double? station = null)
    {
        if (end is not ("start" or "end")) throw new CommandException("A run connects at its start or its end.");
        if (to.Id == run.Id) throw new CommandException("A run cannot join itself.");
        var attrs = new JsonObject { ["end"] = end };
        if (Nodes.IsNode(to))
            attrs["port"] = port ?? PickPort(ctx.Model, to, SettingOf(ctx.Model, run).Service, end, null).Key;
        else if (IsRun(to))
        {
            var tp = Points(to);
            var p = Points(run);
            double s = station ?? Pipes.Nearest(tp, end == "start" ? p[0] : p[^1]).Station;
            attrs["station"] = Math.Round(Math.Clamp(s, 0, Pipes.Length(tp)), 5);
        }
        else throw new CommandException("A run ends on a node or on another run.");
        Disconnect(ctx, run, end);
        ctx.AddRelation(new Relation(ctx.NewId(), Connects, run.Id, [to.Id], attrs));
    }

    /// <summary>Take the tie off one end of a run.</summary>
    public static void Disconnect(ICommandContext ctx, Entity run, string end)
    {
        if (Connection(ctx.Model, run.Id, end) is { } r) ctx.RemoveRelation(r.Id);
    }

    /// <summary>Draw a run of a system on a storey: its points, its own settings, and its ends tied by
    /// <c>start</c>/<c>end</c> ({nodeId, port} or {runId, station | at}).</summary>
    public static Entity Draw(ICommandContext ctx, Entity system, string storeyId, JsonObject a)
    {
        // A point given twice in a row is kept once.
        var pts = SectionPaths.Clean(Args.StoredPoints(a["points"]));
        if (pts.Count < 2) throw new CommandException("A run needs at least two points.");
        var attrs = new JsonObject();
        foreach (var (k, v) in a)
            if (k is not ("start" or "end" or "name")) attrs[k] = v?.DeepClone();
        attrs["points"] = J(pts);
        attrs["systemId"] = system.Id;
        var cls = ClassFor(Systems.Service(system));
        int n = Of(ctx.Model, system.Id).Count() + 1;
        var name = (string?)a["name"] is { Length: > 0 } nm ? nm : $"{Label(cls)} {n}";
        var e = new Entity(ctx.NewId(), cls, name, attrs, null);
        ctx.Add(e);
        Spatial.Contain(ctx, storeyId, e.Id);
        foreach (var end in new[] { "start", "end" })
            if (a[end] is JsonObject o)
            {
                var id = (string?)o["nodeId"] ?? (string?)o["runId"];
                if (id is null) continue;
                var to = ctx.Model.Get(id) ?? throw new CommandException("A run's end names no such element.");
                double? station = Json.Number(o["station"]);
                if (station is null && IsRun(to) && Args.TryPoint(o["at"]) is { } at)
                    station = Pipes.Nearest(Points(to), at).Station;
                Connect(ctx, ctx.Model.Get(e.Id)!, end, to, (string?)o["port"], station);
            }
        Refollow(ctx, e.Id);
        return ctx.Model.Get(e.Id)!;
    }

    /// <summary>Cut a run in two where an inline node sits: the first piece ends on the node's inlet,
    /// the second starts on its outlet, and the branches move to the piece their station falls on.</summary>
    public static void SplitAt(ICommandContext ctx, Entity run, Entity node)
    {
        var m = ctx.Model;
        var pts = Points(run);
        double total = Pipes.Length(pts);
        double station = Pipes.Nearest(pts, Nodes.Position(node)).Station;
        if (station < 1e-6 || station > total - 1e-6) throw new CommandException("A run is cut between its ends.");
        var (cut, seg, _) = Pipes.AtStation(pts, station);
        var first = pts.Take(seg + 1).Append(cut).ToList();
        var second = new List<Vec2> { cut }.Concat(pts.Skip(seg + 1)).ToList();

        var a1 = run.CloneAttrs(); a1["points"] = J(first); a1.Remove("levels");
        var a2 = run.CloneAttrs(); a2["points"] = J(second); a2.Remove("levels");
        var rest = new Entity(ctx.NewId(), run.Class, run.Name + "-2", a2, run.PredefinedType);
        ctx.Replace(run.With(attrs: a1));
        ctx.Add(rest);
        if (Spatial.StoreyOf(m, run.Id) is { } storey) Spatial.Contain(ctx, storey.Id, rest.Id);

        var ports = Nodes.Ports(m, node).Where(p => Roles.Takes(p.Port, SettingOf(m, run).Service)).ToList();
        var inlet = ports.FirstOrDefault(p => p.Port.Flow == Flow.In) ?? ports.FirstOrDefault();
        var outlet = ports.FirstOrDefault(p => p.Port.Flow == Flow.Out && p != inlet) ?? ports.FirstOrDefault(p => p != inlet);
        // Where the pieces end up on the run: the first ends at the inlet, the second starts at the outlet.
        double firstEnd = inlet is null ? station : Pipes.Nearest(pts, inlet.At.Xy).Station;
        double restStart = outlet is null ? station : Pipes.Nearest(pts, outlet.At.Xy).Station;

        // The far end now belongs to the second piece.
        if (Connection(m, run.Id, "end") is { } endRel) ctx.ReplaceRelation(endRel with { Relating = rest.Id });
        foreach (var rel in m.RelationsOf(run.Id, Connects)
                     .Where(r => r.Related.Contains(run.Id) && r.Relating != run.Id && r.Attrs?["port"] is null).ToList())
        {
            var s = Json.Number(rel.Attrs?["station"]) ?? 0;
            // A branch's station is measured along the piece it falls on, and held within it.
            bool onRest = s > station;
            if (!onRest && s <= firstEnd) continue;
            var attrs = rel.Attrs?.DeepClone() as JsonObject ?? new JsonObject();
            attrs["station"] = Math.Round(onRest ? Math.Max(0, s - restStart) : firstEnd, 5);
            ctx.ReplaceRelation(rel with { Related = onRest ? [.. rel.Related.Select(x => x == run.Id ? rest.Id : x)] : rel.Related, Attrs = attrs });
        }

        if (inlet is not null) Connect(ctx, ctx.Model.Get(run.Id)!, "end", node, inlet.Port.Key);
        if (outlet is not null) Connect(ctx, ctx.Model.Get(rest.Id)!, "start", ctx.Model.Get(node.Id)!, outlet.Port.Key);
        Refollow(ctx, run.Id);
        Refollow(ctx, rest.Id);
    }

    /// <summary>Take a run's tied ends onto what they are tied to, then its branches onto it. Runs in
    /// <paramref name="moving"/> ride a transform of their own and are left as they are.</summary>
    public static void Refollow(ICommandContext ctx, string runId, IReadOnlySet<string>? moving = null)
    {
        var m = ctx.Model;
        if (m.Get(runId) is not { } run || !IsRun(run)) return;
        var pts = Points(run);
        if (pts.Count < 2) return;
        bool changed = false;
        foreach (var end in new[] { "start", "end" })
        {
            Vec2? at = null;
            if (EndOf(m, run, end) is not { } on) continue;
            if (on.NodeId is { } nid && m.Get(nid) is { } node)
                at = Nodes.Ports(m, node).FirstOrDefault(p => p.Port.Key == on.Port)?.At.Xy;
            else if (on.RunId is { } rid && m.Get(rid) is { } trunk)
                at = Pipes.AtStation(Points(trunk), on.Station).P;
            if (at is not { } p) continue;
            int i = end == "start" ? 0 : pts.Count - 1;
            if ((pts[i] - p).Length < 1e-9) continue;
            pts[i] = p; changed = true;
        }
        if (changed)
        {
            var attrs = run.CloneAttrs();
            attrs["points"] = J(pts);
            ctx.Replace(run.With(attrs: attrs));
        }
        foreach (var (branch, _) in BranchesOf(m, runId).ToList())
            if (moving is null || !moving.Contains(branch.Id))
                if (changed) Refollow(ctx, branch.Id, moving);
    }

    /// <summary>Refollow every run tied to a node.</summary>
    public static void RefollowOn(ICommandContext ctx, string nodeId, IReadOnlySet<string>? moving = null)
    {
        foreach (var rel in ctx.Model.RelationsOf(nodeId, Connects).Where(r => r.Related.Contains(nodeId)).ToList())
            if (moving is null || !moving.Contains(rel.Relating))
                Refollow(ctx, rel.Relating, moving);
    }

    /// <summary>A run's body: a tube (or, for a duct with a height, a box) along its centreline, two
    /// side by side for a pair; in plan its centreline.</summary>
    public static ElementGeometry Geometry(Entity e, IModelView m)
    {
        var s = SettingOf(m, e);
        var line = Centreline(m, e, s, out _);
        var color = SystemStyle.For(s.Service).Line.Color;
        var parts = new List<GeometryPart>();
        var lines = s.Pair ? [Shift(line, s.Separation / 2), Shift(line, -s.Separation / 2)] : new List<List<Vec3>> { line };
        foreach (var l in lines)
            for (int i = 1; i < l.Count; i++)
            {
                var solid = Services.IsAir(s.Service) && e.NumOrNull("height") is { } h
                    ? Pipes.Box(l[i - 1], l[i], s.Size, h, "run")
                    : Pipes.Tube(l[i - 1], l[i], s.Size / 2, 0, "run");
                if (solid is not null) parts.Add(new GeometryPart("Segment " + parts.Count, color, solid, s.Material, "run"));
            }
        var plan = lines.Select(l => new PlanItem("line", false, [.. l.Select(q => q.Xy)])).ToList();
        return new ElementGeometry(parts, plan, [.. line.Select(q => q.Xy)]);
    }

    /// <summary>A run's length along its centreline and its size.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        var s = SettingOf(m, e);
        var line = Centreline(m, e, s, out _);
        double len = 0;
        for (int i = 1; i < line.Count; i++) len += (line[i] - line[i - 1]).Length;
        yield return new QuantitySet("Zensaren_Mep", [
            new Quantity("Length", len, "LENGTH", null),
            new Quantity("Size", s.Size, "LENGTH", null)], null, null, null);
    }

    /// <summary>The run classes carry no commands of their own: runs are drawn by the layout,
    /// gas and fan commands.</summary>
    public static void Register(IModuleRegistry r) { }
}
