using System.Globalization;
using System.Runtime.CompilerServices;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Steel;

/// <summary>
/// Steel parts schedule:
/// i. one row per part/size/grade group of the connection parts, then one row per weld throat class, closed by a totals row;
/// ii. one row per element part (<see cref="Parts"/>) for template schedules — plates, bolts, anchors and welds.
/// </summary>
public sealed class SteelPartsSchedule : IScheduleSource
{
    internal static string FormatNumber(double v, string f) => v.ToString(f, CultureInfo.InvariantCulture);

    /// <summary>The shipped default template for the <c>steelParts</c> source.
    /// <c>sort: ["steelPartRow"]</c> keeps the schedule's own order: parts by type, size and grade, then welds by throat.
    /// <c>count: false</c>: the <c>rows</c> aggregate column already counts the pieces.</summary>
    public const string TemplateFields = """
        {
          "source": "steelParts", "groupBy": ["steelPartRow"], "groupColumns": false, "count": false, "totals": "always",
          "sort": ["steelPartRow"],
          "columns": [
            { "field": "steelPart", "heading": "Part", "aggregate": "first" },
            { "field": "steelSize", "heading": "Size", "aggregate": "first" },
            { "field": "steelGrade", "heading": "Grade", "aggregate": "first" },
            { "field": "steelPart", "heading": "Count", "aggregate": "rows" },
            { "field": "steelWeldLength", "heading": "Length (m)", "aggregate": "sum", "decimals": 2 },
            { "field": "steelPartWeight", "heading": "Weight (kg)", "aggregate": "sum", "decimals": 1 }
          ]
        }
        """;

    public string Kind => "steelParts";
    public string Label => "Steel parts";

    /// <summary>Row index of each (part, size, grade) in the schedule, cached per model view and revision.</summary>
    private static readonly ConditionalWeakTable<IModelView, System.Tuple<long, Dictionary<(string, string, string), double>>> _rows = new();

    private static Dictionary<(string, string, string), double> RowsOf(Zensaren.Model.IModelView m)
    {
        // The cached index is reused only while the view's revision matches; any other revision
        // rebuilds it and replaces the entry.
        if (_rows.TryGetValue(m, out var c) && c.Item1 == m.Revision) return c.Item2;
        var r = new Dictionary<(string, string, string), double>();
        // TryAdd keeps the first row for a key. Weld rows whose throats round to the same
        // millimetre share a key, so they all map to the first of those rows.
        foreach (var (p, i) in Rows(m).Select((p, i) => (p, i))) r.TryAdd((p.Part, p.Size, p.Grade), i);
        _rows.AddOrUpdate(m, System.Tuple.Create(m.Revision, r));
        return r;
    }

    /// <summary>Registers the per-part source and the shipped default template.</summary>
    public static void RegisterTemplate(IModuleRegistry r)
    {
        r.Service<IPartSource>(new Parts());
        r.Service(ShippedScheduleTemplate.Of("steelParts", "Steel parts", null, TemplateFields));
    }

