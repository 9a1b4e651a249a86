using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>
/// Connecting a gas system to the streets: a main laid 0.9 m deep, a service connection 0.8 m deep,
/// placed in the model as run and system with a warning tape above every line.
/// </summary>
public static class GasSupply
{
    /// <summary>Depth to the crown of a gas main, metres.</summary>
    public const double MainDepth = 0.9;

    /// <summary>Depth to the crown of a service connection, metres.</summary>
    public const double ServiceDepth = 0.8;

    /// <summary>Pipe size (outer diameter) of a main, metres.</summary>
    public const double MainSize = 0.063;

    /// <summary>Service connection pipe size, metres.</summary>
    public const double ServiceSize = 0.032;

    /// <summary>Warning tape above the pipe, metres; also the length of a stub branch off a tee.</summary>
    public const double TapeAbove = 0.3;

    /// <summary>
    /// The ground at a point: the project terrain where there is one, the storey's elevation
    /// where there is no terrain or it has no height at the point.
    /// </summary>
    public static Func<Vec2, double> Surface(IModelView m, IServices services, double storeyZ)
    {
        var ground = services?.Get<IGround>();
        // With no services or no ground service, the surface is flat at the storey's elevation.
        // Where the terrain gives no height at a point, that point falls back to the storey's
        // elevation too.
        return ground is null
            ? new Func<Vec2, double>(_ => storeyZ)
            : p => ground.ElevationAt(m, p.X, p.Y) ?? storeyZ;
    }

    /// <summary>
    /// One polyline level per vertex — the pipe axis at the given depth below the surface,
    /// relative to the storey.
    /// </summary>
    public static JsonArray LevelsAtDepth(IReadOnlyList<Vec2> pts, Func<Vec2, double> surface,
        double storeyZ, double depth, double size) =>
        new(pts.Select<Vec2, JsonNode>(p => Math.Round(surface(p) - depth - size / 2 - storeyZ, 4)).ToArray());

    /// <summary>A storey by id; by default the highest one at or below zero, else the first one.</summary>
    private static Entity StoreyFor(IModelView m, string? id) => id is not null
        ? Spatial.Require(m, id, "IfcBuildingStorey")
        : Spatial.Storeys(m).ToList() is { Count: > 0 } storeys
            ? storeys.Where(s => s.Num("elevation") <= 1e-6).OrderByDescending(s => s.Num("elevation")).FirstOrDefault()
              ?? storeys[0]
            : throw new CommandException("The project has no storey.");

    /// <summary>
    /// The gas system a street main joins: the one named by <c>systemId</c>, else the first
    /// medium-pressure gas system, else a new gas-main system of the main's size.
    /// </summary>
    private static Entity StreetSystem(ICommandContext ctx, string? id)
    {
        if (id is not null)
        {
            var named = Systems.Require(ctx.Model, id);
            if (Systems.Service(named) != "gas") throw new CommandException($"„{named.Name}” is not a gas system.");
            return named;
        }
        var starter = Systems.All(ctx.Model)
            .FirstOrDefault(s => Systems.Service(s) == "gas" && Systems.Of(s).Pressure == "medium");
        return starter ?? Systems.Create(ctx, "gas", "Gas main", new JsonObject
        {
            ["pressure"] = "medium", ["material"] = "pe",
            ["size"] = MainSize, ["plane"] = "floor",
        });
    }

