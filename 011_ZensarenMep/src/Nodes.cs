/*
 * Builds and places point-like service elements whose behaviour comes from a role looked up by the
 * entity's "role" attribute. The entity's own attributes override the role's defaults for size,
 * elevation, duty, consumption, flue and reach. ToWorld turns role-local offsets into world points
 * using the node's plan position, its rotation and its storey Z. Ports, the 3D body, the plan
 * symbol and quantities are all derived from those points. Place validates command arguments,
 * writes the attribute set, adds the entity and puts it on a storey.
 */
namespace Zensaren.Mep;

using System.Globalization;
using System.Text.Json.Nodes;
using Geometry;
using Drawing;
using Model;
using Platform;

/// <summary>Point-like service elements — sources, inline fittings, risers and terminals — each
/// driven by its <see cref="Role"/>: body, ports, plan symbol, quantities and placement.</summary>
public static class Nodes
{
    /// <summary>
    /// Distinct IFC classes used by any role; the queries below scan only these classes and then
    /// keep entities that pass IsNode.
    /// </summary>
    public static readonly string[] Classes = [.. Roles.All.Select(r => r.IfcClass).Distinct()];

    /// <summary>Working-scale symbol scale.</summary>
    public const double SymbolScale = 50;

    /// <summary>
    /// Editable attributes of a node; the role choice lists every role id in Roles.All order.
    /// </summary>
    public static readonly FieldDescriptor[] Fields =
    [
        new("role", "Role", "choice", null, null, [.. Roles.All.Select(x => x.Id)], true),
        new("x", "X", "length", null, null),
        new("y", "Y", "length", null, null),
        new("rotation", "Rotation", "number", -360, 360),
        new("elevation", "Elevation", "length", null, null),
        new("width", "Width", "length", 0.01, null),
        new("depth", "Depth", "length", 0.01, null),
        new("height", "Height", "length", 0.01, null),
        new("duty", "Duty", "number", 0, null),
        new("toElevation", "Goes to (elevation)", "length", null, null),
        new("consumption", "Consumption", "number", 0, null),
        new("flue", "Appliance type (flue)", "choice", null, null, ["A", "B", "C"]),
        new("placement", "Placement", "choice", null, null, ["indoor", "outdoor", "buried"]),
        new("capacity", "Capacity (L)", "number", 0, null),
        new("coverage", "Coverage radius", "length", 0, null),
        new("hoseLength", "Hose length", "length", 0, null),
        new("jetLength", "Compact jet", "length", 0, null),
    ];

    /// <summary>
    /// Null when "role" is absent or names no known role.
    /// </summary>
    public static Role? RoleOf(Entity e) => Roles.Get(e.Str("role"));

    /// <summary>
    /// An entity counts as a node only if it carries both "role" and "systemId" and the role
    /// resolves, so stray entities of the same IFC class are skipped.
    /// </summary>
    public static bool IsNode(Entity e) =>
        e.Attrs.ContainsKey("role") && e.Attrs.ContainsKey("systemId") && RoleOf(e) is not null;

    /// <summary>
    /// Filters by the exact "systemId" string; an entity with several role classes is not
    /// duplicated because Classes is distinct.
    /// </summary>
    public static IEnumerable<Entity> Of(IModelView m, string systemId) =>
        Classes.SelectMany(m.OfClass).Where(e => IsNode(e) && e.Str("systemId") == systemId);

    public static IEnumerable<Entity> All(IModelView m) =>
        Classes.SelectMany(m.OfClass).Where(IsNode);

    public static Vec2 Position(Entity e) => new(e.Num("x", 0), e.Num("y", 0));

    /// <summary>
    /// Converts stored degrees to radians, for example 90 becomes π/2.
    /// </summary>
    public static double Rotation(Entity e) => e.Num("rotation", 0) * Math.PI / 180;

    /// <summary>
    /// Each axis falls back to the role's default on its own, so setting only "width" keeps the
    /// role's depth and height.
    /// </summary>
    public static Vec3 Size(Entity e, Role role) =>
        new(e.NumOrNull("width") ?? role.Size.X,
            e.NumOrNull("depth") ?? role.Size.Y,
            e.NumOrNull("height") ?? role.Size.Z);

