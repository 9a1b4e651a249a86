using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// An element may carry where its hatch pattern starts: the origin in the element's frame, along and across its
/// reference axis on a plan, horizontally and up in other views. Without the attribute the hatch runs from the
/// element's own frame.
public static class HatchOrigins
{
    /// The marker's attribute.
    public const string Key = "hatchOrigin";

    /// The element's own marker in metres, or null for its own frame.
    public static Vec2? Of(Entity e) => Args.TryPoint(e.Attrs[Key]);

    /// The marker placed on a reference axis: along and across by the marker's coordinates.
    public static Vec2? OnAxis(Entity e, Vec2 a, Vec2 b)
    {
        // A start and end closer than 1e-9 give no direction, so no point is placed.
        var m = Of(e); if (m is null || (b - a).Length < 1e-9) return null;
        var u = (b - a) * (1 / (b - a).Length);
        // Across is the along direction turned a quarter left: along (1, 0) gives across (0, 1),
        // so marker (2, 0.5) lands 2 along and 0.5 to the left.
        return a + u * m.Value.X + new Vec2(-u.Y, u.X) * m.Value.Y;
    }

    /// The marker in a view, measured from the element's lowest corner; an element with a start and an end measures
    /// horizontally along that line. Without a marker, model drawings start at x = 0 and others have no origin.
    public static Vec2? InView(Entity? e, ViewFrame frame, Vec2 lowest, bool model)
    {
        if (e is not null && Of(e) is { } o)
        {
            double x;
            if (e.Attrs["start"] is not null && e.Attrs["end"] is not null)
            {
                var a = Args.PointOf(e.Attrs["start"]);
                var b = Args.PointOf(e.Attrs["end"]);
                // The marker's X is a distance along the line, turned into a model point and then
                // mapped to take its horizontal position in the view.
                var g = (b - a).Length < 1e-9 ? a : a + (b - a) * (o.X / (b - a).Length);
                x = frame.Map(new Vec3(g.X, g.Y, 0)).X;
            }
            else x = lowest.X + o.X;
            return new Vec2(x, lowest.Y + o.Y);
        }
        // Model drawings still fix a vertical start at the lowest corner so hatches line up from a
        // known x.
        return model ? new Vec2(0, lowest.Y) : null;
    }

    private static (Entity E, ViewFrame F, bool Plan) Context(IQueryContext q, System.Text.Json.Nodes.JsonObject a)
    {
        var e = q.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("The element is not in the project.");
        var view = Views.Find(q.Model, (string?)a["view"] ?? "") ?? throw new CommandException("There is no such view.");
        var frame = Views.Render(q, view, false, true, true).Frame
            ?? throw new CommandException("The view draws no model (a sheet's paper, a legend).");
        return (e, frame, (view.Str("kind") ?? "plan") == "plan");
    }

    /// The lowest corner of an element in a view, or the view's origin when it has no geometry.
    private static Vec2 LowestIn(IQueryContext q, Entity e, ViewFrame f)
    {
        // MaxValue marks no vertex seen; any mapped vertex lowers both coordinates.
        var lowest = new Vec2(double.MaxValue, double.MaxValue);
        foreach (var p in q.Geometry(e.Id)?.Parts ?? [])
            foreach (var v in p.Solid.Vertices)
            {
                var s = f.Map(v);
                lowest = new Vec2(Math.Min(lowest.X, s.X), Math.Min(lowest.Y, s.Y));
            }
        // An element with no geometry measures from the view's model origin.
        return lowest.X != double.MaxValue ? lowest : f.Map(new Vec3(0, 0, 0));
    }

    /// The element's reference axis: its start and end, when they lie apart.
    private static (Vec2 A, Vec2 B)? AxisOf(Entity e) =>
        e.Attrs["start"] is not null && e.Attrs["end"] is not null
        && (Args.PointOf(e.Attrs["end"]) - Args.PointOf(e.Attrs["start"])) is var d && d.Length > 1e-9
        ? (Args.PointOf(e.Attrs["start"]), Args.PointOf(e.Attrs["end"])) : null;

