/*
 * Immutable record of a buckling solve's outcome, with Alpha values and Modes.
 */
namespace Zensaren.Analysis.Solver;

public sealed record BucklingResult(
    bool Ok, double[] Alpha, double[][] Modes,
    int Iterations, bool Converged, bool Compressed, string? Message = null)
{
    /// <summary>
    /// Shares and Axial stay empty arrays unless set at construction.
    /// </summary>
    public double[][] Shares { get; init; } = [];

    public double[] Axial { get; init; } = [];
}
