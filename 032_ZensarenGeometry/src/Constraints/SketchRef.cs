/*
 * A value pairing a kind tag with an index, so one int can refer to either a point or an entity;
 * the two factories set the tag.
 */
namespace Zensaren.Geometry.Constraints;

public readonly record struct SketchRef(SketchRefKind Kind, int Index)
{
    public static SketchRef Point(int index)
        => new(SketchRefKind.Point, index);

    public static SketchRef Entity(int index)
        => new(SketchRefKind.Entity, index);
}