    /// An origin as a point in a view: plans in the reference's frame (along and across it), the rest from the
    /// element's lowest corner, horizontally and up.
    public static Vec2 PointIn(IQueryContext q, Entity e, ViewFrame f, bool plan, Vec2 o)
    {
        // Elements with a usable axis measure from its start; the rest from the lowest corner.
        if (AxisOf(e) is var (a, b))
        {
            var u = (b - a) * (1 / (b - a).Length);
            return plan
                ? f.Map(new Vec3(a.X + u.X * o.X - u.Y * o.Y, a.Y + u.Y * o.X + u.X * o.Y, 0))
                : new Vec2(f.Map(new Vec3((a + u * o.X).X, (a + u * o.X).Y, 0)).X, LowestIn(q, e, f).Y + o.Y);
        }
        return LowestIn(q, e, f) + o;
    }

    /// The origin a point in a view stands for: the reverse of PointIn.
    public static Vec2 OriginAt(IQueryContext q, Entity e, ViewFrame f, bool plan, Vec2 p)
    {
        if (AxisOf(e) is var (a, b))
        {
            var len = (b - a).Length;
            if (plan)
            {
                var o = f.Map(new Vec3(a.X, a.Y, 0));
                var ux = f.Map(new Vec3(b.X, b.Y, 0));
                // The axis is taken in view coordinates so scaling or rotation of the view
                // cancels; the floor avoids dividing by zero when the axis maps to a point.
                var x = (ux - o) * (1 / Math.Max(1e-12, (ux - o).Length));
                var d = p - o;
                // Along is the dot product, across the cross product, matching PointIn's
                // left-turned across direction.
                return new Vec2(Vec2.Dot(d, x), x.X * d.Y - x.Y * d.X);
            }
            var ox = f.Map(new Vec3(a.X, a.Y, 0)).X;
            var ex = f.Map(new Vec3(b.X, b.Y, 0)).X;
            // The view's horizontal span is scaled back to the axis's true length; an axis seen
            // end-on maps every point to along 0.
            return new Vec2(Math.Abs(ex - ox) < 1e-9 ? 0 : (p.X - ox) / (ex - ox) * len, p.Y - LowestIn(q, e, f).Y);
        }
        return p - LowestIn(q, e, f);
    }

    public static void Register(IModuleRegistry r)
    {
        r.Query("element.hatchOriginPoint", (q, a) =>
        {
            var (e, f, plan) = Context(q, a);
            var own = Of(e);
            // Without a marker the point shown is where the element's own frame starts.
            var o = own ?? new Vec2(0, 0);
            var p = PointIn(q, e, f, plan, o);
            return new JsonObject { ["point"] = new JsonArray((JsonNode)p.X, p.Y), ["origin"] = new JsonArray((JsonNode)o.X, o.Y), ["own"] = own is not null };
        });
        r.Query("element.hatchOriginAt", (q, a) =>
        {
            var (e, f, plan) = Context(q, a);
            var p = Args.TryPoint(a["point"]) ?? throw new CommandException("A point is [x, y] in the view.");
            var o = OriginAt(q, e, f, plan, p);
            // Rounded to six decimals so a picked point does not carry floating noise into the
            // stored origin.
            return new JsonObject { ["origin"] = new JsonArray((JsonNode)Math.Round(o.X, 6), Math.Round(o.Y, 6)) };
        });

        r.Command("element.setHatchOrigin", "Hatch origin", (ctx, a) =>
        {
            var ids = Args.Ids(a);
            if (ids.Count == 0) throw new CommandException("Name the element (id or ids).");
            if (!a.ContainsKey("origin")) throw new CommandException("Give the origin, [u, v] in metres, or null to clear it.");
            // A JSON null clears the marker; a missing key is refused above, so clearing is always
            // explicit.
            var v = !(a["origin"] is null) ? Args.TryPoint(a["origin"])
                : null;
            if (a["origin"] is not null && v is null) throw new CommandException("A hatch origin is [u, v] in metres, or null.");
            foreach (var id in ids)
            {
                var e = ctx.Model.Get(id) ?? throw new CommandException("The element is not in the project.");
                var attrs = e.CloneAttrs();
                // The attributes are cloned and replaced whole, so the edit records a new element
                // state instead of changing the old one.
                if (v is { } o) attrs[Key] = new System.Text.Json.Nodes.JsonArray((System.Text.Json.Nodes.JsonNode)o.X, o.Y);
                else attrs.Remove(Key);
                ctx.Replace(e.With(attrs: attrs));
            }
            return null;
        });
    }
}
