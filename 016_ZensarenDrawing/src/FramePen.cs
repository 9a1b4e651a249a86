namespace Zensaren.Drawing;

/// <summary>What one line resolves to: width on paper, display colour, dash pattern (null =
/// continuous).</summary>
public readonly record struct FramePen(double Width, string Color, double[]? Dash = null);
