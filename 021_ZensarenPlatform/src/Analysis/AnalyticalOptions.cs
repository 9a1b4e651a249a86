namespace Zensaren.Platform.Analysis;

/// <summary>
/// The selection a solver needs: which storeys to solve over, which kinds of line to mesh,
/// and which items to leave out.
/// </summary>
public sealed record AnalyticalOptions(
    IReadOnlySet<string>? Storeys = null,
    IReadOnlySet<string>? Kinds = null,
    bool AllWalls = false,
    string Footings = "fixed",
    IReadOnlySet<string>? Exclude = null)
{
    /// <summary>The values <see cref="Footings"/> accepts — a fixity scheme is one of two.</summary>
    public static readonly string[] FootingFixities = ["fixed", "pinned"];

    /// <summary>Whether a line of this kind belongs in the model. With no kinds given, every line is taken.</summary>
    public bool Takes(string kind) => Kinds is null || Kinds.Contains(kind);

    /// <summary>Whether an item on this storey is in the task. Items with no storey are always in.</summary>
    public bool On(string? storeyId) => Storeys is null || storeyId is null || Storeys.Contains(storeyId);

    /// <summary>
    /// Whether an item may reach the model at all. <paramref name="id"/> is how <c>exclude</c> names
    /// one. An item with no id is kept: only what the caller has asked about can be excluded.
    /// </summary>
    public bool Keeps(string? id) => id is null || Exclude?.Contains(id) != true;
}
