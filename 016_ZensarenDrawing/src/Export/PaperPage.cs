namespace Zensaren.Drawing.Export;

/// <summary>A single paper sheet: its size, the pens drawn on it, a title and the line cap style.</summary>
public sealed record PaperPage(double W, double H, IReadOnlyList<Views.Pen> Pens,
    string Title = "", string LineCap = "round");
