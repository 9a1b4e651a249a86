namespace Zensaren.Model;

public static class EditRelations
{
    /// <summary>
    /// Relates the whole related set to relating as one edit, under one relationship of relationClass.
    /// Members already related elsewhere in the class move here; what relating had before stays, and the
    /// new members come after it.
    /// </summary>
    public static void RelateAll(this IEdit edit, string relationClass, string relating,
        IEnumerable<string> related)
    {
        // Duplicates in related are dropped here, keeping first-seen order, so a member listed
        // twice is added once.
        var seen = new HashSet<string>();
        var newMembers = new List<string>();
        foreach (var id in related)
            if (seen.Add(id))
                newMembers.Add(id);

        // An empty set changes nothing and records no change.
        if (newMembers.Count == 0)
            return;

        // Every relationship (other than this one) that touches the set, with the rest of its members.
        var elsewhere = new Dictionary<string, Relation>();
        // Relationships already relating to relating are skipped; their members stay put and are
        // sorted out below.
        foreach (var id in newMembers)
            foreach (var relation in edit.Model.RelatedBy(id, relationClass))
                if (relation.Relating != relating) elsewhere[relation.Id] = relation;

        foreach (var other in elsewhere.Values)
        {
            // Members of the set leave the other relationship; one left with nobody is removed,
            // not kept empty.
            var rest = other.Related.Where(x => !seen.Contains(x)).ToList();
            if (rest.Count == 0) edit.RemoveRelation(other.Id);
            else edit.ReplaceRelation(other with { Related = rest });
        }

        // What was already related stays in the order it was given, with the new ones after it.
        var current = ((IModelView)edit.Model).RelationsOf(relating, relationClass)
            .FirstOrDefault(r => r.Relating == relating);
        // Only members not yet related are appended, so existing ones keep their place, e.g. had
        // [a, b], related [b, c] gives [a, b, c].
        var had = current is null ? [] : current.Related.ToHashSet();
        var added = newMembers.Where(x => !had.Contains(x)).ToList();

        if (current is null)
        {
            // With no relationship yet, added is every new member, since had is empty.
            edit.AddRelation(new Relation(edit.NewId(), relationClass, relating, added));
            return;
        }
        // When nothing new came, the relationship is left untouched and no change is recorded for
        // it.
        if (added.Count > 0)
            edit.ReplaceRelation(current with { Related = [.. current.Related, .. added] });
    }
}
