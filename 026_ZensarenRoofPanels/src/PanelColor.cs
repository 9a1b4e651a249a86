namespace Zensaren.RoofPanels;

/// <summary>One panel colour. <c>Rgb</c> is for rendering.</summary>
public sealed record PanelColor(string Code, string Name, string? Rgb = null);