    private sealed class Parts : IPartSource
    {
        public string Source => "steelParts";
        public string Label => "Steel connection parts";
        public IReadOnlyList<(string Name, string Unit)> Fields =>
        [
            ("steelPartRow", "Row of the parts schedule"), ("steelPart", "Part"), ("steelSize", "Size"), ("steelGrade", "Grade"),
            ("steelWeldLength", "Weld length (m)"), ("steelPartWeight", "Weight (kg)"),
        ];
        public IEnumerable<ElementPart> PartsOf(IQueryContext q, Entity e)
        {
            // Entities of any other class contribute no parts.
            if (e.Class != "ZensarenSteelNode") yield break;
            var rows = RowsOf(q.Model);   // schedule row index of each (part,size,grade)
            var b = SteelNodes.Build(q.Model, e);
            // When a key is missing from the cached index, RowIndexOf returns rows.Count, which
            // sorts that piece after every schedule row.
            int i = 0;
            // Each piece carries the row number of its schedule group, so the template sorts in the schedule's order.
            double RowIndexOf(string part, string size, string grade)
                => rows.TryGetValue((part, size, grade), out var r) ? r : rows.Count;
            foreach (var p in b.Parts)
            {
                // Null properties are read as an empty list, so the part, size and grade come from
                // PropertyValue on an empty set.
                var props = p.Properties ?? Array.Empty<(string, string)>();
                var part = SteelNodes.PropertyValue(props, "Part");
                // Ids are positions within this node: plates and other parts first, then welds,
                // starting again from 0 for each element.
                yield return ElementPart.Of((i++).ToString(CultureInfo.InvariantCulture),
                    ("steelPartRow", RowIndexOf(part, SteelNodes.PropertyValue(props, "Size"), SteelNodes.PropertyValue(props, "Grade"))),
                    ("steelPart", part), ("steelSize", SteelNodes.PropertyValue(props, "Size")), ("steelGrade", SteelNodes.PropertyValue(props, "Grade")),
                    ("steelPartWeight", Measure.Volume(p.Solid) * 7850.0));
            }
            foreach (var w in b.Welds)
            {
                // The throat is labelled in whole units of a thousandth. For example, 0.005 gives
                // "a5" and 0.0124 gives "a12". This must match the label built in Rows, or the
                // lookup misses.
                var size = "a" + Math.Round(w.Throat * 1000).ToString(CultureInfo.InvariantCulture);
                yield return ElementPart.Of((i++).ToString(CultureInfo.InvariantCulture),
                    ("steelPartRow", RowIndexOf("Weld", size, "")), ("steelPart", "Weld"),
                    ("steelSize", size), ("steelWeldLength", w.Length));
            }
        }
    }

    /// <summary>
    /// Part rows always carry Length 0, and weld rows always carry Weight 0 and an empty Grade.
    /// </summary>
    public sealed record Row(string Part, string Size, string Grade, int Count, double Length, double Weight);

    public static List<Row> Rows(Zensaren.Model.IModelView m)
    {
        var parts = new List<(string Part, string Size, string Grade, double V)>();
        var welds = new List<SteelNodes.Weld>();
        foreach (var e in m.OfClass("ZensarenSteelNode"))
        {
            var b = SteelNodes.Build(m, e);
            // rows come from the produced part records
            foreach (var p in b.Parts)
            {
                var props = p.Properties ?? Array.Empty<(string, string)>();
                parts.Add((SteelNodes.PropertyValue(props, "Part"), SteelNodes.PropertyValue(props, "Size"), SteelNodes.PropertyValue(props, "Grade"), Measure.Volume(p.Solid) * 7850.0));
            }
            welds.AddRange(b.Welds);
        }
        string[] order = { "Plate", "Bolt", "Anchor", "Anchor plate" };
        var result = parts
            .GroupBy(p => (p.Part, p.Size, p.Grade))
            .OrderBy(g => Array.IndexOf(order, g.Key.Part)).ThenBy(g => g.Key.Size, StringComparer.Ordinal).ThenBy(g => g.Key.Grade, StringComparer.Ordinal)
            .Select(g => new Row(g.Key.Part, g.Key.Size, g.Key.Grade, g.Count(), 0, g.Sum(x => x.V))).ToList();
        // Welds are grouped by their exact throat and only labelled by the rounded value, so two
        // throats such as 0.0051 and 0.0049 give two rows both labelled "a5".
        foreach (var g in welds.GroupBy(w => w.Throat).OrderBy(g => g.Key))
            result.Add(new Row("Weld", "a" + Math.Round(g.Key * 1000).ToString(CultureInfo.InvariantCulture), "", g.Count(), g.Sum(w => w.Length), 0));
        return result;
    }

    public ScheduleGrid Grid(IQueryContext q)
    {
        var rows = Rows(q.Model);
        var grid = rows.Select(r => (IReadOnlyList<string>)new[] { r.Part, r.Size, r.Grade, r.Count.ToString(CultureInfo.InvariantCulture),
            r.Length > 0 ? FormatNumber(r.Length, "0.00") : "", r.Weight > 0 ? FormatNumber(r.Weight, "0.0") : "" }).ToList();
        // The totals row; the count leaves the welds out.
        grid.Add(new[] { "Total", "", "", rows.Where(r => r.Part != "Weld").Sum(r => r.Count).ToString(CultureInfo.InvariantCulture),
            FormatNumber(rows.Sum(r => r.Length), "0.00"), FormatNumber(rows.Sum(r => r.Weight), "0.0") });
        return new ScheduleGrid(Label, new[] { "Part", "Size", "Grade", "Count", "Length (m)", "Weight (kg)" }, grid, null);
    }
}
