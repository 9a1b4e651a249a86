/*
 * A circle entity with an int center index and radius; Copy clones it member-wise.
 */
namespace Zensaren.Geometry.Constraints;

public sealed record SketchCircle(int Center, double Radius, bool Fixed = false) : SketchEntity(Fixed)
{
    public override SketchCircle Copy()
        => new(this);
}
