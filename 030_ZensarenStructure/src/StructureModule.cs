/*
 * Registers columns, beams and footings with the platform, along with their type classes, the
 * services that supply their geometry, quantities, cut envelopes, faces and IFC bodies, and the
 * commands and the query that create and edit them. Register wires all of this in one call on the
 * registry. Each command closure reads its JSON arguments, adds or replaces entities through the
 * command context, and ties each new element to its storey with Spatial.Contain and to its type
 * with an IfcRelDefinesByType relation. Pad and strip footings share the class IfcFooting, so the
 * geometry, quantity and cutter delegates and several commands route through IsPad. IsPad checks
 * the footing's PAD_FOOTING predefined type first and then its assigned type. Beams and strip
 * footings are also path elements, and the path commands reach them through the IPathElements
 * service returned by Paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Structure;

/// Structure – columns, beams, footings.
public sealed class StructureModule : IZensarenModule
{
    public string Id => "structure";
    public string Name => "Structure";

    /// <summary>
    /// Forwards to Args.PointOf; addColumnsAtGrid uses it to read axis ends and existing column
    /// points from JSON.
    /// </summary>
    internal static Vec2 PointOf(JsonNode? n) => Args.PointOf(n);

    public void Register(IModuleRegistry r)
    {
        r.Service<IIfcRecognizer>(new ForeignMembers());
        LineworkConverters.Register(r);
        TypeTables.Register(r);
        r.Service<ITypeAssigner>(new TypeAssigner());
        // A structure's part in the analytical model.
        r.Service<IAnalyticalElements>(new StructureAnalytical());

        // One descriptor instance is shared by the column, beam and footing classes, so all three
        // show the same cut priority field.
        var priority = new FieldDescriptor("cutPriority", "Cut priority", "number", 0, 100);

        // Each descriptor gives the IFC class, a label, its editable fields, a display colour, and
        // whether it is an "element" or a "type".
        r.Class(new ClassDescriptor("IfcColumn", "Column", [
            new("height",     "Height (own)",   "length", 0.01, null),
            new("baseOffset", "Base offset",    "length", null, null),
            new("rotation",   "Rotation",       "angle",  null, null),
            priority], "#a8a8a8", "element"));
        r.Class(new ClassDescriptor("IfcColumnType", "Column type", [
            new("height", "Height", "length", 0.01, null)], "#a8a8a8", "type"));
        r.Class(new ClassDescriptor("IfcBeam", "Beam", [
            new("topOffset", "Top offset",  "length", null, null),
            new("arc",       "Arc rise",    "length", null, null),
            priority], "#a8a8a8", "element"));
        r.Class(new ClassDescriptor("IfcBeamType", "Beam type", [], "#a8a8a8", "type"));
        r.Class(new ClassDescriptor("IfcFooting", "Footing", [
            new("offset",   "Offset from level",   "length", null, null),
            new("rotation", "Rotation",            "angle",  null, null),
            new("arc",      "Arc rise (strip)",    "length", null, null),
            priority], "#a8a8a8", "element"));
        r.Class(new ClassDescriptor("IfcFootingType", "Footing type", [
            new("bottom", "Bottom level", "length", null, null)], "#a8a8a8", "type"));

        r.Service<IStoreyLevels>(new Levels());
        r.Service<IElementFaces>(new StructureFaces());
        r.Service<IIfcSweptBodies>(new FootingIfcBodies());   // strip and pad
        r.Service<IIfcSweptBodies>(new FrameIfcBodies());     // columns and beams
        r.Service<IAttachable>(new ColumnAttach());
        r.Service<IProjectUpgrade>(new CatalogueSectionUpgrade());
        r.Geometry("IfcColumn", Columns.Geometry);
        r.Geometry("IfcBeam", Beams.Geometry);
        // A footing is either the strip kind or the pad kind.
        r.Geometry("IfcFooting", (e, m, s) => IsPad(m, e) ? PadFootings.Geometry(e, m, s) : StripFootings.Geometry(e, m, s));
        r.Quantities("IfcColumn", Columns.Quantities);
        r.Quantities("IfcBeam", Beams.Quantities);
        r.Quantities("IfcFooting", (f, g, m) => IsPad(m, f) ? PadFootings.Quantities(f, g, m) : StripFootings.Quantities(f, g, m));
        // Envelopes
        r.Cutter("IfcFooting", 95, (f, m) => IsPad(m, f) ? PadFootings.Envelope(f, m) : StripFootings.Envelope(f, m));
        r.Cutter("IfcColumn", 90, Columns.Envelope);
        r.Cutter("IfcBeam", 80, Beams.Envelope);
        r.PathElement("IfcBeam", Beams.Frame);
        // StripFootings.Frame is registered for every IfcFooting, pads included; updatePath
        // rejects any entity whose FrameOf comes back null.
        r.PathElement("IfcFooting", StripFootings.Frame);
        r.Service<IDimLineProvider>(new MemberDimLines());

        // The material is chosen in this order: an explicit material argument, then the material
        // that Section.FromArgs reports, then Steel for a profile section or Reinforced concrete
        // for any other section.
        r.Command("createColumnType", "New column type", (ctx, a) =>
        {
            var args = NewTypeArgs.Read(a, "IfcColumnType");
            var section = Section.FromArgs(ctx, a, out var matArg);
            Entity made = Columns.CreateType(ctx, (string)a!["name"]!, section, a["height"].Number(),
                StructureTypes.MaterialOr((string?)a["material"],
                    matArg ?? (section.IsProfile ? "Steel" : "Reinforced concrete")));
            // Finish layers, which wrap the column's perimeter.
            var fins = ColumnLayers.Parse(ctx, a["finishLayers"]);
            // The type is created first and then replaced with a copy that carries the finish
            // layers; no layers means no second write.
            if (fins is { Count: > 0 })
            {
                // The attributes are cloned so that the stored entity is left alone until Replace
                // swaps in the new version.
                var attrs = made.CloneAttrs();
                attrs["finishLayers"] = ColumnLayers.Write(fins);
                ctx.Replace(made.With(attrs: attrs));
            }
            return NewTypeArgs.Made(ctx, made, args);
        });

        r.Command("updateType", "Change type", (ctx, a) =>
        {
            var t = ctx.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("There is no such type.");
            // A type that isn't found has already thrown above; StructureTypes.Update applies the
            // remaining arguments to it.
            StructureTypes.Update(ctx, t, a);
            return null;
        });

        r.Command("addColumn", "Column", (ctx, a) =>
        {
            var storey = Place.Storey(ctx, a);
            // Without a type given, a section by name picks the column's type.
            var type = a["typeId"] is null && (string?)a["section"] is { Length: > 0 } sec
                ? ColumnTypes.ColumnTypeOf(ctx, sec)
                : Place.TypeFor(ctx, a, "IfcColumnType", () => Columns.DefaultType(ctx));
            // The arguments are id, class, name (taken from the type), attributes and predefined
            // type; a missing rotation is stored as 0.
            var att = new Entity(ctx.NewId(), "IfcColumn", type.Name, new JsonObject
            {
                ["at"] = Place.Json2(Place.P(a, "x", "y")),
                ["rotation"] = a["rotation"].Number() ?? 0.0,
            }, "COLUMN");
            // The entity is added before it is contained and typed, so both relations point at an
            // element the model already holds.
            ctx.Add(att);
            Spatial.Contain(ctx, storey.Id, att.Id);
            ctx.Relate("IfcRelDefinesByType", type.Id, att.Id);
            return new JsonObject { ["id"] = att.Id };
        });

        // A column where each two grid axes cross on this storey; `tags` limits
        // the axes. A crossing that already has a column is skipped.
        r.Command("addColumnsAtGrid", "Columns at grid", (ctx, a) =>
        {
            var storey = Place.Storey(ctx, a);
            var type = Place.TypeFor(ctx, a, "IfcColumnType", () => Columns.DefaultType(ctx));
            // Only is null when `tags` is absent or not an array, and then every axis takes part.
            var only = (a["tags"] as JsonArray)?.Select(n => (string?)n).OfType<string>().ToHashSet();
            // Axes come from every IfcGrid in the model, not only from grids on this storey.
            var axes = ctx.Model.OfClass("IfcGrid")
                .SelectMany(g => (g.Attrs["axes"] as JsonArray)?.OfType<JsonObject>() ?? [])
                .Where(x => only == null || only.Contains((string?)x["tag"] ?? ""))
                .Select(x => (a: PointOf(x["a"]), b: PointOf(x["b"])))
                .ToList();
            // This list also grows as columns are made below, so a point where several axis pairs
            // cross gets a single column.
            var at = ctx.Model.RelatedOf(storey.Id, "IfcRelContainedInSpatialStructure")
                .Where(e => e.Class == "IfcColumn").Select(e => PointOf(e.Attrs["at"])).ToList();
            var made = new JsonArray();
            for (int i = 0; i < axes.Count; i++)
                for (int j = i + 1; j < axes.Count; j++)
                {
                    var (a1, a2) = axes[i]; var (b1, b2) = axes[j];
                    // Each axis is a segment a1 + d·s and b1 + e·t. For A (0,0)→(10,0) and B
                    // (4,-5)→(4,5): d=(10,0), e=(0,10), den=100, s=40/100=0.4, t=50/100=0.5,
                    // giving p=(4,0).
                    var d = a2 - a1; var e = b2 - b1;
                    double den = Vec2.Cross(d, e);
                    // Parallel axes don't cross.
                    if (Math.Abs(den) < 1e-9 * d.Length * e.Length) continue;
                    double s = Vec2.Cross(b1 - a1, e) / den, t = Vec2.Cross(b1 - a1, d) / den;
                    // The crossing must lie on both segments; the 1e-9 slack on s and t still
                    // counts ends that just touch.
                    if (s < -1e-9 || s > 1 + 1e-9 || t < -1e-9 || t > 1 + 1e-9) continue;
                    var p = a1 + d * s;
                    // A column already within 1 mm of the crossing counts as present.
                    if (at.Any(q => (q - p).Length < 0.001)) continue;
                    at.Add(p);
                    var col = new Entity(ctx.NewId(), "IfcColumn", type.Name, new JsonObject
                    {
                        ["at"] = Place.Json2(p),
                        ["rotation"] = Math.Atan2(d.Y, d.X) * 180 / Math.PI,
                    }, "COLUMN");
                    ctx.Add(col);
                    Spatial.Contain(ctx, storey.Id, col.Id);
                    ctx.Relate("IfcRelDefinesByType", type.Id, col.Id);
                    made.Add(col.Id);
                }
            // The command also ends here when there are no grids or only parallel axes.
            if (made.Count == 0) throw new CommandException("No grid crossing without a column on this storey.");
            return new JsonObject { ["ids"] = made };
        });

        r.Command("updateColumn", "Move column", (ctx, a) =>
        {
            var col = Spatial.Require(ctx.Model, (string)a["id"]!, "IfcColumn");
            var attrs = col.CloneAttrs();
            var at = Place.Point(col, "at");
            // An omitted x or y keeps the column's current coordinate, so the column can be moved
            // along one axis only.
            attrs["at"] = Place.Json2(new Vec2(a["x"].Number() ?? at.X, a["y"].Number() ?? at.Y));
            // The rotation changes only when one is given.
            if (a["rotation"].Number() is { } rot) attrs["rotation"] = rot;
            ctx.Replace(col.With(attrs: attrs));
            return null;
        });
        r.Command("createBeamType", "New beam type", (ctx, a) =>
        {
            var args = NewTypeArgs.Read(a, "IfcBeamType");
            // The material follows the same fallback order as for column types; beam types carry
            // no height.
            var section = Section.FromArgs(ctx, a, out var matArg);
            Entity made = Beams.CreateType(ctx, (string)a!["name"]!, section,
                StructureTypes.MaterialOr((string?)a["material"],
                    matArg ?? (section.IsProfile ? "Steel" : "Reinforced concrete")));
            return NewTypeArgs.Made(ctx, made, args);
        });
        r.Command("addBeam", "Beam", (ctx, a) =>
        {
            var storey = Place.Storey(ctx, a);
            Vec2 s = Place.P(a, "x1", "y1"), e = Place.P(a, "x2", "y2");
            // The endpoints are checked before any type lookup, so a beam shorter than 1 mm
            // creates nothing.
            if ((e - s).Length < 0.001) throw new CommandException("A beam needs two different points.");
            var type = Place.TypeFor(ctx, a, "IfcBeamType", () => Beams.DefaultType(ctx));
            var att = new Entity(ctx.NewId(), "IfcBeam", type.Name, new JsonObject
            {
                ["start"] =Place.Json2(s),
                ["end"] = Place.Json2(e),
                ["topOffset"] = a["topOffset"].Number() ?? 0.0,
            }, "BEAM");
            // An arc attribute is stored only for a nonzero rise, so a straight beam has no `arc`
            // key.
            if (Args.Rise(a, s, e) is var rise && rise != 0) att.Attrs["arc"] = rise;
            ctx.Add(att);
            Spatial.Contain(ctx, storey.Id, att.Id);
            ctx.Relate("IfcRelDefinesByType", type.Id, att.Id);
            // Auto-joining runs after the beam is added and contained; a missing `joinStyle` falls
            // back to Mitre through Style.
            Joins.Auto(ctx, Paths(ctx), att.Id, Style(a["joinStyle"]));
            return new JsonObject { ["id"] = att.Id };
        });
        r.Command("createStripType", "New strip foundation type", (ctx, a) =>
        {
            var args = NewTypeArgs.Read(a, "IfcFootingType");
            // When Profiles.FromArgs yields a shape and name, a profile-based strip type is built.
            // Otherwise a layered type is built with defaults of 1.4 stem height, 0.6 footing
            // width, 0.4 footing height and -1.8 bottom.
            Entity t = Profiles.FromArgs(ctx, a) is (var shape, var profName)
                ? StripFootings.CreateProfileType(ctx, (string)a!["name"]!, shape, profName!, a["bottom"].Number() ?? -1.8,
                    StructureTypes.MaterialOr((string?)a["material"], "Reinforced concrete"))
                : StripFootings.CreateType(ctx, (string)a!["name"]!, LayerSets.Parse(a["layers"], "A strip foundation"),
                    a["stemHeight"].Number() ?? 1.4, a["footingWidth"].Number() ?? 0.6, a["footingHeight"].Number() ?? 0.4,
                    a["bottom"].Number() ?? -1.8,
                    StructureTypes.MaterialOr((string?)a["material"], "Reinforced concrete"));
            return NewTypeArgs.Made(ctx, t, args);
        });
        r.Command("addStripFooting", "Strip foundation", (ctx, a) =>
        {
            var storey = Place.Storey(ctx, a);
            // Without a type given, `stem` decides: false takes a footing-only
            // type, true a strip type without a profile.
            bool? stem = a["stem"] is JsonValue { } jv && jv.TryGetValue<bool>(out var sb) ? sb : null;
            // A given typeId always falls through to the last branch, which accepts only strip
            // types, so `stem` is then ignored.
            var type = stem == false && a["typeId"] is null
                ? StripFootings.FootingAloneType(ctx)
                : stem == true && a["typeId"] is null
                    ? Place.TypeFor(ctx, a, "IfcFootingType",
                        () => StripFootings.DefaultType(ctx),
                        t => StripFootings.IsStrip(t) && StripFootings.ProfileOf(ctx.Model, t) is null)
                    : Place.TypeFor(ctx, a, "IfcFootingType",
                        () => StripFootings.DefaultType(ctx), StripFootings.IsStrip);
            Vec2 s = Place.P(a, "x1", "y1"), e = Place.P(a, "x2", "y2");
            // StripFootings.Add does the adding, containing, typing and joining, and receives the
            // arc rise worked out from the ends.
            var att = StripFootings.Add(ctx, Paths(ctx), storey, s, e, type, Style(a["joinStyle"]),
                Args.Rise(a, s, e));
            return new JsonObject { ["id"] = att.Id };
        });
        r.Command("createPadType", "New pad footing type", (ctx, a) =>
        {
            var args = NewTypeArgs.Read(a, "IfcFootingType");
            // A missing step field becomes 0. The defaults apply only when `steps` is absent or
            // not an array, because an empty array still yields an empty list.
            var steps = (a["steps"] as JsonArray)?.OfType<JsonObject>()
                .Select(s => new PadStep(s["length"].Number() ?? 0.0, s["width"].Number() ?? 0.0, s["height"].Number() ?? 0.0)).ToList()
                // No steps: the default ones.
                ?? (IReadOnlyList<PadStep>)PadFootings.DefaultSteps;
            Entity t = PadFootings.CreateType(ctx, (string)a!["name"]!, steps,
                a["bottom"].Number() ?? -1.8, StructureTypes.MaterialOr((string?)a["material"], "Reinforced concrete"));
            return NewTypeArgs.Made(ctx, t, args);
        });
        r.Command("addPadFooting", "Pad footing", (ctx, a) =>
        {
            var storey = Place.Storey(ctx, a);
            // The IsPad filter keeps strip types out.
            var type = Place.TypeFor(ctx, a, "IfcFootingType",
                () => PadFootings.DefaultType(ctx), PadFootings.IsPad);
            // Setting PAD_FOOTING here is what IsPad checks first, so the geometry and quantity
            // routing picks the pad code.
            var att = new Entity(ctx.NewId(), "IfcFooting", type.Name, new JsonObject
            {
                ["at"] = Place.Json2(Place.P(a, "x", "y")),
                ["rotation"] = a["rotation"].Number() ?? 0.0,
            }, "PAD_FOOTING");
            ctx.Add(att);
            Spatial.Contain(ctx, storey.Id, att.Id);
            ctx.Relate("IfcRelDefinesByType", type.Id, att.Id);
            return new JsonObject { ["id"] = att.Id };
        });
        // Its level: a top as a number, or `follow: true` to put it at the
        // base of the column it stands under.
        r.Command("setPadLevel", "Pad footing level", (ctx, a) =>
        {
            var ids = Args.Ids(a);
            if (ids.Count == 0) throw new CommandException("Select the pad footings.");
            var top = a["top"].Number();
            // Follow is true only for a JSON boolean true.
            bool follow = a["follow"] is JsonValue jv && jv.TryGetValue<bool>(out var fb) && fb;
            if (top is null && !follow) throw new CommandException("Give the pad footing's top, or follow: true to put it at the column's base.");
            foreach (var id in ids)
            {
                var f = ctx.Model.Get(id);
                if (f is null || f.Class != "IfcFooting" || !IsPad(ctx.Model, f))
                    throw new CommandException("Not a pad footing.");
                var attrs = f.CloneAttrs();
                // Follow wins when both are given: `top` is removed, so the level comes from the
                // column and not from a stale number.
                if (follow) { attrs.Remove("top"); attrs["followColumn"] = true; }
                else attrs["top"] = top;
                ctx.Replace(f.With(attrs: attrs));
            }
            return null;
        });
        // Every column on the storey without a pad footing gets one at its own point.
        r.Command("padsUnderColumns", "Pad footings under columns", (ctx, a) =>
        {
            var storey = Place.Storey(ctx, a);
            var type = Place.TypeFor(ctx, a, "IfcFootingType",
                () => PadFootings.DefaultType(ctx), PadFootings.IsPad);
            // The set holds the columns already served: each pad on the storey is mapped to the
            // column standing at its point, if any.
            var have = ctx.Model.RelatedOf(storey.Id, "IfcRelContainedInSpatialStructure")
                .Where(f => f.Class == "IfcFooting" && IsPad(ctx.Model, f))
                .Select(f => PadFootings.ColumnAt(ctx.Model, Place.Point(f, "at"))?.Id)
                .OfType<string>().ToHashSet();
            var made = new JsonArray();
            foreach (var col in ctx.Model.RelatedOf(storey.Id, "IfcRelContainedInSpatialStructure")
                         .Where(e => e.Id != storey.Id && e.Class == "IfcColumn"))
            {
                if (have.Contains(col.Id)) continue;
                var at = Place.Point(col, "at");
                var att = new Entity(ctx.NewId(), "IfcFooting", type.Name, new JsonObject
                {
                    ["at"] = Place.Json2(at),
                    ["rotation"] = col.NumOrNull("rotation") ?? 0.0,
                }, "PAD_FOOTING");
                ctx.Add(att);
                Spatial.Contain(ctx, storey.Id, att.Id);
                ctx.Relate("IfcRelDefinesByType", type.Id, att.Id);
                made.Add(att.Id);
            }
            // Unlike addColumnsAtGrid, this command returns an empty list rather than throwing
            // when nothing was made.
            return new JsonObject { ["ids"] = made };
        });
        r.Query("padLevel", (q, a) =>
        {
            var f = q.Model.Get((string?)a["id"] ?? "");
            // The query returns null for an unknown id, a non-footing, or a footing for which
            // PadFootings.Level gives no level.
            if (f is null || f.Class != "IfcFooting" || PadFootings.Level(f, q.Model) is not { } l) return null;
            // `rule` and `follows` come straight from PadFootings; `follows` reflects the
            // footing's own setting, while `column` is filled only when Level found one.
            var o = new JsonObject { ["top"] = l.Top, ["bottom"] = l.Bottom, ["rule"] = l.Rule,
                ["follows"] = PadFootings.Follows(f) };
            var col = l.Column;
            if (col is not null) o["column"] = new JsonObject
                // The column's storey comes with it: footing and column needn't be on one.
                { ["id"] = col.Id, ["name"] = col.Name,
                  ["storey"] = Spatial.StoreyOf(q.Model, col.Id)?.Name };
            return o;
        });
        // Moves a beam's or a strip foundation's ends and sets or clears its arc.
        // Joined ends move along unless `moveJoinedEnds` is false;
        // `detachJoinedEnds` defaults to false.
        r.Command("updatePath", "Change", (ctx, a) =>
        {
            // FrameOf returning null rejects footings that have no path frame, such as pads.
            if (ctx.Model.Get((string?)a["id"] ?? "") is not { Class: "IfcBeam" or "IfcFooting" } e
                || Paths(ctx).FrameOf(e, ctx.Model) is null) throw new CommandException("Not a beam or a strip foundation.");
            Entity cur = e;
            // Each omitted coordinate falls back to the current end, so a single end can be moved
            // on its own.
            var s0 = Joins.Start(cur); var e0 = Joins.End(cur);
            var s = new Vec2(a["x1"].Number() ?? s0.X, a["y1"].Number() ?? s0.Y);
            var t = new Vec2(a["x2"].Number() ?? e0.X, a["y2"].Number() ?? e0.Y);
            // Move is false only for an explicit boolean false; absence or a non-boolean leaves
            // joined ends moving.
            bool move = a["moveJoinedEnds"] is not JsonValue mj || !mj.TryGetValue<bool>(out var mb) || mb;
            // The arc is touched only when an `arc` key or a third point is given. A computed rise
            // of 0 removes the key, which makes the element straight again.
            if (a.ContainsKey("arc") || a["x3"] is not null)
            {
                var attrs = cur.CloneAttrs();
                if (Args.Rise(a, s, t) is var r && r != 0) attrs["arc"] = r; else attrs.Remove("arc");
                ctx.Replace(cur.With(attrs: attrs));
                // The element is fetched again so that MoveEnds works on the replaced entity with
                // its new arc.
                cur = ctx.Model.Get(cur.Id)!;
            }
            // Detaching happens only for an explicit boolean true.
            Joins.MoveEnds(ctx, Paths(ctx), cur, s, t, move,
                a["detachJoinedEnds"] is JsonValue dj && dj.TryGetValue<bool>(out var db) && db);
            return null;
        });
        // A beam toggles its `flipped` flag; a strip foundation drawn between
        // two points flips its layers.
        r.Command("flip", "Flip", (ctx, a) =>
        {
            foreach (var eid in Args.Ids(a))
            {
                var e = ctx.Model.Get(eid) ?? throw new CommandException($"There is no {eid}.");
                if (e.Class == "IfcBeam")
                {
                    var attrs = e.CloneAttrs();
                    // The flag is removed rather than set to false, so an unflipped beam has no
                    // `flipped` key.
                    if (e.Bool("flipped")) attrs.Remove("flipped"); else attrs["flipped"] = true;
                    ctx.Replace(e.With(attrs: attrs));
                }
                else if (e.Class == "IfcFooting" && e.Attrs["start"] is not null)
                    LayerSets.Flip(ctx, e.Id);
                else throw new CommandException($"„{e.Name}” does not flip.");
            }
            return null;
        });
        // Restyles the joins at the selection's corners; `swap` is passed on.
        r.Command("restyleJoins", "Join style", (ctx, a) =>
        {
            bool swap = a["swap"] is JsonValue sv && sv.TryGetValue<bool>(out var sb) && sb;
            // Unlike Style, this does not fall back to Mitre, so an absent style is passed to
            // Restyle as it is.
            var style = Args.JoinStyle(a["style"]);
            var ids = Args.Ids(a);
            // Restyle returns how many corners it changed; zero is treated as an error.
            if (Joins.Restyle(ctx, Paths(ctx), ids, style, swap) == 0)
                throw new CommandException("The selection has no corner to restyle.");
            return null;
        });

        // Assigns a type to one element or several.
        r.Command("setType", "Change type", (ctx, a) =>
        {
            var t = ctx.Model.Get((string?)a["typeId"] ?? "") ?? throw new CommandException("There is no such type.");
            // An `ids` array takes precedence over a single `id`.
            var ids = a["ids"] is JsonArray arr ? arr.Select(n => (string?)n).OfType<string>() : [(string?)a["id"] ?? ""];
            foreach (var id in ids)
            {
                var e = ctx.Model.Get(id) ?? throw new CommandException($"There is no {id}.");
                // Only matching element and type classes pass. For footings, whether the element
                // is a pad (by its predefined type) must match whether the type is a pad type.
                bool ok = (e.Class, t.Class) switch
                {
                    ("IfcColumn", "IfcColumnType") or ("IfcBeam", "IfcBeamType") => true,
                    // A footing's two kinds carry the same class — `PredefinedType` is what keeps
                    // a strip from taking a pad's type and the other way round.
                    ("IfcFooting", "IfcFootingType") =>
                        (e.PredefinedType == "PAD_FOOTING") == PadFootings.IsPad(t),
                    _ => false,
                };
                if (!ok) throw new CommandException($"„{t.Name}” is not a type for „{e.Name}”.");
                // Strip types go through StripFootings.SetType; every other accepted pairing only
                // gets the type relation.
                if (e.Class == "IfcFooting" && StripFootings.IsStrip(t)) StripFootings.SetType(ctx, e, t);
                else ctx.Relate("IfcRelDefinesByType", t.Id, e.Id);
            }
            return null;
        });

        // Default sections: 0.3 × 0.3 for columns and 0.25 × 0.4 for beams.
        r.Catalog("defaults", new JsonObject
        {
            ["column"] = Section.Rectangle(0.3, 0.3).ToJson(),
            ["beam"] = Section.Rectangle(0.25, 0.4).ToJson(),
        });
        // Every entry of the section catalogue is serialised into one JSON array.
        r.Catalog("profiles", new JsonArray(Section.Catalogue.Values.Select(p => (JsonNode?)p.ToJson()).ToArray()));
    }

    /// What tells a pad footing from a strip one, among footings.
    private static bool IsPad(IModelView m, Entity footing) =>
        footing.PredefinedType == "PAD_FOOTING"
        || Place.TypeOf(m, footing.Id) is { } t && PadFootings.IsPad(t);

    /// <summary>
    /// The service is looked up again on each call from the command's own context.
    /// </summary>
    private static IPathElements Paths(ICommandContext ctx) => ctx.Services.Get<IPathElements>();
    /// <summary>
    /// Used by the commands that add paths; a missing or unrecognised style becomes Mitre.
    /// </summary>
    private static JoinStyle Style(JsonNode? n) => Args.JoinStyle(n) ?? JoinStyle.Mitre;
}
