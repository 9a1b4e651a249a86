/*
 * An arc entity holding three int indices and a radius; Copy clones it through the record copy
 * constructor.
 */
namespace Zensaren.Geometry.Constraints;

public sealed record SketchArc(int Center, int Start, int End, double Radius, bool Fixed = false) : SketchEntity(Fixed)
{
    public override SketchArc Copy()
        => new(this);
}
