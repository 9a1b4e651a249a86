using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Coordination;

/// <summary>
/// One opening a provider wants punched in another entity. It carries the volume positioned in
/// WORLD space plus its width, height and depth.
///
/// It knows nothing of the model store: the source produces it and the geometry filter consumes it.
/// </summary>
/// <param name="Key">Stable across rebuilds.</param>
/// <param name="SourceId">
/// The thing that provides this opening: a duct or pipe id, a door or window id, a floor hole id.
/// </param>
/// <param name="HostId">
/// The <b>host aggregate</b> — a wall, or a multi-part stair/ramp/door/window aggregate; the
/// entity that owns <see cref="Key"/> once the opening is applied to it.
/// </param>
/// <param name="Kind">The kind of opening.</param>
/// <param name="Shape">"Rect" or "Round".</param>
/// <param name="Width">Full width, or diameter when round.</param>
/// <param name="Void">The void as the provider knows it, in world coordinates.</param>
/// <param name="Cutter">The solid cut out of the host.</param>
/// <param name="StoreyId">
/// The aggregate[.seq] store the hole is cut into — the floor aggregate for a floor hole, the
/// wall for a wall opening — or null when no cutter applies it this way.
/// </param>
/// <param name="Held">
/// Why this hole was deliberately LEFT OUT of the cut, or null when it is cut.
/// </param>
public sealed record ProvisionOpening(
    string Key,
    string SourceId,
    string HostId,
    string Kind,
    string Shape,
    double Width,
    double Height,
    double Depth,
    Solid Void,
    Solid Cutter,
    string StoreyId,
    string? Held = null)
{
    /// <summary>Structural: a hole carried by a structural element (a floor, slab, foundation or
    /// header hole).</summary>
    public const string Structural = "structural";

    /// <summary>Order: an MEP pass-through.</summary>
    public const string Order = "order";

    /// <summary>Whether this hole is cut: true unless it was held.</summary>
    public bool Cuts => Held is null;

    /// <summary>
    /// Derived from Key alone, so the id stays the same across rebuilds for as long as Key does,
    /// and two openings with the same Key share it.
    /// </summary>
    public string GlobalId => OpeningVoids.DerivedId(Key, "provision");

    /// <summary>Diameter for a round opening; null for a rectangle, which it expresses as
    /// Width x Height.</summary>
    public double? Diameter => Shape == "Round" ? Width : null;

    /// <summary>Where, along the host's axis, it sits — when the provider knows and a client needs to
    /// find the same hole again.</summary>
    public Vec2? Along { get; init; }

    /// <summary>
    /// The same thing as an <see cref="OpeningVoid"/>. Its Source carries SourceId so an existing
    /// opening is recognised and a later cut of the same object can be named as the conflicting one.
    /// </summary>
    public OpeningVoid AsVoid(IModelView m) => new(Key, HostId, null, null, Kind, Shape, Width, Height, Depth, Void, StoreyId)
    {
        Source = SourceId,
        Along = Along,
    };
}
