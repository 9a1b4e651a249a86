/*
 * A coordinate pair with a Fixed flag; unlike the entity records, it has no Copy.
 */
namespace Zensaren.Geometry.Constraints;

public sealed record SketchPoint(double X, double Y, bool Fixed = false);
