/*
 * Holds one wall's design data, force sets and checks, and picks out the finished check with the
 * highest utilisation.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Analysis.Design;

public sealed record WallDesign(
    string Group, string SourceId, string Name,
    string Material, string StoreyId, string Direction,
    double Length, double Thickness, double Height,
    List<WallForceSet> Sets, List<Check> Checks,
    MasonryWall Wall, List<string> Notes)
{
    /// <summary>
    /// Checks not yet done are skipped; with none done this is null.
    /// </summary>
    public Check? Governing => Checks.Where(c => c.Done).MaxBy(c => c.Utilisation);
    /// <summary>
    /// When no check is done, this reads 0.
    /// </summary>
    public double Utilisation => Governing?.Utilisation ?? 0;
}
