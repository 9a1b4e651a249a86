/*
 * Registers the MEP module with the platform: the classes for system nodes and runs, with their
 * geometry, quantities and symbols; the services for placement, networks, pieces, openings,
 * schedules, tags and legends; the catalogs of roles, services, materials and templates; and the
 * commands and queries that place nodes and systems, close fire loops, add handles, and read
 * networks, open ports and fittings. Everything happens in Register, which calls RegisterLayout
 * partway through. Commands change ctx.Model through Nodes, Runs and Layout, and queries only read
 * q.Model. The End helper turns a run's end into JSON for the network query.
 */
using System.Text.Json.Nodes;
using Zensaren.Mep.Fans;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Model.Json;
using static Zensaren.Platform.Args;

namespace Zensaren.Mep;

/// <summary>
/// Mechanical, electrical and plumbing: systems, and the nodes and runs that fill
/// them.
/// </summary>
public sealed class MepModule : IZensarenModule
{
    public string Id => "mep";
    public string Name => "MEP";

    public void Register(IModuleRegistry r)
    {
        Systems.Register(r);
        Runs.Register(r);

        // A class listed by both Nodes and Runs gets one descriptor. Its fields are the node
        // fields followed by the run fields, and where two share a key the node field wins because
        // it comes first. Its label and colour come from Runs.
        foreach (var cls in Nodes.Classes.Union(Runs.Classes))
        {
            var isRun = Runs.Classes.Contains(cls);
            var fields = (Nodes.Classes.Contains(cls) ? Nodes.Fields : [])
                         .Concat(isRun ? Runs.Fields : [])
                         .GroupBy(f => f.Key)
                         .Select(g => g.First())
                         .ToList();

            r.Class(new ClassDescriptor(cls,
                isRun ? Runs.Label(cls) : Nodes.Label(cls), fields,
                Color: isRun ? "#c0392b" : "#8a8f98"));

            // The geometry is chosen for each element when it is drawn, not for each class. An
            // element of a shared class is checked as a run first, then as a node, and gets null
            // geometry if it is neither.
            r.Geometry(cls, (e, model, _) =>
                Runs.IsRun(e) ? Runs.Geometry(e, model) :
                Nodes.IsNode(e) ? Nodes.Geometry(e, model) : null);

            // Anything that is not a run gets node quantities, including elements that
            // Nodes.IsNode would reject.
            r.Quantities(cls, (e, g, model) =>
                Runs.IsRun(e) ? Runs.Quantities(e, g, model) : Nodes.Quantities(e, g, model));
        }

        // A single instance is registered for both placement and update, so both services share
        // whatever state it holds.
        var placement = new MepPlacement();
        r.Service<IElementPlacement>(placement);
        r.Service<IElementUpdate>(placement);   // a node's port can change

        RegisterLayout(r);

        r.Service<IIfcNetwork>(new MepNetwork());

        r.Service<IPolylinePieces>(new RunPieces());
        // Every run class is registered as a cutter with 70 and no third argument.
        foreach (var cls in Runs.Classes) r.Cutter(cls, 70, null);
        r.Service<Platform.Coordination.IProvisionOpenings>(new MepProvisions());
        r.Service<IScheduleSource>(new MepEquipmentSchedule());
        MepEquipmentSchedule.RegisterTemplate(r);
        r.Service<IScheduleSource>(new MepRunSchedule());
        r.Service<IScheduleSource>(new GasSchedule());
        r.Service<IScheduleSource>(new FireSchedule());

        GasSupply.Register(r);
        CableCarriers.Register(r);
        ExhaustFans.Register(r);

        // Tag fields are set up for the same node and run classes before the tag service is
        // registered.
        MepTags.RegisterFields(Nodes.Classes.Union(Runs.Classes));
        MepTags.Register(r);
        r.Service<IPlanInView>(new MepPlanInView());
        MepSymbols.Register(r);

        r.Service<ILegendKind>(new MepLegend());   // the legend explains any symbol

        // Every node and run class is drawn symbolically in plan views.
        foreach (var cls in Nodes.Classes.Concat(Runs.Classes))
            Drawing.Views.Generator.SymbolicInPlan.Add(cls);   // one graphic, everywhere

        // Each role lists the distinct services of its ports. Each port's flow is written as the
        // lower-case enum name, and the size is written as an [x, y, z] array.
        r.Catalog("roles", new JsonArray([.. Roles.All.Select(x => (JsonNode)new JsonObject
        {
            ["id"] = x.Id, ["label"] = x.Label, ["ifcClass"] = x.IfcClass, ["kind"] = x.Kind,
            ["symbol"] = x.Symbol,   // what a plan draws
            ["services"] = new JsonArray([.. x.Ports.Select(p => p.Service).Distinct()]),
            ["ports"] = new JsonArray([.. x.Ports.Select(p => (JsonNode)new JsonObject
            {
                ["key"] = p.Key, ["service"] = p.Service, ["flow"] = p.Flow.ToString().ToLowerInvariant(),
                ["pair"] = p.Pair,
            })]),
            ["size"] = new JsonArray { (JsonNode)x.Size.X, (JsonNode)x.Size.Y, (JsonNode)x.Size.Z },
            ["elevation"] = x.Elevation,
            ["duty"] = x.Duty,
            ["dutyUnit"] = x.DutyUnit,
            ["endpointFor"] = x.EndpointFor,
            ["consumption"] = x.Consumption,
            ["flue"] = x.Flue,
            ["chain"] = x.Chain,
            ["coverage"] = x.Coverage,
            ["hoseLength"] = x.HoseLength,
            ["jetLength"] = x.JetLength,
        })]));

        // Each service carries its default settings and its drawing style, both taken from the
        // service id alone.
        r.Catalog("services", new JsonArray([.. Services.All.Select(s => (JsonNode)new JsonObject
        {
            ["id"] = s, ["label"] = Services.Label(s),
            ["defaults"] = SystemDefaults.For(s).ToJson(),
            ["style"] = SystemStyle.For(s).ToJson(),     // what a system *looks* like
        })]));

        // The materials a route can be run in.
        r.Catalog("materials", new JsonArray([.. RunMaterials.All.Select(x => (JsonNode)new JsonObject
        {
            ["id"] = x.Id, ["label"] = x.Label,
            ["services"] = new JsonArray([.. x.Services]),
            ["aliases"] = new JsonArray([.. x.Aliases ?? []]),
        })]));

        // One of a system's things. The IFC class follows from the role, so the
        // ribbon says what it is and never what IfcClass to pick.
        r.Command("placeNode", "Place", (ctx, a) =>
        {
            // The system and role must both resolve before anything is placed.
            var system = Systems.Require(ctx.Model, (string?)a["systemId"]);
            var role = Roles.Require((string?)a["role"]);

            // An explicit storeyId must name an IfcBuildingStorey. Without one, the node goes on
            // the first storey, and a project with no storeys fails.
            var storey = (string?)a["storeyId"] is { } s
                ? Spatial.Require(ctx.Model, s, "IfcBuildingStorey")
                : Spatial.Storeys(ctx.Model).FirstOrDefault()
                  ?? throw new CommandException("The project has no storey.");

            // The node is placed first; the optional connecting or splitting below then works on
            // the element read back by its id.
            var node = Nodes.Place(ctx, system, role, storey.Id, a);

            // Asked to connect, an endpoint placed off any run is tied into its system.
            if (a["connect"] is JsonValue connect && connect.TryGetValue(out bool yes) && yes &&
                role.KindIn(Systems.Service(system)) == "endpoint" &&
                (string?)a["onRunId"] is null)
            {
                // This branch runs only when "connect" is the boolean true, the role is an
                // endpoint for this system's service, and no onRunId is given. The system entity
                // itself is passed to Layout.Connect, and runId is null when no run comes back.
                var onto = ctx.Model.Get(system.Id)!;
                var run = Layout.Connect(ctx, onto, ctx.Model.Get(node.Id)!);
                return new JsonObject { ["id"] = node.Id, ["runId"] = run?.Id };
            }

            // Dropped on a run, it sits in that run's flow.
            if ((string?)a["onRunId"] is { } onto2)
            {
                // The run must exist, must be a run, and the role must be inline, otherwise an
                // error names the role. For example, a role labelled "Boiler" that is not inline
                // gives "A boiler does not sit on a run." The run is then split at the new node.
                var run = ctx.Model.Get(onto2) ?? throw new CommandException("There is no such run.");
                if (!Runs.IsRun(run)) throw new CommandException("Not a run.");
                if (!role.IsInline) throw new CommandException(
                    $"A {role.Label.ToLowerInvariant()} does not sit on a run.");
                Runs.SplitAt(ctx, run, ctx.Model.Get(node.Id)!);
            }

            return new JsonObject { ["id"] = node.Id };
        });

        r.Query("network", (q, a) =>
        {
            // With a systemId only that system is reported, and without one every system in the
            // model is reported.
            List<Entity> systems = (string?)a["systemId"] is { } id
                ? [Systems.Require(q.Model, id)]
                : [.. Systems.All(q.Model)];
            return new JsonArray([.. systems.Select(s => (JsonNode)new JsonObject
            {
                ["id"] = s.Id, ["name"] = s.Name, ["service"] = Systems.Service(s),
                ["defaults"] = Systems.Of(s).ToJson(),
                ["nodes"] = new JsonArray([.. Nodes.Of(q.Model, s.Id).Select(n => (JsonNode)new JsonObject
                {
                    ["id"] = n.Id, ["name"] = n.Name, ["role"] = n.Str("role"),
                    ["storeyId"] = Spatial.StoreyOf(q.Model, n.Id)?.Id,
                    ["ports"] = new JsonArray([.. Nodes.Ports(q.Model, n).Select(p => (JsonNode)new JsonObject
                    {
                        ["key"] = p.Port.Key, ["service"] = p.Port.Service,
                        ["flow"] = p.Port.Flow.ToString().ToLowerInvariant(),
                        ["at"] = new JsonArray { (JsonNode)p.At.X, (JsonNode)p.At.Y, (JsonNode)p.At.Z },
                        // Free or taken, so the plan can tell where a new line may start.
                        ["taken"] = Runs.PortTaken(q.Model, n, p.Port.Key),
                    })])
                })]),
                ["runs"] = new JsonArray([.. Runs.Of(q.Model, s.Id).Select(r2 => (JsonNode)new JsonObject
                {
                    ["id"] = r2.Id, ["name"] = r2.Name,
                    ["storeyId"] = Spatial.StoreyOf(q.Model, r2.Id)?.Id,
                    ["points"] = Runs.J(Runs.Points(r2)),
                    ["start"] = End(Runs.EndOf(q.Model, r2, "start")),
                    ["end"] = End(Runs.EndOf(q.Model, r2, "end")),
                })]),
            })]);
        });

        // Where a network can still grow: an unconnected port, or a run's open end.
        r.Query("openPorts", (q, a) =>
        {
            // Systems are chosen as in the network query. Each one contributes its free node ports
            // and its open run ends to one flat array.
            List<Entity> systems = (string?)a["systemId"] is { } id
                ? [Systems.Require(q.Model, id)]
                : [.. Systems.All(q.Model)];
            var at = new JsonArray();
            foreach (var s in systems)
            {
                var service = Systems.Service(s);
                foreach (var n in Nodes.Of(q.Model, s.Id))
                {
                    // This set is kept per node, so pairing only hides ports within the same node.
                    var done = new HashSet<string>();
                    foreach (var p in Nodes.Ports(q.Model, n))
                    {
                        // A port is skipped when it does not take the system's service. For
                        // example, if port "a" names "b" as its pair, "b" goes into the set when
                        // "a" is seen, and a later "b" is never listed, so the pair shows up once.
                        if (!Roles.Takes(p.Port, service) || done.Contains(p.Port.Key)) continue;
                        if (p.Port.Pair is not null) done.Add(p.Port.Pair);   // a branch, once
                        if (!Runs.PortTaken(q.Model, n, p.Port.Key))
                            at.Add(new JsonObject
                            {
                                ["kind"] = "port", ["id"] = n.Id, ["name"] = n.Name,
                                ["port"] = p.Port.Key,
                                ["at"] = new JsonArray { (JsonNode)p.At.X, (JsonNode)p.At.Y, (JsonNode)p.At.Z },
                            });
                    }
                }
                foreach (var run in Runs.Of(q.Model, s.Id)) foreach (var end in new[] { "start", "end" })
                {
                    // An end with no RunEnd is open.
                    if (Runs.EndOf(q.Model, run, end) is not null) continue;
                    var pts = Runs.Points(run);
                    // A run with no points reports the default position. Otherwise the start uses
                    // the first point and the end uses the last, and only X and Y are written.
                    var at1 = pts.Count == 0 ? default : end == "start" ? pts[0] : pts[^1];
                    at.Add(new JsonObject
                    {
                        ["kind"] = "run", ["id"] = run.Id, ["name"] = run.Name, ["end"] = end,
                        ["at"] = new JsonArray { (JsonNode)at1.X, (JsonNode)at1.Y },
                    });
                }
            }
            return at;
        });
    }

