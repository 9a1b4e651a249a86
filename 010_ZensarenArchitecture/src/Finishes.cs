namespace Zensaren.Architecture;

/// <summary>One part of a finish layer: a material over a height and, where it differs from
/// the layer's, its own thickness.</summary>
public sealed record FinishPart(string Material, double Height, double? Thickness = null);

/// <summary>
/// One finish layer of a wall's finishes: its surface material, its thickness,
/// and the `parts` a layer slices into by height (nullable).
/// </summary>
public sealed record FinishLayer(string Material, double Thickness,
    List<FinishPart>? Parts = null);
