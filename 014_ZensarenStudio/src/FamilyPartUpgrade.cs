using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// Rewrites the former family model for the solid type model. Family classes classify
/// as solid types, and instances become part instances typed by a solid type per former
/// family. Placements and own part definitions are untouched.
/// </summary>
public sealed class FamilyPartUpgrade : IProjectUpgrade
{
    public const string OldClass = "ZensarenFamily", OldInstanceClass = "ZensarenFamilyInstance";

    public (IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations) Upgrade(
        IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
    {
        // Nothing old to rewrite returns the same lists, so running the upgrade twice is harmless.
        if (!entities.Any(e => e.Class is OldClass or OldInstanceClass)) return (entities, relations);

        var families = entities.Where(e => e.Class == OldClass).Select(e => e.Id).ToHashSet();
        var typed = new Dictionary<string, List<string>>();
        var converted = entities.Select(e =>
        {
            if (e.Class == OldClass) return new Entity(e.Id, "ZensarenSolidType", e.Name, e.CloneAttrs(), e.PredefinedType);
            if (e.Class != OldInstanceClass) return e;
            var attrs = e.CloneAttrs();
            var family = e.Str("familyId");
            attrs.Remove("familyId");
            attrs["operation"] = "part";
            // Only the exportAs value equal to the new class is dropped; any other export choice
            // is kept.
            if (attrs["exportAs"] is JsonValue export && export.TryGetValue<string>(out var proxy) && proxy == "IfcBuildingElementProxy")
                attrs.Remove("exportAs");
            // An instance whose familyId is null or names no family in this project keeps no
            // typing relation but is still converted.
            if (family != null && families.Contains(family))
                (typed.TryGetValue(family, out var members) ? members : typed[family] = new()).Add(e.Id);
            return new Entity(e.Id, "IfcBuildingElementProxy", e.Name, attrs, e.PredefinedType);
        }).ToList();
        var added = relations.ToList();
        // Typing rides on an IfcRelDefinesByType to the type entity. Ids derive from the
        // type entity so the upgrade stays a function of its input.
        foreach (var (family, members) in typed)
            added.Add(new Relation(GlobalId.FromGuid(new Guid(Md5.HashData(
                Encoding.UTF8.GetBytes("zensaren-family-part:" + family)))), "IfcRelDefinesByType", family, members));
        return (converted, added);
    }
}
