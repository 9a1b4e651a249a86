namespace Zensaren.Planning;

/// <summary>
/// One imported activity, source-agnostic. <c>Key</c> is the format's own identity
/// so links can be resolved by key.
/// </summary>
public sealed record ImportedTask(
    string Key,
    string Id,
    string Name,
    string ParentKey,
    int Duration,
    bool Milestone,
    string Constraint = null,
    DateOnly? ConstraintDate = null,
    DateOnly? Start = null,
    bool Wet = false,
    string Kind = null,
    string Notes = null,
    System.Text.Json.Nodes.JsonObject Links = null,
    DateOnly? ActualStart = null,
    DateOnly? ActualFinish = null,
    double? Complete = null,
    TaskBaseline Baseline = null);

/// <summary>A dependency between two imported tasks, by their format keys.</summary>
public sealed record ImportedLink(string FromKey, string ToKey, string Type, int Lag, string Id = null);

/// <summary>
/// A whole imported schedule: calendar, tasks and dependencies.
/// </summary>
public sealed record ImportedSchedule(
    string Name,
    DateOnly Start,
    WorkCalendar Calendar,
    IReadOnlyList<ImportedTask> Tasks,
    IReadOnlyList<ImportedLink> Links,
    string ScheduleId = null,
    string CalendarId = null,
    string CalendarName = null,
    DateOnly? DataDate = null,
    DateOnly? BaselineSaved = null);
