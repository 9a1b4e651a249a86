namespace Zensaren.Drawing;

/// <summary>
/// A layer with its display properties.
/// </summary>
public sealed record DraftLayer(
    string Id,
    string Name,
    string Color,
    bool Visible,
    bool Locked,
    string? Group = null,
    double? LineWeight = null,
    string? LineType = null);
