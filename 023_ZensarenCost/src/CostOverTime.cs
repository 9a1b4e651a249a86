using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// Where the money goes over the schedule's span. Every line's cost divides evenly over the work days of the tasks
/// it belongs to. Lines no task touches stay unscheduled, per chapter. The live totals are untouched: this is a
/// projection, not an estimate.
public sealed class CostOverTime
{
    public required EstimateResult Estimate { get; init; }
    public required ScheduleTimes Times { get; init; }

    /// Money per task id, summaries included.
    public Dictionary<string, double> Cost { get; } = [];      // every task's share (rollups past their leaves)
    public Dictionary<string, double> Done { get; } = [];      // the done part, Cost × Complete ÷ 100
    public Dictionary<string, List<string>> LineTasks { get; } = [];
    public Dictionary<string, double> Unscheduled { get; } = []; // keyed by chapter: the lump outside the tasks
    public Dictionary<string, SortedDictionary<DateOnly, double>> Planned { get; } = [];
    public Dictionary<string, SortedDictionary<DateOnly, double>> DoneByDay { get; } = [];
    public SortedDictionary<DateOnly, double> Baseline { get; } = [];

    /// The estimate's direct cost.
    public double Budget => Estimate.Totals.Direct.Direct;

    /// The direct cost the schedule places on its days.
    public double Scheduled => Planned.Values.Sum(d => d.Values.Sum());

    public double ToDate => Times.Tasks.Where(t => !t.Summary).Sum(t => Done.GetValueOrDefault(t.Id));
    public string Currency => Estimate.Settings.Currency;

    public (DateOnly Start, DateOnly Finish) Span
    {
        get
        {
            // The span covers every day any series uses and always includes the schedule's own
            // start and finish.
            var days = Planned.Values.Concat(DoneByDay.Values).Append(Baseline).SelectMany(d => d.Keys).ToList();
            var first = days.Count > 0 ? days.Min() : Times.Start;
            var last = days.Count > 0 ? days.Max() : Times.Finish;
            return (first < Times.Start ? first : Times.Start, last > Times.Finish ? last : Times.Finish);
        }
    }

    /// How far the done curve runs: The data date, else the last day logged.
    public DateOnly? DoneThrough
    {
        get
        {
            if (Times.DataDate is { } date) return date;
            // With nothing logged, Max of the default-filled sequence gives the default date,
            // which is read as no date.
            var last = DoneByDay.Values.SelectMany(d => d.Keys).DefaultIfEmpty().Max();
            return last != default ? last : null;
        }
    }

    static void Spread(SortedDictionary<DateOnly, double> into, IReadOnlyList<DateOnly> days, double value)
    {
        if (value == 0 || days.Count == 0) return;
        var share = value / days.Count;
        foreach (var d in days) into[d] = into.GetValueOrDefault(d) + share;
    }

