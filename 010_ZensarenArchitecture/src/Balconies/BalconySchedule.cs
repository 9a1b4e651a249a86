using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Balconies;

/// <summary>
/// "Balconies" schedule — every balcony with its kind, its width, its depth, the area that
/// makes it countable, and its railing run. One row per balcony, ungrouped, ordered by storey
/// level and name; a total row sums the areas and railing lengths.
/// </summary>
public sealed class BalconySchedule : IScheduleSource
{
    public string Kind => "balconies";
    public string Label => "Balconies";

    public static void RegisterTemplate(IModuleRegistry r)
    {
        // The columns the shipped template is built from. They DERIVE rather than read a stored
        // property: a balcony's dimensions live in its layout, and the derived
        // fields are what keeps the layout as the single source of truth.
        static string Num(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        // Each derived field rebuilds the layout for its entity and yields null when no layout can
        // be built; the template's "exists" filter on balconyKind then drops such balconies,
        // matching Grid's skip.
        static void Bal(string key, string label, Func<IModelView, Entity, BalconyLayout, string> value)
            => DerivedFields.Add("ZensarenBalcony", new DerivedField(key, $"Balcony: {label}", (m, e) =>
            {
                var l = BalconyBuilder.Build(m, e);
                return l == null ? null : value(m, e, l);
            }));
        Bal("balconyKind", "kind", (_, _, l) => l.Kind);
        Bal("balconyWidth", "width (m)", (_, _, l) => Num(l.Num("width")));
        Bal("balconyDepth", "depth (m)", (_, _, l) => Num(l.Num("depth")));
        Bal("balconyArea", "area (m²)", (_, _, l) => DerivedFields.Number(l.Area));
        Bal("balconyRailing", "railing (m)", (_, _, l) => DerivedFields.Number(l.RailLength));
        Bal("balconyRailDesign", "railing design", (_, _, l) => l.Str("railStyle"));
        // Loggia and mezzanine always report "none" here and in Grid; keep the two kind lists
        // identical or the template and the grid will disagree.
        Bal("balconySupport", "carried by", (_, _, l) => l.Kind is "loggia" or "mezzanine" ? "none" : l.Str("support"));   // a loggia
                                                                                          // stands in its level's boundary; a
                                                                                          // mezzanine in the floor itself
        Bal("balconyThermalBreak", "thermal break", (_, _, l) => l.Bool("thermalBreak") && l.Kind is not ("loggia" or "mezzanine") ? "yes" : "no");
        // Used only as the template's first sort key, so rows go by storey elevation as in Grid.
        DerivedFields.Add("ZensarenBalcony", new DerivedField("balconyLevel", "Balcony: its level (m)", (m, e) => DerivedFields.Number(Spatial.Elevation(m, e))));

        r.Service<ShippedScheduleTemplate>(ShippedScheduleTemplate.Of("balconies", "Balconies", "balconies", """
            {
              "filter": { "classes": ["ZensarenBalcony"], "conditions": [{ "field": "balconyKind", "op": "exists" }] },
              "sort": ["balconyLevel", "name"], "totals": "always",
              "columns": [
                { "field": "storey.name", "heading": "Storey", "aggregate": "first" },
                { "field": "name", "heading": "Balcony", "aggregate": "rows" },
                { "field": "type.name", "heading": "Style", "aggregate": "first" },
                { "field": "balconyKind", "heading": "Kind", "aggregate": "first" },
                { "field": "balconyWidth", "heading": "Width (m)", "aggregate": "first", "decimals": 2 },
                { "field": "balconyDepth", "heading": "Depth (m)", "aggregate": "first", "decimals": 2 },
                { "field": "balconyArea", "heading": "Area (m²)", "aggregate": "sum", "decimals": 2 },
                { "field": "balconyRailing", "heading": "Railing (m)", "aggregate": "sum", "decimals": 2 },
                { "field": "balconyRailDesign", "heading": "Railing design", "aggregate": "first" },
                { "field": "balconySupport", "heading": "Carried by", "aggregate": "first" },
                { "field": "balconyThermalBreak", "heading": "Thermal break", "aggregate": "first" }
              ]
            }
            """));
    }

    /// <summary>
    /// One row per balcony, sorted by elevation then by name with numeric ordering, so "B2" comes
    /// before "B10".
    /// </summary>
    public ScheduleGrid Grid(IQueryContext q)
    {
        var m = q.Model;
        var rows = new List<IReadOnlyList<string>>();
        var ids = new List<string?>();
        // Sums use the unrounded layout values; each row shows them rounded to two places, so the
        // Total can differ from adding the shown rows by a hundredth.
        double areaSum = 0, railSum = 0;
        int count = 0;
        string N(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        foreach (var e in m.OfClass("ZensarenBalcony").OrderBy(x => Spatial.Elevation(m, x))
            .ThenBy(x => x.Name, StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.NumericOrdering)))
        {
            // The layout is THE truth the balcony's geometry draws; rows read it, so the schedule,
            // the parameters panel and the 3D cannot disagree about the same balcony's dimensions.
            var layout = BalconyBuilder.Build(m, e);
            // A balcony whose layout cannot be built gets no row and adds nothing to the totals.
            if (layout == null) continue;
            // Style is the name of the type the balcony is related to through IfcRelDefinesByType;
            // a balcony without one shows an empty cell.
            var ofType = m.RelatingOf(e.Id, "IfcRelDefinesByType");
            var sup = layout.Kind is "loggia" or "mezzanine" ? "none" : layout.Str("support");  // a loggia stands in its level's boundary; a
            // mezzanine in the floor itself
            rows.Add(new[] { Spatial.StoreyOf(m, e.Id)?.Name ?? "", e.Name, ofType?.Name ?? "",
                layout.Kind, N(layout.Num("width")), N(layout.Num("depth")), N(layout.Area), N(layout.RailLength),
                layout.Str("railStyle"), sup, layout.Bool("thermalBreak") && layout.Kind is not ("loggia" or "mezzanine") ? "yes" : "no" });
            ids.Add(e.Id);
            areaSum += layout.Area; railSum += layout.RailLength; count++;
        }
        // No Total row when nothing was listed.
        if (count > 0)
        {
            // The Total row's second cell holds the number of balconies, in the Balcony column,
            // matching the template's "rows" aggregate on name.
            rows.Add(new[] { "Total", count.ToString(CultureInfo.InvariantCulture), "", "", "", "", N(areaSum), N(railSum), "", "", "" });
            // A null id keeps ids aligned with rows for the Total row.
            ids.Add(null);
        }
        return new ScheduleGrid(Label, new[]
        {
            "Storey", "Balcony", "Style", "Kind", "Width (m)", "Depth (m)", "Area (m²)", "Railing (m)",
            "Railing design", "Carried by", "Thermal break"
        }, rows, ids);
    }
}
