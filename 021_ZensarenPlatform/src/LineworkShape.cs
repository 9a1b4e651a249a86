using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A single generated shape — one element of a pattern's output result list:
/// a one-point "dot", or a polyline/polygon/circle/arc/ellipse.
/// </summary>
/// <param name="Id">The shape id.</param>
/// <param name="Kind">
/// "dot" | "polyline" | "polygon" | "circle" | "arc" | "ellipse", carried as
/// a raw string.
/// </param>
/// <param name="Shape">The native shape object, carried as-is.</param>
/// <param name="Points">World-space outline points (a dot is one point).</param>
/// <param name="Closed">True for a closed ring.</param>
/// <param name="Layer">The linework layer name.</param>
/// <param name="Centre">The circle/arc or ellipse centre; null otherwise.</param>
/// <param name="Radius">The circle/arc radius; null otherwise.</param>
/// <param name="Mid">A per-shape annotation point, carried as-is.</param>
/// <param name="Heights">Optional per-point values, carried as-is.</param>
public sealed record LineworkShape(
    string Id,
    string Kind,
    JsonObject Shape,
    IReadOnlyList<Vec2> Points,
    bool Closed,
    string Layer,
    Vec2? Centre = null,
    double? Radius = null,
    Vec2? Mid = null,
    IReadOnlyList<double>? Heights = null)
{
    /// <summary>
    /// Expands into individual segments. An arc with at least two points
    /// yields the single pair of its first and last point; every other shape
    /// yields its consecutive point pairs, plus the closing pair when closed
    /// and it has more than two points.
    /// </summary>
    public IEnumerable<(Vec2 A, Vec2 B)> Pieces()
    {
        // An arc of two or more points yields exactly one piece, from its first to its last point,
        // and skips the closing pair even when Closed is set.
        if (Kind == "arc" && Points.Count >= 2)
        {
            Vec2 centre = Points[0];
            yield return (centre, Points[^1]);
            yield break;
        }

        // Consecutive pairs: four points give three pieces, and fewer than two points give none.
        for (int i = 0; i + 1 < Points.Count; i++)
        {
            yield return (Points[i], Points[i + 1]);
        }

        // The closing pair needs more than two points, so a closed two-point shape is not traced
        // back over itself; a closed square of four points gives four pieces.
        if (Closed && Points.Count > 2)
        {
            yield return (Points[^1], Points[0]);
        }
    }

    /// <summary>
    /// The shape's reference point: the centre when set, otherwise the
    /// average of the points, or the default point for an empty shape.
    /// </summary>
    public Vec2 Middle =>
        Centre is { } centre
            ? centre
            : Points.Count > 0
                ? new Vec2(Points.Average(p => p.X), Points.Average(p => p.Y))
                : default;

    /// <summary>
    /// True for curved shapes (circle, arc, ellipse).
    /// </summary>
    public bool Curved => Kind is "circle" or "arc" or "ellipse";

    /// <summary>
    /// The shape's outline: a circle's facetted outline with its heights, a
    /// whole ellipse's polyline, or the points as they are.
    /// </summary>
    public (IReadOnlyList<Vec2> Points, IReadOnlyList<double>? Heights) Outline()
    {
        // The facetted circle needs both Centre and Radius; a circle missing either falls through
        // to its raw points.
        if (Kind == "circle" && Centre is { } c && Radius is { } r)
        {
            return ArcOutline.Circle(c, r);
        }
        // Only a closed ellipse with complete c, m and ratio data is replaced by its generated
        // polyline, which carries no heights.
        var whole = WholeEllipse();
        if (whole != null)
        {
            return (whole.Value.Polyline, null);
        }
        return (Points, null);
    }

    private (List<Vec2> Polyline, EllipseEdge[] Edges)? WholeEllipse()
    {
        // Any missing or short array, a non-numeric ratio, or an open shape means no whole
        // ellipse.
        if (Kind != "ellipse" || !Closed || Shape["c"] is not JsonArray c || c.Count < 2 || Shape["m"] is not JsonArray m || m.Count < 2 || Json.Number(Shape["ratio"]) is not double ratio)
        {
            return null;
        }
        // Non-numeric coordinate entries read as zero rather than rejecting the shape.
        Vec2 centre = new(Json.Number(c[0]) ?? 0.0, Json.Number(c[1]) ?? 0.0);
        Vec2 major = new(Json.Number(m[0]) ?? 0.0, Json.Number(m[1]) ?? 0.0);
        return EllipseEdge.Whole(centre, major, ratio);
    }

    /// <summary>
    /// The ellipse edges, serialized — null unless this shape is a whole
    /// ellipse (Kind ellipse, closed, c/m arrays with >= 2 elements each,
    /// ratio numeric); a null edge surfaces as a null entry.
    /// </summary>
    public JsonArray? Ellipses()
    {
        // Shares the checks in WholeEllipse, so Ellipses and Outline agree on which shapes count
        // as whole ellipses.
        if (WholeEllipse() is not { Edges: var edges })
        {
            return null;
        }
        // The cast keeps each null edge as a null entry, so positions match the edge array.
        return new JsonArray(edges.Select(x => (JsonNode?)x?.ToJson()).ToArray());
    }
}
