namespace Zensaren.Architecture;

/// <summary>Where every line falls and every panel sits, resolved.</summary>
/// <remarks>
/// Kept apart from the geometry so it can be measured, printed and tested without
/// building a single mesh.
/// </remarks>
public sealed record CurtainLayout(
    IReadOnlyList<double> U,
    IReadOnlyList<double> V,
    IReadOnlyList<CurtainPiece> Pieces);
