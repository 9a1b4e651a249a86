/*
 * Builds the drawn mark for a build-up tag, which is a construction's layer schedule laid out as
 * text rows, and draws arrowheads for dimensions. Mark resolves the tagged element's build-up and
 * text content. For the elbow shape it hands the layout to TagLeaders; otherwise it draws the
 * rows, a pick frame and either one leader or one leader per layer itself. Per-layer landing
 * points come from LayerPoints, which takes the plan's own layer bands where they exist. Otherwise
 * it intersects a line through the leader end with the section's cut loops, using Inside and
 * Nearest.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>
/// Build-up tags: a construction's layer schedule drawn as text, with a leader out to
/// the element, or one leader per layer landing in that layer's strip.
/// </summary>
public static class BuildupTags
{
    /// <summary>
    /// Stores a point as a two-number JSON array, the same form that Point reads back.
    /// </summary>
    static JsonArray J(Vec2 p) => new JsonArray(JsonValue.Create(p.X), JsonValue.Create(p.Y));

    /// <summary>
    /// In a plan view, an element with start and end arrays is tagged at the arc-length midpoint of
    /// its path, mapped into the view at height zero; any other element falls back to the drawing's
    /// stored tag anchor.
    /// </summary>
    internal static System.Nullable<Vec2> DefaultEnd(ViewContext c, Entity e)
    {
        if (c.Kind == "plan" && (e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray))
        {
            var curve = PathCurve.Of(e);
            Vec2 m = curve.PointAt(curve.Length / 2);
            return c.Map(new Vec3(m.X, m.Y, 0));
        }
        return Tags.Anchor(c.Drawing, e.Id);
    }

    /// <summary>
    /// The spans a line through <paramref name="origin"/> along <paramref name="dir"/> lies
    /// inside the loops, as parameters along the line, sorted.
    /// </summary>
    static List<(double A, double B)> Inside(IEnumerable<Vec2[]> loops, Vec2 origin, Vec2 dir)
    {
        // Collects the line parameter of every edge crossing, then pairs the sorted hits as entry
        // and exit (even-odd rule). For example, a square spanning 0..2 on both axes, crossed from
        // origin (1,1) along (1,0), gives hits -1 and 1 and so the span (-1,1).
        var hits = new List<double>();
        foreach (var loop in loops)
        {
            for (int i = 0; i < loop.Length; i++)
            {
                Vec2 p = loop[i];
                Vec2 edge = loop[(i + 1) % loop.Length] - p;
                // The 2D cross product of direction and edge; near zero means the edge runs
                // parallel to the line, which gives no single crossing.
                double den = dir.X * edge.Y - dir.Y * edge.X;
                if (System.Math.Abs(den) < 1e-12) continue;
                Vec2 w = p - origin;
                double t = (w.X * edge.Y - w.Y * edge.X) / den;
                double u = (w.X * dir.Y - w.Y * dir.X) / den;
                // u is the position along the edge. The half-open range [0,1) counts a vertex
                // shared by two edges only once, which keeps the entry/exit pairing intact.
                if (u >= 0 && u < 1) hits.Add(t);
            }
        }
        hits.Sort();
        var spans = new List<(double A, double B)>();
        // With an odd hit count, the last hit is left unpaired, and spans that are almost empty
        // are dropped.
        for (int i = 0; i + 1 < hits.Count; i += 2)
            if (hits[i + 1] - hits[i] > 1e-9) spans.Add((hits[i], hits[i + 1]));
        return spans;
    }

    /// <summary>The span holding the origin, or else the one closest to it.</summary>
    static (double A, double B)? Nearest(List<(double A, double B)> spans) =>
        spans.Count == 0
            ? null
            : spans.MinBy(s => s.A <= 0 && s.B >= 0 ? 0 : System.Math.Min(System.Math.Abs(s.A), System.Math.Abs(s.B)));

    /// <summary>
    /// Where to land each layer's leader: a point per layer index, taken across the run
    /// through <paramref name="anchor"/>. Null when the view shows the section end-on or
    /// no layer strip is found; the caller then keeps the single point.
    /// </summary>
    public static Dictionary<int, Vec2>? LayerPoints(ViewContext c, Entity e, BuildUp b, Vec2 anchor)
    {
        var frame = c.Frame;
        // Turns the 2D view-space anchor back into a model point through the view frame's origin
        // and axes.
        var inw = frame.Origin + frame.Right * anchor.X + frame.Up * anchor.Y;
        Vec3 across;
        // Runs laid out along a path measure layers across the run. Stacked build-ups, or elements
        // without a start and end, measure layers vertically.
        bool alongRun = e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray && !b.Stack;
        PathCurve curve = default;
        double station = 0;
        if (alongRun)
        {
            curve = PathCurve.Of(e);
            if (curve.Length < 1e-9) return null;
            // The anchor is projected onto the path and clamped, so an anchor beyond either end
            // uses the end station.
            station = System.Math.Clamp(curve.Project(new Vec2(inw.X, inw.Y)), 0, curve.Length);
            var t = curve.TangentAt(station).Perp;
            across = new Vec3(t.X, t.Y, 0);
        }
        else across = Vec3.UnitZ;
        // Projects the across direction onto the view plane. A length under 0.3 means the layers
        // are seen nearly end-on and cannot be told apart.
        var along = new Vec2(Vec3.Dot(across, frame.Right), Vec3.Dot(across, frame.Up));
        if (along.Length < 0.3) return null;
        along = along.Normalized();

        var points = new Dictionary<int, Vec2>();
        // the plan's own layer bands along the run
        if (alongRun && c.Kind == "plan")
        {
            // Each band's point sits at the middle of its From..To offset at the anchor's station,
            // keeping the anchor's height.
            var ledger = LayerSets.BandsOf(c.Model, e.Id);
            if (ledger is { Count: > 0 })
            {
                foreach (var band in ledger)
                {
                    Vec2 m = curve.At(station, (band.From + band.To) / 2);
                    points[band.Index] = c.Map(new Vec3(m.X, m.Y, inw.Z));
                }
                return points;
            }
        }
        // otherwise the section's cut strips along the direction
        var spans = new Dictionary<int, (double A, double B)>();
        foreach (var layer in b.Layers)
        {
            // Matches cut keys equal to "layer:N" or starting with "layer:N:". The required colon
            // stops layer 1 from picking up layer 12's cuts.
            string tag = "layer:" + layer.Index;
            var cuts = c.Drawing.Cuts
                .Where(p => p.Element == e.Id && (p.Key == tag || (p.Key?.StartsWith(tag + ":", System.StringComparison.Ordinal) ?? false)))
                .SelectMany(p => p.Loops);
            // Span parameters are distances from the anchor along the unit direction, so the span
            // midpoint gives the landing point directly.
            if (Nearest(Inside(cuts, anchor, along)) is { } span) spans[layer.Index] = span;
        }
        if (spans.Count == 0) return null;
        foreach (var (layer, span) in spans)
            points[layer] = anchor + along * ((span.A + span.B) / 2);

        // a layer with no strip of its own lands between its neighbours' nearest edges
        foreach (var layer in b.Layers.Where(l => !spans.ContainsKey(l.Index)))
            if (spans.TryGetValue(layer.Index - 1, out var a) && spans.TryGetValue(layer.Index + 1, out var z))
            {
                var mid = new[] { (a.A, z.A), (a.A, z.B), (a.B, z.A), (a.B, z.B) }
                    .MinBy(x => System.Math.Abs(x.Item1 - x.Item2));
                points[layer.Index] = anchor + along * ((mid.Item1 + mid.Item2) / 2);
            }
        return points;
    }

    public static ViewMark Mark(ViewContext c, Entity t, Entity? e, TagType type, TextStyle style,
                                System.Func<Vec2, Vec2>? follow)
    {
        {
            // A template named on the tag itself replaces the tag type's template for this mark.
            string asType = t.Str("template");
            if (!string.IsNullOrEmpty(asType)) type = type with { Template = asType };
        }
        // Applies the optional follow transform to a point only when both the point and the
        // transform exist.
        Vec2? Follow(Vec2? p) => p is { } v && follow != null ? follow(v) : p;

        Vec2? pAt = Follow(Point(t.Attrs["at"]));
        Vec2 at = pAt ?? default;
        // A tag with no element is drawn in a fixed fallback colour instead of the style colour.
        string color = e != null ? style.Color ?? "#000000" : "#c0392b";
        double mm = c.Mm;
        double textH = style.Height * mm;
        var mark = new ViewMark(t.Id);

        BuildUp b = e != null ? BuildUps.Of(c.Model, e, c.Services) : null!;
        // When there is no element or build-up, the content falls back to a single "?" row with no
        // entries, so no per-layer leaders can follow.
        BuildupContent content = (e != null && b != null ? BuildupText.Content(c.Model, e, type, c.Book.Units, c.Services, b) : null)
                              ?? new BuildupContent(new[] { "?" }, System.Array.Empty<BuildupEntry>(),
                                                    System.Array.Empty<string>(), false);
        var lay = BuildupText.Lay(content, style.Height, style.Bold, type.BulletOrDefault, type.WidthOrDefault);

        double angle = Tags.AngleOf(c, t, e);
        var turn = new Turn(at, angle * System.Math.PI / 180);

        // The leader is on unless "leader" is a JSON value that reads as the boolean false.
        bool leader = t.Attrs["leader"] is not JsonValue lv || !lv.TryGetValue<bool>(out var v) || v;

        if (TagLeaders.ShapeOf(t, type) == "elbow")
        {
            Vec2? ix = Follow(Point(t.Attrs["end"]));
            Vec2? landed = ix ?? (e != null ? DefaultEnd(c, e) : null);
            List<(int, Vec2)>? perLayer = null;
            // Pairs each content entry's row index with its layer's landing point; entries whose
            // layer got no point are dropped.
            if (leader && landed is { } end && e != null && b != null && type.LeaderPerLayer
                && content.Entries.Count > 0
                && LayerPoints(c, e, b, end) is { Count: > 0 } q)
                perLayer = content.Entries
                    .Select((x, i) => (i, q.TryGetValue(x.Layer, out var p) ? p : (Vec2?)null))
                    .Where(x => x.Item2.HasValue)
                    .Select(x => (x.Item1, x.Item2!.Value))
                    .ToList();
            var (placed, origin, typeId) = TagLeaders.Buildup(t.Id, lay, type, style, mm, at,
                                                              landed, leader, perLayer, color, turn.Angle);
            placed.Data = Tags.ElbowData(at, origin, typeId, leader, e, landed);
            // Angle data pivots on the placed origin, with a handle distance of half the box
            // height plus 1.5 text heights.
            Tags.AngleData(placed.Data, t, e, c, origin,
                           lay.Height * mm / 2 + 1.5 * textH);
            placed.Data["buildup"] = true;
            placed.Snaps.Add(at);       // the anchor: the part a constraint pins
            return placed;
        }

        // Rows are offsets in millimetres from the anchor: x grows right and y grows downward, so
        // the anchor is the box's top-left corner.
        foreach (var row in lay.Texts)
        {
            mark.Text(turn.Text(new Vec2(at.X + row.X * mm, at.Y - row.Y * mm),
                                row.Text, style, "start", "bottom"), color);
        }
        double x0 = at.X, x1 = at.X + lay.Width * mm;
        double top = at.Y, bot = at.Y - lay.Height * mm;
        // A closed, rotated frame around the text on the PICK layer outlines the tag's extent.
        mark.Polyline((new[] { new Vec2(x0, bot), new Vec2(x1, bot), new Vec2(x1, top), new Vec2(x0, top) })
            .Select(turn.P).ToList(), true, "PICK", 0, color);
        var data = new JsonObject
        {
            ["at"] = J(at),
            ["leader"] = leader,
            ["of"] = e?.Id,
            ["buildup"] = true,
            ["shape"] = "straight"
        };
        Tags.AngleData(data, t, e, c, turn.P(new Vec2(at.X + lay.Width * mm / 2, at.Y - lay.Height * mm / 2)),
                       lay.Height * mm / 2 + 1.5 * textH);

        Vec2? pEnd = Follow(Point(t.Attrs["end"]));
        Vec2? eEnd = pEnd ?? (e != null ? DefaultEnd(c, e) : null);
        Vec2? pElbow = Follow(Point(t.Attrs["elbow"]));
        // Leader end dots have a radius of one fifth of the text height.
        double dot = textH / 5;
        bool perLayerDrawn = false;

        if (leader && eEnd is { } faceEnd && e != null && b != null && type.LeaderPerLayer
            && content.Entries.Count > 0)
        {
            var points = LayerPoints(c, e, b, faceEnd);
            if (points is { Count: > 0 })
            {
                var hits = content.Entries
                    .Select((x, i) => (i, points.TryGetValue(x.Layer, out var p) ? p : (Vec2?)null))
                    .Where(x => x.Item2.HasValue)
                    .ToList();
                if (hits.Count > 0)
                {
                    double legX;
                    int side;
                    // Compares the average landing x, taken in the tag's unrotated frame, with the
                    // box centre. The legs then leave from the side facing the layers, 0.8 text
                    // heights out from the box.
                    if (hits.Average(x => turn.Inv(x.Item2!.Value).X) > (x0 + x1) / 2)
                    {
                        side = 1;
                        legX = x1 + 0.8 * textH;
                    }
                    else
                    {
                        side = -1;
                        legX = x0 - 0.8 * textH;
                    }
                    // one leader per layer: from the entry's row, a short leg out, then to the layer
                    foreach (var (entry, anchor) in hits)
                    {
                        // Each leg starts level with its entry's row middle and runs a further 2.5
                        // mm outward before heading to the layer point.
                        Vec2 q = turn.P(new Vec2(legX, at.Y - lay.EntryMid[entry] * mm));
                        Vec2 bend = q + turn.V(new Vec2(side * 2.5 * mm, 0));
                        mark.Polyline(new[] { q, bend, anchor!.Value }.ToList(), false, "TAG",
                                      Pens.Default.Item4, color);
                        mark.Polyline(ViewMark.Circle(anchor.Value, dot, 8).ToList(), true, "TAG",
                                      Pens.Default.Item2, color);
                        mark.Snaps.Add(anchor.Value);
                    }
                    // Only the face end is recorded; the per-layer points are not stored in the
                    // data.
                    data["end"] = J(faceEnd);
                    perLayerDrawn = true;
                }
            }
        }
        // Used when per-layer leaders are off or found nothing to land on. The start point depends
        // on where the elbow, or else the end, lies: left or right of the box uses that side's
        // middle, and otherwise the top or bottom centre.
        if (!perLayerDrawn && leader && eEnd is { } t2)
        {
            Vec2 tV = turn.Inv(pElbow ?? t2);
            double mid = (bot + top) / 2;
            Vec2 from = turn.P(tV.X < x0
                ? new Vec2(x0 - 0.8 * textH, mid)
                : tV.X > x1
                    ? new Vec2(x1 + 0.8 * textH, mid)
                    : new Vec2((x0 + x1) / 2, tV.Y > top ? top + 0.5 * textH : bot - 0.5 * textH));
            var pts2 = pElbow is { } lp ? new[] { from, lp, t2 } : new[] { from, t2 };
            mark.Polyline(pts2.ToList(), false, "TAG", Pens.Default.Item4, color);
            mark.Polyline(ViewMark.Circle(t2, dot, 8).ToList(), true, "TAG", Pens.Default.Item2, color);
            data["from"] = J(from);
            data["end"] = J(t2);
            if (pElbow is { } k2) data["elbow"] = J(k2);
            mark.Snaps.Add(t2);
        }
        mark.Data = data;
        // The anchor snap is added in every non-elbow case, after any leader end snaps.
        mark.Snaps.Add(at);
        return mark;
    }

    /// <summary>A point from a two-number JSON array; null when it is not one.</summary>
    internal static Vec2? Point(JsonNode? n) =>
        n is JsonArray a && a.Count >= 2 && Json.Number(a[0]) is { } x && Json.Number(a[1]) is { } y
            ? new Vec2(x, y)
            : null;
}

/// <summary>
/// Dimension arrowheads: a tick, a dot, or an open V head.
/// </summary>
public static class DimArrow
{
    public static void Draw(ViewMark mk, DimStyle style, double mm, Vec2 tip, Vec2 inward, Vec2 lean,
                            double lineWeight, string color)
    {
        // Arrow size is given in millimetres and is scaled to drawing units.
        double s = style.ArrowSize * mm;
        switch (style.Arrow)
        {
            case "tick":
                // The tick is a segment of length s centred on the tip, along the diagonal between
                // the inward and lean directions.
                Vec2 leg = (inward + lean).Normalized() * (s / 2d);
                mk.Line(tip - leg, tip + leg, "DIMENSION", style.TickWeightOr(), color);
                break;
            case "dot":
                // The dot is a closed 12-segment circle with a radius of a quarter of the size.
                mk.Polyline(ViewMark.Circle(tip, s / 4d, 12).ToList(), true, "DIMENSION", style.TickWeightOr(), color);
                break;
            // Two lines forming an open V head.
            case "arrow":
                // Each side of the V runs s along the inward direction and spreads 0.3 s to either
                // side along the lean direction; any other arrow style draws nothing.
                mk.Line(tip, tip + inward * s + lean * (s * 0.3), "DIMENSION",
                        lineWeight, color)
                  .Line(tip, tip + inward * s - lean * (s * 0.3), "DIMENSION",
                        lineWeight, color);
                break;
        }
    }
}
