namespace Zensaren.Platform;

using Zensaren.Drawing;

/// <summary>The ink a solid fill is drawn in: the look's hatch colour (or its background hatch's)
/// when it has one, else the fill colour, else the given ink.</summary>
public static class SolidFill
{
    /// <summary>
    /// The fallback ink when neither the look nor the fill gives a colour.
    /// </summary>
    public const string Ink = "#000000";

    public static string Of(ResolvedMaterial? look, string? fill, string ink = Ink, bool background = false)
    {
        // The background hatch counts only when asked for; without it the look's own hatch colour
        // decides.
        BackgroundHatch? back = background ? look?.Background : null;
        if (look?.HatchColor is not null || back?.HatchColor is not null)
            return back?.HatchColor is null
                ? look!.HatchInk(ink)
                : ResolvedMaterial.Ink(back.HatchColor ?? ink, look!.Halftone, look.HatchOpacity);
        // A look with no hatch colour still applies its halftone and opacity to the fill colour.
        string color = fill ?? ink;
        return look is null ? color : ResolvedMaterial.Ink(color, look.Halftone, look.HatchOpacity);
    }
}
