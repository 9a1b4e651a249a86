namespace Zensaren.Drawing;

/// <summary>
/// A named dash pattern.
/// </summary>
public sealed record LineTypeDef(
    string Id,
    string Name,
    double[] Dashes,
    string? Description = null);
