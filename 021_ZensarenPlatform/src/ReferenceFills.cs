// A window or door in its wall through the stable commands: moving, copying and deleting. The
// wall's attrs list the openings it holds and which elements fill them; those lists are kept in
// step when a filling moves or goes, and a wall's delete takes its fillings with it.
using System.Text.Json.Nodes;

using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Filling membership lives only in the wall's ifcOpenings attrs; no back-reference is kept on the
/// filling.
/// </summary>
public sealed class ReferenceFills : IHostedPlacement, IDeletion
{
    // The openings a wall's own attrs claim filled, from the ifcOpenings array — whether the
    // element still exists is not checked here.
    public static IEnumerable<string> Fillers(Entity e) =>
        (e.Attrs["ifcOpenings"] as JsonArray ?? new()).OfType<JsonObject>()
            .SelectMany(o => o["fills"] as JsonArray ?? new()).OfType<JsonObject>().Select(f => (string?)f["id"]).OfType<string>();

    // The wall whose filling list names it: the attrs are the single source of truth. Null when
    // no wall names it.
    public static Entity? HostOf(IModelView m, string filler)
    {
        // The first wall naming it wins when several do.
        foreach (var e in m.Entities)
            if (e.Attrs["ifcOpenings"] is JsonArray && Fillers(e).Contains(filler)) return e;
        return null;
    }

    // The wall's attrs with one filling's rows removed; the filling list stays, even when empty.
    // Null when this wall names no such filling — nothing to change, nothing to write.
    public static JsonObject? Without(Entity host, string filler)
    {
        // Edits a clone so the host entity is untouched unless the caller writes it back.
        var attrs = host.CloneAttrs();
        bool named = false;
        foreach (var o in (attrs["ifcOpenings"] as JsonArray ?? new()).OfType<JsonObject>())
            if (o["fills"] is JsonArray fills)
                foreach (var f in fills.OfType<JsonObject>().Where(f => (string?)f["id"] == filler).ToList())
                { fills.Remove(f); named = true; }
        return named ? attrs : null;
    }

    // Take a filling off the wall that names it, writing the wall back without it.
    private static void Unfill(ICommandContext ctx, string filler)
    {
        var host = HostOf(ctx.Model, filler);
        if (host != null && Without(host, filler) is { } attrs)
            ctx.Replace(host.With(attrs: attrs));
    }

    // Stored-body elements that some wall names as a filling.
    public bool Handles(IModelView m, Entity e) => StoredBodies.Has(e) && HostOf(m, e.Id) != null;

    // The window's wall, per Handles.
    string? IHostedPlacement.HostOf(IModelView m, Entity e) =>
        StoredBodies.Has(e) ? HostOf(m, e.Id)?.Id : null;

    // A copy is placed as a fresh element; a move first takes the filling off its wall, then
    // transforms it with the rest of the selection.
    public IReadOnlyList<string> Transform(ICommandContext ctx, IReadOnlyList<Entity> elements, Placement2D t, bool copy)
    {
        var made = new List<string>();
        var ids = elements.Select(e => e.Id).ToHashSet();
        foreach (var e in elements)
        {
            // Re-read from the model: an earlier element in this loop may have removed or replaced
            // it.
            var f = ctx.Model.Get(e.Id);
            if (f == null) continue; // already gone from the model
            if (copy) made.Add(Placement.Copy(ctx, f, t));
            else { Unfill(ctx, f.Id); Placement.Transform(ctx, ctx.Model.Get(f.Id)!, t, ids); }
        }
        return made;
    }

    // A wall's delete takes its windows and doors with it, and the table bodies that only they
    // used. The deleted element is then taken off any wall that names it. Returns false so the
    // ordinary delete still runs.
    public bool Delete(ICommandContext ctx, string id)
    {
        var e = ctx.Model.Get(id);
        if (e == null || !StoredBodies.Has(e)) return false;
        var families = new HashSet<string>();
        // Distinct so a filling listed in two openings is removed once.
        foreach (var otherId in Fillers(e).Distinct().ToList())
        {
            var other = ctx.Model.Get(otherId);
            if (other == null || !StoredBodies.Has(other)) continue;
            if (StoredBodies.InstanceOf(other) is { } inst) families.Add(inst.Item1);
            ctx.Remove(otherId);
        }
        if (families.Count > 0)
        {
            // The wall's own table is kept even if nothing else uses it, since the wall's ordinary
            // delete still follows.
            var own = StoredBodies.InstanceOf(e)?.Item1;
            foreach (var other in ctx.Model.Entities)
                if ((string?)other.Attrs["bodyOf"] is { } t) families.Remove(t);
            foreach (var table in families)
                if (table != own) ctx.Remove(table);
        }
        // Runs for walls too, in case the deleted element is itself named as another wall's
        // filling.
        Unfill(ctx, id);
        return false;
    }
}
