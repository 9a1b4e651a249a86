/*
 * Registers the corridor commands and queries on a module registry. setCorridor edits an element's
 * corridor spec, and profileFromGround fits a design profile to a ground surface. The corridor and
 * crossSection queries report the chain, its stations, the long section and a section at one
 * station as JSON. Every handler first resolves its element through Element, which rejects ids
 * that are not corridors. Edits rebuild the spec JSON and swap in a copy of the entity whose attrs
 * carry it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

public static class CorridorCommands
{
    public static void Register(IModuleRegistry r)
    {
        r.Command("setCorridor", "Change stations and profile", (ICommandContext ctx, JsonObject a) =>
        {
            // The spec starts as the element's current spec in JSON form, so a field missing from
            // the arguments keeps its stored value and each field that is given overwrites only
            // its own key.
            var old = Element(ctx.Model, (string?)a["id"]);
            var spec = CorridorSpec.Of(old).ToJson();
            if (Json.Number(a["stationStart"]) is { } sta) spec["stationStart"] = sta;
            if (a["curves"] is JsonArray cs)
            {
                var curves = CorridorSpec.ReadCurves(cs);
                var (keep, mine) = Chain.Clean(Terrains.Contour(old, "path"), curves);
                // The alignment check runs only when the cleaned list holds at least one
                // non-corner curve, so a list made only of corners skips it. The curves are stored
                // as parsed, not as cleaned.
                if (mine.Any(c => !c.IsCorner) && PiAlignment.Problem(PiAlignment.Of(keep, mine)) is { } problem)
                    throw new CommandException(problem);
                spec["curves"] = CorridorSpec.CurvesJson(curves);
            }
            if (Json.Number(a["interval"]) is { } si)
            {
                // Writing the test as a negation also rejects NaN, since NaN >= 0.5 is false.
                if (!(si >= 0.5)) throw new CommandException("Stations need an interval of 0.5 m at least.");
                spec["interval"] = si;
            }
            if (a["sections"] is JsonArray ss)
                spec["sections"] = new JsonArray(ss.Select(Json.Number).OfType<double>().Where(double.IsFinite).Distinct().Order()
                    .Select(s => (JsonNode)s).ToArray());
            if (a["joints"] is JsonObject j)
            {
                // The joints sub-object is edited in place, so a joint key that is not given keeps
                // its value.
                var jo = (JsonObject)spec["joints"]!;
                // A negative spacing is stored as 0.
                if (Json.Number(j["every"]) is { } every) jo["every"] = Math.Max(0, every);
                if (Json.Number(j["width"]) is { } w)
                {
                    // The width must lie in (0, 1]. The negated form also rejects NaN.
                    if (!(w > 0) || !(w <= 1)) throw new CommandException("A joint is between 1 mm and 1 m wide.");
                    jo["width"] = w;
                }
                if (j["at"] is JsonArray xs)
                    jo["at"] = new JsonArray(xs.Select(Json.Number).OfType<double>().Where(double.IsFinite).Distinct().Order()
                        .Select(s => (JsonNode)s).ToArray());
            }
            if (a["profile"] is JsonObject pf)
            {
                var p = (JsonObject)spec["profile"]!;
                // Only the listed values are taken; any other mode or ground is ignored and the
                // stored one stays.
                if ((string?)pf["mode"] is "ground" or "design") p["mode"] = (string?)pf["mode"];
                if ((string?)pf["ground"] is "existing" or "proposed") p["ground"] = (string?)pf["ground"];
                if (pf["pvis"] is JsonArray pvis)
                {
                    var pvs = CorridorSpec.ReadPvis(pvis);
                    // An empty PVI list skips validation and is still stored, which clears the
                    // profile's points.
                    if (pvs.Count > 0 && VerticalProfile.Problem(pvs) is { } e) throw new CommandException(e);
                    p["pvis"] = new JsonArray(pvs.Select(x =>
                        (JsonNode)new JsonArray(x.Station, x.Elevation, x.Length)).ToArray());
                }
                // This test runs after mode and PVIs are merged. Switching to design without
                // giving PVIs fails unless the stored profile already has two. It runs only when a
                // profile object is given.
                if ((string?)p["mode"] == "design" && CorridorSpec.ReadPvis(p["pvis"]).Count < 2)
                    throw new CommandException("A designed profile needs two points (PVIs) at least: " +
                        "fit it to the ground first, or give them.");
            }
            // The copied attributes get the new spec, and the entity built from them replaces the
            // old one.
            var attrs = old.CloneAttrs();
            attrs["corridor"] = spec;
            ctx.Replace(old.With(attrs: attrs));
            // The kind's hook runs after the replacement and gets the old id. Nothing runs when no
            // kind matches the element.
            CorridorKinds.Of(old)?.AfterChange(ctx, old.Id);
            return null;
        });

        r.Command("profileFromGround", "Profile from the ground", (ICommandContext ctx, JsonObject a) =>
        {
            var e = Element(ctx.Model, (string?)a["id"]);
            var chain = Corridors.ChainOf(e);
            if (chain.Segments == 0) throw new CommandException("The element needs two points at least.");
            // Any value other than "existing", including none, selects the proposed ground.
            var key = (string?)a["ground"] == "existing" ? "existing" : "proposed";
            var ground = Corridors.GroundOf(ctx.Model, e, key);
            // Ground is sampled at the chain point for each station. The spacing defaults to 5
            // with a floor of 0.5, and the tolerance defaults to 0.1 with a floor of 0.01.
            var pvis = VerticalProfile.FromGround(chain.Start, chain.End,
                s => ground(chain.PointAt(s)), Corridors.Fallback(ctx.Model, e),
                Math.Max(0.5, Json.Number(a["every"]) ?? 5),
                Math.Max(0.01, Json.Number(a["tolerance"]) ?? 0.1));
            // For a retaining wall each PVI is raised by the wall height and rounded to 3
            // decimals. An elevation of 12.3456 with height 1.5 becomes 13.846.
            var lift = e.Class == "ZensarenRetainingWall" ? RetainingWalls.Of(e).Height : 0;
            var spec = CorridorSpec.Of(e).ToJson();
            // The whole profile object is replaced, so mode becomes design whatever it was.
            spec["profile"] = new JsonObject { ["mode"] = "design", ["ground"] = key,
                ["pvis"] = new JsonArray(pvis.Select(x =>
                    (JsonNode)new JsonArray(x.Station, Math.Round((x.Elevation + lift) * 1000) / 1000, x.Length)).ToArray()) };
            var attrs = e.CloneAttrs();
            attrs["corridor"] = spec;
            ctx.Replace(e.With(attrs: attrs));
            return new JsonObject { ["pvis"] = pvis.Count };
        });

        r.Query("corridor", (IQueryContext q, JsonObject a) =>
        {
            var e = Element(q.Model, (string?)a["id"]);
            var chain = Corridors.ChainOf(e);
            var spec = CorridorSpec.Of(e);
            // The long section is sampled about 400 times, never closer than 0.25. A 200 m chain
            // gives a step of 0.5; a 50 m chain gives 0.125, which is raised to 0.25.
            var step = Math.Max(0.25, chain.Length / 400);
            // A chain without segments yields empty long sections and zero reach on both sides
            // rather than calling into Corridors.
            var (existing, proposed, design) = chain.Segments > 0
                ? Corridors.LongSection(q.Model, e, step)
                : (new List<Vec2>(), new List<Vec2>(), new List<Vec2>());
            var (_, left, right) = chain.Segments > 0 ? Corridors.Section(q.Model, e, chain.Start) : (null!, 0, 0);
            // Vertex stations are listed for every path point even when there are no segments.
            // Stations and joints are then empty.
            return new JsonObject
            {
                ["kind"] = Corridors.KindOf(e),
                ["start"] = chain.Start, ["end"] = chain.End, ["length"] = chain.Length,
                ["curved"] = chain.Alignment is not null, ["problem"] = chain.Problem,
                ["left"] = left, ["right"] = right,
                ["stations"] = Nums(chain.Segments > 0 ? Corridors.Stations(chain, spec) : new()),
                ["vertices"] = Nums(Enumerable.Range(0, chain.Path.Count).Select(chain.StationOf)),
                ["joints"] = Nums(chain.Segments > 0 ? Corridors.Joints(chain, spec) : new()),
                ["spec"] = spec.ToJson(),
                ["existing"] = Pairs(existing), ["proposed"] = Pairs(proposed), ["design"] = Pairs(design),
            };
        });

        r.Query("crossSection", (IQueryContext q, JsonObject a) =>
        {
            var e = Element(q.Model, (string?)a["id"]);
            var chain = Corridors.ChainOf(e);
            if (chain.Segments == 0) throw new CommandException("The element needs two points at least.");
            // A missing station defaults to the chain start, and any value is clamped into [Start,
            // End].
            var station = Math.Clamp(Json.Number(a["station"]) ?? chain.Start, chain.Start, chain.End);
            var (parts, left, right) = Corridors.Section(q.Model, e, station);
            // The margin is 20% of the span with a floor of 1.5. With left 6 and right -4 it is 2,
            // giving top 8 and bottom -6; with left 3 and right -2 it is raised to 1.5.
            var margin = Math.Max(1.5, (left - right) * 0.2);
            var top = left + margin;
            var bottom = right - margin;
            var at = chain.PointAt(station);
            var direction = chain.DirectionAt(station);
            var (p1, p2) = Corridors.LineAcross(chain, station, top, bottom);
            return new JsonObject
            {
                ["station"] = station, ["label"] = Chain.Label(station),
                ["at"] = new JsonArray(at.X, at.Y), ["dir"] = new JsonArray(direction.X, direction.Y),
                ["left"] = left, ["right"] = right,
                ["line"] = new JsonObject { ["start"] = new JsonArray(p1.X, p1.Y), ["end"] = new JsonArray(p2.X, p2.Y) },
                ["parts"] = new JsonArray(parts.Select(x =>
                {
                    // Material and hatch are looked up for each part key separately.
                    var (material, hatch) = SectionLooks.Of(q.Model, e, x.Key);
                    return (JsonNode)new JsonObject { ["key"] = x.Key, ["polygon"] = Pairs(x.Polygon), ["material"] = material, ["hatch"] = hatch };
                }).ToArray()),
                ["existing"] = Pairs(Corridors.GroundAcross(chain,
                    Corridors.GroundOf(q.Model, e, "existing"), station, top, bottom, 0.25)),
                ["proposed"] = Pairs(Corridors.GroundAcross(chain,
                    Corridors.GroundOf(q.Model, e, "proposed"), station, top, bottom, 0.25)),
            };
        });
    }

    /// <summary>Copy the template fields given in a onto attrs, checking their ranges.</summary>
    public static JsonObject WithTemplate(JsonObject attrs, JsonObject a)
    {
        // Only "alley" or "road" is taken; any other template value is ignored.
        if ((string?)a["template"] is "alley" or "road") attrs["template"] = (string?)a["template"];
        if (Json.Number(a["laneWidth"]) is { } lane)
        {
            // The lane width must lie in [1, 6]. NaN fails both tests.
            if (!(lane >= 1) || !(lane <= 6))
                throw new CommandException("A lane is between 1 and 6 m wide.");
            attrs["laneWidth"] = lane;
        }
        if (Json.Number(a["crossfall"]) is { } cross)
        {
            if (!(cross >= 0) || !(cross <= 20))
                throw new CommandException("The crossfall is between 0 and 20 %.");
            attrs["crossfall"] = cross;
        }
        if ((string?)a["fall"] is "crown" or "left" or "right") attrs["fall"] = (string?)a["fall"];
        // A side object is merged into the stored side through Paths.MergeSide rather than
        // replacing it.
        foreach (var side in new[] { "left", "right" })
            if (a[side] is JsonObject s) attrs[side] = Paths.MergeSide(attrs[side], s);
        // The attrs object passed in is modified and returned.
        return attrs;
    }

    private static Entity Element(IModelView model, string? id)
    {
        // A null id is looked up as an empty string.
        var e = model.Get(id ?? "");
        if (e is null || !Corridors.Is(e)) throw new CommandException("There is no such path, retaining wall or ditch.");
        return e;
    }

    /// <summary>
    /// Values are rounded to 4 decimals, so 12.345678 becomes 12.3457.
    /// </summary>
    private static JsonArray Nums(IEnumerable<double> xs)
        => new(xs.Select(x => (JsonNode)Math.Round(x, 4)).ToArray());

    private static JsonArray Pairs(IEnumerable<Vec2> ps)
        => new(ps.Select(p => (JsonNode)new JsonArray(Math.Round(p.X, 4), Math.Round(p.Y, 4))).ToArray());
}
