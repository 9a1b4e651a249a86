using System.Collections.Concurrent;
using System.Globalization;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A field that isn't stored: its value is worked out when it's asked for. Whether it matches, what
/// it reads as, and what the table/filters/columns/properties/CSV show for it are defined here, so
/// they all agree (there's one place, not four).
/// </summary>
public sealed record DerivedField(string Key, string Label, Func<IModelView, Entity, string> Value);

/// <summary>A field whose value is computed from a per-query carrier rather than from the model view.</summary>
public sealed record QueriedField(string Key, string Label, Func<IQueryContext, Entity, string> Value);

/// <summary>
/// Registries are process-wide; updates build a new array and swap it in, so a reader holding an
/// array from Of or QueriedOf is not changed by later declarations.
/// </summary>
public static class DerivedFields
{
    /// <summary>
    /// Class names are keyed ordinally and case-sensitively, while field keys within a class are
    /// replaced case-insensitively on Add.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DerivedField[]> ByClass
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Kept apart from ByClass, so a class can have a derived field and a table-report field with
    /// the same key without one replacing the other.
    /// </summary>
    private static readonly ConcurrentDictionary<string, QueriedField[]> Queried
        = new(StringComparer.Ordinal);

    /// <summary>Declare a derived field for a model class (its Class name) — which may be an
    /// extension's class, not just an IFC one. A second declaration with the same Key replaces the
    /// first (so a backend can refine one); distinct keys accumulate.</summary>
    public static void Add(string cls, DerivedField field) =>
        ByClass.AddOrUpdate(cls, _ => [field],
            (_, old) => [.. old.Where(f => !string.Equals(f.Key, field.Key, StringComparison.OrdinalIgnoreCase)), field]);

    /// <summary>A number as a field shows it: rounded to six decimals, invariant culture.</summary>
    public static string Number(double v) =>
        Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>The derived fields declared for a model class (empty if none).</summary>
    public static IReadOnlyList<DerivedField> Of(string cls) =>
        ByClass.TryGetValue(cls, out var d) ? d : [];

    /// <summary>The derived field of an entity's class with the given key, if any.</summary>
    public static DerivedField? Find(Entity e, string key)
    {
        // Keys are compared after TagText.Squash on both sides, so a lookup can match a field
        // whose Key is spelled differently from the one asked.
        var k = TagText.Squash(key);
        return Of(e.Class).FirstOrDefault(f => TagText.Squash(f.Key) == k);
    }

    /// <summary>A derived field's value for an entity. A stored value, if the entity carries one,
    /// wins over the computed.</summary>
    public static string? Value(IModelView m, Entity e, string key)
    {
        var f = Find(e, key);
        // The stored-value check uses the declared Key, not the key asked for, so the attribute
        // lookup matches the spelling the field was registered under.
        if (f is null || e.Attrs[f.Key] is not null) return null;
        return f.Value(m, e);
    }

    /// <summary>
    /// Declare a field computed as a TABLE REPORT — sent to the database (e.g. "the built-up area
    /// this structure supports", "the rooms this door opens onto", "the drawings this object links
    /// to"), one single query for the whole entity set, the result carried back (so question sheets
    /// and <see cref="Value"/> aren't replicated per backend). Per class, as the evaluator, and the
    /// same key replaces the same.
    /// </summary>
    public static void AddQueried(string cls, QueriedField field) =>
        Queried.AddOrUpdate(cls, _ => [field],
            (_, old) => [.. old.Where(f => !string.Equals(f.Key, field.Key, StringComparison.OrdinalIgnoreCase)), field]);

    /// <summary>The table-report fields declared for a model class (empty if none).</summary>
    public static IReadOnlyList<QueriedField> QueriedOf(string cls) =>
        Queried.TryGetValue(cls, out var d) ? d : [];

