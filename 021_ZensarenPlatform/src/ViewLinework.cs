using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A view's own line edits: an edge of its drawing is hidden, shown or restyled, two edges are fitted to
/// the point where they cross, and edits are reset. They are kept on the view under <c>linework</c>,
/// each addressed by its element and the two points of the line it was drawn on.
/// </summary>
public static class ViewLinework
{
    /// <summary>The edits a view carries on its own; <c>[]</c> when it has none.</summary>
    public static List<LineEdit> Edits(Entity view) =>
        view.Attrs["linework"] is JsonArray a
            ? a.Select(LineEdit.From).OfType<LineEdit>().ToList()
            : new List<LineEdit>();

    /// <summary>The view entity these commands are about; a view that is not kept in the model says
    /// what to do about getting one.</summary>
    private static Entity Real(ICommandContext ctx, string? id)
    {
        // A null id is looked up as the empty string, so it falls through to the "no such view" or
        // "make it a view" message rather than failing on null.
        var e = ctx.Model.Get(id ?? "");
        // Only a stored ZensarenView holds edits; a view Views.Find can still produce (such as a
        // storey's plan) gets the message telling the user to make it a view first.
        return e is not null && e.Class == "ZensarenView"
            ? e
            : Views.Find(ctx.Model, id ?? "") is null
                ? throw new CommandException("There is no such view.")
                : throw new CommandException("Line edits are kept on a plan view: make the storey's plan a view first.");
    }

    /// <summary>Writes a view's edits back — <c>linework</c> dropped when there are none left.</summary>
    private static void Write(ICommandContext ctx, Entity view, IEnumerable<LineEdit> edits)
    {
        // The attributes are cloned and the view replaced whole, so the entity already in the
        // model is never changed in place.
        var attrs = view.CloneAttrs();
        var list = edits.ToList();
        if (list.Count > 0)
            attrs["linework"] = new JsonArray(list.Select(e => (JsonNode)e.ToJson()).ToArray());
        else
            attrs.Remove("linework");
        ctx.Replace(view.With(null, attrs, null));
    }

    /// <summary>
    /// Moves a view's own linework by a step — the points its edits are addressed by follow
    /// <paramref name="dx"/> and <paramref name="dy"/>; the view is returned as it is when there is
    /// nothing to move.
    /// </summary>
    public static Entity Shift(Entity view, double dx, double dy)
    {
        var edits = Edits(view);
        // A step of at most 1e-9 on both axes counts as no move, and the same entity comes back
        // with no copy.
        if (edits.Count == 0 || (Math.Abs(dx) <= 1e-9 && Math.Abs(dy) <= 1e-9))
            return view;
        var delta = new Zensaren.Geometry.Vec2(dx, dy);
        var attrs = view.CloneAttrs();
        attrs["linework"] = new JsonArray(edits
            .Select(e => (JsonNode)((e with { A = e.A + delta, B = e.B + delta }).ToJson())).ToArray());
        return view.With(null, attrs, null);
    }

    /// <summary>The view's drawing, or the reason it cannot be drawn.</summary>
    private static ViewDrawing Generated(ICommandContext ctx, Entity view)
    {
        // Generate's second result is not used here; a missing drawing with no stated problem gets
        // a general message.
        var (drawing, _, problem) = Views.Generate(ctx.Query, view);
        return drawing ?? throw new CommandException(problem ?? "The view cannot be drawn.");
    }

    /// <summary>The drawn edge nearest to <paramref name="p"/>, within the given tolerance or one that
    /// follows the view's scale.</summary>
    private static Edge Pick(ViewDrawing drawing, Entity view, Zensaren.Geometry.Vec2 p, JsonObject a)
    {
        // With no tolerance given, it is 0.3% of the scale, e.g. 100 * 0.003 = 0.3 at the default
        // scale of 100, or 0.15 at 50.
        var tol = Json.Number(a["tolerance"]) ?? (view.NumOrNull("scale") ?? 100) * 0.003;
        return Linework.EdgeAt(drawing, p, tol) ?? throw new CommandException("There is no line of the model there.");
    }

    private static Edge Pick(ICommandContext ctx, Entity view, Zensaren.Geometry.Vec2 p, JsonObject a) =>
        Pick(Generated(ctx, view), view, p, a);

