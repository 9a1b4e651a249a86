/*
 * Turns an element into a stored triangle-mesh body, and describes an element's solid exactly
 * (planes, lines, arcs, revolutions, skinned surfaces) when its operation allows it. MakeSolid
 * flattens the parts into one body anchored at their bottom centre, then either adds it beside the
 * element or replaces the element under the same id, re-creating its relations and storey
 * containment. ExactRaw picks a builder from the "operation" attribute, applies the element's
 * placement, and returns a tolerance; Exact then has ExactCheck.Fit test the result against the
 * faceted solid. Each refusal comes back as a reason string instead of a body.
 */
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

public sealed partial class StudioModule : IZensarenModule, IGeometryFilter
{
    /// <summary>
    /// With keep the original stays, and the new entity gets a fresh id, empty attributes and only
    /// storey containment; without it the original is removed and its id, cloned attributes and
    /// relations pass to the body. An empty set of vertices makes Min throw.
    /// </summary>
    internal static string MakeSolid(IEdit edit, Entity e, IReadOnlyList<GeometryPart> parts, bool keep)
    {
        var all = parts.SelectMany(p => p.Solid.Vertices).ToList();
        // Anchor is the bottom centre of the bounding box: x from 2 to 6, y from 0 to 4 and z from
        // 1 to 3 give at = (4, 2, 1).
        var at = new Vec3(
            (all.Min(p => p.X) + all.Max(p => p.X)) / 2,
            (all.Min(p => p.Y) + all.Max(p => p.Y)) / 2,
            all.Min(p => p.Z));
        // Vertices are stored relative to the anchor; the "at" attribute puts them back, and
        // rotation stays 0 because the vertices keep their world orientation.
        var body = StoredBodies.Write(parts.Select(p => (p.Name, p.Color,
            (IReadOnlyList<Vec3>)p.Solid.Vertices.Select(v => v - at).ToList(),
            (IReadOnlyList<(int A, int B, int C)>)Measure.Triangles(p.Solid).ToList())));

        // A class outside Classes becomes a proxy, and exportAs below keeps the old class name.
        var cls = Classes.Contains(e.Class) ? e.Class : "IfcBuildingElementProxy";
        var attrs = keep ? new JsonObject() : e.CloneAttrs();
        foreach (var recipe in NotCarried) attrs.Remove(recipe);
        attrs["operation"] = "body";
        attrs[BodyKey] = body;
        attrs["at"] = Features.J(at);
        attrs["rotation"] = 0;
        // An existing exportAs wins; it is written only when it differs from the final class.
        var exportAs = e.Str("exportAs") ?? (cls == e.Class ? null : e.Class);
        if (exportAs is not null && exportAs != cls) attrs["exportAs"] = exportAs;
        // Material is taken from the first part that has one, only when none is set.
        if (attrs["material"] == null)
            if (parts.FirstOrDefault(p => p.Material is not null)?.Material is { } material) attrs["material"] = material;

        // Storey and relations are read before the entity is removed, while the model still holds
        // them under the old id.
        var storey = Spatial.StoreyOf(edit.Model, e.Id);
        // Relations naming the element as a related end, except interference, are re-made with the
        // body as that end.
        var carried = edit.Model.Relations
            .Where(x => x.Related.Contains(e.Id) && x.Class != "IfcRelInterferesElements")
            .Select(x => (x.Class, x.Relating))
            .ToList();
        // Relations the element drives, except interference, voids and fills, are copied with the
        // body as relating element.
        var driven = edit.Model.Relations
            .Where(x => x.Relating == e.Id
                && x.Class is not ("IfcRelInterferesElements" or "IfcRelVoidsElement" or "IfcRelFillsElement"))
            .ToList();

        var id = keep ? edit.NewId() : NewIdFor(edit, e);
        if (!keep) edit.Remove(e.Id);
        edit.Add(new Entity(id, cls, e.Name, attrs, e.PredefinedType));
        if (keep) { if (storey is not null) Spatial.Contain(edit, storey.Id, id); return id; }

        // A relation is re-made only when its other end still exists.
        foreach (var (rel, end) in carried)
            if (edit.Model.Get(end) is not null) EditRelations.RelateAll(edit, rel, end, [id]);
        foreach (var rel in driven)
            if (rel.Related.All(r => edit.Model.Get(r) is not null))
                edit.AddRelation(rel with { Id = edit.NewId(), Relating = id });
        // Containment is added only when the carried relations did not already place the body in a
        // storey.
        if (storey is not null && Spatial.StoreyOf(edit.Model, id) is null) Spatial.Contain(edit, storey.Id, id);
        return id;
    }

