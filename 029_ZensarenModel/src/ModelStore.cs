namespace Zensaren.Model;

/// <summary>
/// An edit that applies each step to the store at once and records every entity and relationship it
/// touched, as it was before the edit and as it is now, with its spot in file order. Several steps on one
/// thing are one change.
/// </summary>
internal sealed class TransactionBuilder : IEdit
{
    public TransactionBuilder(ModelStore store, Func<string> newId)
    {
        this.store = store;
        this.newId = newId;
    }

    private ModelStore store;
    private Func<string> newId;
    public IModelView Model => store;
    public string NewId() => newId();

    private readonly Dictionary<string, Change<Entity>> _entities = new();
    private readonly List<string> _entityOrder = new();
    private readonly Dictionary<string, Change<Relation>> _relations = new();
    private readonly List<string> _relationOrder = new();

    private void Record(string id, Entity? after)
    {
        // A later step on the same thing keeps the first Before and Order and only moves After, so
        // one change spans the whole edit.
        if (_entities.TryGetValue(id, out var change)) _entities[id] = change with { After = after };
        else
        {
            // Order -1 marks something not yet in the store; Add and PutRelation fill in its real
            // spot after it is placed.
            _entities[id] = new Change<Entity>(id, store.Get(id), after, store.OrderOf(id) ?? -1);
            _entityOrder.Add(id);
        }
    }

    private void Record(string id, Relation? after)
    {
        if (_relations.TryGetValue(id, out var change)) _relations[id] = change with { After = after };
        else
        {
            _relations[id] = new Change<Relation>(id, store.GetRelation(id), after, store.OrderOf(id) ?? -1);
            _relationOrder.Add(id);
        }
    }

    public void Add(Entity entity)
    {
        // Entity and relationship ids share one space, so a relationship id is also refused.
        if (store.Get(entity.Id) is not null || store.GetRelation(entity.Id) is not null)
            throw new ModelException($"There is already an entity {entity.Id}.");
        Record(entity.Id, entity);
        var i = _entities[entity.Id].Order;
        // A thing removed earlier in this edit keeps its recorded spot when it comes back; a new
        // one takes whatever spot the store gives it.
        store.Put(entity, i < 0 ? null : i);
        if (_entities[entity.Id].Order < 0) _entities[entity.Id] = _entities[entity.Id] with { Order = store.OrderOf(entity.Id)!.Value };

    }

    public void Replace(Entity entity)
    {
        var old = store.Get(entity.Id) ?? throw new ModelException($"There is no entity {entity.Id}.");
        // Class is fixed, so Change Before and After always have the same class.
        if (old.Class != entity.Class) throw new ModelException("An entity cannot change its class.");
        Record(entity.Id, entity);
        store.Put(entity);
    }

    public void Remove(string id)
    {
        // Removing something already gone is a no-op, which also stops the dependent recursion at
        // things removed twice.
        if (store.Get(id) is null) return;

        var dependents = new List<string>();
        // Snapshot with ToList because the loop removes and rewrites relationships in the store.
        foreach (var relation in store.RelationsOf(id).ToList())
        {
            // Openings go with what they void, fillings with their opening, and an opening with its filling.
            if (relation.Class is "IfcRelVoidsElement" or "IfcRelFillsElement" && relation.Relating == id)
                dependents.AddRange(relation.Related);
            // A filling removed takes its opening with it.
            if (relation.Class == "IfcRelFillsElement" && relation.Related.Contains(id)) dependents.Add(relation.Relating);

            if (relation.Relating == id) RemoveRelation(relation.Id);
            else
            {
                var rest = relation.Related.Where(x => x != id).ToList();
                // Checked before the relationship goes, since the usage is found through it.
                if (relation.Class == "IfcRelAssociatesMaterial" && rest.Count == 0)
                {
                    // A layer set usage that no element uses any more goes as well.
                    if (store.Get(relation.Relating) is { Class: "IfcMaterialLayerSetUsage" }) dependents.Add(relation.Relating);
                }
                if (rest.Count == 0) RemoveRelation(relation.Id);
                else PutRelation(relation with { Related = rest });
            }
        }

        // The entity is recorded and deleted only after its relationships, so no relationship is
        // left pointing at it.
        Record(id, (Entity?)null);
        store.Delete(id);

        // Dependents go after, each with its own relationships and dependents in turn.
        foreach (var dependentId in dependents) Remove(dependentId);
    }

    public Relation Relate(string relationClass, string relating, string related)
    {
        if (store.Get(relating) is null) throw new ModelException($"There is no entity {relating}.");
        if (store.Get(related) is null) throw new ModelException($"There is no entity {related}.");

        var current = store.RelationRelating(related, relationClass);
        // Already related to this side: nothing changes and no change is recorded.
        if (current is not null && current.Relating == relating) return current;

        // A member sits in at most one relationship of a class, so it leaves any other first.
        Unrelate(relationClass, related);
        var existing = store.RelationsOf(relating, relationClass).FirstOrDefault(r => r.Relating == relating);
        var relation = existing is null
            ? new Relation(newId(), relationClass, relating, [related])
            : existing with { Related = [.. existing.Related, related] };
        PutRelation(relation);
        return relation;
    }

