/*
 * Lists vertical segment kinds; PreparedVertical.Prepare sends Clothoid through its default
 * branch.
 */
namespace Zensaren.Alignments;
public enum VerticalType
{
    ConstantGradient,
    CircularArc,
    ParabolicArc,
    Clothoid,
}
