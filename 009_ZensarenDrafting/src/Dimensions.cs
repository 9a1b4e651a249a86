using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

public static class Dimensions {
    /// <summary>What a dimension knows about a drawing, kept beside the drawing (<see
    /// cref="HeldBy"/>): the cut loops and the drawn lines, by element, so resolving an end does
    /// not rescan the drawing each time. The entries belong to the drawing and die with it.</summary>
    private sealed class Held {
        public readonly Dictionary<string, List<(Vec2 A, Vec2 B)>> Edges = [];
        public readonly Dictionary<string, (Vec2 Lo, Vec2 Hi)> Boxes = [];
        /// <summary>Drawn line runs of elements that have no cut loop.</summary>
        public readonly List<(string Element, Vec2 A, Vec2 B)> Lines = [];
        public Held(ViewDrawing d) {
            foreach (var c in d.Cuts)
                foreach (var l in c.Loops)
                    for (var i = 0; i < l.Length; i++)
                        Add(c.Element, l[i], l[(i + 1) % l.Length]);
            // Elements that show a cut loop take their edges only from it; their drawn lines are
            // left out so a wall's hatching or outline lines do not compete with its cut boundary.
            var cutElements = Edges.Keys.ToHashSet();
            foreach (var ln in d.Lines.Concat(d.Outlines ?? []))
                if (ln.Element is { Length: > 0 } el && !cutElements.Contains(el) &&
                    (ln.B - ln.A).Length >= 1e-6) { Add(el, ln.A, ln.B); Lines.Add((el, ln.A, ln.B)); }
        }
        private void Add(string element, Vec2 a, Vec2 b) {
            if (!Edges.TryGetValue(element, out var l)) Edges[element] = l = [];
            l.Add((a, b));
            // A first edge seeds the box with its start point so the min and max below take both
            // ends.
            var box = Boxes.TryGetValue(element, out var o) ? o : (Lo: a, Hi: a);
            Boxes[element] = (new(System.Math.Min(box.Lo.X, System.Math.Min(a.X, b.X)),
                System.Math.Min(box.Lo.Y, System.Math.Min(a.Y, b.Y))),
                new(System.Math.Max(box.Hi.X, System.Math.Max(a.X, b.X)),
                    System.Math.Max(box.Hi.Y, System.Math.Max(a.Y, b.Y))));
        }
    }

    /// <summary>
    /// Keyed weakly on the drawing, so an entry is built once per drawing on first use and goes
    /// when the drawing is collected; a drawing changed after first use keeps its old entry.
    /// </summary>
    private static readonly ConditionalWeakTable<ViewDrawing, Held> HeldBy = [];
    private static Held HeldOf(ViewDrawing d) => HeldBy.GetValue(d, x => new(x));

    private static IEnumerable<(Vec2 A, Vec2 B)> Edges(ViewDrawing d, string element) =>
        HeldOf(d).Edges.TryGetValue(element, out var e) ? e : [];

    /// <summary>The middle of an element's drawn box, or null when the drawing shows nothing of it.</summary>
    private static Vec2? Middle(ViewDrawing d, string element) => HeldOf(d).Boxes.TryGetValue(element, out var r)
        ? (r.Lo + r.Hi) * 0.5
        : null;

    /// <summary>How far a resolved end may lie from its element's drawn edge and still snap onto it.</summary>
    private const double Reach = 0.6;

    /// <summary>How far from parallel an edge may turn and still count as running along an aim.</summary>
    private const double Parallel = 0.01;

    /// <summary>The distance from a point to a segment, and the nearest point on it.</summary>
    private static (double Dist, Vec2 At) Foot(Vec2 p, Vec2 a, Vec2 b) {
        var c = b - a;
        // The 1e-18 floor keeps a zero-length segment from dividing by zero; t then comes out 0
        // and the foot is the segment's start.
        var t = Math.Clamp(Vec2.Dot(p - a, c) / Math.Max(Vec2.Dot(c, c), 1e-18), 0, 1);
        var at = a + c * t;
        return ((p - at).Length, at);
    }

    private static Vec2 P(JsonNode n) => Args.PointOf(n);

    #region the carriers -- What an element is measured against

    /// <summary>Where an element runs: its reference line (start to end) as origin and unit
    /// direction; a placed thing's position and rotation; else a contour's or polyline's first
    /// differing point.</summary>
    public static (Vec2 O, Vec2 U)? Frame(Entity? e) => Frame(e, 2);

    /// <summary>A measure frame as read at frame revision `rev`: from revision 2 a placed thing's
    /// rotation is in degrees, before it in radians, and contours count only from revision 2.</summary>
    public static (Vec2 O, Vec2 U)? Frame(Entity? e, int rev) {
        if (e == null) return null;
        if (e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray) {
            var a = P(e.Attrs["start"]!);
            var b = P(e.Attrs["end"]!);
            return (b - a).Length < 1e-9 ? null : (a, (b - a).Normalized());
        }
        if (e.Attrs["at"] is JsonArray) {
            // Revision 2 and later store rotation in degrees, older records in radians; reading an
            // old record as degrees would turn the frame by a factor of about 57.
            var rad = rev >= 2 ? e.Num("rotation") * Math.PI / 180 : e.Num("rotation");
            return (P(e.Attrs["at"]!), new(Math.Cos(rad), Math.Sin(rad)));
        }
        // Before revision 2 only start/end and placed things had a frame, so contours and
        // polylines must stay frameless there or old local points would reappear somewhere else.
        if (rev < 2) return null;
        foreach (var key in new[] { "contour", "points" })
            if (e.Attrs[key] is JsonArray arr) {
                var pts = arr.OfType<JsonArray>().Select(P).ToList();
                if (pts is { Count: >= 2 })
                    for (var i = 1; i < pts.Count; i++)
                        if ((pts[i] - pts[0]).Length > 1e-6) return (pts[0], (pts[i] - pts[0]).Normalized());
            }
        return null;
    }

    /// <summary>A linear element's length along its reference line; null for elements without
    /// a start and an end.</summary>
    private static double? LengthOf(Entity? e) => e?.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray
        ? (P(e.Attrs["end"]!) - P(e.Attrs["start"]!)).Length
        : null;

    private static Vec2 ToLocal((Vec2 O, Vec2 U) f, Vec2 p) {
        var d = p - f.O;
        return new(Vec2.Dot(d, f.U), Vec2.Dot(d, f.U.Perp));
    }

    private static Vec2 FromLocal((Vec2 O, Vec2 U) f, Vec2 l) => f.O + f.U * l.X + f.U.Perp * l.Y;

    /// <summary>A direction in an element's measure frame's own coordinates — and its converse.
    /// A station's direction is stored the way its point is, so it turns with the element.</summary>
    private static Vec2 DirToLocal((Vec2 O, Vec2 U) f, Vec2 d) => new(Vec2.Dot(d, f.U), Vec2.Dot(d, f.U.Perp));

