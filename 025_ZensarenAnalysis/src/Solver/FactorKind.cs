namespace Zensaren.Analysis.Solver;

/// <summary>Which factorization scheme a solve uses.</summary>
public enum FactorKind
{
    Sparse,
    Skyline
}

/// <summary>A symmetric matrix factor: one adds entries to it, factors it, and solves with it.</summary>
public partial interface ISymmetricFactor
{
    /// <summary>The number of degrees of freedom.</summary>
    int Size { get; }
    long Stored { get; }

    /// <summary>Adds <paramref name="v"/> at row <paramref name="i"/>, column <paramref name="j"/>.</summary>
    void Add(int i, int j, double v);

    /// <summary>Factors the assembled matrix; <paramref name="hold"/> is optional.</summary>
    int Factor(Func<int, double>? hold = null);

    /// <summary>Solves with the factored matrix for <paramref name="b"/>, in <paramref name="b"/>'s place.</summary>
    void Solve(double[] b);
}
