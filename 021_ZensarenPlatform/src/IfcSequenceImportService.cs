/*
 * Immutable records carrying schedule data: tasks with timing, property pairs and optional input
 * and output lists, and sequences linking two string references with a type and a lag in days.
 */
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Every member is nullable, so any timing value may be absent; only the first three must be
/// supplied.
/// </summary>
public sealed record IfcTaskTimeData(
    double? DurationDays,
    DateTime? ScheduleStart,
    DateTime? ScheduleFinish,
    DateTime? LateStart = null,
    DateTime? LateFinish = null,
    double? FreeFloatDays = null,
    double? TotalFloatDays = null,
    bool? IsCritical = null,
    double? Completion = null,
    DateTime? StatusTime = null,
    DateTime? ActualStart = null,
    DateTime? ActualFinish = null,
    double? RemainingDays = null);

/// <summary>
/// Outputs and Inputs default to null, not empty lists.
/// </summary>
public sealed record IfcTaskData(
    string Id,
    string Name,
    string Description,
    string Identification,
    string Parent,
    bool IsMilestone,
    string Predefined,
    IfcTaskTimeData Time,
    string PropertySet,
    IReadOnlyList<(string Key, string Value)> Properties,
    IReadOnlyList<string>? Outputs = null,
    IReadOnlyList<string>? Inputs = null);

public sealed record IfcSequenceData(
    string Id,
    string Relating,
    string Related,
    string Type,
    double LagDays);
