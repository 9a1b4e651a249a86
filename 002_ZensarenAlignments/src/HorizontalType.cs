/*
 * Lists horizontal segment kinds: line, circular arc, clothoid, cubic and named transitions.
 */
namespace Zensaren.Alignments;
public enum HorizontalType
{
    Line,
    CircularArc,
    Clothoid,
    Cubic,
    HelmertCurve,
    BlossCurve,
    CosineCurve,
    SineCurve,
    VienneseBend,
}
