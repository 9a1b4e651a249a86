using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// ONE renderer for a Symbol in canvas space: a definition's vector universe composed with an
/// instance's place.
/// </summary>
public static class SymbolRender
{
    // A near-opaque alpha keeps the colour verbatim; otherwise it scales the colour's own alpha.
    public static string Seen(string color, double alpha)
        => alpha >= 0.999 ? color : HexColor.WithAlpha(color, HexColor.Alpha(color) * alpha);

    /// <summary>
    /// A definition's graphics through its own layer contract resolved by the instance
    /// (<see cref="SymbolLayers"/>). <paramref name="fields"/> rewrites each <c>text</c> item's raw
    /// string before <see cref="LiveText.Fill"/> and is handed to a placed table's values too.
    /// Absent ⇒ the text as given.
    /// </summary>
    public static SymbolDrawing Render(IModelView m, SymbolDef d, Func<string, (bool visible, string color)> resolve,
        double metresPerMm, List<string>? unknown = null, Func<string, string>? fields = null)
    {
        var o = new SymbolDrawing(new List<SymStroke>(), new List<SymFill>(), new List<SymHatch>(), new List<SymText>());
        var b = DraftingResources.Book(m);
        var vis = SymbolLayers.Of(d, resolve);
        double alpha = 1.0;             // a layer without its own alpha draws opaque
        // Flattened arcs vary with zoom.
        List<Geometry.Vec2> Round(Geometry.Vec2 c, double r, double start, double sweep)
        {
            // The chord count is worked out from the radius in metres, so curves get finer as the
            // scale grows. The floor of 1e-9 keeps a zero or negative scale from passing a zero
            // radius.
            int n = Chords.Count(r * Math.Max(metresPerMm, 1e-9), sweep, 3, Math.PI / 12);
            return Enumerable.Range(0, n + 1).Select(i =>
            {
                // n comes from Chords.Count; the division assumes it is at least one.
                double a = start + sweep * i / n;
                return c + new Geometry.Vec2(Math.Cos(a), Math.Sin(a)) * r;
            }).ToList();
        }
        void Area(JsonObject item, List<Geometry.Vec2> loop, bool closed)
        {
            if (closed)
            {
                var fill = (string?)item["fill"]; if (!string.IsNullOrEmpty(fill) && fill != "none")
                    o.Fills.Add(new(new[] { loop }, fill == "byInstance" ? null : fill, alpha));
            }
            if (closed && item["hatch"] is JsonObject h)
            {
                var pat = (string?)h["pattern"];
                if (!string.IsNullOrEmpty(pat)) o.Hatches.Add(new(new[] { loop },
                    pat, Json.Number(h["scale"]) ?? 1, Json.Number(h["angle"]) ?? 0, (string?)h["color"], alpha));
            }
            // "stroke" wins over "w" here, while arcs read "w" first. A width of zero or less
            // gives a fill or hatch with no outline.
            double w = Json.Number(item["stroke"]) ?? ((string?)item["type"] == "rect" ? null : Json.Number(item["w"])) ?? 0.25;
            if (w > 0) o.Strokes.Add(new(loop, closed, w, (string?)item["color"], Dash(item["dash"]), alpha));
        }
        foreach (var item in d.Items.OfType<JsonObject>())
        {
            // Alpha is shared by Area and reset for every item, so one layer's transparency never
            // carries over to the next item.
            alpha = 1.0;
            var layer = (string?)item["layer"];
            if (!string.IsNullOrEmpty(layer) && vis.TryGetValue(layer, out var lv))
            {
                // An item on a hidden layer draws nothing at all. An item with no layer, or one
                // unknown to the contract, draws opaque.
                if (!lv.Visible) continue;
                alpha = lv.Opacity;
            }
            var type = (string?)item["type"];
            switch (type)
            {
                case "line":
                {
                    double w = Json.Number(item["w"]) ?? 0.25;
                    if (w > 0) o.Strokes.Add(new(new[] { Pt(item["a"]), Pt(item["b"]) }, false, w, (string?)item["color"], Dash(item["dash"]), alpha));
                    break;
                }
                case "rect":
                {
                    double x = Json.Number(item["x"]) ?? 0, y = Json.Number(item["y"]) ?? 0;
                    double w = Json.Number(item["w"]) ?? 0, h = Json.Number(item["h"]) ?? 0;
                    Area(item, new List<Geometry.Vec2> { new(x, y), new(x + w, y), new(x + w, y + h), new(x, y + h) }, true);
                    break;
                }
                case "polyline":
                {
                    var pts = ((item["pts"] as JsonArray) ?? new JsonArray())
                        .Select(Pt).ToList();
                    // Fewer than two points cannot make a segment, so the item is skipped.
                    if (pts.Count < 2) break;
                    // A missing or non-boolean "closed" means open, and open polylines never fill
                    // or hatch.
                    Area(item, pts, (item["closed"] as JsonValue)?.TryGetValue<bool>(out var cl) == true && cl);
                    break;
                }
                case "circle":
                {
                    double r = Json.Number(item["r"]) ?? 0;
                    if (r <= 0) break;
                    // The closing sample repeats the first point at angle 2π, so it is dropped.
                    // The ring then has no duplicate vertex, and fills or closed strokes close it
                    // themselves.
                    var outer = Round(Pt(item["c"]), r, 0, Math.PI * 2); outer.RemoveAt(outer.Count - 1);
                    Area(item, outer, true);
                    break;
                }
                case "arc":
                {
                    double r = Json.Number(item["r"]) ?? 0;
                    if (r <= 0) break;
                    double start = (Json.Number(item["start"]) ?? 0) * Math.PI / 180;
                    double end = (Json.Number(item["end"]) ?? 0) * Math.PI / 180;
                    // The sweep always runs counter-clockwise and stays in (0, 2π]. C# % keeps the
                    // sign of the dividend, so start 350°, end 10° gives -340° before the
                    // correction and 20° after it. An equal start and end gives a full circle
                    // rather than nothing.
                    double sweep = (end - start) % (Math.PI * 2); if (sweep <= 1e-12) sweep += Math.PI * 2;
                    double w = Json.Number(item["w"]) ?? Json.Number(item["stroke"]) ?? 0.25;
                    if (w > 0) o.Strokes.Add(new(Round(Pt(item["c"]), r, start, sweep), false, w, (string?)item["color"], Dash(item["dash"]), alpha));
                    break;
                }
                case "table":
                {
                    // A placed table: the grid is laid out in its own frame, then its fills, rules
                    // and cell texts are placed by the table's point and angle in this symbol's space.
                    if (item["table"] is not JsonObject spec) break;
                    var grid = DraftingTables.Read(spec);
                    var tv = new DraftingTables.Values(grid, resolve, null, null, fields, null);
                    var st = (string?)item["style"];
                    var styled = !string.IsNullOrEmpty(st) ? Standards.TextOf(b, st) : null;
                    // The item's own font, else its named style's, is the font the grid is measured with.
                    var font = (string?)item["font"] ?? styled?.Font ?? "sans";
                    var lay = DraftingTables.Lay(grid, tv, (font,
                        styled?.Bold ?? false, styled?.Italic ?? false, styled?.Color ?? ""));
                    const double pi = Math.PI;
                    var at = Pt(item["at"]); double ia = Json.Number(item["angle"]) ?? 0;
                    double ca = ia * pi / 180; var u = new Geometry.Vec2(Math.Cos(ca), Math.Sin(ca));
                    var n = new Geometry.Vec2(-Math.Sin(ca), Math.Cos(ca));
                    // Table rows grow downward in the table frame, so y is subtracted along the
                    // rotated normal.
                    Geometry.Vec2 To(double x, double y) => at + u * x - n * y;
                    foreach (var (x1, y1, x2, y2, fc) in DraftingTables.Fills(grid, lay))
                        o.Fills.Add(new(new[] { new Geometry.Vec2[] { To(x1, y1), To(x2, y1), To(x2, y2), To(x1, y2) } }, fc, alpha));
                    foreach (var (lx1, ly1, lx2, ly2, lsd) in DraftingTables.Lines(grid, lay))
                        o.Strokes.Add(new(new[] { To(lx1, ly1), To(lx2, ly2) }, false, lsd.W, lsd.C, null, alpha));
                    // Turn composes onto the placement angle for a rotated cell.
                    foreach (var p in DraftingTables.Placements(grid, lay))
                        o.Texts.Add(new(To(p.X, p.Y), p.Text, p.Style.Size, ia + p.Turn, p.Anchor, "bottom",
                            p.Style.Bold, font, p.Style.Italic, !string.IsNullOrEmpty(p.Style.Color) ? p.Style.Color : null, alpha));
                    // Field lookups the table could not resolve are reported to the caller the
                    // same way text placeholders are.
                    unknown?.AddRange(tv.Errors);
                    break;
                }
                case "text":
                {
                    var raw = item["text"]?.ToString() ?? "";
                    if (fields != null) raw = fields(raw);
                    var text = LiveText.Fill(raw, resolve, unknown);
                    var styleName = (string?)item["style"];
                    var style = !string.IsNullOrEmpty(styleName) ? Standards.TextOf(b, styleName) : null;
                    // The height comes from the item's "h", then its named style, then the book's
                    // "standard" style.
                    double size = Json.Number(item["h"]) ?? style?.Height ?? Standards.TextOf(b, "standard").Height;
                    // An explicit "bold" that is not a boolean counts as false; it does not fall
                    // back to the style.
                    bool bold = item["bold"] is JsonValue bv ? bv.TryGetValue<bool>(out var bl) && bl : style?.Bold ?? false;
                    bool italic = item["italic"] is JsonValue iv ? iv.TryGetValue<bool>(out var il) && il : style?.Italic ?? false;
                    var font = (string?)item["font"] ?? style?.Font ?? "sans";
                    // Any alignment other than middle or end, including none, becomes start.
                    var align = (string?)item["align"] is "middle" or "end" ? (string?)item["align"] : "start";
                    var baseline = (string?)item["valign"] == "middle" ? "middle" : "bottom";
                    double deg = Json.Number(item["angle"]) ?? 0;
                    // "\n" breaks a label into stacked lines.
                    var lines = text.Split('\n');
                    // The offset vector is the text direction turned clockwise, i.e. "down" in the
                    // text's frame. Lines are 1.4 heights apart, and empty lines still use their
                    // slot.
                    double clen = deg * Math.PI / 180;
                    var cdir = new Geometry.Vec2(Math.Sin(clen), -Math.Cos(clen));
                    for (int i = 0; i < lines.Length; i++)
                        if (lines[i].Length > 0)
                            o.Texts.Add(new(
                                Pt(item["at"]) + cdir * (i * size * 1.4), // stack each line DOWN the text angle's normal
                                lines[i], size, deg, align, baseline, bold, font, italic,
                                (string?)item["color"] ?? style?.Color, alpha));
                    break;
                }
            }
        }
        return o;
    }

