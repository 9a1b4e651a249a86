/*
 * Registers stair and ramp classes with the platform, their geometry and quantity builders, a
 * catalog of defaults, and the commands and queries that create, edit and inspect them. A type
 * keeps its whole StairSpec as JSON in a "spec" attribute, while an element keeps only per-stair
 * overrides and is linked to its type with IfcRelDefinesByType. Commands that change a stair's
 * shape then call StairBuilder.EnsureOpening so the opening in the slab follows the change.
 * Queries resolve a spec and a height through StairSolver or RampSolver and turn the result into
 * JSON with Describe or DescribeRamp. Types are found or made through RequireType, LibraryType and
 * DefaultType, which share CreateType and EnsureMaterials.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// <summary>
/// Stair commands. A stair type is a shape, a shape resolves to its flights, its landings and its
/// checks, and a stair opens the slab it crosses. Drawn in section and in plan.
/// </summary>
public static class StairsModule
{
    /// <summary>
    /// Runs once per registry. It declares the classes with their editable fields, then the hooks,
    /// services, catalog, commands and queries. The numbers after a field's kind bound its value,
    /// for example a stair width between 0.5 and 5.
    /// </summary>
    public static void Register(IModuleRegistry r)
    {
        // The type class has no editable fields of its own: everything about it sits in the "spec"
        // JSON written by CreateType and updateStairType.
        r.Class(new ClassDescriptor("IfcStairType", "Stair type", [], "#b9a68a", "type"));
        StairRuleSection.Register(r);
        r.Service<IRuleSection>(new Roofs.RoofRuleSection());

        // These fields are per-stair overrides. updateStair writes a key when a number is given
        // and removes it when the key is sent blank, and then the stair falls back to what its
        // type's spec says.
        r.Class(new ClassDescriptor("IfcStair", "Stair", [
            new FieldDescriptor("width", "Width", "length", 0.5, 5),
            new FieldDescriptor("baseOffset", "Base offset", "length", -5, 5),
            new FieldDescriptor("topOffset", "Top offset", "length", -5, 5),
            new FieldDescriptor("rise", "Rise (own)", "length", 0.05, 10),
            new FieldDescriptor("turn", "Turn", "choice", null, null, ["left", "right"]),
            new FieldDescriptor("risers", "Risers (fixed)", "number", 1, 60),
            new FieldDescriptor("riserHeight", "Riser (fixed)", "length", 0.1, 0.25),
            new FieldDescriptor("tread", "Tread (fixed)", "length", 0.2, 0.5),
            new FieldDescriptor("landing", "Landing (fixed)", "length", 0.3, 5),
            new FieldDescriptor("sweep", "Turns through (°)", "angle", 10, 1440),
            new FieldDescriptor("railingSides", "Railing", "choice", null, null, ["none", "left", "right", "both"]),
            new FieldDescriptor("rotation", "Rotation (°)", "angle", -360, 360),
            new FieldDescriptor("noOpening", "No opening in the floor above", "bool"),
        ], "#c9b79c", "element"));
        // The geometry hook ignores its third argument and builds from the entity and the model
        // alone.
        r.Geometry("IfcStair", (e, m, _) => StairBuilder.Geometry(e, m));
        r.Quantities("IfcStair", StairBuilder.Quantities);

        r.Class(new ClassDescriptor("IfcRampType", "Ramp type", [], "#b9a68a", "type"));

        r.Class(new ClassDescriptor("IfcRamp", "Ramp", [
            new FieldDescriptor("width", "Width", "length", 0.5, 5),
            new FieldDescriptor("baseOffset", "Base offset", "length", -5, 5),
            new FieldDescriptor("topOffset", "Top offset", "length", -5, 5),
            new FieldDescriptor("rise", "Rise (own)", "length", .01, 10),
            new FieldDescriptor("slope", "Slope (fixed)", "number", 0.005, 0.5),
            new FieldDescriptor("landing", "Landing (fixed)", "length", 0.3, 5),
            new FieldDescriptor("turn", "Turn", "choice", null, null, ["left", "right"]),
            new FieldDescriptor("railingSides", "Railing", "choice", null, null, ["none", "left", "right", "both"]),
            new FieldDescriptor("rotation", "Rotation (°)", "angle", -360, 360),
            new FieldDescriptor("noOpening", "No opening in the floor above", "bool"),
        ], "#c9b79c", "element"));
        // The ramp's geometry and quantities go through RampBuilder, which mirrors the stair's
        // hooks above.
        r.Geometry("IfcRamp", (e, m, _) => RampBuilder.Geometry(e, m));
        r.Quantities("IfcRamp", RampBuilder.Quantities);

        // Deletion and transform-follower services let the platform handle stairs when related
        // elements are deleted or moved.
        r.Service<IDeletion>(new StairDeletion());
        r.Service<ITransformFollowers>(new StairLinks());

        // The catalog gathers the default spec, four rule sets serialised through the
        // source-generated JSON context, every library entry as a key with the spec its factory
        // produces, and the plain option lists (constructions, shapes, turns, sides, railing
        // styles). Each library factory is called once, at registration.
        r.Catalog("stairDefaults", new JsonObject
        {
            ["spec"] = StairSpec.Default().ToJson(),
            ["rules"] = new JsonObject
            {
                ["residential"] = System.Text.Json.JsonSerializer.SerializeToNode(StairRules.Residential, ArchitectureCatalogJson.Default.StairRules),
                ["public"] = System.Text.Json.JsonSerializer.SerializeToNode(StairRules.Public, ArchitectureCatalogJson.Default.StairRules),
                ["entrance"] = System.Text.Json.JsonSerializer.SerializeToNode(StairRules.Entrance, ArchitectureCatalogJson.Default.StairRules),
                ["ramp"] = System.Text.Json.JsonSerializer.SerializeToNode(StairRules.Ramp, ArchitectureCatalogJson.Default.StairRules),
            },
            ["library"] = new JsonArray([.. StairSpec.Library.Select(x => (JsonNode)new JsonObject { ["key"] = x.Key, ["spec"] = x.Value().ToJson() })]),
            ["constructions"] = new JsonArray([.. StairSpec.Constructions.Select(x => (JsonNode)x)]),
            ["shapes"] = new JsonArray([.. StairSpec.Shapes.Select(x => (JsonNode)x)]),
            ["rampShapes"] = new JsonArray([.. StairSpec.RampShapes.Select(x => (JsonNode)x)]),
            ["ramp"] = StairSpec.Ramp().ToJson(),
            ["turns"] = new JsonArray([.. StairSpec.Turns.Select(x => (JsonNode)x)]),
            ["sides"] = new JsonArray([.. StairSpec.Sides.Select(x => (JsonNode)x)]),
            ["railingStyles"] = new JsonArray([.. StairSpec.RailingStyles.Select(x => (JsonNode)x)]),
        });


        // A spec that cannot be read fails before anything is added. The type arguments are read
        // against spec.TypeClass, so the same command makes a stair type or a ramp type depending
        // on the spec.
        r.Command("createStairType", "New stair type", (ctx, a) =>
        {
            var spec = StairSpec.From(a["spec"]) ?? throw new CommandException("The stair type's specification cannot be read.");
            var typeArgs = NewTypeArgs.Read(a, spec.TypeClass);
            return NewTypeArgs.Made(ctx, CreateType(ctx, spec), typeArgs);
        });

        // Calling this again with the same key returns the same type's id, because LibraryType
        // reuses a type already tagged with that key.
        r.Command("stairTypeFromLibrary", "Stair type from the library", (ctx, a) =>
            new JsonObject { ["id"] = LibraryType(ctx, (string?)a["key"]).Id });

        r.Command("updateStairType", "Change stair type", (ctx, a) =>
        {
            // The id must name an IfcStairType or IfcRampType, or the command fails.
            var t = RequireType(ctx.Model, (string)a["id"]!);
            var spec = StairSpec.From(a["spec"]) ?? throw new CommandException("The stair type's specification cannot be read.");
            // A type's entity class is fixed once made, so a spec whose TypeClass differs from the
            // existing type is refused rather than switching it between stair and ramp.
            if (spec.TypeClass != t.Class)
                throw new CommandException(spec.IsRamp
                    ? "A stair type cannot become a ramp: make a new ramp type."
                    : "A ramp type cannot become a stair: make a new stair type.");
            // The new spec's materials are added before the type points at them.
            EnsureMaterials(ctx, spec);

            // The old spec is read before it is overwritten. If it cannot be read, it counts as
            // having no rise, measured "below", so that its default base can still be computed.
            var before = StairSpec.From(t.Attrs["spec"]);
            // baseBefore and baseAfter are the default base offsets the old and the new spec would
            // give a stair. Their difference is how far dependent stairs have to move.
            var baseBefore = StairBuilder.DefaultBase(before?.Rise, before?.RiseFrom ?? "below");
            var baseAfter = StairBuilder.DefaultBase(spec.Rise, spec.RiseFrom);

            var attrs = t.CloneAttrs();
            attrs["spec"] = spec.ToJson();
            // The type's name and predefined type follow the spec, so renaming the spec renames
            // the type.
            ctx.Replace(t.With(name: spec.Name, attrs: attrs, predefinedType: spec.PredefinedType));

            // ToList takes a snapshot of the typed elements, so replacing entities inside the loop
            // does not disturb the enumeration.
            foreach (var use in ctx.Model.RelatedOf(t.Id, "IfcRelDefinesByType").ToList())
            {
                var ua = use.CloneAttrs();
                // Only stairs without their own rise move, and only when the default base really
                // changed (beyond 1e-12). The stair keeps its offset from the default: a base of
                // 0.2 with baseBefore 0 and baseAfter -0.5 becomes 0.2 - 0 - 0.5 = -0.3. If the
                // new spec has no rise, the base goes back to 0.
                if (use.NumOrNull("rise") is null && Math.Abs(baseBefore - baseAfter) > 1e-12)
                    ua["baseOffset"] = spec.Rise is null ? 0 : use.Num("baseOffset", 0) - baseBefore + baseAfter;
                // Every stair of the type takes the type's predefined type, sketched ones
                // included.
                var stair = use.With(attrs: ua, predefinedType: spec.PredefinedType);
                ctx.Replace(stair);
                // Each stair's opening is recomputed after it is replaced, since the new spec can
                // change its footprint and height.
                StairBuilder.EnsureOpening(ctx, stair);
            }
            return null;
        });

        r.Command("addStair", "Stair", (ctx, a) =>
        {
            // Without a storey id, the stair goes on the first storey listed. A project with no
            // storey fails here.
            var storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
                           ?? throw new CommandException("The project has no storey.");
            // An id that is given must name an IfcBuildingStorey.
            Spatial.Require(ctx.Model, storeyId, "IfcBuildingStorey");

            // The type comes from, in this order: an explicit typeId, a library key (made on first
            // use), or the default type (created if the project has none that qualifies).
            var type = (string?)a["typeId"] is { } typeId
                ? RequireType(ctx.Model, typeId)
                : (string?)a["library"] is { } key ? LibraryType(ctx, key) : DefaultType(ctx);
            var xy = Args.Point(a, "x", "y");
            // An explicit rotation wins. Otherwise a second point gives the heading from the foot,
            // in degrees: foot (0,0) and point (0,2) give atan2(2,0) = 90°. Without either, the
            // rotation is 0.
            var rotation = Zensaren.Model.Json.Number(a["rotation"]);
            if (rotation is null && a["x2"] is not null)
            {
                var pick = Args.Point(a, "x2", "y2");
                var track = pick - xy;
                // Two points closer than 1e-6 give no usable direction, so they are refused
                // instead of producing an arbitrary angle.
                if (track.Length < 1e-6)
                    throw new CommandException("The stair needs a direction: a second point away from its foot.");
                rotation = Math.Atan2(pick.Y - xy.Y, pick.X - xy.X) * 180 / Math.PI;
            }
            // Any turn other than "right" is stored as "left". The base and top offsets start at 0
            // and are overwritten below when given.
            var w = new JsonObject
            {
                ["at"] = new JsonArray { xy.X, xy.Y },
                ["rotation"] = rotation ?? 0,
                ["turn"] = (string?)a["turn"] == "right" ? "right" : "left",
                ["baseOffset"] = 0,
                ["topOffset"] = 0,
            };
            // Only the keys listed here that parse as numbers are copied. Anything else sent under
            // these names is dropped, and "topOffset" given here replaces the 0 set above.
            foreach (var name in new[] { "width", "risers", "riserHeight", "tread", "landing", "landingWidth", "landingRiser", "height", "rise", "topOffset", "sweep", "slope", "winders", "windersEnd", "treadsBetween" })
                if (Zensaren.Model.Json.Number(a[name]) is { } v) w[name] = v;
            // A top storey is checked to be a storey before its id is stored.
            if ((string?)a["topStoreyId"] is { } top)
            {
                var t = Spatial.Require(ctx.Model, top, "IfcBuildingStorey");
                w["topStoreyId"] = t.Id;
            }

            var spec = StairSpec.From(type.Attrs["spec"]) ?? StairSpec.Default();
            // The rise used for the default base is the stair's own rise when it is positive;
            // otherwise it is the spec's rise, which may be null.
            var rise = Zensaren.Model.Json.Number(a["rise"]) is { } own && own > 0 ? own : spec.Rise;
            // An explicit baseOffset always wins over the default computed from the rise and
            // spec.RiseFrom.
            w["baseOffset"] = Zensaren.Model.Json.Number(a["baseOffset"]) ?? StairBuilder.DefaultBase(rise, spec.RiseFrom);

            // spec.ElementClass decides the element class, so a ramp type produces an IfcRamp
            // through this same command.
            var ifc = new Entity(ctx.NewId(), spec.ElementClass, Name(ctx.Model, spec), w, spec.PredefinedType);
            ctx.Add(ifc);
            Spatial.Contain(ctx, storeyId, ifc.Id);
            ctx.Relate("IfcRelDefinesByType", type.Id, ifc.Id);
            // The opening is made last, once the stair is in its storey and linked to its type,
            // since StairBuilder reads both from the model.
            StairBuilder.EnsureOpening(ctx, ifc);
            return new JsonObject { ["id"] = ifc.Id };
        });

        // A sketched stair is first added at the origin with no rotation. WithSketch then moves it
        // to the foot and heading that the sketch gives.
        r.Command("addSketchStair", "Stair by sketch", (ctx, a) =>
        {
            var storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
                           ?? throw new CommandException("The project has no storey.");
            Spatial.Require(ctx.Model, storeyId, "IfcBuildingStorey");
            var type = (string?)a["typeId"] is { } typeId
                ? RequireType(ctx.Model, typeId)
                : (string?)a["library"] is { } key ? LibraryType(ctx, key) : DefaultType(ctx);
            var spec = StairSpec.From(type.Attrs["spec"]) ?? StairSpec.Default();
            // Sketches are solved only for stairs, so a ramp type is refused before anything is
            // added.
            if (spec.ElementClass != "IfcStair")
                throw new CommandException("A stair by sketch takes a stair type.");

            var w = new JsonObject { ["at"] = new JsonArray { 0, 0 }, ["rotation"] = 0,
                ["turn"] = "left", ["baseOffset"] = 0, ["topOffset"] = 0 };
            // Only height-related overrides are taken here. The sketch itself sets the outline
            // that width, tread and the like would otherwise control.
            foreach (var name in new[] { "height", "rise", "topOffset", "risers" })
                if (Zensaren.Model.Json.Number(a[name]) is { } v) w[name] = v;
            if ((string?)a["topStoreyId"] is { } top)
                w["topStoreyId"] = Spatial.Require(ctx.Model, top, "IfcBuildingStorey").Id;
            var rise = Zensaren.Model.Json.Number(a["rise"]) is { } own && own > 0 ? own : spec.Rise;
            w["baseOffset"] = Zensaren.Model.Json.Number(a["baseOffset"]) ?? StairBuilder.DefaultBase(rise, spec.RiseFrom);

            // The class is fixed to IfcStair and the predefined type to NOTDEFINED, matching what
            // WithSketch writes.
            var ifc = new Entity(ctx.NewId(), "IfcStair", Name(ctx.Model, spec), w, "NOTDEFINED");
            ctx.Add(ifc);
            Spatial.Contain(ctx, storeyId, ifc.Id);
            ctx.Relate("IfcRelDefinesByType", type.Id, ifc.Id);

            var sketch = SketchArg(a);
            // The stair is read back from the model after it is contained and typed, so that
            // WithSketch finds its storey and spec.
            var stair = WithSketch(ctx.Model, ctx.Model.Get(ifc.Id), sketch);
            ctx.Replace(stair);
            StairBuilder.EnsureOpening(ctx, stair);
            return new JsonObject { ["id"] = ifc.Id };
        });


        // Sending "sketch" explicitly as null turns the stair back into an ordinary one: the
        // sketch is removed and the type's predefined type restored. Any other call reads a new
        // sketch from the arguments.
        r.Command("updateStairSketch", "Change stair sketch", (ctx, a) =>
        {
            var stair = RequireStair(ctx.Model, (string)a["id"]!);
            if (stair.Class != "IfcStair")
                throw new CommandException("Only a stair is drawn by sketch.");
            // ContainsKey separates a sketch sent as null from one left out. A missing key falls
            // through to SketchArg, which reads the sides from the argument object itself.
            if (a.ContainsKey("sketch") && a["sketch"] is null)
            {
                var attrs = stair.CloneAttrs();
                attrs.Remove("sketch");
                var back = stair.With(attrs: attrs,
                    predefinedType: StairBuilder.SpecOf(ctx.Model, stair).PredefinedType);
                ctx.Replace(back);
                StairBuilder.EnsureOpening(ctx, back);
                return null;
            }
            // A new sketch moves the stair's foot and heading as well as its outline, so the
            // opening is recomputed afterwards.
            var moved = WithSketch(ctx.Model, stair, SketchArg(a));
            ctx.Replace(moved);
            StairBuilder.EnsureOpening(ctx, moved);
            return null;
        });

        // The sketch is stored in the stair's own coordinates. This query turns it back into world
        // coordinates using the stair's placement on its storey, and returns null when there is no
        // sketch or no storey.
        r.Query("stairSketch", (q, a) =>
        {
            var stair = RequireStair(q.Model, (string)a["id"]!);
            if (StairSketchData.From(stair.Attrs["sketch"]) is not { } world)
                return null;
            if (Spatial.StoreyOf(q.Model, stair.Id) is not { } storey)
                return null;
            var p = StairBuilder.PlacementOf(stair, storey);
            return StairSketch.ToWorld(world, p).ToJson();
        });

        // Checks a sketch for an existing stair (by id) or for one not yet made (by storey and
        // type), without changing the model. Errors come back as ok=false instead of a thrown
        // exception.
        r.Query("stairSketchCheck", (q, a) =>
        {
            var m = q.Model;
            var stair = (string?)a["id"] is { } id ? m.Get(id) : null;
            // The storey comes from the stair's own storey, then the given storeyId, then the
            // first storey. With none of these, the check answers at once.
            var storey = (stair is not null ? Spatial.StoreyOf(m, stair.Id) : null)
                ?? ((string?)a["storeyId"] is { } sid ? m.Get(sid) : null)
                ?? Spatial.Storeys(m).FirstOrDefault();
            if (storey is null)
                return new JsonObject { ["ok"] = false, ["error"] = "The project has no storey." };
            // The type is the stair's own type, the given type, or the first type whose rise comes
            // from the storeys. With none, the default spec is used.
            var type = stair is not null ? m.RelatingOf(stair.Id, "IfcRelDefinesByType")
                : (string?)a["typeId"] is { } tid ? m.Get(tid)
                : FirstStoreyType(m);
            var spec = (type is not null ? StairSpec.From(type.Attrs["spec"]) : null)
                       ?? StairSpec.Default();
            // For a new stair, the height is the spec's fixed rise, or the rise up to the first
            // storey in listed order that is higher. Failing that, it is the storey's own height:
            // elevations 0 and 3.0 give 3.0.
            var height = stair is null
                ? spec.Rise ?? (Spatial.Storeys(m).FirstOrDefault(s => s.Num("elevation") > storey.Num("elevation") + 1e-6)?.Num("elevation")
                    ?? storey.Num("elevation") + WallTop.StoreyHeight(storey)) - storey.Num("elevation")
                : StairBuilder.Height(m, stair, storey);
            // "needed" is the riser count a straight stair would need at this height. It gives the
            // client a target to compare the drawn risers against.
            var needed = StairSolver.Resolve(spec with { Shape = "straight" }, height).Risers;
            // The try block is there because solving a sketch can throw CommandException. Its
            // message is returned together with the height and needed count, so the client can
            // still show them.
            try
            {
                var world = SketchArg(a);
                // An existing stair passes its own overrides into the solve. A prospective stair
                // has none.
                var r = StairSketch.Resolve(spec, height, stair is null ? null : StairBuilder.InputsOf(stair), world);
                return new JsonObject
                {
                    ["ok"] = true, ["risers"] = r.Risers, ["riserHeight"] = r.RiserHeight,
                    ["tread"] = r.Tread, ["width"] = r.Width, ["height"] = height,
                    ["needed"] = needed, ["drawn"] = world.Riser.Count > 0, ["landings"] = r.Landings.Count,
                    ["rulesOk"] = r.Ok,
                    ["checks"] = new JsonArray([.. r.Checks.Select(c => (JsonNode)new JsonObject
                        { ["key"] = c.Key, ["label"] = c.Label, ["value"] = c.Value, ["min"] = c.Min, ["max"] = c.Max, ["ok"] = c.Ok })]),
                };
            }
            catch (CommandException e)
            {
                return new JsonObject { ["ok"] = false, ["error"] = e.Message, ["height"] = height, ["needed"] = needed };
            }
        });

        r.Command("updateStair", "Change stair", (ctx, a) =>
        {
            // The attributes are cloned, so the stored stair is untouched until Replace.
            var stair = RequireStair(ctx.Model, (string)a["id"]!);
            var attrs = stair.CloneAttrs();
            // a property left blank is taken away: the stair follows the type again
            var ownRise = StairBuilder.OwnRise(ctx.Model, stair);
            var chosen = StairBuilder.SpecOf(ctx.Model, stair).RiseFrom == "level";
            foreach (var name in new[] { "width", "baseOffset", "topOffset", "risers", "riserHeight", "tread", "landing",
                "landingWidth", "landingRiser", "height", "rotation", "rise", "sweep", "slope", "winders", "windersEnd", "treadsBetween" })
            {
                // Keys that are not sent stay as they are. A key that is sent but is not a number
                // is removed, which hands that property back to the type.
                if (!a.ContainsKey(name)) continue;
                if (Zensaren.Model.Json.Number(a[name]) is { } v) attrs[name] = v;
                else attrs.Remove(name);
            }
            // Only a side value listed in StairSpec.Sides is stored. Any other value that is sent
            // removes the override.
            if ((string?)a["railingSides"] is { } sides && StairSpec.Sides.Contains(sides))
                attrs["railingSides"] = sides;
            else if (a.ContainsKey("railingSides"))
                attrs.Remove("railingSides");
            // changing the rise moves the base with it, so the top stays where it was.
            // Only when the rise itself was changed: shifting the width, say, must not
            // drag the stair off its slab.
            if (a.ContainsKey("rise") && !a.ContainsKey("baseOffset") && !chosen
                && ownRise is { } been && Zensaren.Model.Json.Number(a["rise"]) is { } has && has > 0)
                attrs["baseOffset"] = stair.Num("baseOffset", 0) + been - Math.Max(has, 0.05);

            // moving the whole placement (undo / redo of a move) writes the placement itself
            if (a.ContainsKey("x") && a.ContainsKey("y"))
            {
                var xy = Args.Point(a, "x", "y");
                attrs["at"] = new JsonArray { xy.X, xy.Y };
            }
            if ((string?)a["turn"] is { } turn)
                attrs["turn"] = turn == "right" ? "right" : "left";
            // Only true is stored. False or any value that is not a boolean removes the flag, so
            // its absence means "make an opening".
            if (a.ContainsKey("noOpening"))
            {
                if ((a["noOpening"] is JsonValue v && v.TryGetValue<bool>(out var off)) && off)
                    attrs["noOpening"] = true;
                else
                    attrs.Remove("noOpening");
            }
            // A null topStoreyId removes the override. An id that is given must name a storey.
            if (a.ContainsKey("topStoreyId"))
            {
                if ((string?)a["topStoreyId"] is { } top)
                    attrs["topStoreyId"] = Spatial.Require(ctx.Model, top, "IfcBuildingStorey").Id;
                else
                    attrs.Remove("topStoreyId");
            }
            var predefined = stair.PredefinedType;
            // A new type must build the same element class as the stair: a stair cannot take a
            // ramp type, nor a ramp a stair type.
            if ((string?)a["typeId"] is { } typeId)
            {
                var type = RequireType(ctx.Model, typeId);
                var spec = StairSpec.From(type.Attrs["spec"]) ?? StairSpec.Default();
                if (spec.ElementClass != stair.Class)
                    throw new CommandException(stair.Class == "IfcRamp"
                        ? "A ramp takes a ramp type."
                        : "A stair takes a stair type.");
                ctx.Relate("IfcRelDefinesByType", type.Id, stair.Id);
                predefined = spec.PredefinedType;
                // The base is reset to the new type's default only when the caller set no base,
                // the stair has no rise after the edit, and the stair's earlier own rise and the
                // new type's rise differ in being set. In that case the old base was measured
                // against a different reference.
                if (!a.ContainsKey("baseOffset") && !attrs.ContainsKey("rise")
                    && ownRise.HasValue != spec.Rise.HasValue)
                    attrs["baseOffset"] = StairBuilder.DefaultBase(spec.Rise, spec.RiseFrom);
            }
            var changed = stair.With(attrs: attrs, predefinedType: predefined);
            ctx.Replace(changed);
            // The opening is refreshed after every change, since any of these properties can move
            // or resize the stair.
            StairBuilder.EnsureOpening(ctx, changed);
            return null;
        });

        // Edits one side's railing settings, which are stored in the stair's "railings" object
        // keyed by side. The stair's geometry is not re-solved.
        r.Command("updateStairRailing", "Change stair railing", (ctx, a) =>
        {
            var id = (string?)a["id"] ?? throw new CommandException("Which stair's railing?");
            string stairId;
            string side;
            // a railing's own id, or a stair's id with the side alongside
            if (StairBuilder.ParseRailingId(id) is var back and not null)
                (stairId, side) = (back.Value.stairId, back.Value.side);
            else
                (stairId, side) = (id, (string?)a["side"] ?? "");
            if (side is not ("left" or "right")) throw new CommandException("A stair's railing is on its left or its right.");
            var stair = ctx.Model.Get(stairId);
            if (stair is null || stair.Class != "IfcStair")
                throw new CommandException($"No stair „{stairId}”.");
            var attrs = stair.CloneAttrs();
            // DeepClone is needed because a JsonNode can have only one parent. Without it, moving
            // nodes between the old and new attribute objects would fail.
            var railings = (attrs["railings"]?.DeepClone() as JsonObject) ?? new JsonObject();
            var rail = (railings[side]?.DeepClone() as JsonObject) ?? new JsonObject();
            // Each property that is sent is either set to a valid value or removed. A property
            // that is not sent is left as it is.
            if (a.ContainsKey("kind"))
            {
                if ((string?)a["kind"] is { } kind && StairBuilder.RailingKinds.Contains(kind))
                    rail["kind"] = kind;
                else
                    rail.Remove("kind");
            }
            if (a.ContainsKey("height"))
            {
                // Heights are clamped rather than refused: 3.0 becomes 2.5, and 0.1 becomes 0.3.
                if (Zensaren.Model.Json.Number(a["height"]) is { } height)
                    rail["height"] = Math.Clamp(height, 0.3, 2.5);
                else
                    rail.Remove("height");
            }
            if (a.ContainsKey("style"))
            {
                if ((string?)a["style"] is { } style && StairSpec.RailingStyles.Contains(style))
                    rail["style"] = style;
                else
                    rail.Remove("style");
            }
            if (a.ContainsKey("profile"))
            {
                if ((string?)a["profile"] is "round" or "square")
                    rail["profile"] = (string?)a["profile"];
                else
                    rail.Remove("profile");
            }
            // An empty side object and an empty "railings" object are dropped, so no empty JSON is
            // left in the attributes.
            if (rail.Count > 0) railings[side] = rail; else railings.Remove(side);
            if (railings.Count > 0) attrs["railings"] = railings; else attrs.Remove("railings");
            // switching the railing on or off changes the stair's railing sides
            if ((a["on"] as JsonValue) is { } onValue && onValue.TryGetValue<bool>(out var on))
                attrs["railingSides"] =
                    WithSide(StairBuilder.RailingOf(stair, StairBuilder.SpecOf(ctx.Model, stair)).Sides, side, on);
            ctx.Replace(stair.With(attrs: attrs));
            return null;
        });

        // Previews a spec that is not in the model, placed at the origin and heading along +x.
        // Only the width is taken as an input.
        r.Query("stairPreview", (_, a) =>
        {
            var spec = StairSpec.From(a["spec"]) ?? throw new CommandException("The stair type's specification cannot be read.");
            // The height is the spec's rise, then the "height" argument, then the first storey's
            // height.
            var height = spec.Rise ?? Zensaren.Model.Json.Number(a["height"])
                ?? WallTop.StoreyHeight(Spatial.Storeys(_.Model).FirstOrDefault());
            // The third StairPlacement argument is true for a left turn, so any value other than
            // "right" turns left.
            var place = new StairPlacement(new Vec2(0, 0), new Vec2(1, 0), (string?)a["turn"] != "right");
            if (spec.IsRamp)
                return DescribeRamp(RampSolver.Resolve(spec, height, new RampInputs(Zensaren.Model.Json.Number(a["width"])), place.TurnLeft), place);
            var inputs = new StairInputs(
                Zensaren.Model.Json.Number(a["width"]),
                null, null, null, null, null, null, null, null, null, null);
            var r = StairSolver.Resolve(spec, height, inputs, place.TurnLeft);
            return Describe(r, place, spec);
        });

        // Like stairPreview, but the spec comes from the model. A library key that has no type yet
        // uses the library's spec directly, without creating a type, because a query does not
        // change the model.
        r.Query("stairPlan", (q, a) =>
        {
            var m = q.Model;
            var storey = Spatial.Require(m, (string?)a["storeyId"] ?? Spatial.Storeys(q.Model).FirstOrDefault()?.Id, "IfcBuildingStorey");
            var library = (string?)a["library"];
            var type = (string?)a["typeId"] is { } tid ? q.Model.Get(tid)
                       : library is not null ? Types(q.Model).FirstOrDefault(t => t.Str("library") == library)
                       : FirstStoreyType(q.Model);
            var spec = (type is not null ? StairSpec.From(type.Attrs["spec"]) : null)
                       ?? (library is not null && StairSpec.Library.TryGetValue(library, out var make) ? make() : StairSpec.Default());
            var above = Spatial.Storeys(q.Model).FirstOrDefault(s => s.Num("elevation") > storey.Num("elevation") + 1e-6);
            // The height is the spec's fixed rise, or the distance up to the first higher storey
            // in listed order, or the storey's own height when none is higher.
            var height = spec.Rise ?? ((above?.Num("elevation") ?? storey.Num("elevation") + WallTop.StoreyHeight(storey)) - storey.Num("elevation"));
            var turn = (string?)a["turn"] != "right";
            if (spec.IsRamp)
                return DescribeRamp(RampSolver.Resolve(spec, height, new RampInputs(Zensaren.Model.Json.Number(a["width"])), turn),
                    new StairPlacement(new Vec2(0, 0), new Vec2(1, 0), turn));
            var inputs = new StairInputs(
                Zensaren.Model.Json.Number(a["width"]),
                null, null, null, null, null, null, null, null, null, null);
            return Describe(StairSolver.Resolve(spec, height, inputs, turn),
                new StairPlacement(new Vec2(0, 0), new Vec2(1, 0), turn), spec);
        });

        // Draws a plan and a section of a spec. It works in a private session built from the same
        // modules, so the project is never changed.
        r.Query("stairDrawing", (q, a) =>
        {
            var spec = StairSpec.From(a["spec"]) ?? throw new CommandException("The stair type's specification cannot be read.");
            // A height from the arguments or the storey is kept to at least 0.3. A height fixed by
            // the spec is used as it is.
            var height = spec.Rise ?? Math.Max(0.3, Zensaren.Model.Json.Number(a["height"])
                ?? WallTop.StoreyHeight(Spatial.Storeys(q.Model).FirstOrDefault()));
            var turn = (string?)a["turn"] == "right" ? "right" : "left";
            // The drawing scale defaults to 50.
            var scale = Zensaren.Model.Json.Number(a["scale"]) ?? 50.0;
            // a small session of its own — a storey, the type, the stair, two views — on which
            // the drawing is made; the project itself is not touched.
            var modules = q.Services as ModuleCatalog
                ?? throw new CommandException("No modules to draw with.");
            var session = new Session(modules, new ProductManifest("stair-preview", "Stair preview",
                ["core", .. modules.Modules.Select(m => m.Id)]));
            session.New(true);

            // Clv runs one command in the preview session and returns its result, which is
            // expected to be present.
            JsonNode Clv(string command, JsonObject args)
            {
                session.Execute(command, args, out var result);
                return result!;
            }

            var storey = Spatial.Storeys(session.Model).First();

            // The type is made through the module's own command, so the preview follows the same
            // path as a real project.
            var t = Clv("architecture.createStairType", new JsonObject { ["spec"] = spec.ToJson() });
            var bay = (string)t["id"]!;
            // the stair's footprint, with a margin of 1.5 around it
            var ids = spec.IsRamp
                ? RampSolver.Resolve(spec, height, new RampInputs(Zensaren.Model.Json.Number(a["width"])), turn == "left").Footprint()
                : StairSolver.Resolve(spec, height, new StairInputs(
                    Zensaren.Model.Json.Number(a["width"]), null, null, null, null, null, null, null, null, null, null), turn == "left").Footprint();
            var xs = ids.SelectMany(x => x).ToList();
            // Footprint polygons are flattened to points and given a margin of 1.5. A footprint
            // running from x 0 to 4 gives x0 = -1.5 and x1 = 5.5.
            var x0 = xs.Min(p => p.X) - 1.5;
            var x1 = xs.Max(p => p.X) + 1.5;
            var y0 = xs.Min(p => p.Y) - 1.5;
            var y1 = xs.Max(p => p.Y) + 1.5;

            // unless the type fixes its own rise, a storey above with a slab over the
            // footprint gives the stair its height and a floor to land on
            if (spec.Rise is null || spec.RiseFrom == "level")
            {
                // The upper storey and its slab are added only when the stair's height comes from
                // the storeys. A type with a fixed rise that is not level-based stands on its own.
                var above = "";
                session.Edit("Storey above", edit => above = Spatial.AddStorey(edit, Spatial.Building(edit.Model)
                    ?? throw new CommandException("The preview has no building."), null, "Above", height, 3.0).Id);
                // The slab is the margin rectangle, so the stair's opening falls inside it.
                Clv("architecture.addSlab", new JsonObject { ["storeyId"] = above,
                    ["points"] = new JsonArray { new JsonArray { x0, y0 }, new JsonArray { x1, y0 }, new JsonArray { x1, y1 }, new JsonArray { x0, y1 } } });
            }

            // The stair stands at the origin heading along +x (second point (1,0)), which lines it
            // up with the section drawn below.
            var addArgs = new JsonObject { ["storeyId"] = storey.Id, ["typeId"] = bay, ["x"] = 0, ["y"] = 0,
                ["x2"] = 1, ["y2"] = 0, ["turn"] = turn, ["baseOffset"] = 0 };
            if (spec.IsRamp)
            {
                // the section of a ramp reaches past its foot on both sides
                var start = Math.Min(x0, -1.5);
                x1 = Math.Max(x1, 1.5);
                x0 = start;
            }

            if (Zensaren.Model.Json.Number(a["width"]) is { } width)
                addArgs["width"] = width;
            Clv("architecture.addStair", addArgs);

            // a plan of the storey and a section along the stair
            var planId = (string)Clv("view.create", new JsonObject
            {
                ["kind"] = "plan", ["storeyId"] = storey.Id, ["scale"] = scale
            })["id"]!;
            // The section runs along y = 0 with 1.0 taken off each end of the margin. A footprint
            // from 0 to 4 gives a cut from -0.5 to 4.5.
            var sectionId = (string)Clv("view.create", new JsonObject
            {
                ["kind"] = "section",
                ["start"] = new JsonArray { x0 + 1.0, 0 },
                ["end"] = new JsonArray { x1 - 1.0, 0 },
                ["scale"] = scale,
            })["id"]!;
            return new JsonObject
            {
                ["plan"] = Views.Drawing(session.Reader, session.Model.Get(planId)!),
                ["section"] = Views.Drawing(session.Reader, session.Model.Get(sectionId)!),
            };
        });

        // Resolves a placed stair or ramp and describes it together with its levels, opening, top
        // storey and own rise. It returns null when the element cannot be resolved.
        r.Query("stairCheck", (q, a) =>
        {
            var ifc = RequireStair(q.Model, (string)a["id"]!);
            JsonObject check;
            double from, to;
            if (ifc.Class == "IfcRamp")
            {
                // The pattern succeeds only when both the solved ramp and its placement are
                // present. Otherwise the query answers null.
                if (RampBuilder.Resolve(q.Model, ifc) is not ({ } len, { } placed, _)) return null;
                check = DescribeRamp(len, placed);
                // The element's level range runs from its placement's base Z0 up by the solved
                // height.
                var (lo, hi) = (placed.Z0, placed.Z0 + len.Height);
                (from, to) = (lo, hi);
            }
            else
            {
                if (StairBuilder.Resolve(q.Model, ifc) is not ({ } r, { } place, var spec)) return null;
                check = Describe(r, place, spec);
                var (lo, hi) = (place.Z0, place.Z0 + r.Height);
                (from, to) = (lo, hi);
            }
            check["opening"] = StairBuilder.OpeningOf(q.Model, ifc.Id)?.Id;
            var sto = Spatial.StoreyOf(q.Model, ifc.Id);
            // The top storey is looked up only when the element stands on a storey.
            check["topStorey"] = sto is not null ? StairBuilder.TopStorey(q.Model, ifc, sto)?.Id : null;
            check["ownRise"] = StairBuilder.OwnRise(q.Model, ifc);
            check["fromLevel"] = from;
            check["toLevel"] = to;
            return check;
        });
    }

    /// <summary>
    /// Turns a solved stair into JSON in world coordinates, using the placement. It gives outlines,
    /// riser lines, a section profile of the first flight, rule checks and summary numbers.
    /// </summary>
    private static JsonObject Describe(Resolved r, StairPlacement place, StairSpec spec)
    {
        // Points are flattened into one list of x, y pairs, each rounded to 4 decimals.
        JsonArray Pts(IEnumerable<Vec2> pts) => new(pts.SelectMany(p => new JsonNode[] { Math.Round(p.X, 4), Math.Round(p.Y, 4) }).ToArray());

        var outlines = new JsonArray();
        foreach (var f in r.Flights)
            outlines.Add(new JsonObject { ["kind"] = "flight", ["points"] = Pts(r.FlightOutline(f).Select(p => place.World(p))), ["risers"] = f.Risers });
        foreach (var l in r.Landings)
            outlines.Add(new JsonObject { ["kind"] = "landing", ["points"] = Pts(l.Outline.Select(p => place.World(p))) });
        foreach (var w in r.Winders)
            outlines.Add(new JsonObject { ["kind"] = "winder", ["points"] = Pts(w.Outline.Select(p => place.World(p))) });

        var risersLines = new JsonArray();
        // Each flight of n risers gives n lines across its width, the first at the flight's start.
        // With tread 0.28 and 3 risers, the lines sit at 0, 0.28 and 0.56 along the flight.
        foreach (var f in r.Flights)
            for (var i = 1; i <= f.Risers; i++)
            {
                // The line is centred on the flight's axis and runs half the flight's width to
                // each side, along the flight's left direction.
                var half = f.Left * (r.WidthOf(f) / 2);
                var run = (i - 1) * r.Tread;
                risersLines.Add(Pts(new[] { place.World(f.Start + f.Dir * run - half), place.World(f.Start + f.Dir * run + half) }));
            }

        var profile = new JsonArray();
        // Without flights, the profile uses a single straight flight carrying all the risers.
        var first = r.Flights.Count > 0 ? r.Flights[0] : new Flight(r.Risers, new Vec2(0, 0), new Vec2(1, 0), 0);
        // The profile is a flat list of x, z pairs that starts at the top of the first riser. With
        // tread 0.28, riser 0.175 and 2 risers, it is (0,0.175), (0.28,0.175), (0.28,0.35). The
        // last riser has no tread after it.
        for (var i = 1; i <= first.Risers; i++)
        {
            profile.Add((i - 1) * r.Tread); profile.Add(i * r.RiserHeight);
            if (i < first.Risers) { profile.Add(i * r.Tread); profile.Add(i * r.RiserHeight); }
        }

        var checks = new JsonArray([.. r.Checks.Select(c => (JsonNode)new JsonObject
            { ["key"] = c.Key, ["label"] = c.Label, ["value"] = c.Value, ["min"] = c.Min, ["max"] = c.Max, ["ok"] = c.Ok })]);

        var top = place.World(r.Top.Point);
        return new JsonObject
        {
            ["risers"] = r.Risers,
            ["riserHeight"] = r.RiserHeight,
            ["tread"] = r.Tread,
            ["step"] = r.Step,
            ["width"] = r.Width,
            ["height"] = r.Height,
            ["landing"] = r.LandingLength,
            ["flights"] = new JsonArray([.. r.Flights.Select(f => (JsonNode)f.Risers)]),
            ["winders"] = r.Winders.Count,
            ["turn"] = spec.Turn,
            ["corners"] = r.Corners is { } cs ? new JsonArray([.. cs.Select(x => (JsonNode)x)]) : null,
            ["between"] = r.Between,
            ["run"] = r.Flights.Sum(f => (f.Risers - 1) * r.Tread) + (r.Arc?.Steps ?? 0) * r.Tread + (r.Sketch?.Length ?? 0),
            ["sketch"] = r.Sketch is not null,
            ["sweep"] = r.Arc is { } ar ? Math.Abs(ar.Step * ar.Steps) * 180 / Math.PI : null,
            ["numbers"] = new JsonArray([.. StairMarks.StepCentres(r).Select(x =>
                { var z = place.World(x.At); return (JsonNode)new JsonArray(z.X, z.Y, x.Number); })]),
            ["ok"] = r.Ok,
            ["checks"] = checks,
            ["outlines"] = outlines,
            ["risersLines"] = risersLines,
            ["profile"] = profile,
            ["top"] = new JsonArray(top.X, top.Y),
            ["predefinedType"] = spec.PredefinedType,
            ["shape"] = spec.Shape,
            ["kind"] = "stair",
        };
    }

    /// <summary>A ramp, described the way a stair is: its flights and landings and its checks;
    /// the stair's step counts are zero and its profile is the first flight's slope.</summary>
    private static JsonObject DescribeRamp(RampResolved r, StairPlacement place)
    {
        // The points are formatted exactly as in Describe.
        JsonArray Pts(IEnumerable<Vec2> pts) => new(pts.SelectMany(p => new JsonNode[] { Math.Round(p.X, 4), Math.Round(p.Y, 4) }).ToArray());

        var outlines = new JsonArray();
        foreach (var f in r.Flights)
            outlines.Add(new JsonObject { ["kind"] = "flight", ["points"] = Pts(f.Outline().Select(p => place.World(p))) });
        foreach (var l in r.Landings)
            outlines.Add(new JsonObject { ["kind"] = "landing", ["points"] = Pts(l.Outline.Select(p => place.World(p))) });

        var checks = new JsonArray([.. r.Checks.Select(c => (JsonNode)new JsonObject
            { ["key"] = c.Key, ["label"] = c.Label, ["value"] = c.Value, ["min"] = c.Min, ["max"] = c.Max, ["ok"] = c.Ok })]);

        // The ramp's top point is placed in world coordinates like the stair's.
        var top = place.World(r.Top.Point);
        var f0 = r.Flights[0];
        return new JsonObject
        {
            ["kind"] = "ramp",
            ["slope"] = r.Slope,
            ["width"] = r.Width,
            ["height"] = r.Height,
            ["landing"] = r.LandingLength,
            ["run"] = r.Run,
            ["flights"] = new JsonArray([.. r.Flights.Select(f => (JsonNode)Math.Round(f.Length, 4))]),
            ["ok"] = r.Ok,
            ["checks"] = checks,
            ["outlines"] = outlines,
            ["risers"] = 0,
            ["riserHeight"] = 0,
            ["tread"] = 0,
            ["step"] = 0,
            ["winders"] = 0,
            ["risersLines"] = new JsonArray(),
            ["numbers"] = new JsonArray(),
            ["profile"] = new JsonArray(0, f0.Z0, f0.Length, f0.Z1),
            ["top"] = new JsonArray(top.X, top.Y),
            ["predefinedType"] = r.Spec.PredefinedType,
            ["shape"] = r.Spec.Shape,
        };
    }

    /// <summary>The sketch argument of a stair: its two sides, each a list of lines.</summary>
    private static StairSketchData SketchArg(JsonObject a)
        => StairSketchData.From(a)
           ?? throw new CommandException("A stair by sketch needs its boundary: the two sides, each a list of lines [ax, ay, bx, by, rise?].");

    /// <summary>Puts a stair on a sketch drawn in the world: its foot and heading come from the
    /// sketch, and the sketch is kept in the stair's own coordinates.</summary>
    private static Entity WithSketch(IModelView m, Entity stair, StairSketchData world)
    {
        // The foot needs the storey, because the height is measured on it.
        var storey = Spatial.StoreyOf(m, stair.Id) ?? throw new CommandException("The stair stands on no storey.");
        // The foot and heading are solved from the spec, height, overrides and world sketch.
        var (foot, heading) = StairSketch.Foot(StairBuilder.SpecOf(m, stair), StairBuilder.Height(m, stair, storey),
            StairBuilder.InputsOf(stair), world);
        var attrs = stair.CloneAttrs();
        attrs["at"] = new JsonArray { foot.X, foot.Y };
        attrs["rotation"] = Math.Atan2(heading.Y, heading.X) * 180 / Math.PI;
        // The sketch is stored relative to the foot and heading, so moving or rotating the stair
        // carries the sketch with it.
        attrs["sketch"] = StairSketch.ToLocal(world, foot, heading).ToJson();
        return stair.With(attrs: attrs, predefinedType: "NOTDEFINED");
    }

    /// <summary>Turns one side of a railing-sides value on or off.</summary>
    public static string WithSide(string sides, string side, bool on)
    {
        // Any value other than "left", "right" or "both" counts as no railing. For example, "left"
        // with the right side switched on gives "both", and "both" with the left side switched off
        // gives "right".
        var left = sides is "left" or "both";
        var right = sides is "right" or "both";
        if (side == "left") left = on; else right = on;
        return left ? (right ? "both" : "left") : (right ? "right" : "none");
    }

    /// <summary>
    /// The name number comes from Numbering.Next over the elements of the same class, so stairs and
    /// ramps are numbered separately.
    /// </summary>
    private static string Name(IModelView m, StairSpec spec) => spec.IsRamp
        ? $"Ramp {Numbering.Next(m.OfClass("IfcRamp"))}"
        : $"Stair {Numbering.Next(m.OfClass("IfcStair"))}";

    /// <summary>The stair types and the ramp types of a model.</summary>
    public static IEnumerable<Entity> Types(IModelView m)
        => m.OfClass("IfcStairType").Concat(m.OfClass("IfcRampType"));

    /// <summary>
    /// A null id is looked up as "", which matches no type, so it fails with the same message.
    /// </summary>
    private static Entity RequireType(IModelView m, string id)
        => m.Get(id ?? "") is { Class: "IfcStairType" or "IfcRampType" } t
            ? t : throw new CommandException($"No stair or ramp type „{id}”.");

    private static Entity RequireStair(IModelView m, string id)
        => m.Get(id ?? "") is { Class: "IfcStair" or "IfcRamp" } s
            ? s : throw new CommandException($"No stair or ramp „{id}”.");

    /// <summary>
    /// Materials are added first, so the new type never names a material that the project lacks.
    /// </summary>
    private static Entity CreateType(ICommandContext ctx, StairSpec spec)
    {
        EnsureMaterials(ctx, spec);
        var e = new Entity(ctx.NewId(), spec.TypeClass, spec.Name,
            new JsonObject { ["spec"] = spec.ToJson() }, spec.PredefinedType);
        ctx.Add(e);
        return e;
    }

    /// <summary>The type made from a library entry, tagged with its key; made only once.</summary>
    public static Entity LibraryType(ICommandContext ctx, string? key)
    {
        // An unknown or missing key is refused before anything is made.
        if (key is null || !StairSpec.Library.TryGetValue(key, out var make))
            throw new CommandException($"No stair type „{key}” in the library.");
        // A type tagged with the key, of either type class, is reused. So the library makes each
        // entry once per project.
        var existing = Types(ctx.Model).FirstOrDefault(t => t.Str("library") == key);
        if (existing is not null) return existing;
        // CreateType does not tag the type, so the key is added with a second Replace.
        var created = CreateType(ctx, make());
        var attrs = created.CloneAttrs();
        attrs["library"] = key;
        var type = created.With(attrs: attrs);
        ctx.Replace(type);
        return type;
    }

    /// <summary>
    /// The first stair type whose rise is not fixed by the type, so that it comes from the storeys.
    /// </summary>
    public static Entity? FirstStoreyType(IModelView m)
        => m.OfClass("IfcStairType").FirstOrDefault(t => { var s = StairSpec.From(t.Attrs["spec"]); return s is null || s.Rise is null; });

    /// <summary>
    /// When no type takes its rise from the storeys, a new type is created from the default spec.
    /// </summary>
    public static Entity DefaultType(ICommandContext ctx)
        => FirstStoreyType(ctx.Model) ?? CreateType(ctx, StairSpec.Default());

    /// <summary>
    /// Adds the materials a type names to the project where they are missing.
    /// </summary>
    private static void EnsureMaterials(ICommandContext ctx, StairSpec spec)
    {
        // The construction's concrete is always ensured.
        Materials.Ensure(ctx, spec.Construction.Concrete);
        // the tread finish only when it has a thickness
        if (spec.Finish.TreadThickness > 0) Materials.Ensure(ctx, spec.Finish.TreadMaterial);
    }
}
