/*
 * Builds a take-off of beam-and-block floors from the model's slabs, in slab-name order
 * (case-insensitive, then id). Slabs for which BeamBlock.Of returns null are skipped. Each
 * remaining slab gets joist rows grouped by ordered length, a whole-block row, a cut-block row
 * when there are any, a topping-volume row and, if the spec names one, a mesh row. Grid then turns
 * these rows into invariant-culture text columns.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Joists, infill blocks, topping and mesh — as rows you can take off and order from.</summary>
public sealed class BeamBlockSchedule : IScheduleSource {
    public string Kind => "beamBlock";
    public string Label => "Beam and block floors";

    public static List<Row> Rows(IQueryContext q) {
        var rows = new List<Row>();
        foreach (var slab in q.Model.OfClass("IfcSlab").OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Id)) {
            var f = BeamBlock.Of(q.Model, slab); if (f is null) continue;
            // A slab with a blank name is listed under its id.
            string where = string.IsNullOrWhiteSpace(slab.Name) ? slab.Id : slab.Name;
            // Joists are grouped by ordered length rounded to 3 decimals and listed longest first.
            // The Length column shows that ordered length, while Quantity sums the actual lengths.
            foreach (var grp in f.Result.Joists.GroupBy(j => Math.Round(j.Ordered, 3)).OrderByDescending(g => g.Key)) {
                rows.Add(new Row(where, "Joist", $"{f.Spec.JoistLabel} · {grp.Key.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} m", grp.Count(), grp.Key, grp.Sum(j => j.Length), "m"));
            }
            rows.Add(new Row(where, "Infill block", f.Spec.BlockLabel, f.Result.WholeBlocks, f.Spec.BlockLength, f.Result.WholeBlocks, "pcs"));
            if (f.Result.CutBlocks > 0) rows.Add(new Row(where, "Cut infill block", f.Spec.BlockLabel, f.Result.CutBlocks, 0, f.Result.CutBlocks, "pcs"));
            // The volume is 0 when the slab has no geometry or no part keyed "bb-concrete".
            double topping = q.Geometry(slab.Id)?.Parts.FirstOrDefault(p => p.Key == "bb-concrete") is { } tp ? Measure.Volume(tp.Solid) : 0;
            rows.Add(new Row(where, "Cast concrete", f.Spec.ToppingMaterial, 0, 0, topping, "m³"));
            if (f.Spec.Mesh.Length > 0) rows.Add(new Row(where, "Mesh", f.Spec.Mesh, 0, 0, f.Area, "m²"));
        }
        return rows;
    }

    public ScheduleGrid Grid(IQueryContext q) {
        // A zero Count or Length renders as an empty cell. Piece quantities get no decimals, m³
        // gets three, and other units get two.
        var data = Rows(q).Select(x => (IReadOnlyList<string>)new[] { x.Floor, x.Item, x.Size, x.Count > 0 ? x.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
                                                                       x.Length > 0 ? Lx(x.Length, "0.00") : "",
                                                                       x.Unit == "pcs" ? Lx(x.Quantity, "0") : Lx(x.Quantity, x.Unit == "m³" ? "0.000" : "0.00"), x.Unit }).ToList();
        return new ScheduleGrid(Label, new[] { "Floor", "Item", "Size", "Pieces", "Length (m)", "Quantity", "Unit" }, data, null);
    }

    internal static string Lx(double v, string f = "0.00") => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);

    public sealed record Row(string Floor, string Item, string Size, int Count, double Length, double Quantity, string Unit);
}