    private static Vec2 DirFromLocal((Vec2 O, Vec2 U) f, Vec2 l) => f.U * l.X + f.U.Perp * l.Y;

    /// <summary>An edge end restated in the element's current measure frame: an end stored under
    /// an older frame revision has its local point and direction carried over to revision 2.</summary>
    public static DimEndRef? InCurrentFrame(Entity element, DimEndRef r) {
        // Only edge ends stored before frame revision 2 and carrying both a local point and a
        // local direction need carrying over; any other end comes back unchanged.
        if (r.Kind != "edge" || r.FrameRev >= 2 || r.Local is not { } l || r.LocalDir is not { } d) return r;
        // When either the old or the current frame cannot be formed, the end is only stamped as
        // revision 2, leaving its local values as they were.
        if (Frame(element, r.FrameRev) is not { } f || Frame(element) is not { } F) return r with { FrameRev = 2 };
        return r with { Local = ToLocal(F, FromLocal(f, l)), LocalDir = DirToLocal(F, DirFromLocal(f, d)), FrameRev = 2 };
    }
    #endregion

    #region resolving ends -- essence into drawn geometry
    /// <summary>Associate a picked point with a station end: first an authored vertex of the view
    /// (when `viewId` is given), then the nearest cut edge within `tolerance`; in plan also a grid
    /// axis, a drawn line of another element, or a wall's or beam's axis. Null when nothing is
    /// there. `along` breaks a tie in favour of the edge running across it.</summary>
    public static DimEndRef? Associate(IModelView m, string viewKind, ViewDrawing d, Vec2 p, double tolerance,
        Vec2? along = null, string? viewId = null) {
        // A view's authored vertex is looked up first, so a picked draft point wins over a cut
        // edge lying just as near.
        if (viewId != null && HoldOnVertex(m, viewId, p, tolerance) is { } onVertex) return onVertex;
        // The nearest cut boundary inside the window, among every cut element.
        var bestEdge = ((DPolygon Poly, Vec2 A, Vec2 B, double D, double Align)?)null;
        foreach (var c in d.Cuts)
            foreach (var l in c.Loops)
                for (var i = 0; i < l.Length; i++) {
                    var (a, b) = (l[i], l[(i + 1) % l.Length]);
                    if ((b - a).Length < 1e-6) continue;
                    var dist = Foot(p, a, b).Dist;
                    if (dist > tolerance) continue;
                    var align = along is { } al ? Math.Abs(Vec2.Cross((b - a).Normalized(), al)) : 0;
                    // A nearer edge wins by more than 1e-6; within that margin the edge more
                    // across `along` wins, since the cross product's magnitude grows as the edge
                    // turns away from it.
                    if (bestEdge is not { } best || dist < best.D - 1e-6 ||
                        dist <= best.D + 1e-6 && align > best.Align + 1e-9) bestEdge = (c, a, b, dist, align);
                }
        // An edge is taken only when the element's box exists; without it HoldOn could not state
        // the offset and the search goes on to grids and lines.
        if (bestEdge is { } be) {
            if (Middle(d, be.Poly.Element) is not null)
                return HoldOn(m, viewKind, d, be.Poly.Element, p, be.B - be.A);
        }
        // Outside plan only cut edges can hold an end; grids, drawn lines and axes are considered
        // in plan alone.
        if (viewKind != "plan") return null;
        // Grid axes crossed by the picked point.
        foreach (var g in m.OfClass("IfcGrid"))
            foreach (var ax in Grids.Axes(g)) {
                var dst = Foot(p, ax.A, ax.B).Dist;
                if (dst <= tolerance)
                    return new("grid", g.Id, default, default, null, null, ax.Tag, Vec2.Dot(p - ax.A, ax.Dir),
                        Vec2.Dot(ax.B - p, ax.Dir), null, 0);
            }
        // A drawn line of another element; annotations and grids never hold a station here.
        (string Element, Vec2 A, Vec2 B, double D, double Align)? bestLine = null;
        foreach (var (element, a, b) in HeldOf(d).Lines) {
            var dst = Foot(p, a, b).Dist;
            // Annotations and grids are skipped so a dimension never binds to another annotation's
            // line or to a grid's drawn line; grids bind through their axes above instead.
            if (dst > tolerance || m.Get(element) is not { } e || e.Class is "IfcAnnotation" or "IfcGrid") continue;
            var align = along is { } al ? Math.Abs(Vec2.Cross((b - a).Normalized(), al)) : 0;
            if (bestLine is not { } bl || dst < bl.D - 1e-6 ||
                dst <= bl.D + 1e-6 && align > bl.Align + 1e-9) bestLine = (element, a, b, dst, align);
        }
        if (bestLine is { } blf) return HoldOn(m, viewKind, d, blf.Element, p, blf.B - blf.A);
        // A wall's or beam's reference axis.
        foreach (var e in m.Entities.Where(x => x.Class is "IfcWall" or "IfcBeam" && x.Attrs["start"] is JsonArray)) {
            if (Frame(e) is not { } f) continue;
            if (Foot(p, P(e.Attrs["start"]!), P(e.Attrs["end"]!)).Dist <= tolerance)
                return new("axis", e.Id, default, default, null, null, null, Vec2.Dot(p - f.O, f.U),
                    Vec2.Dot(P(e.Attrs["end"]!) - p, f.U), null, 0);
        }
        return null;
    }

    /// <summary>An end's current point: on a grid axis or an element's axis, at an opening, at an
    /// authored vertex, or — for an edge end — its stored point snapped onto the nearest drawn edge
    /// of the element that runs along its aim, within <see cref="Reach"/>. Null when the end does
    /// not hold.</summary>
    public static Vec2? Resolve(IModelView m, string viewKind, ViewDrawing d, DimEndRef r, Vec2? hint = null) {
        switch (r.Kind) {
            case "grid":
                return m.Get(r.Element) is { Class: "IfcGrid" } g &&
                       Grids.Axes(g).FirstOrDefault(x => x.Tag == r.Tag) is { } ax
                    ? OnLine(ax.A, ax.B, r, hint)
                    : null;
            case "axis":
                return m.Get(r.Element) is { } e && Frame(e) is { } f
                    ? OnLine(f.O, P(e.Attrs["end"]!), r, hint)
                    : null;
            case "opening": return OnOpening(m, d, r);
            case "vertex": return VertexOf(m.Get(r.Element), (int)r.S);
        }

        Vec2 at, aim;
        // The frame is read at the end's own stored revision, so ends not yet restated by
        // InCurrentFrame still land correctly.
        if (viewKind == "plan" && r.Local is { } l && r.LocalDir is { } ld &&
            Frame(m.Get(r.Element), r.FrameRev) is { } fr && Middle(d, r.Element) is not null) {
            // In plan the end rides the element's current frame.
            at = FromLocal(fr, l);
            aim = DirFromLocal(fr, ld).Normalized();
            // An end aimed along the element whose length has changed keeps its last point.
            if (Math.Abs(ld.Normalized().Y) < Parallel && r.Len is { } len && hint is { } h &&
                LengthOf(m.Get(r.Element)) is { } cur && Math.Abs(cur - len) > 1e-6)
                at = h;
        } else if (Middle(d, r.Element) is { } mid) {
            at = mid + r.Offset;
            aim = r.Dir;
        } else return null;

        (double Dist, Vec2 At)? snap = null;
        foreach (var (a, b) in Edges(d, r.Element)) {
            var seg = b - a;
            // Only edges running along the aim within Parallel (the sine of the angle, about 0.6°)
            // can catch the end; the foot is taken on the edge's infinite line, so an end past an
            // edge's tip still snaps to that line.
            if (seg.Length < 1e-9 || Math.Abs(Vec2.Cross(seg.Normalized(), aim)) > Parallel) continue;
            var u = seg.Normalized();
            var foot = a + u * Vec2.Dot(at - a, u);
            var dist = (at - foot).Length;
            // Beyond Reach no edge holds the end and it resolves to null, which Points reports as
            // stale.
            if (dist <= Reach && (snap is not { } s || dist < s.Dist))
                snap = (dist, foot);
        }

        return snap?.At;
    }

