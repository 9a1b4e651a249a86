namespace Zensaren.Platform;

using System.Text.Json.Nodes;
using Zensaren.Model;

/// <summary>One single-material band a column's finish wraps over its core — a column's "jacket".
/// `Material` is an IfcMaterial's id; `Thickness` the band's depth outward.
/// `Faces` is which of the four faces the layer covers; omitted, it is all round.
/// `Name` and `Category` are the band's label and category.</summary>
public sealed record WrapLayer(
    string Material,
    double Thickness,
    string? Name = null,
    string? Category = null,
    IReadOnlyList<string>? Faces = null)
{
    /// <summary>True if this band wraps the face whose outward normal is +x/-x/+y/-y.</summary>
    public bool Covers(string face) => Faces == null || Faces.Contains(face);
}

/// <summary>A column's wrap layers — its jacket, as wall finishLayers are the wall's.</summary>
public static partial class ColumnLayers
{
    /// <summary>The column type's property holding the wrap — its JSON, a list in side
    /// to side order: [{"material","thickness"}].</summary>
    public const string Key = "finishLayers";

    /// <summary>A band's part tag — its ordinal, counted from 1.</summary>
    public static string PartKey(int index) => $"layer:{index + 1}";

    /// <summary>The wrap layers as written on a column type.</summary>
    public static JsonArray Write(IEnumerable<WrapLayer> layers)
        => new(layers.Select(l =>
        {
            var o = new JsonObject
            {
                ["material"] = l.Material,
                ["thickness"] = l.Thickness,
            };
            if (l.Name != null) o["name"] = l.Name;
            if (l.Category != null) o["category"] = l.Category;
            // Faces are written only when present, so a layer that is all round comes back from
            // Parse with null faces.
            if (l.Faces != null) o["faces"] = new JsonArray(l.Faces.Select(f => (JsonNode)f).ToArray());
            return (JsonNode)o;
        }).ToArray());

    /// <summary>The faces a layer can cover — its outward plan normal.</summary>
    public static readonly string[] Faces = ["+x", "-x", "+y", "-y"];

    /// <summary>The wrap layers a column type carries (side to side); empty if there's no node.</summary>
    public static List<WrapLayer> Parse(IEdit edit, JsonNode? node)
    {
        if (node == null) return [];
        if (node is not JsonArray a) throw new CommandException("A column's finish layers are a list: [{material, thickness, faces?}].");
        var layers = new List<WrapLayer>();
        foreach (var l in a)
        {
            if (l is not JsonObject o) throw new CommandException("Every finish layer is an object: material and thickness.");
            string? material = ((string?)o["material"])?.Trim();
            if (string.IsNullOrEmpty(material))
                throw new CommandException("Every finish layer needs a material.");
            // The negated test also rejects NaN, which compares false with everything; thickness
            // is in metres, so 0.5 is the 500 mm limit.
            if (Json.Number(o["thickness"]) is not { } t || !(t > 0) || t > 0.5)
                throw new CommandException("Every finish layer needs a thickness, over 0 and at most 500 mm.");
            // An id that's no IfcMaterial is taken as a material's name.
            string id = edit.Model.Get(material) is { Class: "IfcMaterial" } m ? m.Id : Materials.Ensure(edit, material).Id;
            string? category = null;
            // The category is matched without regard to case but stored in the spelling from
            // Materials.Categories, so "gypsum" would become whatever form that list holds.
            if ((string?)o["category"] is { } cs && cs.Trim().Length > 0)
                category = Materials.Categories.FirstOrDefault(x => string.Equals(x,
                    cs.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new CommandException($"„{cs.Trim()}” is not a layer's category ({string.Join(", ", Materials.Categories)}).");
            List<string>? faces = null;
            if (o["faces"] is JsonArray fa)
            {
                faces = [];
                foreach (var f in fa)
                    faces.Add(((string?)f) is { } fn && Faces.Contains(fn)
                        ? fn : throw new CommandException("A finish layer's faces are " + string.Join(", ", Faces) + "."));
                // Repeated faces collapse here, so ["+x","+x"] counts as one face, and only after
                // that is the count checked against 0 and 4.
                faces = faces.Distinct().ToList();
                if (faces.Count == 0) throw new CommandException("A finish layer covers at least one face (leave faces out for all round).");
                // Four distinct faces means all round, so the list is dropped and the layer is
                // stored like one that omits faces; Covers then answers true for every face.
                if (faces.Count == 4) faces = null;
            }
            string? name = (string?)o["name"];
            // A blank or all-space name is stored as null, so the band's label then falls back to
            // the material's name.
            name = name != null && name.Trim().Length > 0 ? name.Trim() : null;
            // Rounding to six places keeps thickness to the micrometre, so 0.0125000001 is stored
            // as 0.0125.
            layers.Add(new WrapLayer(id, Math.Round(t, 6), name, category, faces));
        }
        return layers;
    }

    /// <summary>The wrap layers a column type stores, as <see cref="Write"/> put them; empty without a type or a wrap.</summary>
    public static List<WrapLayer> Read(Entity? type)
    {
        if (type?.Attrs[Key] is not JsonArray a) return [];
        return a.OfType<JsonObject>()
            .Where(o => (string?)o["material"] is { Length: > 0 } && Json.Number(o["thickness"]) is > 0)
            .Select(o => new WrapLayer((string)o["material"]!, Json.Number(o["thickness"])!.Value,
                (string?)o["name"], (string?)o["category"],
                (o["faces"] as JsonArray)?.Select(f => (string?)f).OfType<string>().ToList()))
            .ToList();
    }

    /// <summary>A column's bands: its core first, then each wrap layer outward;
    /// null if the id is no placed column or its type carries no wrap.</summary>
    public static IReadOnlyList<LayerBand>? BandsOf(IModelView m, string id)
    {
        var e = m.Get(id);
        if (e == null || e.Class != "IfcColumn" || e.Attrs["at"] == null) return null;
        var type = Types.Of(m, id, "IfcColumnType");
        var wrap = Read(type);
        if (wrap.Count == 0) return null;
        string core = type?.Str("material") ?? "";
        // The core band has zero depth at 0 and ordinal 0; when the type has no material, core is
        // the empty string and the label falls back to "Core".
        var bands = new List<LayerBand> { new(0, 0, core, m.Get(core)?.Name ?? "Core", 0, Core: true) };
        double from = 0;
        // Bands run outward with no gaps, so layers of 0.02 and 0.015 give the spans 0–0.02 and
        // 0.02–0.035.
        for (int i = 0; i < wrap.Count; i++)
        {
            var l = wrap[i];
            bands.Add(new LayerBand(from, from + l.Thickness, l.Material,
                l.Name ?? m.Get(l.Material)?.Name ?? $"Layer {i + 1}", i + 1, false, null, null,
                null, 0, Category: l.Category));
            from += l.Thickness;
        }
        return bands;
    }
}

/// <summary>A member asking to be told a group's lifecycle. Both moments are optional.</summary>
public interface IInstanceMembers
{
    /// <summary>The group's property type was edited.</summary>
    void Edited(ICommandContext ctx, IEdit edit) { }

    /// <summary>The group is newly placed.</summary>
    void Placed(ICommandContext ctx, Entity group) { }
}