    /// <summary>
    /// A table-report field's value for an entity, read out of a per-query carrier. Computed where
    /// the queries are run — the DB backend — which hands this to the table and to the filters'
    /// evaluator, so the two answers agree. A stored value, if the entity carries one, wins over
    /// the computed — the stored always wins.
    /// </summary>
    public static string? Value(IQueryContext q, Entity e, string key)
    {
        var k = TagText.Squash(key);
        // Same matching rule as Find, applied to the table-report fields.
        var f = QueriedOf(e.Class).FirstOrDefault(f => TagText.Squash(f.Key) == k);
        // The computed value is only read when the entity has no stored attribute under the
        // field's own Key.
        if (f is null || e.Attrs[f.Key] is not null) return null;
        return f.Value(q, e);
    }

    // Fields whose value is a named set, resolved at read-time (e.g. what an element type sets)
    // — the same keys, per model class, tried AFTER the field's own attributes.
    private static readonly ConcurrentDictionary<(string owner, string cls), NamedFieldsOf> Named = new();

    /// <summary>
    /// Declare a backend's named-fields reader for entities of a model class (e.g. set elements),
    /// under its own prefix. Backends call this once at configure — any model type works, not just
    /// IFC ones.
    /// </summary>
    public static void AddNamed(string owner, string cls, NamedFieldsOf of) => Named[(owner, cls)] = of;

    /// <summary>An element's named fields, over its host levels (field-set overriding the level, the
    /// further end of the path winning). Empty when its owner declares none.</summary>
    public static IReadOnlyList<NamedField> NamedOf(IModelView m, Entity e)
    {
        List<NamedField>? all = null;
        // Every owner registered for this class contributes, in dictionary order; readers
        // returning null or an empty list add nothing.
        foreach (var (key, of) in Named)
            if (key.cls == e.Class && of(m, e) is { Count: > 0 } own)
                (all ??= []).AddRange(own);
        // No list is allocated unless some reader returns fields.
        return all ?? [];
    }

    /// <summary>
    /// Find a named field by its dotted name — "Height", or "Door.Height" when the qualifier
    /// disambiguates (the level being asked, the drawing-naming set). Hidden for an element named in
    /// the set's excludes. Absent or hidden read the same: the asker decides the default.
    /// </summary>
    public static NamedField? FindNamed(IModelView m, Entity e, string name)
    {
        // Checking IsEmpty first skips calling every reader when no backend has registered named
        // fields; an empty name never matches.
        if (Named.IsEmpty || name.Length == 0) return null;
        var cut = name.LastIndexOf('.');
        var key = TagText.Squash(cut < 0 ? name : name[(cut + 1)..]);
        // A dot at index 0 yields no qualifier, so ".Height" is read as plain "Height" rather than
        // as a set with an empty name.
        var set = cut > 0 ? TagText.Squash(name[..cut]) : null;
        foreach (var f in NamedOf(m, e))
            if (TagText.Squash(f.Key) == key && (set is null || (f.Set is not null && TagText.Squash(f.Set) == set)))
                return f;
        return null;
    }
}

/// <summary>
/// A named field, wherever from. <see cref="Set"/> is the set — "Element,door" — it's declared
/// in: where the fields are declared apart from the formula, as in the .qto sets section. It
/// reads as they are — Key is the set's letter, Label its name — and a qualifier that is the
/// set's letter or its name both match.
/// </summary>
public sealed record NamedField(
    string Key, string Label, string Kind, double? Number, string? Text, string? Set = null,
    string? Description = null)
{
    /// <summary>What a table cell or a question sheet shows — what it reads as.</summary>
    public string Shown => Text ?? (Number is not { } n ? "" : Expr.Format(n, null));

    /// <summary>As an expression value — what an expression reads, and what a set's keyed
    /// element set lines are compared against.</summary>
    public XValue AsValue => Kind == "bool" && Number is { } b ? XValue.Of(b != 0d)
        : Number is { } n ? XValue.Of(n)
        : XValue.Read(Text ?? "");
}