    public static double Elevation(Entity e, Role role) => e.NumOrNull("elevation") ?? role.Elevation;

    public static double StoreyZ(IModelView m, Entity e) => Spatial.Elevation(m, e);

    /// <summary>
    /// Rotates the local offset about the node's plan position, then lifts it by storey Z plus node
    /// elevation. Example: a node at (2,3) rotated 90° maps local (1,0,0) to about (2,4).
    /// </summary>
    public static Vec3 ToWorld(IModelView m, Entity e, Role role, Vec3 local)
    {
        var at = Position(e);
        var cos = Math.Cos(Rotation(e));
        var sin = Math.Sin(Rotation(e));
        return new(at.X + local.X * cos - local.Y * sin,
            at.Y + local.X * sin + local.Y * cos,
            StoreyZ(m, e) + Elevation(e, role) + local.Z);
    }

    /// <summary>
    /// Rotates only the plan part of a direction vector and adds no position, so vertical
    /// components pass through unchanged.
    /// </summary>
    static Vec3 TurnDir(Entity e, Vec3 d)
    {
        var cos = Math.Cos(Rotation(e));
        var sin = Math.Sin(Rotation(e));
        return new(d.X * cos - d.Y * sin, d.X * sin + d.Y * cos, d.Z);
    }

    /// <summary>
    /// Returns an empty list when the role is unknown; otherwise one NodePort per role port, in the
    /// role's port order.
    /// </summary>
    public static IReadOnlyList<NodePort> Ports(IModelView m, Entity e)
    {
        var role = RoleOf(e);
        if (role is null)
            return Array.Empty<NodePort>();

        var ports = new List<NodePort>();
        foreach (var port in role.Ports)
        {
            var at = ToWorld(m, e, role, port.At);
            // A riser's "top" port is moved to the riser's computed top so it meets the target
            // storey instead of sitting at its local offset.
            if (role.IsRise && port.Key == "top")
                at = new(at.X, at.Y, RiseTop(m, e));
            ports.Add(new NodePort(e.Id, port, at, TurnDir(e, port.Dir)));
        }
        return ports;
    }

    /// <summary>Where a riser ends: on its target storey when it names one, otherwise above its own.</summary>
    public static double RiseTop(IModelView m, Entity e)
    {
        // With a valid target storey the top is that storey's elevation plus toElevation, or plus
        // the node's elevation with the "rise" role as fallback.
        if (e.Str("toStoreyId") is { } storeyId && m.Get(storeyId) is { Class: "IfcBuildingStorey" } storey)
            return storey.Num("elevation", 0) + (e.NumOrNull("toElevation") ?? Elevation(e, Roles.Require("rise")));
        // Because ?? binds looser than +, the extra 2 applies only when toElevation is absent.
        // Example: storey at 3 and elevation 0 give a top of 5, while toElevation 1 gives 4.
        return StoreyZ(m, e) + (e.NumOrNull("toElevation") ?? Elevation(e, Roles.Require("rise")) + 2);
    }

    /// <summary>
    /// The caller is expected to pass a key that the role's ports define.
    /// </summary>
    public static NodePort Port(IModelView m, Entity e, string key) =>
        Ports(m, e).FirstOrDefault(p => p.Port.Key == key)!;

    /// <summary>
    /// Body colour by role kind; any kind other than the three named ones takes the last colour.
    /// </summary>
    public static string Color(Role role) => role.Kind switch
    {
        "source" => "#8a8f98",
        "inline" => "#b0803a",
        "rise" => "#6f7f99",
        _ => "#dcdcdc",
    };