    public void Unrelate(string relationClass, string related)
    {
        // Snapshot because PutRelation and RemoveRelation change what RelatedBy returns.
        foreach (var relation in store.RelatedBy(related, relationClass).ToList())
        {
            var rest = relation.Related.Where(x => x != related).ToList();
            if (rest.Count == 0) RemoveRelation(relation.Id);
            else PutRelation(relation with { Related = rest });
        }
    }

    public void AddRelation(Relation relation)
    {
        if (store.GetRelation(relation.Id) is not null || store.Get(relation.Id) is not null)
            throw new ModelException($"There is already a relationship {relation.Id}.");
        foreach (var id in relation.Related.Prepend(relation.Relating))
            if (store.Get(id) is null) throw new ModelException($"There is no entity {id}.");
        PutRelation(relation);
    }

    public void ReplaceRelation(Relation relation)
    {
        var current = store.GetRelation(relation.Id) ?? throw new ModelException($"There is no relationship {relation.Id}.");
        if (current.Class != relation.Class) throw new ModelException("A relationship cannot change its class.");
        foreach (var id in relation.Related.Prepend(relation.Relating))
            if (store.Get(id) is null) throw new ModelException($"There is no entity {id}.");
        PutRelation(relation);
    }

    private void PutRelation(Relation r)
    {
        Record(r.Id, r); var i = _relations[r.Id].Order;
        store.Put(r, i < 0 ? null : i);
        if (_relations[r.Id].Order < 0) _relations[r.Id] = _relations[r.Id] with { Order = store.OrderOf(r.Id)!.Value };
    }

    public void RemoveRelation(string id)
    {
        // Missing relationships are ignored, so nothing is recorded for them.
        if (store.GetRelation(id) is null) return;
        Record(id, (Relation?)null);
        store.DeleteRelation(id);
    }

    /// <summary>The changes in the order they were first made, each as it was before the edit touched it
    /// and as it is now; something made and then removed again is not among them.</summary>
    public IReadOnlyList<Change<Entity>> EntityChanges =>
        _entityOrder.Select(id => _entities[id]).Where(c => c.Before is not null || c.After is not null).ToList();
    /// <summary>
    /// Something made and then removed has null on both sides and is left out.
    /// </summary>
    public IReadOnlyList<Change<Relation>> RelationChanges =>
        _relationOrder.Select(id => _relations[id]).Where(c => c.Before is not null || c.After is not null).ToList();

    /// <summary>Puts everything the edit changed back as it was, each thing at its spot in file order.</summary>
    public void Rollback() =>
        Replaying.Revert(store, _entityOrder.Select(id => _entities[id]).ToList(), _relationOrder.Select(id => _relations[id]).ToList());
}

/// <summary>Plays recorded changes into the store, backwards or forwards.</summary>
internal static class Replaying
{
    /// <summary>Undoes the changes, last first: relationships that were made go, then each entity is put
    /// back as it was at its spot, or goes if it was made, then the relationships that were there before
    /// come back at their spots.
    /// </summary>
    public static void Revert(ModelStore s, IReadOnlyList<Change<Entity>> entities, IReadOnlyList<Change<Relation>> relations)
    {
        // Made relationships go first so no relationship refers to an entity while it is removed.
        foreach (var c in relations.Reverse())
            if (c.Before is null) s.DeleteRelation(c.Id);
        foreach (var c in entities.Reverse())
            if (c.Before is null) s.Delete(c.Id);
            else s.Put(c.Before, c.Order);
        // Earlier relationships return last, once every entity they name is back.
        foreach (var c in relations.Reverse())
            if (c.Before is not null) s.Put(c.Before, c.Order);
    }

    /// <summary>Makes the changes again, in order: relationships that were removed go, then each entity is
    /// put as it is after at its spot, or goes if it was removed, then the relationships that remain are put
    /// at their spots.
    /// </summary>
    public static void Apply(ModelStore s, IReadOnlyList<Change<Entity>> entities, IReadOnlyList<Change<Relation>> relations)
    {
        // Removed relationships go first, before their entities are removed.
        foreach (var c in relations)
            if (c.After is null) s.DeleteRelation(c.Id);
        foreach (var c in entities)
            if (c.After is null) s.Delete(c.Id);
            else s.Put(c.After, c.Order);
        // Kept relationships go in last, after every entity they name exists.
        foreach (var c in relations)
            if (c.After is not null) s.Put(c.After, c.Order);
    }
}