    /// `today` stands in for the data date when the schedule has none; omit it and the wall clock answers.
    public static CostOverTime Of(EstimateResult est, ScheduleTimes times, DateOnly? today = null)
    {
        var o = new CostOverTime { Estimate = est, Times = times };
        // The wall clock is read only when no day is passed in, so a fixed `today` keeps the
        // result repeatable.
        var now = today ?? DateOnly.FromDateTime(DateTime.Now);
        var leaves = times.Tasks.Where(t => !t.Summary).ToDictionary(t => t.Id); // a measured reading belongs to a leaf
        var kids = times.Tasks.Where(t => t.Parent != null).GroupBy(t => t.Parent!).ToDictionary(g => g.Key, g => g.Select(t => t.Id).ToList());
        IEnumerable<string> leavesOf(string id) => leaves.ContainsKey(id) ? [id] : kids.TryGetValue(id, out var c) ? c.SelectMany(leavesOf) : [];
        var by = new Dictionary<string, Dictionary<string, double>>(); // leaf → chapter → money
        foreach (var ch in est.Chapters) foreach (var line in ch.Lines)
        {
            // One line divides among its own tasks, else its shares (weighed by quantity, or evenly),
            // else its elements' tasks, else nothing.
            var attach = new List<(double Weight, IReadOnlyList<string> Tasks)>();
            // Summary tasks on a line expand to their leaves, and Distinct keeps a leaf reached
            // twice from taking two shares.
            var live = line.Tasks.SelectMany(leavesOf).Distinct().ToList();
            if (live.Count > 0) attach.Add((1, live));
            else if (line.Shares.Count > 0)
            {
                var qty = line.Shares.Sum(x => x.Quantity);
                // Shares weigh by quantity; when the quantities sum to zero or less, each share
                // weighs the same, so two shares take half each.
                foreach (var s in line.Shares) attach.Add((qty > 0 ? s.Quantity / qty : 1.0 / line.Shares.Count,
                    times.TasksOf(s.Element, s.Part)));
            }
            else if (line.Elements.Count > 0)
                foreach (var e in line.Elements) attach.Add((1.0 / line.Elements.Count, times.TasksOf(e, null)));
            else attach.Add((1, []));

            var lt = new List<string>();
            foreach (var (weight, tasks) in attach)
            {
                var money = line.Value * weight;
                var attached = tasks.Where(leaves.ContainsKey).ToList();
                // A weight share whose tasks are not leaves of this schedule goes to the chapter's
                // unscheduled lump rather than vanishing, so chapter totals still reach the
                // estimate.
                if (attached.Count == 0) { o.Unscheduled[ch.Name] = o.Unscheduled.GetValueOrDefault(ch.Name) + money; continue; }
                foreach (var id in attached)
                {
                    if (!by.TryGetValue(id, out var d)) d = by[id] = [];
                    // The share splits evenly among the attached leaves: 900 over three leaves
                    // puts 300 on each, under this chapter.
                    d[ch.Name] = d.GetValueOrDefault(ch.Name) + money / attached.Count;
                    if (!lt.Contains(id)) lt.Add(id);
                }
            }
            o.LineTasks[line.Key] = lt;
        }
        foreach (var t in leaves.Values)
        {
            var sums = by.GetValueOrDefault(t.Id) ?? [];
            var total = sums.Values.Sum();
            o.Cost[t.Id] = total;
            // Complete is clamped to 0..100, so a reading outside that range never makes the done
            // part negative or larger than the cost.
            var done = total * Math.Clamp(t.Complete, 0, 100) / 100;
            o.Done[t.Id] = done;
            // A leaf with no money gets zero cost and done entries but adds nothing to the daily
            // series.
            if (total == 0) continue;
            var wet = t.Wet;
            var worked = times.WorkedDays(t.Start, t.Finish, wet);
            // A milestone, or a task with no work days in its range, still places its money on its
            // start day so none is lost.
            if (worked.Count == 0 || t.Milestone) worked = [t.Start];
            foreach (var (id, v) in sums)
            {
                if (!o.Planned.TryGetValue(id, out var plan)) plan = o.Planned[id] = [];
                Spread(plan, worked, v);
            }
            if (t.BaselineStart is { } bs && t.BaselineFinish is { } bf)
                Spread(o.Baseline, times.WorkedDays(bs, bf < bs ? bs : bf, wet) is { Count: > 0 } w ? w : [bs], total);
            if (done <= 0) continue;
            var actualStart = t.ActualStart ?? t.Start;
            DateOnly actualEnd;
            if (t.ActualFinish is { } af) actualEnd = af;
            else if (t.Complete >= 100) actualEnd = t.Finish;
            else
            {
                // Without an actual finish or full completion, done work runs only up to the data
                // date (or today), never past the planned finish.
                var dataDay = times.DataDate ?? now;
                actualEnd = dataDay < t.Finish ? dataDay : t.Finish;
            }
            // An end before the start is pulled up to the start, so the done span is never
            // reversed.
            if (actualEnd < actualStart) actualEnd = actualStart;
            var logged = times.WorkedDays(actualStart, actualEnd, wet);
            if (logged.Count == 0) logged = [actualEnd];
            // The done part spreads over the days worked so far, split among the chapters as the cost is.
            foreach (var (id, v) in sums)
            {
                if (!o.DoneByDay.TryGetValue(id, out var doneDays)) doneDays = o.DoneByDay[id] = [];
                // Each chapter takes the done part in proportion to its cost: a chapter holding
                // 600 of 1000 gets 60% of the done money.
                Spread(doneDays, logged, v * done / total);
            }
        }
        // A summary sums the cost and the done part of its leaves.
        foreach (var t in times.Tasks.Where(t => t.Summary))
        {
            var under = leavesOf(t.Id).ToList();
            // Summaries add their leaves' values after every leaf is set, so this loop must stay
            // after the leaf loop.
            o.Cost[t.Id] = under.Sum(x => o.Cost.GetValueOrDefault(x));
            o.Done[t.Id] = under.Sum(x => o.Done.GetValueOrDefault(x));
        }
        return o;
    }