    /// <summary>
    /// With no role, returns an empty geometry that carries only the message text.
    /// </summary>
    public static ElementGeometry Geometry(Entity e, IModelView m)
    {
        var role = RoleOf(e);
        if (role is null)
            return new([], null, null, ["A node needs its role."], null, null, null, null);

        var parts = new List<GeometryPart>();
        var size = Size(e, role);
        if (role.IsRise)
        {
            // A riser is drawn as a plain tube whose radius is half the hosting system's size, or
            // 0.01 when the system id does not resolve.
            var system = m.Get(e.Str("systemId") ?? "");
            var radius = (system is not null ? Systems.Of(system).Size : 0.02) / 2;
            var foot = ToWorld(m, e, role, Vec3.Zero);
            var top = new Vec3(foot.X, foot.Y, RiseTop(m, e));
            // Endpoints are ordered low to high so the tube is built upward whether the riser goes
            // up or down; no part is added when Tubes returns null.
            if (Pipes.Tube(top.Z > foot.Z ? foot : top, top.Z > foot.Z ? top : foot, radius, 0, "riser") is { } riser)
                parts.Add(new GeometryPart("Riser", "#6f7f99", riser, null, "riser", null, null));
        }
        else
        {
            // Non-riser nodes get the role's body pieces plus a short stub at each port.
            foreach (var piece in Bodies.Of(m, e, role, size))
                parts.Add(new GeometryPart(piece.Label, piece.Color, piece.Solid, null, piece.Key, null, null));

            foreach (var port in Ports(m, e))
            {
                // Stub radius is half the port size, 0.01 when the size is 0, and never below
                // 0.008. Example: size 0.012 gives 0.006, which is raised to 0.008.
                var radius = Math.Max(0.008, (port.Port.Size > 0 ? port.Port.Size : 0.02) / 2);
                // Each stub runs 0.05 along the port's rotated direction from the port point.
                if (Pipes.Tube(port.At, port.At + port.Dir * 0.05, radius, 8, "port") is { } stub)
                    parts.Add(new GeometryPart("Port " + port.Port.Key, "#5a5a5a", stub, null, "port:" + port.Port.Key, null, null));
            }
        }

        // The point list holds the node's plan position followed by every port's plan point.
        return new(parts, Symbol(m, e, role, size),
            [Position(e), .. Ports(m, e).Select(p => p.At.Xy)], null, null, null, null, null);
    }

    /// <summary>
    /// P maps a role-local plan offset through ToWorld, so every symbol point follows the node's
    /// position and rotation.
    /// </summary>
    static List<PlanItem> Symbol(IModelView m, Entity e, Role role, Vec3 size)
    {
        Vec2 P(double x, double y) => ToWorld(m, e, role, new Vec3(x, y, 0)).Xy;

        var items = new List<PlanItem>();
        var w = size.X / 2;
        var d = size.Y / 2;
        // The first hit area is the body footprint: width by depth centred on the node.
        items.Add(new PlanItem("hit", true, [P(-w, -d), P(w, -d), P(w, d), P(-w, d)], 0, 2, null, null, null));

        // Non-risers always count as "up"; a riser counts as up only when its top is above its
        // foot, and the down case picks a different symbol key.
        var up = !role.IsRise || RiseTop(m, e) > ToWorld(m, e, role, Vec3.Zero).Z;
        var choice = MepSymbols.For(m, MepSymbols.KeyOf(role, !up));
        var drawn = SymbolItems(m, role, choice, size, P, up, e.Num("rotation", 0));
        items.AddRange(drawn);

        // A drawn symbol may reach past the body, so it is hit by its own bounds too.
        if (choice.Def is not null)
        {
            // Axis-aligned bounds of all drawn points form a second hit rectangle; if nothing was
            // drawn, none is added.
            var points = drawn.SelectMany(i => i.Points).ToList();
            if (points.Count > 0)
            {
                var minX = points.Min(q => q.X);
                var minY = points.Min(q => q.Y);
                var maxX = points.Max(q => q.X);
                var maxY = points.Max(q => q.Y);
                items.Add(new PlanItem("hit", true,
                    [new Vec2(minX, minY), new Vec2(maxX, minY), new Vec2(maxX, maxY), new Vec2(minX, maxY)],
                    0, 2, null, null, null));
            }
        }

        // Ports whose direction is mostly vertical (|Z| ≥ 0.9) get no plan tick; the others get a
        // 0.06 line along their plan direction.
        foreach (var port in Ports(m, e))
            if (Math.Abs(port.Dir.Z) < 0.9)
                items.Add(new PlanItem("symbol", false, [port.At.Xy, port.At.Xy + port.Dir.Xy * 0.06], 0, 2, null, null, null));

        // Every item so far, hit areas included, is anchored at the node position with
        // SymbolScale. The reach ring is added later, so it stays unanchored in model units.
        if (choice.Paper)
            for (var i = 0; i < items.Count; i++)
                items[i] = items[i] with { Paper = new PaperAnchor(Position(e), SymbolScale) };

        var hosting = m.Get(e.Str("systemId") ?? "");
        // Only an IfcDistributionSystem host supplies the line colour; otherwise the style comes
        // from the first port's service, or "heating" when the role has no ports.
        var system = hosting is not null && hosting.Class == "IfcDistributionSystem" ? hosting : null;
        var look = (system is not null
            ? Systems.StyleOf(system)
            : SystemStyle.For(role.Ports.FirstOrDefault()?.Service ?? "heating")).Line;
        var style = new LineStyleSpec(null, look.Color, null);
        // Hit items keep no style; every drawn item gets the system line colour.
        for (var i = 0; i < items.Count; i++)
            if (items[i].Kind != "hit")
                items[i] = items[i] with { Style = style };

        // The reach ring is added after styling so it keeps its own thinner, paled colour.
        var reach = Coverage(e, role);
        if (reach > 0)
            items.Add(new PlanItem("reach", true,
                [.. Chords.Ring(new Vec2(0, 0), reach, false).Select(q => P(q.X, q.Y))],
                0, 2, new LineStyleSpec(1, Pale(look.Color, 0.65), null), null, null));

        return items;
    }

