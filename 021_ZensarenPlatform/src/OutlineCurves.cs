using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The curved edges of element outlines, as pen curves for drawing views.
/// A contour is straight edges, circular arcs and elliptical edges; only
/// the curved ones become pen curves here.
/// </summary>
public static class OutlineCurves
{
    /// <summary>
    /// The curved edges of one element's outline: its contour's arcs and
    /// ellipse edges when the entity remembers any, then those of each of
    /// its holes when it remembers any for them. Straight edges give
    /// nothing. Nothing when the model has no contour at all.
    /// </summary>
    public static IEnumerable<PenCurve> Of(Entity e)
    {
        //  No contour at all: nothing.
        if (e.Attrs["contour"] is null) return [];

        var curves = new List<PenCurve>();

        //  The outline's own edges, only when it remembers arcs or ellipses.
        if (e.Attrs["arcs"] is not null || e.Attrs["ellipses"] is not null)
            curves.AddRange(Of(ArcOutline.CornersOf(e, key: "contour"),
                ArcOutline.RisesOf(e, key: "contour", arcsKey: "arcs"),
                EllipseEdge.Of(e, key: "contour")));

        //  Each hole's edges, as a contour of its own.
        if (e.Attrs["holeArcs"] is not null || e.Attrs["holeEllipses"] is not null)
            foreach (OutlineHoles.Hole hole in OutlineHoles.Of(e))
                curves.AddRange(Of(hole.Corners, hole.Rises, hole.Ellipses));
        return curves;
    }

    /// <summary>
    /// One closed contour's curved edges, corner to corner and back to the
    /// first: an entry of <paramref name="ellipses"/> drawn as its ellipse
    /// between the edge's corners, otherwise the edge's arc when it has a
    /// rise; straight edges give nothing. Nothing for fewer than three corners.
    /// </summary>
    public static IEnumerable<PenCurve> Of(IReadOnlyList<Vec2> corners,
        IReadOnlyList<double>? rises, IReadOnlyList<EllipseEdge?>? ellipses)
    {
        // A contour of fewer than three corners encloses nothing, so it gives no curves.
        if (corners.Count < 3) yield break;
        for (int i = 0; i < corners.Count; i++)
        {
            // The modulo closes the contour, so the last edge runs from the last corner back to
            // the first.
            Vec2 from = corners[i], to = corners[(i + 1) % corners.Count];
            // An ellipses list shorter than the contour leaves the remaining edges to the arc
            // path.
            if (ellipses is not null && i < ellipses.Count && ellipses[i] is { } h)
            {
                (double start, double sweep) = h.Span(from, to);
                // A negative sweep is turned into a positive one by starting at its far end, so
                // every pen curve runs anticlockwise.
                yield return sweep >= 0
                    ? new PenCurve(h.C, h.M, h.N, start, sweep)
                    : new PenCurve(h.C, h.M, h.N, start + sweep, -sweep);
            }
            else
            {
                PathCurve c = ArcOutline.Edge(corners, rises, i);
                if (c.IsArc) yield return Arc(c);
            }
        }
    }

    /// <summary>
    /// The pen curve of an arc edge: its circle, and a start angle and an
    /// anticlockwise sweep covering the side of the circle the arc's
    /// midpoint lies on.
    /// </summary>
    public static PenCurve Arc(PathCurve c)
    {
        Vec2 centre = c.Centre; double radius = c.Radius;
        double Angle(Vec2 p) => Math.Atan2(p.Y - centre.Y, p.X - centre.X);
        double Ccw(double from, double to) { double d = (to - from) % (2 * Math.PI); return d < 0 ? d + 2 * Math.PI : d; }

        // Both ends could be drawn either way round the circle; the midpoint decides which side
        // the arc takes.
        double from = Angle(c.Start), to = Angle(c.End);          // in (-π, π]
        double mid = Angle(c.PointAt(c.Length / 2));
        // When the midpoint lies within the anticlockwise span from start to end, that span is the
        // arc; otherwise the arc runs anticlockwise from end to start.
        return Ccw(from, mid) <= Ccw(from, to)
            ? PenCurve.Arc(centre, radius, from, Ccw(from, to))
            : PenCurve.Arc(centre, radius, to, Ccw(to, from));
    }

    /// <summary>Map every outline curve of the model through <paramref name="map"/> and add them to each stroked pen that has segments.</summary>
    public static void Attach(IModelView m, IReadOnlyList<Pen> pens, Func<Vec2, Vec2> map)
    {
        //  The curves of every entity, mapped into drawing coordinates.
        List<PenCurve> curves = m.Entities.SelectMany(Of).Select(k => k.Map(map)).ToList();
        // With no curves, the pens are left untouched.
        if (curves.Count == 0) return;

        // The same mapped curves go to every stroked pen with segments, so each such pen draws all
        // of them.
        foreach (Pen pen in pens)
            if (pen.Stroke is not null && pen.Segments.Count > 0)
                pen.Curves.AddRange(curves);
    }
}
