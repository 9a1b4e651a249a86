/*
 * Registers the downpipe element class, its geometry and quantity callbacks, and three editing
 * commands. addDownpipe finds a roof gutter, either the nearest one to a plan click or by roof and
 * edge, and stores a station along it, a route and a shoe flag. updateDownpipe rewrites those
 * attributes, then rejects them if the roof has no gutter on that edge. Adding and makeDownpipes
 * both go through MakeElements, which turns a roof's automatically spread outlets into downpipe
 * entities and switches the roof to the mode where only those entities set its outlets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

public static partial class Drainage
{
    public static void Register(IModuleRegistry r)
    {
        // The 0.04–0.3 diameter range matches updateDownpipe's check, and shoe is kept as the
        // strings True/False, as Add and updateDownpipe write it.
        r.Class(new ClassDescriptor(DownpipeClass, "Downpipe", new[]
        {
            new FieldDescriptor("station", "Station along the gutter", "length", 0),
            new FieldDescriptor("diameter", "Diameter", "length", 0.04, 0.3),
            new FieldDescriptor("shoe", "Shoe at the foot", "choice", null, null, new[] { "True", "False" }),
        }, "#6b7178", "element"));
        r.Geometry(DownpipeClass, Geometry);
        r.Quantities(DownpipeClass, Quantities);

        r.Command("addDownpipe", "Downpipe", (ctx, a) =>
        {
            var e = ctx.Model;
            Entity roof;
            double? x = Json.Number(a["x"]), y = Json.Number(a["y"]);
            int edge;
            double? station = null;
            if (x is not null && y is not null && a["edge"] is null)
            {
                // A click picks the nearest gutter across every roof, or across the one given.
                var p = new Vec2(x.Value, y.Value);
                var hit = e.OfClass("IfcRoof").Where(x => (string?)a["roofId"] is not { } v || x.Id == v).SelectMany(x =>
                {
                    var r = Roof.Resolve(x, e);
                    var sh = r == null ? null : Roof.Solve(r).Shape;
                    return sh == null ? Array.Empty<(Entity Roof, RoofParts.Gutter Gutter)>() : RoofParts.Gutters(r, sh).Select(g => (Roof: x, Gutter: g));
                }).Select(x =>
                {
                    var aa = x.Gutter.A.Xy;
                    var bb = x.Gutter.B.Xy;
                    // Projects the click onto the gutter's plan segment, with t clamped so a click
                    // past an end lands on that end. For example, with gutter (0,0)–(10,0) and a
                    // click at (4,0.5), t is 0.4, the station is 4 on a 10 m gutter and the
                    // distance is 0.5.
                    double t = Math.Clamp(Vec2.Dot(p - aa, bb - aa) / Math.Max(1e-12, Vec2.Dot(bb - aa, bb - aa)), 0, 1);
                    return (x.Roof, x.Gutter, Station: t * x.Gutter.Length, Dist: ((aa + (bb - aa) * t) - p).Length);
                }).OrderBy(x => x.Dist).FirstOrDefault();
                // With no gutters at all the default tuple is left, whose Roof is null; clicks
                // more than 1 m from every gutter are refused too.
                if (hit.Roof is null || hit.Dist > 1.0) throw new CommandException("Click on a roof's gutter.");
                (Entity roof2, edge, station) = (hit.Roof, hit.Gutter.Edge, hit.Station);
                roof = roof2;
            }
            else
            {
                roof = Spatial.Require(e, (string?)a["roofId"], "IfcRoof");
                edge = (int?)Json.Number(a["edge"]) ?? -1;
            }
            var (r, gutters) = GuttersOf(e, roof);
            // With no edge given, the first gutter is used; if the roof has none, the lookup below
            // throws.
            if (edge < 0 && gutters.Count > 0) edge = gutters[0].Edge;
            var g = gutters.FirstOrDefault(g => g.Edge == edge) ?? throw new CommandException("That edge of the roof has no gutter.");
            // A click's station comes first, then the argument, else mid-gutter.
            station ??= Json.Number(a["station"]) ?? g.Length / 2;
            station = Math.Clamp(station.Value, 0, g.Length);
            // A roof with automatic downpipes has them made elements first.
            if (roof.Str("downpipes") != "elements") MakeElements(ctx, roof);
            var route = a["route"] is JsonArray rt ? CheckRoute(rt) : DefaultRoute(OutFromWall(r, g, Spec.Of(roof)));
            string id = Add(ctx, roof, edge, station.Value, route,
                Json.Number(a["diameter"]), a["shoe"] is JsonValue shv && shv.TryGetValue<bool>(out bool shoe) ? shoe : true);
            return new JsonObject { ["id"] = id };
        });

        r.Command("updateDownpipe", "Change downpipe", (ctx, a) =>
        {
            var e = ctx.Model;
            var entity = e.Get((string?)a["id"] ?? "") is { Class: DownpipeClass } p ? p : throw new CommandException("Not a downpipe.");
            var attrs = entity.CloneAttrs();
            // Edge is truncated to an int. Station is only floored at zero, because Place clamps
            // it to the gutter's length.
            if (Json.Number(a["edge"]) is { } ed) attrs["edge"] = (int)ed;
            if (Json.Number(a["station"]) is { } st) attrs["station"] = Math.Max(0, Math.Round(st, 4));
            if (Json.Number(a["diameter"]) is { } di)
            {
                // The negated range test also rejects NaN.
                if (!(di >= 0.04 && di <= 0.30)) throw new CommandException("A downpipe is 40 to 300 mm across.");
                attrs["diameter"] = di;
            }
            if (a["route"] is JsonArray rt) attrs["route"] = RouteJson(CheckRoute(rt));
            if (a["shoe"] is JsonValue shv && shv.TryGetValue<bool>(out var sh)) attrs["shoe"] = sh ? "True" : "False";
            var replaced = entity.With(attrs: attrs);
            // Placing the changed copy checks that the roof still has a gutter on the new edge
            // before anything is replaced.
            if (Place(ctx.Model, replaced) == null) throw new CommandException("That edge of the roof has no gutter.");
            ctx.Replace(replaced);
            return null;
        });

        r.Command("makeDownpipes", "Make downpipes editable", (ctx, a) =>
        {
            var roof = Spatial.Require(ctx.Model, (string?)a["id"], "IfcRoof");
            // In elements mode every outlet already has an element, so MakeElements would create
            // nothing.
            if (roof.Str("downpipes") == "elements") throw new CommandException("The roof's downpipes are elements already.");
            return new JsonObject { ["ids"] = new JsonArray(MakeElements(ctx, roof).Select(x => (JsonNode)x).ToArray()) };
        });
    }

    /// <summary>
    /// Throws rather than returning null, so each command fails with a message when the roof has no
    /// outline or its shape does not solve.
    /// </summary>
    private static (Roof.Resolved R, List<RoofParts.Gutter> Gutters) GuttersOf(IModelView m, Entity roof) =>
        Roof.Resolve(roof, m) is not { } r
            ? throw new CommandException("The roof has no outline.")
            : (r, RoofParts.Gutters(r, Roof.Solve(r).Shape ?? throw new CommandException("The roof does not build.")));

    private static List<Leg> CheckRoute(JsonArray rt)
    {
        // Non-object entries are skipped. A missing length stays null, meaning the leg runs down
        // to the ground, and a missing angle means vertical.
        var legs = rt.OfType<JsonObject>().Select(o => new Leg(Json.Number(o["length"]), Json.Number(o["angle"]) ?? 0)).ToList();
        if (legs.Count == 0 || legs.Count > 12) throw new CommandException("A downpipe's route has 1 to 12 segments.");
        if (legs.Any(l => l.Angle is < -90 or > 90)) throw new CommandException("A segment's angle from the vertical is between -90° and 90°.");
        if (legs.Any(l => l.Length is { } nn && nn is < 0.01 or > 100)) throw new CommandException("A segment is 1 cm to 100 m long.");
        return legs;
    }

    private static string Add(ICommandContext ctx, Entity roof, int edge, double station, List<Leg> route, double? diameter, bool shoe)
    {
        int n = Numbering.Next(ctx.Model.OfClass(DownpipeClass));
        var attrs = new JsonObject
        {
            ["roofId"] = roof.Id, ["edge"] = edge, ["station"] = Math.Round(station, 4),
            ["route"] = RouteJson(route), ["shoe"] = shoe ? "True" : "False",
            ["exportAs"] = "IfcPipeSegment", ["objectType"] = "Downpipe",
        };
        // Diameter is stored only when given; otherwise Place falls back to the roof's
        // downpipeDiameter.
        if (diameter is { } di) attrs["diameter"] = di;
        var e = new Entity(ctx.NewId(), DownpipeClass, $"Downpipe {n}", attrs, "RIGIDSEGMENT");
        ctx.Add(e);
        if (Spatial.StoreyOf(ctx.Model, roof.Id) is { } storey) Spatial.Contain(ctx, storey.Id, e.Id);
        return e.Id;
    }

    /// <summary>Turns one roof's automatic downpipes into elements, one for each outlet that has none, and returns the new elements' ids.</summary>
    private static List<string> MakeElements(ICommandContext ctx, Entity roof)
    {
        var (r, gutters) = GuttersOf(ctx.Model, roof);
        var spec = Spec.Of(roof);
        var ids = new List<string>();
        // In auto mode no outlet has an element, so each one gets a pipe with the default route,
        // the roof's diameter and no shoe.
        foreach (var (gi, station, element) in Outlets(ctx.Model, r, gutters))
            if (element == null)
                ids.Add(Add(ctx, roof, gutters[gi].Edge, station, DefaultRoute(OutFromWall(r, gutters[gi], spec)), null, false));
        // Once the roof is switched, Outlets reads stations from these elements only.
        var attrs = roof.CloneAttrs();
        attrs["downpipes"] = "elements";
        ctx.Replace(roof.With(attrs: attrs));
        return ids;
    }
}
