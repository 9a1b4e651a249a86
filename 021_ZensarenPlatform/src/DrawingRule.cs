using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A drawing <em>rule</em>: <b>what</b> to derive (which views, which sections, what
/// dimension strategy) and <b>for which papers</b>, decided once — independent of any
/// particular model.
/// </summary>
public sealed record DrawingRule(
    string Id,
    string Name,
    IReadOnlyList<string> Views,
    IReadOnlyList<(string Plane, double? At)> Sections,
    bool Iso = true,
    string Dimensions = "overall",
    string Prefer = "paper",
    IReadOnlyList<string>? Papers = null,
    string SheetName = "{kind} {mark}",
    bool AtFeatures = false)
{
    /// <summary>Papers this drawing is developed for — the product-wide declared sheet set
    /// by default (<see cref="ShopDrawings.DefaultPapers"/>).</summary>
    public IReadOnlyList<string> PaperList => Papers ?? ShopDrawings.DefaultPapers;
}
