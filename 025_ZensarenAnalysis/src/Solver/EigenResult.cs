namespace Zensaren.Analysis.Solver;

/// <summary>Solution of K·φ = λ·M·φ for the lowest modes (see <see cref="EigenSolver.Solve"/>).</summary>
/// <param name="Lambda">ω² per mode, ascending (rad²/s²).</param>
/// <param name="Vectors">
/// Mass-normalised mode shapes, one per mode, each indexed by FREE DOF (in <see cref="Solution.DofIndex"/> order):
/// <c>Vectors[mode][freeDof]</c>, φᵀ·M·φ = 1 within solver tolerance.
/// </param>
/// <param name="Iterations">Inverse-iteration steps actually executed.</param>
/// <param name="Converged">Whether every column met tolerance within the iteration cap. When false, the result is the
/// best available estimate.</param>
public sealed record EigenResult(double[] Lambda, double[][] Vectors, int Iterations, bool Converged);