    /// <summary>Lay a symbol's vector text in canvas space — the mirror-aware orientation shared by <see cref="Into"/> and <see cref="ToPens"/>.</summary>
    public static (Geometry.Vec2 at, double rotation, string anchor, double drawingHeight) LayText(SymText t, SymbolXf x)
    {
        double a = t.Angle * Math.PI / 180;
        var ux = x.Dir(new Geometry.Vec2(Math.Cos(a), Math.Sin(a))).Normalized();
        var uy = x.Dir(new Geometry.Vec2(-Math.Sin(a), Math.Cos(a))).Normalized();
        var at = x.Point(t.At);
        double height = t.Height * x.TextUnit;
        var anchor = t.Anchor;
        double rot = Math.Atan2(ux.Y, ux.X) * 180 / Math.PI;
        // Text reading past vertical is turned half a turn so it never reads upside down. The
        // direction is negated and start and end anchors swap so the label keeps its footprint.
        // The window is (-90°, 90°], so exactly -90° flips to 90° and exactly 90° stays.
        if (rot > 90.000001 || rot <= -89.999999) { ux = -ux; anchor = anchor switch { "start" => "end", "end" => "start", _ => anchor }; rot = Math.Atan2(ux.Y, ux.X) * 180 / Math.PI; }
        var worldUp = new Geometry.Vec2(-ux.Y, ux.X);
        // After a flip, the side the text grows toward can point against the definition's up
        // direction. The bottom baseline is then shifted one text height along the definition's
        // up, so the label still covers the area its definition meant.
        if (t.Baseline == "bottom" && Geometry.Vec2.Dot(worldUp, uy) < 0) at += uy * (t.Height * x.Unit);
        return (at, Math.Round(rot, 6), anchor, height);
    }

