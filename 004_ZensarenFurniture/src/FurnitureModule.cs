/*
 * Registers a furniture element class and its type class with the platform, along with catalogues,
 * schedule and placement services, commands and queries. A type holds the whole design as a "spec"
 * JSON object. Each placed piece keeps only where it stands (position, rotation, optional offset,
 * mirror and kitchen length) and is tied to its type by an IfcRelDefinesByType relation, so its
 * shape and objectType tag come from the type. Geometry rebuilds a Builder from the type's spec
 * and the piece's attrs, then merges its solids into one part per material role. The helpers near
 * the end find the nearest straight wall face on a storey, set a footprint's back against it, and
 * slide it off other walls, or place a kitchen run or chairs around a table.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Furniture;

public sealed class FurnitureModule : IZensarenModule
{
    /// <summary>
    /// Pieces are created with this class. SetExportAs also compares against it: it writes
    /// "exportAs" only when the spec's IFC class differs from this one.
    /// </summary>
    public const string Class = "IfcFurniture";
    /// <summary>
    /// Types carry no fields of their own. Their whole design sits in attrs["spec"], and every
    /// command below reads a piece's shape from its related type rather than from the piece.
    /// </summary>
    public const string TypeClass = "IfcFurnitureType";

    public string Id => "furniture";
    public string Name => "Furniture";

    public void Register(IModuleRegistry r)
    {
        UserModels.Register(r);
        // The length field's 0.6 and 12 match the limits the commands use: Add stores a kitchen
        // length only from 0.6 up, and the kitchen and fitKitchen commands cap it at 12.
        r.Class(new ClassDescriptor(Class, "Furniture", new[]
        {
            new FieldDescriptor("rotation", "Rotation (°)", "number"),
            new FieldDescriptor("offset", "Above the floor", "length"),
            new FieldDescriptor("mirror", "Mirrored", "bool"),
            new FieldDescriptor("length", "Length (a kitchen)", "length", 0.6, 12),
        }, Color: "#b98b5a"));
        r.Class(new ClassDescriptor(TypeClass, "Furniture type", Array.Empty<FieldDescriptor>(), "#b98b5a", "type"));
        // The geometry callback discards its third argument; Geometry needs only the entity and
        // the model view.
        r.Geometry(Class, (e, m, _) => Geometry(e, m));

        r.Catalog("kinds", FurnitureKinds.Catalog());
        r.Catalog("kitchenLayouts", KitchenLayouts.Catalog());
        r.Catalog("kitchenUnits", KitchenUnits.Catalog());
        r.Catalog("casework", Casework.Catalog());
        r.Catalog("models", FurnitureModels.Catalog());

        r.Service<IElementPlacement>(new FurniturePlacement());
        r.Service<IElementFrames>(new FurnitureFrames());
        r.Service<IIfcNetwork>(new SanitaryNetwork());
        r.Service<IScheduleSource>(new FurnitureSchedule());
        FurnitureSchedule.RegisterTemplate(r);
        r.Service<IScheduleSource>(new FurnitureByRoom());
        r.Service<IScheduleSource>(new KitchenUnitsSchedule());
        r.Service<IScheduleSource>(new CutListSchedule());

        // Resolves the kind, optionally merges a kitchen layout or casework preset under the
        // caller's spec, and returns the new type's id.
        r.Command("createType", "New furniture type", (ctx, a) =>
        {
            UserModels.EnsureAll(ctx.Model);
            var kind = FurnitureKinds.Find(a["kind"]?.GetValue<string>())
                ?? throw new CommandException("A piece of furniture is one of "
                    + string.Join(", ", FurnitureKinds.All.Select(k => k.Key)) + ".");
            // The caller's partial spec; null leaves every value to the kind's defaults.
            JsonObject? given = a["spec"] as JsonObject;
            if (kind.Key == "kitchen")
            {
                var layout = a["layout"]?.GetValue<string>();
                if (layout != null)
                {
                    // Only a kitchen reads "layout", and an unknown layout is rejected before any
                    // preset is built.
                    if (!KitchenLayouts.Keys.Contains(layout))
                        throw new CommandException("A kitchen's layout is one of " + string.Join(", ", KitchenLayouts.Keys) + ".");
                    var merged = KitchenLayouts.Preset(layout);
                    // The caller's keys overwrite the preset's. Each node is deep-cloned because a
                    // JsonNode already held by the argument object cannot be attached to a second
                    // parent.
                    if (given != null) foreach (var (key, node) in given) merged[key] = node?.DeepClone();
                    given = merged;
                }
            }
            if (kind.Key == "casework")
            {
                var preset = a["preset"]?.GetValue<string>();
                if (preset != null)
                {
                    // Unlike the layout, the preset name is not checked against a key list here;
                    // it goes to Casework.Preset as given.
                    var merged = Casework.Preset(preset);
                    if (given != null) foreach (var (key, node) in given) merged[key] = node?.DeepClone();
                    given = merged;
                }
            }
            // A null or blank name makes CreateType fall back to DefaultName.
            return new JsonObject { ["id"] = CreateType(ctx, kind, a["name"]?.GetValue<string>(), given).Id };
        });

        // Merges a spec patch into a copy of the type's spec and replaces the type. When the old
        // kind retypes, it also rewrites the predefined type and objectType tag of every related
        // piece. Pieces that still carry the old type name follow a rename.
        r.Command("updateType", "Change furniture type", (ctx, a) =>
        {
            UserModels.EnsureAll(ctx.Model);
            var type = RequireType(ctx.Model, a["id"]?.GetValue<string>()!);
            // The stored spec is deep-cloned so the merge never edits the model's own object. A
            // type without a spec object starts from the first kind's new spec.
            var spec = (type.Attrs["spec"] as JsonObject)?.DeepClone() as JsonObject ?? FurnitureKinds.NewSpec(FurnitureKinds.All[0]);
            // The kind is read before the merge: Merge and Retypes both need the kind the type
            // had, not the one the patch may set.
            var before = new Spec(spec).Kind;
            if (a["spec"] is JsonObject patch) FurnitureKinds.Merge(spec, patch, before);
            EnsureMaterials(ctx, spec);
            var attrs = type.CloneAttrs();
            attrs["spec"] = spec;
            var name = a["name"]?.GetValue<string>()?.Trim();
            // An empty or whitespace-only name keeps the current one.
            name = name is { Length: > 0 } ? name : type.Name;
            var ifc = FurnitureKinds.IfcOf(new Spec(spec));
            var retype = FurnitureKinds.Retypes(before);
            // retyped is true only when retyping is allowed and the predefined type actually
            // changes.
            var retyped = retype && ifc.Type != type.PredefinedType;
            ctx.Replace(type.With(name, attrs, retype ? ifc.Type : null));
            // ToList takes a snapshot first, because ctx.Replace changes the model while the
            // related pieces are walked.
            if (retype)
                foreach (var rel in ctx.Model.RelatedOf(type.Id, "IfcRelDefinesByType").ToList())
                {
                    var at = rel.CloneAttrs();
                    var was = (string?)at["objectType"];
                    if (ifc.Label != null) at["objectType"] = ifc.Label; else at.Remove("objectType");
                    // A piece is rewritten only when its predefined type changes or its old tag
                    // differs from the new label. Pieces already up to date are left alone.
                    if (retyped || was != ifc.Label) ctx.Replace(rel.With(attrs: at, predefinedType: ifc.Type));
                }
            // Only related pieces whose name still equals the old type name are renamed. A piece
            // given its own name keeps it.
            if (name != type.Name)
                foreach (var rel in ctx.Model.RelatedOf(type.Id, "IfcRelDefinesByType").Where(x => x.Name == type.Name).ToList())
                    ctx.Replace(rel.With(name));
            return null;
        });

        // Copies the attrs and predefined type under a new id. No relations are copied, so
        // existing pieces stay on the original. A blank name becomes "<name> copy", made unique
        // case-insensitively.
        r.Command("duplicateType", "Duplicate furniture type", (ctx, a) =>
        {
            var type = RequireType(ctx.Model, a["id"]?.GetValue<string>()!);
            var name = a["name"]?.GetValue<string>()?.Trim();
            name = name is { Length: > 0 } ? name : Unique(ctx.Model, type.Name + " copy");
            var copy = new Entity(ctx.NewId(), TypeClass, name, type.CloneAttrs(), type.PredefinedType);
            ctx.Add(copy);
            return new JsonObject { ["id"] = copy.Id };
        });

        r.Query("libraryItem", (q, a) => LibraryItems.Of(q.Model, RequireType(q.Model, a["typeId"]?.GetValue<string>()!)));
        r.Command("insertFromLibrary", "Insert from my furniture", (ctx, a) =>
        {
            var item = a["item"] as JsonObject ?? throw new CommandException("Which library item?");
            var (type, reused) = LibraryItems.Insert(ctx, item);
            return new JsonObject { ["id"] = type.Id, ["reused"] = reused };
        });

        // Places one piece on the given storey, or on the first storey when none is given. The
        // type comes from typeId, else from the kind.
        r.Command("place", "Furniture", (ctx, a) =>
        {
            var storey = Spatial.Require(ctx.Model, a["storeyId"]?.GetValue<string>()
                ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id, "IfcBuildingStorey");
            var type = TypeFor(ctx, a["typeId"]?.GetValue<string>(), a["kind"]?.GetValue<string>());
            var spec = new Spec(type.Attrs["spec"] as JsonObject);
            var at = Args.Point(a, "x", "y");
            // Rotation defaults to 0 when absent.
            var rotation = Json.Number(a["rotation"]) ?? 0;
            var length = Json.Number(a["length"]);
            // The spot is measured on the same footprint the piece will be built with.
            var (w, d) = FurnitureBodies.Footprint(spec, length);
            // "against" is true unless the argument is a boolean false. A missing value or a
            // non-boolean one both snap.
            var against = a["against"] is JsonValue v && v.TryGetValue<bool>(out var on) ? on : true;
            // A model piece whose model is not marked Against never snaps, whatever the caller
            // asked.
            if (spec.Kind.Key == "model" && !FurnitureModels.Of(spec).Against) against = false;
            // When a wall face is found, its position and rotation replace the given ones. The
            // response's "against" reports whether that happened.
            var hug = against ? Against(ctx.Model, storey.Id, at, w, d) : null;
            if (hug is { } h)
            { at = h.At; rotation = h.Rotation; }
            return new JsonObject { ["id"] = Add(ctx, storey, type, at, rotation,
                Json.Number(a["offset"]) ?? 0, length), ["against"] = hug.HasValue };
        });

        // Draws a kitchen run between two points. It is backed by a near, parallel wall when there
        // is one; otherwise the drawn line stands in for the wall face.
        r.Command("kitchen", "Kitchen", (ctx, a) =>
        {
            var storey = Spatial.Require(ctx.Model, a["storeyId"]?.GetValue<string>()
                ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id, "IfcBuildingStorey");
            var type = TypeFor(ctx, a["typeId"]?.GetValue<string>(), "kitchen");
            var spec = new Spec(type.Attrs["spec"] as JsonObject);
            if (spec.Kind.Key != "kitchen") throw new CommandException("A kitchen is drawn with a kitchen type.");
            var p1 = Args.Point(a, "x1", "y1");
            var p2 = Args.Point(a, "x2", "y2");
            // Coordinates are in metres, so 0.6 is the 600 mm the message names.
            if ((p2 - p1).Length < 0.6) throw new CommandException("A kitchen is at least 600 mm long.");

            // The wall it is drawn along backs it.
            var (at, rotation, wall) = AlongWall(ctx.Model, storey.Id, p1, p2, KitchenLayouts.Depth(spec));
            var layout = KitchenLayouts.Of(spec);
            // A kitchen with a corner or a second run is moved up to the crossing wall it nearly meets.
            if (layout is "l-shaped" or "peninsula" or "u-shaped" or "galley")
                at = TuckInto(ctx.Model, storey.Id, spec, at, rotation,
                    Math.Round(Math.Min(12, wall), 4));
            // The length is capped at 12 and rounded to four decimals: the same value TuckInto
            // used to place the run's ends. For example, a 13.2 m stroke gives 12.
            var id = Add(ctx, storey, type, at, rotation, 0, Math.Round(Math.Min(12, wall), 4));
            return new JsonObject { ["id"] = id };
        });

        r.Command("chairsAround", "Chairs round a table", (ctx, a) =>
        {
            // A missing tableId becomes "", which no entity has, so the command fails with "Pick a
            // table."
            var table = ctx.Model.Get(a["tableId"]?.GetValue<string>() ?? "") is { } t && t.Class == Class
                ? t : throw new CommandException("Pick a table.");
            var ts = new Spec(TypeOf(ctx.Model, table)?.Attrs["spec"] as JsonObject);
            // Only a table or a desk takes chairs; any other piece is rejected even if it is
            // furniture.
            if (ts.Kind.Key is not ("table" or "desk")) throw new CommandException("Chairs go round a table.");
            var type = TypeFor(ctx, a["typeId"]?.GetValue<string>(), "chair");
            var chair = new Spec(type.Attrs["spec"] as JsonObject);
            var storey = Spatial.StoreyOf(ctx.Model, table.Id)
                ?? throw new CommandException("The table stands on no storey.");
            // A missing spacing, or one under 0.4, becomes 0.6.
            var spacing = Json.Number(a["spacing"]) is { } s && s >= 0.4 ? s : 0.6;
            var ids = new JsonArray();
            foreach (var (at, rotation) in ChairsAround(table, ts, chair, spacing))
                ids.Add(Add(ctx, storey, type, at, rotation, table.Num("offset"), null));
            return new JsonObject { ["ids"] = ids };
        });

        // Moves each selected piece to another type. The objectType tag and exportAs are
        // recomputed from the new spec, and the piece's name follows the type only if it still
        // carried the old type's name.
        r.Command("setType", "Change type", (ctx, a) =>
        {
            var type = RequireType(ctx.Model, a["typeId"]?.GetValue<string>()!);
            foreach (var id in Args.Ids(a))
            {
                // A missing entity and a non-furniture entity both raise the same error. Pieces
                // already changed earlier in the loop stay changed in ctx.
                var e = ctx.Model.Get(id)
                    ?? throw new CommandException("Only furniture takes a furniture type.");
                if (e.Class != Class)
                    throw new CommandException("Only furniture takes a furniture type.");
                var oldType = TypeOf(ctx.Model, e);
                ctx.Relate("IfcRelDefinesByType", type.Id, e.Id);
                var attrs = e.CloneAttrs();
                var spec = new Spec(type.Attrs["spec"] as JsonObject);
                var (ifc, tag) = FurnitureKinds.IfcOf(spec);
                if (tag != null) attrs["objectType"] = tag; else attrs.Remove("objectType");
                SetExportAs(attrs, spec);
                // A stored length means something only to a kitchen, so it is dropped when the new
                // type is anything else.
                if (spec.Kind.Key != "kitchen") attrs.Remove("length");
                ctx.Replace(e.With(oldType != null && e.Name == oldType.Name ? type.Name : null, attrs,
                    predefinedType: ifc));
            }
            return null;
        });

        // Sets each kitchen's length to the length its type's units need, capped at 12. Unlike
        // Add, no 0.6 minimum is applied here.
        r.Command("fitKitchen", "Fit to units", (ctx, a) =>
        {
            foreach (var id in Args.Ids(a))
            {
                var e = ctx.Model.Get(id)
                    ?? throw new CommandException("Only a kitchen fits to its units.");
                if (e.Class != Class)
                    throw new CommandException("Only a kitchen fits to its units.");
                var spec = new Spec(TypeOf(ctx.Model, e)?.Attrs["spec"] as JsonObject);
                // The type must be a kitchen and must list at least one unit; otherwise
                // RequiredLength has nothing to measure.
                if (spec.Kind.Key != "kitchen" || spec.List("units") is not { Count: > 0 })
                    throw new CommandException("The kitchen's type has no units of its own: add them in Furniture types.");
                var attrs = e.CloneAttrs();
                attrs["length"] = Math.Min(12, KitchenUnits.RequiredLength(spec));
                ctx.Replace(e.With(attrs: attrs));
            }
            return null;
        });

        // Toggles "mirror". Geometry reads a missing key as unmirrored, so false is stored by
        // removing the key.
        r.Command("flip", "Flip", (ctx, a) =>
        {
            foreach (var id in Args.Ids(a))
            {
                var e = ctx.Model.Get(id)
                    ?? throw new CommandException("Only furniture flips here.");
                if (e.Class != Class)
                    throw new CommandException("Only furniture flips here.");
                var attrs = e.CloneAttrs();
                if (e.Bool("mirror")) attrs.Remove("mirror");
                else attrs["mirror"] = true;
                ctx.Replace(e.With(attrs: attrs));
            }
            return null;
        });

        // Builds a throwaway piece at the origin from a kind and a spec patch. It returns plan
        // lines, front faces, sizes, units, boards, carcasses, a shaded elevation and material
        // roles. No entity is added.
        r.Query("preview", (q, a) =>
        {
            var kind = FurnitureKinds.Find(a["kind"]?.GetValue<string>())
                ?? throw new CommandException("Which kind?");
            var spec = FurnitureKinds.NewSpec(kind);
            if (a["spec"] is JsonObject patch)
            {
                var copy = (JsonObject)patch.DeepClone();
                // "kind" is removed from the copy so a patch cannot change the kind named by the
                // argument.
                copy.Remove("kind");
                FurnitureKinds.Merge(spec, copy, kind);
            }
            var sp = new Spec(spec);
            UserModels.Ensure(q.Model, sp.Str("model"));
            // Origin, zero elevation and zero rotation. Only the spec's handedness mirrors the
            // preview.
            var b = new Builder(new Vec2(0, 0), 0, 0, FurnitureBodies.Handed(sp));
            var length = Json.Number(a["length"]);
            // A kitchen with units and no requested length is shown at least as long as its width,
            // and longer when the units need it. For example, W 2.4 and units needing 3.0 give
            // 3.0.
            if (length == null && sp.Kind.Key == "kitchen" && sp.List("units") is { Count: > 0 })
                length = Math.Max(sp.W, KitchenUnits.RequiredLength(sp));
            FurnitureBodies.Build(b, sp, length);
            PlanSymbol(q.Model, b, sp);
            // Each role's colour is its catalogue material's colour, else the role's default
            // colour.
            var colors = FurnitureKinds.RoleOrder.ToDictionary(role => role,
                role => Materials.Find(q.Model, sp.MaterialName(role))?.Str("color")
                    ?? FurnitureKinds.RoleDefaults[role].Colour);
            // A handed piece is drawn mirrored, so front spans are negated and swapped to keep x0
            // below x1. From 0.2 to 0.8 becomes x0 −0.8, x1 −0.2.
            var handed = FurnitureBodies.Handed(sp);
            return new JsonObject
            {
                ["plan"] = new JsonArray([.. b.Plan.Select(i => (JsonNode)new JsonObject
                {
                    ["kind"] = i.Kind, ["closed"] = i.Closed,
                    ["points"] = new JsonArray([.. i.Points.SelectMany(p => new JsonNode[] { R(p.X), R(p.Y) })])
                })]),
                ["front"] = new JsonArray([.. b.Front.OrderByDescending(f => f.Item6).Select(f => (JsonNode)new JsonObject
                {
                    ["role"] = f.Role, ["color"] = colors.GetValueOrDefault(f.Role, "#999999"),
                    ["x0"] = R(handed ? -f.To : f.From), ["x1"] = R(handed ? -f.From : f.To),
                    ["z0"] = R(f.Bottom), ["z1"] = R(f.Top),
                })]),
                ["width"] = FurnitureBodies.Footprint(sp, length).W,
                ["depth"] = FurnitureBodies.Footprint(sp, length).D,
                ["height"] = sp.H,
                ["units"] = new JsonArray([.. b.Units.Select(u => (JsonNode)new JsonObject
                {
                    ["line"] = u.Line, ["index"] = u.Index, ["type"] = u.Type, ["width"] = u.Width,
                    ["height"] = u.Height, ["detail"] = u.Detail, ["at"] = u.At,
                })]),
                ["unitsLength"] = sp.Kind.Key == "kitchen" && KitchenUnits.Has(sp)
                    ? KitchenUnits.RequiredLength(sp) : null,
                ["warnings"] = new JsonArray([.. b.Warnings.Select(w => (JsonNode)w)]),
                ["boards"] = new JsonArray([.. b.Boards.Select(x => (JsonNode)new JsonObject
                {
                    ["part"] = x.Part, ["carcass"] = x.Carcass, ["role"] = x.Role,
                    ["length"] = R(x.Length), ["width"] = R(x.Width), ["thickness"] = R(x.Thickness),
                    ["grain"] = x.Grain, ["front"] = x.Front,
                })]),
                ["carcasses"] = new JsonArray([.. b.Carcasses.Select(c => (JsonNode)new JsonObject
                {
                    ["index"] = c.Index, ["x0"] = R(c.X0), ["x1"] = R(c.X1),
                })]),
                ["elevation"] = Elevation(b, colors),
                ["roles"] = new JsonArray([.. FurnitureModels.RolesOf(sp).Select(x => (JsonNode)x)]),
            };
        });
    }

    /// <summary>
    /// Rounds to five decimals: 0.01 mm when values are metres.
    /// </summary>
    static double R(double v) => Math.Round(v, 5);

    /// <summary>The piece's faces seen from the front, farthest first: faces turned away from the
    /// viewer are dropped and every other face is shaded by how directly the light meets it.</summary>
    static JsonArray Elevation(Builder b, Dictionary<string, string> colors)
    {
        // One fixed light direction, normalised so the dot product below is a cosine.
        var light = new Vec3(-0.4, -0.75, 0.55).Normalized();
        var a = new JsonArray();
        // Faces are sorted by the sum of their three Y values, largest first. The viewer looks
        // from −Y, so far faces are emitted before near ones and nearer faces paint over them.
        foreach (var (role, p0, p1, p2) in b.Elevation.OrderByDescending(t => t.P0.Y + t.P1.Y + t.P2.Y))
        {
            var n = Vec3.Cross(p1 - p0, p2 - p0);
            // A normal with a positive Y points away from a viewer on the −Y side.
            if (n.Length < 1e-12 || n.Y > 0) continue; // no area, or hidden from the camera.
            // k runs from 0.62, for a face turned from the light or edge-on to it, up to 1.0, for
            // a face the light meets head-on.
            double k = 0.62 + 0.38 * Math.Max(0, Vec3.Dot(n.Normalized(), light));
            a.Add(new JsonObject
            {
                ["color"] = Shade(colors.GetValueOrDefault(role, "#999999"), k),
                ["points"] = new JsonArray { R(p0.X), R(p0.Z), R(p1.X), R(p1.Z), R(p2.X), R(p2.Z) },
            });
        }
        return a;
    }

    static string Shade(string hex, double k) => HexColor.Scale(hex, k);

    public static Entity? TypeOf(IModelView m, Entity e) => Types.Of(m, e, TypeClass);

    static Entity RequireType(IModelView m, string id)
    {
        // A null id becomes "" so the lookup fails into the error rather than throwing elsewhere.
        var t = m.Get(id ?? "");
        return t is { Class: TypeClass } ? t : throw new CommandException("There is no such furniture type.");
    }

    /// <summary>
    /// Gathers every type name into a case-insensitive set once per call. Names.Free then gets the
    /// set's Contains to test candidates.
    /// </summary>
    static string Unique(IModelView m, string name)
        => Names.Free(m.OfClass(TypeClass).Select(t => t.Name).ToHashSet(
            StringComparer.OrdinalIgnoreCase).Contains, name);

    static string Mm(double v) => Numbers.Mm(v);

    /// <summary>
    /// A type's default name: its kind or catalogue label with width × depth in millimetres.
    /// Kitchen names carry the layout label (omitted for one-wall) and the depth, never a width.
    /// </summary>
    static string DefaultName(Spec s) => s.Kind.Key switch
    {
        "bathAccessory" => $"{Sanitary.Item(s).Label} {Mm(s.W)} × {Mm(s.D)}",
        "model" => $"{FurnitureModels.Of(s).Name} {Mm(FurnitureModels.SizeOf(s, FurnitureModels.Of(s)).W)} × {Mm(FurnitureModels.SizeOf(s, FurnitureModels.Of(s)).D)}",
        "casework" => $"{Casework.Label(s)} {Mm(s.W)} × {Mm(s.D)}",
        "kitchen" => KitchenLayouts.Of(s) switch
        {
            "one-wall" => s.Kind.Label + ", depth " + Mm(s.D),
            var layout => $"{s.Kind.Label} {KitchenLayouts.Label(layout)}, depth {Mm(s.D)}",
        },
        _ => $"{s.Kind.Label} {Mm(s.W)} × {Mm(s.D)}",
    };

    /// <summary>Creates any catalogue material a piece needs, in the colour it defaults to.</summary>
    static void EnsureMaterials(IEdit edit, JsonObject spec)
    {
        // One material is ensured for each role the spec's piece uses, named by the spec and
        // coloured by the kind's default for that name.
        var s = new Spec(spec);
        foreach (var role in FurnitureModels.RolesOf(s))
        {
            var name = s.MaterialName(role);
            Materials.Ensure(edit, name, FurnitureKinds.ColorOf(name));
        }
    }

    /// <summary>Adds a new furniture type of a kind, with the given spec values.</summary>
    public static Entity CreateType(IEdit edit, FurnitureKind kind, string? name, JsonObject? given)
    {
        // The caller's object is cloned and left untouched. Its "kind" is removed so the kind
        // argument alone decides.
        var values = given?.DeepClone() as JsonObject;
        values?.Remove("kind");
        var full = FurnitureKinds.NewSpec(kind, values);
        // Materials are created before the type is added, so the type never names a material the
        // model lacks.
        EnsureMaterials(edit, full);
        var ifc = FurnitureKinds.IfcOf(new Spec(full));
        var type = new Entity(edit.NewId(), TypeClass,
            Unique(edit.Model, string.IsNullOrWhiteSpace(name) ? DefaultName(new Spec(full)) : name.Trim()),
            new JsonObject { ["spec"] = full }, ifc.Type);
        edit.Add(type);
        return type;
    }

    /// <summary>The type to put: the one asked for, or — by kind — the first already made or a new one.</summary>
    public static Entity TypeFor(IEdit edit, string? typeId, string? kind)
    {
        // An explicit typeId wins over any kind and must name an existing furniture type.
        if (typeId is not null) return RequireType(edit.Model, typeId);
        // With neither typeId nor kind, a sofa is used.
        var k = FurnitureKinds.Find(kind ?? "sofa")
            ?? throw new CommandException("A piece of furniture is one of "
                + string.Join(", ", FurnitureKinds.All.Select(x => x.Key)) + ".");
        // Reuses the first existing type of that kind whose spec stores an explicit "kind" key.
        // Types whose spec lacks the key are never reused. With no match, a type is created with
        // default values.
        return edit.Model.OfClass(TypeClass)
            .FirstOrDefault(t => new Spec(t.Attrs["spec"] as JsonObject).Kind.Key == k.Key
                && (t.Attrs["spec"] as JsonObject)?["kind"] != null)
            ?? CreateType(edit, k, null, null);
    }

    /// <summary>
    /// Creates one piece named after its type, contains it in the storey, relates it to the type,
    /// and returns its id. Later renames compare the piece's name with the type's.
    /// </summary>
    public static string Add(IEdit edit, Entity storey, Entity type, Vec2 at,
        double rotation, double offset, double? length)
    {
        var spec = new Spec(type.Attrs["spec"] as JsonObject);
        var kind = spec.Kind;
        var (ifc, tag) = FurnitureKinds.IfcOf(spec);
        var attrs = new JsonObject
        {
            ["at"] = new JsonArray { R(at.X), R(at.Y) },
            ["rotation"] = Math.Round((rotation % 360 + 360) % 360, 4),
        };
        // A zero offset, within 1e-9, is not stored at all.
        if (Math.Abs(offset) > 1e-9) attrs["offset"] = offset;
        // Length is kept only for a kitchen and only from 0.6 up. Otherwise the key is absent and
        // the body uses the spec's size.
        if (kind.Key == "kitchen" && length is { } l && l >= 0.6) attrs["length"] = l;
        if (tag != null) attrs["objectType"] = tag;
        SetExportAs(attrs, spec);
        var e = new Entity(edit.NewId(), Class, type.Name, attrs, ifc);
        edit.Add(e);
        // The piece is added before it is contained and related, since both calls take its id.
        Spatial.Contain(edit, storey.Id, e.Id);
        edit.Relate("IfcRelDefinesByType", type.Id, e.Id);
        return e.Id;
    }

    /// <summary>Remembers the class the type's IFC family names, when it is not the exporter's default.</summary>
    static void SetExportAs(JsonObject attrs, Spec spec)
    {
        // The key is removed when the class equals the default, so a retyped piece drops an
        // exportAs left over from its old type.
        var exportAs = FurnitureKinds.ClassOf(spec);
        if (exportAs != Class) attrs["exportAs"] = exportAs; else attrs.Remove("exportAs");
    }

    // ------------------------------------------------------------ the drawing

    /// <summary>The type's plan symbol, drawn in place of the piece's own symbol lines.</summary>
    static void PlanSymbol(IModelView m, Builder b, Spec spec)
    {
        // With no planSymbol key, or a key with no symbol definition, the builder's own plan lines
        // stay as built.
        var key = spec.Str("planSymbol");
        if (key is not { Length: > 0 } || Symbols.DefOf(m, key) is not { } def) return;
        var drawing = SymbolRender.Render(m, def,
            Symbols.Resolver(m, def, null, null, null, null), 0.001);
        // A piece drawn only overhead keeps its symbol overhead.
        bool overheadOnly = b.Plan.Any(p => p.Kind == "overhead")
            && b.Plan.All(p => p.Kind != "symbol");
        // Both the symbol and overhead lines go, so the rendered symbol fully replaces them.
        b.Plan.RemoveAll(p => p.Kind is "symbol" or "overhead");
        var kind = overheadOnly ? "overhead" : "symbol";
        foreach (var s in drawing.Strokes)
        {
            // Stroke coordinates are scaled by 0.001 before they enter the builder, matching the
            // scale passed to Render.
            var pts = s.Pts.Select(p => (p.X * 0.001, p.Y * 0.001)).ToArray();
            if (s.Closed) b.Loop(kind, pts); else b.Line(kind, pts);
        }
        // Fill regions are drawn only as their outline loops.
        foreach (var f in drawing.Fills)
            foreach (var loop in f.Loops) b.Loop(kind, loop.Select(p => (p.X * 0.001, p.Y * 0.001)));
    }

    // ------------------------------------------------------------ the volume

    public static ElementGeometry? Geometry(Entity e, IModelView m)
    {
        // A piece without a readable "at" point has no geometry.
        if (Args.TryPoint(e.Attrs["at"]) is not { } at) return null;
        var spec = new Spec(TypeOf(m, e)?.Attrs["spec"] as JsonObject);
        // The base height is the storey elevation plus the piece's offset. Mirroring is the
        // piece's flip XOR the spec's handedness, so flipping a handed piece draws it unhanded.
        var b0 = new Builder(at,
            Spatial.Elevation(m, e) + e.Num("offset"), e.Num("rotation"),
            e.Bool("mirror") ^ FurnitureBodies.Handed(spec));
        var length = e.NumOrNull("length");
        UserModels.Ensure(m, spec.Str("model"));
        FurnitureBodies.Build(b0, spec, length);
        PlanSymbol(m, b0, spec);

        var parts = new List<GeometryPart>();
        // Roles are visited in the kinds' fixed order, and a role with no solids gives no part.
        foreach (var role in FurnitureKinds.RoleOrder)
            if (b0.Solids.TryGetValue(role, out var s) && s.Count > 0)
            {
                // A role takes its catalogue material's colour, else the role's default.
                var mat = Materials.Find(m, spec.MaterialName(role));
                var color = mat?.Str("color") ?? FurnitureKinds.RoleDefaults[role].Colour;
                // The part name capitalises the role's first letter, so "carcass" gives "Carcass".
                // The tag is "furniture:" plus the role.
                parts.Add(new GeometryPart($"{char.ToUpperInvariant(role[0])}{role[1..]}", color, Combine(s), mat?.Id, "furniture:" + role));
            }
        // A body with no solids still returns its plan lines and the placement point, plus a
        // warning.
        if (parts.Count == 0) return new ElementGeometry([], b0.Plan, [at], ["The piece has no body."]);
        // Recomputed with the piece's stored length, so the outline matches the footprint used
        // when it was placed.
        var (w, d) = FurnitureBodies.Footprint(spec, length);
        // The placement point first, then the footprint's corners and the middles of its back and front.
        var outline = new[] { at, b0.Q(-w / 2, -d / 2), b0.Q(w / 2, -d / 2), b0.Q(w / 2, d / 2),
            b0.Q(-w / 2, d / 2), b0.Q(0, -d / 2), b0.Q(0, d / 2) };
        return new ElementGeometry(parts, b0.Plan, outline, b0.Warnings.Count > 0 ? b0.Warnings : null);
    }

    /// <summary>Several solids of one role as one: their vertices are collected together and the
    /// faces reindexed.</summary>
    static Solid Combine(IReadOnlyList<Solid> solids)
    {
        // A single solid is returned unchanged; only several are merged.
        if (solids.Count == 1) return solids[0];
        var verts = new List<Vec3>();
        var faces = new List<Face>();
        foreach (var s in solids)
        {
            // Each solid's face indices are shifted by the vertices already gathered. If the first
            // solid has 8 vertices, the second's index 0 becomes 8.
            int at = verts.Count;
            verts.AddRange(s.Vertices);
            faces.AddRange(s.Faces.Select(f => f with
            {
                Outer = f.Outer.Select(i => i + at).ToArray(),
                Holes = f.Holes.Select(h => h.Select(i => i + at).ToArray()).ToArray(),
            }));
        }
        return new Solid(verts.ToArray(), faces.ToArray(), "furniture");
    }

    // ------------------------------------------------------------ against a surface

    /// <summary>A straight wall on a storey: its start, direction, normal, length and the span of its
    /// layers across it.</summary>
    readonly record struct WallFaces(string Id, Vec2 A, Vec2 U, Vec2 N, double Length, double Lo, double Hi)
    {
        /// <summary>
        /// The wall's outer rectangle, as used by the overlap and crossing-wall tests.
        /// </summary>
        public Vec2[] Corners =>
        [
            A + N * Lo,
            A + U * Length + N * Lo,
            A + U * Length + N * Hi,
            A + N * Hi,
        ];
    }

    static IEnumerable<WallFaces> WallsOn(IModelView m, string storeyId)
    {
        foreach (var w in m.OfClass("IfcWall"))
        {
            // Only walls on the given storey count. Arcs and walls shorter than 5 cm are skipped.
            if (Spatial.StoreyOf(m, w.Id)?.Id != storeyId) continue;
            if (PathCurve.Of(w).IsArc) continue;
            var a = Architecture.Walls.Start(w);
            var b = Architecture.Walls.End(w);
            var u = (b - a);
            double len = u.Length;
            if (len < 0.05) continue;
            // U is the unit direction from start to end, and N its perpendicular, so offsets
            // across the wall are measured along N.
            var U = (b - a) * (1 / len);
            var section = Architecture.Walls.Section(m, w);
            // A wall with no layers has no thickness to face, so it is skipped.
            if (section.Count == 0) continue;
            yield return new WallFaces(w.Id, a, U, U.Perp, len,
                section.Min(x => x.From), section.Max(x => x.To));
        }
    }

    /// <summary>
    /// Finds the wall face closest to p within reach. p must project onto the wall, or within 0.3 m
    /// past either end, and must lie outside the wall's thickness.
    /// </summary>
    static (WallFaces Wall, double Along, double Facing, Vec2 N, double Distance)?
        NearestFace(IEnumerable<WallFaces> walls, Vec2 p, double reach, Vec2? along = null)
    {
        (WallFaces Wall, double Along, double Facing, Vec2 N, double Distance)? best = null;
        foreach (var w in walls)
        {
            // With a direction given, only walls within 12° of parallel to it are kept. The cross
            // product of two unit vectors is the sine of their angle.
            if (along is { } dir && Math.Abs(Vec2.Cross(w.U, dir)) > Math.Sin(12 * Math.PI / 180)) continue;
            double along_ = Vec2.Dot(p - w.A, w.U);
            if (along_ < -0.30 || along_ > w.Length + 0.30) continue;
            double off = Vec2.Dot(p - w.A, w.N);
            double support, distance;
            Vec2 n;
            // Beyond Hi, the face is at Hi and looks along +N. Below Lo, it is at Lo and looks
            // along −N. A point inside the thickness matches no face.
            if (off > w.Hi) { support = w.Hi; n = w.N; distance = off - w.Hi; }
            else if (off < w.Lo) { support = w.Lo; n = -w.N; distance = w.Lo - off; }
            else continue;
            if (distance > reach) continue;
            // Only a strictly nearer face replaces the best one, so on a tie the earlier wall
            // wins.
            if (best is var (_, _, _, _, d) && distance >= d) continue;
            best = (w, along_, support, n, distance);
        }
        return best;
    }

    /// <summary>
    /// Turns an outward direction into a rotation in degrees. (0, −1) gives 0, (1, 0) gives 90, (0,
    /// 1) gives 180.
    /// </summary>
    static double Facing(Vec2 @out) => Math.Atan2(@out.X, -@out.Y) * 180 / Math.PI;

    /// <summary>The spot and turn that set a footprint's back against the nearest wall face; null if
    /// nothing is near.</summary>
    public static (Vec2 At, double Rotation)? Against(
        IModelView m, string storeyId, Vec2 p, double w, double d)
    {
        var walls = WallsOn(m, storeyId).ToList();
        // The search reaches as far as the footprint's depth plus 0.4 m.
        if (NearestFace(walls, p, d + 0.4) is not var (wall, along, facing, n, _))
            return null;
        // The centre is clamped so the footprint stays within the wall's length. For example, a
        // wall 3 m long, w 1 and along 0.2 give 0.5. On a wall shorter than the piece, the piece
        // is centred.
        double c = wall.Length >= w
            ? Math.Clamp(along, w / 2, wall.Length - w / 2) : wall.Length / 2;
        // The back sits 2 mm off the face: face offset plus half the depth plus 0.002 along the
        // outward normal.
        var at = wall.A + wall.U * c + wall.N * facing + n * (d / 2 + 0.002);
        // The footprint is cleared only against the other walls; the wall it stands against is
        // excluded.
        return (Clear(walls.Where(x => x.Id != wall.Id), at, wall.U, n, w, d), Facing(n));
    }

    /// <summary>Moves a footprint along its wall, the shorter way, off any other wall it overlaps;
    /// at most three passes.</summary>
    static Vec2 Clear(IEnumerable<WallFaces> others, Vec2 c, Vec2 u, Vec2 @out, double w, double d)
    {
        // Each overlapping wall pushes the footprint along u to whichever side needs the shorter
        // move. At most three passes are made, and the result may still overlap after the third.
        var near = others.ToList();
        for (int pass = 0; pass < 3; pass++)
        {
            bool moved = false;
            foreach (var o in near)
            {
                // The footprint rectangle is rebuilt for every wall, since an earlier wall in the
                // pass may have moved c.
                Vec2[] A = [c - u * (w / 2) - @out * (d / 2), c + u * (w / 2) - @out * (d / 2),
                    c + u * (w / 2) + @out * (d / 2), c - u * (w / 2) + @out * (d / 2)];
                Vec2[] B = o.Corners;
                if (!Overlap(A, B)) continue;
                double onA = B.Min(q => Vec2.Dot(q - c, u));
                double onB = B.Max(q => Vec2.Dot(q - c, u));
                // toA puts the footprint's near edge 2 mm past the wall's far end; toB puts its
                // far edge 2 mm before the wall's near end. With c at 0, w 1 and the wall spanning
                // 0.3 to 0.5 along u, toA is 1.002 and toB is −0.202, so the move is −0.202.
                double toA = onB + w / 2 + 0.002, toB = onA - w / 2 - 0.002;
                c += u * (Math.Abs(toA) < Math.Abs(toB) ? toA : toB);
                moved = true;
            }
            // A pass that moved nothing ends the loop early.
            if (!moved) break;
        }
        return c;
    }

    /// <summary>
    /// A separating-axis test over every edge normal of both polygons, exact for convex shapes like
    /// these rectangles. Projections that only touch, within 1e-4, count as apart.
    /// </summary>
    static bool Overlap(Vec2[] a, Vec2[] b)
    {
        foreach (var poly in new[] { a, b })
            for (int i = 0; i < poly.Length; i++)
            {
                var edge = poly[(i + 1) % poly.Length] - poly[i];
                var ax = new Vec2(-edge.Y, edge.X).Normalized();
                double aMin = a.Min(p => Vec2.Dot(p, ax)), aMax = a.Max(p => Vec2.Dot(p, ax));
                double bMin = b.Min(p => Vec2.Dot(p, ax)), bMax = b.Max(p => Vec2.Dot(p, ax));
                if (aMax <= bMin + 1e-4 || bMax <= aMin + 1e-4) return false;
            }
        return true;
    }

    /// <summary>The centre, facing and length of a run drawn along a wall; with no wall near, the run
    /// stands behind the drawn line.</summary>
    static (Vec2 At, double Rotation, double Along) AlongWall(IModelView m, string storeyId,
        Vec2 p1, Vec2 p2, double depth)
    {
        var u = (p2 - p1).Normalized();
        var mid = (p1 + p2) * 0.5;
        var walls = WallsOn(m, storeyId).ToList();
        // Searches from the stroke's midpoint, reaching the depth plus 0.8 m, and only among walls
        // near-parallel to the stroke.
        if (NearestFace(walls, mid, depth + 0.8, u) is var (wall, _, facing, n, _))
        {
            // Both endpoints are projected onto the wall. The run is centred between them, and its
            // length is their distance along the wall, so a slanted stroke is measured along the
            // wall.
            double along1 = Vec2.Dot(p1 - wall.A, wall.U);
            double along2 = Vec2.Dot(p2 - wall.A, wall.U);
            double centre = (along1 + along2) / 2;
            var at = wall.A + wall.U * centre + wall.N * facing + n * (depth / 2 + 0.002);
            return (at, Facing(n), Math.Abs(along2 - along1));
        }
        // With no wall, the line acts as the face: the run sits half its depth to the right of
        // p1→p2 and faces that way. For p1→p2 along +x, it sits on the −y side with rotation 0.
        var back = new Vec2(u.Y, -u.X);
        var free = mid + back * (depth / 2);
        return (free, Facing(back), (p2 - p1).Length);
    }

    /// <summary>The centre moved along its own wall so the run's closed end meets a crossing wall it
    /// nearly reaches; unmoved when no such wall is near.</summary>
    static Vec2 TuckInto(IModelView m, string storeyId, Spec spec, Vec2 centre, double rotation, double length)
    {
        string layout = KitchenLayouts.Of(spec);
        double depth = KitchenLayouts.Depth(spec);
        double rad = rotation * Math.PI / 180;
        var axis = new Vec2(Math.Cos(rad), Math.Sin(rad));
        var across = new Vec2(-Math.Sin(rad), Math.Cos(rad));
        // Which end closes against a wall follows the side of the corner.
        bool steps = layout is "u-shaped" or "galley" or "l-shaped" or "peninsula"
            && spec.Str("corner") != "right";
        bool gap = layout is "u-shaped" or "galley" or "l-shaped" or "peninsula"
            && spec.Str("corner") == "right";
        double shift = 0;
        foreach (var w in WallsOn(m, storeyId))
        {
            // Only walls within 12° of perpendicular to the run's axis can close its end.
            if (Math.Abs(Vec2.Dot(w.U, axis)) > Math.Sin(12 * Math.PI / 180)) continue;
            var reach = w.Corners.Select(q => (Vec2.Dot(q - centre, axis), Vec2.Dot(q - centre, across))).ToList();
            // The wall must cross the run's depth band by at least 0.2 m to count.
            if (Math.Min(reach.Max(q => q.Item2), depth / 2) - Math.Max(reach.Min(q => q.Item2), -depth / 2) < 0.2) continue;
            double min = reach.Min(q => q.Item1), max = reach.Max(q => q.Item1);
            // Moves the negative end, at −length/2, onto the wall's far face when it is off by
            // more than 0.1 mm and at most 0.5 m. With length 3 and the face at −1.8, shift is
            // −0.3. A later wall overrides an earlier one.
            if (steps && Math.Abs(max + length / 2) is > 0.0001 and <= 0.5) shift = max + length / 2;
            else if (gap && Math.Abs(min - length / 2) is > 0.0001 and <= 0.5) shift = min - length / 2;
        }
        return centre + axis * shift;
    }

    /// <summary>The spots around a table, each a rotated point with the chair turned to face in.</summary>
    public static List<(Vec2 At, double Rotation)> ChairsAround(Entity table, Spec t, Spec chair, double spacing)
    {
        // Seats are computed in the table's own frame and turned into the plan by the table's
        // position and rotation.
        var centre = Args.PointOf(table.Attrs["at"]);
        double rot = table.Num("rotation");
        var cos = Math.Cos(rot * Math.PI / 180); var sin = Math.Sin(rot * Math.PI / 180);
        Vec2 P(double x, double y) => new(centre.X + cos * x - sin * y, centre.Y + sin * x + cos * y);
        var seats = new List<(Vec2, double)>();
        // The chair's depth sets how far seats stand out; every seat is then pulled 0.12 m in
        // toward the table.
        double gap = chair.D;
        if (t.Kind.Key == "table" && t.Str("shape") == "round")
        {
            // With W 1.2, spacing 0.6 and chair depth 0.5, the radius is 0.6 + 0.25 − 0.12 = 0.73,
            // and the count is floor(π·1.2/0.6) = 6. A round table always gets at least 2.
            double radius = t.W / 2 + gap / 2 - 0.12;
            int n = Math.Max(2, (int)Math.Floor(Math.PI * t.W / spacing));
            for (int i = 0; i < n; i++)
            {
                double a = -Math.PI / 2 + 2 * Math.PI * i / n;
                // The first seat is at −90°, on the −y side. Each seat faces the centre: at a = 0,
                // on the +x side, facing is −90, which Facing gives for an outward direction of
                // (−1, 0).
                double facing = Math.Atan2(-Math.Cos(a), Math.Sin(a)) * 180 / Math.PI;
                seats.Add((P(radius * Math.Cos(a), radius * Math.Sin(a)), facing + rot));
            }
            return seats;
        }
        double length = t.W, depth = t.D;
        // Seats per long side are floor((length − 0.1) / spacing), at least 1. For length 1.8 and
        // spacing 0.6 that is 2, a step of 0.9, at x = −0.45 and 0.45.
        int count = Math.Max(1, (int)Math.Floor((length - 0.1) / spacing));
        double step = length / count;
        bool desk = t.Kind.Key == "desk";
        for (int i = 0; i < count; i++)
        {
            double x = -length / 2 + step * (i + 0.5);
            // The −y side is always seated and turned 180° from the table; a desk gets only this
            // side.
            seats.Add((P(x, -depth / 2 - gap / 2 + 0.12), rot + 180));
            if (!desk) seats.Add((P(x, depth / 2 + gap / 2 - 0.12), rot));
        }
        // A table, not a desk, gets one chair at each end when its depth is at least the chair's
        // width plus 0.2.
        if (!desk && depth >= chair.W + 0.2)
        {
            seats.Add((P(length / 2 + gap / 2 - 0.12, 0), rot - 90));
            seats.Add((P(-length / 2 - gap / 2 + 0.12, 0), rot + 90));
        }
        return seats;
    }
}
