/*
 * Lists transition shapes: linear, Helmert, Bloss, cosine, sine and Viennese.
 */
namespace Zensaren.Alignments;
public enum TransitionShape
{
    Linear,
    Helmert,
    Bloss,
    Cosine,
    Sine,
    Viennese,
}
