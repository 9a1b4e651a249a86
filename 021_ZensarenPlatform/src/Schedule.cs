using System.Collections.Concurrent;
using System.Xml.Serialization;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A task of a schedule, wherever it is stored.</summary>
public sealed record ScheduledTask(string Id, string Name, string? Parent, bool Summary, string? Wbs, int Level,
    DateOnly Start, DateOnly Finish, bool Wet, bool Milestone, double Complete,
    DateOnly? ActualStart, DateOnly? ActualFinish,
    DateOnly? BaselineStart, DateOnly? BaselineFinish);

/// <summary>
/// The time of a schedule: its tasks and their dates, with the calendar needed to tell a day worked from one off, and whatever
/// links each task to what it builds.
/// </summary>
public sealed class ScheduleTimes(string id, string name, DateOnly start, DateOnly finish, DateOnly? dataDate, bool baseline,
    IReadOnlyList<ScheduledTask> tasks, Func<DateOnly, bool, bool> working, Func<string?, string?, IReadOnlyList<string>> tasksOf, double hoursPerDay = 8)
{
    /// <summary>This schedule.</summary>
    public string Id { get; } = id;
    /// <summary>Its name.</summary>
    public string Name { get; } = name;
    /// <summary>When it starts.</summary>
    public DateOnly Start { get; } = start;
    /// <summary>When it finishes.</summary>
    public DateOnly Finish { get; } = finish;
    /// <summary>Where it stands, if it is to-date.</summary>
    public DateOnly? DataDate { get; } = dataDate;
    /// <summary>Whether it is the baseline, rather than one to date.</summary>
    public bool Baseline { get; } = baseline;
    /// <summary>Its tasks.</summary>
    public IReadOnlyList<ScheduledTask> Tasks { get; } = tasks;

    /// <summary>Hours in a working day, for turning days into hours.</summary>
    public double HoursPerDay { get; } = hoursPerDay;
    /// <summary>
    /// Built on first lookup and never rebuilt, so Tasks must not change afterwards; ToDictionary
    /// throws on the first call if two tasks share an id.
    /// </summary>
    private Dictionary<string, ScheduledTask>? _byId;

    /// <summary>A task by id, or null.</summary>
    public ScheduledTask? Task(string id) => (_byId ??= Tasks.ToDictionary(t => t.Id))!.GetValueOrDefault(id);

    /// <summary>Whether a day is worked.</summary>
    public bool Working(DateOnly day, bool wet = false) => working(day, wet);

    /// <summary>The tasks assigned to an element and to a part, as the reader of the schedule links them.</summary>
    public IReadOnlyList<string> TasksOf(string? element, string? part) => tasksOf(element, part);

    /// <summary>The days in which work will be done, between two days inclusive.</summary>
    public List<DateOnly> WorkedDays(DateOnly from, DateOnly to, bool wet = false)
    {
        List<DateOnly> days = [];
        // Both ends are included; when from is after to the loop never runs and the list is empty.
        for (DateOnly day = from; day <= to; day = day.AddDays(1))
            if (Working(day, wet)) days.Add(day);
        return days;
    }

    /// <summary>When a thing will be at, and <b>for how long</b>: its earliest start and latest finish over its tasks, inclusive — finish less start
    /// is how long it is at, not a day more; null when it has no tasks.</summary>
    public (DateOnly Start, DateOnly Finish)? Presence(string? element)
    {
        DateOnly? start = null, finish = null;
        // Only the element's own tasks are asked for, with no part, so every task linked to the
        // element counts.
        foreach (string task in TasksOf(element, null))
        {
            ScheduledTask? t = Task(task);
            // An id the schedule does not hold is skipped rather than failing the whole span.
            if (t == null) continue;
            if (start == null || t.Start < start) start = t.Start;
            if (finish == null || t.Finish > finish) finish = t.Finish;
        }
        // A single task whose finish is before its start would give a negative span, so finish is
        // clamped to start and the length is zero, not below it.
        return start == null || finish == null ? null : (start.Value, finish < start ? start.Value : finish.Value);
    }

    /// <summary>The length of a span of a schedule in <paramref name="unit"/>: calendar days inclusive, the days of work
    /// done in it, the hours (days times the hours in a working day), or months, a day counting for its fraction of
    /// one.</summary>
    public double Length(DateOnly from, DateOnly to, string unit) => unit switch
    {
        "days" => to.DayNumber - from.DayNumber + 1,
        "workingDays" => WorkedDays(from, to).Count,
        "hours" => WorkedDays(from, to).Count * HoursPerDay,
        "months" => Months(from, to.AddDays(1)),
        _ => throw new ArgumentException($"No such time unit: {unit}.")
    };

    /// <summary>How long the span of days from the first onward to <paramref name="until"/> is, in months: whole months, then the rest counted in
    /// days.</summary>
    public static double Months(DateOnly from, DateOnly until)
    {
        // An empty or reversed span is zero months rather than a negative count.
        if (until <= from) return 0;
        // This first guess can be one too many when the day of the month in until is earlier than
        // in from.
        int months = (until.Year - from.Year) * 12 + (until.Month - from.Month);
        // AddMonths clamps to the month's last day, so stepping back from the guess is needed, not
        // just subtracting a day.
        DateOnly remainder = from.AddMonths(months);
        while (remainder > until) remainder = from.AddMonths(--months);

        // The leftover is weighed against the length of the month it falls in. From 10 January
        // until 5 March in a non-leap year gives one month to 10 February, then 23 of the 28 days
        // to 10 March, so 1 + 23/28.
        int inMonth = from.AddMonths(months + 1).DayNumber - remainder.DayNumber;
        return months + (until.DayNumber - remainder.DayNumber) / (double) inMonth;
    }
}

/// <summary>What one task costs, and the part of that cost spent by the time reached: how much of it is done.</summary>
public sealed record TaskCost(double Cost, double Done);

/// <summary>
/// What a schedule's tasks cost, in a currency: the cost of each task, the budget, the scheduled cost and the cost to date.
/// </summary>
public sealed record ScheduleCosts(string Currency, IReadOnlyDictionary<string, TaskCost> Tasks, double Budget, double Scheduled, double ToDate);
