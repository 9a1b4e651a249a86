using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zensaren.Planning;

/// <summary>
/// A schedule task: a discrete unit of the building work. Tasks may
/// nest under a parent; Order gives their sequence. A task can carry
/// a rule, selector ids to add or remove, per-label marks, actual
/// dates, progress and a baseline.
/// </summary>
public sealed record PlanTask(
    string Id,
    string Name,
    string? Parent,
    double Order,
    int Duration,
    bool Milestone,
    string? Constraint,
    DateOnly? ConstraintDate,
    bool Wet,
    string Kind,
    string Notes,
    TaskRule? Rule = null,
    string? Part = null,
    IReadOnlyList<string>? AddIds = null,
    IReadOnlyList<string>? RemoveIds = null,
    DateOnly? ActualStart = null,
    DateOnly? ActualFinish = null,
    double? Complete = null,
    IReadOnlyDictionary<string, ElementMark>? MarkMap = null,
    TaskBaseline? Baseline = null,
    DateOnly? LevelStart = null)
{
    /// <summary>
    /// The marks this task applies, keyed by label; empty when none are set.
    /// </summary>
    public IReadOnlyDictionary<string, ElementMark> Marks => MarkMap ?? EmptyMarks;

    /// <summary>
    /// One shared empty dictionary serves every task without marks; exposed only as a read-only
    /// view through Marks, so it is never mutated through this record.
    /// </summary>
    private static readonly Dictionary<string, ElementMark> EmptyMarks = new();

    /// <summary>
    /// Selector ids this task adds; empty when none are set.
    /// </summary>
    public IReadOnlyList<string> Add => AddIds ?? Array.Empty<string>();

    /// <summary>Selector ids this task removes; empty when none are set.</summary>
    public IReadOnlyList<string> Remove => RemoveIds ?? Array.Empty<string>();

    /// <summary>True when this task has a rule or adds selectors.</summary>
    public bool Links => Rule != null || Add.Count > 0;
}

/// <summary>
/// A dependency between two tasks, From and To holding task ids. Type names the dependency kind and
/// Lag the offset applied to it; the record adds no defaults or checks of its own.
/// </summary>
public sealed record PlanLink(string Id, string From, string To, string Type, int Lag);
