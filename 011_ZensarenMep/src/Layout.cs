using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>Routing, branching and plan placement for systems built on the generic
/// node/run model.</summary>
public static class Layout
{
    /// <summary>One entry per system.</summary>
    public static readonly SystemTemplate[] Templates =
    [
        new("heating", "boiler", "radiator", ["radiator"]),
        new("coldWater", "waterMeter", "basin", ["basin", "sink", "wc", "shower", "bath"]),
        new("hotWater", "valve", "basin", ["basin", "sink", "shower", "bath"]),
        new("drainage", "stack", "wc", ["wc", "basin", "sink", "shower", "bath"]),
        new("electrical", "panel", "outlet", ["outlet", "light"]),
        new("supplyAir", "fan", "diffuser", ["diffuser"]),
        new("gas", "meterBox", "gasBoiler", ["gasBoiler", "cooker", "waterHeater"]),
        new("fuelOil", "oilTank", "oilBoiler", ["oilBoiler", "fillPoint", "ventCap"]),
        new("fireAlarm", "firePanel", "smokeDetector", ["smokeDetector", "heatDetector", "callPoint", "sounder", "sounderBeacon"]),
        new("fireWater", "firePump", "hydrant", ["hydrant", "externalHydrant", "sprinkler"]),
    ];

    /// <summary>Where a fresh system's endpoint lands, off the source, when no position
    /// is given.</summary>
    public static readonly Vec2 Offset = new(3, 2);

    public static SystemTemplate TemplateOf(string service) =>
        Templates.FirstOrDefault(t => t.Service == service);

    public static (Entity System, Entity Source, Entity Endpoint, Entity Run) PlaceSystem(
        ICommandContext ctx, string service, string storeyId, Vec2 at, string name = null, Vec2? endpointAt = null)
    {
        // An unknown service stops the command before anything has been created.
        var t = TemplateOf(service) ?? throw new CommandException(
            $"There is no system template for {Services.Label(service).ToLowerInvariant()}.");
        var system = Systems.Create(ctx, service, name);
        var source = Nodes.Place(ctx, system, Roles.Require(t.Source), storeyId,
            new JsonObject { ["x"] = at.X, ["y"] = at.Y });
        // Without an endpoint position, the endpoint is placed at at + (3, 2). For example, a
        // source at (10, 4) gives an endpoint at (13, 6).
        var to = endpointAt ?? at + Offset;
        var endpoint = Nodes.Place(ctx, system, Roles.Require(t.Endpoint), storeyId,
            new JsonObject { ["x"] = to.X, ["y"] = to.Y });
        // The run is drawn from the model's current copies of the system and the endpoint, so the
        // node that was just placed is visible to the port lookups.
        var run = Connect(ctx, ctx.Model.Get(system.Id), ctx.Model.Get(endpoint.Id));
        return (system, source, endpoint, run);
    }

    /// <summary>A free port of the right kind on a node, and whether it had to be taken
    /// against the flow. A port the flow enters by (leaves by, for drainage) is the
    /// natural one; anything else is a last resort.</summary>
    private static (NodePort Port, bool Drain)? FreePort(IModelView m, Entity node, string service)
    {
        var drain = service == "drainage";
        var open = Nodes.Ports(m, node).Where(p => Roles.Takes(p.Port, service) && !Runs.PortTaken(m, node, p.Port.Key)).ToList();
        // A port with Flow.Both always counts as natural. Otherwise a drain must leave the node
        // and a supply must enter it.
        if (open.FirstOrDefault(p => p.Port.Flow == Flow.Both || (drain ? p.Port.Flow == Flow.Out : p.Port.Flow == Flow.In))
                is { } natural) return (natural, false);
        // When no port takes the flow the right way, the first open port is used and flagged as
        // backwards. When no port is open at all, the result is null.
        return open.FirstOrDefault() is { } backwards ? (backwards, true) : null;
    }

