using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// A board for drawing a window type's outline: the drawn shape becomes the type's configured Shape
/// and gives its width and height.
/// </summary>
public static class JoineryOutlineBoard
{
    /// <summary>The view attribute naming the type whose outline the board draws.</summary>
    public const string Key = "joineryOutlineOf";
    const string Draft = "DRAFT";

    static (Entity, JoinerySpec) TypeOf(IModelView m, string? id)
    {
        Entity? t = m.Get(id ?? "");
        if (t is not { Class: "IfcDoorType" or "IfcWindowType" })
        {
            throw new CommandException("There is no such door or window type.");
        }
        // A type without a readable configuration is refused, since the outline has nothing to be
        // saved into.
        return (t, JoinerySpec.From(t.Attrs["spec"]) ?? throw new CommandException("„" + t.Name + "” has no configuration to draw the outline of."));
    }

    static JsonArray Pts(IEnumerable<Vec2> pts) =>
        new([.. pts.Select(p => (JsonNode)new JsonArray((JsonNode)Math.Round(p.X, 9), Math.Round(p.Y, 9)))]);

    /// <summary>A guide drawn under the board: a closed loop, or the open two points of the width.</summary>
    static JsonObject Guide(IEnumerable<Vec2> pts, bool closed, string color, bool dashed) => new()
    {
        ["pts"] = Pts(pts),
        ["closed"] = closed,
        ["color"] = color,
        ["dash"] = dashed ? new JsonArray((JsonNode)2, 1.5d) : null,
    };

    /// <summary>
    /// Edit outline (window only): open the board — a view of its own with guides for the current
    /// outline at the opening and at the frame, and the width line — holding the current outline as a
    /// polyline to edit. A board already open for the type is returned instead.
    /// </summary>
    public static JsonNode? Edit(ICommandContext ctx, JsonObject a)
    {
        (Entity type, JoinerySpec spec) = TypeOf(ctx.Model, (string?)a["typeId"]);
        if (spec.IsDoor)
        {
            throw new CommandException("A door's outline is a rectangle or one of the heads (the form's Shape): an outline of its own is a window's.");
        }
        // At most one board per type: the first view naming the type is reopened instead of a
        // second one being made.
        Entity? already = ctx.Model.OfClass("ZensarenView").FirstOrDefault(v => (string?)v.Attrs[Key]?["typeId"] == type.Id);
        if (already is not null)
        {
            return new JsonObject { ["viewId"] = already.Id };
        }
        // The current outline is drawn as an editable closed polyline marked DRAFT, so Finish with
        // no change keeps the same shape.
        List<Vec2> home = JoineryShapes.Outline(spec, 0, null);
        JsonArray underlay =
        [
            Guide(home, true, "#6b9bd1", true),
            Guide(JoineryShapes.Outline(spec, spec.Frame.Width, null), true, "#9aa3ad", true),
            Guide([new(-spec.Width, 0), new(+spec.Width, 0)], false, "#9aa3ad", false), // the width, and through it the sill line
        ];
        JsonObject attrs = new()
        {
            ["kind"] = "paper",
            ["scale"] = 20,
            [Key] = new JsonObject { ["typeId"] = type.Id },
            ["boardUnderlay"] = underlay,
        };
        Entity view = new(ctx.NewId(), "ZensarenView", "Outline: " + type.Name, attrs, null);
        ctx.Add(view);
        ctx.Add(new Entity(ctx.NewId(), "IfcAnnotation", "Polygon 1", new JsonObject
        {
            ["viewId"] = view.Id,
            ["layer"] = "0",
            ["shape"] = new JsonObject { ["type"] = "polyline", ["pts"] = Pts(home), ["closed"] = true },
        }, Draft));
        return new JsonObject { ["viewId"] = view.Id };
    }