    /// <summary>The shared arm for a symbol's real content (used by both the instance and the legend overview).</summary>
    public static void Into(ViewMark mk, SymbolDrawing sd, SymbolXf x, string layer, string color, double paperMm,
        IEnumerable<Zensaren.Drawing.Hatch.HatchPattern>? patterns = null)
    {
        foreach (var s in sd.Strokes)
        {
            var pts = s.Pts.Select(x.Point).ToList();
            // A null item colour takes the instance colour. Layer alpha is applied last through
            // Seen.
            mk.Polyline(pts, s.Closed, layer, s.Width, Seen(s.Color ?? color, s.Alpha), s.Dash);
        }
        foreach (var f in sd.Fills)
        {
            var loops = f.Loops.Select(l => l.Select(x.Point).ToList()).ToList();
            mk.Fills.Add((loops, Seen(f.Color ?? color, f.Alpha)));
            // Each filled ring also contributes its edges.
            foreach (var ring in loops)
                for (int i = 0; i < ring.Count; i++)
                    mk.Edges.Add((ring[i], ring[(i + 1) % ring.Count]));
        }
        foreach (var h in sd.Hatches)
        {
            // An unknown or solid pattern ⇒ a solid over the same placed loops.
            var frame = h.Loops.Select(l => l.Select(x.Point).ToList()).ToList();
            var pat = Zensaren.Drawing.Hatch.HatchLibrary.Find(h.Pattern, patterns);
            if (pat == null || pat.Solid)
                mk.Fills.Add((frame, Seen(h.Color ?? color, h.Alpha)));
            else
            {
                // The hatch is definition geometry, so its pattern angle composes with the
                // instance's and its scale with the paper scale.
                double instAngle = x.Angle * 180 / Math.PI;
                var (segs, _) = Zensaren.Drawing.Hatch.HatchFill.Segments(frame, pat, new(
                    h.Scale * paperMm, h.Angle + instAngle, x.At, 20000));
                foreach (var s in segs) mk.Line(s.A, s.B, layer, Zensaren.Drawing.Views.Pens.Default.Item4, Seen(h.Color ?? color, h.Alpha));
            }
        }
        foreach (var t in sd.Texts)
        {
            var (at, rot, anchor, drawingHeight) = LayText(t, x);
            mk.Text(new(at, t.Text, drawingHeight, rot, anchor, t.Baseline, t.Bold, t.Font, t.Italic),
                    Seen(t.Color ?? color, t.Alpha));
            // Its own picking plate: the label's measured box, at least one "x" wide.
            double width = Math.Max(TextMeasure.Width(t.Text, drawingHeight, t.Font, t.Bold, t.Italic),
                TextMeasure.Width("x", drawingHeight, null, false, false)) * paperMm;
            double height = drawingHeight * paperMm;
            double ar = rot * Math.PI / 180;
            var dir = new Geometry.Vec2(Math.Cos(ar), Math.Sin(ar));
            var nor = new Geometry.Vec2(-Math.Sin(ar), Math.Cos(ar));
            double xmin = anchor == "end" ? -width : anchor == "middle" ? -width / 2 : 0;
            double ymin = t.Baseline == "middle" ? -height / 2 : 0;
            var frame = new[] { at + dir * xmin + nor * ymin, at + dir * (xmin + width) + nor * ymin,
                                at + dir * (xmin + width) + nor * (ymin + height), at + dir * xmin + nor * (ymin + height) };
            for (int i = 0; i < 4; i++)
                mk.Lines.Add((frame[i], frame[(i + 1) % 4], "PICK", 0, "none", null));
        }
        // The insertion point is always a snap target, even for an empty drawing.
        mk.Snaps.Add(x.At);
    }

