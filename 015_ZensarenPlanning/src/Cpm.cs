using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>
/// Critical-path method (CPM) over the graph of <see cref="PlanLink"/>s, measured on the plan's
/// working-day <see cref="WorkCalendar"/> for lag and float.
///
/// <para>The solver works on *work items* (leaf tasks; summaries are derived). Links may attach to a
/// summary: for dependency purposes a summary stands for its leaves, and as a predecessor it offers its
/// extremes — the earliest start and the latest finish of its leaves.</para>
///
/// <para>Progress reshapes a row's kernel: a finished task is a fixed point at its recorded
/// actuals; a started one keeps its actual start, runs its <em>remaining</em> days from the working day
/// after the data date, and may slip past the plan's earlier finish; a planned one starts no earlier
/// than the day after the data date.</para>
///
/// <para>The forward pass may hold a task at its levelled start; the backward pass pulls each task as
/// late as its planned successors allow, bounded by the project finish. Total float of zero or less ⇒
/// critical.</para>
/// </summary>
public static class Cpm
{
    /// <summary>The (link, from leaf, to leaf) triples of <paramref name="p"/>'s links, each end
    /// expanded to its work items.</summary>
    static List<(PlanLink link, string a, string b)> Edges(Plan p)
    {
        var edges = new List<(PlanLink, string, string)>();
        foreach (var l in p.Links)
        {
            // Links with an end that is not a row, and links that Plan.Nested flags, are skipped
            // here, so neither the solver nor the loop check ever sees them.
            if (!p.ById.ContainsKey(l.From) || !p.ById.ContainsKey(l.To) || Plan.Nested(p, l))
                continue;        // dangling or nested link: left out
            foreach (var a in p.LeavesOf(l.From))
                foreach (var b in p.LeavesOf(l.To))
                    if (a != b) edges.Add((l, a, b));
        }
        return edges;
    }

    /// <summary>Kahn topological order over <paramref name="leaves"/> by the given expanded work-item
    /// <paramref name="edges"/>, or <c>null</c> if they close a cycle.</summary>
    static List<string>? Topological(IReadOnlyList<string> leaves, List<(PlanLink, string, string)> edges)
    {
        var indeg = leaves.ToDictionary(x => x, _ => 0);
        var succs = leaves.ToDictionary(x => x, _ => new List<string>());
        foreach (var (_, a, b) in edges)
        {
            // Edges whose ends are not in the given leaf list are ignored, so a caller can order a
            // subset.
            if (!indeg.ContainsKey(a) || !indeg.ContainsKey(b)) continue;
            succs[a].Add(b);
            indeg[b]++;
        }
        var queue = new Queue<string>(leaves.Where(x => indeg[x] == 0));
        var order = new List<string>(leaves.Count);
        while (queue.TryDequeue(out var t))
        {
            order.Add(t);
            foreach (var s in succs[t]) if (--indeg[s] == 0) queue.Enqueue(s);
        }
        // Any leaf left out of the order still had incoming edges, which means it sits on a cycle
        // or behind one.
        return order.Count == leaves.Count ? order : null;
    }

    /// <summary>Loop check including an optional <paramref name="extra"/> link — used when *designing* a
    /// dependency, whose arrow would otherwise be invisible to the plan until committed.</summary>
    public static bool HasLoop(Plan p, PlanLink? extra = null)
    {
        var edges = Edges(p);
        if (extra is not null)
            foreach (var a in p.LeavesOf(extra.From))
                foreach (var b in p.LeavesOf(extra.To))
                    edges.Add((extra, a, b));
        // Unlike Edges, the extra link is not filtered for a==b, so a self-link counts as a loop
        // here.
        if (edges.Any(e => e.a == e.b)) return true;
        return Topological(p.Rows.Where(t => !p.IsSummary(t.Id)).Select(t => t.Id).ToList(), edges) is null;
    }