    /// <summary>The board's view, its opening and its configuration, or a refusal if the view is not one.</summary>
    static (Entity?, Entity?, JoinerySpec?) Board(IModelView m, JsonObject a)
    {
        // A missing viewId is looked up as an empty id so the lookup fails with a refusal rather
        // than on null.
        Entity? v = Zensaren.Platform.Views.Find(m, (string?)a["viewId"] ?? "");
        if (v is null)
        {
            throw new CommandException("There is no such view.");
        }
        if (v.Attrs[Key] is not JsonObject o)
        {
            throw new CommandException("That view is not a door or window outline's board.");
        }
        (Entity type, JoinerySpec spec) = TypeOf(m, (string?)o["typeId"]);
        // The returned type and configuration are never null, since TypeOf throws otherwise.
        return (v, type, spec);
    }

    /// <summary>The annotations drawn on a board.</summary>
    static IEnumerable<Entity> On(IModelView m, string viewId) =>
        m.OfClass("IfcAnnotation").Where(e => e.Str("viewId") == viewId);

    /// <summary>An angle's value folded into [0, 2π).</summary>
    static double Norm(double a)
    {
        double x = a % Math.Tau;
        return x < 0 ? x + Math.Tau : x;
    }

    /// <summary>The counter-clockwise span from one angle to another, never nothing.</summary>
    static double Sweep(double from, double to)
    {
        double s = Norm(to - from);
        // A zero span is read as a full turn, so an arc whose start and end coincide is drawn as a
        // whole circle rather than as nothing.
        return s < 1e-12 ? Math.Tau : s;
    }

    /// <summary>
    /// A missing or malformed point reads as the origin rather than failing.
    /// </summary>
    static Vec2 P(JsonNode? n) => n is JsonArray q && q.Count >= 2 ? new(Zensaren.Model.Json.Number(q[0]) ?? 0, Zensaren.Model.Json.Number(q[1]) ?? 0) : default;

    /// <summary>
    /// One board shape as points: a line its two ends, a polyline its vertices, a circle and an arc as
    /// chords, an ellipse (centre, major axis end, ratio) as its arc — with whether it closes on itself.
    /// Null for a shape of another type, or of no size or ratio.
    /// </summary>
    static (List<Vec2>, bool)? Run(JsonObject? s)
    {
        if (s is null)
        {
            return null;
        }
        switch ((string?)s["type"])
        {
            case "line":
                {
                    Vec2 a = P(s["a"]);
                    Vec2 b = P(s["b"]);
                    return ([a, b], false);
                }
            case "polyline":
                {
                    if (s["pts"] is not JsonArray pa || pa.Count < 2)
                    {
                        return null;
                    }
                    List<Vec2> list = [.. pa.Select(P)];
                    // The polyline closes only when "closed" is a JSON true; any other value
                    // leaves it open for chaining.
                    return (list, s["closed"] is JsonValue { } c && c.TryGetValue<bool>(out bool cl) && cl);
                }
            case "circle":
                {
                    if (Zensaren.Model.Json.Number(s["r"]) is not { } cr || cr <= 0)
                    {
                        return null;
                    }
                    Vec2 c = P(s["c"]);
                    // The chord count depends on the radius and the span, with 16 as the floor for
                    // a full circle and 2 for an arc.
                    int n = Chords.Count(cr, Math.Tau, 16, Math.PI / 12);
                    return ([.. Enumerable.Range(0, n).Select(i => c + new Vec2(Math.Cos(Math.Tau * i / n), Math.Sin(Math.Tau * i / n)) * cr)], true);
                }
            case "arc":
                {
                    if (Zensaren.Model.Json.Number(s["r"]) is not { } ar || ar <= 0)
                    {
                        return null;
                    }
                    Vec2 c = P(s["c"]);
                    double a0 = Zensaren.Model.Json.Number(s["start"]) ?? 0;
                    double sweep = Sweep(a0, Zensaren.Model.Json.Number(s["end"]) ?? 0);
                    int n = Chords.Count(ar, sweep, 2, Math.PI / 12);
                    // The arc keeps n + 1 points so that both of its ends are exact, which
                    // chaining needs to match them to neighbours.
                    return ([.. Enumerable.Range(0, n + 1).Select(i => c + new Vec2(Math.Cos(a0 + sweep * i / n), Math.Sin(a0 + sweep * i / n)) * ar)], false);
                }
            case "ellipse":
                {
                    if (Zensaren.Model.Json.Number(s["ratio"]) is not { } ol || ol <= 0)
                    {
                        return null;
                    }
                    double start = Zensaren.Model.Json.Number(s["start"]) ?? 0;
                    double end = Zensaren.Model.Json.Number(s["end"]) ?? 0;
                    // An ellipse whose end equals its start, modulo 2π, is taken as full: drawn
                    // from 0 through 2π and closed.
                    bool full = Math.Abs(Norm(end - start)) < 1e-12;
                    Vec2 ac = P(s["c"]);
                    Vec2 am = P(s["m"]);
                    List<Vec2> list = Chords.EllipseArc(ac, am, ol, full ? 0 : start, full ? Math.Tau : Sweep(start, end), full ? 4 : 2);
                    if (full)
                    {
                        // The last point duplicates the first on a full ellipse, so it is removed
                        // to leave a loop with no repeated vertex.
                        list.RemoveAt(list.Count - 1); // the stop at start + 2π is home, again
                    }
                    return (list, full);
                }
        }
        return null;
    }

