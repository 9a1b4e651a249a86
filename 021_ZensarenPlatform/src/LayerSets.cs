using Zensaren.Model;
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>
/// Layer sets: a type (wall, floor, ceiling, roof) as an ordered stack of materials, and an
/// occurrence's use of that stack. This is the one representation that is parsed from edits,
/// written back to specs and laid out as bands for drawing.
///
/// A type's layer set is an IfcMaterialLayerSet. An occurrence's use of it is an
/// IfcMaterialLayerSetUsage. Both are related through IfcRelAssociatesMaterial.
/// </summary>
public static class LayerSets
{
    // ---- reading ----

    /// <summary>A length in metres as millimetres, to a tenth.</summary>
    public static string Millimetres(double m) =>
        (Math.Round(m * 10000) / 10).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A type's layer set, if it has one.</summary>
    public static Entity? Of(IModelView m, string typeId) =>
        m.RelatingOf(typeId, "IfcRelAssociatesMaterial") is { Class: "IfcMaterialLayerSet" } set ? set : null;

    /// <summary>A type's layers in order — empty when it has none.</summary>
    public static IReadOnlyList<MaterialLayer> LayersOf(IModelView m, string typeId)
        => Of(m, typeId) is { } set ? Layers.Read(set) : Array.Empty<MaterialLayer>();

    // ---- specs ----

