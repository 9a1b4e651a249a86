using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Studio;

/// <summary>3D: solids, walls, decks and booleans, drawn first on a 2D plane and then lifted.</summary>
public sealed partial class StudioModule : IZensarenModule, IGeometryFilter
{
    // The middle of the box around a list of points.
    static Vec2 Vec2Mid(IReadOnlyList<Vec2> l) =>
        new((l.Min(p => p.X) + l.Max(p => p.X)) / 2, (l.Min(p => p.Y) + l.Max(p => p.Y)) / 2);

    /// <summary>
    /// Shortens a path along its own length: a positive amount eats segments from that end, a
    /// negative one extends the end segment outward along its direction. The input list is never
    /// changed; a result shorter than two points is empty.
    /// </summary>
    static List<Vec3> Trim(List<Vec3> path, double atStart, double atEnd)
    {
        // Walks from the front, dropping whole segments until the remainder falls inside one, then
        // slides that first point forward. For segments of 3 and 4 cut by 5, the first goes, and
        // the new start sits 2 along the second.
        static List<Vec3> Cut(List<Vec3> q, double by)
        {
            while (by > 1e-12 && q.Count >= 2)
            {
                var seg = (q[1] - q[0]).Length;
                // The 1e-9 margin means a cut that ends within a hair of a vertex drops the
                // segment, so no near-zero first segment is left.
                if (seg > by + 1e-9) { q[0] += (q[1] - q[0]).Normalized() * by; break; }
                by -= seg; q.RemoveAt(0);
            }
            return q;
        }

        var p = path.ToList();
        if (p.Count < 2) return p;
        // Extensions are applied before cuts, so a negative amount at one end never changes how
        // far the other end is cut.
        if (atStart < 0)
            p[0] -= (p[1] - p[0]).Normalized() * -atStart;
        if (atEnd < 0)
            p[^1] += (p[^1] - p[^2]).Normalized() * -atEnd;
        if (atStart > 0) p = Cut(p, atStart);
        // The end is cut by reversing, cutting from the front, and reversing back, so one helper
        // serves both ends.
        if (atEnd > 0) { p.Reverse(); p = Cut(p, atEnd); p.Reverse(); }
        return p.Count < 2 ? new() : p;
    }

    // A body out of its own numbers. With an inner offset it is the hollow of the body: a little
    // narrower, a little shorter, a little lower, on the same axis; an open end goes through.
    static (Solid?, string?) PrimitiveBody(Entity e, Inner? inner)
    {
        var shape = e.Str("shape") ?? "box";
        var at = Features.P(e.Attrs["at"]) ?? Vec3.Zero;
        var width = e.Num("width", 0);
        var length = e.Num("length", 0);
        var height = e.Num("height", 0);
        var radius = e.Num("radius", 0);
        var radius2 = e.Num("radius2", 0);
        (int, int)? sides = null;
        if (inner is not null)
        {
            // The facet counts come from the outer radii, before the offset, so the hollow is
            // faceted like the outer body.
            sides = Solids.SidesOf(shape, radius, radius2);
            var by = inner.By;
            // An open end is pushed 0.001 past the outer face instead of stopping on it, so the
            // hollow goes through and leaves no skin of zero thickness.
            var bottom = inner.OpenStart ? -0.001 : by;
            var top = inner.OpenEnd ? -0.001 : by;
            switch (shape)
            {
                case "box":
                    width -= 2 * by;
                    length -= 2 * by;
                    height -= bottom + top;
                    at += new Vec3(0, 0, bottom);
                    break;
                case "cylinder":
                    radius -= by;
                    height -= bottom + top;
                    at += new Vec3(0, 0, bottom);
                    break;
                case "cone":
                    radius -= by;
                    radius2 = Math.Max(0, radius2 - by);
                    height -= bottom + top;
                    at += new Vec3(0, 0, bottom);
                    break;
                case "sphere":
                    radius -= by;
                    // A sphere or torus is shrunk around its centre; the lift by the offset keeps
                    // the hollow the same distance from the base as from the sides.
                    at += new Vec3(0, 0, by);
                    break;
                case "torus":
                    radius2 -= by;
                    at += new Vec3(0, 0, by);
                    break;
                default:
                    return (null, "a " + shape + " is not hollowed.");
            }

            // Only the sizes a shape uses are tested: a sphere's height or a box's radius is
            // ignored.
            if (width < 0 || length < 0
                || height <= 0 && shape is "box" or "cylinder" or "cone"
                || radius <= 0 && shape is "cylinder" or "cone" or "sphere"
                || radius2 <= 0 && shape == "torus")
                return (null, "the walls are too thick for its size.");
        }

        var swept = Solids.Primitive(shape, at, e.Num("rotation", 0), width, length, height, radius, radius2, sides);
        return (swept.Solid, swept.Problem);
    }

