/*
 * Describes a detected mechanism by a node, a DOF index and element indices. The extra index lists
 * default to empty arrays when not set.
 */
namespace Zensaren.Analysis.Solver;

public sealed record Mechanism(int Node, int Dof, IReadOnlyList<int> Elements)
{
    public IReadOnlyList<int> Moving { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> MovingElements { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> Shells { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> MovingShells { get; init; } = Array.Empty<int>();
}
