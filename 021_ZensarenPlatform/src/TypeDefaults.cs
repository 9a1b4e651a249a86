using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Keeps elements typed: an element whose type an edit deleted takes the first type left
/// of that class, in the project's order (<see cref="TypeOrder"/>); with none left it stays untyped.</summary>
public static class TypeDefaults
{
    private const string ByType = "IfcRelDefinesByType";

    /// <summary>Settles what the edit left, inside the same edit.</summary>
    public static void Settle(IEdit edit)
    {
        var gone = edit.EntityChanges.Where(c => c.Before is not null && c.After is null)
            .ToDictionary(c => c.Id, c => c.Before!.Class);
        if (gone.Count == 0) return;
        var m = edit.Model;
        foreach (var c in edit.RelationChanges.ToList())
        {
            if (c.Before is not { Class: ByType } r || !gone.TryGetValue(r.Relating, out var cls)) continue;
            // The elements the deleted type had, still here and typed by nothing else now.
            var left = r.Related.Where(id => m.Get(id) is not null && m.RelatingOf(id, ByType) is null).ToList();
            if (left.Count == 0 || TypeOrder.Ordered(m, cls).FirstOrDefault() is not { } type) continue;
            foreach (var id in left) edit.Relate(ByType, type.Id, id);
        }
    }
}
