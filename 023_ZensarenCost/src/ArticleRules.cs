using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>A rule ties an article to a material or a category of material; one naming neither is read as none.</summary>
public sealed record ArticleRule(string Id, string? Material, string? Category, ArticleRef Article)
{
    public const string Class = "ZensarenArticleRule";

    public static ArticleRule? Read(Entity e)
    {
        var article = ArticleRef.Read(e.Attrs);
        // A rule naming neither material nor category could never match, so it is dropped; the
        // article's part is cleared because the rule, not the article, decides what gets measured.
        if (article is null || (e.Str("material") is null && e.Str("category") is null)) return null;
        return new(e.Id, e.Str("material"), e.Str("category"), article with { Part = null });
    }

    public static List<ArticleRule> All(IModelView m)
        => m.OfClass(Class).Select(Read).OfType<ArticleRule>().ToList();

    /// <summary>An exact material, when the rule names one, decides alone; otherwise the
    /// category does. A rule without material or category match speaks nothing.</summary>
    public bool Matches(IModelView m, string? materialId)
    {
        // A set without a material never matches any rule.
        if (materialId is null) return false;
        // A named material decides alone, and the category is not consulted even when it would
        // match.
        if (Material is not null) return Material == materialId;
        return Category is not null && Parts.InCategory(m, materialId, Category);
    }
}

/// <summary>What an article measures, when its sets are split by where they lie: absent for
/// the element whole; "core", "finishes", "layer:<i>", "material:<id>", "category:<name>",
/// "demolition" after it.</summary>
public static class Parts
{
    public const string Core = "core", Finishes = "finishes", LayerPrefix = "layer:",
        MaterialPrefix = "material:", CategoryPrefix = "category:", Demolition = "demolition";

    public static string? Parse(string? s)
    {
        s = s?.Trim();
        // Blank and "all" both mean the element whole, which is carried as null.
        if (string.IsNullOrEmpty(s) || s == "all") return null;
        if (s is Core or Finishes or Demolition) return s;
        // A bare prefix such as "layer:" is refused because nothing follows it; whatever follows
        // is not checked further here.
        if (s.StartsWith(LayerPrefix, StringComparison.Ordinal) && s.Length > LayerPrefix.Length
            || s.StartsWith(MaterialPrefix, StringComparison.Ordinal) && s.Length > MaterialPrefix.Length
            || s.StartsWith(CategoryPrefix, StringComparison.Ordinal) && s.Length > CategoryPrefix.Length) return s;
        throw new CommandException("An article measures the whole element, its core, its finishes, a layer (layer:0), a material (material:<id>), a category of material (category:Finish) or its demolition.");
    }

    /// <summary>Whether a material sits in a catalogue category.</summary>
    public static bool InCategory(IModelView m, string materialId, string category)
        => Materials.InCategory(m, materialId, category);

    /// <summary>A part's layer index, when it names one - "layer:0", "layer:0:demolition".</summary>
    public static int? LayerIndex(string? part)
    {
        if (part is null || !part.StartsWith(LayerPrefix, StringComparison.Ordinal)) return null;
        var rest = part[LayerPrefix.Length..];
        var colon = rest.IndexOf(':');
        // Only the text up to the next colon is read, so "layer:2:demolition" gives 2; a
        // non-numeric index gives null.
        return int.TryParse(colon < 0 ? rest : rest[..colon], out var i) ? i : null;
    }

    /// <summary>What lies in the layer computed as the element's core, or in a zone.</summary>
    static bool IsCore(QuantitySet s, int? core)
    {
        if (s.Part is null) return false;
        var li = LayerIndex(s.Part);
        // Any zone set counts as core, even when no core layer is known.
        return (li is not null && li == core) || s.Part.StartsWith("zone:", StringComparison.Ordinal);
    }

    public static List<QuantitySet> Select(IModelView m, string elementId, IReadOnlyList<QuantitySet> sets, string? part)
    {
        // At most one unsplit, non-authored set stands for the whole element.
        var whole = sets.Where(s => s.Part is null && !AuthoredQuantities.Is(s)).Take(1).ToList();
        var layered = sets.Where(s => s.Part is not null).ToList();
        if (part is null)
        {
            // The layered sets stand in for the whole only when no unsplit set exists, so a
            // layer's measure is never counted twice.
            var all = new List<QuantitySet>(); all.AddRange(whole.Count > 0 ? whole : layered);
            // One authored set, if any, is added next to the measured ones; Measures.Quantity lets
            // it speak first.
            all.AddRange(sets.Where(AuthoredQuantities.Is).Take(1));
            return all;
        }
        var bands = LayerSets.BandsOf(m, elementId);
        // Core stays null when the element has no bands or none is marked core, and then only zone
        // sets count as core.
        var core = bands?.FirstOrDefault(b => b.Core) is { Core: true } c ? (int?)c.Index : null;
        var measured = layered.Any(s => LayerIndex(s.Part) is not null);
        switch (part)
        {
            case Core:
                // Without layer-indexed sets, the core falls back to the whole element, or to the
                // layered sets when there is no whole.
                if (measured) return layered.Where(s => IsCore(s, core)).ToList();
                return whole.Count > 0 ? whole : layered;
            case Finishes:
                // Finishes are the indexed layers outside the core; zones are left out.
                return layered.Where(s => LayerIndex(s.Part) is not null && !IsCore(s, core)).ToList();
            default:
                // Unlike LayerIndex, a suffix such as ":demolition" fails the parse here, and that
                // part then matches no set.
                if (part.StartsWith(LayerPrefix, StringComparison.Ordinal)
                    && int.TryParse(part[LayerPrefix.Length..], out var li))
                    return layered.Where(s => LayerIndex(s.Part) == li).ToList();
                if (part.StartsWith(MaterialPrefix, StringComparison.Ordinal))
                {
                    var mat = part[MaterialPrefix.Length..];
                    var pieces = layered.Where(s => s.Material == mat).ToList();
                    // Once an element is split into layers, a material missing from them gives an
                    // empty list rather than the whole element.
                    if (pieces.Count > 0 || layered.Count > 0) return pieces;
                    // an element of one homogeneous material, measured whole: it is all of it
                    return whole.Where(_ => Costing.OwnMaterial(m, elementId) == mat).ToList();
                }
                if (part.StartsWith(CategoryPrefix, StringComparison.Ordinal))
                {
                    var cat = part[CategoryPrefix.Length..];
                    return layered.Where(s => s.Material is not null && InCategory(m, s.Material, cat)).ToList();
                }
                // "demolition" and any part not handled above measure nothing.
                return new List<QuantitySet>();
        }
    }

}
