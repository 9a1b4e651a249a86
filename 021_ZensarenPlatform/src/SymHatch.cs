namespace Zensaren.Platform;

using Zensaren.Geometry;

/// <summary>A region-filling hatch pattern: the union of the region's <paramref name="Loops"/> is
/// filled with the pattern <paramref name="Pattern"/>. Like <see cref="SymFill"/>, a set with no
/// boundary Path. The renderer tiles the pattern clipped/intersected to the union (overlaps painted
/// once). Renderer-neutral scene geometry.</summary>
public sealed record SymHatch(
    IReadOnlyList<IReadOnlyList<Vec2>> Loops,
    string Pattern,
    double Scale,
    double Angle,
    string Color,
    double Alpha = 1.0);
