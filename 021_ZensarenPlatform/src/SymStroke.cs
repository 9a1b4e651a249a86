using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>One stroke of a symbol, ready to draw: its points, whether it is closed, its width,
/// its colour, its dash in millimetres and its opacity (1 by default).</summary>
public sealed record SymStroke(IReadOnlyList<Vec2> Pts, bool Closed, double Width, string Color, double[] Dash, double Alpha = 1);