    /// <summary>
    /// A library definition, when present, replaces every coded drawing below. Otherwise the coded
    /// key picks a sketch built from P-mapped points, so the shapes rotate with the node.
    /// </summary>
    internal static List<PlanItem> SymbolItems(IModelView m, Role role, MepSymbolChoice choice, Vec3 size,
        Func<double, double, Vec2> P, bool up, double angleDeg)
    {
        if (choice.Def is { } def)
            return DefItems(m, def, choice.Paper, P, angleDeg);

        var items = new List<PlanItem>();
        void Add(string kind, bool closed, IReadOnlyList<Vec2> points) =>
            items.Add(new PlanItem(kind, closed, points, 0, 2, null, null, null));
        // Ring builds a circle about the node centre from Chords.Ring points, mapped through P.
        List<Vec2> Ring(double r) => [.. Chords.Ring(new Vec2(0, 0), r, false).Select(q => P(q.X, q.Y))];

        var w = size.X / 2;
        var d = size.Y / 2;
        // small is the lesser half-size, so circles sized from it fit inside the body footprint.
        var small = Math.Min(w, d);
        Vec2[] box = [P(-w, -d), P(w, -d), P(w, d), P(-w, d)];

        switch (choice.Coded)
        {
            case "rise":
                // Risers draw a fixed 0.06 circle: a small heavy dot inside when going up, a cross
                // when going down.
                Add("symbol", true, Ring(0.06));
                if (up)
                    Add("heavy", true, Ring(0.015));
                else
                {
                    Add("symbol", false, [P(-0.042, -0.042), P(0.042, 0.042)]);
                    Add("symbol", false, [P(-0.042, 0.042), P(0.042, -0.042)]);
                }
                break;
            case "valve":
                // The point order (-w,-d),(w,d),(w,-d),(-w,d) closes into two triangles that meet
                // at the centre, not a rectangle.
                Add("symbol", true, [P(-w, -d), P(w, d), P(w, -d), P(-w, d)]);
                break;
            case "meter":
                // The two short lines run from the body's edge to the circle, filling the gap when
                // the body is wider than it is deep.
                Add("symbol", true, Ring(small));
                Add("symbol", false, [P(-w, 0), P(-small, 0)]);
                Add("symbol", false, [P(small, 0), P(w, 0)]);
                break;
            case "boiler":
                Add("symbol", true, box);
                Add("symbol", false, [P(-w, -d), P(w, d)]);
                break;
            case "radiator":
                Add("symbol", true, box);
                Add("symbol", false, [P(-w, 0), P(w, 0)]);
                break;
            case "outlet":
                Add("symbol", true, Ring(0.05));
                Add("symbol", false, [P(0, 0.05), P(0, 0.12)]);
                Add("symbol", false, [P(-0.05, 0.12), P(0.05, 0.12)]);
                break;
            case "light":
                Add("symbol", true, Ring(0.06));
                Add("symbol", false, [P(-0.042, -0.042), P(0.042, 0.042)]);
                Add("symbol", false, [P(-0.042, 0.042), P(0.042, -0.042)]);
                break;
            case "switch":
                Add("symbol", true, Ring(0.04));
                Add("symbol", false, [P(0.028, 0.028), P(0.1, 0.1)]);
                Add("symbol", false, [P(0.1, 0.1), P(0.14, 0.07)]);
                break;
            case "fan":
                Add("symbol", true, Ring(small));
                Add("symbol", true, [P(-0.05, -0.06), P(0.08, 0), P(-0.05, 0.06)]);
                break;
            case "diffuser":
                Add("symbol", true, box);
                Add("symbol", false, [P(-w, -d), P(w, d)]);
                Add("symbol", false, [P(-w, d), P(w, -d)]);
                break;
            case "stack":
                Add("heavy", true, Ring(0.055));
                break;
            case "cap":
                Add("heavy", false, [P(0, -0.04), P(0, 0.04)]);
                break;
            case "coupling":
                Add("symbol", false, [P(-w, -d), P(-w, d)]);
                Add("symbol", false, [P(w, -d), P(w, d)]);
                break;
            case "meterBox":
                Add("heavy", true, box);
                Add("symbol", false, [P(-w, d), P(w, -d)]);
                break;
            case "regulator":
                Add("symbol", true, [P(-w, -d), P(w, d), P(w, -d), P(-w, d)]);
                Add("symbol", true, Ring(small * 0.6));
                break;
            case "gasMeter":
                Add("symbol", true, box);
                Add("symbol", false, [P(-w, -d), P(w, d)]);
                Add("symbol", false, [P(-w, d), P(w, -d)]);
                break;
            case "gasCock":
                Add("heavy", true, [P(-w, -d), P(w, d), P(w, -d), P(-w, d)]);
                Add("symbol", false, [P(0, 0), P(0, d * 1.8)]);
                break;
            case "flex":
            {
                var wave = new List<Vec2>();
                // Eleven points step from -w to w in fifths of w. The offset is 0 at even i,
                // +0.025 at i = 1, 5, 9 and -0.025 at i = 3, 7.
                for (var i = 0; i <= 10; i++)
                    wave.Add(P(-w + 2 * w * i / 10, i % 2 == 0 ? 0 : i % 4 == 1 ? 0.025 : -0.025));
                Add("symbol", false, wave);
                break;
            }
            case "cooker":
                Add("symbol", true, box);
                // Four 0.08 circles are centred at the quarter points of the body, at ±w/2 and
                // ±d/2.
                foreach (var (x, y) in new[] { (-0.5, -0.5), (0.5, -0.5), (-0.5, 0.5), (0.5, 0.5) })
                    Add("symbol", true, [.. Chords.Ring(new Vec2(x * w, y * d), 0.08, false).Select(q => P(q.X, q.Y))]);
                break;
            case "waterHeater":
                Add("symbol", true, box);
                Add("symbol", true, Ring(small * 0.6));
                break;
            case "tappingTee":
                Add("heavy", true, Ring(0.07));
                Add("symbol", false, [P(-w, 0), P(w, 0)]);
                break;
            case "oilTank":
                Add("heavy", true, box);
                Add("symbol", false, [P(-w, -d * 0.4), P(w, -d * 0.4)]);
                break;
            case "oilFilter":
                Add("symbol", true, [P(-w, 0), P(0, d), P(w, 0), P(0, -d)]);
                Add("symbol", false, [P(0, -d), P(0, d)]);
                break;
            case "fillPoint":
                Add("symbol", true, Ring(small));
                Add("symbol", true, [P(-w * 0.6, -d * 0.4), P(w * 0.6, -d * 0.4), P(0, d * 0.6)]);
                break;
            case "ventCap":
                Add("symbol", true, Ring(small));
                Add("symbol", false, [P(-w, w), P(w, -w)]);
                break;
            case "firePanel":
                Add("heavy", true, box);
                Add("symbol", true, [P(-w * 0.6, -d * 0.5), P(w * 0.6, -d * 0.5), P(w * 0.6, d * 0.5), P(-w * 0.6, d * 0.5)]);
                Add("symbol", false, [P(-w * 0.6, -d * 0.5), P(w * 0.6, d * 0.5)]);
                break;
            case "smokeDetector":
                Add("symbol", true, Ring(0.15));
                Add("symbol", true, Ring(0.08));
                Add("heavy", true, Ring(0.025));
                break;
            case "heatDetector":
                Add("symbol", true, Ring(0.15));
                Add("symbol", false, [P(0, -0.03), P(0, 0.1)]);
                // A 10-point heavy loop of radius 0.035 centred 0.06 below the node sits at the
                // foot of the vertical line.
                Add("heavy", true, [.. Enumerable.Range(0, 10).Select(k =>
                    P(0.035 * Math.Cos(2 * Math.PI * k / 10), -0.06 + 0.035 * Math.Sin(2 * Math.PI * k / 10)))]);
                break;
            case "callPoint":
                Add("symbol", true, [P(-0.1, -0.1), P(0.1, -0.1), P(0.1, 0.1), P(-0.1, 0.1)]);
                Add("heavy", true, Ring(0.035));
                break;
            case "sounder":
            case "sounderBeacon":
                Add("symbol", true, [P(-0.12, -0.05), P(-0.04, -0.05), P(0.1, -0.13), P(0.1, 0.13), P(-0.04, 0.05), P(-0.12, 0.05)]);
                // The beacon variant adds three rays at -0.6, 0 and 0.6 radians, running from
                // radius 0.14 to 0.2.
                if (choice.Coded == "sounderBeacon")
                    foreach (var a in new[] { -0.6, 0, 0.6 })
                        Add("symbol", false, [P(0.14 * Math.Cos(a), 0.14 * Math.Sin(a)), P(0.2 * Math.Cos(a), 0.2 * Math.Sin(a))]);
                break;
            case "fireTank":
                Add("heavy", true, box);
                Add("symbol", false, [P(-w, -d * 0.4), P(w, -d * 0.4)]);
                Add("symbol", false, [P(-w * 0.2, d * 0.1), P(w * 0.2, d * 0.1)]);
                break;
            case "firePump":
                Add("symbol", true, box);
                Add("symbol", true, Ring(small * 0.7));
                Add("heavy", true, [P(-small * 0.4, -small * 0.5), P(small * 0.7, 0), P(-small * 0.4, small * 0.5)]);
                break;
            case "hydrant":
                Add("heavy", true, box);
                // Twenty points on a circle of radius 0.7·small, inside the heavy box.
                Add("symbol", true, [.. Enumerable.Range(0, 20).Select(k =>
                    P(small * 0.7 * Math.Cos(2 * Math.PI * k / 20), small * 0.7 * Math.Sin(2 * Math.PI * k / 20)))]);
                break;
            case "externalHydrant":
                Add("heavy", true, Ring(small));
                Add("symbol", false, [P(-w * 1.4, 0), P(w * 1.4, 0)]);
                break;
            case "breechingInlet":
                Add("symbol", true, box);
                Add("heavy", false, [P(-w * 0.7, -d), P(0, d * 0.2), P(w * 0.7, -d)]);
                Add("heavy", false, [P(0, d * 0.2), P(0, d)]);
                break;
            case "sprinkler":
                Add("symbol", true, Ring(0.06));
                // Four spokes at 45°, 135°, 225° and 315° run from the 0.06 circle out to 0.11.
                foreach (var a in new[] { 0.25, 0.75, 1.25, 1.75 })
                    Add("symbol", false, [P(0.06 * Math.Cos(a * Math.PI), 0.06 * Math.Sin(a * Math.PI)),
                        P(0.11 * Math.Cos(a * Math.PI), 0.11 * Math.Sin(a * Math.PI))]);
                break;
            // Codes without a case draw just the body footprint.
            default:
                Add("symbol", true, box);
                break;
        }

        return items;
    }

