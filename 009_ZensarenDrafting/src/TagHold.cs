using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>Where a tag sits, so it follows what it names when the building is resized or moved.</summary>
public static class TagHold
{
    public const string Key = "hold";

    /// <summary>A spot on the referenced element's axis, in that axis's own terms: a 0..1 fraction, or a
    /// distance from the start or the end.</summary>
    public readonly record struct Spot(string On, double V)
    {
        /// <summary>
        /// "s" counts from the start and "e" back from the end, both clamped to the length; any
        /// other key is a fraction clamped to 0..1. On a 10 m axis, ("e", 3) gives 7 and ("f", 1.4)
        /// gives 10.
        /// </summary>
        public double Along(PathCurve c) => On switch
        {
            "s" => Math.Clamp(V, 0, c.Length),
            "e" => Math.Clamp(c.Length - V, 0, c.Length),
            _ => Math.Clamp(V, 0, 1) * c.Length
        };
    }

    /// <summary>Where a held tag was in the model: a point, the direction the element runs there, and, when
    /// it lies on a path, where on that axis it sits, in that axis's terms.</summary>
    public readonly record struct Frame(Vec3 P, double A, Spot? On);

    private static Vec2 Pt(JsonNode n) => Args.PointOf(n);
    private static JsonArray J(Vec2 p) => new(p.X, p.Y);
    private static bool IsPath(Entity e) => e.Class != "IfcAnnotation" && e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray;

    /// <summary>The element, the opening it fills and the element that opening voids.</summary>
    public static IEnumerable<string> Chain(IModelView m, Entity e)
    {
        yield return e.Id;
        
        // An opening is its own opening; otherwise the opening is the one this element fills.
        var opening = e.Class == "IfcOpeningElement" ? e : m.RelatingOf(e.Id, "IfcRelFillsElement");
        if (opening == null) yield break;
        
        // The opening is not yielded twice when it is the element itself.
        if (opening.Id != e.Id) yield return opening.Id;
        
        if (m.RelatingOf(opening.Id, "IfcRelVoidsElement") is {} host) yield return host.Id;
    }

    /// <summary>Whether a moved or deleted element is, by route, this tag's own.</summary>
    public static bool Moves(IModelView m, string? id, IReadOnlySet<string> set)
        => id != null && (set.Contains(id) || m.Get(id) is { } e && Chain(m, e).Any(set.Contains));

    /// <summary>Where an element now sits, at its storey's elevation, with the running direction of a path or
    /// the spin of a placed thing.</summary>
    public static Frame? Of(IModelView m, Entity e, Spot? on, Func<string, ElementGeometry?>? geometry)
    {
        // The elevation comes from the first storey found along the chain, so an opening or
        // filling takes its host's storey; with no storey it is 0.
        var z = Chain(m, e).Select(id => Spatial.StoreyOf(m, id)).FirstOrDefault(s => s != null)?.Num("elevation") ?? 0;
        if (IsPath(e))
        {
            var c = PathCurve.Of(e);
            // With no recorded spot, the path's middle is used.
            var f = on ?? new Spot("f", .5);
            return OnAxis(c, f.Along(c), z, f);
        }
        // An opening's along is measured on the axis of the path it voids, so a tag for the opening or
        // what fills it follows that host.
        var o = e.Class == "IfcOpeningElement" ? e : m.RelatingOf(e.Id, "IfcRelFillsElement");
        if (o?.NumOrNull("along") is double along)
        {
            var host = m.RelatingOf(o.Id, "IfcRelVoidsElement");
            if (host != null && IsPath(host)) return OnAxis(PathCurve.Of(host), along, z, null);
        }
        if (e.Attrs["at"] is JsonArray at && at.Count >= 2)
        {
            var p = Pt(at);
            // Rotation is stored in degrees, while frames carry radians.
            return new Frame(new Vec3(p.X, p.Y, z), (e.NumOrNull("rotation") ?? 0) * Math.PI / 180, null);
        }
        if (e.Attrs["contour"] is JsonArray ca
            && ca.OfType<JsonArray>().Select(Pt).ToList() is { Count: >= 3 } ring)
        {
            var c = Centroid(ring);
            return new Frame(new Vec3(c.X, c.Y, z), 0, null);
        }
        // Used only when the geometry is not an instance. The average counts mesh vertices once
        // per triple, and solid vertices otherwise.
        if (geometry?.Invoke(e.Id) is { Instance: null } g && g.Parts is { Count: > 0 })
        {
            // Where the shape stands — for products placed on an axis, which have no route of their own.
            double sx = 0, sy = 0, sz = 0;
            var n = 0;
            foreach (var part in g.Parts)
                if (part.Mesh is { } mesh)
                    for (var i = 0; i + 2 < mesh.Item1.Length; i += 3) { sx += mesh.Item1[i]; sy += mesh.Item1[i + 1]; sz += mesh.Item1[i + 2]; n++; }
                else
                    foreach (var q in part.Solid.Vertices) { sx += q.X; sy += q.Y; sz += q.Z; n++; }
            // The z here is the shape's own average height, not the storey elevation.
            if (n > 0) return new Frame(new Vec3(sx / n, sy / n, sz / n), 0, null);
        }
        return null;
    }

