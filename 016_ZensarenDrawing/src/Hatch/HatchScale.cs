using System;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>
/// Hatch units and the dense guard together: one place owns the "legible scale" rules, and
/// the answers are pure geometry.
/// </summary>
public static class HatchScale
{
    /// <summary>
    /// Below this paper gap a model-unit hatch would weld into a solid grey blob, so it is
    /// not laid.
    /// </summary>
    public const double DefaultMinSpacing = 0.7;

    /// <summary>
    /// The units a hatch lays in: the bind's own answer when there is one, else the pattern's
    /// own (<c>.pat</c> files say, Zensaren's models are paper) — one rule for the drawing, the
    /// density guard and materialising.
    /// </summary>
    public static HatchUnits UnitsOf(HatchPattern p, HatchUnits? over = null) => over ?? p.Units;

    /// <summary>
    /// Every value other than Model names as "paper".
    /// </summary>
    public static string Name(HatchUnits u) => u == HatchUnits.Model ? "model" : "paper";

    /// <summary>
    /// Parse a hatch-units word: <c>model</c> or <c>paper</c> any casing; anything else, null.
    /// </summary>
    public static HatchUnits? Parse(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "paper" => HatchUnits.Paper,
        "model" => HatchUnits.Model,
        _ => null,
    };

    /// <summary>
    /// The pattern-units-to-world-millimetres factor for a view scaling: model-unit patterns
    /// are in millimetres of the object (×0.001 to world), paper-unit ones — pattern
    /// millimetres — take the view's own page scale. The one place this rule lives.
    /// </summary>
    public static double Factor(HatchPattern p, double viewScale, double userScale = 1,
        HatchUnits? over = null)
        => userScale * (UnitsOf(p, over) == HatchUnits.Model ? 0.001 : viewScale / 1000.0);

    /// <summary>
    /// The paper gap the laid pattern's tightest spacing makes at the view's scaling (mm on
    /// paper), the densest family or the tile repeat, whichever is smaller.
    /// </summary>
    public static double PaperSpacing(HatchPattern p, double factor, double viewScale)
    {
        // Starting at infinity means a pattern with no spaced family and no tile gets infinite
        // spacing and is never too dense.
        var t = double.PositiveInfinity;
        // A DeltaY of about zero gives no repeat across the lines. It is skipped so it does not
        // read as zero spacing.
        foreach (var f in p.Families)
            if (Math.Abs(f.DeltaY) > 1e-12) t = Math.Min(t, Math.Abs(f.DeltaY));
        if (p.Tile is { } tile) t = Math.Min(t, Math.Min(tile.Width, tile.Height));
        // Example: a model pattern with DeltaY 3, user scale 1 (factor 0.001) and view scale 100
        // gives 3 × 0.001 × 1000 / 100 = 0.03 mm, below 0.7. A paper pattern's factor cancels, so
        // its spacing stays at DeltaY. A view scale of 0 divides by zero; TooDense checks it
        // first.
        return t * factor * 1000.0 / viewScale;
    }

    /// <summary>
    /// Would this hatch, at the view's scaling (and its own units), come out closer than the
    /// minimum paper gap between its lines? Only MODEL-unit hatches are checked: a paper-unit
    /// pattern keeps its paper size at any view scaling. The tightest spacing is the densest
    /// family's delta-y, or the tile repeat.
    /// </summary>
    public static bool TooDense(HatchPattern p, double factor, double viewScale,
        double minSpacing, HatchUnits? over = null)
        => UnitsOf(p, over) == HatchUnits.Model && minSpacing > 0 && viewScale > 0
           && PaperSpacing(p, factor, viewScale) < minSpacing - 1e-9;

    /// <summary>
    /// The laid pattern's options, or null when the tightest spacing the pattern makes at the
    /// view's scaling would weld it (a model-unit hatch too close to draw).
    /// </summary>
    public static HatchOptions? Lay(HatchPattern p, double viewScale, double userScale, double angle,
        Vec2? origin = null, int max = 200_000, HatchUnits? over = null,
        double minSpacing = DefaultMinSpacing)
    {
        // One factor feeds both the density check and the options, so the guard judges exactly
        // what is laid.
        var factor = Factor(p, viewScale, userScale, over);
        return TooDense(p, factor, viewScale, minSpacing, over)
            ? null
            : new HatchOptions(factor, angle, origin, max);
    }
}
