using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>One line segment of a hatch tile model: the curve's two end points.</summary>
public readonly record struct TileLine(Vec2 A, Vec2 B)
{
    /// <summary>
    /// A segment shorter than 1e-9 counts as a dot.
    /// </summary>
    public bool Dot => (B - A).Length < 1e-9;
}
