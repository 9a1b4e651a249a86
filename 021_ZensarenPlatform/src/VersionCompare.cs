using System.Collections.Generic;

namespace Zensaren.Platform;

/// <summary>
/// A query's compare half: how the same query's results move between two model versions,
/// returned as one section.
/// </summary>
public interface IVersionCompare {
    /// <summary>
    /// Compares a view of version A against one of version B; the returned section's From values
    /// come from a and To values from b, so swapping the arguments reverses every fact and row. The
    /// overload over query contexts routes here unless an implementation replaces it.
    /// </summary>
    VersionDiffSection Compare(Zensaren.Model.IModelView a, Zensaren.Model.IModelView b);

    /// <summary>
    /// Whether this compare measures; false unless an implementation says otherwise.
    /// </summary>
    public bool Measures => false;

    /// <summary>
    /// Over two query contexts: by default compares their models.
    /// </summary>
    VersionDiffSection Compare(IQueryContext a, IQueryContext b) => Compare(a.Model, b.Model);
}

/// <summary>
/// One row of a comparison: `What` is the rule, `From` the earlier (A) value, `To` the later (B)
/// value, and `Days` an optional count of days.
/// </summary>
public sealed record VersionDiffRow(
    string Id,
    string Name,
    string What,
    string? From = null,
    string? To = null,
    int? Days = null);

/// <summary>
/// One section of the comparison: a keyed, titled table of facts, each a label with the two
/// versions' values, and its rows.
/// </summary>
public sealed record VersionDiffSection(
    string Key,
    string Title,
    IReadOnlyList<(string Label, string From, string To)> Facts,
    IReadOnlyList<VersionDiffRow> Rows);
