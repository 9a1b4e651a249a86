using Zensaren.Geometry;
using Zensaren.Model;
namespace Zensaren.Mep;
/// <summary>
/// Path-finding for duct work and pipe-work: the polyline a run follows between two points on a storey. The routers themselves are
/// supplied by the open world over this surface (a new service registers a class).
/// </summary>
public interface IRouter
{
    /// <summary>The polyline from one point to another.</summary>
    IReadOnlyList<Vec2> Route(IModelView model, string? storeyId, Vec2 from, Vec2 to);
}
/// <summary>
/// Which way a service's run is walked: from the end that supplies, towards the end that receives, or either way.
/// </summary>
public enum Flow
{
    /// <summary>A service that draws from elsewhere — a fan, a pump, the feed of a loop.</summary>
    In,
    /// <summary>A service that receives — an inlet, a coil, a tank, a terminal.</summary>
    Out,
    /// <summary>Neither end is its own: a leg of a network, which may run either way.</summary>
    Both,
}
/// <summary>
/// The laying rules a run's polyline is laid by, per service and material. A run that cannot honour its rule is not redrawn —
/// <see cref="Breaks"/> reports that it would, and the caller flags it instead.
/// </summary>
public interface ILayingRules
{
    /// <summary>The laid polyline through the points the route found. Must not move an end.</summary>
    List<Vec2> Lay(string service, string? material, IReadOnlyList<Vec2> points);
    /// <summary>True when drawing <paramref name="points"/> would break this service's rule — the caller flags it and leaves the run alone.</summary>
    bool Breaks(string service, string? material, IReadOnlyList<Vec2> points);
    /// <summary>The bend radius of a rule that bends, or null for one that never bends.</summary>
    double? BendRadius(string service, string? material);
}
