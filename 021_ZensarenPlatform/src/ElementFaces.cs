using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// One bounded face of a world object, in world coordinates: the boundary in order, the outward normal and a
/// label, optionally with holes. This is the elements' collection made concrete enough for geometry and
/// furniture to stand on — a slab's top, a wall's faces, an opening's edge. A curved face or a two-point
/// outline is an edge rather than an area.
/// </summary>
public sealed record ElementFace(string Role, string Label,
    IReadOnlyList<Vec3> Outline, Vec3 Normal,
    IReadOnlyList<IReadOnlyList<Vec3>>? Holes = null, bool Curve = false)
{
    /// <summary>An edge has a horizontal neighbour it can attach to: a curved face, or a one-edge lip.</summary>
    public bool IsEdge => Curve || Outline.Count == 2;

    public Vec3 Centre
    {
        get { return Outline.Count == 0 ? Vec3.Zero : new Vec3(Outline.Average(p => p.X), Outline.Average(p => p.Y), Outline.Average(p => p.Z)); }
    }
    public double Size
    {
        get
        {
            // An edge's size is its polyline length, not an area; a closed curve gets no closing
            // segment.
            if (IsEdge) return Outline.Zip(Outline.Skip(1), (a, b) => (b - a).Length).Sum();
            // The Newell normal's length equals the ring's area, so its dot with the unit normal
            // gives the area on the face's plane, whichever way the ring winds.
            double Area(IReadOnlyList<Vec3> ring) => Math.Abs(Vec3.Dot(VecMath.NewellNormal(ring), Normal.Normalized()));
            return Area(Outline) - (Holes?.Sum(Area) ?? 0);
        }
    }

    public JsonObject ToJson()
    {
        var j = new JsonObject { ["role"] = Role, ["label"] = Label, ["edge"] = IsEdge, ["curve"] = Curve, ["size"] = Math.Round(Size, 6), ["normal"] = new JsonArray(Normal.X, Normal.Y, Normal.Z) };
        // Holes are not written out, though size already subtracts them.
        j["outline"] = new JsonArray(Outline.Select(p => (JsonNode)new JsonArray(p.X, p.Y, p.Z)).ToArray());
        return j;
    }
}

/// <summary>
/// A kind can state its faces, in world coordinates. The vocabulary's role-coded subparts are the generic
/// source; a class whose faces are not roles (a space's boundary) registers here instead.
/// </summary>
public interface IElementFaces
{
    bool Covers(string ifcClass);
    IReadOnlyList<ElementFace> FacesOf(Entity entity, IModelView model);
    /// <summary>
    /// Providers needing services override this; by default it ignores them.
    /// </summary>
    public IReadOnlyList<ElementFace> FacesOf(Entity entity, IModelView model, IServices services) => FacesOf(entity, model);
}

/// <summary>The collection's query and the ground-contact helpers shared by every module that meets a face.</summary>
public static class ElementFaces
{
    public static void Register(IModuleRegistry r)
    {
        r.Query("core.faces", (q, a) =>
        {
            var e = q.Model.Get((string)a["id"] ?? "");
            return e is null ? null : new JsonArray(Of(q.Services, e, q.Model).Select(f => (JsonNode)f.ToJson()).ToArray());
        });
        // The face under a world point and a view ray: the same reach and preference everything else uses, so a
        // query's pick and a window's trim agree.
        r.Query("core.faceAt", (q, a) =>
        {
            var e = q.Model.Get((string)a["id"] ?? "");
            Vec3? p = a["point"] is null || Vec(a["point"]) is not { } pp ? null : pp;
            if (e is null || p is null) return null;
            return At(Of(q.Services, e, q.Model), (Vec3)p, Vec(a["normal"]))?.ToJson();
        });
    }