    /// <summary>
    /// The replacement reuses the element's id, so references by id stay valid.
    /// </summary>
    static string NewIdFor(IEdit edit, Entity e)
    {
        return e.Id;
    }

    /// <summary>
    /// The solid as <paramref name="body"/> has it, in exact arithmetic, when Studio can say so, checked against
    /// the facets of <paramref name="body"/>.
    /// </summary>
    public static (ExactBody? Body, string? Why) Exact(Entity e, IModelView m, IServices services, Solid body)
    {
        var (exact, tolerance, why) = ExactRaw(e, m, services);
        // The tolerance from ExactRaw is the one Fit checks with.
        return exact is null ? (null, why) : ExactCheck.Fit(exact, body, tolerance);
    }

    /// <summary>
    /// The same, without the check against the facets, together with the tolerance that check would use.
    /// </summary>
    public static (ExactBody? Body, double Tolerance, string? Why) ExactRaw(Entity e, IModelView m, IServices services)
    {
        var op = e.Str("operation");
        // Thickened operations, boxSlab, instances and elements without an operation are refused.
        if (op is null || Thick.Is(op) || op == "boxSlab" || Parts.IsInstance(e)) return (null, 0, "not a solid Studio says exactly.");
        // Any non-empty features list refuses exact form, since those steps alter the body.
        if (e.Attrs["features"] is JsonArray ds && ds.Count > 0)
            return (null, 0, "its steps (fillets, shells, cuts…) change the body: it is written as its facets.");
        // The default tolerance; the SubD case widens it.
        var tolerance = ExactTolerance;
        string? why = null;
        ExactBody? exact;
        switch (op)
        {
            case "primitive": exact = ExactPrimitive(e, m, services); break;
            case "prism":
            {
                var cut = Base(e, m, services).Solid;
                exact = cut is null ? null : ExactBuild.Planar(cut);
                break;
            }
            case "subd":
            {
                var layer = SubDBuilt(e);
                var cage = CageOf(e.Attrs["cage"]);
                if (cage is null || layer.Result is not { } result) return (null, 0, "the cage is missing.");
                if (!cage.IsClosed) return (null, 0,
                    "an open SubD is a surface (or, thickened, an offset of one): written as its facets.");
                // Null when no cage face is regular.
                var patches = SubDExact.Of(cage, result.Level);
                if (patches is null) return (null, 0,
                    "no face of the cage is regular: written as its facets.");
                // Patches are built in the element's own frame: points go through World with
                // position and turn, directions only through Turn.
                var (at, rot) = Frame(e);
                exact = patches.Body.Moved(p => World(p, at, rot), v => Turn(v, rot));
                // Deviation 0.01 gives max(ExactTolerance, 0.02 + Past).
                tolerance = Math.Max(ExactTolerance, 2 * result.Deviation + Past);
                break;
            }
            case "extrude":
            {
                (exact, why) = ExactExtrusion(e, m, services);
                break;
            }
            case "revolve":
            {
                (exact, why) = ExactRevolution(e, m, services);
                break;
            }
            case "loft":
            {
                (exact, why) = ExactLoft(e, m, services);
                break;
            }
            default: return (null, 0, $"a {op} is written as its facets.");
        }
        // Builders that return null with no reason fall back to the lines-and-arcs message.
        if (exact is null) return (null, 0, why ?? "its outline is not made of lines and arcs.");
        // Points take the whole placement; directions have the image of the origin subtracted so
        // the shift cancels. A placement that only shifts by (5, 0, 0) maps the direction (1, 0,
        // 0) to (6, 0, 0) − (5, 0, 0) = (1, 0, 0).
        if (Placed(e) is { } xf)
        {
            var o = StoredBodies.Apply(xf, Vec3.Zero);
            exact = exact.Moved(p => StoredBodies.Apply(xf, p), v => StoredBodies.Apply(xf, v) - o);
        }
        return (exact, tolerance, null);
    }

