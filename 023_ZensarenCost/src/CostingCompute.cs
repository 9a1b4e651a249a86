using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

public static partial class Costing
{
    /// <summary>Separates the parts of a derived line's key.</summary>
    private const char KeySep = '\x1f';

    /// <summary>
    /// An estimate worked out: the lines the model's measured elements price through their types' articles (or the
    /// article rules of their materials), when the estimate derives from the model, then the estimate's own lines;
    /// grouped in chapters (by storey first when it groups so), with the totals its settings give. Existing elements
    /// cost nothing unless demolished, and then only their demolition articles. A timed article's quantity is
    /// multiplied by how long its element stands in the work schedule: the one given, else the project's.
    /// </summary>
    public static EstimateResult Compute(IQueryContext q, Entity estimate, ScheduleTimes? times = null)
    {
        var m = q.Model;
        var s = EstimateSettings.Of(estimate);
        times ??= q.Services.Get<IWorkSchedules>()?.Times(q);
        var lists = ListsFor(m, s);
        var derived = new Dictionary<string, EstimateLine>(StringComparer.Ordinal);
        var unpriced = new Dictionary<string, (string Class, string Name, List<string> Ids)>(StringComparer.Ordinal);
        var missing = new List<string>();
        if (s.Derive)
        {
            var rules = ArticleRule.All(m);
            var kinds = PhaseKinds(m);
            foreach (var (e, sets) in Measured(q))
            {
                var (existing, removed) = WorkOn(e, kinds);
                if (existing && !removed) continue;
                var type = TypeOf(m, e);
                var articles = ArticleRef.Of(type ?? e);
                if (articles.Count == 0) articles = RuleArticles(m, rules, e, sets);
                var used = false;
                foreach (var a in articles)
                {
                    // A demolition article prices the element's removal, measured on what it names before ":demolition".
                    var demolition = a.Part is Parts.Demolition || a.Part?.EndsWith(":" + Parts.Demolition, StringComparison.Ordinal) == true;
                    if (demolition != removed && (demolition || existing)) continue;
                    var part = !demolition ? a.Part : a.Part == Parts.Demolition ? null : a.Part![..^(Parts.Demolition.Length + 1)];
                    var chapter = demolition ? "Demolition" : a.Chapter ?? ChapterOf(e.Class);
                    if (s.Grouping == "storey") chapter = (Spatial.StoreyOf(m, e.Id)?.Name ?? "No storey") + " · " + chapter;
                    var found = Find(lists, a.Code);
                    var basis = Measures.BasisFor(a, found?.Row) ?? "count";
                    if (Measures.Quantity(Parts.Select(m, e.Id, sets, part), basis, a, found?.Row) is not { } qty)
                    {
                        missing.Add($"{e.Name}: no {basis} to price {a.Code} by.");
                        continue;
                    }
                    used = true;
                    var key = string.Join(KeySep, chapter, a.Code, a.Part ?? "", basis);
                    if (!derived.TryGetValue(key, out var line))
                    {
                        derived[key] = line = new EstimateLine(key, chapter, a.Code)
                        {
                            Name = found?.Row.Name ?? a.Code, Unit = found?.Row.Unit is { Length: > 0 } u ? u : Units.UnitOf(basis),
                            Basis = basis, Time = Measures.TimeFor(a, found?.Row),
                        };
                        if (found is var (row, list)) Price(line, row, list, s);
                        else missing.Add($"{a.Code} is in no price list of the estimate.");
                    }
                    qty *= Timed(line, times, e.Id, part);
                    line.Quantity += qty;
                    line.Elements.Add(e.Id);
                    line.Shares.Add(new LineShare(e.Id, part!, qty));
                }
                if (used) continue;
                // Measured new work no article prices: told by its type, or by its class when it has none.
                var k = type?.Id ?? "class:" + e.Class;
                if (!unpriced.TryGetValue(k, out var u2))
                    unpriced[k] = u2 = (e.Class, type?.Name ?? q.Describe(e.Class)?.Label ?? e.Class, []);
                u2.Ids.Add(e.Id);
            }
        }
        var all = derived.Values.OrderBy(l => l.Code, StringComparer.Ordinal).ToList();
        all.AddRange(Own(estimate, lists, s, times));
        // Chapters in their order, a storey's all together in the order of the storeys; names of their own last.
        var storeys = Spatial.Storeys(m).Select(x => x.Name).ToList();
        int Rank(string name)
        {
            var cut = name.LastIndexOf(" · ", StringComparison.Ordinal);
            var index = Array.IndexOf(Chapters, cut < 0 ? name : name[(cut + 3)..]);
            var storey = cut < 0 ? 0 : storeys.IndexOf(name[..cut]) + 1;
            return storey * (Chapters.Length + 1) + (index < 0 ? Chapters.Length : index);
        }
        var chapters = all.GroupBy(l => l.Chapter).OrderBy(g => Rank(g.Key)).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select((g, i) => new EstimateChapter(g.Key, i, g.ToList())).ToList();
        return new EstimateResult(estimate, s, chapters, Totals.Of(Sums.Of(all), s),
            unpriced.Select(x => new Unpriced(x.Key.StartsWith("class:", StringComparison.Ordinal) ? "" : x.Key, x.Value.Class, x.Value.Name, x.Value.Ids.Count, x.Value.Ids)).ToList(),
            missing.Distinct().ToList());
    }