    /// <summary>
    /// A two-number array is read as a point at Z 0; anything else is null.
    /// </summary>
    private static Vec3? Vec(JsonNode? n) => n is JsonArray arr && arr.Count >= 2 && Json.Number(arr[0]) is { } x && Json.Number(arr[1]) is { } y ? new Vec3(x, y, arr.Count > 2 ? Json.Number(arr[2]) ?? 0 : 0) : null;
    /// <summary>
    /// The first registered provider covering the class wins; with none, the element has no faces.
    /// </summary>
    public static IReadOnlyList<ElementFace> Of(IServices services, Entity e, IModelView m) => services.All<IElementFaces>().FirstOrDefault(f => f.Covers(e.Class))?.FacesOf(e, m, services) ?? [];
    /// <summary>One named face of the element, or null.</summary>
    public static ElementFace? Find(IServices services, Entity e, IModelView m, string role) => Of(services, e, m).FirstOrDefault(f => f.Role == role);
    /// <summary>
    /// A face from a world point and an optional view normal: with a normal, the face turned that way that lies
    /// nearest the point; without one, the nearest upright face within reach, else a level face over the point.
    /// </summary>
    public static ElementFace? At(IReadOnlyList<ElementFace> faces, Vec3 point, Vec3? normal, double reach = 0.3)
    {
        // Edges have no area to pick, so they are never returned.
        var candidates = faces.Where(f => !f.IsEdge).ToList();
        if (normal is { } v)
        {
            var n = v.Normalized();
            // Faces turned within about 45° of the view ray qualify. Plane distance ranks them,
            // and a point outside the outline costs a further 0.5 plus its plan distance, so a
            // face containing the point wins over a nearer plane.
            return candidates.Where(f => Vec3.Dot(f.Normal.Normalized(), n) > 0.7).OrderBy(f => Math.Abs(Vec3.Dot(point - f.Outline[0], f.Normal.Normalized())) + (Inside(f, point) ? 0 : .5 + PlanDistance(f, point.Xy))).FirstOrDefault();
        }
        // Upright faces have |Z| of the normal under 0.3 and count only within reach of the point
        // in plan, nearest first.
        var horizontal = candidates.Where(f => Math.Abs(f.Normal.Normalized().Z) < .3).Select(f => (f, PlanDistance(f, point.Xy))).Where(x => x.Item2 <= reach).OrderBy(x => x.Item2).Select(x => x.f).FirstOrDefault();
        // Level faces qualify only if the point lies inside their plan outline; ordering by Z puts
        // downward faces before upward ones.
        return horizontal ?? candidates.Where(f => Math.Abs(f.Normal.Normalized().Z) > .7 && Polygon2.Contains(f.Outline.Select(p => p.Xy).ToList(), point.Xy)).OrderBy(f => f.Normal.Z).FirstOrDefault();
    }
    private static bool Inside(ElementFace f, Vec3 p)
    {
        var (u, v) = VecMath.PlaneBasis(f.Normal.Normalized());
        var poly = f.Outline.Select(q => VecMath.Project(q, u, v)).ToList();
        var point = VecMath.Project(p, u, v);
        if (Polygon2.Contains(poly, point)) return true;
        // A point within 0.01 of the outline counts as inside, so picks on a boundary still hit.
        for (var i = 0; i < poly.Count; i++) if (Polyline2.SegmentDistance(point, poly[i], poly[(i + 1) % poly.Count]) < .01) return true;
        return false;
    }
    /// <summary>
    /// Distance in plan to the closed outline, closing edge included; an empty outline gives
    /// double.MaxValue.
    /// </summary>
    private static double PlanDistance(ElementFace f, Vec2 p) { var a = f.Outline.Select(q => q.Xy).ToList(); var d = double.MaxValue; for (var i = 0; i < a.Count; i++) d = Math.Min(d, Polyline2.SegmentDistance(p, a[i], a[(i + 1) % a.Count])); return d; }
    /// <summary>A thing lying on the ground along a plan line (slope, fold or plotline): the low rim the things standing on it meet.</summary>
    public static ElementFace Along(string role, string label, IReadOnlyList<Vec2> line, double z, Vec3 normal) =>
        new(role, label, line.Select(p => p.At(z)).ToList(), normal, null, true);
    /// <summary>A rectangular vertical face on a plan segment, wound to face its outward side.</summary>
    public static ElementFace Upright(string role, string label, Vec2 a, Vec2 b, double z0, double z1, Vec2 outward)
    {
        var normal = new Vec3(outward.X, outward.Y, 0).Normalized();
        // Cross of the plan direction with up points to the segment's right, so a positive dot
        // means the outward side is right of a→b and the outline keeps a→b order; otherwise it
        // starts from b.
        var left = Vec3.Dot(Vec3.Cross(new Vec3(b.X - a.X, b.Y - a.Y, 0), Vec3.UnitZ), normal) > 0;
        var first = left ? a : b; var second = left ? b : a;
        // Outline runs bottom edge first, then up and back along the top, giving an anticlockwise
        // ring seen from the outward side.
        return new(role, label, [first.At(z0), second.At(z0), second.At(z1), first.At(z1)], normal);
    }
    /// <summary>A horizontal face at a level, optionally with holes, outside up (or outside down for an overhang).</summary>
    public static ElementFace Level(string role, string label, IReadOnlyList<Vec2> outline, double z, bool down, IReadOnlyList<IReadOnlyList<Vec2>>? holes = null)
    {
        IReadOnlyList<Vec3> Ring(IReadOnlyList<Vec2> r, bool reverse) { var pts = reverse ? r.Reverse() : r; return pts.Select(p => p.At(z)).ToList(); }
        // The outer ring is normalised to anticlockwise in plan so that reversing it for a
        // downward face is enough to wind it anticlockwise from below.
        var outer = Polygon2.EnsureCcw(outline);
        return new(role, label, Ring(outer, down), down ? -Vec3.UnitZ : Vec3.UnitZ,
            holes?.Select(h => (IReadOnlyList<Vec3>)Ring(Polygon2.EnsureCcw(h), !down)).ToList());
    }
}
