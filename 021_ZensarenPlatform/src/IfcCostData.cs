using System.Collections.Generic;

namespace Zensaren.Platform;

/// <summary>IfcCostValue: one cost category and its unit value.</summary>
public sealed record IfcCostValueData(string Category, double UnitValue);

/// <summary>IfcCostItem: the worksheet node with its consumption quantity.</summary>
public sealed record IfcCostItemData(
    string Id, string? Name, string? Identification, string? Parent,
    double? Quantity, string? QuantityKind,
    IReadOnlyList<IfcCostValueData> Values,
    IReadOnlyList<string> Elements, string? PropertySet,
    IReadOnlyList<(string Name, string Value)> Properties,
    IReadOnlyList<string>? Tasks = null);

/// <summary>
/// IfcCostSchedule: the imported worksheet with its properties. The currency
/// is optional.
/// </summary>
public sealed record IfcCostScheduleData(
    string Id, string? Name, string? Predefined, string? Currency,
    IReadOnlyList<IfcCostItemData> Items, string? PropertySet,
    IReadOnlyList<(string Name, string Value)> Properties);

/// <summary>
/// The outcome of a control import: the number of cost schedules and items
/// taken over, plus the notes naming what was not.
/// </summary>
public sealed record IfcControlImport(
    int Schedules, int Items, IReadOnlyList<string> Notes);
