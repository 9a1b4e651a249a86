/*
 * Builds a board schedule from the model. Each IfcWall, ordered by name and then Id, gives one row
 * per group of its geometry parts whose keys start with "wood-board:", grouped by the key's second
 * colon-separated segment. Each part counts as one sheet, and layer and sheet come from the
 * group's first part. Rows computes the rows; Grid turns them into text cells and appends one
 * total row per layer and sheet pair after all wall rows.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zensaren.Platform;

namespace Zensaren.Wood;

/// <summary>Boards per wall: grouping by layer and sheet, sheets required and waste.</summary>
public sealed class BoardSchedule : IScheduleSource
{
    public string Kind => "boards";
    public string Label => "Boards";

    /// <summary>Rows by wall, built from the wall's board geometry parts.</summary>
    public static List<Row> Rows(IQueryContext q)
    {
        var rows = new List<Row>();
        foreach (var w in q.Model.OfClass("IfcWall").OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ThenBy(w => w.Id))
        {
            var geo = q.Geometry(w.Id);
            if (geo is null) continue;
            foreach (var grp in geo.Parts
                .Where(p => p.Key?.StartsWith("wood-board:", StringComparison.Ordinal) == true)
                .GroupBy(p => p.Key!.Split(':')[1]))
            {
                var p0 = grp.First();
                var props = p0.Properties ?? Array.Empty<(string, string)>();
                // A missing key yields a default tuple whose Item2 is null, so Prop returns an
                // empty string.
                string Prop(string k) => props.FirstOrDefault(x => x.Item1 == k).Item2 ?? "";
                // Parts whose Area is missing or not parseable add 0 to the net area.
                var area = grp.Sum(p => double.TryParse(
                    (p.Properties ?? Array.Empty<(string, string)>()).FirstOrDefault(x => x.Item1 == "Area").Item2,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ? a : 0.0);
                var sheetParts = Prop("Sheet").Replace(" mm", "").Split('x');
                // For example, "2500x1250 mm" gives 2500 × 1250 / 1e6 = 3.125 m² per sheet. Any
                // other shape gives 0, which makes the waste 0 after clamping.
                double sheetArea = sheetParts.Length == 2
                    && double.TryParse(sheetParts[0], CultureInfo.InvariantCulture, out var se)
                    && double.TryParse(sheetParts[1], CultureInfo.InvariantCulture, out var sh) ? se * sh / 1e6 : 0;  // m²
                int sheets = grp.Count();
                // With 3 sheets of 3.125 m² and 8.0 m² net, waste is 9.375 − 8.0 = 1.375. It is
                // clamped to 0 when the net area exceeds the sheet total.
                rows.Add(new Row(w.Name, Prop("Layer"), Prop("Sheet"), sheets, area, Math.Max(0, sheets * sheetArea - area)));
            }
        }
        return rows;
    }

    public ScheduleGrid Grid(IQueryContext q)
    {
        var rows = Rows(q);
        var data = rows.Select(r => (IReadOnlyList<string>)new[] { r.Wall, r.Layer, r.Sheet,
                r.Sheets.ToString(CultureInfo.InvariantCulture), FormatArea(r.NetArea), FormatArea(r.Waste) })
            .ToList();
        // Totals follow the first-appearance order of each layer and sheet pair and sum across
        // walls.
        foreach (var g in rows.GroupBy(r => (r.Layer, r.Sheet)))
            data.Add(new[] { "Total", g.Key.Layer, g.Key.Sheet,
                g.Sum(r => r.Sheets).ToString(CultureInfo.InvariantCulture),
                FormatArea(g.Sum(r => r.NetArea)), FormatArea(g.Sum(r => r.Waste)) });
        return new ScheduleGrid(Label,
            new[] { "Wall", "Layer", "Sheet", "Sheets", "Net area (m²)", "Cut off (m²)" }, data, null);
    }

    internal static string FormatArea(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
    public sealed record Row(string Wall, string Layer, string Sheet, int Sheets, double NetArea, double Waste);
}
