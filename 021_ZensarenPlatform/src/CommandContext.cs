/*
 * Gives a command one object for the query, the module catalog, the model and entity edits, and
 * gates entity writes. Add, Replace and Remove check the entity before forwarding it to the
 * wrapped edit. Entities whose class has no owning module and no stored body are refused. Entities
 * carrying a linkId are refused unless allowLinked is set. Relation edits, NewId and the change
 * lists pass straight through.
 */
using Zensaren.Model;
using Zensaren.Platform.Coordination;
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

sealed class CommandContext(IEdit edit, ModuleCatalog catalog, IQueryContext query, bool allowLinked = false)
    : ICommandContext, IEdit
{
    public IQueryContext Query => query;
    public IModelView Model => edit.Model;
    public IServices Services => catalog;
    public string NewId() => edit.NewId();
    public ClassDescriptor? Describe(string ifcClass) => catalog.Class(ifcClass);
    public IDeliveries Deliveries => query.Deliveries;
    public Zensaren.Platform.Cde.References.IReferenceFiles ReferenceFiles => query.ReferenceFiles;

    // A link's elements are seen, never edited: the write is refused at the one place every command passes.
    private void EnsureEditable(Entity e)
    {
        // This check comes before the allowLinked return, so allowLinked never lifts it.
        if (catalog.OwnerOf(e.Class) is null && !StoredBodies.Has(e))
            throw new CommandException($@"„{e.Name}” ({e.Class}) belongs to a module this product does not have: here it can only be seen.");
        if (allowLinked) return;
        // linkId names the link entity; it is looked up only for the message, which shows ? when
        // no such entity exists.
        if (e.Str("linkId") is { } m)
        {
            var L = edit.Model.Get(m);
            throw new CommandException($@"„{e.Name}” belongs to the link „{L?.Name ?? "?"}”: it can be seen, not edited. Manage → Links: unlink it, convert it to native, or open it on its own.");
        }
    }
    public void Add(Entity entity) { EnsureEditable(entity); edit.Add(entity); }
    /// <summary>
    /// Replace checks the stored entity, not the incoming one, so dropping linkId from the new copy
    /// does not get past the check; an id not yet in the model is forwarded unchecked.
    /// </summary>
    public void Replace(Entity entity) { if (edit.Model.Get(entity.Id) is { } old) EnsureEditable(old); edit.Replace(entity); }
    /// <summary>
    /// An id not in the model is forwarded to the edit without a check.
    /// </summary>
    public void Remove(string id) { if (edit.Model.Get(id) is { } old) EnsureEditable(old); edit.Remove(id); }
    public Relation Relate(string relationClass, string relating, string related) => edit.Relate(relationClass, relating, related);
    public void Unrelate(string relationClass, string related) => edit.Unrelate(relationClass, related);
    public void AddRelation(Relation relation) => edit.AddRelation(relation);
    public void ReplaceRelation(Relation relation) => edit.ReplaceRelation(relation);
    public void RemoveRelation(string id) => edit.RemoveRelation(id);
    public IReadOnlyList<Change<Entity>> EntityChanges => edit.EntityChanges;
    public IReadOnlyList<Change<Relation>> RelationChanges => edit.RelationChanges;
}