    /// <summary>A library symbol drawn in the plan: paper symbols in paper units, model ones in millimetres.</summary>
    internal static List<PlanItem> DefItems(IModelView m, SymbolDef def, bool paper, Func<double, double, Vec2> P, double angleDeg)
    {
        // Symbol coordinates are scaled by unit before P maps them: 0.05 per paper unit, or 0.001
        // so millimetres become model units.
        var unit = paper ? 0.05 : 0.001;
        Vec2 Map(Vec2 q) => P(q.X * unit, q.Y * unit);

        var drawing = SymbolRender.Render(m, def, Symbols.Resolver(m, def, null, null, null, null), unit, null, null);
        var items = new List<PlanItem>();

        // Strokes with fewer than two points are dropped; width 0.45 or more is drawn as "heavy".
        foreach (var stroke in drawing.Strokes)
            if (stroke.Pts.Count >= 2)
                items.Add(new PlanItem(stroke.Width >= 0.45 ? "heavy" : "symbol", stroke.Closed,
                    [.. stroke.Pts.Select(Map)], 0, 2, null, null, null));

        // Each fill loop needs at least three points to become a closed "fill" item.
        foreach (var fill in drawing.Fills)
            foreach (var loop in fill.Loops)
                if (loop.Count >= 3)
                    items.Add(new PlanItem("fill", true, [.. loop.Select(Map)], 0, 2, null, null, null));

        // Empty texts are skipped; text height is scaled like the points, and the node's rotation
        // in degrees is added to the text's own angle.
        foreach (var text in drawing.Texts)
            if (text.Text.Length > 0)
                items.Add(new PlanItem("text", false, [Map(text.At)], 0, 2, null, null, null)
                {
                    Text = text.Text,
                    TextHeight = text.Height * unit,
                    TextAngle = text.Angle + angleDeg,
                });

        return items;
    }