    /// <summary>One run from this system to a node, or null when the node has no free
    /// port or there is nothing to connect it to.
    ///
    /// The route comes from <see cref="MepHooks.Router"/> when one is installed; with
    /// nothing installed the run is the orthogonal one drawn below.</summary>
    public static Entity Connect(ICommandContext ctx, Entity system, Entity node)
    {
        var m = ctx.Model;
        var service = Systems.Service(system);
        if (Spatial.StoreyOf(m, node.Id)?.Id is not { } storey) return null;
        if (FreePort(m, node, service) is not { } free) return null;
        var (port, backwards) = free;
        // A drainage run is drawn from the fixture towards the stack, so its points are reversed.
        // Taking the port backwards flips that again: drainage on a backwards port draws as a
        // supply, and any other service on a backwards port draws reversed.
        var drain = (service == "drainage") != backwards;
        var to = port.At.Xy;

        JsonObject other = null;
        var from = Vec2.Zero;
        // A device on a chain continues it from the free end nearest to it instead of
        // branching off.
        if (Nodes.RoleOf(node)?.Chain == true && LoopEnd(m, system, node, storey, to) is { } end)
            return Draw(ctx, system, storey, end.At.Xy, to,
                new JsonObject { ["nodeId"] = end.NodeId, ["port"] = end.Port.Key },
                new JsonObject { ["nodeId"] = node.Id, ["port"] = port.Port.Key }, false);

        // Draw from the nearest free port on this system's sources and inline parts on the
        // same floor and link, facing the right way for the flow.
        var (via, stop) = Nodes.Of(m, system.Id)
            .Where(n => n.Id != node.Id && Nodes.RoleOf(n)?.KindIn(service) is "source" or "inline"
                && Spatial.StoreyOf(m, n.Id)?.Id == storey)
            .SelectMany(n => Nodes.Ports(m, n)
                .Where(p => Roles.Takes(p.Port, service) && !Runs.PortTaken(m, n, p.Port.Key) && p.Port.Link == port.Port.Link
                    && (p.Port.Flow == Flow.Both || (drain ? p.Port.Flow == Flow.In : p.Port.Flow == Flow.Out)))
                .Select(p => (Node: n, Port: p)))
            .OrderBy(x => (x.Port.At.Xy - to).Length).FirstOrDefault();
        // A candidate found on a source or inline part takes priority over branching off an
        // existing run.
        if (via is not null)
        {
            other = new JsonObject { ["nodeId"] = via.Id, ["port"] = stop.Port.Key };
            from = stop.At.Xy;
        }
        else
        {
            // Nothing usable: a linked port gives up, anything else branches off the
            // nearest run of this system on the same floor.
            if (port.Port.Link is not null) return null;
            // The candidate run is the one whose nearest point to the port is closest. That point
            // becomes where the branch starts.
            var (run, at) = Runs.Of(m, system.Id).Where(r => Spatial.StoreyOf(m, r.Id)?.Id == storey)
                .Select(r => (Run: r, At: Pipes.Nearest(Runs.Points(r), to)))
                .OrderBy(x => x.At.Dist).FirstOrDefault();
            // With no run on this floor there is nothing to branch from, so no run is made.
            if (run is null) return null;
            from = Pipes.AtStation(Runs.Points(run), at.Station).P;
            other = new JsonObject { ["runId"] = run.Id, ["at"] = new JsonArray(from.X, from.Y) };
        }
        return Draw(ctx, system, storey, from, to, other, new JsonObject { ["nodeId"] = node.Id, ["port"] = port.Port.Key }, drain);
    }

    private static Entity Draw(ICommandContext ctx, Entity system, string storey, Vec2 from, Vec2 to,
        JsonObject other, JsonObject mine, bool drain)
    {
        var between = from - to;
        // The router is not asked when the two ends are closer than 1e-6. The result is still
        // null, so the L-shaped route below is used.
        var pts = between.Length < 1e-6 ? null : MepHooks.Router?.Route(ctx.Model, storey, from, to)?.ToList();
        // With no router, or when the router returns null, the run goes along x first and then
        // along y. For example, (0, 0) to (3, 2) passes through (3, 0).
        pts ??= [from, new Vec2(to.X, from.Y), to];
        // A router may return fewer than two points or a zero-length path, and from and to can
        // coincide. The fallback detours 0.3 along x so the run always has some length, e.g. from
        // = to = (2, 1) gives (2, 1), (2.3, 1), (2, 1).
        if (pts.Count < 2 || Pipes.Length(pts) < 1e-6) pts = [from, from + new Vec2(0.3, 0), to];
        // Reversing the points also swaps which end the node sits on. This keeps "start" at the
        // upstream end of the run.
        if (drain) pts.Reverse();
        return Runs.Draw(ctx, system, storey, new JsonObject { ["points"] = Runs.J(pts), ["start"] = drain ? mine : other, ["end"] = drain ? other : mine });
    }

    /// <summary>The free end of a chain on this floor nearest a point: the out port of a
    /// chained device whose in port is taken and whose out port is not.</summary>
    public static NodePort LoopEnd(IModelView m, Entity system, Entity except, string storey, Vec2 near)
        => Nodes.Of(m, system.Id)
            .Where(n => n.Id != except?.Id && Nodes.RoleOf(n) is { Chain: true }
                && Spatial.StoreyOf(m, n.Id)?.Id == storey && Runs.PortTaken(m, n, "in") && !Runs.PortTaken(m, n, "out"))
            .Select(n => Nodes.Port(m, n, "out")).OfType<NodePort>().OrderBy(p => (p.At.Xy - near).Length).FirstOrDefault();

