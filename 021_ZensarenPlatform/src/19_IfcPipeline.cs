using System;
using System.Collections.Generic;
using System.Globalization;
using Zensaren.Geometry;
using Zensaren.Platform.ProfileLibraries;

namespace Zensaren.Platform;

/// <summary>Minimal, recognized schedule facts exposed without clearing the rare-entity disclosure.</summary>
public sealed record IfcScheduleData(
    string Id,
    string Name,
    DateTime Start,
    DateTime? Finish,
    string Predefined,
    IfcCalendarData? Calendar,
    IReadOnlyList<IfcTaskData> Tasks,
    IReadOnlyList<IfcSequenceData> Sequences);

/// <summary>Structured outcome for an IFC process-model import.</summary>
public sealed record IfcProcessImport(
    int Schedules,
    int Tasks,
    int Sequences,
    IReadOnlyList<string> Notes);

/// <summary>An IFC4 reinforcing bar, reduced to its core held facts: the axis and the bar's own properties.</summary>
public sealed record IfcRebar(
    IReadOnlyList<Vec3> Axis,
    double Diameter,
    string Name,
    string Role,
    string Mark,
    string Steel,
    string Host,
    string Source,
    double Length,
    double Mass,
    string? Shape = null);

/// <summary>An IFC profile that can be swept: still parametric, not yet tessellated.</summary>
public sealed record IfcSweep(
    IReadOnlyList<Vec2> Profile,
    IReadOnlyList<IReadOnlyList<Vec2>> Holes,
    Vec3 Origin,
    Vec3 XDir,
    Vec3 Axis,
    double Depth)
{
    /// <summary>
    /// Keeps the section's parametric form alongside the point outline so a consumer can rebuild it
    /// from its parameters; null when only the outline is held.
    /// </summary>
    public SectionProfile? Parametric { get; init; }
    /// <summary>
    /// Optional sweep direction, kept apart from Axis and XDir; null means none was recorded, so
    /// readers must not assume it equals Axis.
    /// </summary>
    public Vec3? Direction { get; init; }
}
