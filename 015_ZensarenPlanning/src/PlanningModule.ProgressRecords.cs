using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;

public sealed partial class PlanningModule : IZensarenModule, IDeletion {
}

/// <summary>When work on one element of a task started and when it was done.</summary>
public sealed record ElementMark(DateOnly? Started, DateOnly? Done) {
    /// <summary>A mark from its JSON object; null when neither date is set.</summary>
    public static ElementMark? Read(JsonNode? n) {
        if (n is not JsonObject o) {
            return null;
        }
        ElementMark mark = new(WorkCalendar.ParseDate((string?)o["started"]), WorkCalendar.ParseDate((string?)o["done"]));
        return mark.Started is null && mark.Done is null ? null : mark;
    }

    /// <summary>All marks keyed by element id; null when there are none.</summary>
    public static Dictionary<string, ElementMark>? ReadAll(JsonNode? n) {
        // A missing or empty object short-circuits to null, so callers see "no marks" the same way
        // whether the key is absent or {}.
        if (n is not JsonObject o || o.Count == 0) {
            return null;
        }
        Dictionary<string, ElementMark> marks = new();
        foreach (var (id, node) in o) {
            if (Read(node) is { } mark) {
                marks[id] = mark;
            }
        }
        // Marks with neither date are dropped by Read, so an object of only such entries also
        // yields null.
        return marks.Count > 0 ? marks : null;
    }

    public JsonObject ToJson() {
        JsonObject o = new();
        if (Started is { } started) {
            o["started"] = WorkCalendar.Date(started);
        }
        if (Done is { } done) {
            o["done"] = WorkCalendar.Date(done);
        }
        return o;
    }
}

/// <summary>The captured baseline of a task: its planned start, finish and duration.</summary>
public sealed record TaskBaseline(DateOnly Start, DateOnly Finish, int Duration) {
    public static TaskBaseline? Read(JsonNode? n) {
        if (n is not JsonObject o || WorkCalendar.ParseDate((string?)o["start"]) is not { } start || WorkCalendar.ParseDate((string?)o["finish"]) is not { } finish) {
            return null;
        }
        // A finish before the start is pulled up to the start, and a missing duration becomes 0;
        // e.g. 12.6 rounds to 13.
        return new TaskBaseline(start, finish < start ? start : finish, (int)Math.Round(Json.Number(o["duration"]) ?? 0d));
    }

    public JsonObject ToJson() => new() {["start"] = WorkCalendar.Date(Start), ["finish"] = WorkCalendar.Date(Finish), ["duration"] = Duration};

    /// <summary>Working days between the baseline start and <paramref name="start"/>.</summary>
    public int StartVariance(WorkCalendar cal, DateOnly start) => cal.WorkingDays(Start, start, false);

    /// <summary>Working days between the baseline finish and <paramref name="finish"/>.</summary>
    public int FinishVariance(WorkCalendar cal, DateOnly finish) => cal.WorkingDays(Finish.AddDays(1), finish.AddDays(1), false);
}

/// <summary>
/// A task's progress: percent complete, actual dates, where the figures came from
/// ("actual", "manual", "elements", "children" or "none") and the element counts.
/// </summary>
public sealed record TaskProgress(double Complete, DateOnly? ActualStart, DateOnly? ActualFinish, string From, int Done = 0, int Started = 0, int Count = 0) {
    public static readonly TaskProgress None = new(0d, null, null, "none", 0, 0, 0);

    /// <summary>
    /// The tolerance lets a rolled-up or weighted figure such as 99.9999999999 count as finished
    /// despite floating-point error.
    /// </summary>
    public bool Finished => ActualFinish.HasValue || Complete >= 99.999999999;

    public bool Begun => Finished || ActualStart.HasValue || Complete > 1e-09;

    public string Status => Finished ? "done" : Begun ? "started" : "planned";