    /// <summary>An edited type's layers, read from JSON: material named (a layer's color, when it
    ///     creates one), thickness.</summary>
    public static IReadOnlyList<LayerSpec> Parse(JsonNode node, string what = "A type")
    {
        if (node is not JsonArray array) throw new CommandException($"{what} needs its layers.");
        var specs = new List<LayerSpec>();
        foreach (JsonNode? item in array)
        {
            if (item is not JsonObject layer) throw new CommandException("Every layer is an object: material and thickness.");
            string material = ((string?)layer["material"])?.Trim() ?? "";
            double? thickness = Json.Number(layer["thickness"]);
            // Only positive bounds count; zero, negative or missing become null, so a layer
            // without them runs the full height.
            double? from = Json.Number(layer["from"]) is > 0 and { } f ? f : null;
            double? to = Json.Number(layer["to"]) is > 0 and { } t ? t : null;
            if (material.Length == 0) throw new CommandException("Every layer needs a material.");
            // A thickness of zero passes here; Validate still requires some layer to be thicker
            // than zero.
            if (thickness is null or < 0) throw new CommandException("Every layer needs a thickness.");
            // The top must clear the bottom, or zero when there is none, by more than 1e-6. With
            // from 0.5, a to of 0.5 is refused and 0.6 is accepted.
            if (to is { } up && up <= (from ?? 0) + 1e-6) throw new CommandException("A layer's top must be above its bottom.");
            // A priority runs from 0 to 100 and is rounded to a whole number.
            int? priority = null;
            if (layer["priority"] is JsonValue pv)
            {
                var p = Json.Number(pv);
                if (p is null or < 0 or > 100) throw new CommandException("A layer's priority runs from 0 to 100.");
                // The range is checked before rounding, so 99.6 is accepted and becomes 100, while
                // 100.4 is refused.
                priority = (int)Math.Round(p.Value);
            }
            // A note made only of spaces counts as absent; a kept note is trimmed.
            string? note = layer["note"] is JsonValue nv && nv.TryGetValue<string>(out string? n) && n.Trim().Length > 0 ? n.Trim() : null;
            if (note is { Length: > 2000 }) throw new CommandException("A layer's note is at most 2000 characters.");
            // Category: one of `Materials.Categories`, compared case-insensitively; null when absent.
            string? category = null;
            if (layer["category"] is JsonValue cv && cv.TryGetValue<string>(out string? cs) && cs.Trim().Length > 0)
                category = Materials.Categories.FirstOrDefault(x => string.Equals(x, cs.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new CommandException($"„{cs.Trim()}” is not a layer's category ({string.Join(", ", Materials.Categories)}).");
            // The overrides this layer draws with, as a material's kind of view. Null when absent or empty.
            JsonObject? layerGraphics = layer["graphics"] switch
            {
                null => null,
                JsonObject go => go.Count > 0 ? (JsonObject)go.DeepClone() : null,
                _ => throw new CommandException("A layer's graphics are {cutLine?, separatorLine?, hatch?, fill?, …, byScale?}, as a material's kind of view."),
            };
            // The core flag is true only for a JSON boolean true; any other value counts as not
            // core.
            specs.Add(new LayerSpec(material, thickness.Value, (layer["core"] as JsonValue) is { } cv2 && cv2.TryGetValue<bool>(out bool core) && core,
                (string?)layer["color"], (string?)layer["name"], from, to, ParseParts(layer["parts"]), priority, note, category,
                ExtendDown: True(layer["extendDown"]), ExtendUp: True(layer["extendUp"]), Graphics: layerGraphics));
        }
        // Per-layer checks run while reading; checks across layers wait until every layer is read.
        Validate(specs, what);
        return specs;
    }

    /// <summary>Sparse overrides: extendDown / extendUp default false, so the wire only carries them
    ///     when true.</summary>
    private static bool True(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out bool b) && b;

    private static IReadOnlyList<LayerPartSpec>? ParseParts(JsonNode? node)
    {
        // An empty or absent parts array gives null, so a layer has parts only when it has at
        // least one.
        if (node is not JsonArray array || array.Count == 0) return null;
        var parts = new List<LayerPartSpec>();
        foreach (JsonNode? item in array)
        {
            if (item is not JsonObject p) throw new CommandException("Every piece of a layer in its height is an object: material and height.");
            string material = ((string?)p["material"])?.Trim() ?? "";
            if (material.Length == 0) throw new CommandException("Every piece of a layer in its height needs a material.");
            // A missing, zero or negative height is refused; the height is then read again, now
            // known to be positive.
            if (Json.Number(p["height"]) is not > 0) throw new CommandException("Every piece of a layer in its height needs a height.");
            parts.Add(new LayerPartSpec(material, Json.Number(p["height"])!.Value, (string?)p["name"] is { Length: > 0 } nm ? nm : null, (string?)p["color"]));
        }
        return parts;
    }

    /// <summary>Validated layers — at least one, one core at most, thicknesses not negative, still a
    ///     thickness somewhere.</summary>
    public static void Validate(IReadOnlyList<LayerSpec> layers, string what = "A type")
    {
        if (layers.Count == 0) throw new CommandException($"{what} needs at least one layer.");
        // Written as !(>= 0) so that NaN fails too, since every comparison with NaN is false;
        // infinity is checked apart.
        if (layers.Any(l => !(l.Thickness >= 0) || double.IsInfinity(l.Thickness)))
            throw new CommandException("Every layer needs a thickness.");
        if (layers.Count(l => l.Core) > 1) throw new CommandException("Only one layer can be the core.");
        // Zero-thickness layers are allowed only beside at least one with a thickness, so the
        // stack is never flat.
        if (!layers.Any(l => l.Thickness > 0)) throw new CommandException($"{what} needs at least one layer with a thickness.");
        // A core must be thicker than zero, since the layers are laid out around it.
        if (layers.Any(l => l.Core && !(l.Thickness > 0))) throw new CommandException("The core needs a thickness.");
    }

    /// <summary>Each layer's material, by name, the first of that name creating it (with the layer's
    ///     color, when it has one) — the same name meaning the same material is how materials are
    ///     shared.</summary>
    public static List<MaterialLayer> Resolve(IEdit edit, IReadOnlyList<LayerSpec> layers)
        => layers.Select((l, i) =>
        {
            // Ensure gets the color only as a first use; a later layer with the same name keeps
            // the material that already exists.
            string material = Materials.Ensure(edit, l.Material, l.Color).Id;
            // A part's material resolves the same way, by name, the first of that name creating it.
            List<LayerPart>? parts = l.Parts is { Count: > 0 } ps
                ? ps.Select(p => new LayerPart(Materials.Ensure(edit, p.Material, p.Color).Id, p.Height, p.Name)).ToList()
                : null;
            // The graphics are checked against the model.
            return new MaterialLayer(material, l.Thickness, l.Core, l.Name, l.From, l.To, parts, l.Priority, l.Note, l.Category,
                ExtendDown: l.ExtendDown ? true : null, ExtendUp: l.ExtendUp ? true : null,
                Graphics: DraftingResources.CheckLayerGraphics(edit.Model, l.Graphics, $"Layer {i + 1}'s graphics"));
        }).ToList();

    /// <summary>A type's layers back to specs, so an edit starts from what is there.</summary>
    public static LayerSpec SpecOf(IModelView m, MaterialLayer l) =>
        new(m.Get(l.Material)?.Name ?? "Material", l.Thickness, l.Core, null, l.Name, l.From, l.To,
            l.Parts?.Select(p => new LayerPartSpec(m.Get(p.Material)?.Name ?? "Material", p.Height, p.Name, null)).ToList(),
            l.Priority, l.Note, l.Category, l.ExtendDown ?? false, l.ExtendUp ?? false, l.Graphics?.DeepClone() as JsonObject);

    // ---- a type's stack ----

    /// <summary>Attach a layer set to a type, with these layers: the set, named after the type, and
    ///     the relation to it.</summary>
    public static Entity Attach(IEdit edit, Entity type, IReadOnlyList<LayerSpec> layers)
    {
        // The set is added before the relation that points to it.
        var set = new Entity(edit.NewId(), "IfcMaterialLayerSet", type.Name, Layers.Write(Resolve(edit, layers)));
        edit.Add(set);
        edit.Relate("IfcRelAssociatesMaterial", set.Id, type.Id);
        return set;
    }

    /// <summary>Give a type its layer set from layer specs — replacing one it has (the type keeps its
    ///     identity), or attaching a new one.</summary>
    public static void Rewrite(IEdit edit, Entity type, IReadOnlyList<LayerSpec> layers)
    {
        // Materials are resolved before the set is touched, so a layer naming a new material finds
        // it already in the edit.
        List<MaterialLayer> resolved = Resolve(edit, layers);   // first, so added materials exist
        // Replacing keeps the set's id and its other attributes, so the relation to the type and
        // any usages pointing at the set stay valid.
        if (Of(edit.Model, type.Id) is { } set) edit.Replace(set.With(null, Layers.Write(resolved, set.CloneAttrs())));
        else Attach(edit, type, layers);
    }

    /// <summary>Lay an occurrence out by its type's layer set: its usage, with the side, the offset
    ///     and the direction — or no usage when the type has no layer set.</summary>
    public static void LayOut(IEdit edit, Entity occurrence, Entity type, string direction, Func<IReadOnlyList<MaterialLayer>, bool, double> offset, bool? negativeWhenNew = null)
    {
        Entity? set = Of(edit.Model, type.Id);
        Entity? usage = UsageOf(edit.Model, occurrence.Id);
        // With no layer set on the type, a stale usage is removed so the occurrence is not drawn
        // with layers its type no longer has.
        if (set is null) { if (usage is not null) edit.Remove(usage.Id); return; }
        IReadOnlyList<MaterialLayer> layers = Layers.Read(set);
        // A usage that already exists keeps its side, so re-laying out after a type edit never
        // flips an occurrence; negativeWhenNew only picks the side of a new usage, and null counts
        // as positive.
        bool negative = usage is not null ? Layers.ReadUsage(usage)?.Negative == true : negativeWhenNew == true;
        // The offset is computed after the side is known, because the callback gets the side as
        // its second argument.
        JsonObject attrs = Layers.WriteUsage(new LayerUsage(set.Id, negative, offset(layers, negative)));
        // The direction is written after the usage attributes, so it is set on every layout, new
        // or replaced.
        attrs["layerSetDirection"] = direction;
        if (usage is null)
        {
            var u = new Entity(edit.NewId(), "IfcMaterialLayerSetUsage", "", attrs);
            edit.Add(u);
            edit.Relate("IfcRelAssociatesMaterial", u.Id, occurrence.Id);
        }
        else edit.Replace(usage.With(null, attrs));
    }

    /// <summary>An occurrence's layers in space, from its layer-set usage — or null when it has no
    ///     usage.</summary>
    public static IReadOnlyList<LayerBand>? BandsOf(IModelView m, string occurrenceId)
    {
        Entity? usage = UsageOf(m, occurrenceId);
        // Null when there is no usage, it cannot be read, or the set it points to is gone.
        if (usage is null || Layers.ReadUsage(usage) is not { } use ||
            m.Get(use.ForLayerSet) is not { } set) return null;
        IReadOnlyList<MaterialLayer> layers = Layers.Read(set);
        IReadOnlyList<(double From, double To)> bands = Layers.Bands(layers, use);
        int core = Layers.CoreIndex(layers);
        // A material's rank from the cut-order table is used only when the table has a number for
        // it.
        JsonObject? table = CutOrder.MaterialsOf(m);
        return layers.Select((l, i) => new LayerBand(
            bands[i].From, bands[i].To, l.Material,
            l.Name ?? (m.Get(l.Material)?.Name ?? $"Layer {i + 1}"),
            i, i == core, l.From, l.To, l.Parts,
            Layers.Rank(l.Priority, table is not null && Json.Number(table[l.Material]) is { } r ? (int)r : (int?)null, i == core),
            l.Category, l.ExtendDown ?? false, l.ExtendUp ?? false, l.Graphics)).ToList();
    }

    /// <summary>An occurrence's drawn bands: its layer set's layers, or else
    ///     <see cref="ColumnLayers"/>'s.</summary>
    public static IReadOnlyList<LayerBand>? DrawnBandsOf(IModelView m, string occurrenceId)
        => BandsOf(m, occurrenceId) ?? ColumnLayers.BandsOf(m, occurrenceId);

    /// <summary>A band's group — <c>core</c>, <c>finishes</c>, <c>insulation</c>, <c>membranes</c>
    ///     or <c>otherLayers</c> — read off the layer's category, else the material's.</summary>
    public static string SubOf(IModelView m, LayerBand band)
    {
        // The core is always "core", whatever its category or material.
        if (band.Core) return "core";
        Entity? e = m.Get(band.Material);
        // A finish material reads as a finish unless the layer has a category of its own.
        if (band.Category is null && e is not null && Materials.IsFinish(e)) return "finishes";
        // The layer's category wins over the material's; both are compared in lower case.
        string? c = (band.Category ?? e?.Str("category")?.Trim())?.ToLowerInvariant();
        return c switch { "finish" => "finishes", "insulation" => "insulation", "membrane" => "membranes",
            _ => "otherLayers" };
    }

    /// <summary>Whether a band reads as a finish rather than structure.</summary>
    public static bool IsFinish(IModelView m, LayerBand band) => SubOf(m, band) == "finishes";

    /// <summary>Flip which side an occurrence's layers grow out to, negating its offset.</summary>
    public static bool Flip(IEdit edit, string occurrenceId)
    {
        Entity? usage = UsageOf(edit.Model, occurrenceId);
        // False when there is no usage or it cannot be read; nothing is changed then.
        if (usage is null || Layers.ReadUsage(usage) is not { } u) return false;
        // Side and offset flip together, so the layers mirror about the reference line rather than
        // jumping across it: an offset of 0.1 on the positive side becomes -0.1 on the negative
        // side.
        edit.Replace(usage.With(null, Layers.WriteUsage(u with
        { Negative = !u.Negative, Offset = -u.Offset })));
        return true;
    }

    /// <summary>An occurrence's layer-set usage, if it has one.</summary>
    public static Entity? UsageOf(IModelView m, string occurrenceId) =>
        m.RelatingOf(occurrenceId, "IfcRelAssociatesMaterial") is { Class: "IfcMaterialLayerSetUsage" } usage ? usage : null;
}
