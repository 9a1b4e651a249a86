/*
 * Lists the cant segment kinds: constant, linear, and named transition curves.
 */
namespace Zensaren.Alignments;
public enum CantType
{
    ConstantCant,
    LinearTransition,
    HelmertCurve,
    BlossCurve,
    CosineCurve,
    SineCurve,
    VienneseBend,
}
