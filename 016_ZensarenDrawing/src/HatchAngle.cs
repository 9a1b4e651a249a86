namespace Zensaren.Drawing;

/// <summary>Hatch-align term values: the set a view may carry (<c>All</c>) and the choices of an element's own alignment.</summary>
public static class HatchAlign
{
    public const string View = "view";
    public const string Layer = "layer";
    public const string Element = "element";
    public const string Material = "material";
    public const string Axis = "axis";

    /// <summary>
    /// Material and Axis are absent here, so a view-level hatchAlign of either is dropped on read.
    /// </summary>
    public static readonly string[] All = [Element, View, Layer];

    /// <summary>The choices of an element's own hatch-align (material; band axis element-only; view)</summary>
    public static readonly string[] ElementChoices = [Material, Axis, View];
}

/// <summary>View-state v2's per-element hatch override: the alignment inputs only (raw carriers; an absent carrier stays null).</summary>
public sealed record ElementHatch(
    double? Angle,
    Geometry.Vec2? Origin,
    Zensaren.Drawing.Hatch.BandAxis? Axis = null);
