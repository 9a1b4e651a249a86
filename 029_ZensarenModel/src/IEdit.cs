namespace Zensaren.Model;

/// <summary>
/// The edit surface a step hands out: every write to the model goes through it, and it keeps the
/// changes made so far so that follow-ups can see what the step did.
/// </summary>
public interface IEdit
{
    /// <summary>The model as it stands, with this edit's changes applied.</summary>
    IModelView Model { get; }
    /// <summary>A fresh id for a new entity or relationship.</summary>
    string NewId();

    void Add(Entity entity);
    /// <summary>Puts a new version of an existing entity; its class cannot change.</summary>
    void Replace(Entity entity);
    /// <summary>Removes an entity with its relationships and the things that depend on it.</summary>
    void Remove(string id);

    /// <summary>Puts <paramref name="related"/> under <paramref name="relating"/> in a relationship of the class,
    /// out of any other relationship of that class.</summary>
    Relation Relate(string relationClass, string relating, string related);
    /// <summary>Takes <paramref name="related"/> out of every relationship of the class.</summary>
    void Unrelate(string relationClass, string related);
    void AddRelation(Relation relation);
    void ReplaceRelation(Relation relation);
    void RemoveRelation(string id);

    /// <summary>The entity changes made so far, in the order first touched.</summary>
    IReadOnlyList<Change<Entity>> EntityChanges { get; }
    /// <summary>The relationship changes made so far, in the order first touched.</summary>
    IReadOnlyList<Change<Relation>> RelationChanges { get; }
}
