/*
 * Finds the material name and section hatch for one part key of an entity. A corridor kind picks
 * the material when the entity has one. Otherwise an IfcPavement tries its layer material first,
 * then its surface or base attribute. When no material id is found, both results are null.
 */
using Zensaren.Drawing;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

public static class SectionLooks
{
    public static (string?, string?) Of(IModelView m, Entity e, string key)
    {
        var kind = CorridorKinds.Of(e);
        string? id;
        if (kind != null)
        {
            id = kind.MaterialOf(e, key);
        }
        else
        {
            id = e.Class == "IfcPavement" ? PathTypes.LayerMaterial(m, e, key) : null;
            id ??= e.Class == "IfcPavement"
                ? key switch
                {
                    "surface" or "kerb" or "sidewalk" or "gutter" => e.Str("surfaceMaterial"),
                    "base" => e.Str("baseMaterial"),
                    _ => null,
                }
                : null;
        }
        if (id == null) return (null, null);

        var material = m.Get(id);
        var standard = MaterialStandards.Of(m);
        // When the id matches no model object, a valid GlobalId gives no hatch, and any other
        // string is passed to Resolve in place of a material.
        var resolved = material is null
            ? (GlobalId.IsValid(id) ? null : MaterialGraphics.Resolve(null, "section", id, false, null, standard, null))
            : MaterialGraphics.Resolve(material, "section", null, false, null, standard, null);
        // The name falls back to the raw id.
        return (material?.Name ?? id, resolved?.Hatch);
    }
}
