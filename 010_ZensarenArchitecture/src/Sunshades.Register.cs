/*
 * Registers the sunshade element and its type with the module registry: their classes and fields,
 * the geometry and quantity callbacks, two catalogs, the schedule and frame services, and the
 * commands and queries that edit them. A type holds a "spec" object, and the spec's kind decides
 * which parameters apply. Commands clone an entity's attributes, change the copy and pass it to
 * ctx.Replace. A shade is placed in one of four ways: on a door or window, along a wall, by a line
 * drawn over a wall, or along a free line. Each way writes different keys, which updateSunshade
 * later checks.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Model.Json;
using static Zensaren.Platform.Args;

namespace Zensaren.Architecture;

public static partial class Sunshades {
    public static void Register(IModuleRegistry r) {
        // A shared ShowIf condition on the "wall" field, used for from and to, the two keys that
        // only the along-a-wall placements write.
        var access = new Dictionary<string, string[]> { ["wall"] = ["!"] };
        r.Class(new(Class, "Sunshade", [
            new("projection", "Projection (its own)", "length", 0.05, 8),
            new("z", "Height", "length", -5, 50, ShowIf: FieldDescriptor.When("host", "")),
            new("from", "From (along the wall)", "length", ShowIf: [access]),
            new("to", "To (along the wall)", "length", ShowIf: [access]),
            new("flip", "On the other face", "bool"),
        ], "#8f9aa5", "element"));
        r.Class(new(TypeClass, "Sunshade type", [], "#8f9aa5", "type"));
        r.Geometry(Class, (e, m, _) => Geometry(e, m));
        r.Quantities(Class, (e, g, m) => Quantities(e, g, m));
        r.Catalog("sunshadeKinds", Catalog());
        r.Catalog(StylesKey, StylesCatalog());
        r.Service<IScheduleSource>(new SunshadeSchedule());
        SunshadeSchedule.RegisterTemplate(r);
        r.Service<INodeProps>(new SunshadeFrames());

        // With a style, TypeFor yields the type, and a spec or name in the arguments then edits
        // it. Without one, the kind must be valid and a fresh type is created.
        r.Command("createSunshadeType", "New sunshade type", (ctx, a) => {
            var style = (string?)a["style"];
            if (style != null) {
                var type = TypeFor(ctx, null, null, style);
                if (a["spec"] is JsonObject || (string?)a["name"] != null) {
                    // The spec is deep-cloned so the merge changes a copy, which only reaches the
                    // model through Replace.
                    var s = (JsonObject)type.Attrs["spec"]!.DeepClone();
                    if (a["spec"] is JsonObject edit) Merge(s, edit, new ShadeSpec(s).Kind);
                    EnsureMaterials(ctx, s);
                    var attrs = type.CloneAttrs();
                    attrs["spec"] = s;
                    // The name is trimmed, and a blank or whitespace name keeps the type's name;
                    // any other name is first made unique against the model.
                    ctx.Replace(type.With(((string?)a["name"])?.Trim() is { Length: > 0 } nm ? Unique(ctx.Model, nm) : type.Name, attrs));
                }
                return new JsonObject { ["id"] = type.Id };
            }
            // Find gives null for a missing or unknown kind, so both are refused with the list of
            // kind keys.
            var kind = Find((string?)a["kind"]) ?? throw new CommandException(
                "A sunshade is one of " + string.Join(", ", Kinds.Select(k => k.Key)) + ".");
            return new JsonObject { ["id"] = CreateType(ctx, kind, (string?)a["name"], a["spec"] as JsonObject).Id };
        });

        r.Command("updateSunshadeType", "Change sunshade type", (ctx, a) => {
            var t = RequireType(ctx.Model, (string?)a["id"]);
            // A type without a spec object starts from a fresh spec of the first kind.
            var source = (JsonObject?)(t.Attrs["spec"] as JsonObject)?.DeepClone() ?? NewSpec(Kinds[0]);
            // A patch names a kind or nothing — an unknown kind name is refused, not invented: the
            // parameters of two kinds are different parameters.
            if (a["spec"] is JsonObject p) {
                var kind = (string?)p["kind"];
                // Switching kind resets the spec to the new kind's defaults before the patch is
                // merged, so parameters of the old kind do not carry over.
                if (kind != null && kind != (string?)source["kind"]) {
                    source = NewSpec(Find(kind) ?? throw new CommandException(
                        "A sunshade is one of " + string.Join(", ", Kinds.Select(k => k.Key)) + "."));
                }
                Merge(source, p, new ShadeSpec(source).Kind);
            }
            EnsureMaterials(ctx, source);
            var kd = new ShadeSpec(source).Kind;
            var attrs = t.CloneAttrs();
            attrs["spec"] = source;
            // A blank name keeps the type's own; instances still named after the type take
            // its new name.
            var newName = ((string?)a["name"])?.Trim();
            var name = newName is { Length: > 0 } nm ? nm : t.Name;
            ctx.Replace(t.With(name, attrs, kd.Predefined));
            // ToList takes the related shades before the Replace calls below change the model.
            foreach (var i in ctx.Model.RelatedOf(t.Id, "IfcRelDefinesByType").Where(x => x.Class == Class).ToList()) {
                var ia = i.CloneAttrs();
                if (kd.ObjectType != null) ia["objectType"] = kd.ObjectType; else ia.Remove("objectType");
                // t is still the entity from before the rename. So when "Louvre" is renamed "Fin",
                // a shade named "Louvre" becomes "Fin" and "North louvre" keeps its name.
                ctx.Replace(i.With(i.Name == t.Name ? name : i.Name, ia, kd.Predefined));
            }
            return null;
        });

        r.Command("duplicateSunshadeType", "Duplicate sunshade type", (ctx, a) => {
            var t = RequireType(ctx.Model, (string?)a["id"]);
            // The copy gets a new id and cloned attributes. Without a usable name it becomes
            // "<name> copy", made unique.
            var copy = new Entity(ctx.NewId(), TypeClass,
                ((string?)a["name"])?.Trim() is { Length: > 0 } nm ? nm : Unique(ctx.Model, t.Name + " copy"), t.CloneAttrs(), t.PredefinedType);
            ctx.Add(copy);
            return new JsonObject { ["id"] = copy.Id };
        });

        r.Command("setSunshadeType", "Change type", (ctx, a) => {
            var t = RequireType(ctx.Model, (string?)a["typeId"]);
            // Each picked shade takes the type; a shade named after its old type takes the new one's name.
            var kind = new ShadeSpec(t.Attrs["spec"] as JsonObject).Kind;
            foreach (var id in Ids(a)) {
                var o = ctx.Model.Get(id);
                if (o == null || o.Class != Class) throw new CommandException("Only a sunshade takes a sunshade type.");
                var shade = o;
                // This is read before Relate, so the comparison is made against the shade's
                // previous type.
                var carryName = shade.Name == TypeOf(ctx.Model, shade)?.Name;
                ctx.Relate("IfcRelDefinesByType", t.Id, shade.Id);
                var attrs = shade.CloneAttrs();
                // The ObjectType follows the type's kind, and the shade's own projection gives
                // way to the type's.
                if (kind.ObjectType != null) attrs["objectType"] = kind.ObjectType; else attrs.Remove("objectType");
                // With the shade's own projection removed, the type's projection applies.
                attrs.Remove("projection");
                ctx.Replace(shade.With(carryName ? t.Name : shade.Name, attrs, kind.Predefined));
            }
            return null;
        });

        r.Command("addSunshade", "Sunshade", (ctx, a) => {
            // TypeFor resolves the type from typeId, kind or style, whichever the call supplies.
            var type = TypeFor(ctx, (string?)a["typeId"], (string?)a["kind"], (string?)a["style"]);
            var attrs = new JsonObject();
            Entity storey;
            if ((string?)a["hostId"] is { } hostId) {
                // HOSTED: on a door or a window, on the storey of the wall it is in.
                var host = ctx.Model.Get(hostId);
                if (host is not { Class: "IfcWindow" or "IfcDoor" }) throw new CommandException("A sunshade goes on a door or a window.");
                var opening = host;
                // The chain runs opening, wall, then storey. A missing link at any step gives the
                // same error.
                var wall = Openings.OpeningOf(ctx.Model, opening.Id) is { } op ? Openings.WallOf(ctx.Model, op.Id) : null;
                storey = (wall == null ? null : Spatial.StoreyOf(ctx.Model, wall.Id))
                    ?? throw new CommandException("The window is in no wall.");
                attrs["host"] = opening.Id;
            } else if ((string?)a["wallId"] is { } wid) {
                // ALONG A WALL: a point on the wall at each end, stored as where each falls
                // along it, held within the wall's length.
                var wall = Spatial.Require(ctx.Model, wid, "IfcWall");
                storey = Spatial.StoreyOf(ctx.Model, wall.Id) ?? throw new CommandException("The wall stands on no storey.");
                var a1 = Openings.AlongOf(wall, Point(a, "x1", "y1"));
                var a2 = Openings.AlongOf(wall, Point(a, "x2", "y2"));
                var curve = PathCurve.Of(wall);
                // Both positions are clamped to the wall's length before the gap is measured. With
                // a1 = -0.3, a2 = 2.0 and length 5, lo is 0 and hi is 2.0. Two points past the
                // same end clamp to one value and are refused.
                var hi = Math.Clamp(Math.Max(a1, a2), 0, curve.Length);
                var lo = Math.Clamp(Math.Min(a1, a2), 0, curve.Length);
                if (hi - lo < 0.1) throw new CommandException("A sunshade along a wall is 100 mm long at least: two points on the wall, apart.");
                // Positions along the wall are kept to four decimals, a tenth of a millimetre.
                attrs["wall"] = wall.Id; attrs["from"] = Math.Round(lo, 4); attrs["to"] = Math.Round(hi, 4);
                if (Number(a["z"]) is { } z) attrs["z"] = z;
            } else if (WallUnder(ctx.Model, (string?)a["storeyId"], Point(a, "x1", "y1"), Point(a, "x2", "y2")) is { } under) {
                // A line drawn over a wall: the shade runs along that wall.
                storey = Spatial.StoreyOf(ctx.Model, under.Id)!;
                var a1 = Openings.AlongOf(under, Point(a, "x1", "y1"));
                var a2 = Openings.AlongOf(under, Point(a, "x2", "y2"));
                if (Math.Abs(a2 - a1) < 0.1) throw new CommandException("A sunshade along a wall is 100 mm long at least: two points on the wall, apart.");
                attrs["wall"] = under.Id; attrs["from"] = Math.Round(Math.Min(a1, a2), 4); attrs["to"] = Math.Round(Math.Max(a1, a2), 4);
                if (Number(a["z"]) is { } z) attrs["z"] = z;
            } else {
                // ALONG A LINE: two sketch points, the run of the device.
                storey = Spatial.Require(ctx.Model, (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id, "IfcBuildingStorey");
                var p1 = Point(a, "x1", "y1");
                var p2 = Point(a, "x2", "y2");
                if ((p2 - p1).Length < 0.1) throw new CommandException("A sunshade is 100 mm long at least: two points apart.");
                // Free-line ends are kept to five decimals.
                attrs["start"] = new JsonArray { Math.Round(p1.X, 5), Math.Round(p1.Y, 5) };
                attrs["end"] = new JsonArray { Math.Round(p2.X, 5), Math.Round(p2.Y, 5) };
                if (Number(a["z"]) is { } z) attrs["z"] = z;
            }
            // flip is stored only when true. False or a missing value leaves the key off.
            if (a["flip"] is JsonValue f && f.TryGetValue<bool>(out var flip) && flip) attrs["flip"] = true;
            return new JsonObject { ["id"] = Add(ctx, storey, type, attrs).Id };
        });

        r.Command("updateSunshade", "Change sunshade", (ctx, a) => {
            // The id must name an entity of the sunshade class. A missing id is looked up as "".
            var shade = ctx.Model.Get((string?)a["id"] ?? "") is { Class: Class } s ? s : throw new CommandException("Pick a sunshade.");
            var attrs = shade.CloneAttrs();
            foreach (var key in (string[])["start", "end"]) {
                if (TryPoint(a[key]) is { } v) attrs[key] = new JsonArray { Math.Round(v.X, 5), Math.Round(v.Y, 5) };
            }
            foreach (var key in (string[])["from", "to"]) {
                if (Number(a[key]) is { } v) attrs[key] = Math.Round(v, 4);
            }
            // An absent key leaves projection alone. A present value that Number can't read
            // removes the shade's own projection, and a number must lie in 0.05 to 8, so 0.04 is
            // refused and 0.5 is stored.
            if (a.ContainsKey("projection")) {
                if (Number(a["projection"]) is { } p) attrs["projection"] = p >= 0.05 && p <= 8 ? p
                    : throw new CommandException("A projection runs from 50 mm to 8 m.");
                else attrs.Remove("projection");
            }
            // The check runs on the merged attributes, so moving one end is tested against the
            // other end as stored.
            if (TryPoint(attrs["start"]) is { } a1 && TryPoint(attrs["end"]) is { } a2 && (a2 - a1).Length < 0.1) {
                throw new CommandException("A sunshade is 100 mm long at least.");
            }
            // Missing from or to read as 0. The 1e-6 margin lets a value rounded to four decimals
            // still sit at the wall's end.
            if (attrs["wall"] != null && ctx.Model.Get((string?)attrs["wall"] ?? "") is { } host) {
                // A run along a wall stays within the wall's length.
                var len = PathCurve.Of(host).Length;
                double lo = Number(attrs["from"]) ?? 0, hi = Number(attrs["to"]) ?? 0;
                if (lo < -1e-6 || hi > len + 1e-6 || Math.Abs(hi - lo) < 0.1)
                    throw new CommandException("A sunshade along a wall stays on it, 100 mm long at least.");
            }
            ctx.Replace(shade.With(attrs: attrs));
            return null;
        });

        // The noon shade is read, never stored; a full shade at noon sets each shade's own
        // projection deep enough for it.
        r.Query("noonShade", (q, a) => {
            // The coverage is computed from the model on each call and is not written back.
            var shade = q.Model.Get((string?)a["id"] ?? "") is { Class: Class } s ? s : throw new CommandException("Pick a sunshade.");
            return NoonShade(q.Model, shade);
        });
        r.Command("shadeAtNoon", "Full shade at noon", (ctx, a) => {
            var results = new JsonArray();
            foreach (var id in Ids(a)) {
                var s = ctx.Model.Get(id) is { Class: Class } o ? o : throw new CommandException("Pick a sunshade.");
                var coverage = NoonShade(ctx.Model, s);
                var depth = Number(coverage["depth"]) ?? 0;
                var attrs = s.CloneAttrs();
                // The depth is rounded up to whole centimetres, at least 50 mm. Depth 0.423 gives
                // 43 cm, so 0.43. Depth 0.42 gives 0.42, because the 1e-9 keeps float noise just
                // above 42 from rounding up to 43. Depth 0.01 gives 0.05. A depth of 0 or less
                // leaves the projection as it was.
                if (depth > 0) attrs["projection"] = Math.Max(0.05, Math.Ceiling(depth * 100 - 1e-9) / 100); // centimetres, up
                ctx.Replace(s.With(attrs: attrs));
                // Each result carries its shade's id so the caller can match it to the picked
                // shades.
                coverage["id"] = id;
                results.Add(coverage);
            }
            return new JsonObject { ["results"] = results };
        });

        // Styles: saved to, renamed in and deleted from the project's style library.
        r.Command("saveSunshadeStyle", "Save sunshade style", (ctx, a) => {
            var type = RequireType(ctx.Model, (string?)a["typeId"]);
            var spec = type.Attrs["spec"] as JsonObject
                ?? throw new CommandException("The type has no spec.");
            // The style name defaults to the type's name. A null styleId is passed through to
            // ProjectStyles.Save.
            return new JsonObject { ["styleId"] = ProjectStyles.Save(ctx, StylesKey, (string?)a["name"] ?? type.Name, (string?)a["styleId"], spec, "sunshade") };
        });
        r.Command("renameSunshadeStyle", "Rename sunshade style", (ctx, a) => {
            ProjectStyles.Rename(ctx, StylesKey, (string?)a["styleId"] ?? "", (string?)a["name"] ?? "", "sunshade");
            return null;
        });
        r.Command("deleteSunshadeStyle", "Delete sunshade style", (ctx, a) => {
            ProjectStyles.Delete(ctx, StylesKey, (string?)a["styleId"] ?? "", "sunshade");
            return null;
        });

        // A preview of a spec: only the kind's own parameters are taken from it.
        r.Query("sunshadePreview", (_, a) => {
            var spec = a["spec"] as JsonObject;
            var kind = (string?)a["kind"] ?? (string?)spec?["kind"];
            // An unknown or missing kind previews as the first kind.
            var k = Find(kind) ?? Kinds[0];
            var p = (JsonObject?)spec?.DeepClone();
            p?.Remove("kind");
            var vals = NewSpec(k);
            // "kind" is dropped first. Then only keys that are parameters of the chosen kind
            // overwrite its defaults, and any other key is ignored.
            if (p != null) foreach (var (key, v) in p) if (k.Params.Any(q => q.Key == key)) vals[key] = v?.DeepClone();
            // length and height may be null when not given.
            return Preview(new ShadeSpec(vals), Number(a["length"]), Number(a["height"]));
        });
    }
}
