/*
 * Names the three layers an alignment has: horizontal, vertical and cant.
 */
namespace Zensaren.Alignments;
public enum AlignmentLayer
{
    Horizontal,
    Vertical,
    Cant,
}