    public static (CostOverTime? Cost, string? Error) For(IQueryContext q, string? estimateId = null)
    {
        var e = Costing.EstimateOf(q.Model, estimateId);
        if (e is null) return (null, "No estimate yet: Cost → Estimate makes one.");
        if (q.Services.Get<IWorkSchedules>() is not { } works)
            return (null, "Cost over time needs the work schedule: the Planning module is not in this edition.");
        if (works.Times(q) is not { } times) return (null, "No work schedule yet: Planning → Generate schedule… makes one from the model.");
        return (Of(Costing.Compute(q, e, times), times), null);
    }

    /// The cumulative money curve over a span, one value per day, rounded to the cent: everything before the span
    /// counts from index 0, nothing after the span counts.
    public static double[] Cumulative(IEnumerable<SortedDictionary<DateOnly, double>> series, DateOnly from, DateOnly to)
    {
        // An empty or reversed range gives an empty curve instead of a negative array size.
        var span = Math.Max(0, to.DayNumber - from.DayNumber + 1);
        var inside = new double[span];
        double lump = 0;
        foreach (var s in series) foreach (var (d, v) in s)
        {
            var i = d.DayNumber - from.DayNumber;
            // Days before the span start the curve from a lump; days after it are dropped.
            if (i < 0) lump += v; else if (i < span) inside[i] += v;
        }
        var curve = new double[span];
        double run = lump;
        // The running sum is kept exact and only each stored value is rounded, so rounding errors
        // do not build up along the curve.
        for (var i = 0; i < span; i++) curve[i] = Money.Round(run += inside[i]);
        return curve;
    }

    /// The months the span touches, as their first days.
    public List<DateOnly> Months()
    {
        var (first, last) = Span;
        List<DateOnly> months = [];
        for (var m = new DateOnly(first.Year, first.Month, 1); m <= last; m = m.AddMonths(1)) months.Add(m);
        return months;
    }

    static double[] ByMonth(SortedDictionary<DateOnly, double>? s, IReadOnlyList<DateOnly> months)
    {
        var row = new double[months.Count];
        if (s == null || months.Count == 0) return row;
        foreach (var (d, v) in s)
            row[Math.Clamp((d.Year - months[0].Year) * 12 + d.Month - months[0].Month, 0, months.Count - 1)] += v;
        return row;
    }

    /// Exact monthly amounts, rounded to the cent so the rows still sum to their own total.
    public static double[] Rounded(IReadOnlyList<double> exact)
    {
        var rounded = new double[exact.Count]; double run = 0, given = 0;
        for (var i = 0; i < exact.Count; i++)
        {
            run += exact[i];
            var total = Money.Round(run);
            // Each month's amount is the rounded running total less the total already given, so
            // 0.333 three times gives 0.33, 0.34, 0.33, which sum to the rounded 1.00.
            rounded[i] = Money.Round(total - given);
            given = total;
        }
        return rounded;
    }

    /// The month columns: planned and done money per chapter, the direct total of each month with the unscheduled
    /// rest last, and its shares of the net and total prices.
    public MonthTable Table()
    {
        var months = Months();
        var t = Estimate.Totals;
        List<MonthRow> chapters = [], done = [];
        foreach (var e in Estimate.Chapters)
        {
            var month = Rounded(ByMonth(Planned.GetValueOrDefault(e.Name), months));
            // The part of the chapter's direct cost not placed in any month counts as unscheduled
            // for that chapter.
            var withheld = Money.Round(e.Sums.Direct - Money.Round(month.Sum()));
            chapters.Add(new(e.Name, month, withheld, e.Sums.Direct));
            var earned = Rounded(ByMonth(DoneByDay.GetValueOrDefault(e.Name), months));
            done.Add(new(e.Name, earned, 0, Money.Round(earned.Sum())));
        }
        // The unscheduled column comes last, after one column per month.
        var directs = Enumerable.Range(0, months.Count).Select(i => MonthSum(chapters, i)[0])
            .Append(Money.Round(chapters.Sum(r => r.NotScheduled))).ToList();
        // Each column's share of a given total, in the direct cost's proportions
        double[] shares(double total) => t.Direct.Direct > 0
            ? Rounded(directs.Select(v => v * total / t.Direct.Direct).ToList()) : new double[directs.Count];
        var net = shares(t.Net);
        var total2 = shares(t.Total);
        var doneTotals = Enumerable.Range(0, months.Count).Select(i => MonthSum(done, i)[0]).ToArray();
        return new MonthTable(months, chapters, done, [.. directs], net, total2, doneTotals);
    }

