using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>A declared geometrical-imperfection case for one direction: the initial-sway equivalent horizontal forces (EN 1993-1-1 §5.3.2 / EN 1995-1-1 §5.2.1.2), and what governed them.</summary>
public sealed record ImperfectionSet(
    Vec3 Direction,
    double H,
    double AlphaH,
    List<ImperfectionRow> Rows,
    Dictionary<int, double> PhiOf,
    CaseLoads Loads,
    double Force)
{
    /// <summary>The largest inclination phi among the loaded columns, and the m of the row it came from. m is 0 when that column is timber; (0, 0) when no column is loaded.</summary>
    public (double Phi, int M) Governing { get; init; }

    /// <summary>True when any column loaded in this direction is timber.</summary>
    public bool Timber { get; init; }
}
