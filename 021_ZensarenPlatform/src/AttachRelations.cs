using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>An element's end attached to other elements' bodies is a <em>relationship</em> — one
/// <c>IfcRelConnectsElements</c> per target, its payload naming which end it attaches, the offset and the mode.</summary>
public static class AttachRelations
{
    /// <summary>The payload's key for which end of the <em>element</em> it attaches.</summary>
    public const string EndKey = "attach";

    /// <summary>Every relationship that attaches the <paramref name="end"/> of <paramref name="id"/> to something else.</summary>
    public static IEnumerable<Relation> Of(IModelView m, string id, string end)
        => m.RelationsOf(id, "IfcRelConnectsElements")
            .Where(r => r.Related.Contains(id) && r.Relating != id && (string?)r.Attrs?[EndKey] == end);

    /// <summary>The attachment the element's end has, or <c>null</c> if it has none.</summary>
    public static AttachState? State(IModelView m, Entity e, string end)
    {
        // Only relations where e is related and another element relates count, so a relation from
        // e to itself never does.
        var rels = Of(m, e.Id, end).ToList();
        if (rels.Count == 0) return null;
        // Offset and mode come from the first relation only; Set writes the same values to every
        // relation of one end.
        JsonObject a = rels[0].Attrs!;
        // State built from relations never carries a level; a level attachment has to be stored
        // another way.
        return new AttachState(end, rels.Select(r => r.Relating).Distinct().ToList(), null,
            Json.Number(a["offset"]) ?? 0, (string?)a["mode"] ?? Attachments.Both, true, null);
    }

    public static void Set(IEdit edit, Entity e, AttachSpec spec)
    {
        // Clearing first makes Set replace the end's targets rather than add to them; an empty
        // target list therefore just detaches the end.
        Clear(edit, e, spec.End);
        foreach (string target in spec.Targets)
            edit.AddRelation(new Relation(edit.NewId(), "IfcRelConnectsElements", target, [e.Id], new JsonObject
            {
                [EndKey] = spec.End, ["offset"] = spec.Offset, ["mode"] = spec.Mode, ["name"] = $"Zensaren attach {spec.End}"
            }));
    }

    public static void Clear(IEdit edit, Entity e, string end)
    {
        foreach (var r in Of(edit.Model, e.Id, end).ToList()) edit.RemoveRelation(r.Id);
    }
}
