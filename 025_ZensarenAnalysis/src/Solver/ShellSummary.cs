namespace Zensaren.Analysis.Solver;

/// <summary>Per-shell mesh digest: counts of surfaces, elements, quads, triangles and nodes, plus the
/// size the mesh was built at.</summary>
public sealed record ShellSummary(int Surfaces, int Elements, int Quads, int Triangles, int Nodes, double MeshSize);
