/*
 * A line entity joining two int indices; Copy clones it member-wise through the record.
 */
namespace Zensaren.Geometry.Constraints;

public sealed record SketchLine(int P1, int P2, bool Fixed = false) : SketchEntity(Fixed)
{
    public override SketchLine Copy()
        => new(this);
}
