/*
 * Handles the commands that create, edit, copy and assign sunshade types and that place sunshades,
 * and collects the solids a sunshade is built from. Each command reads a JSON argument object and
 * checks it, throwing CommandException on bad input. It then writes through ICommandContext with
 * Add, Replace or Relate. A type's spec is deep-cloned and patched before the changed entity is
 * written back with Replace. Editing a type also rewrites every sunshade linked to it by
 * IfcRelDefinesByType. Builder turns shapes given in the shading frame (along, across, vertically)
 * into solids through ShadeFrame.At and groups them by role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class Sunshades
{
    /// <summary>How far the shade of a height reaches, given the tangent of the sun's angle.</summary>
    static double Cast(double y, double tan) => y * tan;

    /// <summary>A point measured along the shading line and across it.</summary>
    static Vec2 Pt(double along, double across, double c, double sn, double cx, double cy) =>
        new(cx + across * c + along * sn, cy - across * sn + along * c);

    /// <summary>
    /// Each point becomes a two-number JSON array rounded to 5 decimals, so 1.234567 is written as
    /// 1.23457.
    /// </summary>
    internal static JsonNode Path(IEnumerable<Vec2> pts, string weight, bool closed, bool dashed = false) => new JsonObject
    {
        ["pts"] = new JsonArray(pts.Select(p => (JsonNode)new JsonArray(Math.Round(p.X, 5), Math.Round(p.Y, 5))).ToArray()),
        ["weight"] = weight,
        ["closed"] = closed,
        ["dashed"] = dashed,
    };

    /// <summary>
    /// The services argument is ignored; geometry depends only on the entity and the model.
    /// </summary>
    internal static ElementGeometry ProduceGeometry(Entity e, IModelView m, IServices _) => Geometry(e, m);

    internal static IEnumerable<QuantitySet> ProduceQuantities(Entity e, ElementGeometry g, IModelView m) => Quantities(e, g, m);

    /// <summary>
    /// With a style, the type from TypeFor is returned, and it is rewritten only when a spec patch
    /// or a name is also given; without a style, a new type is made from the kind.
    /// </summary>
    internal static JsonNode CreateTypeCommand(ICommandContext ctx, JsonObject a)
    {
        var style = (string?)a["style"];
        if (style != null)
        {
            var type = TypeFor(ctx, null, null, style);
            if (a["spec"] is JsonObject || (string?)a["name"] != null)
            {
                // The null-forgiving operator assumes every style type carries a spec; the clone
                // is patched so the entity changes only through the Replace below.
                var spec = (JsonObject)type.Attrs["spec"]!.DeepClone();
                if (a["spec"] is JsonObject patch)
                    Merge(spec, patch, new ShadeSpec(spec).Kind);
                EnsureMaterials(ctx, spec);
                var attrs = type.CloneAttrs();
                attrs["spec"] = spec;
                var name = ((string?)a["name"])?.Trim();
                // A non-blank name is made unique in the model; a blank or whitespace name keeps
                // the type's current name.
                ctx.Replace(type.With(name is { Length: > 0 } ? Unique(ctx.Model, name) : type.Name, attrs, null));
            }
            return new JsonObject { ["id"] = type.Id };
        }
        // A missing or unknown kind throws, listing every kind key.
        var kind = Find((string?)a["kind"])
            ?? throw new CommandException("A sunshade is one of " + string.Join(", ", Kinds.Select(k => k.Key)) + ".");
        return new JsonObject { ["id"] = CreateType(ctx, kind, (string?)a["name"], a["spec"] as JsonObject).Id };
    }

    internal static JsonNode? EditTypeCommand(ICommandContext ctx, JsonObject a)
    {
        var type = RequireType(ctx.Model, (string?)a["id"]);
        // A type without a spec object starts from the defaults of the first kind.
        var spec = (type.Attrs["spec"] as JsonObject)?.DeepClone() as JsonObject ?? NewSpec(Kinds[0], null);
        if (a["spec"] is JsonObject patch)
        {
            var kindKey = (string?)patch["kind"];
            // Changing kind discards the old spec and starts from the new kind's defaults, so
            // fields of the old kind do not carry over before the patch is merged.
            if (kindKey != null && kindKey != (string?)spec["kind"])
            {
                var other = Find(kindKey)
                    ?? throw new CommandException("A sunshade is one of " + string.Join(", ", Kinds.Select(k => k.Key)) + ".");
                spec = NewSpec(other, null);
            }
            Merge(spec, patch, new ShadeSpec(spec).Kind);
        }
        EnsureMaterials(ctx, spec);
        var kind = new ShadeSpec(spec).Kind;
        var attrs = type.CloneAttrs();
        attrs["spec"] = spec;
        var name = ((string?)a["name"])?.Trim();
        // Unlike creation, an edited name is used as given and is not made unique.
        var newName = name is { Length: > 0 } ? name : type.Name;
        ctx.Replace(type.With(newName, attrs, kind.Predefined));
        // The related shades are copied to a list before any Replace changes the model.
        foreach (var shade in ctx.Model.RelatedOf(type.Id, "IfcRelDefinesByType").Where(x => x.Class == Class).ToList())
        {
            var own = shade.CloneAttrs();
            if (kind.ObjectType != null) own["objectType"] = kind.ObjectType;
            else own.Remove("objectType");
            // A shade that carried the type's old name takes the new one; every other shade keeps
            // its own name, and objectType and the predefined type follow the kind.
            ctx.Replace(shade.With(shade.Name == type.Name ? newName : shade.Name, own, kind.Predefined));
        }
        return null;
    }

    internal static JsonNode CopyTypeCommand(ICommandContext ctx, JsonObject a)
    {
        var type = RequireType(ctx.Model, (string?)a["id"]);
        var id = ctx.NewId();
        var name = ((string?)a["name"])?.Trim();
        // An explicit name is used as given; otherwise the type's name plus " copy" is made
        // unique, and the copy has a new id but no shades related to it.
        var copy = new Entity(id, TypeClass, name is { Length: > 0 } ? name : Unique(ctx.Model, type.Name + " copy"),
            type.CloneAttrs(), type.PredefinedType);
        ctx.Add(copy);
        return new JsonObject { ["id"] = copy.Id };
    }

    internal static JsonNode? AssignTypeCommand(ICommandContext ctx, JsonObject a)
    {
        var type = RequireType(ctx.Model, (string?)a["typeId"]);
        // The kind comes from the type's spec and sets objectType and the predefined type of each
        // shade.
        var kind = new ShadeSpec(type.Attrs["spec"] as JsonObject).Kind;
        foreach (var id in Args.Ids(a))
        {
            var shade = ctx.Model.Get(id);
            // Any missing or non-sunshade id throws, but ids earlier in the list have already been
            // related and replaced in this loop.
            if (shade is null || shade.Class != Class)
                throw new CommandException("Only a sunshade takes a sunshade type.");
            // This is checked before relating, so it compares with the shade's previous type name
            // and decides whether the shade takes the new type's name.
            var named = shade.Name == TypeOf(ctx.Model, shade)?.Name;
            ctx.Relate("IfcRelDefinesByType", type.Id, shade.Id);
            var attrs = shade.CloneAttrs();
            if (kind.ObjectType != null) attrs["objectType"] = kind.ObjectType;
            else attrs.Remove("objectType");
            // The shade's own projection attribute is dropped when a type is assigned.
            attrs.Remove("projection");
            ctx.Replace(shade.With(named ? type.Name : shade.Name, attrs, kind.Predefined));
        }
        return null;
    }

    /// <summary>
    /// The placement mode is chosen in order: a host door or window, a given wall, a wall found
    /// under the two points, or two free points on a storey.
    /// </summary>
    internal static JsonNode PlaceCommand(ICommandContext ctx, JsonObject a)
    {
        var type = TypeFor(ctx, (string?)a["typeId"], (string?)a["kind"], (string?)a["style"]);
        var attrs = new JsonObject();
        Entity? storey;
        var hostId = (string?)a["hostId"];
        if (hostId != null)
        {
            var host = ctx.Model.Get(hostId);
            if (host is not { Class: "IfcWindow" or "IfcDoor" })
                throw new CommandException("A sunshade goes on a door or a window.");
            var opening = Openings.OpeningOf(ctx.Model, host.Id);
            var wall = opening is null ? null : Openings.WallOf(ctx.Model, opening.Id);
            // The storey is reached through the host's opening and that opening's wall, and a
            // break anywhere in this chain throws.
            storey = (wall is null ? null : Spatial.StoreyOf(ctx.Model, wall.Id))
                ?? throw new CommandException("The window is in no wall.");
            attrs["host"] = host.Id;
        }
        else if ((string?)a["wallId"] is { } wallId)
        {
            var wall = Spatial.Require(ctx.Model, wallId, "IfcWall");
            storey = Spatial.StoreyOf(ctx.Model, wall.Id) ?? throw new CommandException("The wall stands on no storey.");
            var s = Openings.AlongOf(wall, Args.Point(a, "x1", "y1"));
            var t = Openings.AlongOf(wall, Args.Point(a, "x2", "y2"));
            var length = PathCurve.Of(wall).Length;
            // The two positions are ordered and clamped to the wall, so positions 5 and -1 on a 4
            // m wall give from 0 and to 4.
            var from = Math.Clamp(Math.Min(s, t), 0d, length);
            var to = Math.Clamp(Math.Max(s, t), 0d, length);
            // The 0.1 minimum is checked after clamping, so points that both lie past the same end
            // of the wall are rejected.
            if (to - from < 0.1)
                throw new CommandException("A sunshade along a wall is 100 mm long at least: two points on the wall, apart.");
            attrs["wall"] = wall.Id;
            attrs["from"] = Math.Round(from, 4);
            attrs["to"] = Math.Round(to, 4);
            if (Json.Number(a["z"]) is double z) attrs["z"] = z;
        }
        else if (WallUnder(ctx.Model, (string?)a["storeyId"], Args.Point(a, "x1", "y1"), Args.Point(a, "x2", "y2")) is { } under)
        {
            var p1 = Args.Point(a, "x1", "y1");
            var p2 = Args.Point(a, "x2", "y2");
            storey = Spatial.StoreyOf(ctx.Model, under.Id);
            var s = Openings.AlongOf(under, p1);
            var t = Openings.AlongOf(under, p2);
            // Here the positions are not clamped; only their distance is checked before they are
            // ordered.
            if (Math.Abs(t - s) < 0.1)
                throw new CommandException("A sunshade along a wall is 100 mm long at least: two points on the wall, apart.");
            attrs["wall"] = under.Id;
            attrs["from"] = Math.Round(Math.Min(s, t), 4);
            attrs["to"] = Math.Round(Math.Max(s, t), 4);
            if (Json.Number(a["z"]) is double z) attrs["z"] = z;
        }
        else
        {
            // Without a storeyId, the first storey in the model is used.
            var storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id;
            storey = Spatial.Require(ctx.Model, storeyId, "IfcBuildingStorey");
            var p1 = Args.Point(a, "x1", "y1");
            var p2 = Args.Point(a, "x2", "y2");
            if ((p2 - p1).Length < 0.1)
                throw new CommandException("A sunshade is 100 mm long at least: two points apart.");
            attrs["start"] = new JsonArray(Math.Round(p1.X, 5), Math.Round(p1.Y, 5));
            attrs["end"] = new JsonArray(Math.Round(p2.X, 5), Math.Round(p2.Y, 5));
            if (Json.Number(a["z"]) is double z) attrs["z"] = z;
        }
        // flip is stored only when it is a JSON boolean true, and any other value leaves it out.
        if (a["flip"] is JsonValue flip && flip.TryGetValue<bool>(out var flipped) && flipped)
            attrs["flip"] = true;
        return new JsonObject { ["id"] = Add(ctx, storey, type, attrs).Id };
    }

    /// <summary>Collects the solids of a sunshade by role, placed in its shading frame.</summary>
    sealed class Builder(ShadeFrame f)
    {
        /// <summary>
        /// Maps each role to its solids in the order they were added.
        /// </summary>
        public readonly Dictionary<string, List<Solid>> Parts = new();
        public readonly List<string> Notes = new();
        public ShadeFrame F => f;

        /// <summary>
        /// Null solids are skipped, and a role's list is created on its first solid.
        /// </summary>
        private void Add(string role, Solid? s)
        {
            if (s == null) return;
            if (!Parts.TryGetValue(role, out var list)) Parts[role] = list = new();
            list.Add(s);
        }

        /// <summary>A footprint in (along, across), extruded upwards from <c>z0</c> to <c>z1</c>.</summary>
        public void Up(string role, IReadOnlyList<Vec2> fp, double z0, double z1)
        {
            // Heights under 1e-5 or footprints of fewer than three points add nothing.
            if (z1 - z0 < 1e-5 || fp.Count < 3) return;
            // The footprint is mapped through the frame at height 0, only the plan coordinates are
            // kept, and the outline is made counterclockwise for the extrusion.
            var local = Polygon2.EnsureCcw(fp.Select(q => f.At(q.X, q.Y, 0).Xy).ToList());
            // The base sits at the frame's Z plus z0.
            Add(role, Prism.ExtrudeFootprint(local, f.Z + z0, z1 - z0, role));
        }

        public void Box(string role, double x0, double x1, double y0, double y1, double z0, double z1)
        {
            if (x1 - x0 < 1e-5 || y1 - y0 < 1e-5) return;
            // The corners go around the rectangle in order, forming a valid footprint for Up.
            Up(role, [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)], z0, z1);
        }

        /// <summary>A solid along the shading line: a profile in (across, vertically),
        /// swept from <c>x0</c> to <c>x1</c>.</summary>
        public void Along(string role, double x0, double x1, params IReadOnlyList<(double, double)> profile)
        {
            if (x1 - x0 < 1e-5 || profile.Count < 3) return;
            // The profile is placed at x0, and the sweep vector is the frame's step from x0 to x1
            // along the line.
            Add(role, Prism.Extrude(profile.Select(q => f.At(x0, q.Item1, q.Item2)).ToList(), null,
                f.At(x1, 0, 0) - f.At(x0, 0, 0), role));
        }

        /// <summary>A plate across the shading line from <c>y0</c> to <c>y1</c>, over an
        /// outline and holes given in (along, vertically).</summary>
        public void Plate(string role, double y0, double y1, IReadOnlyList<Vec2> outline,
            IReadOnlyList<IReadOnlyList<Vec2>> holes)
        {
            if (y1 - y0 < 1e-5) return;
            // The extrusion direction runs across the line, from y0 to y1.
            var up = f.At(0, y1, 0) - f.At(0, y0, 0);
            Add(role, Prism.Extrude(outline.Select(q => f.At(q.X, y0, q.Y)).ToList(),
                holes.Select(h => (IReadOnlyList<Vec3>)h.Select(q => f.At(q.X, y0, q.Y)).ToList()).ToList(), up, role));
        }

        /// <summary>A rod of square section <c>t</c> from <c>a</c> to <c>b</c>, both in
        /// (across, vertically), centred on the point <c>x</c> along the line.</summary>
        public void Rod(string role, double x, (double, double) a, (double, double) b, double t)
        {
            // For example, a=(0,0), b=(0,2) and t=0.1 give length 2 and an offset of (-0.05,0), so
            // the profile spans -0.05 to 0.05 across and 0 to 2 vertically, swept from x-0.05 to
            // x+0.05.
            var (dx, dy) = (b.Item1 - a.Item1, b.Item2 - a.Item2);
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-4) return;
            // The offset is perpendicular to the rod and half its thickness long, so the profile
            // is t wide.
            var (nx, ny) = (-dy / length * t / 2, dx / length * t / 2);
            Along(role, x - t / 2, x + t / 2, [(a.Item1 + nx, a.Item2 + ny), (b.Item1 + nx, b.Item2 + ny),
                (b.Item1 - nx, b.Item2 - ny), (a.Item1 - nx, a.Item2 - ny)]);
        }
    }
}
