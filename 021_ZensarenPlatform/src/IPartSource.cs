using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>One part of a part-aware element's assembly: a stable key and its named values
/// (column name → value).</summary>
public sealed record ElementPart(
    string Key,
    IReadOnlyDictionary<string, FieldValue> Fields)
{
    /// <summary>The part's plan footprint; null when the source has no footprint data.</summary>
    public IReadOnlyList<Vec3>? Points { get; init; }

    /// <summary>Builds a part from its key and named values: string, number and bool values
    /// become field values; anything else is a missing value.</summary>
    public static ElementPart Of(string key, params (string Name, object? Value)[] values)
    {
        // Field names match case-insensitively, so "Width" and "width" are the same column; a
        // later duplicate name overwrites the earlier value.
        var fields = new Dictionary<string, FieldValue>(StringComparer.OrdinalIgnoreCase);
        // Values are matched by runtime type. A boxed float, long or decimal is not a double or
        // int here, so it becomes a missing value.
        foreach (var (name, v) in values)
            fields[name] = v switch
            {
                FieldValue fv => fv,
                string s => FieldValue.OfText(s),
                double d => new FieldValue(d, null),
                int i => new FieldValue(i, null),
                bool b => new FieldValue(b ? 1.0 : 0.0, b ? "yes" : "no"),
                _ => FieldValue.Missing,
            };
        // An empty values list yields a part with no fields. Points is left null, meaning no
        // footprint data.
        return new ElementPart(key, fields);
    }
}

/// <summary>Exposes an element's assembly as ordinary data parts for content queries.</summary>
public interface IPartSource
{
    /// <summary>The parts source type this producer serves.</summary>
    string Source { get; }

    /// <summary>A noun for the source, shown on the drawing under its title.</summary>
    string Label { get; }

    /// <summary>The source's known part data columns: keys into
    /// <see cref="ElementPart.Fields"/> with their units.</summary>
    IReadOnlyList<(string Name, string Unit)> Fields { get; }

    /// <summary>The element's assembly parts. Empty when the element has no assembly.</summary>
    IEnumerable<ElementPart> PartsOf(IQueryContext query, Entity element);

    /// <summary>Every loose part this source knows, keyed by the assembly that carries it.
    /// Empty by default.</summary>
    public IEnumerable<(Entity Assembly, ElementPart Part)> LooseParts(IQueryContext query) =>
        [];
}
