/*
 * Decides how a wall's top end may be attached, then writes, clears, reports and previews that
 * attachment. Refuse returns a message for a spec it rejects and null for one it accepts. Attach
 * and Result both build the wall's attributes through Attrs, so a preview matches what an attach
 * writes. The roofTop, roofIds and roofTopGone attributes carry the state that Attach, Detach and
 * StateOf share.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Architecture.Roofs;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture;

// The top end of a wall says where it goes: a storey with an offset (`storey/offset`), or the bodies it rides (`attach`, the `roofIds` list).

internal sealed class WallAttach : IAttachable
{
    public IReadOnlyList<string> Classes { get; } = ["IfcWall"];

    public bool Handles(Entity e) => e.Class == "IfcWall";
    public IReadOnlyList<string> Ends(Entity e) => ["top"];
    public string Refuse(IModelView m, Entity e, AttachSpec spec, IReadOnlyList<Entity> targets)
    {
        // A level spec is refused only for the storey "below". Any other level passes at once,
        // without the offset and mode checks that follow.
        if (spec.Level is not null) return spec.Level.Storey == "below" ? "A wall's top goes to the storey above or to one of the project's storeys, not to the one below." : null;
        if (targets.Any(t => t.Class == "IfcWall")) return "A wall rises to a roof or to a body over it, not to another wall.";
        // For body targets, the offset must be within 1e-9 of zero and the mode must be "both".
        if (Math.Abs(spec.Offset) > 1e-9) return "„" + e.Name + "”: a wall's top follows a body with no gap; leave the offset at 0.";
        return spec.Mode != "both" ? "„" + e.Name + "”: a wall's top under a body both rises to it and is cut by it; extend or trim alone is not there for walls." : null;
    }
    public void Attach(ICommandContext ctx, Entity e, AttachSpec spec)
    {
        var wall = e.With(attrs: Attrs(ctx.Model, e, spec));
        // Only the level path rechecks each opening placed on the wall against the rewritten wall,
        // and it does so before the replace.
        if (spec.Level is not null)
            foreach (var pl in Openings.PlacedOn(ctx.Model, e.Id)) Openings.CheckFits(ctx.Model, wall, pl.Along, pl.Sill, pl.Width, pl.Height, pl.Opening.Id);
        ctx.Replace(wall);
    }

    // The one writer of the wall's top: a level, or a body over it. An attach write drops the `roofTopGone` mark.
    static JsonObject Attrs(IModelView m, Entity wall, AttachSpec spec)
    {
        var attrs = wall.CloneAttrs();
        // The level path returns early and leaves roofTop, roofIds and roofTopGone as WallTop.Set
        // leaves them.
        if (spec.Level is { } level) { WallTop.Set(m, wall, attrs, level.Storey, level.Offset, null); return attrs; }
        attrs["roofTop"] = "attach";
        attrs["roofIds"] = new JsonArray(spec.Targets.Select(x => (JsonNode)x).ToArray());
        attrs.Remove("roofTopGone");
        return attrs;
    }

    public void Detach(ICommandContext ctx, Entity e, string end)
    {
        // The end argument is not read. roofTop is set to "none" rather than removed, so it does
        // not fall back to the "auto" that StateOf assumes when the key is absent.
        var attrs = e.CloneAttrs(); attrs["roofTop"] = "none"; attrs.Remove("roofIds"); attrs.Remove("roofTopGone");
        ctx.Replace(e.With(attrs: attrs));
    }

    public AttachState StateOf(IModelView m, Entity e, string end)
    {
        if (end != "top") return null;
        var style = e.Str("roofTop") ?? "auto";
        // Named tops count only in "attach" style, and a missing list reads as empty.
        var tops = style == "attach" ? WallTops.Named(e) ?? [] : [];
        var wt = WallTop.Of(e);
        var level = wt is not null ? new AttachLevel(wt, e.Num("topOffset", 0)) : null;
        // everyRoof marks an attach with no named bodies.
        var extra = new JsonObject { ["roofTop"] = style, ["everyRoof"] = style == "attach" && tops.Count == 0 };
        // The offset of 0 and the mode "both" are the only values Refuse lets through for body
        // targets.
        return new AttachState(end, tops, level, 0, "both", style == "attach", extra);
    }
    // The wall's base, height, built top profile and outline, read off the entity as the spec would leave it, with the problems the wall's top reports.
    public JsonObject Result(IModelView m, IServices services, Entity e, string end, AttachSpec asIf)
    {
        // A null asIf describes the wall as it stands. Otherwise the spec goes through Attrs on a
        // copy, and nothing is replaced in the model.
        var c = asIf is null ? e : e.With(attrs: Attrs(m, e, asIf));
        var height = Walls.HeightOf(m, c);
        var z = Spatial.Base(m, c);
        var result = new JsonObject { ["base"] = Math.Round(z, 6), ["height"] = Math.Round(height, 6) };
        var problems = new JsonArray();
        var start = Walls.Start(c);
        var endPoint = Walls.End(c);
        var length = (endPoint - start).Length;
        // A curved or zero-length wall gets no straight profile; curved: says whether it is an arc.
        if (PathCurve.Of(c).IsArc || length < 1e-6)
        {
            result["curved"] = PathCurve.Of(c).IsArc;
        }
        else
        {
            var dir = (endPoint - start).Normalized();
            var sections = Walls.Section(m, c);
            // The smallest From and largest To over all sections bound the wall across its
            // thickness.
            var yMin = sections.Min(b => b.From);
            var yMax = sections.Max(b => b.To);
            var axis = new RoofTop.WallAxis(start, dir, length, z, height, yMax - yMin);
            // With no profile, a flat top at the wall height is used from 0 to the length.
            var top = WallTops.Profile(c, axis, m, services) ?? [(0.0, height), (length, height)];
            // If the height is 3 and the profile peaks at 3.4, built is 3.4.
            result["built"] = Math.Round(Math.Max(height, top.Max(p => p.Item2)), 6);
            result["profile"] = new JsonArray(top.Select(p => new JsonArray(Math.Round(p.Item1, 6), Math.Round(p.Item2, 6))).ToArray());
            // This maps distance along the axis, offset across it and height above the base to a
            // rounded world point.
            JsonNode pt(double u, double y, double v) { var p = start + dir * u + dir.Perp * y; return new JsonArray(Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(z + v, 6)); }
            result["top"] = new JsonArray(top.Select(p => (JsonNode)pt(p.Item1, 0, p.Item2)).ToArray());
            // The yMax side runs forward and the yMin side runs back, which closes the loop.
            result["outline"] = new JsonArray(
                top.Select(p => (JsonNode)pt(p.Item1, yMax, p.Item2)).Concat(top.AsEnumerable().Reverse().Select(p => (JsonNode)pt(p.Item1, yMin, p.Item2))).ToArray());
        }
        // Problems from the storey-based top and from the roof top are collected separately.
        var wallTop = WallTop.Problem(m, c);
        if (wallTop is not null) problems.Add(wallTop);
        if (WallTops.Problem(m, c, services) is { } roof) problems.Add(roof);
        result["problems"] = problems;
        return result;
    }
}