    /// <summary>An IfcAnnotation DRAFT's authored vertices, as its shape reads them
    /// (<see cref="Drafts.ShapeOf"/>): a line's two ends or a polyline's points.</summary>
    private static IReadOnlyList<Vec2>? VerticesOf(Entity? e) =>
        e is { Class: "IfcAnnotation", PredefinedType: "DRAFT" } && Drafts.ShapeOf(e) is { } s
            ? s is Line l ? new[] { l.A, l.B } : s is Polyline pl ? pl.Pts : null
            : null;

    /// <summary>One authored vertex; null when the index is past the shape's count.</summary>
    private static Vec2? VertexOf(Entity? e, int index) =>
        VerticesOf(e) is { } v && index >= 0 && index < v.Count ? v[index] : null;

    /// <summary>The nearest authored vertex of the view's drafts within tolerance, else null.</summary>
    public static DimEndRef? HoldOnVertex(IModelView m, string viewId, Vec2 p, double tolerance) {
        (string Element, int Index, double Dist)? best = null;
        foreach (var e in m.OfClass("IfcAnnotation")) {
            if (e.PredefinedType != "DRAFT" || e.Str("viewId") != viewId) continue;
            if (VerticesOf(e) is not { } v) continue;
            for (var i = 0; i < v.Count; i++) {
                var d = (v[i] - p).Length;
                // A later vertex replaces the best only when nearer by more than 1e-9, so among
                // equal distances the first found holds.
                if (d <= tolerance && (best is not { } b || d < b.Dist - 1e-9))
                    best = (e.Id, i, d);
            }
        }

        return best is { } r ? new("vertex", r.Element, default, default, null, null, null, r.Index, null, null, 0) : null;
    }

    /// <summary>The host of an element: the host of the opening it fills, else the element its
    /// own void cuts; null when nothing hosts it.</summary>
    public static Entity? HostOf(IModelView m, string id) {
        var filler = m.RelatingOf(id, "IfcRelFillsElement");
        // A filling element is hosted through the opening it fills; an element with no fill
        // relation is asked directly for what its void cuts.
        return filler != null ? m.RelatingOf(filler.Id, "IfcRelVoidsElement") : m.RelatingOf(id, "IfcRelVoidsElement");
    }

    /// <summary>The wall opening an id names: the element itself when it carries an `along`,
    /// else the opening it fills.</summary>
    private static Entity? OpeningOf(IModelView m, string id) => m.Get(id) is { } o
        ? o.NumOrNull("along") == null ? m.RelatingOf(id, Kinds_RelFills) : o
        : null;

    private const string Kinds_RelFills = "IfcRelFillsElement";

    /// <summary>An opening end: the point local to the opening's place on its host's axis,
    /// optionally with a jamb direction in the host's frame.</summary>
    public static DimEndRef? HoldOnOpening(IModelView m, string openingId, Vec2 p, Vec2? jamb = null) {
        if (OpeningOf(m, openingId) is not { } o || HostOf(m, o.Id) is not { } h || Frame(h) is not { } f)
            return null;
        // The local point is measured from the opening's place on the host axis, so it follows the
        // opening as `along` changes.
        var local = ToLocal((f.O + f.U * o.Num("along"), f.U), p);
        return new("opening", o.Id, default, default, local, jamb is { } j ? DirToLocal(f, j.Normalized()) : null,
            null, 0, null, null, 0);
    }

    /// <summary>An opening end's current point: the local point at the opening's place, pulled
    /// onto the nearest host edge running along the jamb within 0.15.</summary>
    private static Vec2? OnOpening(IModelView m, ViewDrawing d, DimEndRef r) {
        if (OpeningOf(m, r.Element) is not { } o || HostOf(m, o.Id) is not { } h || Frame(h) is not { } f ||
            r.Local is not { } l) return null;
        var p = FromLocal((f.O + f.U * o.Num("along"), f.U), l);
        if (r.LocalDir is not { } dl) return p;
        var aim = DirFromLocal(f, dl).Normalized();
        (double Dist, Vec2 At)? snap = null;
        foreach (var (a, b) in Edges(d, h.Id)) {
            var e = b - a;
            if (e.Length < 1e-9 || Math.Abs(Vec2.Cross(e.Normalized(), aim)) > Parallel) continue;
            var at = a + e.Normalized() * Vec2.Dot(p - a, e.Normalized());
            var dist = (p - at).Length;
            // The pull onto a host edge reaches only 0.15; past it the unsnapped local point is
            // returned rather than null, so an opening end stays resolved while its opening
            // exists.
            if (dist <= 0.15 && (snap is not { } s || dist < s.Dist))
                snap = (dist, at);
        }

        return snap?.At ?? p;
    }

    /// <summary>An element edge end: its offset from the element's drawn middle and its
    /// direction; in plan also its point and direction in the element's frame and the element's
    /// length. Null when the drawing does not show the element.</summary>
    public static DimEndRef? HoldOn(IModelView m, string viewKind, ViewDrawing d, string element, Vec2 p, Vec2 dir) {
        if (Middle(d, element) is not { } o) return null;
        dir = dir.Normalized();
        // Only in plan and with a frame does the end store local values and the element's length
        // at revision 2; otherwise it holds by its offset from the drawn middle alone.
        return viewKind == "plan" && Frame(m.Get(element)) is { } f
            ? new("edge", element, p - o, dir, ToLocal(f, p), DirToLocal(f, dir), null, 0, null,
                LengthOf(m.Get(element)), 2)
            : new("edge", element, p - o, dir, null, null, null, 0, null, null, 0);
    }