    /// <summary>
    /// A primitive in exact form: the box, the wedge and the pyramid from their planar base; the cylinder as an
    /// extruded circle; the cone, the sphere and the torus as revolutions about the vertical.
    /// </summary>
    static ExactBody? ExactPrimitive(Entity e, IModelView m, IServices services)
    {
        // A missing shape is treated as a box.
        var shape = e.Str("shape") ?? "box";
        var at = Features.P(e.Attrs["at"]) ?? Vec3.Zero;
        // Rotation is in degrees about the vertical. At 90°, across is (0, 1, 0), and side = up ×
        // across is (−1, 0, 0).
        var turn = e.Num("rotation", 0) * Math.PI / 180;
        var across = new Vec3(Math.Cos(turn), Math.Sin(turn), 0);
        var up = Vec3.UnitZ;
        var side = Vec3.Cross(up, across);
        double height = e.Num("height", 0), radius = e.Num("radius", 0), radius2 = e.Num("radius2", 0);
        switch (shape)
        {
            case "box" or "wedge" or "pyramid":
            {
                var cut = Base(e, m, services).Solid;
                return cut is null ? null : ExactBuild.Planar(cut);
            }
            case "cylinder":
                // A full circle at the base, extruded up by the height; a non-positive radius or
                // height gives null.
                return radius <= 0 || height <= 0 ? null
                    : ExactBuild.Extrusion(new[] { (IReadOnlyList<ExactSeg>)new[] { (ExactSeg)new ArcSeg(at, across, side, radius, 0, Math.PI * 2) } }, up * height);
            case "cone":
            {
                // The outline runs from the axis to the base rim, up to the top rim (or apex), and
                // back down the axis; a top radius at or below 1e-9 makes it a pointed triangle.
                if (radius <= 0 || height <= 0 || radius2 < 0) return null;
                var bottomAt = at + across * radius;
                var topAt = at + across * radius2 + up * height;
                List<ExactSeg> outline = radius2 <= 1e-9
                    ? [new LineSeg(at, bottomAt), new LineSeg(bottomAt, at + up * height), new LineSeg(at + up * height, at)]
                    : [new LineSeg(at, bottomAt), new LineSeg(bottomAt, topAt), new LineSeg(topAt, at + up * height), new LineSeg(at + up * height, at)];
                return ExactBuild.Revolution(new[] { (IReadOnlyList<ExactSeg>)outline }, at, up, Math.PI * 2);
            }
            case "sphere":
            {
                if (radius <= 0) return null;
                // The sphere rests on at, so its centre is one radius up. The half arc from below
                // to above is closed by the axis segment.
                var center = at + up * radius;
                return ExactBuild.Revolution(new[] { (IReadOnlyList<ExactSeg>)new ExactSeg[] {
                    new ArcSeg(center, -up, across, radius, 0, Math.PI),
                    new LineSeg(center + up * radius, center - up * radius) } }, center, up, Math.PI * 2);
            }
            case "torus":
            {
                // radius2 is the minor radius and radius the major
                if (radius <= 0 || radius2 <= 0 || radius2 >= radius) return null;
                // The torus rests on at: the tube's centre circle is radius2 up, at distance
                // radius from the axis, in the plane of across and up.
                var eye = at + up * radius2;
                return ExactBuild.Revolution(new[] { (IReadOnlyList<ExactSeg>)new[] { (ExactSeg)new ArcSeg(eye + across * radius, across, up, radius2, 0, Math.PI * 2) } }, eye, up, Math.PI * 2);
            }
            default: return null;
        }
    }

    /// <summary>
    /// A profile's outline and its holes as lines and arcs, or none when any of them is not. <c>world</c> puts
    /// them in space.
    /// </summary>
    static List<IReadOnlyList<ExactSeg>>? ExactLoops(IModelView m, Entity profile, Func<Vec2, Vec3> world)
    {
        // Null when the outline or any hole cannot be written as lines and arcs; one inexact hole
        // refuses the whole profile.
        var o = Sketches.OutlineOf(m, profile);
        List<ExactSeg>? loop;
        if (o is null || (loop = ExactProfiles.Of(m, o)) is null) return null;
        var loops = new List<IReadOnlyList<ExactSeg>> { ExactProfiles.Placed(loop, world) };
        foreach (var hole in Sketches.HoleOutlines(m, profile, ProfileIds(m)))
        {
            var cut = ExactProfiles.Of(m, hole);
            if (cut is null) return null;
            loops.Add(ExactProfiles.Placed(cut, world));
        }
        return loops;
    }

