namespace Zensaren.Analysis.Solver;

/// <summary>Where to brace a column — where its eigenmode is worth acting on.</summary>
public static class BucklingLengths
{
    /// <summary>How much of the column the mode must reach at a node, relative to its mean, before
    /// the column is braced there.</summary>
    public const double Participation = 0.1;

    /// <summary>How compressed the column must be at a node, as a fraction of its strongest
    /// compression, to count.</summary>
    public const double MinForce = 0.05;
}
