namespace Zensaren.Architecture;

/// <summary>One part of a finish layer: a material over a height and, where it differs from
/// the layer's, its own thickness (ADR 0052).</summary>
public sealed record FinishPart(string Material, double Height, double? Thickness = null);

/// <summary>
/// One finish layer of a wall's finishes (ADR 0039): its surface material, its thickness,
/// and the `parts` a layer slices into by height (ADR 0052, nullable).
/// </summary>
public sealed record FinishLayer(string Material, double Thickness,
    List<FinishPart>? Parts = null);
