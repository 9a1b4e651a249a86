using Zensaren.Geometry;

namespace Zensaren.RoofPanels;

/// <summary>A hole in a plane: an opening polygon outlined by the drawn ring (world points, same plane).
/// <paramref name="Kind"/> tells what's in the hole — a window, a dormer, a hole in the roof surface itself
/// or a part hanging beneath the roof; <see cref="Regions"/> are the surfaces nested inside.</summary>
public sealed record RoofHole(string Id, string Name, string Kind, int Plane, IReadOnlyList<Vec3> Ring,
    IReadOnlyList<IReadOnlyList<Vec3>> Regions)
{
    public const string Window = "window";
    public const string Dormer = "dormer";
    public const string Roof = "roof";     // a hole in the roof surface itself
    public const string Under = "under";   // a part hanging beneath the roof
}

/// <summary>A roof hole's outline expressed on one face (clipped to it): its outline and the surfaces
/// nested inside it (<see cref="RoofHole.Regions"/>), in the face's (u, v) chart.</summary>
public sealed record FaceHole(RoofHole Of, List<Vec2> Ring, List<List<Vec2>> Regions)
{
    /// <summary>
    /// V bounds of the clipped outline in the face chart, not of the world ring.
    /// </summary>
    public double MinV => Clip.MinY(Ring);
    public double MaxV => Clip.MaxY(Ring);
    /// <summary>
    /// Area covers the outline only; nested regions are not subtracted here.
    /// </summary>
    public double Area => Clip.Area(Ring);
}