    /// <summary>
    /// Looks up the symbol by role id alone, with no up/down variant.
    /// </summary>
    public static bool PaperSized(IModelView m, Role role) => MepSymbols.For(m, role.Id).Paper;

    /// <summary>Mixes a <c>#rrggbb</c> colour toward white.</summary>
    public static string Pale(string color, double by = 0.65)
    {
        // Moves a channel toward 255 by the given fraction, rounding to the nearest integer.
        int Mix(int c) => (int)Math.Round(c + (255 - c) * by);

        // Anything other than '#' plus six hex digits falls back to a fixed grey.
        if (color.Length != 7 || color[0] != '#'
            || !int.TryParse(color.AsSpan(1), NumberStyles.HexNumber, null, out var rgb))
            return "#c8c8c8";
        // Example: "#000000" with by 0.65 gives 255·0.65 = 165.75 per channel, which rounds to 166
        // and yields "#a6a6a6".
        return $"#{Mix(rgb >> 16 & 255):x2}{Mix(rgb >> 8 & 255):x2}{Mix(rgb & 255):x2}";
    }

    /// <summary>
    /// An iterator, so nothing runs until enumerated; it yields nothing for an unknown role and one
    /// set otherwise.
    /// </summary>
    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        var role = RoleOf(e);
        if (role is null)
            yield break;