    /// <summary>
    /// The angle is the direction of the tangent at s, measured from +X.
    /// </summary>
    private static Frame OnAxis(PathCurve c, double s, double z, Spot? f)
    {
        var p = c.PointAt(s);
        // A zero-length path has no tangent, so it runs along +X.
        var t = c.Length < 1e-9 ? new Vec2(1, 0) : c.TangentAt(s);
        return new Frame(new Vec3(p.X, p.Y, z), Math.Atan2(t.Y, t.X), f);
    }

    private static Vec2 Centroid(IReadOnlyList<Vec2> loop) => Polygon2.Centroid(loop);

    /// <summary>Where the referenced element sat when the tag was held, with the spot on its axis when it
    /// has one.</summary>
    public static Frame? Held(Entity tag)
    {
        // Held data needs a point with three parts; anything less counts as not held.
        if (tag.Attrs[Key] is not JsonObject h || h["p"] is not JsonArray p || p.Count < 3) return null;
        // The first of f, s, e that holds a number becomes the spot, in that order, matching the
        // single key ToJson writes.
        var s = new[] { "f", "s", "e" }.Where(k => Json.Number(h[k]) != null).Select(k => (Spot?)new Spot(k, Json.Number(h[k])!.Value)).FirstOrDefault();
        return new Frame(new Vec3(Json.Number(p[0]) ?? 0, Json.Number(p[1]) ?? 0, Json.Number(p[2]) ?? 0), Json.Number(h["a"]) ?? 0, s);
    }

    private static JsonObject ToJson(Frame f)
    {
        var o = new JsonObject { ["p"] = new JsonArray(f.P.X, f.P.Y, f.P.Z), ["a"] = f.A };
        if (f.On is {} s) o[s.On] = s.V;
        return o;
    }

    /// <summary>Where the world runs in a view: in plan X runs right and Y up, whatever the camera says; a
    /// section or elevation across sections, or without a looking direction, has no axes.</summary>
    public static (Vec3 Right, Vec3 Up, bool Plan)? Axes(IModelView m, Entity view) => (view.Str("kind") ?? "plan") switch
    {
        "plan" => (new(1, 0, 0), new(0, 1, 0), true),
        "section" or "elevation" when !AcrossSections.Is(view) && Views.Look(view) is { } l => (new Vec3(l.Y, -l.X, 0), Vec3.UnitZ, false),
        "plane" => RefPlanes.Spec(view, false).Frame is var fr ? ((Vec3, Vec3, bool)?)(fr.Right, fr.Up, false) : null,
        _ => null
    };

    /// <summary>How a tag moves with what it names, in its view's axes. In plan it turns with the element
    /// about the held point and moves with it; elsewhere it only moves. Null when nothing changed.</summary>
    public static Func<Vec2, Vec2>? Shift(Frame was, Frame now, Vec3 right, Vec3 up, bool plan)
    {
        if (plan)
        {
            var (a, b) = (new Vec2(was.P.X, was.P.Y), new Vec2(now.P.X, now.P.Y));
            // Wraps the turn into -π..π, so a full turn of the element counts as no turn and the
            // tag keeps its angle.
            var r = Math.IEEERemainder(now.A - was.A, Math.Tau);
            var (w, shift) = (b - a, b);
            // Null when the element neither moved nor turned, so callers leave the tag's points
            // untouched.
            if (w.Length < 1e-9 && Math.Abs(r) < 1e-9) return null;

            var c = Math.Cos(r);
            var s = Math.Sin(r);
            return corner =>
            {
                var off = corner - a;
                // Rotates each point about the old held point and sets it down at the new one. A
                // 90° turn with the element moved from (0,0) to (5,0) takes a corner at (1,0) to
                // (5,1).
                return shift + new Vec2(off.X * c - off.Y * s, off.X * s + off.Y * c);
            };
        }
        var v = now.P - was.P;
        // Outside plan only the move counts, projected onto the view's right and up axes, so a
        // shift along the look direction gives no movement.
        var d = new Vec2(Vec3.Dot(v, right), Vec3.Dot(v, up));
        return d.Length < 1e-9 ? null : corner => corner + d;
    }

