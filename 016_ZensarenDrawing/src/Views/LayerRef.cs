namespace Zensaren.Drawing.Views;

/// <summary>
/// A material layer: its material, optional name and thickness.
/// </summary>
public sealed record LayerRef(string Material, string? Name, double Thickness);
