/*
 * Builds a room finish schedule from the model. Rows visits each space that has a finishType,
 * ordered by elevation and then by room number, and emits one Row per measured finish part,
 * skirting and finish slab linked to that room. Grid formats those rows as text and appends one
 * Total row per part and material pair. The groups list runs parallel to the data rows.
 */
using Zensaren.Geometry;
using Zensaren.Drawing;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Finished area by room and finish layer — gross, net, volume, a skirting line and finish slabs,
/// with totals per part and material.</summary>
public sealed class RoomFinishSchedule : IScheduleSource
{
    public string Kind => "roomFinishes";
    public string Label => "Room finishes";

    public static List<Row> Rows(IQueryContext q)
    {
        var m = q.Model;
        var rows = new List<Row>();
        // Spaces without a finishType are skipped along with all their finishes. NumericOrdering
        // sorts room "2" before "10".
        foreach (var room in m.OfClass("IfcSpace").Where(r => r.Str("finishType") is not null)
            .OrderBy(r => Spatial.Elevation(m, r))
            .ThenBy(r => r.Str("number") ?? "", StringComparer.Create(System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.CompareOptions.NumericOrdering)))
        {
            string storey = Spatial.StoreyOf(m, room.Id)?.Name ?? "";
            // Blank values are dropped before joining, so number "101" with no name gives "101".
            string number = string.Join(" ", new[] { room.Str("number"), room.Name }.Where(x => !string.IsNullOrWhiteSpace(x)));
            string finish = m.Get(room.Str("finishType"))?.Name ?? "";
            // Parts are ordered by their index in RoomFinishes.PartNames, so a part missing from
            // that list gets index -1 and sorts first.
            foreach (var d in m.OfClass("ZensarenRoomFinish").Where(x => x.Str("roomId") == room.Id)
                .OrderBy(x => Array.IndexOf(RoomFinishes.PartNames, x.Str("part"))))
                foreach (var part in RoomFinishes.Measures(q.Geometry(d.Id)))
                    rows.Add(new Row(storey, number, finish, Capital(part.Part), ByThickness(m, part.Material, part.Thickness),
                        part.Gross, part.Net, null, part.Volume, room.Id));
            foreach (var s in m.OfClass("ZensarenSkirting").Where(x => x.Str("finishOf") == room.Id))
                rows.Add(new Row(storey, number, finish, "Skirting", Skirtings.SpecOf(m, s).Material, null, null, Skirtings.LengthOf(q.Geometry(s.Id)), null, room.Id));
            foreach (var slab in m.OfClass("IfcSlab").Where(x => x.Str("finishOf") == room.Id))
            {
                var g = q.Geometry(slab.Id);
                // A slab with no geometry adds no rows.
                if (g is null) continue;
                foreach (var part in g.Parts)
                {
                    double volume = Geometry.Measure.Volume(part.Solid);
                    // The footprint is the sum of section band widths. The Net column carries
                    // volume divided by footprint only when the footprint is positive; for
                    // example, volume 0.6 over footprint 3 gives 0.2. Gross uses the absolute
                    // contour area, so winding direction does not matter.
                    double footprint = Slabs.Section(m, slab).Sum(b => b.To - b.From);
                    rows.Add(new Row(storey, number, finish, "Slab", m.Get(part.Material ?? "")?.Name ?? part.Name,
                        Math.Abs(Polygon2.SignedArea(Slabs.Contour(slab))),
                        footprint > 0 ? volume / footprint : null, null, volume, room.Id));
                }
            }
        }
        return rows;
    }

    /// <summary>
    /// Thickness is shown only when it is above 1e-9 and the material is measured by area or count.
    /// Metres are scaled to millimetres, so 0.012 passes 12 to Mm and to the catalogue check.
    /// </summary>
    static string ByThickness(IModelView m, string material, double thickness) =>
        thickness > 1e-9 && MaterialMeasure.Of(Materials.Find(m, material)) is { By: "area" or "count" } measure
            ? $"{material} · {MaterialFields.Mm(thickness * 1000)} mm" + (MaterialMeasure.InCatalogue(measure, thickness * 1000) ? "" : " (not a catalogue thickness)")
            : material;

    /// <summary>
    /// An empty string stays empty, and "floor" becomes "Floor".
    /// </summary>
    static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    public ScheduleGrid Grid(IQueryContext q)
    {
        var rows = Rows(q);
        var data = rows.Select(r => (IReadOnlyList<string>)new[] { r.Storey, r.Room, r.Finish, r.Part, r.Material,
            Num(r.Gross), Num(r.Net), Num(r.Length), r.Volume is double v ? v.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "" }).ToList();
        // Detail rows get a room|part|material key, and each total row adds null so the list stays
        // aligned with data.
        var groups = rows.Select(r => r.RoomId + "|" + r.Part + "|" + r.Material).ToList();
        // A part missing from this fixed order gets index -1 and its totals come first.
        foreach (var g in rows.GroupBy(r => (r.Part, r.Material)).OrderBy(g => Array.IndexOf(new[] { "Floor", "Walls", "Ceiling", "Skirting", "Slab" }, g.Key.Part)).ThenBy(g => g.Key.Material))
        {
            Row[] t = g.ToArray();
            data.Add(new[] { "Total", "", "", t[0].Part, t[0].Material, Num(Col(r => r.Gross)), Num(Col(r => r.Net)), Num(Col(r => r.Length)),
                Col(r => r.Volume) is double v ? v.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "" });
            groups.Add(null);
            // Missing values count as zero in the sum. If no row in the group has a value, the
            // result is null, which leaves the cell blank instead of showing 0.00.
            double? Col(Func<Row, double?> f) => t.Any(r => f(r).HasValue) ? t.Sum(r => f(r).GetValueOrDefault()) : null;
        }
        return new ScheduleGrid(Label, new[] { "Storey", "Room", "Finish", "Part", "Material", "Gross (m²)", "Net (m²)", "Length (m)", "Volume (m³)" }, data, groups);
    }

    /// <summary>
    /// Uses two decimals in the invariant culture, and null gives an empty cell.
    /// </summary>
    internal static string Num(double? v) => v is double x ? x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "";

    public sealed record Row(string Storey, string Room, string Finish, string Part, string Material,
        double? Gross, double? Net, double? Length, double? Volume, string RoomId);
}
