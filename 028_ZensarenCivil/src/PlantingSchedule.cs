/*
 * Builds the planting schedule in two ways. Grid walks every ZensarenPlanting entity itself,
 * merges their plants by species name, counts them and returns a finished table. RegisterTemplate
 * instead registers PlantParts, which emits one part per plant, together with a JSON template that
 * groups and counts those parts. Both paths order kinds as trees, bushes, then grasses, put
 * unknown kinds last, and format sizes with Metres.
 */
using System.Globalization;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// The planting schedule. One schedule source for the table on the sheet, and one part source
/// that lists every plant of a planting, so a shipped template can group and count them.
/// </summary>
public sealed class PlantingSchedule : IScheduleSource
{
    public string Kind { get; } = "planting";

    public string Label { get; } = "Planting schedule";

    public static void RegisterTemplate(IModuleRegistry r)
    {
        // The template's "plants" source and its plantKindOrder sort key refer to this part
        // source's Source and Fields.
        r.Service<IPartSource>(new PlantParts());
        r.Service(ShippedScheduleTemplate.Of(
            "planting", "Planting schedule", "planting",
            """
            {
              "source": "plants",
              "filter": { "classes": ["ZensarenPlanting"] },
              "groupBy": ["species"], "groupColumns": false, "count": false, "totals": "always",
              "sort": ["plantKindOrder", "species"],
              "columns": [
                { "field": "species", "heading": "Species", "aggregate": "first" },
                { "field": "latinName", "heading": "Latin name", "aggregate": "first" },
                { "field": "romanianName", "heading": "Romanian name", "aggregate": "first" },
                { "field": "plantKind", "heading": "Kind", "aggregate": "first" },
                { "field": "plantHeight", "heading": "Height (m)", "aggregate": "first" },
                { "field": "plantCrown", "heading": "Crown (m)", "aggregate": "first" },
                { "field": "species", "heading": "Count", "aggregate": "rows" }
              ]
            }
            """));
    }

    public ScheduleGrid Grid(IQueryContext q)
    {
        IModelView model = q.Model;
        // (species, count) over all plantings, then ordered by kind (trees, bushes, grasses)
        // and by species name within each kind.
        List<(Species Sp, int Count)> rows = new();
        foreach (Entity planting in model.OfClass("ZensarenPlanting"))
        {
            foreach (IGrouping<string, Plantings.Plant> group in Plantings.Plants(model, planting).GroupBy(p => p.Species.Name))
            {
                // This is a linear search by name, so a species seen in several plantings ends up
                // on one row: 3 oaks in one planting and 2 in another give a single row with a
                // count of 5. The first plant's Species record supplies the row's details.
                int i = rows.FindIndex(r => r.Sp.Name == group.Key);
                if (i >= 0) rows[i] = (rows[i].Sp, rows[i].Count + group.Count());
                else rows.Add((group.First().Species, group.Count()));
            }
        }
        // Any kind not in this map gets 3, so it sorts after grasses; within each kind, rows are
        // ordered by species name.
        Dictionary<string, int> kindOrder = new() { ["tree"] = 0, ["bush"] = 1, ["grass"] = 2 };
        // Missing Latin and Romanian names become empty cells, and counts use the invariant
        // culture so digits do not depend on the machine's locale.
        List<IReadOnlyList<string>> cells = rows
                .OrderBy(r => kindOrder.GetValueOrDefault(r.Sp.Type, 3)).ThenBy(r => r.Sp.Name)
                .Select(r => (IReadOnlyList<string>)new[] {
                    r.Sp.Name, r.Sp.Latin ?? "", r.Sp.Ro ?? "", r.Sp.Type,
                    Metres(r.Sp.Height), Metres(r.Sp.Crown), r.Count.ToString(CultureInfo.InvariantCulture) })
                .ToList();
        // The Total row is added only when there are rows, so an empty model yields headings with
        // no body.
        if (rows.Count > 0)
            cells.Add(new[] { "Total", "", "", "", "", "", rows.Sum(r => r.Count).ToString(CultureInfo.InvariantCulture) });
        return new ScheduleGrid(Label,
            new[] { "Species", "Latin name", "Romanian name", "Kind", "Height (m)", "Crown (m)", "Count" },
            cells);
    }

    /// <summary>
    /// Keeps at most two decimals and drops trailing zeros: 2.5 gives "2.5", 3.0 gives "3", 1.234
    /// gives "1.23". The invariant culture always writes a point as the decimal mark.
    /// </summary>
    internal static string Metres(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private sealed class PlantParts : IPartSource
    {
        /// <summary>
        /// This mirrors Grid's ordering, so the template's sort matches the computed table; unknown
        /// kinds again map to 3.
        /// </summary>
        private static readonly Dictionary<string, int> KindOrder = new() { ["tree"] = 0, ["bush"] = 1, ["grass"] = 2 };

        public IReadOnlyList<(string, string)> Fields { get; } = new (string, string)[]
        {
            ("species", "Species"), ("latinName", "Latin name"), ("romanianName", "Romanian name"),
            ("family", "Family"), ("plantKind", "Kind (tree, bush, grass)"),
            ("plantKindOrder", "Kind's place: trees, bushes, grasses"),
            ("plantHeight", "Height (m)"), ("plantCrown", "Crown (m)")
        };

        public string Source => "plants";

        public string Label => "Plants";

        public IEnumerable<ElementPart> PartsOf(IQueryContext q, Entity element)
        {
            // Elements of any other class contribute no parts.
            if (element.Class != "ZensarenPlanting") yield break;
            // Part ids are "0", "1", … and restart for each planting, so they are unique only
            // within one element.
            int n = 0;
            foreach (Plantings.Plant p in Plantings.Plants(q.Model, element))
            {
                Species s = p.Species;
                yield return ElementPart.Of((n++).ToString(CultureInfo.InvariantCulture),
                    ("species", s.Name), ("latinName", s.Latin), ("romanianName", s.Ro),
                    ("family", s.Family), ("plantKind", s.Type),
                    ("plantKindOrder", KindOrder.GetValueOrDefault(s.Type, 3)),
                    ("plantHeight", Metres(s.Height)), ("plantCrown", Metres(s.Crown)));
            }
        }

        internal static string Metres(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
