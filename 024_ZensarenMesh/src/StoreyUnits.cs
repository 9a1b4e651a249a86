using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Mesh;

/// <summary>
/// Recognises IfcBuildingStorey.Elevation authored in a unit other than the file's declared
/// length (a file labelled metre whose elevations are really feet or millimetres). It picks
/// the candidate scale that turns the median spacing between floors into a plausible storey
/// height, and falls back on declared level heights and on implausibly deep elevations.
/// </summary>
public static class StoreyUnits
{
    /// <summary>
    /// Candidates in tie-break order: declared units first, then millimetres, then feet. When no
    /// test below settles it, the first surviving candidate wins.
    /// </summary>
    private static readonly double[] Scales = [1, 0.001, 0.3048];

    /// <summary>
    /// The factor to multiply every elevation by — and every coordinate the elevations are
    /// later compared against — so heights land in the file's declared units.
    /// </summary>
    public static double Scale(
        IReadOnlyList<(double Elevation, double? NegativeHeight)> levels)
    {
        // With no storeys there is nothing to test, so the declared units stand.
        if (levels.Count == 0)
            return 1;

        var candidates = Scales.ToList();
        var distinct = levels.Select(l => l.Elevation).Distinct().Order().ToList();
        if (distinct.Count >= 2)
        {
            // Gaps between sorted distinct elevations; a single storey or all-equal elevations
            // yields no gap and skips this test.
            var gaps = distinct.Zip(distinct.Skip(1), (a, b) => b - a).Order().ToList();
            // Upper median: for gaps [3, 3, 4, 300] it takes index 2, giving 4.
            var median = gaps[gaps.Count / 2];
            var plausible = Scales.Where(k =>
            {
                var height = median * k;
                // Example: a median gap of 3000 fits only 0.001 (3 m), so millimetres win
                // outright.
                return height >= 1.5 && height <= 15;
            }).ToList();
            // Several candidate units landing on a plausible cadence leave the cadence
            // undecided; the tests below choose among them.
            if (plausible.Count == 1)
                return plausible[0];
            if (plausible.Count > 1)
                candidates = plausible;
        }

        // A NegativeHeight is this level's height in the unit it really uses, so the
        // candidate that best reproduces it wins.
        var fit = levels.Where(l => l.NegativeHeight.HasValue).ToList();
        if (fit.Count > 0)
        {
            // Ties go to the earlier candidate, since OrderBy is stable.
            return candidates.OrderBy(k =>
                fit.Sum(l => Math.Abs(l.Elevation * k - l.NegativeHeight!.Value))).First();
        }

        // A storey elevation hundreds of units deep points at millimetres, when that is
        // still a candidate.
        if (levels.Any(l => Math.Abs(l.Elevation) > 500) && candidates.Contains(0.001))
            return 0.001;

        return candidates[0];
    }

    /// <summary>
    /// Sorts the caller's list in place; for an even count it returns the upper middle value.
    /// </summary>
    public static double? Median(List<double> values)
    {
        if (values.Count == 0)
            return null;
        values.Sort();
        return values[values.Count / 2];
    }
}
