/*
 * Builds the wall sweep and reveal schedule. Rows reads every ZensarenWallSweep entity and
 * resolves its storey, wall type, profile and material. It pulls pieces, length and volume from
 * the entity's quantity set, then merges entities that share group, profile, kind and material.
 * Table turns those rows into text cells, adds one total row per kind, and prepends a group column
 * only when grouping is active. The Grid overloads use either no grouping or the choice GroupOf
 * reads from a schedule entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Wall sweeps &amp; reveals (<c>ZensarenWallSweep</c>) schedule source. One row per
/// profile × kind × material, sweeps listed before reveals, optional group-by storey or wall type,
/// grand total per kind.</summary>
public sealed partial class WallSweepSchedule : IScheduleSource
{
    /// <summary>The schedule kind this source renders.</summary>
    public const string KindId = "wallSweeps";
    public string Kind => KindId;
    public string Label => "Wall sweeps";

    public static string? GroupOf(Entity? schedule)
    {
        if (schedule?.Attrs["groupBy"] is JsonArray props)
        {
            // The first entry equal to "storey" or "type" wins, so ["level","type","storey"] gives
            // "type"; a missing array or no match gives null, which means ungrouped.
            return props.Select(x => (string?)x).FirstOrDefault(x => x is "storey" or "type");
        }

        return null;
    }

    public static List<Row> Rows(IQueryContext q, string? groupBy = null)
    {
        Zensaren.Model.IModelView model = q.Model;

        List<(string group, string profile, string mode, string material, int pieces, double length, double volume, double elevation)> raw = [];
        foreach (Entity sweep in model.OfClass("ZensarenWallSweep"))
        {
            Entity? host = WallSweeps.HostOf(model, sweep);
            // The sweep's own storey is preferred, and the host wall's storey is used only when
            // the sweep has none.
            Entity? storey = Spatial.StoreyOf(model, sweep.Id) ?? (host is null ? null : Spatial.StoreyOf(model, host.Id));
            var group = groupBy switch
            {
                "storey" => storey?.Name ?? "",
                "type" => (host is null ? null : Walls.TypeOf(model, host.Id)?.Name) ?? "",
                _ => ""
            };

            // Elevation is only known when grouping by storey; otherwise every row gets 0, so the
            // later sort keys decide the order.
            double elevation = groupBy == "storey" ? (storey?.Num("elevation") ?? 0) : 0;

            // Only the mode "cut" marks a reveal; any other or missing mode counts as a sweep.
            bool reveal = sweep.Str("mode") == "cut";
            IReadOnlyList<Quantity> qs = q.Quantities(sweep.Id).FirstOrDefault(x => x.Name == "Zensaren_WallSweepQuantities")?.Quantities ?? [];
            // A quantity absent from the set reads as 0 rather than failing.
            double Q(string n) => qs.FirstOrDefault(x => x.Name == n)?.Value ?? 0;
            string name = Profiles.Of(model, sweep)?.Name is { Length: > 0 } p ? p : "";
            // Reveals get an empty material, so all reveals with the same profile in one group
            // merge into a single row.
            string material = reveal ? "" : model.Get(sweep.Str("material") ?? "")?.Name ?? "";

            // A reveal removes material, so its volume is the RemovedVolume quantity.
            raw.Add((group, name, reveal ? "Reveal" : "Sweep", material,
                (int)Q("Pieces"), Q("Length"), Q(reveal ? "RemovedVolume" : "Volume"), elevation));
        }

        var comparer = StringComparer.OrdinalIgnoreCase;
        return raw.GroupBy(x => (x.group, x.profile, x.mode, x.material))
            // elevation keeps storeys bottom-to-top, then the group name orders them
            .OrderBy(g => g.First().elevation, Comparer<double>.Default)
            .ThenBy(g => g.Key.group, comparer)
            .ThenBy(g => g.Key.mode == "Sweep" ? 0 : 1)
            .ThenBy(g => g.Key.profile, comparer)
            .ThenBy(g => g.Key.material, comparer)
            .Select(g => new Row(g.Key.group, g.Key.profile, g.Key.mode, g.Key.material,
                Count: g.Count(), Pieces: g.Sum(x => x.pieces), Length: g.Sum(x => x.length), Volume: g.Sum(x => x.volume)))
            .ToList();
    }

    public ScheduleGrid Grid(IQueryContext q) => Table(q, null);

    public ScheduleGrid Grid(IQueryContext q, Entity? schedule) => Table(q, GroupOf(schedule));

    private static ScheduleGrid Table(IQueryContext q, string? groupBy)
    {
        List<Row> rows = Rows(q, groupBy);

        // The extra header cell and the Lead cell both appear only when grouped, which keeps each
        // body row aligned with the header.
        List<string> leading = groupBy is null ? [] : [groupBy == "storey" ? "Storey" : "Wall type"];
        List<string> Lead(string group) => groupBy is null ? [] : [group];
        List<IReadOnlyList<string>> body = rows.Select(r => (IReadOnlyList<string>)[
            .. Lead(r.Group), r.Profile, r.Mode, r.Material,
            Fmt(r.Count), Fmt(r.Pieces), Fmt(r.Length, "0.00"), Fmt(r.Volume, "0.0000")]).ToList();

        // One grand total per kind, sweeps first.
        foreach (IGrouping<string, Row> kind in rows.GroupBy(r => r.Mode).OrderBy(g => g.Key == "Sweep" ? 0 : 1))
        {
            // Total rows put their label in the Profile column and leave the group and material
            // cells blank.
            body.Add([
                .. Lead(""),
                kind.Key == "Sweep" ? "Total sweeps" : "Total reveals", kind.Key, "",
                Fmt(kind.Sum(r => r.Count)), Fmt(kind.Sum(r => r.Pieces)),
                Fmt(kind.Sum(r => r.Length), "0.00"), Fmt(kind.Sum(r => r.Volume), "0.0000")]);
        }

        return new(
            "Wall sweeps",
            [.. leading, "Profile", "Kind", "Material", "Count", "Pieces", "Length (m)", "Volume (m³)"],
            body);
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator on every locale, so 2.5 with "0.00"
    /// becomes "2.50".
    /// </summary>
    internal static string Fmt(double v, string f) => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);
    internal static string Fmt(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Count is how many sweep entities were merged into the row, while Pieces sums their Pieces
    /// quantities.
    /// </summary>
    public sealed record Row(string Group, string Profile, string Mode, string Material, int Count, int Pieces, double Length, double Volume);
}