    /// <summary>
    /// The outline as a closed counter-clockwise loop of points: the board's one closed shape (a
    /// polyline, a circle or an ellipse), or its open lines, arcs and polylines chained end to end.
    /// Construction lines and fills are skipped; anything else, or a loop that does not close, is refused.
    /// </summary>
    public static List<Vec2> LoopOf(IModelView m, string viewId)
    {
        List<List<Vec2>> loops = [];
        foreach (Entity e in On(m, viewId))
        {
            // Only annotations marked DRAFT are accepted; any other on the board halts Finish with
            // a refusal naming it.
            if (e.PredefinedType != Draft)
            {
                throw new CommandException("The outline is drawn with lines, arcs, polylines, circles or ellipses: „" + e.Name + "” is none of them. Delete it, then Finish.");
            }
            // Construction lines and fills are ignored both here and in the closed-shape count
            // below.
            if (e.Str("role") == "draft" || e.Attrs["hatch"] is not null)
            {
                continue; // construction lines, fills
            }
            if (Run(e.Attrs["shape"] as JsonObject) is not { } run)
            {
                throw new CommandException("„" + e.Name + "” is not a shape the outline can take.");
            }
            (List<Vec2> loop, bool closed) = run;
            if (closed)
            {
                // A closed shape must be the board's only counted shape, so every counted
                // annotation is recounted here, including those not yet visited; construction
                // lines and fills are left out of the count.
                if (loops.Count > 0 || On(m, viewId).Count(x => x.PredefinedType == Draft && x.Str("role") != "draft" && x.Attrs["hatch"] is null) > 1)
                {
                    throw new CommandException("The outline is one closed shape: delete the others (construction lines may stay), then Finish.");
                }
                return Ccw(loop);
            }
            loops.Add(loop);
        }
        if (loops.Count == 0)
        {
            throw new CommandException("Draw the outline: one closed shape (a polyline, a circle, an ellipse, or lines and arcs end to end), then Finish.");
        }
        List<Vec2> first = new(loops[0]);
        loops.RemoveAt(0);
        while (loops.Count > 0)
        {
            Vec2 end = first[^1];
            // Chaining is greedy: the first remaining run with either end within 1e-4 of the
            // current end is taken, so two runs meeting at one point make the result depend on
            // drawing order.
            int i = loops.FindIndex(r => (r[0] - end).Length < 1e-4 || (r[^1] - end).Length < 1e-4);
            if (i < 0)
            {
                throw new CommandException("The lines do not meet end to end in one closed outline: join their ends (snap to them), then Finish.");
            }
            List<Vec2> r = loops[i];
            loops.RemoveAt(i);
            // A run that touched by its far end is reversed, so its first point is always the
            // shared one and Skip(1) drops that duplicate.
            if ((r[0] - end).Length >= 1e-4)
            {
                r = [.. r.AsEnumerable().Reverse()];
            }
            first.AddRange(r.Skip(1));
        }
        if ((first[0] - first[^1]).Length >= 1e-4)
        {
            throw new CommandException("The outline does not close: join its last end to its first, then Finish.");
        }
        // The closing point repeats the first, so it is dropped before the loop is cleaned and
        // oriented.
        first.RemoveAt(first.Count - 1);
        return Ccw(first);
    }