    /// <summary>
    /// Progress of one task: explicit actuals and a manual percentage win; otherwise the
    /// element marks give a (measure-weighted) completion and the earliest start and,
    /// once every element is done, the latest finish.
    /// </summary>
    public static TaskProgress Of(PlanTask t, IReadOnlyDictionary<string, ulong>? elements, Func<PlanTask, string, ulong, double>? measure) {
        DateOnly? start = t.ActualStart, finish = t.ActualFinish;
        double? fromElements = null;
        int done = 0, started = 0;
        if (elements is { Count: > 0 } && t.Marks.Count > 0) {
            double total = 0d, completed = 0d;
            DateOnly? first = null, last = null;
            bool allDone = true;
            foreach (var (id, element) in elements) {
                // Without a measure every element weighs 1; a non-finite or negative weight
                // becomes 0, so it adds to neither total nor completed.
                double weight = measure?.Invoke(t, id, element) ?? 1d;
                if (!double.IsFinite(weight) || weight < 0d) {
                    weight = 0d;
                }
                total += weight;
                // An element with no mark counts toward the total but leaves the task not all
                // done, so no finish is derived.
                if (!t.Marks.TryGetValue(id, out ElementMark? mark)) {
                    allDone = false;
                    continue;
                }
                // A mark with only a done date still counts as begun on that date.
                if ((mark.Started ?? mark.Done) is { } begun && (first is null || begun < first)) {
                    first = begun;
                }
                if (mark.Done is { } finished) {
                    done++;
                    completed += weight;
                    if (last is null || finished > last) {
                        last = finished;
                    }
                }else {
                    started++;
                    allDone = false;
                }
            }
            if (done + started > 0) {
                // When every weight is zero the share falls back to a plain count; e.g. 3 of 4
                // elements done gives 75.
                fromElements = total > 1e-09 ? 100d * completed / total : 100d * done / elements.Count;
                start ??= first;
                if (allDone) {
                    // Explicit actual dates always win over dates derived from marks.
                    finish ??= last;
                }
            }
        }
        // A finish date from marks alone forces 100, while a manual percentage still overrides it.
        double complete = t.ActualFinish.HasValue ? 100d : t.Complete ?? (finish.HasValue ? 100d : fromElements ?? 0d);
        // An actual start with no other figures is reported as "actual" even though completion
        // stays 0.
        string from = t.ActualFinish.HasValue ? "actual" : t.Complete.HasValue ? "manual" : fromElements.HasValue ? "elements" : t.ActualStart.HasValue ? "actual" : "none";
        int count = elements?.Count ?? 0;
        // Keeps the element count on the empty result so summaries can still total it.
        if (from == "none" && complete <= 0d && start is null && finish is null) {
            return None with {Count = count};
        }
        return new TaskProgress(Math.Clamp(complete, 0d, 100d), start, finish, from, done, started, count);
    }

    /// <summary>
    /// Rolls leaf progress up into every summary task: duration-weighted completion
    /// (plain average when no leaf has a duration), the earliest actual start and,
    /// when every leaf is finished, the latest actual finish.
    /// </summary>
    public static void Rollup(Plan p) {
        foreach (PlanTask summary in p.Rows.Where(t => p.IsSummary(t.Id))) {
            // Leaf ids with no task row are skipped so the lookup below cannot throw.
            List<string> leaves = p.LeavesOf(summary.Id).Where(p.ById.ContainsKey).ToList();
            if (leaves.Count == 0) {
                p.Progress[summary.Id] = None;
                continue;
            }
            double weighted = 0d, weights = 0d, plain = 0d;
            DateOnly? start = null, finish = null;
            bool allFinished = true;
            int done = 0, started = 0, count = 0;
            foreach (string id in leaves) {
                PlanTask leaf = p.ById[id];
                TaskProgress progress = p.ProgressOf(id);
                // Milestones and negative durations carry no weight; e.g. leaves of 10 days at 50%
                // and 30 days at 100% give 87.5.
                int weight = leaf.Milestone ? 0 : Math.Max(0, leaf.Duration);
                weighted += progress.Complete * weight;
                weights += weight;
                plain += progress.Complete;
                if (progress.ActualStart is { } begun && (start is null || begun < start)) {
                    start = begun;
                }
                // A leaf finished only by percentage has no finish date, so it blocks the summary
                // finish.
                if (progress.Finished && progress.ActualFinish is { } finished) {
                    if (finish is null || finished > finish) {
                        finish = finished;
                    }
                }else {
                    allFinished = false;
                }
                done += progress.Done;
                started += progress.Started;
                count += progress.Count;
            }
            // When no leaf has positive weight, e.g. only milestones, every leaf counts equally.
            double complete = weights > 1e-09 ? weighted / weights : plain / leaves.Count;
            p.Progress[summary.Id] = complete > 1e-09 || start.HasValue
                ? new TaskProgress(complete, start, allFinished ? finish : null, "children", done, started, count)
                : None with {Count = count};
        }
    }
}
