/*
 * Lists each finish zone's measured layers as rows, ordered by host element name and then by the
 * zone's "order" number, with per-material totals appended. segs runs parallel to data, holding
 * the zone id for each layer row and null for each total row. Totals group layers by material and
 * rounded thickness, and sum net area and volume.
 */
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Surface finishes: each zone's coatings as gross and net areas and volumes by element and face,
/// plus totals by material and thickness.</summary>
public sealed class FinishZoneSchedule : IScheduleSource {
    public string Kind => "finishZones";
    public string Label => "Surface finishes";

    public ScheduleGrid Grid(IQueryContext q) {
        var m = q.Model;
        var data = new List<IReadOnlyList<string>>(); var segs = new List<string?>();
        var totals = new List<(string Mat, double Th, double Net, double Vol)>();
        // Zones whose host is missing sort under an empty name, ahead of named hosts.
        foreach (var z in m.OfClass("ZensarenFinishZone").OrderBy(z => m.Get(z.Str("hostId") ?? "")?.Name ?? "", StringComparer.CurrentCulture).ThenBy(z => z.Num("order", 0))) {
            var host = m.Get(z.Str("hostId") ?? ""); string cat = FinishZones.FinishOf(m, z).Item1;
            foreach (var g in FinishZones.Measures(q.Geometry(z.Id))) {
                // Thickness is stored in metres and shown in millimetres, so 0.0125 displays as
                // 12.5.
                data.Add(new[] { host?.Name ?? "", z.Str("face") ?? "", cat, g.Material, F(g.Thickness * 1000, "0.#"), F(g.Gross), F(g.Net), F(g.Volume, "0.000") });
                segs.Add(z.Id); totals.Add((g.Material, g.Thickness, g.Net, g.Volume));
            }
        }
        // Rounding thickness to 6 decimals keeps tiny floating-point differences from splitting
        // one material into two total rows.
        foreach (var g in totals.GroupBy(x => (x.Mat, Th: Math.Round(x.Th, 6))).OrderBy(g => g.Key.Mat, StringComparer.CurrentCulture)) {
            data.Add(new[] { "Total", "", "", g.Key.Mat, F(g.Key.Th * 1000, "0.#"), "", F(g.Sum(x => x.Net)), F(g.Sum(x => x.Vol), "0.000") });
            segs.Add(null);
        }
        return new ScheduleGrid(Label, new[] { "Element", "Face", "Finish", "Material", "Thickness (mm)", "Gross (m²)", "Net (m²)", "Volume (m³)" }, data, segs);
    }

    internal static string F(double v, string f = "0.00") => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);
}
