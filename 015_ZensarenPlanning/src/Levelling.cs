using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Planning;

/// <summary>
/// Resource-constrained rescheduling - the deliberately simple algorithm:
/// greedily start the earliest, then most critical, ready task
/// at the earliest time its resources allow, push only its successors, leave
/// independent chains where they are.
/// </summary>
public sealed record LevelResult(
    IReadOnlyDictionary<string, DateOnly> Starts,
    IReadOnlyList<string> TooBig,
    DateOnly FinishBefore,
    DateOnly FinishAfter);

public static class Levelling
{
    /// <summary>
    /// Allocate the resources of <c>p</c>. <c>unlevelled</c> is the CPM run of
    /// the same plan, without resources - its early times are the baseline
    /// being rewritten.
    /// </summary>
    public static LevelResult Level(Plan p,
        CpmResult unlevelled, IReadOnlyList<ResourceDef> resources)
    {
        WorkCalendar cal = p.Calendar;
        // Only leaf work needs resources carrying; summaries are derived.
        List<string> leaves = p.Rows.Where(t => !p.IsSummary(t.Id))
            .Select(t => t.Id).ToList();
        IReadOnlyDictionary<string, TaskTimes> t0 = unlevelled.Times;

        // Per task (leaves only - a summary's work is derived from them), the
        // (resource, assignment) pairs it needs. Units always live on the
        // assignment.
        Dictionary<string, List<(ResourceDef, Assignment)>> need =
            leaves.ToDictionary(x => x, _ => new List<(ResourceDef, Assignment)>());
        foreach (ResourceDef r in resources)
        {
            foreach ((string tid, Assignment a) in r.Assign)
            {
                // Zero or negative units are dropped, so such assignments neither consume capacity
                // nor block placement.
                if (need.TryGetValue(tid, out List<(ResourceDef, Assignment)>? lst) && a.Units > 0)
                {
                    lst.Add((r, a));
                }
            }
        }

        // Daily units consumed by already-placed tasks.
        Dictionary<string, Dictionary<DateOnly, double>> use =
            resources.ToDictionary(r => r.Id, _ => new Dictionary<DateOnly, double>());

        Dictionary<string, DateOnly> es = [];
        Dictionary<string, DateOnly> ef = [];

        // Incoming links by *leaf* successor, and the reverse map by leaf
        // predecessor, so the queue can be driven without rescanning links.
        // A summary's endpoints fan out to all of its leaves.
        var incoming = leaves.ToDictionary(x => x, _ => new List<(PlanLink, string)>());
        Dictionary<string, List<string>> outgoing = leaves.ToDictionary(x => x, _ => new List<string>());
        foreach (PlanLink k in p.Links)
        {
            // Links naming an unknown task are ignored rather than failing.
            if (!p.ById.ContainsKey(k.From) || !p.ById.ContainsKey(k.To))
            {
                continue;
            }

            foreach (string pred in p.LeavesOf(k.From))
            {
                foreach (string succ in p.LeavesOf(k.To))
                {
                    // A leaf linked to itself through a summary is skipped, or it would wait on
                    // itself forever.
                    if (pred != succ && incoming.ContainsKey(succ))
                    {
                        incoming[succ].Add((k, pred));
                        outgoing[pred].Add(succ);
                    }
                }
            }
        }

        var scheduled = new Dictionary<string, DateOnly>();

        // Tasks that are not planned, or pinned by a must-start-on constraint,
        // keep their unlevelled dates and hold their resources; the rest are
        // queued for levelling.
        List<string> concrete = [], deferred = [];
        foreach (string id in leaves)
        {
            TaskTimes ti = t0[id];
            // Only planned tasks without an "mso" constraint are relevocated; everything else is
            // fixed first so its use is counted before any queued task is tested.
            if (ti.Status == "planned" && p.ById[id].Constraint != "mso")
            {
                deferred.Add(id);
                continue;
            }

            es[id] = ti.EarlyStart;
            ef[id] = ti.EarlyFinish;
            Occupy(id, ti.EarlyStart, Resources.DaysOf(p, ti, id));
        }

        // A queued task becomes ready once all of its leaf predecessors have
        // been placed.
        Dictionary<string, int> waiting = deferred.ToDictionary(x => x, Unscheduled);
        var queue = deferred.Where(x => waiting[x] == 0).ToList();

        // The ready queue is taken by early start, then by total float, least
        // first, then in input order.
        int guard = 0;
        // The guard stops the loop after 100,000 placements; queued tasks still waiting on
        // unplaced predecessors are never placed, and Fin falls back to their unlevelled finish.
        while (queue.Count > 0 && guard++ < 100_000)
        {
            string id = queue
                .OrderBy(x => t0[x].EarlyStart)
                .ThenBy(x => t0[x].TotalFloat)
                .ThenBy(x => p.RowOf[x])
                .First();
            queue.Remove(id);

            int d = DurationOf(id);
            bool wet = p.ById[id].Wet;

            // Links are taken from the leaf links themselves, not folded onto
            // a summary first: a task that is a plain successor of a summary
            // (as distinct from being *in* it) starts after the whole phase,
            // so summarising the calendar first would hide that link entirely.
            DateOnly s = t0[id].EarlyStart;
            foreach ((PlanLink k, string from) in incoming[id])
            {
                // A summary's dates are derived; while its children
                // are unscheduled, a link from it waits on the children that
                // produce those dates, not the summary itself.
                string src = p.IsSummary(k.From) && p.LeavesOf(k.From).All(es.ContainsKey)
                    ? k.From
                    : from;

                (DateOnly es0, DateOnly ef0) = DatesOf(src);
                // SS and FS anchor the start directly; FF and SF give a finish bound, turned back
                // into a start by subtracting the duration.
                DateOnly open = k.Type switch
                {
                    "SS" => cal.Offset(es0, k.Lag),
                    "FF" => Back(cal.Offset(ef0, k.Lag), d, wet),
                    "SF" => Back(cal.Offset(es0, k.Lag), d, wet),
                    _ => cal.Offset(ef0, k.Lag)
                };
                if (open > s)
                {
                    s = open;
                }
            }

            // Moves a start that falls on a non-working day forward to the next working day.
            s = cal.NextWorking(s, wet);

            // A demand above a resource's capacity can never fit: it is
            // reported and the task is placed without waiting.
            if (need[id].Any(x => x.Item2.Units > x.Item1.Capacity + 1e-9))
            {
                concrete.Add(id);
            }
            else if (need[id].Count > 0)
            {
                // Each pass moves the start one working day later until every resource fits for
                // all held days; after 5000 tries the last date is used even if it overloads.
                for (int guard2 = 0; guard2 < 5000
                    && !need[id].All(x => Fits(x, s, d, wet));
                    guard2++)
                {
                    s = cal.NextWorking(s.AddDays(1), wet);
                }
            }

            es[id] = s;
            // A milestone finishes on its start day; otherwise e.g. a start plus 3 working days
            // via the calendar.
            ef[id] = d == 0 ? s : cal.Offset(s, d, wet);
            Occupy(id, s, d);
            // A task is reported as moved only when levelling pushed it past the first working day
            // of its unlevelled early start; links alone can also cause this.
            if (s > cal.NextWorking(t0[id].EarlyStart, wet))
            {
                scheduled[id] = s;
            }

            foreach (string o in outgoing[id].Distinct())
            {
                if (waiting.ContainsKey(o) && --waiting[o] == 0)
                {
                    queue.Add(o);
                }
            }
        }

        DateOnly cpm0 = unlevelled.Finish;
        IEnumerable<string> leafIds = leaves;
        // With no leaves the plan finish stays the unlevelled one; levelling never reports an
        // earlier finish than before.
        var allEnd = leafIds.Count() > 0 ? leafIds.Max(Fin) : cpm0;

        return new LevelResult(scheduled,
            concrete, cpm0, allEnd > cpm0 ? allEnd : cpm0);

        (DateOnly E, DateOnly F) DatesOf(string task)
        {
            if (!p.IsSummary(task))
            {
                return (es[task], ef[task]);
            }

            IEnumerable<string> kids = p.LeavesOf(task);
            return (kids.Min(x => es[x]),
                kids.Max(x => ef[x]));
        }

        // The number of distinct predecessors not yet placed.
        int Unscheduled(string x)
        {
            return incoming[x].Select(c => c.Item2).Distinct()
                .Where(f => !es.ContainsKey(f)).Count();
        }

        // FF/SF successors are derived from the finish by back-computing the
        // start; a zero-duration task keeps the finish itself.
        DateOnly Back(DateOnly end, int d, bool wet)
        {
            return d == 0 ? end : cal.Offset(end, -d, wet);
        }

        int DurationOf(string id)
        {
            PlanTask r = p.ById[id];
            // Negative durations count as zero, so Back and Occupy never take a negative span.
            return r.Milestone ? 0 : System.Math.Max(0, r.Duration);
        }

        bool Fits((ResourceDef R, Assignment A) x, DateOnly s, int d, bool wet)
        {
            // The 1e-9 tolerance lets fractional units that sum exactly to capacity, such as 0.1
            // steps adding to 1.0, still fit despite rounding.
            return Resources.Held(cal, s, d, wet, x.Item2.Hold).All(
                day => use[x.Item1.Id].GetValueOrDefault(day) + x.Item2.Units
                    <= x.Item1.Capacity + 1e-9);
        }

        void Occupy(string id, DateOnly start, int days)
        {
            bool wet = p.ById[id].Wet;
            foreach ((ResourceDef R, Assignment A) x in need[id])
            {
                foreach (DateOnly day in Resources.Held(cal, start, days, wet, x.A.Hold))
                {
                    use[x.R.Id][day] = use[x.R.Id].GetValueOrDefault(day) + x.A.Units;
                }
            }
        }

        DateOnly Fin(string x)
        {
            return ef.TryGetValue(x, out DateOnly f)
                ? f
                : t0[x].EarlyFinish;
        }
    }
}
