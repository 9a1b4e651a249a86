namespace Zensaren.Platform;

using System.Collections.Generic;
using System.Linq;
using Zensaren.Drawing;
using Zensaren.Model;

/// <summary>The element fields a filter / a schedule step may name: the typed columns (class, name, material, storey,
/// group, …) and <c>@text:&lt;tag_path&gt;</c> (the same value composition a <see cref="TextExecutor"/> stamp draws, so
/// filtering reads what its tag shows), with the stored attribute of that name as a fallback.</summary>
public static class ElementFacets
{
    public const string TextPrefix = "@text:";

    /// <summary>
    /// The bare tokens Known accepts after the @; a token missing here is refused even though
    /// Values has a case for it.
    /// </summary>
    public static readonly string[] Names = ["class", "category", "type", "name", "material", "storey", "group", "link", "phase", "demolished", "predefinedType", "structural"];

    /// <summary>Is this field address a facet name (with the leading @)?</summary>
    public static bool Is(string field) => field.StartsWith('@');

    /// <summary>Is this facet name one the resolver answers? @text needs a non-empty tag path; the bare tokens must be
    /// known.</summary>
    public static bool Known(string field) =>
        field.StartsWith(TextPrefix, System.StringComparison.Ordinal) ? field[TextPrefix.Length..].Trim().Length > 0 :
        Is(field) && System.Array.IndexOf(Names, field[1..]) >= 0;

    /// <summary>An element's values for a field address. "@text:&lt;path&gt;" gives the tag's composed value and the stored
    /// attribute of that name; the other facets read their typed column or derived axis, and an unknown one gives none.</summary>
    public static IReadOnlyList<string> Values(ElementFilter.Context ctx, Zensaren.Model.Entity e, string field)
    {
        IModelView model = ctx.Query.Model;
        if (field.StartsWith(TextPrefix, System.StringComparison.Ordinal))
        {
            var path = field[TextPrefix.Length..].Trim();
            var vs = new List<string>(2);
            // Compose the value the tag would draw, with the element's own quantities and the
            // context units, so a filter matches what the stamp shows.
            var live = TagText.Value(model, e, path, null, ctx.Units, ctx.QuantitiesOf(e));
            if (live != null && live.Length > 0) vs.Add(live);
            var stored = StoredValue(e, path); // The stored value, whether or not it still composes.
            // A stored value equal to the composed one is skipped, so a match on it is counted
            // once; a differing stale value still matches.
            if (stored != null && stored.Length > 0 && !vs.Contains(stored)) vs.Add(stored);
            return vs;
        }

        // Strips the leading @ only; the @text: form has already returned, so anything else is a
        // bare token or unknown, and an unknown one gives an empty list.
        return field[1..] switch
        {
            "class" => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(new[] { e.Class, e.Class.StartsWith("Ifc", System.StringComparison.Ordinal) ? e.Class[3..] : null, ctx.Query.Describe(e.Class)?.Label }.OfType<string>(), System.StringComparer.OrdinalIgnoreCase)),
            "category" => Strs(LineStyles.CategoryOf(e.Class)),
            "type" => Strs(ReferenceTypes.NameOf(model, e)),
            "name" => Strs(e.Name),
            "material" => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(ctx.MaterialsOf(e), id => model.Get(id)?.Name).OfType<string>(), x => x.Length > 0)).Distinct().ToList(),
            "storey" => Strs(Spatial.StoreyOf(model, e, true)?.Name),
            "group" => Strs(Groups.Of(model, e.Id)?.Name),
            "link" => Strs(Links.Of(model, e)?.Name ?? e.Str("linkId")),
            "phase" => ctx.PhaseNames(e.Str("phaseCreated") ?? ctx.DefaultPhase),
            "demolished" => e.Str("phaseDemolished") is { } d ? ctx.PhaseNames(d) : [],
            "predefinedType" => Strs(e.PredefinedType),
            "structural" => Strs(StructuralUsage.FieldValue(model, e)),
            _ => []
        };
    }

    /// <summary>
    /// Empty and null both give no values, so a blank column never matches an empty filter term.
    /// </summary>
    internal static IReadOnlyList<string> Strs(string s) => s is { Length: > 0 } ? [s] : [];

    /// <summary>The plain value of the stored attribute with this name (case-insensitive): the element's own keys first,
    /// then the keys inside its object-valued attributes; null when none has one.</summary>
    public static string StoredValue(Entity e, string name)
    {
        // The element's own keys win over a same-named key inside a nested object; a matching key
        // whose value is not a plain scalar is passed over, not returned.
        foreach (var (k, v) in  e.Attrs)  if (string.Equals(k, name, System.StringComparison.OrdinalIgnoreCase) && JText(v) is { } s) 
                return s;

        // Nested objects are searched one level deep only, in attribute order, and the first match
        // wins.
        foreach (var (_, v) in e.Attrs)
            if (v is System.Text.Json.Nodes.JsonObject bag)
                foreach (var (k, x) in bag)
                    if (string.Equals(k, name, System.StringComparison.OrdinalIgnoreCase) && JText(x) is { } s)
                        return s;
        
        return null;
    }

    /// <summary>A node's plain string / bool / number text; null when it is none of those.</summary>
    internal static string JText(System.Text.Json.Nodes.JsonNode n)
    {
        if (n is System.Text.Json.Nodes.JsonValue v)
        {
            if (v.TryGetValue<string>(out var s)) return s;
            // Booleans become lowercase "true"/"false" so they compare the same however the
            // attribute was written.
            if (v.TryGetValue<bool>(out var b)) return b ? "true" : "false";
            // Invariant culture keeps decimals as "2.5" rather than "2,5" under a comma locale, so
            // a match does not depend on the machine's settings.
            if (Zensaren.Model.Json.Number(v) is { } x) return x.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return null;
    }
}