    /// <summary>Closes the first open fire panel loop it can, from the nearest free chain
    /// end to the panel's return port. Returns null when there is nothing to close.</summary>
    public static Entity CloseLoop(ICommandContext ctx, Entity system)
    {
        var m = ctx.Model;
        // Only panels whose return port is still free are tried. The first one that has a storey,
        // a return port and a reachable chain end gets closed.
        foreach (var panel in Nodes.Of(m, system.Id).Where(n => Nodes.RoleOf(n)?.Id == "firePanel" && !Runs.PortTaken(m, n, "return")))
        {
            if (Spatial.StoreyOf(m, panel.Id)?.Id is not { } storey) continue;
            if (Nodes.Port(m, panel, "return") is not { } to) continue;
            // A null except means every chained device on the floor can supply the free end.
            if (LoopEnd(m, system, null, storey, to.At.Xy) is not { } from) continue;
            return Draw(ctx, system, storey, from.At.Xy, to.At.Xy,
                new JsonObject { ["nodeId"] = from.NodeId, ["port"] = from.Port.Key },
                new JsonObject { ["nodeId"] = panel.Id, ["port"] = "return" }, false);
        }
        return null;
    }

    /// <summary>Inserts a vertex on a run at the point nearest <paramref name="p"/>, unless
    /// one is already there, carrying the run's point levels over to the new vertices.</summary>
    public static void InsertHandle(ICommandContext ctx, Entity run, Vec2 p)
    {
        var pts = Runs.Points(run);
        var (station, _) = Pipes.Nearest(pts, p);
        var (at, index, _) = Pipes.AtStation(pts, station);
        // A point within 1e-4 of an existing vertex is treated as already being that vertex. This
        // keeps duplicate vertices out of the run.
        if (pts.Any(q => (q - at).Length < 1e-4)) return;
        // The point list is read again because pts is changed in place by the insert. RemapLevels
        // needs the list as it was before.
        var before = Runs.Points(run);
        // AtStation gives the index of the segment's first vertex, so the new vertex goes right
        // after it.
        pts.Insert(index + 1, at);
        var attrs = run.CloneAttrs();
        attrs["points"] = Runs.J(pts);
        // Levels are only replaced when RemapLevels returns something. Otherwise the run keeps its
        // existing attributes.
        if (Runs.RemapLevels(before, Runs.PointLevelsOf(run), pts, Runs.SettingOf(ctx.Model, run).Elevation, loop: false) is { } stepped)
            attrs["levels"] = stepped;
        ctx.Replace(run.With(attrs: attrs));
    }

    /// <summary>Bends along a run and branches off it, for costing; both double for a
    /// paired section.</summary>
    public static (int Bends, int Branches) FittingsOf(IModelView m, Entity run)
    {
        var section = Runs.SettingOf(m, run);
        var pts = Runs.Centreline(m, run, section, out _);
        var bends = 0;
        for (var i = 1; i + 1 < pts.Count; i++)
        {
            var a = (pts[i] - pts[i - 1]).Normalized();
            var b = (pts[i + 1] - pts[i]).Normalized();
            // Two consecutive directions whose dot product is below 1 - 1e-6 count as a bend.
            // Collinear vertices are not counted, and neither is a direction that turns back on
            // itself exactly.
            if (Vec3.Dot(a, b) < 1 - 1e-6) bends++;
        }
        // Bends and branches both count twice on a paired section. For example, 3 bends and 1
        // branch on a pair give (6, 2).
        return (bends * (section.Pair ? 2 : 1), Runs.BranchesOf(m, run.Id).Count() * (section.Pair ? 2 : 1));
    }
}

/// <summary>One plan symbol, centred on (0, 0).
///
/// <para><paramref name="Points"/> describes its path; <paramref name="Closed"/> shuts the
/// last leg back on the first; <paramref name="Heavy"/> draws it wider and
/// <paramref name="Fill"/> fills it. <paramref name="Text"/> is drawn with the symbol,
/// <paramref name="Height"/> sizes it and <paramref name="Angle"/> turns it.</para></summary>
public sealed record MepGlyph(IReadOnlyList<Vec2> Points, bool Closed, bool Heavy,
    bool Fill, string Text = null, double Height = 0, double Angle = 0);
