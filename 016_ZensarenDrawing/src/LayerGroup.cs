namespace Zensaren.Drawing;

/// <summary>
/// A grouping of layers.
/// </summary>
public sealed record LayerGroup(
    string Id,
    string Name,
    bool Visible,
    bool Locked);
