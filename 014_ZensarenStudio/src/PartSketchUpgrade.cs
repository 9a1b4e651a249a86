using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// Moves a solid type's geometry from the placeholder point list to a sketch region.
/// A part with the old shape gets its sketched definition; parts that are already
/// sketched, or that sketching leaves unchanged, pass through untouched.
/// </summary>
public sealed class PartSketchUpgrade : IProjectUpgrade
{
    public (IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations) Upgrade(
        IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
    {
        bool needs(Entity e) => e.Class == "ZensarenSolidType" &&
            Parts.DefOf(e) is { } part &&
            (part["bodies"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Any(b => b["sketch"] == null && b["points"] is JsonArray);
        // Without any old point-list body the input lists come back unchanged.
        if (!entities.Any(needs)) return (entities, relations);
        return (entities.Select(e =>
        {
            if (e.Class != "ZensarenSolidType" || Parts.DefOf(e) is not { } part) return e;
            var sketched = Parts.Sketched(part);
            // Sketched returns the same object when it has nothing to change, so the entity is
            // kept as is.
            if (ReferenceEquals(sketched, part)) return e;
            var attrs = e.CloneAttrs();
            attrs["def"] = sketched;
            return e.With(attrs: attrs);
        }).ToList(), relations);
    }
}