    public static CpmResult Solve(Plan p, bool levelled = true)
    {
        var cal = p.Calendar;
        var leaves = p.Rows.Where(t => !p.IsSummary(t.Id)).Select(t => t.Id).ToList();
        var edges = Edges(p);
        var order = Topological(leaves, edges)
                    ?? throw new CommandException("The links make a loop: a task waits for itself.");

        var preds = leaves.ToDictionary(x => x, _ => new List<(PlanLink l, string from)>());
        var succs = leaves.ToDictionary(x => x, _ => new List<(PlanLink l, string to)>());
        foreach (var (l, a, b) in edges)
        {
            // For every edge, both ends are leaves in the order, so preds and succs are indexed by
            // leaf id only.
            preds[b].Add((l, a));     // a constrains b: preds of b come from a
            succs[a].Add((l, b));
        }

        int Dur(string x) { var t = p.ById[x]; return t.Milestone ? 0 : Math.Max(0, t.Duration); }
        bool Wet(string x) => p.ById[x].Wet;
        var es = new Dictionary<string, DateOnly>();
        var ef = new Dictionary<string, DateOnly>();
        var mode = new Dictionary<string, string>();      // planned | started | done
        var remaining = new Dictionary<string, int>();    // started: work days left; done: 0
        // A task's remaining work days, or its duration where none is recorded.
        int Rem(string x) => remaining.TryGetValue(x, out var r) ? r : Dur(x);
        var egsM = new Dictionary<string, DateOnly>();    // the date total float is measured from
        var es0 = cal.NextWorking(p.Start);
        DateOnly? dd = p.DataDate;

        // (EarlyStart, EarlyFinish) of a work item as a predecessor — a leaf's own pair or a summary's
        // forward extremes
        (DateOnly, DateOnly) SrcEs(string task) => !p.IsSummary(task)
            ? (es[task], ef[task])
            : (p.LeavesOf(task).Min(x => es[x]), p.LeavesOf(task).Max(x => ef[x]));

        // An edge date backed up by d working days; a zero duration leaves it as it is.
        DateOnly EdgeF(DateOnly end, int d, bool wet) => d == 0 ? end : cal.Offset(end, -d, wet);
        // A start bound walked forward by d working days from its next working day; a zero duration
        // leaves it as it is.
        DateOnly EdgeS(DateOnly latestStart, int d, bool wet)
             => d == 0 ? latestStart : cal.Offset(cal.NextWorking(latestStart, wet), d, wet);

        // ---- Forward pass: pin finished work; route started work ------------------------------------
        // A finished task is a fixed point at its recorded actuals. A started task keeps its actual
        // start; its remaining work resumes after the data date. A planned task starts after its
        // predecessors, its constraints, its levelled start and the data date.
        foreach (var t in order)
        {
            var row = p.ById[t];
            int d = Dur(t);
            bool wet = Wet(t);
            var floor = es0;                                  // nothing starts before the project
            foreach (var (l, from) in preds[t])               // a link from a summary reads its extremes
            {
                // For a link attached to a summary, the predecessor's dates are the summary's
                // extremes, not those of the single expanded leaf. Topological order guarantees
                // every leaf under it is already placed.
                var (srcStart, srcFinish) = SrcEs(p.IsSummary(l.From) ? l.From : from);
                DateOnly cand = l.Type switch
                {
                    "SS" => cal.Offset(srcStart, l.Lag),
                    "FF" => EdgeF(cal.Offset(srcFinish, l.Lag), d, wet),
                    "SF" => EdgeF(cal.Offset(srcStart, l.Lag), d, wet),
                    _ => cal.Offset(srcFinish, l.Lag),
                };
                if (cand > floor) floor = cand;
            }
            if (row.Constraint == "snet" && row.ConstraintDate is { } cd && cd > floor) floor = cd;
            // Must-start-on overrides every predecessor and the project start, whereas
            // start-no-earlier-than only raises the floor.
            if (row.Constraint == "mso" && row.ConstraintDate is { } md) floor = md;

            var prog = p.ProgressOf(t);
            if (prog.Finished)
            {
                DateOnly start = prog.ActualStart ?? cal.NextWorking(floor, wet);
                // With no recorded finish, the finish is the day after the recorded actual finish,
                // so EarlyFinish is exclusive here as elsewhere.
                DateOnly fin = prog.ActualFinish is { } af ? af.AddDays(1)
                              : d == 0 ? start : cal.Offset(cal.NextWorking(start, wet), d, wet);
                // With no recorded start and a finish not after the start, the start is pulled to
                // one day before the finish so the task keeps a positive span.
                if (prog.ActualStart is null && fin <= start) start = fin.AddDays(-1);   // no recorded
                if (fin < start) fin = start;                                            // start: a day before
                es[t] = start; ef[t] = fin; egsM[t] = fin; mode[t] = "done"; remaining[t] = 0;
            }
            else if (prog.Begun)
            {
                DateOnly start = prog.ActualStart ?? cal.NextWorking(floor, wet);
                // Remaining days round up and never fall below one while the task is open; the
                // 1e-9 stops a product such as 10 * 70 / 100 from landing just above 7 and
                // becoming 8. For example, d = 10 at 35% gives ceil(6.5) = 7.
                int add = d == 0 ? 0 : Math.Max(1, (int)Math.Ceiling(d * (100d - prog.Complete) / 100d - 1e-9));  // remaining work, whole days ≥ 1
                // With a data date on or after the start, the remaining work resumes on the next
                // working day after it; otherwise it resumes where the work already done ends.
                DateOnly egs = dd is { } d2 && d2 >= start
                    ? cal.NextWorking(d2.AddDays(1), wet)
                    : cal.NextWorking(cal.Offset(cal.NextWorking(start, wet), d - add, wet), wet);
                // A started milestone has nothing left to do, so it resumes and finishes at its
                // actual start.
                if (d == 0) egs = start;                                        // milestone: nothing to remain
                es[t] = start;
                egsM[t] = egs;
                ef[t] = add == 0 ? egs : cal.Offset(egs, add, wet);
                mode[t] = "started";
                remaining[t] = add;
            }
            else
            {
                if (levelled && row.LevelStart is { } lvl && lvl > floor) floor = lvl;
                // Planned work cannot start before the day after the data date.
                if (dd is { } d3 && d3.AddDays(1) > floor) floor = d3.AddDays(1);
                DateOnly s = cal.NextWorking(floor, wet);
                es[t] = s; ef[t] = d == 0 ? s : cal.Offset(s, d, wet);
                egsM[t] = s;
                mode[t] = "planned";
            }
        }

        // With no leaves, the project finishes where it starts; the next line never lets the
        // finish fall before the start.
        DateOnly FinProject = leaves.Count == 0 ? es0 : leaves.Max(x => ef[x]);
        if (FinProject < es0) FinProject = es0;

        // ---- Backward pass --------------------------------------------------------------------------
        var ls = new Dictionary<string, DateOnly>();      // latest start
        var lf = new Dictionary<string, DateOnly>();      // latest finish
        for (int i = order.Count - 1; i >= 0; i--)
        {
            var t = order[i];
            var row = p.ById[t];
            // The backward pass schedules only the remaining work, so a started task's late start
            // counts back from its late finish by the days left, not by the full duration.
            int d = Rem(t);
            bool wet = Wet(t);
            // A finished task is a fixed point: its late dates equal its early dates, and it takes
            // no float.
            if (mode[t] == "done") { ls[t] = es[t]; lf[t] = ef[t]; continue; }

            DateOnly latest = FinProject;
            foreach (var (l, to) in succs[t])
            {
                // Started and finished successors have fixed or resumed dates of their own, so
                // they put no late limit on this task.
                if (mode[to] != "planned") continue;    // only planned successors hold a task back
                // A started task's start is already fixed, so start-based links to a successor
                // cannot hold it back; only its finish can still move.
                if (mode[t] == "started" && (l.Type is "SS" or "SF")) continue;   // its start has passed
                DateOnly limit = l.Type switch
                {
                    "SS" => EdgeS(cal.Offset(ls[to], -l.Lag), d, wet),
                    "FF" => cal.Offset(lf[to], -l.Lag),
                    "SF" => EdgeS(cal.Offset(lf[to], -l.Lag), d, wet),
                    _ => cal.Offset(ls[to], -l.Lag),   // FS
                };
                if (limit < latest) latest = limit;
            }
            // A must-start-on task that is still planned is pinned at its early dates, so its
            // float is zero and successors do not move it.
            if (row.Constraint == "mso" && mode[t] == "planned") { ls[t] = es[t]; lf[t] = ef[t]; continue; }
            if (d == 0) { ls[t] = latest; lf[t] = latest; continue; }
            // The latest bound is exclusive, so the late finish is taken back to the end of the
            // working day before it, then the late start is counted back d working days from
            // there.
            DateOnly lfT = cal.PrevEnd(latest, wet);
            lf[t] = lfT;
            ls[t] = cal.Offset(lfT, -d, wet);
        }

        // ---- Totals ---------------------------------------------------------------------------------
        var times = new Dictionary<string, TaskTimes>();
        var suspect = new HashSet<string>();              // links between critical tasks that leave no gap
        foreach (var t in order)
        {
            bool wet = Wet(t);
            if (mode[t] == "done")
            {
                times[t] = new TaskTimes(es[t], ef[t], ls[t], lf[t], 0, 0, false, cal.WorkingDays(es[t], ef[t], wet), "done", 0);
                continue;
            }
            // Total float is measured from where the work can go on (a started task's resumption date)
            // to its latest start.
            int tf = cal.WorkingDays(egsM[t], ls[t], wet);
            int ff = int.MaxValue;
            foreach (var (l, to) in succs[t])
            {
                if (mode[to] != "planned") continue;    // an in-progress successor takes its edge off the plan
                int pred = Math.Max(0, Dur(to));
                DateOnly edge = l.Type switch
                {
                    "SS" => cal.Offset(es[t], l.Lag),
                    "FF" => EdgeF(cal.Offset(ef[t], l.Lag), pred, Wet(to)),
                    "SF" => EdgeF(cal.Offset(es[t], l.Lag), pred, Wet(to)),
                    _ => cal.Offset(ef[t], l.Lag),
                };
                // The gap is measured on the default calendar, with no wet flag, against the
                // successor's early start.
                int gap = cal.WorkingDays(edge, es[to]);
                if (gap < ff) ff = gap;
            }
            // A task with no planned successor takes free float up to the project finish.
            if (ff == int.MaxValue) ff = cal.WorkingDays(ef[t], FinProject, wet);   // no successor: up to the finish
            // Free float is kept between zero and total float, so it never exceeds total float and
            // is never negative, even when total float is.
            ff = Math.Max(0, Math.Min(ff, Math.Max(tf, 0)));
            bool crit = tf <= 0;
            string status = mode[t]; // planned|started; done already returned
            times[t] = new TaskTimes(es[t], ef[t], ls[t], lf[t], tf, ff, crit,
                status == "started" ? cal.WorkingDays(es[t], ef[t], wet) : Dur(t), status, Rem(t));
        }

        // a link is "suspect" when both ends are critical and its successor starts right at its edge
        foreach (var (l, a, b) in edges)
        {
            var ta = times[a]; var tb = times[b];
            if (!ta.Critical || !tb.Critical) continue;        // only critical links matter here
            int pred = Math.Max(0, Dur(b));
            DateOnly edge = l.Type switch
            {
                "SS" => cal.Offset(es[a], l.Lag),
                "FF" => EdgeF(cal.Offset(ef[a], l.Lag), pred, Wet(b)),
                "SF" => EdgeF(cal.Offset(es[a], l.Lag), pred, Wet(b)),
                _ => cal.Offset(ef[a], l.Lag),
            };
            // A critical link is marked suspect when its successor starts on or before the link's
            // edge date, so there is no working-day slack between them.
            if (cal.WorkingDays(edge, es[b]) <= 0) suspect.Add(l.Id);
        }

        // ---- Summaries: fold leaf results up --------------------------------------------------------
        foreach (var sum in p.Rows.Where(t => p.IsSummary(t.Id)))
        {
            var kids = p.LeavesOf(sum.Id).Where(times.ContainsKey).ToList();
            // A summary with no solved leaves is a zero-length planned placeholder at the project
            // start.
            if (kids.Count == 0) { times[sum.Id] = new TaskTimes(es0, es0, es0, es0, 0, 0, false, 0, "planned", 0); continue; }
            var eS = kids.Min(x => times[x].EarlyStart);
            var eF = kids.Max(x => times[x].EarlyFinish);
            var open = kids.Where(x => times[x].Status != "done").ToList();   // float comes from unfinished work
            // Finished leaves are left out of the float minimum; a summary whose leaves are all
            // finished has zero float and is not critical.
            int tfS = open.Count > 0 ? open.Min(x => times[x].TotalFloat) : 0;
            var lS = kids.Min(x => times[x].LateStart);
            var lF = kids.Max(x => times[x].LateFinish);
            int ffS = open.Count > 0 ? open.Min(x => times[x].FreeFloat) : 0;
            bool critS = open.Count > 0 && tfS <= 0;
            var statusS = kids.All(x => times[x].Status == "done") ? "done"
                          : kids.Any(x => times[x].Status != "planned") ? "started" : "planned";
            times[sum.Id] = new TaskTimes(eS, eF, lS, lF, tfS, ffS, critS, cal.WorkingDays(eS, eF, false),
                statusS, open.Count > 0 ? open.Max(x => times[x].Remaining) : 0);
        }

        return new CpmResult(times, FinProject, suspect);
    }
}
