namespace Zensaren.Platform;

/// <summary>A display-line-weight legend glyph: polyline points, open or
/// <paramref name="Closed"/>, drawn with stroke <paramref name="Width"/>, optionally
/// filled or carrying a text of the given <paramref name="Height"/>.</summary>
public sealed record LegendGlyph(
    IReadOnlyList<Zensaren.Geometry.Vec2> Points, bool Closed, double Width,
    bool Fill = false, string? Text = null, double Height = 0);
