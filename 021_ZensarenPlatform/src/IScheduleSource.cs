using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A schedule's computed grid: headed columns over rows of text.</summary>
/// <remarks>A producer may report <see cref="Keys"/>, one per row, for writing a cell back
/// later.</remarks>
public sealed record ScheduleGrid(
    string Title,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyList<string>? Keys = null);

/// <summary>Produces schedule grids for one or more schedule view kinds.</summary>
public interface IScheduleSource
{
    /// <summary>The view kind this source renders.</summary>
    string Kind { get; }

    /// <summary>A noun for the schedule, shown on the drawing under its title.</summary>
    string Label { get; }

    /// <summary>The schedule's grid: title, columns, rows.</summary>
    ScheduleGrid Grid(IQueryContext query);

    /// <summary>The grid for this placed Schedule view; the default is the producer's base
    /// grid.</summary>
    public ScheduleGrid Grid(IQueryContext query, Entity schedule) => Grid(query);

    /// <summary>Writes one grid cell back, identified by its row key and column. True when
    /// written. The default reports no write; a producer that supports cell-editing
    /// overrides.</summary>
    public bool Write(ICommandContext ctx, string key, string column, string text) => false;
}
