using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>One row per IfcSpace, in storey order, with a total row. The geometry
/// columns come from <see cref="Rooms.MeasuresOf"/> over the NET outline. A space with no NET
/// outline still gets a row, with empty geometry.
/// Written columns are typed back through <see cref="Rooms.Set"/>, so they land on the right
/// key: instance, or a direct IFC attribute.</summary>
public sealed class RoomSchedule : IScheduleSource
{
    public string Kind => "rooms";
    public string Label => "Room schedule";

    public ScheduleGrid Grid(IQueryContext q)
    {
        var m = q.Model;
        // Parameter values resolve their units against the project's drafting resources.
        var units = DraftingResources.Book(m).Units;
        // Maps each storey id to its position, used as the sort key for rows.
        var storeys = Spatial.Storeys(m).Select((s, i) => (s.Id, i)).ToDictionary(x => x.Id, x => x.i);
        // Invariant culture keeps the decimal point fixed whatever the machine's locale.
        static string N(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        var rows = new List<IReadOnlyList<string>>();
        var context = new List<string>();
        double total = 0;
        // Resolved from the project's drafting resources, so the footer total agrees with
        // the cells it sums.
        double? step = DraftingResources.Book(m).AreaRounding;

        var spaces = m.OfClass("IfcSpace").ToList();
        // Measures saved on the spaces, in order of first appearance: a column per name, in the
        // footer too. Parameters as strings: the owning set is detail, the value is what shows.
        var pcols = spaces.SelectMany(r => r.Attrs["params"] as JsonArray is { } a
                ? a.OfType<JsonObject>() : Array.Empty<JsonObject>())
            .Where(p => Params.SetOf(p) is null)
            .Select(p => ((string?)p["name"])?.Trim())
            .Where(n => n is { Length: > 0 })
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList()!;
        // Spaces with no storey sort after all others. A storey missing from the index maps to 0
        // and sorts with the first storey. Within a storey, rows order by number, ignoring case,
        // with a missing number sorting as empty.
        foreach (var r in spaces.Select(r => (r, Spatial.StoreyOf(m, r.Id)))
                     .OrderBy(x => x.Item2 is null ? int.MaxValue : storeys.GetValueOrDefault(x.Item2.Id))
                     .ThenBy(x => x.r.Str("number") ?? "", StringComparer.OrdinalIgnoreCase))
        {
            var height = Rooms.HeightOf(r.r, m);
            var picked = new[]
            {
                r.Item2?.Name ?? "", r.r.Str("number") ?? "", r.r.Name,
                r.r.Str("function") ?? "", r.r.Str("department") ?? "",
            };
            // The saved measures as strings of their own, for columns and rows both.
            var pvals = pcols.Select(n => TagText.Value(m, r.r, n, null, units, null) ?? "").ToArray();
            // Context is added before the outline check, so every room row, including those with
            // no outline, keeps one context entry aligned with its row.
            context.Add(r.r.Id);

            var q0 = Rooms.Of(r.r, m, q.Geometry);
            // Rooms without an outline add nothing to the total.
            if (q0 is null)
            {
                // No NET outline: the height still belongs in the row, and the cells the
                // outline would have shown show nothing.
                rows.Add(new[] { picked[0], picked[1], picked[2], picked[3], picked[4],
                    "", "", N(height), "" }.Concat(pvals).ToList());
                continue;
            }
            var mes = Rooms.MeasuresOf(r.r, q0, m);
            // The total adds each area as shown after rounding, not the raw area, so the footer
            // equals the sum of the visible cells.
            total += AreaRounding.Shown(mes.NetArea, step, "m");
            rows.Add(new[] { picked[0], picked[1], picked[2], picked[3], picked[4],
                Round(mes.NetArea),
                N(mes.Perimeter), N(height),
                N(mes.NetVolume) }.Concat(pvals).ToList());
        }

        // With no spaces there is no total row, so an empty model gives an empty grid.
        if (rows.Count > 0)
        {
            rows.Add(new List<string> { "Total", "", "", "", "",
                AreaRounding.Text(total, step, "m", false), "", "", "" }
                .Concat(pcols.Select(_ => "")).ToList());
            // The total row gets a null context so the context list stays the same length as the
            // rows and points at no space.
            context.Add(null!);
        }

        return new ScheduleGrid(Label,
            new[] { "Storey", "Number", "Name", "Function", "Department",
                "Area (m²)", "Perimeter (m)", "Height (m)", "Volume (m³)" }.Concat(pcols).ToList(),
            rows, context);

        string Round(double v) => AreaRounding.Text(v, step, "m", false);
    }

    /// <summary>Typed back through the space's own write surface, so a Number cell edits the
    /// same attribute the pset or a direct write sees.</summary>
    public bool Write(ICommandContext ctx, string key, string column, string text)
    {
        // Only columns listed in Rooms.Written can be edited. Any other column reports the edit as
        // not taken.
        if (!Rooms.Written.TryGetValue(column, out var writtenAs)) return false;
        var r = ((IEdit)ctx).Model.Get(key);
        // An unknown key or an element that is not an IfcSpace is refused without writing.
        if (r is null || r.Class != "IfcSpace") return false;
        Rooms.Set(ctx, r, writtenAs, text);
        return true;
    }
}
