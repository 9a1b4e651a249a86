namespace Zensaren.RoofPanels;

/// <summary>
/// One support layout: along-slope spacing of the support sections, the sections' code and
/// section size, the edge bar, and the reserve.
///
/// <para>Distances are mm here; <see cref="SpacingAt"/> returns m.</para>
/// </summary>
public sealed record SupportScheme(
    string Id,
    string Name,
    string Kind,
    string Code,
    string Section,
    int First,
    int? Second,
    int Spacing,
    int? SteepSpacing,
    double SteepFrom,
    int Bar,
    double Reserve,
    string? Note)
{
    /// <summary>Along-slope spacing in m for this rise — the steep layout's column, where it has one.</summary>
    public double SpacingAt(double pitch) =>
        (SteepSpacing is { } steep && pitch > SteepFrom ? steep : Spacing) / 1000.0;
}