    /// <summary>An element axis end: the distance from the axis start and to its end. Null when
    /// the model has no such element or it has no frame.</summary>
    public static DimEndRef? HoldOnAxis(IModelView m, string element, Vec2 p) {
        if (m.Get(element) is not { } e || Frame(e) is not { } f) return null;
        return new("axis", e.Id, default, default, null, null, null, Vec2.Dot(p - f.O, f.U),
            Vec2.Dot(P(e.Attrs["end"]!) - p, f.U), null, 0);
    }

    /// <summary>A grid end: the axis tag and the distances from its start and to its end.</summary>
    public static DimEndRef HoldOnGrid(string gridId, Axis ax, Vec2 p) => new("grid", gridId, default,
        default, null, null, ax.Tag, Vec2.Dot(p - ax.A, ax.Dir), Vec2.Dot(ax.B - p, ax.Dir), null, 0);

    /// <summary>An end's current point on its reference line: at its stored distance, or the hint
    /// projected onto the line when the line's length has changed since (or for a grid without
    /// a stored far distance).</summary>
    private static Vec2 OnLine(Vec2 a, Vec2 b, DimEndRef r, Vec2? hint) {
        var u = (b - a).Length > 1e-9 ? (b - a).Normalized() : new(1, 0);
        var stake = a + u * r.S;
        var snap = hint is { } h ? a + u * Vec2.Dot(h - a, u) : stake;
        // The stored distance stands only while the line's length still equals S plus S2 within
        // 1e-6; once the line has been lengthened or shortened the hint is projected instead. A
        // grid end without S2 always follows the hint, any other end without S2 keeps its stored
        // distance. Example: an axis stored at S = 2, S2 = 3 on a line now 6 long returns the
        // hint's foot, not the point 2 from the start.
        return r.S2 is { } s2 ? (b - a).Length is var len && Math.Abs(len - (r.S + s2)) < 1e-6 ? stake : snap : r.Kind == "grid" ? snap : stake;
    }

    #endregion

    #region IfcAnnotation DIMENSION — stored form

    /// <summary>An annotation DIMENSION's STATIONS, in order: a chain's `pts` plus parallel
    /// `refs` (null entries = free points), or the legacy pair a/b with refA/refB. Segment i runs
    /// station i to i+1.</summary>
    public static List<(Vec2 P, DimEndRef? R)> Stations(Entity dim) => Stations(dim.Attrs);

    /// <summary>The same, read from a record's attrs.</summary>
    public static List<(Vec2 P, DimEndRef? R)> Stations(JsonObject attrs) {
        var s = new List<(Vec2, DimEndRef?)>();
        if (attrs["pts"] is JsonArray pa) {
            var ra = attrs["refs"] as JsonArray;
            for (var i = 0; i < pa.Count; i++)
                s.Add((P(pa[i]!), ra != null && i < ra.Count ? DimEndRef.From(ra[i]) : null));
        } else {
            s.Add((P(attrs["a"]!), DimEndRef.From(attrs["refA"])));
            s.Add((P(attrs["b"]!), DimEndRef.From(attrs["refB"])));
        }

        return s;
    }

    /// <summary>The per-segment text overrides, aligned to <see cref="Stations"/>'s segments —
    /// the `texts` array's entries, a null entry the generated default.</summary>
    public static List<string?> TextsOf(JsonObject attrs, int segments) {
        var t = new List<string?>();
        var ta = attrs["texts"] as JsonArray;
        for (var i = 0; i < segments; i++)
            t.Add(ta != null && i < ta.Count && ta[i] is JsonValue jv && jv.TryGetValue<string>(out var x) && x.Length > 0
                ? x
                : null);
        // The singular `text` tag is the single-segment spelling:
        if (ta == null && segments == 1 && (string?)attrs["text"] is { Length: > 0 } one) t[0] = one;
        return t;
    }

    /// <summary>Write the stations as `pts`/`refs`, dropping the legacy keys; texts, when given,
    /// go to `text` for a single segment, else to `texts` when any is set.</summary>
    public static void Write(JsonObject attrs, IReadOnlyList<(Vec2 P, DimEndRef? R)> stations,
        IReadOnlyList<string?>? texts = null) {
        // Legacy keys are always removed, so a record once written reads only through `pts`.
        foreach (var key in new[] { "a", "b", "refA", "refB", "chain", "chainIx" }) attrs.Remove(key);
        attrs["pts"] = new JsonArray([.. stations.Select(x => (JsonNode)J(x.P))]);
        // With no bound station `refs` is dropped altogether, matching how Stations reads a
        // missing array as all free.
        if (stations.Any(x => x.R != null))
            attrs["refs"] = new JsonArray([.. stations.Select(x => (JsonNode?)x.R?.ToJson())]);
        else attrs.Remove("refs");
        if (texts == null) return;
        if (texts.Count == 1) {
            attrs.Remove("texts");
            if (texts[0] is { } one) attrs["text"] = one;
            else attrs.Remove("text");
        } else {
            attrs.Remove("text");
            if (texts.Any(t => t != null))
                attrs["texts"] = new JsonArray([.. texts.Select(t => (JsonNode?)(t != null ? JsonValue.Create(t) : null))]);
            else attrs.Remove("texts");
        }
    }

    /// <summary>Per-segment moved positions (null = at its arithmetic spot), from the record.</summary>
    public static List<Vec2?> OffsetsOf(JsonObject attrs, int segments) {
        var at = attrs["textAt"] as JsonArray;
        return Enumerable.Range(0, segments)
            .Select(i => at is { } a && i < a.Count && a[i] is JsonArray v && v.Count >= 2 ? (Vec2?)P(v) : null)
            .ToList();
    }

    /// <summary>Per-segment moved positions back out; removed when none is off its spot.</summary>
    public static void WriteOffsets(JsonObject attrs, IReadOnlyList<Vec2?> offsets)
    {
        // Offsets within 1e-9 of zero count as unmoved, and the coordinates are rounded to 6
        // places before storing.
        if (offsets.Any(o => o is { Length: > 1e-9 }))
            attrs["textAt"] = new JsonArray([.. offsets.Select(o => (JsonNode?)(o is { Length: > 1e-9 } v ? new JsonArray(Math.Round(v.X, 6), Math.Round(v.Y, 6)) : null))]);
        else attrs.Remove("textAt");
    }

    private static JsonArray J(Vec2 p) => new(p.X, p.Y);

    /// <summary>Whether an element is a linear dimension: an IfcAnnotation DIMENSION of none of
    /// the other dimension kinds.</summary>
    public static bool IsLinear(Entity e) =>
        e is { Class: "IfcAnnotation", PredefinedType: "DIMENSION" } && !DimensionKinds.IsKind(e);

