/*
 * Lists continuity kinds: grades G0 to G2, plus gap, overlap, coverage and inconsistent.
 */
namespace Zensaren.Alignments;
public enum ContinuityKind
{
    G0,
    G1,
    G2,
    Gap,
    Overlap,
    Coverage,
    Inconsistent,
}