    /// <summary>The loop cleaned, counter-clockwise, or a refusal when it encloses nothing.</summary>
    static List<Vec2> Ccw(List<Vec2> pts)
    {
        List<Vec2> loop = JoineryShapes.Clean(pts);
        // Fewer than three points, or an area under 1e-6, is refused as enclosing nothing.
        if (loop.Count < 3 || Math.Abs(Polygon2.SignedArea(loop)) < 1e-6)
        {
            throw new CommandException("The outline encloses nothing: draw a closed shape.");
        }
        // The loop is turned counter-clockwise, so stored outlines share one orientation whatever
        // the drawing direction.
        if (Polygon2.SignedArea(loop) < 0)
        {
            loop.Reverse();
        }
        return loop;
    }

    /// <summary>
    /// Finish outline: take the width and height from the drawn shape's bounding box, store the shape
    /// normalized to that box (x from its middle, y from its bottom) as the configuration's Shape, update
    /// the type, remove the board, and report the size back. An exact rectangle is stored with no Shape.
    /// </summary>
    public static JsonNode? Finish(ICommandContext ctx, JsonObject a)
    {
        (Entity? v, Entity? type, JoinerySpec? spec) = Board(ctx.Model, a);
        List<Vec2> loop = LoopOf(ctx.Model, v!.Id);
        double x0 = loop.Min(p => p.X), x1 = loop.Max(p => p.X), y0 = loop.Min(p => p.Y), y1 = loop.Max(p => p.Y);
        // Width and height are rounded to 4 places, so the 10 cm floor below is checked on the
        // rounded size.
        double w = Math.Round(x1 - x0, 4), h = Math.Round(y1 - y0, 4);
        if (w < 0.1 || h < 0.1)
        {
            throw new CommandException("A window is 10 cm across and high at least.");
        }
        double mid = (x0 + x1) / 2;
        // A rectangle is exactly four cleaned points, each on a box edge within 1e-6; a rotated
        // square or a five-point rectangle with a collinear vertex that Clean kept gets stored as
        // an outline.
        bool rect = loop.Count == 4 && loop.All(p => (Math.Abs(p.X - x0) < 1e-6 || Math.Abs(p.X - x1) < 1e-6) && (Math.Abs(p.Y - y0) < 1e-6 || Math.Abs(p.Y - y1) < 1e-6));
        // Points are normalized to the box: x from its middle over the width, y from its bottom
        // over the height. For a box x 1..3, y 0..2, the point (3, 1) is stored as (0.5, 0.5).
        JoineryShape? shape = rect ? null : new JoineryShape("outline", null, "none", 5, null, [.. loop.Select(p => new Vec2(Math.Round((p.X - mid) / (x1 - x0), 6), Math.Round((p.Y - y0) / (y1 - y0), 6)))]);
        JoinerySpec next = spec! with { Width = w, Height = h, Shape = shape };
        // The type is updated before the board is removed, so a failing update leaves the drawing
        // in place.
        Openings.UpdateType(ctx, type!, next);
        // The list is copied before removal so the model is not changed while it is enumerated.
        foreach (Entity line in On(ctx.Model, v.Id).ToList())
        {
            ctx.Remove(line.Id);
        }
        ctx.Remove(v.Id);
        return new JsonObject { ["typeId"] = type!.Id, ["width"] = w, ["height"] = h, ["shape"] = rect ? "rect" : "outline" };
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("architecture.editJoineryOutline", "Edit outline", Edit);
        r.Command("architecture.finishJoineryOutline", "Finish outline", Finish);
        r.Command("architecture.cancelJoineryOutline", "Cancel outline", (ctx, a) =>
        {
            Entity v = Board(ctx.Model, a).Item1!;
            // Cancel removes the board's annotations and view without touching the type.
            foreach (Entity line in On(ctx.Model, v.Id).ToList())
            {
                ctx.Remove(line.Id);
            }
            ctx.Remove(v.Id);
            return null;
        });
    }
}