    /// <summary>The stations' points: bound ends resolved against the current model and drawing.
    /// When a bound end does not hold, its recorded point stands and the result reports
    /// `stale`.</summary>
    public static (List<Vec2> pts, bool stale) Points(IModelView m, string viewKind, Entity dim, ViewDrawing d)
    {
        var stale = false;
        var pts = new List<Vec2>();
        foreach (var (stationAt, r) in Stations(dim))
        {
            var p = stationAt;
            if (r != null)
            {
                if (Resolve(m, viewKind, d, r, hint: p) is { } a) p = a;
                else stale = true;
            }

            pts.Add(p);
        }

        return (pts, stale);
    }

    /// <summary>The first and last station's points.</summary>
    public static (Vec2 A, Vec2 B, bool Stale) Ends(IModelView m, string viewKind, Entity dim, ViewDrawing d) {
        var (pts, stale) = Points(m, viewKind, dim, d);
        // Assumes at least one station; a record with an empty `pts` would fail here.
        return (pts[0], pts[^1], stale);
    }

    /// <summary>A dimension's measuring direction: its stored `dir` when set, else the direction
    /// between the ends; null when both are degenerate.</summary>
    public static Vec2? Along(Entity dim, Vec2 a, Vec2 b) => Along(dim.Attrs, a, b);

    /// <summary>The same, from the record itself.</summary>
    public static Vec2? Along(JsonObject attrs, Vec2 a, Vec2 b) {
        if (attrs["dir"] is JsonArray) {
            var stored = P(attrs["dir"]!);
            if (stored.Length > 1e-9) return stored.Normalized();
        }

        return (b - a).Length >= 1e-9 ? (b - a).Normalized() : null;
    }

    /// <summary>The measuring direction of a chain, from its first and last points.</summary>
    public static Vec2? Along(Entity dim, IReadOnlyList<Vec2> pts) => Along(dim.Attrs, pts[0], pts[^1]);

    /// <summary>The measured value: distance between the ends along the direction
    /// (missing direction: degenerate ends measure 0).</summary>
    public static double Value(Entity dim, Vec2 a, Vec2 b) => Along(dim, a, b) is { } u ? Math.Abs(Vec2.Dot(b - a, u)) : 0;

    /// <summary>Each segment's value in order — projected distances along the measure direction
    /// (0 throughout when there is no direction).</summary>
    public static List<double> Values(Entity dim, IReadOnlyList<Vec2> pts) {
        // Without a direction every segment reads 0, giving one value per segment so callers may
        // index by segment.
        if (Along(dim, pts) is not { } u) return [.. Enumerable.Repeat(0.0, pts.Count - 1)];
        return [.. Enumerable.Range(0, pts.Count - 1)
            .Select(i => Math.Abs(Vec2.Dot(pts[i + 1] - pts[i], u)))];
    }
    #endregion

    #region linear dimension — layout
    /// <summary>Where a linear dimension's pieces draw, from its stations (<see cref="Points"/>):
    /// the measure direction, its normal, the stations projected onto the dimension line through
    /// `at`, and each station's signed offset to that line.</summary>
    public sealed record Layout(Vec2 U, Vec2 N, List<Vec2> Line, List<double> Off);

    public static Layout? Lay(Entity dim, IReadOnlyList<Vec2> pts)
    {
        if (Along(dim, pts) is not { } u) return null;
        var n = u.Perp;
        var at = P(dim.Attrs["at"]!);
        // Each offset is the signed distance from a station to the line through `at` along the
        // normal, so adding normal times offset puts the station on that line.
        var off = pts.Select(p => Vec2.Dot(at - p, n)).ToList();
        var line = pts.Select((p, i) => p + n * off[i]).ToList();
        return new(u, n, line, off);
    }

    /// <summary>The segment whose dimension line passes nearest a picked point.</summary>
    public static int SegmentAt(Layout lay, Vec2 at)
    {
        var best = double.PositiveInfinity;
        var ix = 0;
        for (var i = 0; i + 1 < lay.Line.Count; i++)
            if (Foot(at, lay.Line[i], lay.Line[i + 1]).Dist is var d && d < best) (best, ix) = (d, i);

        return ix;
    }
    #endregion

    #region linear dimension — marks
    /// <summary>The view's linear dimensions as marks: every dimension's world goes into one
    /// shared text room first, then each is drawn against it; a dimension whose end did not hold
    /// draws as an orphan.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c) {
        // Wall openings resolve once per regeneration, shared by every dimension.
        List<WallOpening>? openings = null;
        var linear = new List<(Entity E, List<Vec2> Pts, bool Stale, Layout Lay)>();
        foreach (var x in c.Model.OfClass("IfcAnnotation")
                     .Where(x => x.PredefinedType == "DIMENSION" && x.Str("viewId") == c.View.Id &&
                                 !DimensionKinds.IsKind(x)))
        {
            var (pts, stale) = Points(c.Model, c.Kind, x, c.Drawing);
            if (pts.Count >= 2 && Lay(x, pts) is { } lay)
                linear.Add((x, pts, stale, lay));
        }

        // Every dimension's obstacles go into one room before any is drawn, so a text placed for
        // one dimension avoids the lines and texts of those drawn after it.
        var room = new TextRoom();
        foreach (var (e, pts, _, lay) in linear)
            Obstacles(c, e.Id, pts, lay, ParamsOf(e), TextsOf(e.Attrs, pts.Count - 1),
                OffsetsOf(e.Attrs, pts.Count - 1), room, ref openings);

