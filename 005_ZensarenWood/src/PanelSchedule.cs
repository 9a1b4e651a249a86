using System.Globalization;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Wood;

/// <summary>
/// One row per prefabricated wall panel across the model. Walls are taken
/// in name order and panels in panel order. Each row gives the panel's
/// length, height, openings, framing members, timber volume and timber mass
/// at a nominal softwood density. A totals row closes the grid. The figures
/// are measured from the computed <see cref="Framing"/> result.
/// </summary>
public sealed class PanelSchedule : IScheduleSource
{
    /// <summary>Nominal timber density, 450 kg/m³, used for the mass
    /// estimate. The model does not carry this property.</summary>
    public const double Density = 450d;

    public string Kind => "panels";
    public string Label => "Wall panels";

    /// <summary>One panel's roll-up: its owning wall's name, its length and
    /// height, the number of openings it carries, its member count and
    /// timber volume, and its mass (Volume × density).</summary>
    public sealed record Row(string Mark, string Wall, double Length, double Height,
        int Openings, int Members, double Volume, double Mass);

    public static List<Row> Rows(IQueryContext q)
    {
        List<Row> rows = [];
        // Sorting by Id after the case-insensitive name gives walls with equal names a fixed order
        // from one run to the next.
        foreach (Entity wall in q.Model.OfClass("IfcWall").OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ThenBy(w => w.Id))
        {
            var frame = WoodModule.Of(q.Model, wall, q.Geometry(wall.Id), q.Services);
            // Walls with no framing result or no panel list are left out of the schedule without
            // any error.
            if (frame?.Result is not { Panels: { } p })
                continue;
            for (int n = 0; n < p.Count; n++)
            {
                // Members carry a 1-based panel number, so panel index n matches Panel == n + 1. A
                // panel with no members gets no row, which means the marks in the schedule can
                // skip numbers.
                var members = frame.Result.Members.Where(m => m.Panel == n + 1).ToList();
                if (members.Count == 0)
                    continue;
                double volume = members.Sum(m => m.Volume);
                // Several members can share one opening, so openings are counted as distinct
                // values and not once per member.
                rows.Add(new Row(WoodModule.PanelMark(wall, n + 1), wall.Name,
                    p[n].U1 - p[n].U0, members.Max(m => m.Z1), // top of the tallest member
                    members.Where(m => m.Opening != null).Select(m => m.Opening).Distinct().Count(),
                    members.Count, volume, volume * Density));
            }
        }
        return rows;
    }

    public ScheduleGrid Grid(IQueryContext q)
    {
        var rows = Rows(q);
        var body = rows.Select(r => (IReadOnlyList<string>)new[]
        {
            r.Mark, r.Wall, FormatNumber(r.Length), FormatNumber(r.Height), r.Openings.ToString(CultureInfo.InvariantCulture),
            r.Members.ToString(CultureInfo.InvariantCulture), FormatNumber(r.Volume, "0.000"), FormatNumber(r.Mass, "0"),
        }).ToList();
        // The height cell is left blank in the totals row because adding panel heights together
        // gives no useful figure.
        if (rows.Count > 0)
        {
            // A totals line whenever there is at least one panel.
            body.Add(new[]
            {
                "Total", $"{rows.Count} panels", FormatNumber(rows.Sum(r => r.Length)), "", rows.Sum(r => r.Openings).ToString(CultureInfo.InvariantCulture),
                rows.Sum(r => r.Members).ToString(CultureInfo.InvariantCulture), FormatNumber(rows.Sum(r => r.Volume), "0.000"), FormatNumber(rows.Sum(r => r.Mass), "0"),
            });
        }
        return new ScheduleGrid(Label, new[] { "Panel", "Wall", "Length (m)", "Height (m)", "Openings", "Members", "Timber (m³)", "Timber mass (kg)" }, body);
    }

    /// <summary>
    /// Invariant culture always writes a '.' decimal point whatever the host locale is. For
    /// example, 2.456 with the default format gives "2.46".
    /// </summary>
    internal static string FormatNumber(double v, string f = "0.00") => v.ToString(f, CultureInfo.InvariantCulture);
}
