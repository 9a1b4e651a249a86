/*
 * The abstract base record for sketch entities, carrying the Fixed flag and requiring each subtype
 * to supply Copy.
 */
namespace Zensaren.Geometry.Constraints;

public abstract record SketchEntity(bool Fixed)
{
    public abstract SketchEntity Copy();
}
