using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>
/// Brings a project's section hatching settings up to the current revision. A material
/// saved before revision 2 keeps the hatch its name used to give it, unless it names a
/// hatch itself or is a membrane. A project saved before revision 3 draws surface
/// hatches on paper, and one saved before revision 4 aligns hatches to the view.
/// </summary>
public sealed class MaterialHatchUpgrade : IProjectUpgrade
{
    public const string RevKey = "hatchRev";
    public const int Rev = 4;

    /// <summary>Set true on a project upgraded from before revision 3.</summary>
    public const string PaperKey = "paperSurfaceHatches";

    public static bool PaperSurfaces(Zensaren.Model.IModelView m) => PaperSurfaces(Spatial.Project(m));

    public static bool PaperSurfaces(Zensaren.Model.Entity? project)
        => project?.Attrs[PaperKey] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>Set true on a project upgraded from before revision 4; a project that
    /// has not said aligns hatches to the element.</summary>
    public const string ViewAlignKey = "viewAlignedHatches";

    public static string AlignDefault(Zensaren.Model.IModelView m) => AlignDefault(Spatial.Project(m));

    public static string AlignDefault(Zensaren.Model.Entity? project)
        => project?.Attrs[ViewAlignKey] is JsonValue v && v.TryGetValue<bool>(out var b) && b
            ? "view" : "element";

    public (System.Collections.Generic.IReadOnlyList<Zensaren.Model.Entity>, System.Collections.Generic.IReadOnlyList<Zensaren.Model.Relation>)
        Upgrade(System.Collections.Generic.IReadOnlyList<Zensaren.Model.Entity> entities,
                System.Collections.Generic.IReadOnlyList<Zensaren.Model.Relation> relations)
    {
        // A set without a project is handed back unchanged and no revision is written, so the
        // upgrade runs again the next time it is loaded.
        var project = entities.FirstOrDefault(e => e.Class == "IfcProject");
        if (project is null) return (entities, relations);
        // A project with no revision counts as revision 0 and takes every step below; the number
        // is truncated, so a stored 3.7 reads as 3.
        var saved = Zensaren.Model.Json.Number(project.Attrs[RevKey]) is { } n ? (int)n : 0;
        // Only moving forward: a project at or past the current revision, including one from a
        // later one, is left untouched.
        if (saved >= Rev) return (entities, relations);
        return (entities.Select(e =>
        {
            if (e.Id == project.Id)
            {
                var a = e.CloneAttrs();
                a[RevKey] = Rev;
                // The flags are set only on upgrade, so a project created new never carries them
                // and reads false, meaning paper off and element alignment.
                if (saved < 3) a[PaperKey] = true;
                if (saved < 4) a[ViewAlignKey] = true;
                return e.With(attrs: a);
            }

            // Materials are checked against the project's saved revision and not against each
            // other, so every material in a pre-2 project is looked at once, in the same pass that
            // stamps the revision.
            if (e.Class != "IfcMaterial" || saved >= 2) return e;
            return Kept(e, saved);
        }).ToList(), relations);
    }

    /// <summary>Stores the hatch a material's name gave it before, where that differs
    /// from what it resolves to now. A material that names its own hatch, or a
    /// membrane, is left as it is.</summary>
    private static Zensaren.Model.Entity Kept(Zensaren.Model.Entity material, int saved)
    {
        if (material.Attrs["section"] is JsonObject current && current.ContainsKey("hatch")) return material;
        // Resolved with no view, overrides or context, so the comparison is against the name-based
        // default alone.
        var resolved = Zensaren.Drawing.MaterialGraphics.Resolve(material, "section", null, false, null, null, null);
        if (resolved.Membrane) return material;
        var legacy = Zensaren.Drawing.MaterialGraphics.LegacyFromName(material.Name, saved);
        // Nothing is written when the old and new hatches agree, which keeps unchanged materials
        // as the same entity.
        if (legacy == resolved.Hatch) return material;
        var attrs = material.CloneAttrs();
        var section = attrs["section"] as JsonObject ?? new JsonObject();
        // A null legacy hatch is stored as an empty string so the material now names a hatch and
        // is skipped by the ContainsKey check on any later pass.
        section["hatch"] = legacy ?? "";
        attrs["section"] = section;
        return material.With(attrs: attrs);
    }
}
