using System.Text.Json.Nodes;

namespace Zensaren.Model;

/// <summary>
/// One change to an entity or a relationship, as it was before and as it is after; null on one side when
/// the change made or removed it.
/// </summary>
public sealed record Change<T> where T : class
{
    public Change(string Id, T? Before, T? After, int Order)
    {
        this.Id = Id;
        this.Before = Before;
        this.After = After;
        this.Order = Order;
    }

    /// <summary>The entity, or relationship, this change is about.</summary>
    public string Id { get; init; }
    public T? Before { get; init; }
    public T? After { get; init; }
    /// <summary>The spot in file order the thing holds.</summary>
    public int Order { get; init; }

    public void Deconstruct(out string Id, out T? Before, out T? After, out int Order)
    {
        Id = this.Id;
        Before = this.Before;
        After = this.After;
        Order = this.Order;
    }
}

/// <summary>One logged edit, with enough on each side of it to make it again or undo it by itself.</summary>
/// <param name="Entities">Every change to an entity, with the entity itself on either side</param>
/// <param name="Relations">Every change to a relationship, with the relationship itself on either side</param>
/// <param name="Author">Who made it</param>
/// <param name="Reverts">The sequence number of the transaction this undoes, if any</param>
/// <param name="Redoes">The sequence number of the transaction this puts back, if any</param>
/// <param name="At">When it was made</param>
public sealed record Transaction(
    long Seq, string Label, IReadOnlyList<Change<Entity>> Entities, IReadOnlyList<Change<Relation>> Relations,
    DateTimeOffset At, string Author = "me", long? Reverts = null, long? Redoes = null)
{
    /// <summary>How many entity and relationship changes it holds</summary>
    public int Count => Entities.Count + Relations.Count;

    /// <summary>The ids of every thing this one is about</summary>
    public IEnumerable<string> TouchedIds() => Entities.Select(c => c.Id).Concat(Relations.SelectMany(Concerned)).Distinct();

    /// <summary>The ids a relationship change concerns: the relationship itself and, when only its members
    /// changed, the relating side and the members that came or went; otherwise everything on either
    /// side.</summary>
    public static IEnumerable<string> Concerned(Change<Relation> c)
    {
        yield return c.Id;
        // Only when relating, class and attributes are all equal is this a pure membership change,
        // so only the side and the members that came or went are concerned.
        if (c.Before is { } before && c.After is { } after && before.Relating == after.Relating &&
            before.Class == after.Class && JsonNode.DeepEquals(before.Attrs, after.Attrs))
        {
            yield return after.Relating;
            // Members compared as sets, so a reorder alone yields no member ids.
            var previous = before.Related.ToHashSet();
            var next = after.Related.ToHashSet();
            foreach (var id in next)
                if (!previous.Contains(id)) yield return id;
            foreach (var id in previous)
                if (!next.Contains(id)) yield return id;
            yield break;
        }
        // Otherwise every id on both sides is listed; duplicates are left for TouchedIds to drop.
        foreach (var relation in new[] { c.Before, c.After }.Where(r => r is not null))
        {
            yield return relation!.Relating;
            foreach (var id in relation.Related) yield return id;
        }
    }
}