    /// <summary>
    /// The part of a polyline between two stations, counted from its start. The points are the
    /// stations themselves where they fall inside.
    /// </summary>
    public static List<Vec2> Between(IReadOnlyList<Vec2> pts, double from, double to)
    {
        double total = Pipes.Length(pts);
        // Stations beyond either end are pulled back onto the line, so an oversized range yields
        // the whole line rather than failing.
        from = Math.Clamp(from, 0, total);
        to = Math.Clamp(to, 0, total);
        // This also rejects an end station before the start station. Once both are clamped, a
        // range lying wholly past one end collapses to a single station and is rejected as well.
        if (to - from < 1e-6) throw new CommandException("The main needs a length: its end station after its start.");
        var kept = new List<Vec2> { Pipes.AtStation(pts, from).P };
        double s = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            s += (pts[i] - pts[i - 1]).Length;
            // Only vertices strictly inside the range are kept. A vertex lying on a cut station is
            // skipped, because that station's point is added on its own.
            if (s > from + 1e-6 && s < to - 1e-6) kept.Add(pts[i]);
        }
        kept.Add(Pipes.AtStation(pts, to).P);
        return SectionPaths.Clean(kept);
    }

    /// <summary>
    /// Carrying a gas main along what is drawn — a road, an alignment, a drafted line, a wall — or along
    /// given points: the whole line or the part between two stations, optionally offset sideways, laid
    /// at its depth below the ground, with a warning tape, in the street gas system on the chosen storey.
    /// </summary>
    public static Entity MainAlong(ICommandContext ctx, JsonObject a)
    {
        var m = ctx.Model;
        List<Vec2> pts; double pathFrom = 0; string? alongId = null;
        if ((string?)a["alongId"] is { } alongIdRaw)
        {
            // A line already in the model — a road, an alignment, a drafted line, a wall — is what the
            // main follows: its path read once, stations counted from its own start station.
            var along = m.Get(alongIdRaw) ?? throw new CommandException("There is no such element to follow.");
            var path = SectionPaths.PathOfElement(m, ctx.Services, along)
                ?? throw new CommandException($"„{along.Name}” has no line a main can follow (a road, an alignment, a drafted line, a wall).");
            pts = SectionPaths.Clean(path.Points);
            pathFrom = path.Station0;
            alongId = along.Id;
        }
        else
        {
            var raw = a["points"] as JsonArray ?? new JsonArray();
            pts = SectionPaths.Clean(raw.Select((p, i) => Args.Point(p, $"point {i + 1} of the main")));
        }
        if (pts.Count < 2) throw new CommandException("A main needs a line to follow: a road, an alignment, a drafted line, or two points.");
        double total = Pipes.Length(pts);
        // Stations are given in the followed line's own numbering, which starts at its Station0.
        // For given points Station0 is 0.
        double staFrom = Json.Number(a["from"]) ?? pathFrom;
        // For example, with Station0 = 100 and from = 150, the cut starts 50 m along the points.
        double from = staFrom - pathFrom;
        double to = (Json.Number(a["to"]) ?? pathFrom + total) - pathFrom;
        // The line is only cut when a part of it is asked for. Otherwise it is kept exactly as
        // read.
        if (from > 1e-6 || to < total - 1e-6) pts = Between(pts, from, to);
        double offset = Json.Number(a["offset"]) ?? 0.0;
        // The offset is applied after cutting, so the from and to stations measure along the
        // followed line, not along the offset one.
        if (Math.Abs(offset) > 1e-9) pts = Pipes.Offset(pts, offset);
        var system = StreetSystem(ctx, (string?)a["systemId"]);
        var storey = StoreyFor(m, (string?)a["storeyId"]);
        double depth = Json.Number(a["depth"]) ?? MainDepth;
        // The system is chosen first because its size is the default pipe size.
        double size = Json.Number(a["size"]) ?? Systems.Of(system).Size;
        // Levels are relative to the storey, and the axis lies half the pipe size below the depth.
        // For example, with ground 101.5, storey 100, depth 0.9 and size 0.063, the level is 101.5
        // − 0.9 − 0.0315 − 100 = 0.5685.
        double storeyZ = storey.Num("elevation");
        // Each vertex its level: the main's depth below the ground at that point.
        var levels = LevelsAtDepth(pts, Surface(m, ctx.Services, storeyZ), storeyZ, depth, size);
        var attrs = new JsonObject
        {
            ["points"] = Runs.J(pts),
            ["levels"] = levels,
            ["size"] = size,
            ["material"] = (string?)a["material"] ?? "pe",
            ["cover"] = depth, ["offset"] = offset, ["warningTape"] = true,
        };
        // A given name, else a numbered one within the system.
        attrs["name"] = (string?)a["name"] is { Length: > 0 } street
            ? (JsonNode)street
            : $"Gas main {Runs.Of(m, system.Id).Count() + 1}";
        // The along link is set only when the main follows a model element, never for given
        // points.
        if (alongId is not null)
        {
            attrs["along"] = alongId; // the element it follows
        }
        return Runs.Draw(ctx, system, storey.Id, attrs);
    }

    /// <summary>
    /// The service connection of a gas main: a tapping tee placed onto the main, which is cut there,
    /// and a service pipe from the tee's branch to a port of the meter box, laid at its depth below
    /// the ground with a warning tape.
    /// </summary>
    public static (Entity tee, Entity pipe) ServiceConnection(ICommandContext ctx, JsonObject a)
    {
        var m = ctx.Model;
        // A missing mainId is looked up as an empty id and ends in the same error as an unknown
        // one.
        var main = m.Get((string?)a["mainId"] ?? "") ?? throw new CommandException("Which main? (mainId)");
        if (!Runs.IsRun(main) || Runs.SystemOf(m, main) is not { } system || Systems.Service(system) != "gas")
            throw new CommandException("The service connection starts on a gas main.");
        var meterBox = m.Get((string?)a["toNodeId"] ?? "") ?? throw new CommandException("Which meter box? (toNodeId)");
        if (!Nodes.IsNode(meterBox)) throw new CommandException($"„{meterBox.Name}” is not a node of a system.");
        var port = Runs.PickPort(m, meterBox, "gas", "end", (string?)a["port"]);
        var servicePort = Nodes.Port(m, meterBox, port.Key).At;
        // The tapping point: on the main, nearest the point given as `at`, else nearest the service port.
        var mainPts = Runs.Points(main);
        var at = a["at"] as JsonArray;
        // Without at, the main is tapped at the point nearest the meter box port.
        var pickAt = at is not null ? Args.Point(at, "at") : servicePort.Xy;
        double tapAt = Pipes.Nearest(mainPts, pickAt).Station;
        var (cut, seg, dir) = Pipes.AtStation(mainPts, tapAt);
        // The tee sits at the main's level at the tapping point.
        var mainCentreline = Runs.Centreline(m, main, Runs.SettingOf(m, main), out double mainABelow);
        // The tee's elevation below subtracts mainABelow from this centreline height. The
        // centreline and mainABelow come from the same Centreline call, so they must stay paired.
        double tapZ = Runs.ZAt(mainCentreline, cut);
        var storey = Spatial.StoreyOf(m, main.Id)
            ?? throw new CommandException("The main is on no storey.");
        var tee = Nodes.Place(ctx, system, Roles.Require("tappingTee"), storey.Id, new JsonObject
        {
            ["x"] = cut.X, ["y"] = cut.Y,
            ["rotation"] = Math.Round(Math.Atan2(dir.Y, dir.X) * 180 / Math.PI, 6),
            ["elevation"] = Math.Round(tapZ - mainABelow, 6),
        });
        // Cut the main at the tee, both read off the current model.
        Runs.SplitAt(ctx, ctx.Model.Get(main.Id)!, ctx.Model.Get(tee.Id)!);

        // The service pipe's path: through the picked points, else a lateral leg and the run to the port.
        List<Vec2> servicePath;
        // Picked points lie between the tee and the port, and both ends are always added.
        if (a["points"] as JsonArray is { Count: > 0 } picked)
        {
            var all = new List<Vec2> { cut };
            all.AddRange(picked.Select((p, i) => Args.Point(p, $"point {i + 1} of the service pipe")));
            all.Add(servicePort.Xy);
            servicePath = SectionPaths.Clean(all);
        }
        else
        {
            // From the tapping tee: a leg perpendicular to the main, then on to the service port.
            var side = new Vec2(-dir.Y, dir.X);
            // The elbow is the port projected onto the perpendicular through the tapping point.
            // For example, with the main along x, the cut at (0,0) and the port at (5,3), the
            // elbow is (0,3), and the second leg then runs parallel to the main.
            var elbow = cut + side * Vec2.Dot(servicePort.Xy - cut, side);
            servicePath = SectionPaths.Clean(new[] { cut, elbow, servicePort.Xy });
        }
        // A path that cleans down to a single point cannot be drawn. The stub goes 0.3 m off to
        // the main's left, where the tee's branch has something to connect to.
        if (servicePath.Count < 2) // the tee sits on the port (rare) — a short branch to stand on
            servicePath = new List<Vec2> { cut, cut + new Vec2(-dir.Y, dir.X) * TapeAbove };

        // The service pipe is drawn on the meter box's storey, the main's where it has none.
        var mBox = Spatial.StoreyOf(m, meterBox.Id) ?? storey;
        // Levels are measured from the meter box's storey, because the pipe is drawn there.
        double mBoxZ = mBox.Num("elevation");
        double depth = Json.Number(a["depth"]) ?? ServiceDepth;
        double size = Json.Number(a["size"]) ?? ServiceSize;
        // Numbered after the service connections already in the system.
        int serviceIndex = Runs.Of(ctx.Model, system.Id).Count(r =>
            r.Str("objectType") == "Service connection") + 1;
        // The pipe is drawn after the split, so it attaches to the tee's branch port on the
        // already-cut main.
        var drawn = Runs.Draw(ctx, system, mBox.Id, new JsonObject
        {
            ["points"] = Runs.J(servicePath),
            ["levels"] = LevelsAtDepth(servicePath, Surface(m, ctx.Services, mBoxZ), mBoxZ, depth, size),
            ["size"] = size, ["material"] = (string?)a["material"] ?? "pe", ["cover"] = depth, ["warningTape"] = true,
            ["name"] = (string?)a["name"] is { Length: > 0 } servicePipe ? servicePipe : $"Service connection {serviceIndex}",
            ["start"] = new JsonObject { ["nodeId"] = tee.Id, ["port"] = "branch" },
            ["end"] = new JsonObject { ["nodeId"] = meterBox.Id, ["port"] = port.Key },
        });
        // …and marked as a service connection.
        var dChg = drawn.CloneAttrs();
        dChg["objectType"] = "Service connection";
        // The object type is set by replacing the drawn pipe after drawing. Until that happens,
        // the pipe does not count toward serviceIndex.
        ctx.Replace(drawn.With(attrs: dChg));

        // The entities held from before the split and replace may be stale.
        m = ctx.Model; // the split re-saved the main; read the tee and the pipe off the current model
        return (tee: m.Get(tee.Id)!, pipe: m.Get(drawn.Id)!);
    }

    /// <summary>
    /// Registers the gas commands.
    /// </summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("mainAlong", "Gas main", (ctx, a) =>
        {
            var pipe = MainAlong(ctx, a);
            return new JsonObject { ["id"] = pipe.Id, ["systemId"] = pipe.Str("systemId") };
        });
        r.Command("serviceConnection", "Service connection", (ctx, a) =>
        {
            var (tee, pipe) = ServiceConnection(ctx, a);
            return new JsonObject { ["id"] = pipe.Id, ["teeId"] = tee.Id };
        });
        r.Command("joinSystem", "Join to system", (ctx, a) =>
        {
            var system = Systems.Require(ctx.Model, (string?)a["systemId"]);
            var node = ctx.Model.Get((string?)a["nodeId"] ?? "") ?? throw new CommandException("Which node?");
            if (!Nodes.IsNode(node)) throw new CommandException($"„{node.Name}” is not a node of a system.");
            string service = Systems.Service(system);
            // A node without a role also fails here, because the comparison with true treats null
            // as false.
            if (Nodes.RoleOf(node)?.Ports.Any(p => Roles.Takes(p, service)) != true)
                throw new CommandException($"„{node.Name}” has no port for {Services.Label(service).ToLowerInvariant()}.");
            // The node fails to join when nothing of the system is on its storey or when the port
            // found is already occupied.
            var nearest = Layout.Connect(ctx, system, node)
                          ?? throw new CommandException($"Nothing of „{system.Name}” to join on this storey, or its port is taken.");
            return new JsonObject { ["id"] = nearest.Id };
        });
    }
}
