using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Model.Json;
namespace Zensaren.Studio;

/// <summary>
/// Push/pull of solids, the way IFC models them: a face pushed by a distance becomes a prism of its
/// own, and one pushed into its host is subtracted from it by an IfcRelInterferesElements. A solid
/// made this way can be pushed again, which changes its depth, its sketch or its steps.
/// </summary>
public sealed partial class StudioModule : IZensarenModule, IGeometryFilter
{
    private static JsonNode PushPull(ICommandContext ctx, JsonObject a)
    {
        var d = Number(a["distance"])
            ?? throw new CommandException("How far: type a distance (negative pushes in).");
        // A distance under 1e-6 would make a solid with no thickness, so it is refused here and in
        // SetPush and SetDepth.
        if (Math.Abs(d) < 1e-6) throw new CommandException("Push or pull by more than nothing.");
        var (e, latest, p, n) = RequirePick(ctx, a, "a face");
        var face = BrepPick.Face(latest, p, n) ?? throw new CommandException("There is no flat face there.");
        var cut = CutFaceAt(ctx, e, p, n);
        if (cut is not null)
        {
            var (origin, cutFace) = cut.Value;
            // A face of a cut is a face of the cutting solid seen from the host, so pushing it out
            // makes the cut shallower: the distance flips sign, except for a prism, whose negative
            // depth already moves toward zero as the distance is added.
            return PushStudio(ctx, origin, cutFace, p, origin.Str("operation") == "prism" ? d : -d);         // the cut, pushed the other way
        }
        // A drawn region on top of a body or a planar surface pushes as such.
        var region = RegionOnFace(ctx.Model, face, p);
        if (region is not null)
        {
            // A region that cuts holes into the face is made as a sketch solid on the face and
            // tied to the region, rather than as a loose prism.
            if (!region.FaceHoles) return PushRegionPrism(ctx, e, face, region, d);
            var request = new JsonObject
            {
                ["id"] = e.Id, ["point"] = a["point"]?.DeepClone(), ["normal"] = a["normal"]?.DeepClone(),
                ["distance"] = d, ["outline"] = new JsonArray(region.Outline.Select(q => Features.J(q)).ToArray()),
            };
            var sketchSolid = OnFace(ctx, request).AsObject();
            sketchSolid["region"] = true;
            SketchConstraints.TieRegion(ctx, (string)sketchSolid["planeId"]!, (string)sketchSolid["sketchId"]!);
            return sketchSolid;
        }
        // A solid that carries an operation was made by push/pull, sketch or extrusion, so it is
        // resized in place instead of getting a new solid on top.
        if (e.Str("operation") is not null) return PushStudio(ctx, e, face, p, d);   // a solid: resize it
        var storey = Spatial.StoreyOf(ctx.Model, e.Id)
            ?? throw new CommandException($"„{e.Name}” is not an element.");
        // The material is taken from the body part the picked face belongs to, so a pulled solid
        // matches that part; with no matching part it has none.
        var body = ctx.Query.Geometry(e.Id)?.Parts.FirstOrDefault(x => BrepPick.Face([x.Solid], p, n) is not null);
        var prismAttrs = new JsonObject
        {
            ["operation"] = "prism", ["depth"] = d, ["normal"] = Features.J(face.Normal),
            ["host"] = e.Id,
            ["outline"] = new JsonArray(face.Outer.Select(q => Features.J(q)).ToArray()),
            ["holes"] = new JsonArray(face.Holes.Select(h => (JsonNode)new JsonArray(h.Select(q => Features.J(q)).ToArray())).ToArray()),
        };
        if (body?.Material is { } material) prismAttrs["material"] = material;
        // A negative depth marks the prism as a void; the subtract relation below is what cuts it
        // from the host.
        if (d < 0) prismAttrs["void"] = true;
        var message = d > 0 ? $"Pulled from {e.Name}" : $"Pushed into {e.Name}";
        var solid = new Entity(ctx.NewId(), "IfcBuildingElementProxy", message, prismAttrs);
        ctx.Add(solid);
        Spatial.Contain(ctx, storey.Id, solid.Id);
        if (d < 0)
            ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelInterferesElements", e.Id, [solid.Id],
                new JsonObject { ["interferenceType"] = "Subtract", ["name"] = "Zensaren push" }));
        return new JsonObject { ["how"] = d > 0 ? "solid" : "cut", ["id"] = solid.Id };
    }

    /// <summary>Push or pull one step of a solid made by push_pull.</summary>
    private static JsonNode PushStudio(ICommandContext ctx, Entity e, BrepFace face, Vec3 p, double d)
    {
        var how = e.Str("operation");
        // A prism simply adds d to its depth, so pushing a pulled solid past zero turns it into a
        // cut, and SetDepth adds the interference.
        if (how == "prism") { SetDepth(ctx, e, e.Num("depth") + d); return new JsonObject { ["how"] = "depth", ["id"] = e.Id }; }
        if (how == "extrude") { if (Parametric(ctx, e, face, d) is { } p0) return new JsonObject { ["how"] = p0, ["id"] = e.Id }; }
        var features = Features0(e);
        // The picked point is projected onto the face plane so the recorded step lies exactly on
        // the face, whatever small offset the pick had.
        var point = p - face.Normal * Vec3.Dot(p - face.Outer[0], face.Normal);
        features.Add(new JsonObject { ["op"] = "pushPull", ["point"] = Features.J(point),
            ["normal"] = Features.J(face.Normal), ["distance"] = d });
        WriteFeatures(ctx, e, features);
        return new JsonObject { ["how"] = "step", ["id"] = e.Id };
    }

    /// <summary>Push a drawn 2D region on a body or a planar surface into a solid of its own, contained
    /// on the host's storey; pushed in, it is subtracted from the host.</summary>
    private static JsonNode PushRegionPrism(ICommandContext ctx, Entity e, BrepFace face, FaceRegion region, double d)
    {
        var storey = Spatial.StoreyOf(ctx.Model, e.Id) ?? throw new CommandException("„" + e.Name + "” is not an element.");
        var attrs = new JsonObject
        {
            ["operation"] = "prism", ["depth"] = d, ["normal"] = Features.J(face.Normal), ["host"] = e.Id,
            ["outline"] = new JsonArray(region.Outline.Select(q => Features.J(q)).ToArray()),
            ["holes"] = new JsonArray(region.Holes.Select(h => (JsonNode)new JsonArray(h.Select(q => Features.J(q)).ToArray())).ToArray()),
        };
        if (d < 0) attrs["void"] = true;
        var solid = new Entity(ctx.NewId(), "IfcBuildingElementProxy",
            d > 0 ? "Pulled from " + e.Name : "Pushed into " + e.Name, attrs);
        ctx.Add(solid);
        Spatial.Contain(ctx, storey.Id, solid.Id);
        if (d < 0)
            ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelInterferesElements", e.Id, [solid.Id],
                new JsonObject { ["interferenceType"] = "Subtract", ["name"] = "Zensaren push" }));
        return new JsonObject { ["how"] = d > 0 ? "solid" : "cut", ["id"] = solid.Id, ["region"] = true };
    }

    /// <summary>Set the distance of a solid made by push/pull.</summary>
    private static JsonNode? SetPush(ICommandContext ctx, JsonObject a)
    {
        var e = Solid(ctx.Model, (string)a["id"]!);
        if (e.Str("operation") != "prism") throw new CommandException("That is not a pushed or pulled face.");
        var dNull = Number(a["distance"]);
        if (dNull is null) throw new CommandException("Give the distance (negative pushes in).");
        var d = dNull.Value;
        if (Math.Abs(d) < 1e-6) throw new CommandException("Push or pull by more than nothing.");
        SetDepth(ctx, e, d);
        return null;
    }

    /// <summary>
    /// Change how far a prism goes, keeping the rest. The interference with the host is kept in
    /// step (added going negative, taken away going positive).
    /// </summary>
    private static void SetDepth(ICommandContext ctx, Entity e, double d)
    {
        if (Math.Abs(d) < 1e-6)
            throw new CommandException("That would leave nothing: remove it instead.");
        var attrs = e.CloneAttrs();
        attrs["depth"] = d;
        var host = e.Str("host");
        var cuts = ctx.Model.Relations.Where(x => x.Class == "IfcRelInterferesElements"
            && x.Related.Contains(e.Id)).ToList();
        if (d < 0)
        {
            attrs["void"] = true;
            // The relation is added only when none exists and the host still exists, so repeated
            // pushes never stack duplicate cuts.
            if (cuts.Count == 0 && host is not null && ctx.Model.Get(host) is not null)
                ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelInterferesElements", host, [e.Id],
                    new JsonObject { ["interferenceType"] = "Subtract", ["name"] = "Zensaren push" }));
        }
        else
        {
            attrs.Remove("void");
            // Only relations this command made are removed; any other interference on the solid is
            // left as it is.
            foreach (var cut in cuts.Where(x => (string?)x.Attrs?["name"] == "Zensaren push"))
                ctx.RemoveRelation(cut.Id);
        }
        ctx.Replace(e.With(attrs: attrs));
    }

    /// <summary>
    /// Re-sketch an extruded solid: push or pull a face and the solid follows without rebuilding.
    ///   - the start or end cap: the depth (and offset) grow or shrink along the pushed direction
    ///   - a side the sketch made straight: its edge moves in the plane
    /// Anything else is left to a recorded push step.
    /// </summary>
    private static string? Parametric(ICommandContext ctx, Entity e, BrepFace face, double d)
    {
        // A solid that ends at another element or is placed elsewhere cannot simply follow its
        // sketch, so those go to a recorded step.
        if (e.Attrs["upTo"] is not null || Placed(e) is not null) return null;
        var planeEntity = ctx.Model.Get(e.Str("profile") ?? "");
        var plane = planeEntity is null ? null : PlaneOfSketch(ctx.Model, ctx.Services, planeEntity).Plane;
        if (planeEntity is null || plane is null) return null;
        var normal = plane.Normal;
        // With no stored depth, 1 is taken as the depth.
        var depth0 = e.NumOrNull("depth") ?? 1;
        var start = e.Num("offset") + (Flag(e.Attrs["symmetric"]) ? -depth0 / 2 : 0);
        // Lowest and highest plane distance of the solid along the sketch normal, whatever the
        // depth's sign. Example: offset 0, depth -2 gives (y0, y1) = (-2, 0); symmetric depth 4
        // gives start -2 and (-2, 2).
        var (y0, y1) = (Math.Min(start, start + depth0), Math.Max(start, start + depth0));
        double depth, offset;
        double planeDepth = Vec3.Dot(face.Outer[0] - plane.Origin, normal);
        double faceNormal = Vec3.Dot(face.Normal, normal);
        if (Math.Abs(faceNormal) > 0.999)
        {
            // Only a cap that lies on the solid's current end counts: a face facing the normal
            // must sit at y1, one facing away at y0, within 1e-4. Any other parallel face falls
            // back to a recorded step.
            if (faceNormal > 0
                ? Math.Abs(planeDepth - y1) > 1e-4
                : Math.Abs(planeDepth - y0) > 1e-4)
                return null;
            (offset, depth) = faceNormal > 0 ? (y0, y1 - y0 + d) : (y0 - d, y1 - y0 + d);
            if (depth < 1e-6)
                throw new CommandException("That would push the solid's end through its other end.");
            // The solid keeps the sign of its original depth, so a negative extrusion still runs
            // downward; its offset is then the far end. Example: depth0 -3, offset -1, depth 4
            // gives depth -4 and offset 3.
            var attrs0 = e.CloneAttrs(); attrs0["depth"] = Math.Sign(depth0) * depth; attrs0["offset"] = depth0 > 0 ? offset : offset + depth;
            attrs0.Remove("symmetric");     // now from the plane to the sketched cap
            // Feature points on the moved cap travel with it, so steps cut into that end stay on
            // it.
            attrs0["features"] = MoveOnPlane(attrs0["features"] as JsonArray, face, d);
            ctx.Replace(e.With(attrs: attrs0));
            return "depth";
        }
        // A side face must be square to the sketch plane within the Past tolerance, and a tapered
        // solid's sides are not straight copies of the sketch edges, so neither can move an edge.
        if (Math.Abs(faceNormal) > Past || Math.Abs(e.Num("taper")) > 1e-9) return null;
        var dir = (new Vec2(Vec3.Dot(face.Normal, plane.Right), Vec3.Dot(face.Normal, plane.Up))).Normalized();
        var pts = face.Outer.Select(q => new Vec2(Vec3.Dot(q, plane.Right), Vec3.Dot(q, plane.Up))).ToList();
        // The profile sketch is tried first, then the hole sketches on the same plane, so an inner
        // hole side can be pushed as well as an outer side.
        foreach (var s in Sketches.HoleOutlines(ctx.Model, planeEntity, ProfileIds(ctx.Model))
            .Where(x => x.Ids[0] != planeEntity.Id).Select(x => x.Ids[0]).Prepend(planeEntity.Id))
        {
            var sketch = ctx.Model.Get(s);
            if (sketch is null) continue;
            if (Drafts.ShapeOf(sketch) is not Polyline poly || !poly.Closed) continue;
            var count = poly.Pts.Count;
            for (var i = 0; i < count; i++)
            {
                var a2 = poly.Pts[i];
                var edge = poly.Pts[(i + 1) % count] - a2;
                if (edge.Length < 1e-9) continue;
                var u = edge * (1 / edge.Length);
                var across = new Vec2(-u.Y, u.X);
                if (Math.Abs(Vec2.Dot(across, dir)) < 0.999) continue;
                // The edge must have every face point on or behind it, which makes it the sketch
                // boundary that swept this face rather than an inner line that happens to be
                // parallel.
                if (pts.Any(q => Vec2.Dot(across, q - a2) > 0.0001)) continue;     // edge is a boundary
                var along = pts.Select(q => Vec2.Dot(u, q - a2)).ToList();
                // The face must lie within the edge's span (1e-4 slack), so a face swept by
                // another collinear edge is not taken for this one.
                if (along.Min() < -1e-4 || along.Max() > edge.Length + 1e-4) continue;
                Drafts.Require(ctx.Model, sketch.Id, true);
                var by = dir * d;
                var moved = MoveEdge(poly.Pts, i, by);
                Drafts.Set(ctx, sketch, new Polyline(moved, true));
                // The steps that swept it are points on that plane: move them with it.
                if (e.Attrs["features"] is JsonArray swept && swept.Count > 0)
                {
                    var movedAttrs = e.CloneAttrs(); movedAttrs["features"] = MoveOnPlane(swept, face, d); ctx.Replace(e.With(attrs: movedAttrs));
                }
                return "sketch";
            }
        }
        return null;
    }
    /// <summary>Move a sketch edge by `by`, keeping the adjacent edges on their lines: their end points
    /// slide to meet the moved edge, so the result stays straight and closes.</summary>
    private static List<Vec2> MoveEdge(IReadOnlyList<Vec2> pts, int i, Vec2 by)
    {
        var n = pts.Count;
        var done = new List<Vec2>(pts);
        var a = pts[i] + by;
        var b = pts[(i + 1) % n] + by;
        // Each end point is moved to where the neighbouring edge's line meets the moved edge, so
        // neighbours keep their direction and the polyline stays closed.
        done[i] = Meet(pts[(i - 1 + n) % n], pts[i], a, b, a);
        done[(i + 1) % n] = Meet(pts[(i + 1) % n], pts[(i + 2) % n], a, b, b);
        return done;
    }
    private static Vec2 Meet(Vec2 p, Vec2 q, Vec2 r, Vec2 s, Vec2 fallback)
    {
        var d1 = q - p; var d2 = s - r;
        var den = Vec2.Cross(d1, d2);
        // Parallel lines have no meeting point; the end point then just moves with the edge.
        return Math.Abs(den) < 1e-12 ? fallback : p + d1 * (Vec2.Cross(r - p, d2) / den);
    }

    /// <summary>Moves the feature points that lie on the face's plane by `d` along its normal.</summary>
    private static JsonArray? MoveOnPlane(JsonArray? features, BrepFace face, double d)
    {
        if (features is null) return null;
        // The stored array is left untouched; the caller writes the moved copy back.
        var copy = (JsonArray)features.DeepClone();
        foreach (var f in copy.OfType<JsonObject>())
        {
            foreach (var k in new[] { "point", "a", "b" })
            {
                if (Features.P(f[k]) is not { } p) continue;
                // Only points within 1e-4 of the face plane move; points elsewhere in the solid
                // stay fixed.
                if (Math.Abs(Vec3.Dot(p - face.Outer[0], face.Normal)) < 1e-4) f[k] = Features.J(p + face.Normal * d);
            }
            // Edge points on the plane move along with it.
            if (f["edges"] is JsonArray e)
            {
                foreach (var row in e.OfType<JsonArray>())
                    for (var i = 0; i < row.Count; i++)
                        if (Features.P(row[i]) is { } p && Math.Abs(Vec3.Dot(p - face.Outer[0], face.Normal)) < 1e-4)
                            row[i] = Features.J(p + face.Normal * d);
            }
        }
        return copy;
    }

    private static List<JsonObject> Features0(Entity e)
        => (e.Attrs["features"] as JsonArray)?.OfType<JsonObject>().Select(f => (JsonObject)f.DeepClone()).ToList()
           ?? [];

    private static void WriteFeatures(ICommandContext ctx, Entity e, List<JsonObject> list)
    {
        var attrs = e.CloneAttrs();
        // An empty list removes the key entirely instead of storing an empty array.
        if (list.Count == 0) attrs.Remove("features");
        else attrs["features"] = new JsonArray(list.Select(f => (JsonNode)f.DeepClone()).ToArray());
        ctx.Replace(e.With(attrs: attrs));
    }

    private static (Entity solid, List<JsonObject> features, int i) Step(IModelView m, JsonObject a)
    {
        var e = Solid(m, (string)a["id"]!);
        var features = Features0(e);
        // A missing index becomes -1 and is refused as "no such step", as is any index past the
        // end.
        var i = (int)(Number(a["index"]) ?? -1);
        if (i < 0 || i >= features.Count) throw new CommandException("There is no such step.");
        return (e, features, i);
    }
}
