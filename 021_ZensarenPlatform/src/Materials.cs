/*
 * Finds, creates and classifies IfcMaterial entities and chooses their display colour. Materials
 * are matched by name, ignoring case, so Ensure reuses an existing material before it adds a new
 * one. Category checks use a stored "category" attribute when one is set, and fall back to
 * keywords in the name only for the Finish category. Colours come from a stored "color" attribute,
 * or else from DefaultColor's keyword rules, and end at one grey fallback.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;

namespace Zensaren.Platform;

public static class Materials
{
    public static readonly string[] Categories = ["Structure", "Finish", "Insulation", "Membrane", "Other"];

    /// <summary>
    /// Returns the first match in the order OfClass yields, so when two materials share a name
    /// apart from case, only one can be found.
    /// </summary>
    public static Entity? Find(IModelView m, string name) =>
        m.OfClass("IfcMaterial").FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Repeated calls with the same name return the same entity. The colour argument is used only
    /// when a new material is created, and an existing material's colour is left as it is.
    /// </summary>
    public static Entity Ensure(IEdit edit, string name, string? color = null)
    {
        var material = Find(edit.Model, name);
        if (material is not null) return material;
        material = new Entity(edit.NewId(), "IfcMaterial", name, new JsonObject { ["color"] = color ?? DefaultColor(name) });
        edit.Add(material);
        return material;
    }

    public static bool InCategory(IModelView m, string? materialId, string category)
    {
        if (m.Get(materialId!) is not { Class: "IfcMaterial" } material) return false;
        var stated = material.Str("category");
        // A stated category decides the answer, after trimming and ignoring case. Without one,
        // only "Finish" can be true, through the name keywords in IsFinish.
        if (stated is { Length: > 0 })
            return string.Equals(stated.Trim(), category, StringComparison.OrdinalIgnoreCase);
        return string.Equals(category, "Finish", StringComparison.OrdinalIgnoreCase) && IsFinish(material);
    }

    public static bool IsFinish(Entity material)
    {
        var category = material.Str("category");
        if (category is { Length: > 0 })
            return string.Equals(category.Trim(), "Finish", StringComparison.OrdinalIgnoreCase);
        // Keywords match as substrings of the lower-cased name: "Gypsum board" contains "gypsum",
        // so it counts as a finish.
        var lower = material.Name.ToLowerInvariant();
        return new[]
        {
            "plaster", "render", "paint", "tile", "gypsum", "plasterboard", "drywall", "parquet", "laminate",
            "carpet", "skim", "finish", "tencu", "glet", "vopsea", "faian", "gresie", "parchet", "rigips", "gips-carton",
            "finisaj", "zugr",
        }.Any(lower.Contains);
    }

    public static bool Joins(IModelView m, Entity e)
    {
        var id = CutOrder.MainMaterial(e, m);
        // Joining is assumed when the element has no main material or the id does not resolve to
        // an IfcMaterial.
        return id is null || m.Get(id) is not { Class: "IfcMaterial" } material
            ? true
            : MaterialGraphics.JoinsOf(material);
    }

    /// <summary>
    /// A missing id or entity gives the neutral grey. A found entity's stored colour wins, and its
    /// name decides the colour only when none is stored.
    /// </summary>
    public static string ColorOf(IModelView m, string? materialId) =>
        materialId is not null && m.Get(materialId) is { } material
            ? material.Str("color") ?? DefaultColor(material.Name)
            : "#c9ced6";

    public static string DefaultColor(string name)
    {
        // Rules are tried in order and the first hit wins. A name matching both "insulation" and
        // "brick" gets the insulation colour, because that rule comes first. Matching is ordinal
        // and runs on the folded name.
        var n = MaterialLook.Fold(name);
        bool has(params string[] w) => w.Any(x => n.Contains(x, StringComparison.Ordinal));
        if (has("insulation", "xps", "eps", "wool")) return "#f2c46d";
        if (has("glass", "glazing", "sticla", "geam")) return "#9cc8e8";
        if (has("brick", "caramid")) return "#b5654a";
        if (has("concrete", "beton")) return "#a8a8a8";
        if (has("plaster", "render", "tencu")) return "#e8e2d6";
        if (has("parquet", "parchet", "laminat")) return "#b98a5a";
        if (has("timber", "wood", "lemn", "oak", "stejar", "plank")) return "#c08a4f";
        if (has("aac", "bca")) return "#d9d6cf";
        if (has("steel", "otel", "inox", "alumin", "metal", "zinc")) return "#9a9fa6";
        return "#c9ced6";
    }
}