    /// <summary>
    /// A symbol's own content as pens in Y-down pen space: the same composition through the
    /// instance transform, each placed point flipped. Strokes and pattern hatches share a pen per
    /// width, colour and dash; texts share a pen per colour.
    /// </summary>
    public static List<Pen> ToPens(SymbolDrawing sd, Geometry.Vec2 at, double angle, double scale,
        bool flipX, bool flipY, string color, IEnumerable<Zensaren.Drawing.Hatch.HatchPattern>? patterns = null, string layer = "SYMBOL")
    {
        // The placement point is flipped into pen space; content placed by x is flipped back out.
        var x = new SymbolXf(new Geometry.Vec2(at.X, -at.Y), angle, scale, scale, flipX, flipY);
        var lines = new Dictionary<string, Pen>();
        var pens = new List<Pen>();
        var texts = new Dictionary<string, Pen>();
        // One symbol dash is continuous across its vertices; a pen is shared per (width,colour,dash).
        Pen Line(double w, string c, double[]? dash)
        {
            // Widths, colours and dashes that are identical land in one pen, and its segment order
            // keeps the dash phase running on.
            var key = $"{w}:{c}:{(dash == null ? "" : string.Join(" ", dash))}";
            if (!lines.TryGetValue(key, out var lp)) lines[key] = lp = new Pen(layer, c, w, null, dash);
            return lp;
        }
        foreach (var s in sd.Strokes)
        {
            var pts = s.Pts.Select(p => Flip(x.Point(p))).ToList();
            var lp = Line(s.Width, Seen(s.Color ?? color, s.Alpha), s.Dash);
            for (int i = 0; i + 1 < pts.Count; i++) lp.Segments.Add((pts[i], pts[i + 1]));  // tessellated — shared verts
            // The closing edge is added only for three or more points; a two-point ring would just
            // retrace itself.
            if (s.Closed && pts.Count > 2) lp.Segments.Add((pts[^1], pts[0]));     // close the loop
        }
        foreach (var f in sd.Fills)
        {
            var pen = new Pen(layer + "-FILL", null, 0, Seen(f.Color ?? color, f.Alpha), null);
            foreach (var l in f.Loops) pen.Loops.Add(l.Select(p => Flip(x.Point(p))).ToList());
            pens.Add(pen);
        }
        foreach (var h in sd.Hatches)
        {
            var rings = h.Loops.Select(l => l.Select(p => Flip(x.Point(p))).ToList()).ToList();
            var pat = Zensaren.Drawing.Hatch.HatchLibrary.Find(h.Pattern, patterns);
            if (pat == null || pat.Solid) { var pen = new Pen(layer + "-FILL", null, 0, Seen(h.Color ?? color, h.Alpha), null); pen.Loops.AddRange(rings); pens.Add(pen); }
            else
            {
                // The rings are already in pen space, so the instance angle composes negated.
                var (segs, _) = Zensaren.Drawing.Hatch.HatchFill.Segments(rings, pat, new(h.Scale, h.Angle - angle * 180 / Math.PI, Flip(x.At), 20000));
                var pen = Line(Zensaren.Drawing.Views.Pens.Default.Item4, Seen(h.Color ?? color, h.Alpha), null);
                foreach (var s in segs) pen.Segments.Add((s.A, s.B));
            }
        }
        foreach (var t in sd.Texts)
        {
            var (pos, rot, anchor, drawingHeight) = LayText(t, x);
            // One TEXT pen per colour; height, rotation and anchor are per-text data.
            var gkey = Seen(t.Color ?? color, t.Alpha);
            // A text pen is keyed only by its effective colour and alpha, so texts of any size
            // share it.
            if (!texts.TryGetValue(gkey, out var tp)) texts[gkey] = tp = new Pen("TEXT", gkey, 0, null, null);
            tp.Texts.Add(new PenText(Flip(pos), t.Text, drawingHeight, rot, anchor,
                t.Baseline, t.Bold, t.Font, t.Italic));
        }
        // The order is fills and solid hatches first, then line pens, then text. Each group's
        // output is drawn over the one before.
        return pens.Concat(lines.Values).Concat(texts.Values).ToList();
    }

    internal static Geometry.Vec2 Pt(JsonNode? n) => Args.PointOf(n);

    /// <summary>
    /// A dash needs at least two entries to mean anything. Entries that are missing or not numbers
    /// become 1, and every length is at least 0.05 so a pattern can never be zero-length.
    /// </summary>
    internal static double[]? Dash(JsonNode? n) => n is JsonArray a && a.Count >= 2 ? a.Select(x => Math.Max(0.05, Json.Number(x) ?? 1)).ToArray() : null;

    /// <summary>
    /// Negating Y converts canvas Y-up into pen space Y-down; applying it twice restores the point.
    /// </summary>
    internal static Geometry.Vec2 Flip(Geometry.Vec2 p) => new(p.X, -p.Y);
}
