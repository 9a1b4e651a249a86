/*
 * Builds and measures Studio solids made by thickening a drafting shape. CreateThick checks a
 * sketch and its thickness, height and justification, stores them as a new entity's attributes,
 * places it in a storey and, for boxes, reconciles the bottom and top slabs. ThickGeometry reads
 * those attributes back, rebuilds the band with Thick.Build, lays it on the sketch's working plane
 * and extrudes it, reporting failures as geometry problems rather than throwing. Quantities turns
 * the built parts into an IFC base-quantity set. The defaults of 0.2 thickness and 3.0 height
 * appear in both creation and geometry, so they must stay in step.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Drafting.Cad;
using Zensaren.Platform;

namespace Zensaren.Studio;

public sealed partial class StudioModule : IZensarenModule, IGeometryFilter
{
    /// <summary>A Studio solid by id.</summary>
    static Entity Solid(IModelView m, string? id)
        => m.Get(id ?? "") is { } e && e.Str("operation") is not null ? e
           : throw new CommandException("Not a Studio solid.");

    /// <summary>The IFC class a word asks for, and the class to export it as when Studio does
    /// not make that class itself. The IFC spelling works too.</summary>
    static (string Class, string? As) ClassOf(string? word)
    {
        // A blank word gives the proxy class with no export class.
        if (string.IsNullOrWhiteSpace(word)) return ("IfcBuildingElementProxy", null);
        // The spoken word in Words is tried first, then any word starting with "Ifc" in any case
        // is taken as written, and anything else is refused.
        var asked = Words.TryGetValue(word.Trim(), out var spoken) ? spoken
                  : word.Trim().StartsWith("Ifc", StringComparison.OrdinalIgnoreCase) ? word.Trim()
                  : throw new CommandException($"„{word}” is not a class Studio knows.");
        var cls = Classes.FirstOrDefault(x => string.Equals(x, asked, StringComparison.OrdinalIgnoreCase));
        // A known class is returned in the spelling Classes uses; an unknown IFC class makes the
        // entity a proxy and comes back as As, which CreateThick stores as exportAs.
        return cls is null ? ("IfcBuildingElementProxy", asked) : (cls, null);
    }

    /// <summary>The ids any solid kept as its sketch.</summary>
    static HashSet<string> ProfileIds(IModelView m)
        => Classes.SelectMany(m.OfClass)
            .SelectMany(e => new[] { e.Str("profile"), e.Str("endProfile") }
                                .Concat((e.Attrs["profiles"] as JsonArray)?.Select(x => (string?)x) ?? Array.Empty<string?>()))
            .OfType<string>().ToHashSet();

    /// <summary>The drafting entity a solid's shape must be -- closed, and not itself the
    /// sketch of any solid.</summary>
    static Entity ClosedDraft(IModelView m, string? id, string what)
    {
        var e = Zensaren.Drafting.Cad.Drafts.Require(m, id);
        // An outline may join several entities, so every id in o.Ids is checked against the
        // profile, endProfile and profiles entries of the solids.
        var o = Sketches.OutlineOf(m, e) ?? throw new CommandException(
            $"The {what} must be closed: a closed polyline, a circle, or lines and arcs meeting end to end.");
        return ProfileIds(m).Overlaps(o.Ids) ? throw new CommandException("That outline is a solid's profile already.") : e;
    }

    /// <summary>The working plane a solid's sketch lies on: a plan, a section, an elevation or
    /// a reference plane.</summary>
    static SketchPlane PlaneFor(ICommandContext ctx, Entity draft)
    {
        // PlaneFor may change the drawing through ctx, so it serves commands only; geometry uses
        // PlaneOfSketch, which reports the reason instead.
        var view = Views.Find(ctx.Model, draft.Str("viewId") ?? "")
                     ?? throw new CommandException("The sketch's view is gone.");
        // An elevation without a plane gets one in the drawing.
        if (view.Str("kind") == "elevation" && Views.ElevationPlane(view) is null)
            view = Views.FixElevationPlane(ctx, view, null);
        var plane = Sketches.PlaneOf(ctx.Model, view, ctx.Services, Sketches.MidX(Zensaren.Drafting.Cad.Drafts.ShapeOf(draft)));
        if (plane is null)
            throw new CommandException("Solids are sketched on a plan, a section, an elevation or a reference plane.");
        return plane;
    }

    // ----- OPERATIONS -------------------------------------------------------

    static JsonNode CreateThick(ICommandContext ctx, JsonObject args, string op)
    {
        // The checks run in a set order: shape, reuse as a sketch, thickness, height,
        // justification and finally a trial build. Any of them can fail before anything is added
        // to the model.
        var draft = Zensaren.Drafting.Cad.Drafts.Require(ctx.Model, (string?)args["profileId"]);
        var shape = Zensaren.Drafting.Cad.Drafts.ShapeOf(draft);
        var problem = Thick.ShapeProblem(op, shape);
        if (problem is not null) throw new CommandException(problem);
        if (ProfileIds(ctx.Model).Contains(draft.Id))
            throw new CommandException("That shape is a solid's sketch already.");
        var thickness = Json.Number(args["thickness"]) ?? 0.2;
        var height = Json.Number(args["height"]) ?? 3.0;
        // Written as !(x > 0) so that NaN is refused too.
        if (!(thickness > 0)) throw new CommandException("The thickness must be positive.");
        // A height of zero is a sketch, not a solid.
        if (Math.Abs(height) < 1e-6) throw new CommandException("The solid needs a height (negative: away from you).");
        var justify = (string?)args["justify"] ?? Thick.DefaultJustify(op);
        var jp = Thick.JustifyProblem(op, justify);
        if (jp is not null) throw new CommandException(jp);
        // The band is built here only to surface its Problem; ThickGeometry builds it again from
        // the stored attributes.
        var bandProblem = Thick.Build(shape, thickness, justify).Problem;
        if (bandProblem is not null) throw new CommandException(bandProblem);
        var plane = PlaneFor(ctx, draft);
        var (cls, asIfc) = ClassOf((string?)args["class"] ?? "IfcWall");
        var slot = new JsonObject
        {
            ["operation"] = op, ["profile"] = draft.Id, ["thickness"] = thickness,
            ["height"] = height, ["justify"] = justify
        };
        if (asIfc is not null) slot["exportAs"] = asIfc;
        // offset: the working plane moved along its normal.
        if (Json.Number(args["offset"]) is { } off) slot["offset"] = off;
        if (op == "box")
        {
            // The bottom and top default to the wall's thickness.
            slot["bottom"] = args["bottom"] is { } b && IsTrue(b); slot["top"] = args["top"] is { } t && IsTrue(t);
            // Both thicknesses are stored even with the slabs off. For example, thickness 0.2 with
            // no bottomThickness stores 0.2.
            slot["bottomThickness"] = Json.Number(args["bottomThickness"]) ?? thickness;
            slot["topThickness"] = Json.Number(args["topThickness"]) ?? thickness;
            if ((bool)slot["bottom"]! || (bool)slot["top"]!)
                Boxes.CheckSlabs(height, slot);
        }
        // "wall" becomes "Wall strip" and "box" becomes "Box".
        var topic = op == "wall" ? "Wall strip" : char.ToUpperInvariant(op[0]) + op[1..];
        // Numbered after the solids of the same operation, unless the sentence names it.
        var taken = ctx.Model.Entities.Where(x => x.Str("operation") == op).Select(x => x.Name).ToHashSet();
        // Takes the lowest free number: with "Box 1" and "Box 3" taken, n is 2.
        int n = 1; while (taken.Contains($"{topic} {n}")) n++;
        var named = ((string?)args["name"])?.Trim();
        // A missing or blank name falls back to the numbered one.
        var name = named is { Length: > 0 } ? named : $"{topic} {n}";
        var solid = new Entity(ctx.NewId(), cls, name, slot);
        ctx.Add(solid);
        // The storey comes from the arguments, then the sketch plane, then the project's first
        // storey.
        var storeyId = (string?)args["storeyId"] ?? plane.StoreyId
                        ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
                        ?? throw new CommandException("The project has no storey.");
        Spatial.Contain(ctx, storeyId, solid.Id);
        // Reconcile runs after containment, on the solid as read back from the model.
        if (op == "box") Boxes.Reconcile(ctx, ctx.Model.Get(solid.Id));
        var result = new JsonObject { ["id"] = solid.Id };
        if (op == "box")
        {
            result["slabs"] = new JsonArray(Boxes.SlabsOf(ctx.Model, solid.Id).Select(s => (JsonNode)s.Id).ToArray());
            if (Boxes.AssemblyOf(ctx.Model, solid.Id) is { } asm) result["assembly"] = asm.Id;
        }
        return result;
    }

    // ----- GEOMETRY (the filter) --------------------------------------------

    /// <summary>The working plane a solid's sketch lies on, with the reason instead when it
    /// has none.</summary>
    static (SketchPlane? Plane, string? Why) PlaneOfSketch(IModelView m, IServices services, Entity draft)
    {
        if (Views.Find(m, draft.Str("viewId") ?? "") is not { } view)
            return (null, "The solid's sketch view is gone.");
        if (Sketches.PlaneOf(m, view, services, Sketches.MidX(Zensaren.Drafting.Cad.Drafts.ShapeOf(draft))) is { } plane) return (plane, null);
        return (null, view.Str("kind") == "elevation"
            ? "The elevation the solid is sketched on has no sketch plane: give it one (its Sketch plane depth)."
            : "The solid's sketch view lies on no plane.");
    }

    static ElementGeometry ThickGeometry(Entity e, IModelView m, IServices services)
    {
        // A failed solid keeps no parts and carries the reason as its only problem.
        ElementGeometry Fail(string why) => new(Array.Empty<GeometryPart>(), null, null, new[] { why });
        var op = e.Str("operation");
        // A bottom or top is built from its box's sketch and settings.
        var owner = op == "boxSlab" ? m.Get(e.Str("box") ?? "") : e;
        if (owner is null) return Fail("The box this bottom or top belongs to is gone.");
        var ownerDraft = m.Get(owner.Str("profile") ?? "");
        if (ownerDraft is null || Zensaren.Drafting.Cad.Drafts.ShapeOf(ownerDraft) is not { } ownerShape)
            return Fail("The solid's sketch is gone: draw its shape again.");
        if (Thick.ShapeProblem(owner.Str("operation"), ownerShape) is { } ownerProblem) return Fail(ownerProblem);
        var (plane, why) = PlaneOfSketch(m, services, ownerDraft);
        if (plane is null) return Fail(why!);
        // These are the same defaults CreateThick applies.
        var ot = owner.NumOrNull("thickness") ?? 0.2;
        var oh = owner.NumOrNull("height") ?? 3.0;
        var band = Thick.Build(ownerShape, ot, owner.Str("justify") ?? Thick.DefaultJustify(owner.Str("operation")));
        if (band.Problem is not null) return Fail(band.Problem);
        var shift = plane.Normal * owner.Num("offset", 0);
        // An outline laid on the plane, moved by the offset and then `at` along the normal.
        IReadOnlyList<Vec3> Lay(IReadOnlyList<Vec2> ring, double at)
            => ring.Select(p => plane!.World(p) + plane.Normal * at + shift).ToList();
        Solid? body;
        IReadOnlyList<Vec2> outline;
        IReadOnlyList<IReadOnlyList<Vec2>> holes;
        if (op == "boxSlab")
        {
            // Only a band with an inner ring has an inside for a slab to fill.
            if (band.Inner is null)
                return Fail("The box has no inside for a bottom or top.");
            // Any side other than "top" counts as the bottom.
            var down = e.Str("side") != "top";
            var t = owner.NumOrNull(down ? "bottomThickness" : "topThickness") ?? ot;
            var boxSign = Math.Sign(oh);
            // Example: with box height 3 and top thickness 0.2, the top is laid at 2.8 and
            // extruded 0.2 to 3. With height -3 it is laid at -2.8 and extruded -0.2. The bottom
            // starts at 0, and a thickness of |height| or more is refused.
            if (!(t > 0) || t >= Math.Abs(oh))
                return Fail($"The {(down ? "bottom" : "top")} ({t:0.###} m) is as thick as the box is high.");
            body = Solids.Extrude(Lay(band.Inner, down ? 0 : oh - boxSign * t), Array.Empty<IReadOnlyList<Vec3>>(), plane.Normal * (boxSign * t));
            outline = band.Inner;
            holes = Array.Empty<IReadOnlyList<Vec2>>();
        }
        else
        {
            // The outer ring, with the band's holes, is extruded by the full height along the
            // plane normal.
            body = Solids.Extrude(Lay(band.Outer, 0), band.Holes.Select(h => Lay(h, 0)).ToList(), plane.Normal * oh);
            outline = band.Outer;
            holes = band.Holes;
        }
        if (body is null) return Fail("The solid could not be built from its sketch.");
        var plan = new List<PlanItem>();
        // A normal within about 2.6° of vertical means the sketch lies flat, so its rings are
        // already the plan.
        if (Math.Abs(plane.Normal.Z) > 0.999)
        {   // a flat solid's plan is its outline and its holes
            plan.Add(new PlanItem("outline", true, outline));
            plan.AddRange(holes.Select(x => new PlanItem("outline", true, x)));
        }
        else   // otherwise the solid's convex hull seen from above
        {
            // Every body vertex is projected onto XY; a hull of fewer than three points adds
            // nothing to the plan.
            var hull = Zensaren.Geometry.Polygon2.ConvexHull(body.Vertices.Select(v => new Vec2(v.X, v.Y)));
            if (hull is { Length: >= 3 }) plan.Add(new PlanItem("outline", true, hull));
        }
        var material = MaterialOf(e, m);
        var color = material is not null
            ? Materials.ColorOf(m, material) : "#b9b2a6";
        var part = new GeometryPart(e.Name, color, body, material, "body");
        var problems = new List<string> { };
        // CutPriorities may replace the part list and add problems; an empty problem list is
        // passed on as null.
        var parts = CutPriorities.Apply(e, m, services, new List<GeometryPart> { part }, problems);
        // The footprint joins the points of every plan item.
        var footprint = plan.SelectMany(p => p.Points).ToList();
        return new ElementGeometry(parts, plan, footprint, problems.Count > 0 ? problems : null);
    }

    static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        // Without built parts no quantity set is yielded.
        if (g is null || g.Parts.Count == 0) yield break;
        var ifc = e.Str("exportAs") ?? e.Class;
        // exportAs wins over the stored class, so a proxy exported as IfcBeam gives
        // "Qto_BeamBaseQuantities" and beam quantities. The "Ifc" prefix check is case-sensitive.
        var setName = "Qto_" + (ifc.StartsWith("Ifc") ? ifc[3..] : ifc) + "BaseQuantities";
        // An open surface yields only its surface area.
        if (IsOpenSurface(e))
        {
            yield return new QuantitySet(setName, new[]
                { new Quantity("GrossSurfaceArea", g.Parts.Sum(p => Zensaren.Geometry.Measure.SurfaceArea(p.Solid)), "AREA", "Surface area") });
            yield break;
        }
        // Volume and area are summed over the parts after cutting.
        var v = g.Parts.Sum(p => Zensaren.Geometry.Measure.Volume(p.Solid));
        var list = new List<Quantity>
        {
            new("NetVolume", v, "VOLUME", "Net volume"),
            new("GrossSurfaceArea", g.Parts.Sum(p => Zensaren.Geometry.Measure.SurfaceArea(p.Solid)), "AREA", "Surface area")
        };
        var (section, length, width, height) = Measure2(e, m);
        // The match is exact and case-sensitive; any other class gets only volume and surface
        // area.
        switch (ifc)
        {
            case "IfcMember":
            case "IfcColumn":
            case "IfcBeam":
            case "IfcFooting":
                if (length > 0) list.Add(new Quantity("Length", length, "LENGTH", "Length"));
                if (section > 0) list.Add(new Quantity("CrossSectionArea", section, "AREA", "Section area"));
                break;
            case "IfcSlab":
            case "IfcRoof":
            case "IfcPlate":
            case "IfcCovering":
                // An extrusion uses |depth|, a box's bottom or top uses its box's setting, and
                // everything else uses the measured height.
                var slabThickness = e.Str("operation") switch
                {
                    "extrude" => Math.Abs(e.Num("depth", 0)),
                    "boxSlab" => SlabThickness(e, m),
                    _ => height
                };
                if (slabThickness > 0)
                {
                    list.Add(new Quantity("Width", slabThickness, "LENGTH", "Thickness"));
                    // Area is volume over thickness: 1.2 m³ at 0.2 m gives 6 m².
                    list.Add(new Quantity("NetArea", v / slabThickness, "AREA", "Area"));
                }
                break;
            case "IfcWall":
                if (length > 0) list.Add(new Quantity("Length", length, "LENGTH", "Length"));
                if (height > 0) list.Add(new Quantity("Height", height, "LENGTH", "Height"));
                if (width > 0) list.Add(new Quantity("Width", width, "LENGTH", "Width"));
                break;
            case "IfcRailing":
                if (length > 0) list.Add(new Quantity("Length", length, "LENGTH", "Length"));
                break;
        }
        yield return new QuantitySet(setName, list);
    }

    /// <summary>The thickness of a box's bottom or top, from its box.</summary>
    static double SlabThickness(Entity e, IModelView m)
    {
        var box = m.Get(e.Str("box") ?? "");
        if (box is null) return 0;
        // The fallback order is the side's thickness, then the box's, then 0.2, which matches how
        // ThickGeometry picks t.
        return box.NumOrNull(e.Str("side") == "top" ? "topThickness" : "bottomThickness")
               ?? box.NumOrNull("thickness") ?? 0.2;
    }
}