    /// Placement as a design act — one step, undoable.
    private static void RegisterLayout(IModuleRegistry r)
    {
        // A new system, placed with its source and an endpoint, and the run
        // between them where there is one.
        r.Command("placeSystem", "New system", (ctx, a) =>
        {
            // Without a service the system is laid out as heating. The position defaults to (0,
            // 0), and "to" is optional.
            var service = (string?)a["service"] ?? "heating";
            var storey = (string?)a["storeyId"] is { } s
                ? Spatial.Require(ctx.Model, s, "IfcBuildingStorey")
                : Spatial.Storeys(ctx.Model).FirstOrDefault()
                  ?? throw new CommandException("The project has no storey.");

            var at = new Geometry.Vec2(Number(a["x"]) ?? 0, Number(a["y"]) ?? 0);
            var to = TryPoint(a["to"]);

            // The run is null when Layout.PlaceSystem returns none, so runId is null in the reply.
            var (system, source, endpoint, run) =
                Layout.PlaceSystem(ctx, service, storey.Id, at, (string?)a["name"], to);
            return new JsonObject
            {
                ["id"] = system.Id, ["sourceId"] = source.Id,
                ["endpointId"] = endpoint.Id, ["runId"] = run?.Id,
            };
        });

        // What each kind of system is laid out with: its source and the endpoints
        // it serves. The palette reads this.
        r.Catalog("templates", new JsonArray([.. Layout.Templates.Select(t => (JsonNode)new JsonObject
        {
            ["service"] = t.Service,
            ["source"] = t.Source, ["endpoint"] = t.Endpoint,
            ["endpoints"] = new JsonArray([.. t.Endpoints.Select(e => (JsonNode)e)]),
        })]));

        // A fire detection loop returns to its panel.
        r.Command("closeLoop", "Close the loop", (ctx, a) =>
        {
            var system = Systems.Require(ctx.Model, (string?)a["systemId"]);
            // Only a system whose service is "fireAlarm" has a loop to close. A null result from
            // Layout.CloseLoop becomes an error instead of an empty reply.
            if (Systems.Service(system) != "fireAlarm")
                throw new CommandException("Only a fire detection system has a loop to close.");
            var run = Layout.CloseLoop(ctx, system)
                      ?? throw new CommandException("The loop has no open end to bring back to a panel whose return is free.");
            return new JsonObject { ["id"] = run.Id };
        });

        r.Command("addHandle", "Add handle", (ctx, a) =>
        {
            var run = ctx.Model.Get((string?)a["runId"] ?? "") ?? throw new CommandException("Which run?");
            if (!Runs.IsRun(run)) throw new CommandException("Not a run.");
            // The handle goes at the given x and y, each defaulting to 0. The command then returns
            // null, so there is no reply object.
            Layout.InsertHandle(ctx, run,
                new Geometry.Vec2(Number(a["x"]) ?? 0, Number(a["y"]) ?? 0));
            return null!;
        });

        r.Query("fittings", (q, a) =>
        {
            var s = Systems.Require(q.Model, (string?)a["systemId"]);
            // Bends and tees are summed over every run of the system.
            int bends = 0, tees = 0;
            foreach (var run in Runs.Of(q.Model, s.Id))
            {
                var (b, t) = Layout.FittingsOf(q.Model, run);
                bends += b; tees += t;
            }
            return new JsonObject { ["bends"] = bends, ["tees"] = tees };
        });
    }

    /// <summary>
    /// An open end is null. An end tied to a node gives nodeId and port, and any other end gives
    /// the runId and station it meets.
    /// </summary>
    private static JsonNode? End(RunEnd? e) => e is null ? null : e.NodeId is null
        ? new JsonObject { ["runId"] = e.RunId, ["station"] = e.Station }
        : new JsonObject { ["nodeId"] = e.NodeId, ["port"] = e.Port };
}