    static (ExactBody? Body, string? Why) ExactExtrusion(Entity e, IModelView m, IServices services)
    {
        // Up-to-face and tapered extrusions are refused.
        if (e.Attrs["upTo"] is JsonObject) return (null, "an extrusion up to a face is written as its facets.");
        if (Math.Abs(e.Num("taper", 0)) > 1e-9) return (null, "a tapered extrusion is written as its facets.");
        var profile = m.Get(e.Str("profile") ?? "");
        var plane = profile is null ? null : PlaneOfSketch(m, services, profile).Plane;
        if (plane is null) return (null, "its sketch is gone.");
        // a symmetric run centres on where the profile sits along its normal.
        double depth = e.NumOrNull("depth") ?? 1;
        // Depth 4 symmetric starts the profile 2 back along the normal, so the run spans −2 to 2.
        double centred = Flag(e.Attrs["symmetric"]) ? -depth / 2 : 0;
        var n = plane.Normal;
        var shift = n * e.Num("offset", 0) + n * centred;
        var loops = ExactLoops(m, profile, q => plane.World(q) + shift);
        // Inexact loops return no reason, so ExactRaw's lines-and-arcs message applies.
        return loops is null ? (null, null) : (ExactBuild.Extrusion(loops, n * depth), null);
    }

    static (ExactBody? Body, string? Why) ExactRevolution(Entity e, IModelView m, IServices services)
    {
        var profile = m.Get(e.Str("profile") ?? "");
        var plane = profile is null ? null : PlaneOfSketch(m, services, profile).Plane;
        if (plane is null) return (null, "its sketch is gone.");
        var guide = m.Get(e.Str("guide") ?? "");
        // The axis is the guide's line, taken in the sketch plane.
        if (guide is null || Drafts.ShapeOf(guide) is not Line axis) return (null, "its axis is gone.");
        var shift = plane.Normal * e.Num("offset", 0);
        Vec3 cam(Vec2 q) => plane.World(q) + shift;
        var a = cam(axis.A);
        var from = a;
        var to = cam(axis.B);
        var loops = ExactLoops(m, profile, cam);
        if (loops is null) return (null, null);
        // Angle defaults to a full turn, is clamped to ±360 degrees, then converted to radians.
        var angle = Math.Clamp(e.NumOrNull("angle") ?? 360, -360, 360) * Math.PI / 180;
        // The reason is used only when Revolution returns null, because ExactRaw drops it whenever
        // a body comes back.
        return (ExactBuild.Revolution(loops, a, to - from, angle), "a piece of its profile turns into a surface written as facets (an arc round the axis).");
    }

    static (ExactBody? Body, string? Why) ExactLoft(Entity e, IModelView m, IServices services)
    {
        // Only smooth lofts without a rail are built exactly.
        if (!Flag(e.Attrs["smooth"])) return (null, "a straight loft between profiles is written as its facets.");
        if (e.Str("rail") is not null) return (null, "a loft along a guide is written as its facets.");
        var loops = new List<IReadOnlyList<ExactSeg>>();
        var worlds = new List<Func<Vec2, Vec3>>();
        var first = m.Get(e.Str("profile") ?? "");
        var plane = first is null ? null : PlaneOfSketch(m, services, first).Plane;
        if (plane is null) return (null, "its sketch is gone.");
        var shift = plane.Normal * e.Num("offset", 0);
        // The first profile only gives the plane and offset; the loops come from the "profiles"
        // list, and null entries are skipped.
        var ids = (e.Attrs["profiles"] as JsonArray)?.Select(x => (string?)x).OfType<string>() ?? [];
        foreach (var id in ids)
        {
            var p = m.Get(id);
            var outline = p is null ? null : Sketches.OutlineOf(m, p);
            // Each profile uses its own sketch plane, shifted along the first plane's normal.
            var pl = outline is null ? null : PlaneOfSketch(m, services, p!).Plane;
            if (pl is null) return (null, "a profile is gone.");
            // A profile that is not lines and arcs is used through its polygon instead of refusing
            // the loft.
            loops.Add(ExactProfiles.Of(m, outline!) ?? ExactProfiles.FromPolygon(outline!.Loop));
            worlds.Add(q => pl.World(q) + shift);
        }
        // Fewer than three loops is refused.
        if (loops.Count < 3) return (null, "a smooth loft of two profiles is straight: written as its facets.");
        var surface = Solids.SmoothLoftSurface(loops, worlds);
        // Null from the skinning gives a reason rather than a body.
        return surface is null ? (null, "the profiles could not be skinned.") : (ExactBuild.Skinned(surface), null);
    }
}
