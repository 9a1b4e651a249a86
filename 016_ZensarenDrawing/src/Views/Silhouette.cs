using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>
/// One stroke of a silhouette fringe:
/// the boundary edges that separate silhouette from no-silhouette, carrying
/// the direction their material sits on and an own-line look when the
/// element style gives one. Closed for a closed-in-cell boundary
/// and for a composition-level child's boundary projected without
/// interrupting the parent; open for a face line.
/// </summary>
public sealed record SilhouetteStroke(IReadOnlyList<Vec2> Points, bool Closed = true);

/// <summary>
/// The silhouette / cut fringe of one solid in one direction — the
/// fringe carrier. <paramref name="Side"/> is the projection along +y
/// (the building-view look: seen from the front); <paramref name="Front"/>,
/// when present, is its perpendicular companion. <paramref name="Facing"/>
/// is the normal assignment: which of the face classes an element of
/// this kind is drawn by — <c>true</c> for a countertop surfaced by its
/// upward faces (building look), <c>false</c> for a wall carried by its
/// vertical faces (cut look).
/// </summary>
public sealed record Silhouette(
    Vec3 At,
    IReadOnlyList<SilhouetteStroke> Side,
    IReadOnlyList<SilhouetteStroke>? Front = null,
    Vec2? Axis = null,
    string? Mode = null)
{
    /// <summary>
    /// False only when both a perpendicular companion and an axis are present. A Front without an
    /// Axis, or an Axis without a Front, still counts as drawn by facing faces. Since this is
    /// computed rather than stored, a with-expression that sets or clears either one changes the
    /// result. It also takes no part in record equality beyond the two values it reads.
    /// </summary>
    public bool Facing => Front is null || Axis is null;
}

/// <summary>
/// A silhouette fringe with the naming of its source element and its
/// per-element own-look cascade rung — the picture part the
/// drawing view recordizes in the element's drawing class.
/// </summary>
public sealed record DrawSilhouette(
    Silhouette Shape,
    string Element,
    string Class,
    string? Fill = null,
    LineStyleSpec? Own = null);