        foreach (var (e, pts, stale, lay) in linear)
            if (Draw(c, e.Id, pts, lay, ParamsOf(e), TextsOf(e.Attrs, pts.Count - 1),
                    OffsetsOf(e.Attrs, pts.Count - 1), stale, ref openings, room) is { } mark)
                yield return mark;
    }
    #endregion

    #region linear dimension — segments
    /// <summary>A segment's reading: the text, the angle that keeps it readable, the up and
    /// along directions, the segment's middle, the arithmetic text spot and baseline, and the
    /// opening-height rows with their distance below the line.</summary>
    private sealed record SegValue(string Text, double Readable, Vec2 Up, Vec2 Su, Vec2 Mid, Vec2 At, string Baseline,
        List<string>? Rows, double RowsTop);

    /// <summary>Each segment's reading (null for a segment of no length along the measure).
    /// Wall openings are resolved once per regeneration (`openings`) and matched to the segments
    /// that span them.</summary>
    private static List<SegValue?> SegValues(ViewContext c, IReadOnlyList<Vec2> pts, Layout lay, DimStyle style,
        TextStyle text, IReadOnlyList<string?> texts, ref List<WallOpening>? openings)
    {
        var (u, n, line, off) = lay;
        var mm = c.Mm;
        var sv = new List<SegValue?>();
        for (var i = 0; i + 1 < pts.Count; i++)
        {
            // A segment with no length along the measure gets no reading; its null keeps the list
            // aligned with segment indices.
            if (Math.Abs(Vec2.Dot(line[i + 1] - line[i], u)) < 1e-6)
                { sv.Add(null); continue; }

            var (pA, pB) = (line[i], line[i + 1]);
            // `side` runs from the segment's first station to its second, so arrows at both ends
            // point outward from the segment's inside.
            var side = Vec2.Dot(pB - pA, u) >= 0 ? u : -u;
            var value = texts[i] ?? Standards.FormatDimension(Math.Abs(Vec2.Dot(pB - pA, u)), style.Unit, style.Precision, style.SuppressesZeros);
            // The angle is negated into and out of ReadableDeg, which works on the opposite sign
            // convention.
            var readable = -Standards.ReadableDeg(-(Math.Atan2(side.Y, side.X) * 180 / Math.PI));
            var up = new Vec2(-Math.Sin(readable * Math.PI / 180), Math.Cos(readable * Math.PI / 180));
            var mid = (pA + pB) * 0.5;
            // The arithmetic spot: centered on the line, below it, or above it.
            var (at, baseline) = style.Placement switch {
                "centered" => (mid, "middle"),
                "below" => (mid - up * (style.TextGap * mm + text.Height * mm), "bottom"),
                _ => (mid + up * (style.TextGap * mm), "bottom")
            };
            List<string>? rows = null;
            var rowsTop = 0.0;
            // Opening heights show only on segments without a text override; openings are resolved
            // on first need and shared through `openings`.
            if (style.OpeningHeight != "off" && texts[i] == null &&
                OpeningHeights.Spanned(c, openings ??= OpeningHeights.Of(c), pts[i], pts[i + 1], u) is { } sp) {
                var gap = text.Height * mm;
                rowsTop = style.Placement switch {
                    "centered" => gap * 0.5 + style.TextGap * mm,
                    "below" => style.TextGap * mm + gap * 1.4,
                    _ => style.TextGap * mm
                };
                rows = OpeningHeights.Rows(style.OpeningHeight, sp, style.Unit, style.Precision,
                    style.SuppressesZeros, style.OpeningText);
            }

            sv.Add(new(value, readable, up, side, mid, at, baseline, rows, rowsTop));
        }

        return sv;
    }

    /// <summary>The segments' texts for placement (<see cref="DimensionTextPlacement"/>): each
    /// text's middle, width and height, whether it fits its segment and whether it was moved.</summary>
    private static List<DimensionTextPlacement.Seg> Segs(IReadOnlyList<SegValue?> sv, Layout lay, TextStyle text,
        IReadOnlyList<Vec2?> moved, double mm)
    {
        var gap = text.Height * mm;
        var segs = new List<DimensionTextPlacement.Seg>();
        for (var i = 0; i < sv.Count; i++)
        {
            if (sv[i] is not { } v) continue;
            var b = new Vec2(v.Up.Y, -v.Up.X);
            var w = BuildupText.Measure(v.Text, text.Height, text.Bold) * mm;
            var len = (lay.Line[i + 1] - lay.Line[i]).Length;
            // A bottom-baseline text's middle sits half a text height above its spot.
            var mid = v.Baseline == "middle" ? v.At : v.At + v.Up * (gap / 2);
            segs.Add(new(i, v.Mid, len, b, v.Up, mid, w, gap, DimensionTextPlacement.Fits(w, len, mm), moved[i] != null));
        }

        return segs;
    }

    /// <summary>A segment's opening-height row boxes, each row its own cell, stacked below the
    /// line and shifted by `by`.</summary>
    private static IEnumerable<TextRoom.Box> RowBoxes(string owner, SegValue v, TextStyle text, double mm, Vec2 by)
    {
        if (v.Rows == null) yield break;
        var gap = text.Height * mm;
        var b = new Vec2(v.Up.Y, -v.Up.X);
        for (var k = 0; k < v.Rows.Count; k++)
            yield return new(owner, TextRoom.Kind.Text,
                v.Mid - v.Up * (v.RowsTop + gap + k * gap * 1.4) + by + v.Up * (gap / 2), b, v.Up,
                BuildupText.Measure(v.Rows[k], text.Height, text.Bold) * mm / 2, gap / 2);
    }

    /// <summary>Where a leader from the segment's middle meets a moved text and its rows.</summary>
    private static Vec2? LeaderEnd(string owner, SegValue v, string value, Vec2 at, TextStyle text, double mm, Vec2 by)
    {
        var gap = text.Height * mm;
        var b = new Vec2(v.Up.Y, -v.Up.X);
        var mid = v.Baseline == "middle" ? at : at + v.Up * (gap / 2);
        return DimensionTextPlacement.LeaderEnd(
        [
            new(owner, TextRoom.Kind.Text, mid, b, v.Up,
                BuildupText.Measure(value, text.Height, text.Bold) * mm / 2, gap / 2),
            .. RowBoxes(owner, v, text, mm, by)
        ], v.Mid, 0.5 * mm);
    }

    /// <summary>What a dimension adds to the text room (<see cref="TextRoom"/>): its dimension
    /// line, its extension lines, the texts that fit or were moved (or all when texts are not
    /// placed), and its opening-height rows.</summary>
    public static void Obstacles(ViewContext c, string owner, IReadOnlyList<Vec2> pts, Layout lay,
        JsonObject styleParams, IReadOnlyList<string?>? texts, IReadOnlyList<Vec2?>? moved, TextRoom room,
        ref List<WallOpening>? openings)
    {
        var (u, n, line, off) = lay;
        if (texts == null)
            texts = Enumerable.Repeat<string?>(null, pts.Count - 1).ToList();
        if (moved == null)
            moved = Enumerable.Repeat<Vec2?>(null, pts.Count - 1).ToList();
        var style = Standards.ResolveDim(c.Book, styleParams);
        var text = Standards.ResolveText(c.Book, styleParams);
        var mm = c.Mm;
        var at = line.Select(q => Vec2.Dot(q - line[0], u)).ToList();
        room.Boxes.Add(TextRoom.Box.Segment(owner, TextRoom.Kind.Line, line[0] + u * at.Min(), line[0] + u * at.Max()));
        for (var i = 0; i < pts.Count; i++)
        {
            if (style.SuppressesExtension(i, pts.Count)) continue;
            var dir = off[i] >= 0 ? 1 : -1;
            if (style.Extension(pts[i], line[i], n * dir, Math.Abs(off[i]), mm) is { } e)
                room.Boxes.Add(TextRoom.Box.Segment(owner, TextRoom.Kind.Extension, e.Item1, e.Item2));
        }

        var sv = SegValues(c, pts, lay, style, text, texts, ref openings);
        foreach (var sg in Segs(sv, lay, text, moved, mm))
        {
            // A text that neither fits nor was moved is left out of the room while texts are
            // placed, since its spot will be chosen against the room; its rows still go in.
            if (sg.Fits || sg.Moved || !style.PlacesTexts)
                room.Boxes.Add(DimensionTextPlacement.Box(owner, sg, moved[sg.Index].GetValueOrDefault()));
            room.Boxes.AddRange(RowBoxes(owner, sv[sg.Index]!, text, mm, moved[sg.Index].GetValueOrDefault()));
        }
    }

    /// <summary>One linear dimension's mark: dimension line, extension lines, arrows, texts
    /// (moved ones with a leader when they leave their segment, placed ones relocated in the text
    /// room) and opening-height rows. `texts` carries per-segment overrides and `moved`
    /// per-segment manual offsets; an orphan draws in its warning colour. Null when no segment
    /// measures anything.</summary>
    public static ViewMark? Draw(ViewContext c, string owner, IReadOnlyList<Vec2> pts, Layout lay, JsonObject styleParams,
        IReadOnlyList<string?>? texts, IReadOnlyList<Vec2?>? moved, bool orphan,
        ref List<WallOpening>? openings, TextRoom? room = null)
    {
        var (u, n, line, off) = lay;
        var extAt = Enumerable.Range(0, pts.Count - 1).Select(i => Math.Abs(Vec2.Dot(line[i + 1] - line[i], u))).ToList();
        // A dimension whose segments all measure less than 1e-6 draws nothing and yields no mark.
        if (extAt.All(v => v < 1e-6)) return null;
        if (texts == null)
            texts = Enumerable.Repeat<string?>(null, pts.Count - 1).ToList();
        if (moved == null)
            moved = Enumerable.Repeat<Vec2?>(null, pts.Count - 1).ToList();
        var style = Standards.ResolveDim(c.Book, styleParams);
        var text = Standards.ResolveText(c.Book, styleParams);
        var placed = new JsonArray();
        var color = orphan ? "#c0392b" : style.Color ?? "#000000";
        var dimColor = orphan ? color : style.DimLineColor ?? color;
        var auxColor = orphan ? color : style.ExtColor ?? color;
        var textColor = orphan ? color : Standards.DimTextColor(styleParams, style, text) ?? color;
        var width = style.DimLineWeightOr(Pens.Default.Item4);
        var weight = style.ExtWeightOr(Pens.Default.Item4);
        double[]? baseDash = Standards.DashOf(c.Book, style.DimLineType);
        double[]? extDash = Standards.DashOf(c.Book, style.ExtLineType);
        var mm = c.Mm;

        var map = new ViewMark(owner);
        var span = line.Select(q => Vec2.Dot(q - line[0], u)).ToList();
        map.Line(line[0] + u * span.Min(), line[0] + u * span.Max(), "DIMENSION", width, dimColor, baseDash);
        for (var i = 0; i < pts.Count; i++)
        {
            var (p0, l0) = (pts[i], line[i]);
            var dir = off[i] >= 0 ? 1 : -1;
            if (!style.SuppressesExtension(i, pts.Count) && style.Extension(p0, l0, n * dir, Math.Abs(off[i]), mm) is { } ext)
                map.Line(ext.Item1, ext.Item2, "DIMENSION", weight, auxColor, extDash);

            if (style.Arrow != "arrow") DimArrow.Draw(map, style, mm, l0, u, n, width, dimColor);
        }

        var sv = SegValues(c, pts, lay, style, text, texts, ref openings);
        var rows = new Dictionary<int, Vec2>();
        var segs = style.PlacesTexts ? Segs(sv, lay, text, moved, mm) : new List<DimensionTextPlacement.Seg>();
        // Texts that neither fit nor were moved are placed against the room of every drawn thing.
        if (segs.Any(x => !x.Fits && !x.Moved))
        {
            // Without a shared room the dimension builds its own, holding only its own pieces.
            if (room == null)
            {
                room = new();
                Obstacles(c, owner, pts, lay, styleParams, texts, moved, room, ref openings);
            }

            rows = DimensionTextPlacement.Place(owner, segs, room, style.Placement, style.TextGap * mm, mm);
        }
        var autoEnd = new JsonArray();
        for (var i = 0; i + 1 < pts.Count; i++)
        {
            // Null entries keep `placed` and `textAuto` aligned with segment indices.
            if (extAt[i] < 1e-6 || sv[i] is not { } v) { placed.Add(null); autoEnd.Add(null); continue; }
            var (pA, pB) = (line[i], line[i + 1]);
            if (style.Arrow == "arrow")
                foreach (var (end, norm) in new[] { (pA, v.Su), (pB, -v.Su) })
                    DimArrow.Draw(map, style, mm, end, norm, n, width, dimColor);

            var (at, value) = (v.At, v.Text);
            if (moved[i] is { } mv)
            {
                at += mv;
                var gap = text.Height * mm;
                var rowDist = Vec2.Dot(mv, v.Up);
                var alongDist = Math.Abs(Vec2.Dot(mv, v.Su)) - (pB - pA).Length / 2;
                // A moved text keeps no leader while it sits over its own segment.
                if (rowDist < -gap * 0.5 || rowDist > gap * 1.5 || alongDist > 0)
                    if (LeaderEnd(owner, v, value, at, text, mm, mv) is { } arrive)
                        map.Line(v.Mid, arrive, "DIMENSION", Pens.Default.Item4, color, null);
            }
            else if (rows.TryGetValue(i, out var shift))
            {
                at += shift;
                // A text shifted no further than the leader distance owes no leader.
                if (shift.Length > style.TextLeader.GetValueOrDefault(5) * mm + 1e-9)
                {
                    var sg = segs.First(x => x.Index == i);
                    if (DimensionTextPlacement.LeaderEnd([DimensionTextPlacement.Box(owner, sg, shift)], v.Mid, 0.5 * mm) is { } arrive)
                        map.Line(v.Mid, arrive, "DIMENSION", Pens.Default.Item4, color, null);
                }
            }

            map.Text(new(at, value, text.Height, v.Readable, "middle", v.Baseline, text.Bold, text.Font, text.Italic), textColor);
            placed.Add(J(at));
            autoEnd.Add(rows.TryGetValue(i, out var auto) ? J(auto) : null);
            // The opening-height rows below the segment's line.
            if (v.Rows != null)
                for (var k = 0; k < v.Rows.Count; k++)
                    map.Text(new(v.Mid - v.Up * (v.RowsTop + text.Height * mm + k * text.Height * mm * 1.4) + moved[i].GetValueOrDefault(),
                        v.Rows[k], text.Height, v.Readable, "middle", "bottom", text.Bold, text.Font, text.Italic), textColor);
        }

        map.Snaps.AddRange(line);
        map.Data = new() { ["points"] = new JsonArray(pts.Select(p => (JsonNode?)J(p)).ToArray()),
                           ["line"] = new JsonArray(line.Select(p => (JsonNode?)J(p)).ToArray()),
                           ["texts"] = placed };
        // `textAuto` is written only when some text was placed automatically.
        if (rows.Count > 0) map.Data["textAuto"] = autoEnd;
        return map;
    }

    /// <summary>A dimension's style parameters from its record: the named text and dimension
    /// styles, the `overrides` as `o.` keys, a text height and a valid extension suppression.</summary>
    public static JsonObject ParamsOf(Entity e)
    {
        var p = new JsonObject();
        foreach (var key in new[] { "textStyle", "dimStyle" })
            if (e.Str(key) is { } name)
                p[key] = name;

        if (e.Attrs["overrides"] is JsonObject o)
            foreach (var (k, v) in o)
                p["o." + k] = v?.DeepClone();

        if (e.NumOrNull("textHeight") is { } h) p["o.height"] = h;
        // An extension suppression is passed on only when it is one of the standard choices.
        if (e.Str("extSuppress") is { } xs && Standards.ExtSuppressChoices.Contains(xs)) p["o.extSuppress"] = xs;
        return p;
    }
    #endregion

    #region IfcAnnotation DIMENSION — driving

    /// <summary>The stable key of a reference (host element, grid axis, or authored vertex).</summary>
    private static string Key(DimEndRef r) => r.Kind switch {
        "grid" => $"{r.Element}:{r.Tag}",
        "vertex" => $"{r.Element}#{(int)r.S}",
        _ => r.Element
    };

    /// <summary>Drive a segment of a dimension to a target measure: the elements bound at the
    /// stations past the segment (or, when its far end is free, the one at its near end) move
    /// along the measure direction, and the record's stations move with them.</summary>
    public static void Drive(Zensaren.Platform.ICommandContext ctx, Entity dim, ViewDrawing d, string viewKind, double value,
        int segment = 0)
    {
        var m = ctx.Model;
        var pts0 = Stations(dim);
        // Segment i needs stations i and i+1, so the index must lie below the station count less
        // one.
        if (segment < 0 || segment + 1 >= pts0.Count)
            throw new CommandException("The dimension has no such segment.");

        var (pts, stale) = Points(m, viewKind, dim, d);
        // A stale end resolved to its recorded point, so driving from it would move elements by a
        // wrong amount.
        if (stale) throw new CommandException("The dimension lost its element: free it first.");
        if (Along(dim, pts) is not { } u) throw new CommandException("The dimension measures nothing.");
        var cur = Vec2.Dot(pts[segment + 1] - pts[segment], u);
        var delta = value - Math.Abs(cur);
        if (Math.Abs(delta) < 1e-9) return;
        // The step points the way the segment runs from its near station to its far one, so adding
        // delta lengthens it whatever its sign; a zero-length segment takes +u so the step is
        // never the zero vector.
        var step = u * Math.Sign(cur == 0 ? 1 : cur);
        var (a, b) = (pts0[segment].R, pts0[segment + 1].R);
        var moves = new List<DimEndRef>();
        var push = step * delta;
        if (b != null)
        {
            for (var i = segment + 1; i < pts0.Count; i++)
                if (pts0[i].R is { } r)
                    moves.Add(r);
        }
        else if (a != null) { moves.Add(a); push = step * -delta; }
        else throw new CommandException("Neither end holds on an element: there is nothing to move.");

        // Only when the far side moves is the near end the fixed one; moving an element bound on
        // both sides would shift both stations and leave the measure unchanged, so that case is
        // refused.
        var held = b != null ? a : null;
        var moved = new HashSet<string>();
        foreach (var r in moves)
        {
            if (held != null && Key(held) == Key(r)) throw new CommandException("Both ends hold on the same element: it cannot move against itself.");
            // Several stations may hold on the same element, or the same grid axis or vertex; the
            // set keeps each from being moved more than once by this push.
            if (moved.Add(Key(r))) Move(ctx, r, push);
        }

        // Each moved station takes its point with it.
        var next = pts0.Select((s, i) => (P: s.R != null && moved.Contains(Key(s.R)) ? pts[i] + push : pts[i], s.R))
            .ToList();
        // The dimension may be gone after the moves; then only the elements stay moved.
        if (ctx.Model.Get(dim.Id) is not { } rec) return;
        var attrs = rec.CloneAttrs();
        Write(attrs, next);
        ctx.Replace(rec.With(null, attrs));
    }

    /// <summary>Translate the element behind a dimension reference by `by`: a grid's tagged
    /// axis, a draft's authored vertex, an opening's place along its host, or any other element
    /// through its placement.</summary>
    private static void Move(Zensaren.Platform.ICommandContext ctx, DimEndRef r, Vec2 by)
    {
        if (r.Kind == "grid")                       // the tagged axis moves
        {
            var g = ctx.Model.Get(r.Element);
            var attrs = g.CloneAttrs();
            if (attrs["axes"] is JsonArray axes)
                foreach (var a in axes.OfType<JsonObject>().Where(x => (string?)x["tag"] == r.Tag))
                {
                    // Every axis carrying the tag moves, not only the first.
                    a["a"] = new JsonArray(P(a["a"]!).X + by.X, P(a["a"]!).Y + by.Y);
                    a["b"] = new JsonArray(P(a["b"]!).X + by.X, P(a["b"]!).Y + by.Y);
                }

            ctx.Replace(g.With(null, attrs));
            return;
        }

        if (r.Kind == "vertex")                     // the authored point moves
        {
            var v = ctx.Model.Get(r.Element);
            var pts = VerticesOf(v)?.ToList();
            if (pts == null) throw new CommandException("The dimension's line is gone.");
            var i = (int)r.S;
            if (i < 0 || i >= pts.Count)
                throw new CommandException("The dimension's point is no longer on its line.");
            pts[i] += by;
            Drafts.Set(ctx, v,
                Drafts.ShapeOf(v) is Line
                    ? new Line(pts[0], pts[1])
                    : new Polyline(pts, ((Polyline)Drafts.ShapeOf(v)!).Closed));
            return;
        }

        if (r.Kind == "opening")                    // the opening slides along its host
        {
            var o = OpeningOf(ctx.Model, r.Element)
                ?? throw new CommandException("The dimension's opening is gone.");
            var f = HostOf(ctx.Model, o.Id) is { } host ? Frame(host) : null;
            if (f is not { } fr)
                throw new CommandException("The dimension's opening has no wall to slide along.");
            var attrs = o.CloneAttrs();
            // Only the part of the push along the host axis moves the opening; the part across it
            // is dropped.
            attrs["along"] = o.Num("along") + Vec2.Dot(by, fr.U);
            ctx.Replace(o.With(null, attrs));
            return;
        }
        var e = ctx.Model.Get(r.Element)
            ?? throw new CommandException("The dimension's element is gone.");
        // Any other element moves through its placement; the set of moved ids holds only the
        // element itself.
        Placement.Transform(ctx, e, Placement2D.Move(by, 0), new HashSet<string> { e.Id });
    }
    #endregion
}
