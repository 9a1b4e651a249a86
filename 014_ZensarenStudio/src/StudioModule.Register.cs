/*
 * Registers the studio module's solid classes with the module registry, together with their edit
 * forms, geometry, quantity and cutter hooks, then its services, commands and queries. Each class
 * in Classes except the type class gets the same field list, the shared Geometry builder,
 * quantities extended by part fields, and a cutter that only yields a body for a single-part
 * closed solid. The commands setClass, setType, boolean, removeBoolean and operands change
 * entities and relations only through the command context. Boolean operations are stored as
 * IfcRelInterferesElements relations whose interferenceType holds Subtract, Union or Intersection.
 */
using System.Text.Json.Nodes;
using System.Text.Json;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

public sealed partial class StudioModule : IZensarenModule, IGeometryFilter
{
    public void Register(IModuleRegistry r)
    {
        foreach (string cls in Classes.Where(c => c != TypeClass))   // the solid type is registered as a type below
        {
            // The label comes from the Offered entry for this class; when no entry supplies one,
            // the first three characters are stripped, so IfcSlab would show as Slab.
            string label = Offered.FirstOrDefault(o => o.ifcClass == cls).label ?? cls[3..];
            // IfcBuildingElementProxy is always labelled Solid, whatever the label lookup found.
            r.Class(new ClassDescriptor(cls, cls == "IfcBuildingElementProxy" ? "Solid" : label,
            [
                new FieldDescriptor("material", "Material", "materialRef"),
                new FieldDescriptor("depth", "Depth", "length"),
                new FieldDescriptor("angle", "Angle (°)", "number", Min: -360, Max: 360),
                new FieldDescriptor("offset", "Offset from the sketch", "length"),
                new FieldDescriptor("place", "Profile on the path", "choice", Choices: Solids.Places),
                new FieldDescriptor("placeOffset", "Gap from the path", "length"),
                new FieldDescriptor("symmetric", "Both ways from the sketch", "bool"),
                new FieldDescriptor("taper", "Taper (°)", "number", Min: -89, Max: 89),
                new FieldDescriptor("twist", "Twist along the path (°)", "number", Min: -3600, Max: 3600),
                new FieldDescriptor("scaleEnd", "Scale at the end", "number", Min: 0.01, Max: 100),
                new FieldDescriptor("rise", "Rise along the path", "length"),
                new FieldDescriptor("turns", "Turns (a rising ring)", "number", Min: 0.1, Max: 100),
                new FieldDescriptor("smooth", "Smooth through the profiles", "bool"),
                new FieldDescriptor("shape", "Primitive", "choice", Choices: Solids.Primitives),
                new FieldDescriptor("width", "Width", "length", Min: 0),
                new FieldDescriptor("length", "Length", "length", Min: 0),
                new FieldDescriptor("radius", "Radius", "length", Min: 0),
                new FieldDescriptor("radius2", "Second radius", "length", Min: 0),
                new FieldDescriptor("rotation", "Rotation (°)", "number", Min: -360, Max: 360),
                new FieldDescriptor("levels", "SubD levels (at most)", "number", Min: 1, Max: 6),
                new FieldDescriptor("cutPriority", "Cut priority", "number", Min: 0, Max: 100),
                new FieldDescriptor("exportAs", "Export as", "text"),
                new FieldDescriptor("thickness", "Thickness", "length", Min: Past),
                new FieldDescriptor("height", "Height (negative: away)", "length"),
                new FieldDescriptor("justify", "Thickness lies", "choice", Choices: Thick.Justifications),
                new FieldDescriptor("bottom", "Bottom", "bool"),
                new FieldDescriptor("bottomThickness", "Bottom thickness", "length", Min: Past),
                new FieldDescriptor("top", "Top", "bool"),
                new FieldDescriptor("topThickness", "Top thickness", "length", Min: Past),
            ], "#b9b2a6", "element"));
            r.Geometry(cls, Geometry);
            // The third lambda parameter is named _ and is passed on as a real argument; when
            // PartFields yields a set it is appended after the regular sets in a new list,
            // otherwise the regular result is returned as is.
            r.Quantities(cls, (e, g, _) =>
            {
                var own = PartFields.Quantities(_, e);
                if (own is null) return Quantities(e, g, _);
                return new List<QuantitySet>(Quantities(e, g, _)) { own };
            });
            // Furnishing elements cut with priority 10 and all other classes with 40; the cutter
            // returns a body only for an element that is neither a void nor an open surface and
            // whose geometry has exactly one part, so null geometry or several parts give null.
            r.Cutter(cls, cls == "IfcFurnishingElement" ? 10 : 40, (e, m) =>
                !IsVoid(e) && !IsOpenSurface(e)
                && (Geometry(e, m, null)?.Parts is { Count: 1 } parts ? parts[0] : null) is { } part
                    ? part.Solid : null);
        }
        // The type class is registered separately with only a description and a material, outside
        // the loop above.
        r.Class(new ClassDescriptor(TypeClass, "Solid type",
        [
            new FieldDescriptor("description", "Description", "text"),
            new FieldDescriptor("material", "Material", "materialRef"),
        ], "#b9b2a6", "type"));
        Parts.Register(r);
        PartFields.Register();
        Families.Register(r);
        PartMembers.Register(r);
        // One PartIfc instance answers both the type-shape and the element-set service.
        var partIfc = new PartIfc();
        r.Service<IIfcTypeShapes>(partIfc);
        r.Service<IIfcElementSets>(partIfc);
        SketchConstraints.Register(r);
        OutlineSketches.Register(r);
        StairSketches.Register(r);
        ProfileBoards.Register(r);
        r.Service<IProjectUpgrade>(new FamilyPartUpgrade());
        r.Service<IProjectUpgrade>(new PartSketchUpgrade());
        r.Class(new ClassDescriptor("IfcElementAssembly", "Assembly", [], "#b9b2a6", "element"));
        r.Service<IGeometryFilter>(this);
        r.Service<IIfcExactBodies>(new StudioExactBodies());
        r.Service<IProjectUpgrade>(new RampSolidUpgrade());
        r.Service<IElementPlacement>(new StudioPlacement());
        r.Service<IElementFrames>(new PartFrames());
        r.Service<IElementRise>(new StudioRise());
        r.Service<IStoreyShift>(new StudioStoreyShift());
        r.Service<ICutFill>(new StudioCutFill());
        r.Service<IReferenceEditor>(new ReferenceSolids());
        // The update and deletion hooks each get their own Boxes instance.
        r.Service<IElementUpdate>(new Boxes());
        r.Service<IDeletion>(new Boxes());
        // The four sketch-based commands share Create and differ only in the kind string; ring,
        // box and wall go through CreateThick the same way.
        r.Command("extrude", "Extrude", (ctx, a) => Create(ctx, a, "extrude"));
        r.Command("sweep", "Sweep", (ctx, a) => Create(ctx, a, "sweep"));
        r.Command("revolve", "Revolve", (ctx, a) => Create(ctx, a, "revolve"));
        r.Command("loft", "Loft", (ctx, a) => Create(ctx, a, "loft"));
        r.Command("ring", "Ring", (ctx, a) => CreateThick(ctx, a, "ring"));
        r.Command("box", "Box", (ctx, a) => CreateThick(ctx, a, "box"));
        r.Command("wall", "Wall strip", (ctx, a) => CreateThick(ctx, a, "wall"));
        r.Command("primitive", "Primitive", Primitive);
        RegisterSubD(r);
        var subIfc = new SubDIfc();
        r.Service<IIfcElementSets>(subIfc);
        r.Service<IIfcExportFilter>(subIfc);
        RegisterEdits(r);
        RegisterOnFace(r);
        RegisterFollowMe(r);
        r.Command("setClass", "Change class", (ctx, a) =>
        {
            // An "ids" array takes precedence; otherwise the single "id" is used, and a missing id
            // becomes an empty string that is handed to Solid.
            var ids = a["ids"] is JsonArray ? Args.Ids(a) : [(string?)a["id"] ?? ""];
            foreach (var id in ids)
            {
                var e = Solid(ctx.Model, id);
                // With a "class" argument, ClassOf yields both the new class and its export name;
                // without one, the current class and exportAs are kept.
                var (cls, export) = a.ContainsKey("class")
                    ? ClassOf((string?)a["class"])
                    : (e.Class, (string?)e.Str("exportAs"));
                var attrs = e.CloneAttrs();
                if (export is not null) attrs["exportAs"] = export;
                else attrs.Remove("exportAs");
                string? pre;
                // An explicit predefinedType is trimmed and upper-cased, and a blank value clears
                // it. Otherwise the old value survives only when the effective export name
                // (exportAs, else class) is unchanged; changing IfcWall to IfcSlab with no
                // exportAs drops it.
                if (a.ContainsKey("predefinedType"))
                {
                    string? p = ((string?)a["predefinedType"])?.Trim().ToUpperInvariant();
                    pre = p is { Length: > 0 } ? p : null;
                }
                else pre = (export ?? cls) == (e.Str("exportAs") ?? e.Class) ? e.PredefinedType : null;
                // Only capitals, digits and underscores pass, so "Solid-1" is rejected once
                // upper-cased to SOLID-1.
                if (pre is not null && !System.Text.RegularExpressions.Regex.IsMatch(pre, "^[A-Z0-9_]+$"))
                    throw new CommandException($"„{pre}” is not a predefined type (capitals, digits and _).");
                // The storey and the type, aggregate and interference relations are captured
                // before the entity is removed, so they can be rebuilt around the replacement.
                string? story = Spatial.StoreyOf(ctx.Model, e.Id)?.Id;
                var touching = ctx.Model.Relations.Where(x => x.Touches(e.Id)
                                                              && x.Class is "IfcRelInterferesElements"
                                                                  or "IfcRelDefinesByType" or "IfcRelAggregates").ToList();
                ctx.Remove(e.Id);
                // The replacement keeps the same id, so relations can be rebuilt against it by id.
                ctx.Add(new Entity(e.Id, cls, e.Name, attrs, pre));
                if (story is not null) Spatial.Contain(ctx, story, e.Id);
                foreach (var x in touching)
                {
                    // Type and aggregate relations are rebuilt only when the element is on the
                    // related side and the relating entity still exists; interference relations
                    // are copied under a new id only when every endpoint still exists.
                    if (x.Class is "IfcRelDefinesByType" or "IfcRelAggregates")
                    {
                        if (x.Relating != e.Id && ctx.Model.Get(x.Relating) is not null)
                            ctx.Relate(x.Class, x.Relating, e.Id);
                    }
                    else if (ctx.Model.Get(x.Relating) is not null && x.Related.All(r2 => ctx.Model.Get(r2) is not null))
                        ctx.AddRelation(x with { Id = ctx.NewId() });
                }
            }
            return null;
        });
        r.Command("setType", "Solid type", (ctx, a) =>
        {
            var ids = Args.Ids(a);
            Entity? type = null;
            // A typeId wins; otherwise a name is matched case-insensitively among existing types
            // and a new empty type is created when none matches. With neither, type stays null and
            // the loop only clears each element's type.
            string? byId = (string?)a["typeId"];
            if (byId is not null)
            {
                type = Spatial.Require(ctx.Model, byId, TypeClass);
            }
            else
            {
                string? name = ((string?)a["name"])?.Trim();
                if (name is { Length: > 0 })
                {
                    type = ctx.Model.OfClass(TypeClass).FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (type is null)
                    {
                        type = new Entity(ctx.NewId(), TypeClass, name, new JsonObject());
                        ctx.Add(type);
                    }
                }
            }
            foreach (string id in ids)
            {
                var e = Solid(ctx.Model, id);
                // A placed part instance needs a type with a part definition; its stored values
                // are filtered through Parts.Kept against that type, and the values key is removed
                // when nothing is kept.
                if (Parts.IsInstance(e))
                {
                    if (Parts.DefOf(type) is null)
                        throw new CommandException($"„{e.Name}” is a placed part: give it another part, one with a definition.");
                    var attrs = e.CloneAttrs();
                    var keptValues = Parts.Kept(type, attrs["values"] as JsonObject);
                    if (keptValues is not null) attrs["values"] = keptValues;
                    else attrs.Remove("values");
                    ctx.Replace(e.With(null, attrs, null));
                }
                // The element's existing type relation is dropped before the new one is added.
                ctx.Unrelate("IfcRelDefinesByType", id);
                if (type is not null)
                    ctx.Relate("IfcRelDefinesByType", type.Id, id);
            }
            // The response carries the chosen or created type id, or null when the type was
            // cleared.
            return type is null ? null : new JsonObject { ["id"] = type.Id };
        });
        // Lists each offered class with its label and the predefined types it allows.
        r.Query("studio.classes", (_, _) =>
            new JsonArray(Offered.Select(o => (JsonNode?)new JsonObject
            {
                ["class"] = o.ifcClass, ["label"] = o.label,
                ["predefined"] = new JsonArray(o.predefined.Select(p => (JsonNode?)p).ToArray()),
            }).ToArray()));
        r.Command("boolean", "Boolean", (ctx, a) =>
        {
            // Accepts subtract, union, intersect or intersection in any case; a missing op fails
            // with an empty name in the message.
            string op = ((string?)a["op"])?.ToLowerInvariant() switch
            {
                "subtract" => "Subtract",
                "union" => "Union",
                "intersect" or "intersection" => "Intersection",
                var o => throw new CommandException($"„{o}” is not subtract, union or intersect."),
            };
            var target = ctx.Model.Get((string?)a["target"] ?? "")
                ?? throw new CommandException("Select the target first, then the elements to combine with it.");
            // Tools are de-duplicated and the target itself is excluded, so selecting only the
            // target fails the next check.
            var tools = (a["tools"] as JsonArray)?.Select(x => (string?)x).OfType<string>().Distinct().Where(x => x != target.Id).ToList() ?? [];
            if (tools.Count == 0) throw new CommandException("Select the target first, then the elements to combine with it.");
            var all = Rels(ctx.Model).ToList();
            // For union or intersection, the target must not already be the related operand of a
            // non-subtract relation.
            if (op != "Subtract" && all.Any(x => x.Related.Contains(target.Id) && TypeOf(x) != "Subtract"))
                throw new CommandException("The target is already another element's operand.");
            int added = 0;
            foreach (var t in tools)
            {
                var te = ctx.Model.Get(t) ?? throw new CommandException($"There is no {t}.");
                // A tool must sit in a storey to count as an element.
                if (ctx.Model.Get(t) is null || Spatial.StoreyOf(ctx.Model, t) is null)
                    throw new CommandException($"„{te.Name}” is not an element.");
                if (op != "Subtract" && all.Any(x => x.Related.Contains(t) && TypeOf(x) != "Subtract"))
                    throw new CommandException($"„{te.Name}” already takes part in a union or an intersection.");
                // If the pair target→tool already exists, repeating a subtract over an existing
                // subtract is skipped without counting; any other repeat, such as subtracting a
                // tool already united, fails.
                if (all.Any(x => x.Relating == target.Id && x.Related.Contains(t)))
                {
                    if (op != "Subtract" || !all.Any(x => x.Relating == target.Id && x.Related.Contains(t)
                                                          && TypeOf(x) == "Subtract"))
                        throw new CommandException($"„{te.Name}” already works on the target.");
                    continue;
                }
                // The reverse direction, tool acting on the target, is also refused, so two
                // elements never act on each other.
                if (all.Any(x => x.Relating == t && x.Related.Contains(target.Id)))
                    throw new CommandException($"„{te.Name}” already works on the target.");
                ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelInterferesElements", target.Id, [t],
                    new JsonObject { ["interferenceType"] = op, ["name"] = $"Zensaren {op.ToLowerInvariant()}" }));
                added++;
            }
            // Only newly created relations are counted in added.
            return new JsonObject { ["added"] = added };
        });
        r.Command("removeBoolean", "Remove operation", (ctx, a) =>
        {
            // Every boolean relation with any given id on either side is removed; a missing ids
            // array removes nothing and reports 0.
            var ids = (a["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet() ?? [];
            var all = Rels(ctx.Model).Where(x => ids.Contains(x.Relating) || x.Related.Any(ids.Contains)).ToList();
            foreach (var x in all) ctx.RemoveRelation(x.Id);
            return new JsonObject { ["removed"] = all.Count };
        });
        r.Command("operands", "Show operands", (ctx, a) =>
        {
            var e = ctx.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Select a united or intersected element.");
            // Only a target of a union or intersection has operands to show.
            if (!Rels(ctx.Model).Any(x => x.Relating == e.Id && TypeOf(x) != "Subtract"))
                throw new CommandException("Select a united or intersected element: its operands are shown for editing, or hidden again.");
            var attrs = e.CloneAttrs();
            // An explicit boolean "show" wins; otherwise the current showOperands flag is
            // inverted, a missing flag counting as false.
            bool show = a["show"] is JsonValue v && v.TryGetValue<bool>(out var b) ? b
                      : !(e.Attrs["showOperands"] is JsonValue cur && cur.TryGetValue<bool>(out var c) && c);
            // Hiding removes the attribute rather than storing false.
            if (show) attrs["showOperands"] = true; else attrs.Remove("showOperands");
            ctx.Replace(e.With(null, attrs, null));
            return new JsonObject { ["shown"] = show };
        });
        // Form information for the studio feature is served through FormInfo.
        r.Query("studio.feature", FormInfo);
    }
}
