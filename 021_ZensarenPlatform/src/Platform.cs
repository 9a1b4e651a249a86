namespace Zensaren.Platform;

using Zensaren.Geometry;

/// <summary>A port of an element: its key, position, tangent direction, flow, kind and system type.</summary>
public sealed record IfcPort(string Key, Vec3 At, Vec3 Dir, string Flow, string Kind, string SystemType);

/// <summary>A port-to-port connection between two elements.</summary>
public sealed record IfcPortConnection(string ElementA, string PortA, string ElementB, string PortB);

/// <summary>A named system group with an optional predefined type and the ids of its members.</summary>
public sealed record IfcSystemGroup(string Id, string Name, string? Predefined, IReadOnlyList<string> Members);

/// <summary>A calendar: working weekdays and day hours, plus exceptions and a property set passthrough.</summary>
public sealed record IfcCalendarData(string Id, string Name, IReadOnlyList<int> Weekdays, TimeOnly DayStart, TimeOnly DayEnd,
    IReadOnlyList<(DateOnly From, DateOnly To, string Kind)> Exceptions, string? PropertySet, IReadOnlyList<(string Key, string Value)> Properties);