    /// The curve as JSON: the cumulative daily series, the monthly rows per chapter and each task's cost and done part.
    public JsonObject ToJson()
    {
        var (first, last) = Span;
        var planned = Cumulative(Planned.Values, first, last);
        var doneThrough = DoneThrough;
        // A data date before the span gives an empty done curve, and one after the span is clipped
        // to the span's last day.
        var doneTo = doneThrough is { } d0 ? (d0 < first ? first.AddDays(-1) : d0 > last ? last : d0) : first.AddDays(-1);
        var done = Cumulative(DoneByDay.Values, first, doneTo);
        var table = Table();
        double cumP = 0, cumD = 0, cumB = 0;
        double[] baseMonths = ByMonth(Baseline, table.Months);
        var months = new JsonArray(table.Months.Select((m, i) =>
        {
            cumP += table.Direct[i]; cumD += table.DoneTotals[i]; cumB += baseMonths[i];
            var o = new JsonObject { ["month"] = m.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                ["planned"] = table.Direct[i], ["done"] = table.DoneTotals[i],
                ["plannedCum"] = Money.Round(cumP), ["doneCum"] = Money.Round(cumD) };
            // The cumulative baseline appears only when the schedule has a baseline.
            if (Times.Baseline) o["baselineCum"] = Money.Round(cumB);
            return o;
        }).ToArray());
        var chapters = new JsonArray(table.Chapters.Select((c, i) => (JsonNode)new JsonObject
        {
            ["name"] = c.Name, ["months"] = Cents(c.Months), ["done"] = Cents(table.Done[i].Months),
            ["notScheduled"] = c.NotScheduled, ["total"] = c.Total
        }).ToArray());
        var tasks = new JsonArray(Times.Tasks.Select(t => (JsonNode)new JsonObject
        {
            ["id"] = t.Id, ["cost"] = Money.Round(Cost.GetValueOrDefault(t.Id)), ["done"] = Money.Round(Done.GetValueOrDefault(t.Id))
        }).ToArray());
        return new JsonObject
        {
            ["currency"] = Currency, ["budget"] = Budget, ["scheduled"] = Money.Round(Scheduled),
            ["unscheduled"] = Money.Round(Unscheduled.Values.Sum()), ["toDate"] = Money.Round(ToDate),
            ["net"] = Estimate.Totals.Net, ["total"] = Estimate.Totals.Total,
            ["schedule"] = Times.Name, ["start"] = WorkDate(Times.Start), ["finish"] = WorkDate(Times.Finish),
            ["dataDate"] = Times.DataDate is { } dd ? WorkDate(dd) : null,
            ["doneThrough"] = doneThrough is { } dt ? WorkDate(dt) : null,
            ["from"] = WorkDate(first), ["to"] = WorkDate(last),
            ["planned"] = Cents(planned),
            ["baseline"] = Times.Baseline ? Cents(Cumulative([Baseline], first, last)) : null,
            ["done"] = Cents(done),
            ["months"] = months, ["chapters"] = chapters, ["tasks"] = tasks
        };
    }

    /// Month `i` summed over the rows, rounded.
    internal static double[] MonthSum(IEnumerable<MonthRow> rows, int i) => [Money.Round(rows.Sum(r => r.Months[i]))];

    /// A number sequence as a JsonArray of cent-rounded values.
    internal static JsonArray Cents(IEnumerable<double> v) => new([.. v.Select(x => (JsonNode)Money.Round(x))]);

    /// The stored date format for a JSON day.
    public static string WorkDate(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