    /// <summary>
    /// Null when there is no element, no held data, or the element can't be placed now.
    /// </summary>
    public static Func<Vec2, Vec2>? Follow(IModelView m, Entity tag, Entity? e, Vec3 right, Vec3 up, bool plan, Func<string, ElementGeometry?>? geometry)
        => e != null && Held(tag) is { } was && Of(m, e, was.On, geometry) is { } now
            ? Shift(was, now, right, up, plan)
            : null;

    /// <summary>Record where a held tag now stands, so it can be held next time.</summary>
    public static void Hold(IModelView m, JsonObject attrs, Entity? e, bool plan, Func<string, ElementGeometry?>? geometry, Placement2D? carry = null)
    {
        // With no element, the held data is dropped, so the tag follows nothing afterwards.
        if (e == null)
        {
            attrs.Remove(Key);
            return;
        }
        // On a path, in plan, the tag's end keeps its distance from the nearer end of the path; otherwise
        // the tag holds the path's middle.
        Spot? on = null;
        if (IsPath(e))
        {
            var c = PathCurve.Of(e);
            // Only in plan, and only on a path longer than zero, is the leader's end projected;
            // the projection is clamped into the path's length.
            double? at = plan && attrs["end"] is JsonArray t && c.Length > 1e-9 ? Math.Clamp(c.Project(Pt(t)), 0, c.Length) : null;
            // The spot measures from whichever end is nearer to the leader's end. On a 10 m path
            // with the end projecting to 7, that gives ("e", 3), so lengthening the path at its
            // start leaves the tag 3 from the far end.
            on = at is double s ? (s <= c.Length / 2 ? new Spot("s", s) : new Spot("e", c.Length - s)) : new Spot("f", .5);
        }
        if (Of(m, e, on, geometry) is {} f)
        {
            attrs[Key] = ToJson(f);
            return;
        }
        // The element can't be placed: carry the held point with the given placement instead.
        if (carry != null && attrs[Key] is JsonObject && Held(new Entity("", "IfcAnnotation", "", attrs)) is {} h)
        {
            var p = carry.Point(new Vec2(h.P.X, h.P.Y));
            attrs[Key] = ToJson(h with { P = new Vec3(p.X, p.Y, h.P.Z) });
        }
    }

    /// <summary>The model with this tag's own point where it'd move to, so any view prints it right.</summary>
    public static JsonObject Baked(IModelView m, Entity tag, Func<string, ElementGeometry?>? geometry)
    {
        var attrs = tag.CloneAttrs();
        var e = m.Get(tag.Str("element") is { } id ? id : "");
        // Without an element, a view or axes for that view, the attributes come back as a copy
        // that is otherwise unchanged.
        if (e == null || Views.Find(m, tag.Str("viewId") is { } v ? v : "") is not { } view
            || Axes(m, view) is not { } axes) return attrs;
        var (right, up, plan) = axes;
        // The tag's own points follow the element: where it stands, its elbow and its leader's end.
        if (Follow(m, tag, e, right, up, plan, geometry) is { } follow)
            foreach (var n in new[] { "at", "elbow", "end" })
                if (attrs[n] is JsonArray) attrs[n] = J(follow(Pt(attrs[n]!)));
        // The points are moved first, then the hold is taken again from the element's new place,
        // so the next follow starts from here.
        Hold(m, attrs, e, plan, geometry);
        return attrs;
    }

    /// <summary>Whether a tag sits in a plan view, where its text follows what it names.</summary>
    public static bool InPlan(IModelView m, Entity tag) => Views.Find(m, tag.Str("viewId") is { } v ? v : "") is { } view && Axes(m, view) is { Plan: true };
    public static bool IsTag(Entity e) => e.Class == "IfcAnnotation" && e.PredefinedType == "TAG";
}
