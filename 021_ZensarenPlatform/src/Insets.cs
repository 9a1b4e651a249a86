using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A view drawn again inside another view, at its own factor, with a frame and a scale
/// caption. The source view is rendered anew every time the inset is drawn.</summary>
public static class Insets
{
    /// <summary>The entity class of an inset.</summary>
    public const string Class = "ZensarenInset";
    public const string Layer = "INSET";

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Inset view", new[]
        {
            new FieldDescriptor("scale", "Scale (1:N)", "number", Min: 1),
            new FieldDescriptor("factor", "Factor", "number", Min: 0.001),
            new FieldDescriptor("frame", "Frame", "bool"),
        }, "#555555", "annotation"));
        r.Command("view.inset", "Inset view", (ctx, a) =>
        {
            var host = Views.Find(ctx.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("An inset is drawn on a view.");
            var source = Views.Find(ctx.Model, (string?)a["source"] ?? "") ?? throw new CommandException("An inset shows a view.");
            var e = Create(ctx, host.Id, source.Id, Args.Point(a["at"], "where the inset goes"),
                Json.Number(a["factor"]), a["frame"] is not JsonValue jb || !jb.TryGetValue<bool>(out var f) || f,
                Json.Number(a["scale"]));
            // The crop is written after Create because Create has no crop argument. A crop
            // argument that is false or not an object gives no crop.
            if (a["crop"] is { } crp
                && CropArg(ctx, source, crp) is { } cr)
            {
                var at = e.CloneAttrs();
                at["crop"] = CropJson(cr);
                ctx.Replace(e.With(null, at));
            }
            return new JsonObject { ["id"] = e.Id };
        });
        r.Command("view.updateInset", "Inset view", (ctx, a) =>
        {
            var e = ctx.Model.Get((string?)a["id"] ?? "") is var x && x is not null && x.Class == Class ? x : throw new CommandException("Not an inset.");
            var at = e.CloneAttrs();
            if (a.ContainsKey("at")) at["at"] = J(Args.Point(a["at"], "where the inset goes"));
            // Factor and scale exclude each other. Setting one removes the other, and an invalid
            // or null value removes only that attribute, which falls back to host over source
            // scale.
            if (a.ContainsKey("factor")) { if (Json.Number(a["factor"]) is { } fa2 && fa2 > 0) { at["factor"] = fa2; at.Remove("scale"); } else at.Remove("factor"); }
            if (a.ContainsKey("scale")) { if (Json.Number(a["scale"]) is { } sc2 && sc2 >= 1) { at["scale"] = sc2; at.Remove("factor"); } else at.Remove("scale"); }
            if (a.ContainsKey("frame"))
            {
                // Only a boolean false is stored. Anything else removes the attribute, which means
                // the frame is shown.
                if (a["frame"] is JsonValue jv && jv.TryGetValue<bool>(out var f) && !f) at["frame"] = false;
                else at.Remove("frame");
            }
            FrameLineCommands.SetOwn(ctx, a, at);
            if (a["source"]?.GetValue<string>() is { Length: > 0 } sourceArg)
            {
                var source = Views.Find(ctx.Model, sourceArg) ?? throw new CommandException("There is no such view.");
                if (source.Id == e.Str("viewId")) throw new CommandException("A view cannot show itself.");
                if (source.Str("kind") == "3d") throw new CommandException("An inset shows a plan, a section or an elevation, not a 3D view.");
                // A crop belongs to the source it was measured in, so changing the source drops it
                // unless a new crop comes in the same call.
                if (source.Id != e.Str("source")) at.Remove("crop");
                at["source"] = source.Id;
            }
            if (a.ContainsKey("crop"))
            {
                // Runs after the source change, so the crop is checked against the new source.
                var src = Views.Find(ctx.Model, at["source"]?.GetValue<string>() ?? "") ?? throw new CommandException("The inset's view is gone.");
                if (CropArg(ctx, src, a["crop"]) is { } cr) at["crop"] = CropJson(cr);
                else at.Remove("crop");
            }
            ctx.Replace(e.With(null, at));
            return null;
        });
    }

    private static JsonArray J(Vec2 p) => new((JsonNode)Math.Round(p.X, 6), (JsonNode)Math.Round(p.Y, 6));
    private static JsonObject CropJson((Vec2 min, Vec2 max) b) => new() { ["min"] = J(b.min), ["max"] = J(b.max) };

    /// <summary>Which part of the source view this inset shows, in the source view's own
    /// millimetres: its own `crop` attribute, nothing else.</summary>
    public static (Vec2 min, Vec2 max)? CropOf(Entity inset)
        => inset.Attrs["crop"] is JsonObject c && Args.TryPoint(c["min"]) is { } a && Args.TryPoint(c["max"]) is { } b
            ? (new(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y)), new(System.Math.Max(a.X, b.X), System.Math.Max(a.Y, b.Y)))
            : null;

    /// <summary>`view.inset`'s crop argument: a rectangle crops the source itself, either corner
    /// order, 1 cm across at least; `true` takes the extent of what the source view draws; anything
    /// else is no crop.</summary>
    private static (Vec2 min, Vec2 max)? CropArg(ICommandContext ctx, Entity source, JsonNode n)
    {
        if (n is JsonObject o)
        {
            var a = Args.Point(o["min"], "the crop's corner");
            var b = Args.Point(o["max"], "the crop's corner");
            var crop = (new Vec2(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y)), new Vec2(System.Math.Max(a.X, b.X), System.Math.Max(a.Y, b.Y)));
            // The crop is in the source view's millimetres, so 0.01 is 1 cm on each side.
            if (crop.Item2.X - crop.Item1.X < 0.01 || crop.Item2.Y - crop.Item1.Y < 0.01) throw new CommandException("An inset's crop is 1 cm across at least.");
            return crop;
        }
        if (n is JsonValue v && v.TryGetValue<bool>(out var yes) && yes)
        {
            var r = Views.Render(ctx.Query, source, true);
            // Crop true with a source that draws nothing is an error, not a silent no-crop.
            return Extent(r) ?? throw new CommandException(r.Problem ?? "The view draws nothing yet: give the crop's corners.");
        }
        return null;
    }
    private static (Vec2 Min, Vec2 Max)? Extent(Views.Rendered r)
    {
        // No bounds means no extent, even when there are marks. Otherwise the extent takes in the
        // bounds corners plus every line end and text anchor.
        if (r.Bounds is not var (min, max)) return null;
        var points = new List<Vec2> { min, max };
        foreach (var m in r.Marks)
        {
            foreach (var (a, b, _, _, _, _) in m.Lines)
            {
                points.Add(a); points.Add(b);
            }
            foreach (var (t, _) in m.Texts) points.Add(t.At);
        }
        return (new Vec2(points.Min(p => p.X), points.Min(p => p.Y)), new Vec2(points.Max(p => p.X), points.Max(p => p.Y)));
    }

    /// <summary>The zoom of the source view in the host: the `factor` on the entity, else the
    /// host's scale over the inset's own `scale`, else host : source from the two scales.
    /// `factor` wins when both are there.</summary>
    public static double FactorOf(Entity inset, double hostScale, double sourceScale)
        => inset.NumOrNull("factor") is > 0 and var f ? f
        : inset.NumOrNull("scale") is >= 1 and var s ? hostScale / s
        : hostScale / sourceScale;

    /// <summary>The frame's pen: the inset's own frame line, the style book's inset frame, else
    /// the default dark grey.</summary>
    public static FramePen FrameOf(StyleBook book, Entity inset)
        => FrameLines.Resolve(book, book.InsetFrame, FrameLines.Own(inset.Attrs, book), DefaultFrame);

    public static readonly FramePen DefaultFrame = new(0.18, "#555555");

    public static Entity Create(ICommandContext ctx, string hostId, string sourceId, Vec2 at, double? factor = null, bool frame = true, double? scale = null)
    {
        if (hostId == sourceId) throw new CommandException("A view cannot show itself.");
        // A missing host or source passes these checks here. The command looks them up first, and
        // Marks skips a missing source.
        if (Views.Find(ctx.Model, hostId)?.Str("kind") == "3d") throw new CommandException("An inset is drawn on a plan, a section or an elevation, not in 3D.");
        // The source is what the inset is a picture of: a detail, a projection, the plan next to
        // it; a 3D view has no plane to cut.
        if (Views.Find(ctx.Model, sourceId)?.Str("kind") == "3d") throw new CommandException("An inset shows a plan, a section or an elevation, not a 3D view.");
        var source = Views.Find(ctx.Model, sourceId);
        var attrs = new JsonObject { ["viewId"] = hostId, ["source"] = sourceId, ["at"] = J(at) };
        // A positive factor wins over scale, and neither is stored when both are out of range.
        if (factor is > 0) attrs["factor"] = factor.Value;
        else if (scale is >= 1) attrs["scale"] = scale.Value;
        if (!frame) attrs["frame"] = false;
        // The inset takes the source view's name, or Inset when the source is not found.
        var e = new Entity(ctx.NewId(), Class, source?.Name ?? "Inset", attrs);
        ctx.Add(e);
        return e;
    }

    /// <summary>The insets drawn on a view: each source view rendered, moved into place, cropped,
    /// framed and captioned, then its own marks; a placeholder where the source draws
    /// nothing.</summary>
    public static IEnumerable<ViewMark> Marks(IQueryContext q, ViewContext c, bool print = false)
    {
        foreach (var e in c.Model.OfClass(Class).Where(x => x.Str("viewId") == c.View.Id))
        {
            // A missing source, a source that is the host itself, or a 3D source is skipped
            // silently at draw time. This keeps insets made before such a change from failing the
            // whole view.
            if (Views.Find(c.Model, e.Str("source") ?? "") is not { } source || source.Id == c.View.Id || source.Str("kind") == "3d") continue;
            var r = Views.Render(q, source, print);
            var mark = new ViewMark(e.Id);
            var at = Args.PointOf(e.Attrs["at"]);
            // When the source cannot render or draws nothing, a dashed 20 by 10 mm placeholder
            // with the problem or the view name goes at at. It carries only at as its data.
            if (r.Problem is not null || r.Bounds is not var (min, max))
            {
                var s = 10 * c.Mm;
                mark.Polyline(new[] { at + new Vec2(-s, -s / 2), at + new Vec2(s, -s / 2), at + new Vec2(s, s / 2), at + new Vec2(-s, s / 2) }, true, Layer, 0.18, "#8f98a3", new[] { 2.0, 1.5 });
                mark.Text(new PenText(at, r.Problem ?? source.Name, 2, 0, "middle", "middle", Font: "sans"), "#8f98a3");
                mark.Data = new JsonObject { ["at"] = J(at) };
                yield return mark;
                continue;
            }
            // The source view's centre lands on `at`, scaled by the factor between the two.
            var factor = FactorOf(e, c.Scale, r.Scale);
            // The source's window centre is used when it has one, else the centre of its bounds.
            // The same point anchors the moved marks.
            var centre = r.Window is var (cmin, cmax) ? (cmin + cmax) * 0.5 : (min + max) * 0.5;
            // The inset's crop, in the source view's own millimetres, taken before the picture is
            // mapped: pens and marks outside it are dropped, and with them their hit entries.
            var crop = CropOf(e);
            // The inset's own crop is wrapped as an active view crop so pens and marks are clipped
            // with the same rule a view crop uses.
            var clip = crop is var (cmin2, cmax2) ? new ViewCrops.Active(new ViewCrops.Crop(true, false, cmin2, cmax2, false, new double[4]), 0, (cmin2, cmax2), crop) : null;
            // Maps a point in the source view's millimetres into the host: the source centre lands
            // on at, every offset times factor. With at (100,50), centre (20,10) and factor 0.5,
            // the point (40,10) lands on (110,50).
            Vec2 Const(Vec2 p) => (at + (p - centre) * factor);
            var via = new JsonObject { ["inset"] = e.Id, ["host"] = c.View.Id, ["source"] = source.Id, ["at"] = J(at), ["centre"] = J(centre), ["factor"] = factor };
            foreach (var pen in r.Pens)
            {
                // Pick lines and construction lines from the source are left out of the inset
                // picture.
                if (pen.Layer is "PICK" or "CONSTRUCTION") continue;       // never part of a drawing over there
                // The clip can drop a pen entirely, and then nothing of it is drawn or snapped.
                if ((clip is null ? pen : clip.Clip(pen, clip.Model)) is not { } part) continue;
                var stroke = part.Stroke ?? "#000000";
                foreach (var (a, b) in part.Segments) mark.Line(Const(a), Const(b), part.Layer, part.Width, stroke, part.Dash);
                if (part.Loops.Count > 0)
                {
                    var loops = part.Loops.Select(l => (IReadOnlyList<Vec2>)l.Select(Const).ToList()).ToList();
                    if (part.Fill is not null) mark.Fills.Add((loops, part.Fill));
                    if (part.Stroke is not null && part.Width > 0) foreach (var l in loops) mark.Polyline(l, true, part.Layer, part.Width, stroke, part.Dash);
                }
                foreach (var t in part.Texts) mark.Text(t with { At = Const(t.At) }, stroke);
                // Only pens at least as wide as the default pen give snap points, so thin hatching
                // and similar lines add none. The 1e-9 lets a pen that is just the default width
                // still count.
                if (part.Width >= Pens.Default.Item1 - 1e-9) foreach (var (a, b) in part.Segments) { mark.Snaps.Add(Const(a)); mark.Snaps.Add(Const(b)); }
            }
            // Which parts it drew at all: only what survived the crop counts as one.
            var box = clip is null ? r.Marks : r.Marks.Where(sm => clip.Clip(sm, clip.Model)).ToList();
            // With a crop the frame is exactly the crop's mapped corners. Without one it is the
            // extent of what survived, grown 3 mm on each side. When that gives nothing it falls
            // back to the rendered bounds.
            var frame2 = crop is { } fk ? (Min: Const(fk.Item1), Max: Const(fk.Item2))
                : Extent(r with { Marks = box }) is { } ex ? (Min: Const(ex.Min) - new Vec2(3 * c.Mm, 3 * c.Mm), Max: Const(ex.Max) + new Vec2(3 * c.Mm, 3 * c.Mm))
                : (Min: Const(min), Max: Const(max));
            // The host scale over the factor: a 1:50 host with factor 0.25 captions the inset
            // 1:200. Rounded only for the caption and the data.
            var k = c.Scale / factor;                                      // the inset's own scale: the host's map scale over the factor
            // The frame shows unless frame is a JSON boolean false. A missing value or any other
            // value draws it.
            if (e.Attrs["frame"] is not JsonValue fr || !fr.TryGetValue<bool>(out var showFrame) || showFrame)
            {
                var own = FrameOf(c.Book, e);
                mark.Polyline(new[] { frame2.Min, new Vec2(frame2.Max.X, frame2.Min.Y), frame2.Max, new Vec2(frame2.Min.X, frame2.Max.Y) }, true, Layer, own.Width, own.Color, own.Dash);
                var scaleText = "1:" + System.Math.Round(k).ToString(CultureInfo.InvariantCulture);
                // The callout head symbol at the frame's corner, showing the scale, when the model
                // has one; else a caption under the frame.
                if (SymbolSlots.SymbolFor(c.Model, "calloutHead", e) is { } headName)
                    SymbolSlots.Draw(c, mark, headName, frame2.Min, new Vec2(0, 1), false, 1, Layer, "#555555",
                        SymbolSlots.MarkTokens(c.Model, source, key => key == "mark.scale" ? (true, scaleText) : (false, null)));
                else mark.Text(new PenText(new((frame2.Min.X + frame2.Max.X) / 2, frame2.Min.Y - 1.5 * c.Mm), source.Name + "  " + scaleText, 2.5, 0, "middle", "top", Font: "sans"), "#555555");
            }
            else
                // Without a frame, its edges stay pickable as invisible lines on the pick layer.
                foreach (var (a, b) in new[] { (frame2.Min, new Vec2(frame2.Max.X, frame2.Min.Y)), (new Vec2(frame2.Max.X, frame2.Min.Y), frame2.Max),
                    (frame2.Max, new Vec2(frame2.Min.X, frame2.Max.Y)), (new Vec2(frame2.Min.X, frame2.Max.Y), frame2.Min) })
                    mark.Lines.Add((a, b, "PICK", 0, "none", null));
            // The placement point is always a snap, framed or not.
            mark.Snaps.Add(at);
            mark.Data = new JsonObject
            {
                ["at"] = J(at), ["source"] = source.Id, ["centre"] = J(centre), ["factor"] = factor, ["scale"] = System.Math.Round(k, 6), ["sourceScale"] = r.Scale,
                ["bounds"] = new JsonArray((JsonNode)System.Math.Round(frame2.Min.X, 5), (JsonNode)System.Math.Round(frame2.Min.Y, 5), (JsonNode)System.Math.Round(frame2.Max.X, 5), (JsonNode)System.Math.Round(frame2.Max.Y, 5)),
            };
            if (crop is { } reg) mark.Data["crop"] = CropJson(reg);
            yield return mark;
            // The source view's own marks, moved into place. Their owners and data are kept, so a
            // click on one reaches the original entity.
            foreach (var sm in box)
            {
                // Marks without an owner have no entity for a click to reach, so they are not
                // copied.
                if (sm.Owner is null) continue;
                var moved = new ViewMark(sm.Owner) { Under = sm.Under, Pick = sm.Pick };
                foreach (var (a, b, layer, w, stroke, dash) in sm.Lines) moved.Lines.Add((Const(a), Const(b), layer, w, stroke, dash));
                foreach (var (t, layer) in sm.Texts) moved.Texts.Add((t with { At = Const(t.At) }, layer));
                foreach (var (loops, fill) in sm.Fills) moved.Fills.Add((loops.Select(l => (IReadOnlyList<Vec2>)l.Select(Const).ToList()).ToList(), fill));
                foreach (var (a, b) in sm.Edges) moved.Edges.Add((Const(a), Const(b)));
                if (sm.Hit is var (area, solid)) moved.Hit = (area.Select(l => (IReadOnlyList<Vec2>)l.Select(Const).ToList()).ToList(), solid);
                moved.Snaps.AddRange(sm.Snaps.Select(Const));
                var data = sm.Data?.DeepClone() as JsonObject ?? new JsonObject();
                // Each moved mark gets its own copy of via, since one JSON node cannot have two
                // parents. This lets a click tell that it came through this inset.
                data["via"] = via.DeepClone();
                moved.Data = data;
                yield return moved;
            }
        }
    }
}