    public static void Register(IModuleRegistry r)
    {
        // hide, show or restyle the drawn edge at the picked point
        r.Command("view.linework", "Linework", (ctx, a) =>
        {
            var view = Real(ctx, (string?)a["id"]);
            var action = (string?)a["action"] ?? "hide";
            // The action is checked before the edge is picked, so a bad action never causes the
            // view to be drawn.
            if (action is not ("hide" or "show" or "style"))
                throw new CommandException("Linework hides, shows or restyles an edge.");
            var style = LineStyleSpec.From(a["style"]);
            if (action == "style" && (style is null || style.Empty))
                throw new CommandException("A style needs a pen, a colour or a pattern.");
            // A pattern is accepted if it is a built-in one or a line type in the model's drafting
            // book, the second match ignoring case.
            if (style?.Pattern is { } pattern && !LineStyles.Patterns.Contains(pattern) &&
                !Standards.LineTypeNames(DraftingResources.Book(ctx.Model)).Contains(pattern, StringComparer.OrdinalIgnoreCase))
                throw new CommandException("„" + pattern + "” is not a line pattern.");
            var e = Pick(ctx, view, Args.Point(a["at"], "point"), a);
            Write(ctx, view, Linework.Add(Edits(view),
                new LineEdit(ctx.NewId(), e.Element, e.A, e.B, action, style)));
            return new JsonObject { ["element"] = e.Element };
        });

        // fit two edges to where they cross: join (both to the corner), trim (the second stops there),
        // extend (the second reaches it).
        r.Command("view.lineworkCorner", "Linework corner", (ctx, a) =>
        {
            var view = Real(ctx, (string?)a["id"]);
            var mode = (string?)a["mode"] ?? "join";
            // Drawn once so both picks search the same drawing instead of generating it twice.
            var drawing = Generated(ctx, view);
            var first = Pick(drawing, view, Args.Point(a["first"], "first point"), a);
            var second = Pick(drawing, view, Args.Point(a["second"], "second point"), a);
            // Crossing is taken on the full lines through each edge, so the corner may lie past
            // either edge's ends.
            var cross = Linework.Crossing(first.A, first.B, second.A, second.B)
                ?? throw new CommandException("The two edges are parallel: they never meet.");
            // Trim and extend change only the second edge; join changes both, and each ToCorner
            // result becomes its own edit.
            var edits = mode switch
            {
                "join" => Linework.ToCorner(first, cross, "picked").Select(c => (Edge: first, Ends: c))
                    .Concat(Linework.ToCorner(second, cross, "picked").Select(c => (Edge: second, Ends: c))).ToList(),
                "trim" => Linework.ToCorner(second, cross, "other").Select(c => (Edge: second, Ends: c)).ToList(),
                "extend" => Linework.ToCorner(second, cross, "picked").Select(c => (Edge: second, Ends: c)).ToList(),
                _ => throw new CommandException("„" + mode + "” is not join, trim or extend."),
            };
            var attrs = Edits(view);
            // Edits are added one after another, so each Add sees the ones added before it.
            foreach (var (edge, (type, x, y)) in edits)
                attrs = Linework.Add(attrs, new LineEdit(ctx.NewId(), edge.Element, x, y, type, null));
            Write(ctx, view, attrs);
            return new JsonObject { ["edits"] = edits.Count };
        });

        r.Command("view.lineworkReset", "Reset linework", (ctx, a) =>
        {
            var view = Real(ctx, (string?)a["id"]);
            var edits = Edits(view);
            List<LineEdit> keep;
            // The flags are checked in order: all, then orphans, then a picked point; a flag that
            // is not a JSON true counts as absent.
            if (a["all"] is JsonValue d && d.TryGetValue<bool>(out var all) && all)
                keep = new List<LineEdit>();
            else if (a["orphans"] is JsonValue o && o.TryGetValue<bool>(out var just) && just)
            {
                // If the view cannot be drawn, nothing counts as lost and every edit is kept.
                var lost = Views.Generate(ctx.Query, view).Item1 is { } drawing
                    ? new HashSet<string>(Linework.Apply(drawing, edits).Item2)
                    : new HashSet<string>();
                keep = edits.Where(e => !lost.Contains(e.Id)).ToList();
            }
            else
            {
                var edge = Pick(ctx, view, Args.Point(a["at"], "point"), a);
                // The picked edge is assumed to have length; its unit direction is used to test
                // other points against the line.
                var u = (edge.B - edge.A).Normalized();
                // A point is on the line when its perpendicular distance, the cross product with a
                // unit vector, is under 1e-4.
                bool OnLine(Zensaren.Geometry.Vec2 p) => Math.Abs(Zensaren.Geometry.Vec2.Cross(p - edge.A, u)) < 1e-4;
                // An edit is removed only when it belongs to the same element and both its points
                // lie on the picked edge's line.
                keep = edits.Where(e => e.Element != edge.Element || !OnLine(e.A) || !OnLine(e.B)).ToList();
            }
            Write(ctx, view, keep);
            // Gives how many edits were removed, so 0 means nothing matched.
            return new JsonObject { ["removed"] = edits.Count - keep.Count };
        });
    }
}
