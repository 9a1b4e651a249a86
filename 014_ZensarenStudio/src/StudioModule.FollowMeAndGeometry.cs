using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>The Studio feature set: the sketch-built 3D commands and their geometry.</summary>
public sealed partial class StudioModule : IZensarenModule, IGeometryFilter
{
    private static void RegisterFollowMe(IModuleRegistry r)
    {
        // Guides: a point, or a line between two points.
        r.Class(new ClassDescriptor(GuideClass, "Guide",
            Array.Empty<FieldDescriptor>(), Color: "#7a5cc2"));
        r.Command("followMe", "Follow Me", FollowMe);
        r.Command("addGuide", "Guide", (ctx, a) =>
        {
            var a0 = Features.P(a["a"]) ?? throw new CommandException("A guide needs a point.");
            var node = new JsonObject { ["a"] = Features.J(a0) };
            if (Features.P(a["b"]) is { } a1)
            {
                // Two points closer than 1e-6 would give a zero-length guide line.
                if ((a1 - a0).Length < 1e-6)
                    throw new CommandException("A guide line needs two points apart.");
                node["b"] = Features.J(a1);
            }
            // Numbering is the count plus one, so after an erase numbers can repeat. The count
            // covers points and lines together.
            var n = ctx.Model.OfClass(GuideClass).Count() + 1;
            var e = new Entity(ctx.NewId(), GuideClass, node["b"] != null ? $"Guide {n}" : $"Guide point {n}", node);
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id };
        });
        r.Command("clearGuides", "Erase guides", (ctx, _) =>
        {
            // The ids are collected first so the model isn't changed while it is being enumerated.
            var ids = ctx.Model.OfClass(GuideClass).Select(e => e.Id).ToList();
            foreach (var id in ids) ctx.Remove(id);
            return new JsonObject { ["removed"] = ids.Count };
        });
    }

    /// <summary>Follow Me: pick a face for the profile, pick another drawing to follow — a
    /// line, or a planar face whose edges are the path. Builds the profile and the sweep
    /// together in one command.</summary>
    private static JsonNode FollowMe(ICommandContext ctx, JsonObject a)
    {
        var profPick = a["profile"] as JsonObject ?? throw new CommandException("Pick the face to sweep.");
        var (eProf, profSolids, profWs, profDir) = RequirePick(ctx, profPick, "the face to sweep");
        // The tolerance is 0.05 and the last argument is false. The picked face has to be planar
        // because the sketch is drawn in its plane.
        var face = BrepPick.Face(profSolids, profWs, profDir, 0.05, false)
            ?? throw new CommandException("There is no flat face there: Follow Me sweeps a flat face.");
        // A region drawn on the face takes precedence over the face's own outer loop.
        var profOutline = RegionOnFace(ctx.Model, face, profWs)?.Outline ?? face.Outer.ToList();
        var profile = Sketch(ctx, eProf, face, profOutline);

        string path;
        // A pick with an id and no face means a drafted shape. A face entry means a face whose
        // edges form the path.
        if (a["path"] is JsonObject pathPick && (string?)pathPick["id"] is { } pid && pathPick["face"] == null)
        {
            var e = Drafts.Require(ctx.Model, pid);
            path = Drafts.ShapeOf(e) is Line or Polyline or Arc or Circle
                ? e.Id : throw new CommandException("A path is a line, a polyline, an arc or a circle.");
        }
        else if (a["path"]?["face"] is JsonObject facePick)
        {
            var (ePath, pathSolids, pathPick2, pathDir) = RequirePick(ctx, facePick, "the face whose edges are the path");
            var pathFace = BrepPick.Face(pathSolids, pathPick2, pathDir, 0.05, false)
                ?? throw new CommandException("There is no flat face there for the path.");
            var pathOutline = RegionOnFace(ctx.Model, pathFace, pathPick2)?.Outline ?? pathFace.Outer.ToList();
            path = Sketch(ctx, ePath, pathFace, pathOutline).Id;
        }
        else throw new CommandException("Pick the path: a drafted line or a face whose edges it follows.");

        var attrs = new JsonObject
        {
            ["profileId"] = profile.Id,
            ["pathId"] = path,
            ["name"] = a["name"]?.DeepClone(),
            ["class"] = a["class"]?.DeepClone(),
        };
        // The sweep goes on the profile element's storey, not the path's.
        if (Spatial.StoreyOf(ctx.Model, eProf.Id) is { } storey) attrs["storeyId"] = storey.Id;
        var made = Create(ctx, attrs, "followMe").AsObject();
        // These ids are set again after Create so the reply always carries them, whatever Create
        // returns.
        made["profileId"] = profile.Id;
        made["pathId"] = path;
        return made;
    }

    /// <summary>A drafted closed line in the face's own plane, so the profile is redefinable
    /// by moving vertices.</summary>
    private static Entity Sketch(ICommandContext ctx, Entity e, BrepFace face, IReadOnlyList<Vec3> outline)
    {
        // The plane passes through the outline's first point, so the outline must not be empty.
        var plane = PlaneOnFace(ctx, e, outline[0], face.Normal);
        var wp = RefPlanes.Of(plane);
        var local = outline.Select(q => wp.Local(q).Item1).ToList();
        // The winding is made counter-clockwise in plane coordinates, because the sign of the area
        // decides the sweep's orientation.
        if (Polygon2.SignedArea(local) < 0) local.Reverse();
        return Drafts.Add(ctx, plane.Id, null, new Polyline(local, Closed: true));
    }

    /// <summary>A Studio element: rebuilds its base from the sketch, then runs the feature
    /// chain over the solid. What the chain cannot do comes back as an issue.</summary>
    public static ElementGeometry Geometry(Entity e, IModelView m, IServices services)
    {
        if (Thick.Is(e.Str("operation")) || e.Str("operation") == "boxSlab") return ThickGeometry(e, m, services);
        if (Parts.IsInstance(e)) return PartGeometry(e, m, services);
        // The latest booleans service is kept in the static field, so a later call that comes
        // without services still cuts with it.
        if (services?.Get<ISolidBooleans>() is { } bk) _booleans = bk;
        var booleans = services?.Get<ISolidBooleans>() ?? _booleans;
        var (solid, items, buildIssue) = Base(e, m, services);
        if (solid == null)
            return new ElementGeometry(Array.Empty<GeometryPart>(), null, null, new[] { buildIssue ?? "The solid could not be built from its sketch." });
        var issues = new List<string>();
        if (e.Attrs["features"] is JsonArray feats && feats.Count > 0)
        {
            // The shell callback closes over this element, model and services, so a shell feature
            // rebuilds this element's own base.
            var fctx = new Features.Context(booleans, attrs =>
            {
                // A shell rebuilds the base at the wall thickness, open at the start, the end or both.
                var th = Json.Number(attrs["thickness"]) ?? 0;
                // A missing thickness reads as zero and lands here, like a negative one.
                if (th <= 1e-6)
                    return (null, "a shell needs a thickness.");
                var open = (string?)attrs["open"] ?? "none";
                var (baseSolid, _, baseIssue) = Base(e, m, services,
                    new Inner(th, open is "start" or "both", open is "end" or "both"));
                return (baseSolid, baseIssue);
            });
            // A null result means the chain left no solid. The issues it gathered are reported
            // first, and the generic message is used only when there are none.
            var (shaped, fissues) = Features.Apply(solid, feats, fctx);
            issues.AddRange(fissues);
            if (shaped == null)
                return new ElementGeometry(Array.Empty<GeometryPart>(), null, null,
                    issues.Count > 0 ? issues : new[] { "Nothing is left of the solid." });
            solid = shaped;
        }
        // A sketch inside a placed instance moves with it.
        if (Placed(e) is { } place) solid = StoredBodies.Place(solid, place);
        var material = MaterialOf(e, m);
        // The sketch's plan items, unless the chain or a placement moved the solid.
        var planItems = new List<PlanItem>();
        // Plan items from the sketch are used only while the solid sits where the sketch drew it:
        // no features ran and there is no placement. Otherwise they would mark the wrong outline.
        if (items != null && e.Attrs["features"] is not JsonArray { Count: > 0 } && Placed(e) == null)
            planItems.AddRange(items);
        else
        {
            // The solid moved: its convex plan outline instead.
            var top = Polygon2.ConvexHull(solid.Vertices.Select(v => new Vec2(v.X, v.Y)));
            if (top is { Length: >= 3 })
                planItems.Add(new PlanItem("outline", true, top));
        }
        var color = material == null
            ? e.Str("color") is { Length: > 0 } c ? c : "#b9b2a6"
            : Materials.ColorOf(m, material);
        var parts = new List<GeometryPart> { new(e.Name, color, solid, material) };
        // A Void overlaps other bodies by design.
        if (!IsVoid(e))
            parts = CutPriorities.Apply(e, m, services, parts, issues);
        return new ElementGeometry(parts, planItems,
            planItems.SelectMany(p => p.Points).ToList(),
            issues.Count > 0 ? issues : null);
    }

    /// <summary>A declared component: its stored instances, run through the feature chain.</summary>
    private static ElementGeometry PartGeometry(Entity e, IModelView m, IServices services)
    {
        if (services?.Get<ISolidBooleans>() is { } bk) _booleans = bk;
        var booleans = services?.Get<ISolidBooleans>() ?? _booleans;
        var (parts, logs, shared) = Parts.BuildShared(e, m);
        if (parts.Count > 0 && e.Attrs["features"] is JsonArray feats && feats.Count > 0)
        {
            // The chain runs per piece; a piece it removes is dropped. Cut pieces no longer
            // match the shared instance.
            shared = null;
            var cut = new List<GeometryPart>();
            foreach (var p in parts)
            {
                // No shell callback is passed here, so a shell feature cannot rebuild a component
                // piece.
                var (solid, issues) = Features.Apply(p.Solid, feats, new Features.Context(booleans, null));
                logs.AddRange(issues);
                if (solid != null) cut.Add(p with { Solid = solid });
            }
            if (cut.Count == 0)
                return new ElementGeometry(Array.Empty<GeometryPart>(), null, null,
                    logs.Count > 0 ? logs.Distinct().ToList() : new[] { "Nothing is left of the part." });
            parts = cut;
        }
        // Cut against other bodies like any element; a Void overlaps by design.
        if (parts.Count > 0 && !IsVoid(e))
        {
            var cut = CutPriorities.Apply(e, m, services, parts, logs);
            // CutPriorities may hand back the same part objects untouched; the shared instance
            // survives only when the count and every reference match, so a single new or dropped
            // part forces per-part geometry.
            if (cut.Count != parts.Count || cut.Where((p, i) => !ReferenceEquals(p, parts[i])).Any())
                shared = null;
            parts = cut;
        }
        // A Void skips the cut but still loses the shared instance, so it never renders through
        // it.
        if (IsVoid(e)) shared = null;
        return new ElementGeometry(parts, null, null, logs.Count > 0 ? logs.Distinct().ToList() : null, shared);
    }

    /// <summary>The sketch's placement inside its instance as twelve numbers, or null.</summary>
    public static double[]? Placed(Entity e) => e.Attrs["placed"] is JsonArray { Count: 12 } a
        ? a.Select(x => Json.Number(x) ?? 0).ToArray() : null;
}
