namespace Zensaren.Analysis.Solver;

/// <summary>
/// Summary counts of the spring supports.
/// </summary>
public sealed record SpringSummary(
    int Supports, int Nodes, int Winkler, int Slabs, int SlabNodes, int CompressionOnly);
