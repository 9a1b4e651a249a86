using Zensaren.Geometry;

namespace Zensaren.Platform.Analysis;

/// <summary>What the modules hand the analytical model (<see cref="IAnalyticalElements"/>): its frames,
/// shells, roofs, supports and links, and what they could not place, with why.</summary>
public sealed class AnalyticalContribution
{
    /// <summary>The services of the query the model is built for; null where none are at hand.</summary>
    public IServices? Services { get; init; }
    public List<AnalyticalFrame> Frames { get; } = [];
    public List<AnalyticalShell> Shells { get; } = [];
    public List<AnalyticalRoof> Roofs { get; } = [];
    public List<AnalyticalSupport> Supports { get; } = [];
    public List<AnalyticalLink> Links { get; } = [];
    public List<LeftOut> LeftOut { get; } = [];
}

/// <summary>An element kept out of the analytical model, and why.</summary>
public sealed record LeftOut(string SourceId, string Name, string IfcClass, string Reason);

/// <summary>An opening through a wall: its middle on the wall's line, the line's direction there, its half width and its sill and head levels.</summary>
public sealed record AnalyticalOpening(string Id, Vec2 At, Vec2 Along, double HalfWidth, double Z0, double Z1);

/// <summary>A connection that joins <paramref name="MemberId"/> to <paramref name="MainId"/>: the joined member is pinned where it meets the main one.</summary>
public sealed record AnalyticalLink(string MainId, string MemberId, string Source);

/// <summary>A roof as its planes (each a ring of points), for loads that fall on it; where it is framed, its members by id with their role.</summary>
public sealed record AnalyticalRoof(string SourceId, IReadOnlyList<IReadOnlyList<Vec3>> Planes)
{
    public Dictionary<string, string>? Members { get; init; }
    public string? Name { get; init; }
    public string? StoreyId { get; init; }
}

/// <summary>
/// What holds the structure: a footprint (<paramref name="Region"/>, a pad), a line of a given width
/// (<paramref name="LineA"/> to <paramref name="LineB"/>, a strip) between <paramref name="Bottom"/> and
/// <paramref name="Top"/>, or a member's end (<paramref name="MemberEnd"/>, at its start or its end).
/// </summary>
public sealed record AnalyticalSupport(string SourceId, string Name, SupportSpec Spec,
    IReadOnlyList<Vec2>? Region = null, Vec2? LineA = null, Vec2? LineB = null, double Width = 0,
    double Bottom = 0, double Top = 0, string? MemberEnd = null, bool AtStart = false)
{
    /// <summary>Winkler's modulus of subgrade reaction (kN/m³) set on the supporting element; null where none is.</summary>
    public double? Winkler { get; init; }
}