    // The points of a list, skipping what is not a point.
    static List<Vec3>? PointList(JsonNode? n) =>
        n is JsonArray a ? a.Select(Features.P).Where(p => p.HasValue).Select(p => p!.Value).ToList() : null;

    // A body from its stored parts.
    private static Solid? BodyOf(JsonObject body)
    {
        // Solids are cached by the stored object itself, so a body is rebuilt from its parts only
        // once while that object lives.
        if (_bodies.TryGetValue(body, out var solid)) return solid;
        var points = new List<Vec3>(); var tris = new List<(int, int, int)>();
        foreach (var part in (body["parts"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var (xyz, indices) = StoredBodies.ReadPart(part);
            // Each part's indices count from its own first point, so they are shifted by the
            // points already gathered. Two parts of 4 and 3 points: the second part's index 0
            // becomes 4.
            var o = points.Count;
            for (var i = 0; i + 2 < xyz.Length; i += 3)
                points.Add(new Vec3(xyz[i], xyz[i + 1], xyz[i + 2]));
            for (var i = 0; i + 2 < indices.Length; i += 3)
                tris.Add((indices[i] + o, indices[i + 1] + o, indices[i + 2] + o));
        }

        if (tris.Count == 0) return null;
        Solid? made;
        // A mesh that cannot be made into a solid counts as no body, not an error.
        try { made = SolidFromMesh.Build(points, tris, tag: "studio"); }
        catch (InvalidOperationException) { made = null; }

        if (made is null || made.Faces.Length == 0) return null;
        _bodies.AddOrUpdate(body, made);
        return made;
    }

    static void RegisterOnFace(IModuleRegistry r)
    {
        r.Command(OnFaceKey, "Draw on face", OnFace);
    }

    static JsonNode OnFace(ICommandContext ctx, JsonObject a)
    {
        var (element, parts, at, normal) = RequirePick(ctx, a, "the face to draw on");
        var face = BrepPick.Face(parts, at, normal)
            ?? throw new CommandException("There is no flat face there: shapes are drawn on flat faces.");
        var n = face.Normal;
        // The clicked point is pushed onto the face's plane along its normal, so a pick slightly
        // off the surface still places the plane on it.
        var origin = at - n * Vec3.Dot(at - face.Outer[0], n);

        Entity sketch, plane;
        // A sketch the caller already holds, instead of a shape drawn here: it lies on its own view.
        if (a["sketchId"] is JsonValue sid && (string?)sid is { } s)
        {
            sketch = Drafts.Require(ctx.Model, s, true);
            var shape = Drafts.ShapeOf(sketch);
            if (shape is not Circle && shape is not Polyline { Closed: true })
                throw new CommandException("Only a closed shape is pushed or pulled: close the outline first.");
            plane = ctx.Model.Get(sketch.Str("viewId") ?? "")
                ?? throw new CommandException("The sketch lies on no view.");
        }
        // A plane of the model's own, on the face.
        else
        {
            plane = PlaneOnFace(ctx, element, origin, n);
            // With no shape and no sketch given, only the plane is made or found; nothing is drawn
            // or pulled.
            if (a["outline"] is null && a["circle"] is null && a["arc"] is null)
                return new JsonObject { ["planeId"] = plane.Id, ["name"] = plane.Name };
            sketch = Drafts.Add(ctx, plane.Id, "0", shape: ShapeOnPlane(plane, a));
        }

        var result = new JsonObject { ["planeId"] = plane.Id, ["sketchId"] = sketch.Id };
        var depth = Json.Number(a["distance"]) ?? 0;
        // A distance under 1e-6 either way leaves the shape as a sketch with no solid.
        if (Math.Abs(depth) < 1e-6) return result;
        var profile = Drafts.ShapeOf(sketch);
        if (profile is Polyline { Closed: false } or Line)
            throw new CommandException("An open line stays a sketch: only a closed shape is pushed or pulled.");

        // Sketch, then pull: the closed profile goes through the extrude command. The solid takes the
        // storey of the element it was drawn on; a cut goes into that element.
        var storey = Spatial.StoreyOf(ctx.Model, element.Id)?.Id;
        var req = new JsonObject { ["profileId"] = sketch.Id, ["depth"] = depth };
        if (storey is not null) req["storeyId"] = storey;
        // A negative depth is a cut, and a cut needs an element with a storey to cut into.
        if (depth < 0)
        {
            if (storey is null) throw new CommandException("„" + element.Name + "” is not an element: nothing to cut into.");
            req["cut"] = new JsonArray(element.Id);
            req["name"] = "Cut into " + element.Name;
        }

        var id = (string)Create(ctx, req, "extrude")["id"]!;

        // A raised solid takes the material of the part the click went through.
        if (depth > 0 && ctx.Query.Geometry(element.Id) is { } under)
        {
            // The material is that of the first part whose flat face lies under the click, found
            // with the same pick as the face itself.
            var material = under.Parts
                .FirstOrDefault(x => BrepPick.Face(new[] { x.Solid }, at, normal) is not null)?.Material;
            if (material is not null && ctx.Model.Get(id) is { } piece)
            {
                var patch = piece.CloneAttrs();
                patch["material"] = material;
                ctx.Replace(piece.With(attrs: patch));
            }
        }

        result["id"] = id;
        result["how"] = depth > 0 ? "solid" : "cut";
        return result;
    }

    /// <summary>A shape on the plane of a drawing, from the owner's body: a line, an arc, a circle, a polyline.</summary>
    static Shape ShapeOnPlane(Entity view, JsonObject a)
    {
        var plane = RefPlanes.Of(view);
        Vec2 ProjectOn(Vec3 p) => new(Vec3.Dot(p - plane.Origin, plane.Right),
            Vec3.Dot(p - plane.Origin, plane.Up));

        if (a["arc"] is JsonObject ar)
            return ArcThrough(PointAt("start"), PointAt("through"), PointAt("end"))
                ?? throw new CommandException("The three points of the arc lie on a line.");
        // A missing arc point falls back to the zero vector before it is projected.
        Vec2 PointAt(string key) => ProjectOn(Features.P(ar[key]).GetValueOrDefault());

        if (a["circle"] is JsonObject c)
        {
            var center = Features.P(c["center"]) ?? throw new CommandException("A circle needs its centre.");
            var r = Json.Number(c["radius"]) ?? 0;
            if (r < 1e-4) throw new CommandException("A circle needs a radius.");
            return new Circle(ProjectOn(center), r);
        }

        var points = (a["outline"] as JsonArray ?? []).Select(Features.P).Where(p => p is not null)
            .Select(p => ProjectOn(p!.Value)).ToList();
        if (a["open"] is JsonValue ov && ov.TryGetValue<bool>(out var open) && open)
        {
            // Runs backward so removing a repeated point does not shift the ones still to be
            // checked.
            for (var i = points.Count - 1; i > 0; i--)
                if ((points[i] - points[i - 1]).Length < 1e-6) points.RemoveAt(i);
            if (points.Count < 2)
                throw new CommandException("A line on a face needs two points at least.");
            // A bare click-to-click segment stays the Line type; only a longer polyline is a Polyline.
            return points.Count == 2
                ? new Line(points[0], points[1])
                : new Polyline(points, false);
        }
        // A last point that repeats the first closes the loop and is dropped.
        if (points.Count > 1 && (points[0] - points[^1]).Length < 1e-6)
            points.RemoveAt(points.Count - 1);
        // No area means no loop at all.
        if (points.Count < 3 || Math.Abs(Polygon2.SignedArea(points)) < 1e-6)
            throw new CommandException("A shape on a face needs three corners at least, not in a line.");
        return new Polyline(points, true);
    }

    /// <summary>A plane of the model's own, at a spot, turned as the face is. One of a face's several
    /// shapes creates none of its own: they draw on the plane the first of them raised.</summary>
    static Entity PlaneOnFace(ICommandContext ctx, Entity element, Vec3 at, Vec3 normal)
    {
        // A plane already lying on the face is used again, not a second one.
        if (FacePlane(ctx.Model, at, normal) is { } found) return found;
        // The plane records the element it was raised on under OnFaceKey; ConsumedOnFace relies on
        // that key.
        var attrs = new JsonObject
        {
            ["kind"] = "plane", ["scale"] = 50, [OnFaceKey] = element.Id
        };
        foreach (var (key, value) in RefPlanes.OnFace(at, normal))
            attrs[key] = value?.DeepClone();
        var plane = new Entity(ctx.NewId(), "ZensarenView", element.Name + ", " + SideOf(normal), attrs);
        ctx.Add(plane);
        return plane;
    }

    /// <summary>A shape that was drawn on a face, swept into a solid and afterwards handed to
    /// Studio: its sketch and plane are Studio's then, not the shape's own copy. To the shape's
    /// primary surfaces, which know drawings, it is gone; to the dependency walk, which deletes
    /// no drawing of its own but sweeps one that has lost its source, it is not.</summary>
    public static bool ConsumedOnFace(Entity draft, IModelView m)
    {
        // A drawing counts as consumed only when it is a draft on a face plane and some Studio
        // solid with an operation uses it as its profile.
        if (draft.PredefinedType != "DRAFT") return false;
        var view = m.Get(draft.Str("viewId") ?? "");
        if (view is null || view.Str("kind") != "plane" || view.Str(OnFaceKey) is null) return false;
        return Classes.SelectMany(m.OfClass).Any(s => s.Str("operation") is not null && s.Str("profile") == draft.Id);
    }

    static Entity? FacePlane(IModelView m, Vec3 at, Vec3 normal)
    {
        foreach (var v in m.OfClass("ZensarenView"))
        {
            if (v.Str("kind") != "plane") continue;
            var plane = RefPlanes.Of(v);
            // The normals must point the same way within 1e-7 of the dot product, and the point
            // must lie within 1e-5 of the plane, so the face's back side gets a plane of its own.
            if (Vec3.Dot(plane.Normal, normal) > 1 - 1e-7 &&
                Math.Abs(Vec3.Dot(at - plane.Origin, plane.Normal)) < 1e-5)
                return v;
        }

        return null;
    }

    /// <summary>The closed region of a face's plane on which a point lies: a counter of the surface, the
    /// face's own outline included.</summary>
    internal static FaceRegion? RegionOnFace(IModelView m, BrepFace face, Vec3 p)
    {
        var normal = face.Normal;
        var plane = FacePlane(m, face.Outer[0], normal);
        if (plane is null) return null;
        var ps = RefPlanes.Of(plane);
        Vec2 Project(Vec3 q) => new(Vec3.Dot(q - ps.Origin, ps.Right), Vec3.Dot(q - ps.Origin, ps.Up));
        List<Vec3> Shell(List<Vec2> q) => q.Select(v => ps.Origin + ps.Right * v.X + ps.Up * v.Y).ToList();
        // One outline: the shapes drawn on the plane, the face's own edges, and its holes, all together.
        var segments = new List<(Vec2, Vec2)>();
        foreach (var d in Drafts.On(m, plane.Id))
        {
            var shape = Drafts.ShapeOf(d);
            if (shape is not null && d.Attrs["hatch"] is null)
                foreach (var poly in Drafts.Flatten(shape))
                    AddSegments(segments, poly, false);
        }
        // A face with nothing drawn on it has no region to offer.
        if (segments.Count == 0) return null;
        // The drawn shapes alone are copied before the face's edges are added, so islands are
        // found only among what was drawn.
        var blockers = segments.ToList();
        // The face's outline and its holes, as closed edge loops.
        AddSegments(segments, face.Outer.Select(Project).ToList(), true);
        var holeOutlines = face.Holes.Select(h => h.Select(Project).ToList()).ToList();
        foreach (var hole in holeOutlines) AddSegments(segments, hole, true);
        var region = SketchRegions.RegionAt(segments, Project(p));
        if (region is null) return null;
        // A loop counts as inside the region when it is strictly smaller and the middle of its
        // bounding box lies in the region.
        bool Within(List<Vec2> q) =>
            Math.Abs(Polygon2.SignedArea(q)) < Math.Abs(Polygon2.SignedArea(region)) - 1e-9 &&
            Polygon2.Contains(region, Vec2Mid(q));
        // The regions of the drawn shapes alone that lie in the picked region are islands to leave out of it.
        var regions = SketchRegions.Regions(blockers);
        var islands = regions.Where(Within).ToList();
        // An island inside another island is already left out with it.
        islands = islands.Where(q => !islands.Any(b => !ReferenceEquals(b, q) && Polygon2.Contains(b, Vec2Mid(q)))).ToList();
        // The face's own holes that lie in the region are cut out of it too.
        var cut = holeOutlines.Where(Within).ToList();
        var areas = Math.Abs(Polygon2.SignedArea(face.Outer.Select(Project).ToList()));
        // A region covering the whole face with no islands would add nothing, so none is returned.
        if (Math.Abs(Polygon2.SignedArea(region)) >= areas - 1e-9 && islands.Count == 0) return null;
        var shell = Shell(region);
        var extra = new List<List<Vec3>>();
        extra.AddRange(islands.Select(Shell));
        extra.AddRange(cut.Select(Shell));
        // The flag tells whether any of the face's own holes were cut out.
        return new(shell, extra, cut.Count > 0);
    }
}