        var quantities = new List<Quantity> { new Quantity("Count", 1, "COUNT", null) };
        // Duty is listed when the role has a positive default or the entity sets one, so an
        // explicit 0 still appears.
        if (role.Duty > 0 || e.NumOrNull("duty") is not null)
            quantities.Add(new Quantity("Duty", e.NumOrNull("duty") ?? role.Duty, "COUNT", role.DutyUnit));

        var consumption = Consumption(e, role);
        // The consumption unit is L/h when the role serves or has a port for "fuelOil", otherwise
        // m³/h.
        if (consumption > 0)
            quantities.Add(new Quantity("Consumption", consumption, "COUNT",
                role.EndpointFor == "fuelOil" || role.Ports.Any(p => p.Service == "fuelOil") ? "L/h" : "m³/h"));

        if (role.IsRise)
            quantities.Add(new Quantity("Length", Math.Abs(RiseTop(m, e) - (StoreyZ(m, e) + Elevation(e, role))), "LENGTH", null));

        yield return new QuantitySet("Zensaren_Mep", quantities, null, null, null);
    }

    /// <summary>Plan reach: an explicit radius, else hose plus jet for hose reels, else the role's own.</summary>
    public static double Coverage(Entity e, Role role)
    {
        // An explicit coverage wins and is clamped to at least 0.
        if (e.NumOrNull("coverage") is { } coverage)
            return Math.Max(0, coverage);
        // Roles with a hose length sum hose and jet, each overridable. Example: hoseLength 30 with
        // the role's jet of 6 gives 36.
        if (role.HoseLength > 0)
            return Math.Max(0, (e.NumOrNull("hoseLength") ?? role.HoseLength) + (e.NumOrNull("jetLength") ?? role.JetLength));
        // Otherwise the role's own coverage is returned unclamped.
        return role.Coverage;
    }

    public static double Consumption(Entity e, Role role) => e.NumOrNull("consumption") ?? role.Consumption;

    public static string Flue(Entity e, Role role) =>
        e.Str("flue") is "A" or "B" or "C" ? e.Str("flue")! : role.Flue;

    public static Entity Place(ICommandContext ctx, Entity system, Role role, string storeyId, JsonObject args)
    {
        IEdit edit = ctx;
        // The role must have at least one port that takes the system's service, or placement is
        // refused with a message naming both.
        var service = Systems.Service(system);
        if (!role.Ports.Any(p => Roles.Takes(p, service)))
            throw new CommandException($"A {role.Label.ToLowerInvariant()} has no port for {Services.Label(service).ToLowerInvariant()}.");

        // x and y are required and throw when missing; rotation defaults to 0.
        var attrs = new JsonObject
        {
            ["role"] = role.Id,
            ["systemId"] = system.Id,
            ["x"] = Zensaren.Model.Json.Number(args["x"]) ?? throw new CommandException("Where? (x, y)"),
            ["y"] = Zensaren.Model.Json.Number(args["y"]) ?? throw new CommandException("Where? (x, y)"),
            ["rotation"] = Zensaren.Model.Json.Number(args["rotation"]) ?? 0,
        };

        // Optional numbers are copied only when the argument parses as a number, so absent keys
        // fall back to role defaults later.
        foreach (var key in new[] { "elevation", "width", "depth", "height", "duty", "toElevation", "consumption", "capacity", "coverage", "hoseLength", "jetLength" })
            if (Zensaren.Model.Json.Number(args[key]) is { } value)
                attrs[key] = value;

        // Choice arguments are stored only when they match an allowed value; others are ignored
        // silently.
        if ((string?)args["flue"] is "A" or "B" or "C")
            attrs["flue"] = (string?)args["flue"];
        if ((string?)args["placement"] is "indoor" or "outdoor" or "buried")
            attrs["placement"] = (string?)args["placement"];
        // A buried node with no explicit elevation is sunk by its height plus 0.6. Example: height
        // 1.2 gives elevation -1.8.
        if ((string?)attrs["placement"] == "buried" && attrs["elevation"] is null)
            attrs["elevation"] = -(Zensaren.Model.Json.Number(args["height"]) ?? role.Size.Z) - 0.6;

        if (role.ObjectType is not null)
            attrs["objectType"] = role.ObjectType;
        if (role.IfcClass == "IfcLightFixture")
            attrs["light"] = Platform.Lighting.LightSpec.Default.ToJson();

        // The target storey id is stored only after Spatial.Require resolves it against the model
        // as an IfcBuildingStorey.
        if ((string?)args["toStoreyId"] is { } toStoreyId)
            attrs["toStoreyId"] = Spatial.Require(edit.Model, toStoreyId, "IfcBuildingStorey").Id;

        var name = (string?)args["name"];
        if (name is { Length: > 0 })
            attrs["name"] = name;

        // The default name numbers nodes by role within the system, counted before this node is
        // added. Example: two existing valves make this one "Valve 3".
        var number = Of(edit.Model, system.Id).Count(n => n.Str("role") == role.Id) + 1;
        var node = new Entity(edit.NewId(), role.IfcClass,
            name is { Length: > 0 } ? name : $"{role.Label} {number}", attrs, role.Predefined);
        // The node is added before Spatial.Contain links it to the storey.
        edit.Add(node);
        Spatial.Contain(edit, storeyId, node.Id);
        return node;
    }

    /// <summary>
    /// First throws when no role uses the class, so only pass classes taken from Classes.
    /// </summary>
    public static string Label(string cls) => Roles.All.First(x => x.IfcClass == cls).Label;
}