    /// <summary>The articles the rules give an element without its own: each layer's material's, measured on that
    /// material, else the element's own material's, measured whole.</summary>
    private static List<ArticleRef> RuleArticles(IModelView m, IReadOnlyList<ArticleRule> rules, Entity e, IReadOnlyList<QuantitySet> sets)
    {
        var layers = sets.Where(x => x.Part is not null && x.Material is not null).Select(x => x.Material!).Distinct().ToList();
        if (layers.Count > 0)
            return layers.Select(x => RuleFor(m, rules, x)?.Article is { } a ? a with { Part = Parts.MaterialPrefix + x } : null).OfType<ArticleRef>().ToList();
        return RuleFor(m, rules, OwnMaterial(m, e.Id))?.Article is { } own ? [own] : [];
    }

    /// <summary>A line's unit prices from its price row, in the estimate's currency: a row priced only through its
    /// resources takes their sums, consumption times price, by the cost each names.</summary>
    private static void Price(EstimateLine line, PriceRow row, PriceLists.List list, EstimateSettings s)
    {
        double C(double v) => s.Convert(v, list.Currency);
        var resources = list.Resources[row.Code].ToList();
        foreach (var r in resources)
            line.Resources.Add(new LineResource(r.Kind ?? "material", r.Code, r.Name, r.Unit, r.Consumption ?? 1, C(r.ResourcePrice), r.Trade ?? ""));
        if (row.Total == 0 && resources.Count > 0)
        {
            double Of(string kind) => line.Resources.Where(x => x.Kind == kind).Sum(x => x.Quantity * x.Price);
            (line.M, line.L, line.E, line.T) = (Of("material"), Of("labour"), Of("equipment"), Of("transport"));
        }
        else (line.M, line.L, line.E, line.T) = (C(row.Material), C(row.Labour), C(row.Equipment), C(row.Transport));
        line.Hours = row.Hours;
        line.Trade = row.Trade;
        line.Priced = true;
    }

    /// <summary>How many of a timed line's time units an element's quantity stands for: the span of its tasks in the
    /// schedule; 1 for an untimed line, or where there is no schedule or no task, which the line then tells.</summary>
    private static double Timed(EstimateLine line, ScheduleTimes? times, string element, string? part)
    {
        if (line.Time is not { } unit) return 1;
        if (times is null) { line.TimeProblem = "No work schedule: the quantity is not multiplied by a duration."; return 1; }
        var tasks = times.TasksOf(element, part).Select(times.Task).OfType<ScheduledTask>().ToList();
        if (tasks.Count == 0) { line.Untimed.Add(element); return 1; }
        foreach (var t in tasks)
        {
            line.Durations[t.Id] = times.Length(t.Start, t.Finish < t.Start ? t.Start : t.Finish, unit);
            if (!line.Tasks.Contains(t.Id)) line.Tasks.Add(t.Id);
        }
        var (start, finish) = (tasks.Min(t => t.Start), tasks.Max(t => t.Finish));
        var length = times.Length(start, finish < start ? start : finish, unit);
        if (length <= 0) line.TimeProblem = "A duration of nothing: the element's tasks take no time.";
        return length;
    }

    /// <summary>The estimate's own lines: what they say, and where they leave a price out, their code's price.</summary>
    private static IEnumerable<EstimateLine> Own(Entity estimate, IReadOnlyList<PriceLists.List> lists, EstimateSettings s, ScheduleTimes? times)
    {
        foreach (var o in (estimate.Attrs["lines"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var id = (string?)o["id"] ?? "";
            var code = (string?)o["code"] ?? "";
            var line = new EstimateLine(id, ((string?)o["chapter"])?.Trim() is { Length: > 0 } c ? c : "Other", code)
            {
                Name = (string?)o["name"] ?? "", Unit = (string?)o["unit"] ?? "pcs", Quantity = Json.Number(o["qty"]) ?? 1, Manual = id,
            };
            if (code.Length > 0 && Find(lists, code) is var (row, list)) Price(line, row, list, s);
            var given = false;
            foreach (var (key, set) in new (string, Action<double>)[] { ("m", v => line.M = v), ("l", v => line.L = v), ("e", v => line.E = v), ("t", v => line.T = v) })
                if (Json.Number(o[key]) is { } v) { set(v); given = true; }
            if (Json.Number(o["hours"]) is { } h) line.Hours = h;
            line.Priced |= given;
            foreach (var x in (o["elements"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>()) line.Elements.Add(x);
            // Only tasks of the schedule at hand are kept when there is one.
            line.Tasks.AddRange((o["tasks"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>()
                .Where(t => times is null || times.Task(t) is not null));
            yield return line;
        }
    }
}
