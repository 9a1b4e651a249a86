using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// Estimates carried over the IFC boundary as cost schedules of cost items:
/// chapters become parent items, lines carry their material, labour, equipment
/// and transport values, and the estimate's settings travel as properties in the
/// Zensaren_Estimate and Zensaren_CostItem namespaces.
public sealed class CostIfc : IIfcControls
{
    /// <summary>
    /// Invariant culture keeps the decimal point a dot whatever the machine's locale, so Import can
    /// parse it back with the same culture.
    /// </summary>
    private static string N(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// Every priced estimate, derived afresh from the Model each time asked.
    public IEnumerable<IfcCostScheduleData> CostSchedules(IQueryContext query)
    {
        // Work schedule times are only asked for when there is an estimate to use them.
        var times = query.Model.OfClass("IfcCostSchedule").Any()
            ? query.Services.Get<IWorkSchedules>()?.Times(query)
            : null;

        foreach (var schedule in query.Model.OfClass("IfcCostSchedule"))
        {
            var result = Costing.Compute(query, schedule, times);
            // Lines get task links only when work schedule times exist; otherwise the timed
            // breakdown stays null and items carry no tasks.
            var timed = times == null ? null : CostOverTime.Of(result, times);
            var etc = result.Settings;
            var items = new List<IfcCostItemData>();
            for (var c = 0; c < result.Chapters.Count; c++)
            {
                var chapter = result.Chapters[c];
                // Chapter ids and numbers count from one in chapter order, so a reordered estimate
                // gives its chapters new ids.
                var chapterId = $"{schedule.Id}/chapter/{c + 1}";
                items.Add(new IfcCostItemData(chapterId, chapter.Name, (c + 1).ToString(), null, null, null, Array.Empty<IfcCostValueData>(), Array.Empty<string>(),
                    "Zensaren_CostItem", [new("Chapter", "true")]));
                foreach (var line in chapter.Lines)
                {
                    var values = new List<IfcCostValueData>();
                    // Zero categories are left out, so a line with only labour exports a single
                    // Labour value; Import sums absent categories back to zero.
                    if (line.M != 0) values.Add(new("Material", line.M));
                    if (line.L != 0) values.Add(new("Labour", line.L));
                    if (line.E != 0) values.Add(new("Equipment", line.E));
                    if (line.T != 0) values.Add(new("Transport", line.T));
                    var properties = new List<(string Name, string Value)> { ("Unit", line.Unit), ("Basis", line.Basis) };
                    if (line.Hours is { } hours) properties.Add(("Hours", N(hours)));
                    // Only an unpriced line writes Priced, as "false"; a missing property means
                    // priced.
                    if (!line.Priced) properties.Add(("Priced", "false"));
                    if (line.Time is { } from) properties.Add(("Time", from));
                    if (line.Duration is { } span) properties.Add(("Duration", span));
                    // A line carries its unit values and quantity on the item, its
                    // elements, and the tasks it is scheduled in when there are times.
                    items.Add(new IfcCostItemData($"{schedule.Id}/line/{line.Key.Replace('\x1f', '/')}", line.Name, line.Code, chapterId, line.Qty, Units.KindOf(line.Basis),
                        values, line.Elements.ToList(), "Zensaren_CostItem", properties,
                        timed?.LineTasks.GetValueOrDefault(line.Key)));
                }
            }
            // A schedule with no predefined type goes out as COSTPLAN.
            yield return new IfcCostScheduleData(schedule.Id, schedule.Name, schedule.PredefinedType ?? "COSTPLAN", etc.Currency, items, "Zensaren_Estimate",
            [
                ("Currency", etc.Currency), ("EurRate", N(etc.EurRate)), ("LabourTax", N(etc.LabourTax)), ("Overheads", N(etc.Overheads)),
                ("Profit", N(etc.Profit)), ("Vat", N(etc.Vat)), ("Grouping", etc.Grouping), ("Equivalent", etc.Equivalent ? "true" : "false"),
            ]);
        }
    }

    public IfcControlImport Import(IEdit edit, IReadOnlyList<IfcCostScheduleData> schedules, Func<string, string?> idOf)
    {
        var notes = new List<string>();
        var count = 0;
        var lines = 0;
        foreach (var incoming in schedules)
        {
            // A schedule whose id is already in use keeps what is there, and the
            // rest still comes through.
            if (edit.Model.Get(incoming.Id) != null)
            {
                // The note goes back to the caller; the skipped schedule adds nothing to the
                // counts.
                notes.Add($"The estimate „{incoming.Name}” is already in the project: left as it is.");
                continue;
            }
            var properties = incoming.Properties.ToDictionary(p => p.Name, p => p.Value);
            double? Num(string name) => properties.TryGetValue(name, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
            // Keyed by id so a line's parent can be looked up for its chapter name; duplicate item
            // ids in one schedule make ToDictionary throw.
            var priced = incoming.Items.ToDictionary(i => i.Id);
            var items = new JsonArray();
            // Only items with a quantity become lines; chapter items written without one are
            // dropped and survive only as chapter names.
            foreach (var item in incoming.Items.Where(i => i.Quantity != null))
            {
                var ps = item.Properties.ToDictionary(p => p.Name, p => p.Value);
                // Several boundary values mapping to one category are added together, e.g. Labour
                // 12 and another labour-kind value 3 give l = 15.
                double V(string cat) => item.Values.Where(v => Category(v.Category) == cat).Sum(v => v.UnitValue);
                var element = new JsonObject
                {
                    ["id"] = edit.NewId(),
                    ["chapter"] = item.Parent != null && priced.TryGetValue(item.Parent, out var parent) ? parent.Name : "Other",
                    ["code"] = item.Identification ?? "",
                    ["name"] = item.Name,
                    ["unit"] = ps.TryGetValue("Unit", out var u) && u.Length > 0 ? u : item.QuantityKind switch
                    {
                        "VOLUME" => "m³", "AREA" => "m²", "LENGTH" => "m", "WEIGHT" => "kg", _ => "pcs",
                    },
                    ["qty"] = item.Quantity,
                    ["m"] = V("material"), ["l"] = V("labour"), ["e"] = V("equipment"), ["t"] = V("transport"),
                };
                if (ps.TryGetValue("Hours", out var h) && double.TryParse(h, NumberStyles.Float, CultureInfo.InvariantCulture, out var hv)) element["hours"] = hv;
                // Element ids that idOf cannot map are dropped, and repeats kept once.
                var elements = item.Elements.Select(idOf).OfType<string>().Distinct().ToList();
                if (elements.Count > 0)
                    element["elements"] = new JsonArray(elements.Select(x => (JsonNode?)x).ToArray());
                // Only links that resolve to tasks in the project are kept.
                var tasks = (item.Tasks ?? []).Select(idOf).OfType<string>().Distinct()
                    .Where(t => edit.Model.Get(t)?.Class == "IfcTask").ToList();
                if (tasks.Count > 0)
                    element["tasks"] = new JsonArray(tasks.Select(x => (JsonNode?)x).ToArray());
                items.Add(element);
                lines++;
            }
            var root = new JsonObject
            {
                ["currency"] = properties.TryGetValue("Currency", out var c) && c is "THB" or "EUR" ? c : incoming.Currency == "EUR" ? "EUR" : "THB",
                ["derive"] = false,
                ["lines"] = items,
            };
            // Settings that are missing or do not parse as numbers are left unset rather than
            // zeroed.
            foreach (var (name, key) in new[] { ("EurRate", "eurRate"), ("LabourTax", "labourTax"), ("Overheads", "overheads"), ("Profit", "profit"), ("Vat", "vat") })
                if (Num(name) is { } v) root[key] = v;
            // Only "storey" grouping is carried; any other value falls back to the default.
            if (properties.TryGetValue("Grouping", out var g) && g == "storey") root["grouping"] = g;
            if (properties.TryGetValue("Equivalent", out var eq) && eq == "true") root["equivalent"] = true;
            // An id already taken by a relation gets a fresh one; otherwise the schedule keeps its own.
            var id = edit.Model.GetRelation(incoming.Id) == null ? incoming.Id : edit.NewId();
            // Any predefined type other than PRICEDBILLOFQUANTITIES comes in as COSTPLAN.
            edit.Add(new Entity(id, "IfcCostSchedule", incoming.Name, root, incoming.Predefined == "PRICEDBILLOFQUANTITIES" ? incoming.Predefined : "COSTPLAN"));
            count++;
        }
        return new(count, lines, notes);
    }

    /// The category a boundary value names: a price-list kind where there is
    /// one, Plant as equipment, and anything else as material.
    private static string Category(string c) => PriceLists.KindOf(c) ?? (c.ToLowerInvariant() == "plant" ? "equipment" : "material");
}
