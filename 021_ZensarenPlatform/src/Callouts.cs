using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Model;

namespace Zensaren.Platform;

/* =========================================================================
   View callouts.

   A CALLOUT is a drawn shape on a view's sheet — a rectangle, a circle or a
   sketched polygon — with a head that keys to the view it refers to ("3G/A1")
   and a DETAIL: a generated view of the marked part, a plan section, an
   elevation or a drafting view, cropped to the shape, at its own scale, with
   its own cut and its own detail level.

   A callout made as a detail owns that view (calloutOf) and changes when the
   parent does: the follow-up handler carries the chain (storey, cut height,
   view range, elevation axes, section axes) from the parent to the detail,
   and a rectangle callout takes its detail's crop after the detail changes.
   Editing a callout re-crops its detail to the callout's shape.
   ========================================================================= */

public static class Callouts
{
    public const string Class = "ZensarenCallout";
    public const string Layer = "CALLOUT";
    /// <summary>The attribute a generated detail view carries: its callout's id.</summary>
    public const string Key = "calloutOf";
    /// <summary>The head's radius, in sheet millimetres.</summary>
    public const double HeadRadius = 6;

    public static readonly string[] Shapes = ["rect", "circle", "polygon"];
    /// <summary>Attributes that follow a comparable detail when the parent moves on.</summary>
    static readonly string[] Followed =
        ["storeyId", "cutHeight", "viewRange", "orientation", "foundation", "storeys", "look",
            "start", "end", "pts", "curve", "along", "stations", "jogged", "depth", "flip", "margin",
            "marginA", "marginB", "station", "across", "direction", "originX", "planeDepth",
            "markerAlong", "markerDepth", "markerShift", "extentMin", "extentMax",
            "x", "y", "z", "bearing", "tilt", "spin"];
    /// <summary>Smallest callout side, metres.</summary>
    const double MinSize = 0.05;

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Callout",
        [
            new FieldDescriptor("shape", "Shape", "choice", Choices: Shapes),
        ], "#000000", "annotation"));
        r.Service<IDeletion>(new Deletion());
        r.Service<ICommandFollowUp>(new FollowUp());
        FrameLineCommands.Register(r);

        r.Command("view.callout", "Callout", (ctx, a) =>
        {
            Entity host = Views.Find(ctx.Model, (string?)a["viewId"] ?? "")
                ?? throw new CommandException("A callout is drawn on a view.");
            string kind = host.Str("kind") ?? "plan";
            if (kind == "3d") throw new CommandException(
                "A callout is drawn on a plan, a section or an elevation, not in 3D.");
            JsonObject attrs = new() { ["viewId"] = host.Id };
            string shape = Shape(attrs, a, (string?)a["shape"] ?? "rect");
            if (a["head"] is JsonArray) attrs["head"] = J(Args.Point(a["head"], "the head's offset"));
            string targetId;
            if ((string?)a["reference"] is { Length: > 0 } refer)
            {
                // A sketch: the head keys to a view without cutting one.
                Entity target = Views.Find(ctx.Model, refer)
                    ?? throw new CommandException("There is no such view to refer to.");
                // A callout never refers to its own host view.
                if (target.Id == host.Id) throw new CommandException("A callout refers to another view.");
                if (target.Str("kind") == "3d") throw new CommandException(
                    "A callout refers to a plan, a section, an elevation or a drafting view.");
                targetId = target.Id;
                attrs["made"] = false;
            }
            else
            {
                // An elevation without a fixed plane gets one first, so the
                // detail is cut where the shape is.
                if (kind == "elevation" && host.NumOrNull("originX") is null
                        && ctx.Model.Get(host.Id) is not null)
                    host = Views.FixElevationPlane(ctx, host, null);
                (Vec2 lo, Vec2 hi) = Box(attrs, Views.Turn(ctx.Model, host));
                Entity made = MakeDetail(ctx, host, (lo, hi), Json.Number(a["scale"]),
                    Json.Number(a["detail"]) is { } dl ? (int)dl : null, (string?)a["name"]);
                targetId = made.Id;
                attrs["made"] = true;
            }
            attrs["target"] = targetId;
            Entity callout = new(ctx.NewId(), Class,
                ctx.Model.Get(targetId)?.Name ?? "Callout", attrs);
            ctx.Add(callout);
            return new JsonObject
            {
                ["id"] = callout.Id,
                ["view"] = targetId,
                ["shape"] = shape,
            };
        });

        r.Command("view.updateCallout", "Callout", (ctx, a) =>
        {
            Entity old = ctx.Model.Get((string?)a["id"] ?? "") is { Class: Class } found
                ? found
                : throw new CommandException("Not a callout.");
            Pins.Refuse([old]);
            JsonObject attrs = old.CloneAttrs();
            if (a.ContainsKey("shape") || a.ContainsKey("min") || a.ContainsKey("max")
                || a.ContainsKey("centre") || a.ContainsKey("radius") || a.ContainsKey("pts"))
            {
                // A resized callout keeps its geometry fields it did not resize.
                JsonObject frame = [];
                // The stored geometry is merged with what was sent, then cleared from attrs. Shape
                // then keeps only the fields its shape uses, so no stale min or max is left on a
                // circle.
                foreach (string k in new[] { "min", "max", "centre", "radius", "pts" })
                    if (attrs[k] is { } v) frame[k] = v.DeepClone();
                foreach (string k in new[] { "min", "max", "centre", "radius", "pts" })
                    if (a.ContainsKey(k)) frame[k] = a[k]?.DeepClone();
                foreach (string k in new[] { "min", "max", "centre", "radius", "pts" }) attrs.Remove(k);
                Shape(attrs, frame, (string?)a["shape"] ?? old.Str("shape") ?? "rect");
            }
            if (a.ContainsKey("head"))
            {
                if (a["head"] is JsonArray) attrs["head"] = J(Args.Point(a["head"], "the head's offset"));
                else attrs.Remove("head");
            }
            #pragma warning disable S4457
            FrameLineCommands.SetOwn(ctx, a, attrs);
            #pragma warning restore S4457
            if ((string?)a["reference"] is { Length: > 0 } refer)
            {
                Entity target = Views.Find(ctx.Model, refer) ?? throw new CommandException(
                    "There is no such view to refer to.");
                if (target.Id == old.Str("viewId")) throw new CommandException(
                    "A callout refers to another view.");
                // A change of target turns the callout into a reference, so it no longer owns or
                // re-crops a detail. Keeping the same target keeps its made state.
                if (target.Id != old.Str("target"))
                {
                    attrs["target"] = target.Id;
                    attrs["made"] = false;
                }
            }
            Entity @new = old.With(attrs: attrs);
            ctx.Replace(@new);
            // Recrop runs after the replace, so it reads the callout's new shape.
            Recrop(ctx, @new);
            return null;
        });
    }

    /// <summary>
    /// Coordinates are rounded to 6 places, which is a micrometre in metres, so stored values
    /// compare stably.
    /// </summary>
    static JsonArray J(Vec2 p) => [Math.Round(p.X, 6), Math.Round(p.Y, 6)];

    /// <summary>A callout's shape, validated and normalised into its fields.</summary>
    static string Shape(JsonObject attrs, JsonObject a, string shape)
    {
        switch (shape)
        {
            case "rect":
            {
                Vec2 p = Args.Point(a["min"], "the callout's corner");
                Vec2 q = Args.Point(a["max"], "the callout's corner");
                Vec2 lo = new(Math.Min(p.X, q.X), Math.Min(p.Y, q.Y));
                Vec2 hi = new(Math.Max(p.X, q.X), Math.Max(p.Y, q.Y));
                // The corners are ordered first, so a rectangle dragged in any direction passes
                // this check. Each side must be at least MinSize, which is 0.05 m.
                if (hi.X - lo.X < MinSize || hi.Y - lo.Y < MinSize)
                    throw new CommandException("A callout is 5 cm across at least.");
                attrs["min"] = J(lo);
                attrs["max"] = J(hi);
                break;
            }
            case "circle":
            {
                Vec2 c = Args.Point(a["centre"], "the callout's centre");
                double r = Json.Number(a["radius"]) ?? double.NaN;
                if (!double.IsFinite(r)) throw new CommandException("A round callout has a radius.");
                // The diameter is tested here, not the radius, so a radius of 0.025 is the
                // smallest allowed.
                if (r * 2 < MinSize) throw new CommandException("A callout is 5 cm across at least.");
                attrs["centre"] = J(c);
                attrs["radius"] = Math.Round(r, 6);
                break;
            }
            case "polygon":
            {
                List<Vec2> pts = Args.StoredPoints(a["pts"]);
                if (pts.Count < 3) throw new CommandException("A sketched callout has three corners at least.");
                (Vec2 lo, Vec2 hi) = Bounds(pts);
                if (hi.X - lo.X < MinSize || hi.Y - lo.Y < MinSize)
                    throw new CommandException("A callout is 5 cm across at least.");
                attrs["pts"] = new JsonArray([.. pts.Select(p => (JsonNode?)J(p))]);
                break;
            }
            default:
                throw new CommandException("A callout is a rectangle (rect), a circle or a polygon.");
        }
        attrs["shape"] = shape;
        return shape;
    }

    static (Vec2 Lo, Vec2 Hi) Bounds(IEnumerable<Vec2> pts)
    {
        List<Vec2> v = [.. pts];
        return (new Vec2(v.Min(p => p.X), v.Min(p => p.Y)),
            new Vec2(v.Max(p => p.X), v.Max(p => p.Y)));
    }

    /// <summary>The loop a callout's shape bounds, in model plan coordinates.</summary>
    public static List<Vec2> Outline(IModelView m, Entity e, double? turn = null)
    {
        double spin = turn ?? (Views.Find(m, e.Str("viewId") ?? "") is { } host ? Views.Turn(m, host) : 0);
        // The outline turns back by the negative of the spin. Box turns by the positive, so the
        // two go in opposite directions.
        Vec2 World(Vec2 p) => spin == 0 ? p : Turning.Turn(p, -spin);
        switch (e.Str("shape"))
        {
            case "circle":
            {
                Vec2 c = Args.PointOf(e.Attrs["centre"]);
                double r = e.NumOrNull("radius") ?? 0;
                // The circle is drawn with at least 16 chords, so a small circle still reads as
                // round.
                int n = Math.Max(16, Chords.Circle(r));
                return [.. Enumerable.Range(0, n).Select(k =>
                    c + new Vec2(Math.Cos(2 * Math.PI * k / n), Math.Sin(2 * Math.PI * k / n)) * r)];
            }
            case "polygon":
                // Polygon points are returned as stored, with no turn applied.
                return Args.StoredPoints(e.Attrs["pts"]);
            default:
            {
                Vec2 lo = Args.PointOf(e.Attrs["min"]), hi = Args.PointOf(e.Attrs["max"]);
                return [World(lo), World(new Vec2(hi.X, lo.Y)), World(hi), World(new Vec2(lo.X, hi.Y))];
            }
        }
    }

    /// <summary>Model-plan bounds of a callout's shape, circle bounding box included.</summary>
    static (Vec2 Lo, Vec2 Hi) Box(JsonObject attrs, double turn)
    {
        // A rotated view's plane turns off the model axes, so the box is
        // taken over the shape's corners in model coordinates.
        Vec2 Rot(Vec2 p) => turn == 0 ? p : Turning.Turn(p, turn);
        switch ((string?)attrs["shape"])
        {
            case "circle":
            {
                // The centre is turned into model coordinates. The radius needs no turn, because a
                // circle's box is the same at any angle.
                Vec2 c = Rot(Args.PointOf(attrs["centre"]));
                double r = Json.Number(attrs["radius"]) ?? 0;
                return (c - new Vec2(r, r), c + new Vec2(r, r));
            }
            case "polygon":
                return Bounds(Args.StoredPoints(attrs["pts"]).Select(Rot));
            default:
                // A rectangle's min and max are used as stored, with no turn applied.
                return (Args.PointOf(attrs["min"]), Args.PointOf(attrs["max"]));
        }
    }

    /// <summary>
    /// A detail's default scale: the next scale down the drawing standard
    /// from its parent's, never below 1:1.
    /// </summary>
    public static double DetailScale(StyleBook book, double parentScale)
    {
        List<double> scales = [.. Standards.ScalesOf(book).Order()];
        // The next scale down the drawing standard — but never less than
        // doubling on the parent's (a parent at 1:2.5 cannot step down to 1:2),
        // and always marked larger than the parent's, not equal to it.
        double cap = parentScale / 2;
        // The cap is half the parent's scale. Example: a parent at 1:100 caps
        // at 50, so the largest standard scale at or under 50 is taken. A parent at 1:2.5 caps at
        // 1.25, so 1:2 is never chosen.
        double next = scales.LastOrDefault(s => s <= cap + 1e-9);
        if (next > 0) return next;
        // No standard scale fits under the cap, so take the largest one still finer than the
        // parent. If there is none, halve the parent and round it, but never go below 1:1.
        double larger = scales.LastOrDefault(s => s < parentScale - 1e-9);
        return larger > 0 ? larger : Math.Max(1, Math.Round(parentScale / 2));
    }

    static Entity MakeDetail(ICommandContext ctx, Entity host, (Vec2 Lo, Vec2 Hi) box,
        double? scale, int? detail, string? name)
    {
        JsonObject attrs = host.CloneAttrs();
        // These are the parent's crop, numbering, heads and symbol slots. The detail gets its own,
        // so they are not copied over.
        foreach (string k in new[] { "crop", "detailNumber", "headA", "headB", "symbolSlots" })
            attrs.Remove(k);
        // This back-reference is what IsDetail and NextName count as a detail.
        attrs[Key] = host.Id;
        double parent = host.NumOrNull("scale") ?? 100;
        attrs["scale"] = Standards.ViewScale(scale is { } s ? (JsonNode?)s : null)
            ?? DetailScale(DraftingResources.Book(ctx.Model), parent);
        // The detail level: the one asked for when it is a known level, else 400.
        JsonObject over = attrs["styleOverrides"] as JsonObject ?? new JsonObject();
        // An unknown or missing level falls back to 400.
        over["detail"] = detail is { } dl && PlanDetail.Lods.Contains(dl) ? dl : 400;
        attrs["styleOverrides"] = over;
        attrs["crop"] = new ViewCrops.Crop(true, false, box.Lo, box.Hi, false,
            [10, 10, 10, 10]).ToJson();
        Entity made = new(ctx.NewId(), "ZensarenView",
            name is { Length: > 0 } ? name : NextName(ctx.Model), attrs);
        ctx.Add(made);
        return made;
    }

    /// <summary>Another detail name: Detail N, from one past the details counted, the first not taken.</summary>
    static string NextName(IModelView m)
    {
        HashSet<string> taken = m.OfClass("ZensarenView").Select(v => v.Name).ToHashSet();
        // Numbering starts one past the count of existing details. It then skips any name already
        // used by a view, including ones that were renamed or made by hand.
        int n = m.OfClass("ZensarenView").Count(v => v.Str(Key) is not null) + 1;
        while (taken.Contains($"Detail {n}")) n++;
        return $"Detail {n}";
    }

    /// <summary>Re-crop a callout's detail to the callout's own shape.</summary>
    static void Recrop(ICommandContext ctx, Entity callout)
    {
        // Only a callout that made its own detail re-crops it. A referring sketch never changes
        // the view it keys to.
        if (!callout.Bool("made") || ctx.Model.Get(callout.Str("target") ?? "")
                is not { Class: "ZensarenView" } detail) return;
        Entity? host = Views.Find(ctx.Model, callout.Str("viewId") ?? "");
        (Vec2 lo, Vec2 hi) = Box(callout.Attrs, host is null ? 0 : Views.Turn(ctx.Model, host));
        ViewCrops.Crop? crop = ViewCrops.Of(detail);
        // The detail is left alone when its crop already matches the shape. Otherwise the crop is
        // rebuilt, keeping its on, visible, annotation and offset settings.
        if (crop is not null && (crop.Min - lo).Length < 1e-7 && (crop.Max - hi).Length < 1e-7) return;
        ViewCrops.Crop recut = new(crop?.On ?? true, crop?.Visible ?? false, lo, hi,
            crop?.Annotation ?? false, crop?.Offset ?? [10, 10, 10, 10]);
        JsonObject attrs = detail.CloneAttrs();
        attrs["crop"] = recut.ToJson();
        ctx.Replace(detail.With(attrs: attrs));
    }

    /// <summary>Whether a view is a detail made by a callout.</summary>
    public static bool IsDetail(Entity view) => view.Str(Key) is not null;

    /// <summary>A view's detail number and detailed sheet, for the callout head.</summary>
    public static (string Number, string Sheet) Head(IModelView m, Entity? target)
    {
        // A missing target shows "?" and a dash.
        if (target is null) return ("?", "–");
        (string number, string sheet) = SymbolSlots.PlacedOn(m, target.Id, own: true);
        // The tuple's second item is the number, not the first. The sheet shows only when the view
        // is placed or has its own mark; otherwise it shows a dash.
        return (number.Length > 0 || SymbolSlots.OwnMark(target) is not null ? sheet : "–",
            number.Length > 0 ? number : "–");
    }

    /// <summary>
    /// The callouts on a view's sheet: the boundary in the callout layer,
    /// the head keyed to the referred view.
    /// </summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        IModelView m = c.Model;
        List<Entity> callouts = [.. m.OfClass(Class).Where(x => x.Str("viewId") == c.View.Id)];
        if (callouts.Count == 0) yield break;
        double turn = Views.Turn(m, c.View);
        TextStyle text = Standards.ResolveText(c.Book, new JsonObject());
        foreach (Entity e in callouts)
        {
            List<Vec2> outline = Outline(m, e, turn);
            // Shapes with fewer than three points are skipped.
            if (outline.Count < 3) continue;
            Entity? target = Views.Find(m, e.Str("target") ?? "");
            (string number, string sheet) = Head(m, target);
            // A callout whose target is gone is drawn in grey.
            string keyed = target is null ? "#8f98a3" : "#000000";
            ViewMark mark = new(e.Id);
            FramePen boundary = BoundaryPen(c.Book, e, target is not null);
            mark.Polyline(outline, true, Layer, boundary.Width, boundary.Color, boundary.Dash);
            (Vec2 lo, Vec2 hi) = Bounds(outline);
            // The head sits beyond the upper right corner of the shape, with a
            // short leader from the nearest point of the outline up to it.
            Vec2 offset = Args.TryPoint(e.Attrs["head"]) ?? new Vec2(8 * c.Mm, 8 * c.Mm);
            Vec2 head = hi + offset;
            double radius = HeadRadius * c.Mm;
            Vec2 from = Nearest(outline, head);
            // The leader is drawn only when the outline lies outside the head circle. It stops at
            // the circle's rim, not at its centre.
            if ((head - from).Length > radius + 1e-9)
            {
                // This shortens the leader by the head radius along its own direction.
                Vec2 end = head + (from - head) * (radius / (head - from).Length);
                mark.Line(from, end, Layer, Pens.Default.Item2, keyed);
            }
            Func<string, (bool, string?)> tokens = SymbolSlots.MarkTokens(m, target,
                key => key switch
                {
                    "mark.number" or "attr.number" => (true, number),
                    "mark.sheet" or "attr.sheet" => (true, sheet),
                    _ => (false, null),
                });
            string? symbol = SymbolSlots.SymbolFor(m, "calloutHead", e);
            if (symbol is not null)
            {
                SymbolSlots.Draw(c, mark, symbol, head, new Vec2(0, 1), false, 1, Layer, keyed, tokens);
            }
            else
            {
                mark.Polyline(ViewMark.Circle(head, radius, Math.Max(24, Chords.Circle(radius))), true,
                    Layer, Pens.Default.Item2, keyed);
                mark.Line(head - new Vec2(radius, 0), head + new Vec2(radius, 0), Layer,
                    Pens.Default.Item2, keyed);
                mark.Text(new PenText(head + new Vec2(0, 2.6 * c.Mm), number, 3, 0,
                    "middle", "middle", true, text.Font, false), keyed);
                mark.Text(new PenText(head - new Vec2(0, 2.9 * c.Mm), sheet, 2.2, 0,
                    "middle", "middle", false, text.Font, false), keyed);
            }
            // A circle snaps to its centre, not to its chord points.
            mark.Snaps.AddRange(e.Str("shape") == "circle" ? [Args.PointOf(e.Attrs["centre"])] : outline);
            mark.Snaps.Add(head);
            // An unplaced target shows a bare dash instead of "number / sheet".
            string label = sheet == "–" ? "–" : $"{number} / {sheet}";
            mark.Data = new JsonObject
            {
                ["callout"] = true,
                ["shape"] = e.Str("shape") ?? "rect",
                ["target"] = target?.Id,
                ["made"] = e.Bool("made"),
                ["number"] = number,
                ["sheet"] = sheet,
                ["label"] = label,
                ["head"] = J(head),
                ["anchor"] = J(hi),
                ["turn"] = Math.Round(turn, 12),
                ["bounds"] = new JsonArray(
                    Math.Round(lo.X, 5), Math.Round(lo.Y, 5), Math.Round(hi.X, 5), Math.Round(hi.Y, 5)),
                ["scale"] = target?.NumOrNull("scale"),
            };
            yield return mark;
        }
    }

    /// <summary>A referring callout's boundary in its conventional weight.</summary>
    public static FramePen DefaultBoundary(bool refers) =>
        refers ? new FramePen(0.35, "#000000")
            : new FramePen(0.35, "#8f98a3", [2, 1.5]);

    /// <summary>A callout's boundary line: the book's theme over its own frame-line fields.</summary>
    public static FramePen BoundaryPen(StyleBook book, Entity callout, bool refers) =>
        FrameLines.Resolve(book, book.CalloutLine, FrameLines.Own(callout.Attrs, book),
            DefaultBoundary(refers));

    static Vec2 Nearest(List<Vec2> loop, Vec2 p)
    {
        Vec2 best = loop[0];
        double bestD = double.MaxValue;
        for (int i = 0; i < loop.Count; i++)
        {
            // The modulo closes the loop, so the last corner also pairs with the first.
            Vec2 a = loop[i], b = loop[(i + 1) % loop.Count];
            Vec2 ab = b - a;
            // A zero-length edge would divide by zero, so its start point stands in for the edge.
            double t = (ab.X * ab.X + ab.Y * ab.Y) is var sq && sq < 1e-18
                ? 0 : Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / sq, 0, 1);
            Vec2 q = a + ab * t;
            double d = (q - p).Length;
            if (d < bestD) { bestD = d; best = q; }
        }
        return best;
    }

    sealed class Deletion : IDeletion
    {
        /// <summary>Deleting a view deletes the callouts on it and those that refer to it.</summary>
        public bool Delete(ICommandContext ctx, string id)
        {
            if (ctx.Model.Get(id) is not { Class: "ZensarenView" }) return false;
            // The ids are gathered into a list before removing, and each one is looked up again. A
            // callout that is both on the view and refers to it is removed once.
            foreach (string made in ctx.Model.OfClass(Class)
                .Where(x => x.Str("viewId") == id || x.Str("target") == id).Select(x => x.Id).ToList())
                if (ctx.Model.Get(made) is not null) ctx.Remove(made);
            // This returns false even after removing callouts, so the view's own deletion still
            // goes ahead.
            return false;
        }
    }

    sealed class FollowUp : ICommandFollowUp
    {
        /// <summary>
        /// A detail follows its parent's chain — the elevating plane, the cut
        /// and the view range — and a rectangle callout takes its detail's
        /// crop after the detail changes.
        /// </summary>
        public JsonNode? After(ICommandContext ctx, Zensaren.Model.IEdit edit,
            string command, JsonObject args, JsonNode? result)
        {
            // Only views that existed before this edit count as parents. A view just added has no
            // details to carry its chain to.
            List<string> parents = edit.EntityChanges
                .Where(ch => ch.After is { Class: "ZensarenView" } && ch.Before is not null)
                .Select(ch => ch.Id).Distinct().ToList();
            if (parents.Count == 0) return result;
            List<Entity> made = [.. ctx.Model.OfClass(Class).Where(x => x.Bool("made"))];
            if (made.Count == 0) return result;
            foreach (string id in parents)
            {
                Entity? e = ctx.Model.Get(id);
                if (e is null) continue;
                foreach (Entity child in made.Where(x => x.Str("viewId") == id))
                {
                    if (ctx.Model.Get(child.Str("target") ?? "") is not { Class: "ZensarenView" } det) continue;
                    JsonObject attrs = det.CloneAttrs();
                    bool changed = false;
                    // Each followed attribute is copied from the parent, or removed when the
                    // parent lacks it. The detail is replaced only when something differs, so an
                    // unchanged detail gets no edit.
                    foreach (string k in Followed)
                    {
                        JsonNode? have = attrs[k], want = e.Attrs[k];
                        if (JsonNode.DeepEquals(have, want)) continue;
                        if (want is null) attrs.Remove(k); else attrs[k] = want.DeepClone();
                        changed = true;
                    }
                    if (changed) ctx.Replace(det.With(attrs: attrs));
                }
                // Only a made detail's crop is pushed back to its rectangle callouts. Circles and
                // polygons cannot take a rectangular crop, so they keep their own shape.
                if (e.Str(Key) is not null && ViewCrops.Of(e) is { } crop)
                    foreach (Entity called in made.Where(x => x.Str("target") == id
                            && (x.Str("shape") ?? "rect") == "rect"))
                    {
                        if (ctx.Model.Get(called.Id) is not { } callout) continue;
                        Vec2 lo = Args.PointOf(callout.Attrs["min"]), hi = Args.PointOf(callout.Attrs["max"]);
                        // The callout is left alone when it already matches the crop. Without this
                        // check, every follow-up would replace it again.
                        if ((lo - crop.Min).Length < 1e-7 && (hi - crop.Max).Length < 1e-7) continue;
                        JsonObject attrs = callout.CloneAttrs();
                        attrs["min"] = J(crop.Min);
                        attrs["max"] = J(crop.Max);
                        ctx.Replace(callout.With(attrs: attrs));
                    }
            }
            return result;
        }
    }
}
