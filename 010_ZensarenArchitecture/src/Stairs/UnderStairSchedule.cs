/*
 * Builds a schedule of under-stair spaces by rebuilding each space's layout and turning its parts
 * into rows. Material and volume come from the baked geometry part with the same key. Materials
 * are tallied as rows are added, and the tally yields the trailing total rows. The keys list grows
 * in step with the rows, one entry per row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs;

/// <summary>One row per part of each under-stair space (storey, stair, space, part), with its piece count, material and
/// volume, followed by one total row per material.</summary>
public sealed class UnderStairSchedule : IScheduleSource
{
    public string Kind => "underStairs";
    public string Label => "Under-stair spaces";

    public ScheduleGrid Grid(IQueryContext q)
    {
        // Three decimals with invariant culture, so a volume of 1.5 is always shown as "1.500"
        // whatever the locale.
        string N(double v) => v.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        var m = q.Model;
        var rows = new List<IReadOnlyList<string>>();
        var keys = new List<string>();
        // Case-insensitive, so "Oak" and "oak" add into one total, which is shown under the first
        // spelling seen.
        var byMaterial = new Dictionary<string, (int Pieces, double Volume)>(StringComparer.OrdinalIgnoreCase);
        // Lowest elevation comes first; names compare numerically, so "Space 2" comes before
        // "Space 10".
        foreach (var us in m.OfClass("ZensarenUnderStair").OrderBy(x => Spatial.Elevation(m, x)).ThenBy(x => x.Name, StringComparer.Create(System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.NumericOrdering)))
        {
            var storey = Spatial.StoreyOf(m, us.Id)?.Name ?? "";
            var host = m.Get(us.Str("host") ?? "")?.Name ?? "";
            var (layout, _) = UnderStairs.Build(m, us);
            // A space whose layout can't be built adds no rows and nothing to the totals.
            if (layout is null) continue;
            var baked = q.Geometry(us.Id);
            foreach (var part in layout.Parts)
            {
                var bp = baked?.Parts.FirstOrDefault(x => x.Key == part.Key);
                var material = bp?.Material is { } id ? m.Get(id)?.Name ?? "" : "";
                // A part with no baked counterpart gets zero volume and an empty material, so it
                // stays out of the material totals.
                var volume = bp is null ? 0 : Measure.Volume(bp.Solid);
                rows.Add(new[] { storey, host, us.Name, part.Name, part.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), material, N(volume) });
                keys.Add($"{us.Id}|{part.Key}");
                if (material.Length > 0)
                    byMaterial[material] = byMaterial.TryGetValue(material, out var t)
                        ? (t.Pieces + part.Count, t.Volume + volume) : (part.Count, volume);
            }
        }
        // One total line per material.
        foreach (var (material, t) in byMaterial.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            rows.Add(new[] { "Total", "", "", "", t.Pieces.ToString(System.Globalization.CultureInfo.InvariantCulture), material, N(t.Volume) });
            // Total rows have a null key because they belong to no single part.
            keys.Add(null);
        }
        return new ScheduleGrid(Label, new[] { "Storey", "Stair", "Space", "Part", "Pieces", "Material", "Volume (m³)" }, rows, keys);
    }
}
