/*
 * Serves joinery previews and the commands for bay styles, joinery symbol settings, floor types,
 * beam blocks and slab span directions. Queries read a joinery spec from the arguments and return
 * JSON built by the Joinery, BayWindows, JoinerySymbols and GarageDoors helpers. Commands read
 * their targets from the model and write changes back through the context, mostly by cloning an
 * entity's attributes, editing them and replacing the entity. Invalid input becomes a
 * CommandException before anything is replaced, except in SetSpanDirection, where earlier slabs in
 * the list may already have been replaced when a later one fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public sealed partial class ArchitectureModule : IZensarenModule, IViewAnnotations
{
    /// <summary>
    /// When the spec cannot be read, only a problem message is returned. When the spec has a
    /// problem, boxes are empty and grid, drawings and garage are null. Panels, ifcType, kind,
    /// glazing and symbols are still filled in.
    /// </summary>
    private static JsonNode? JoineryPreview(IQueryContext q, JsonObject a)
    {
        var spec = JsonSpec(a["spec"]);
        if (spec is null)
            return new JsonObject { ["problem"] = "The configuration is unreadable." };
        // Kind is derived again from the spec itself, so every later call sees that derived kind.
        spec = spec with { Kind = Joinery.KindOf(spec) };
        var (convention, hardware) = Joinery.SymbolSettings(q.Model);
        var problem = Joinery.Problem(spec);
        // Wall thickness defaults to 0.3 and is clamped to the range 0.05 to 2, so 5 becomes 2 and
        // 0.01 becomes 0.05.
        var wall = Math.Clamp(Json.Number(a["wall"]) ?? 0.3, 0.05, 2);
        var projecting = BayWindows.Projecting(spec);
        // Projecting windows (bay, bow or box) get their boxes from BayWindows and use the wall
        // thickness. Other joinery uses Joinery.Boxes.
        List<JoineryBox> boxes = problem != null
            ? new List<JoineryBox>()
            : projecting ? BayWindows.PreviewBoxes(spec, wall) : Joinery.Boxes(spec, false);

        var result = new JsonObject { ["problem"] = problem };
        // Profiles are flattened into x,y pairs, so the points (0,0) and (1,0) become [0,0,1,0].
        // Holes become an array of such flat arrays.
        result["boxes"] = new JsonArray(boxes.Select(b => (JsonNode?)new JsonObject
        {
            ["role"] = b.Role,
            ["x0"] = b.Min.X,
            ["x1"] = b.Max.X,
            ["y0"] = b.Min.Y,
            ["y1"] = b.Max.Y,
            ["z0"] = b.Min.Z,
            ["z1"] = b.Max.Z,
            ["profile"] = b.Profile == null
                ? null
                : new JsonArray(b.Profile.SelectMany(v => new JsonNode?[] { v.X, v.Y }).ToArray()),
            ["holes"] = b.Holes == null
                ? null
                : new JsonArray(b.Holes.Select(h => (JsonNode?)new JsonArray(
                    h.SelectMany(v => new JsonNode?[] { v.X, v.Y }).ToArray())).ToArray()),
        }).ToArray());
        // Each normalised panel is paired with its rectangle from PanelRect, and this happens even
        // when the spec has a problem.
        result["panels"] = new JsonArray(Joinery.Normalised(spec).Select(p =>
        {
            var rect = Joinery.PanelRect(spec, p);
            return (JsonNode?)new JsonObject
            {
                ["operation"] = p.Operation,
                ["x0"] = rect.X0,
                ["x1"] = rect.X1,
                ["z0"] = rect.Z0,
                ["z1"] = rect.Z1,
                ["col"] = p.Col,
                ["row"] = p.Row,
                ["colSpan"] = p.ColSpan,
                ["rowSpan"] = p.RowSpan,
                ["infill"] = Joinery.InfillOf(p),
            };
        }).ToArray());
        // The grid is left out for specs with a problem and for projecting windows.
        result["grid"] = problem != null || projecting ? null : GridJson(spec);
        // Only the first item of the door-operation or window-partitioning tuple is reported.
        result["ifcType"] = spec.IsDoor ? Joinery.DoorOperation(spec).Item1 : Joinery.WindowPartitioning(spec).Item1;
        result["kind"] = spec.Kind;

        var glazing = GlazingBuildUp.Parse(spec.Sash.Glazing);
        // Glazing is null when the build-up string does not parse. Thickness is multiplied by 1000
        // and rounded to 2 decimals, so 0.0244 becomes 24.4.
        result["glazing"] = glazing is null
            ? null
            : new JsonObject
            {
                ["thickness"] = Math.Round(glazing.Thickness * 1000, 2),
                ["panes"] = glazing.Panes.Count,
                ["laminated"] = glazing.Laminated,
            };

        // Projecting windows take every view from BayWindows, where the boolean picks the interior
        // or the exterior elevation. Other joinery joins each symbol set with the dressings for
        // the same view. Only the section dressings get a non-zero cut taken from SectionCut.
        result["drawings"] = problem != null
            ? null
            : projecting
                ? new JsonObject
                {
                    ["elevation"] = Strokes(BayWindows.Elevation(spec, wall, false, convention, hardware)),
                    ["exterior"] = Strokes(BayWindows.Elevation(spec, wall, true, convention, hardware)),
                    ["plan"] = Strokes(BayWindows.PlanStrokes(spec, wall)),
                    ["section"] = Strokes(BayWindows.Section(spec, wall)),
                }
                : new JsonObject
                {
                    ["elevation"] = Strokes([
                        .. JoinerySymbols.Elevation(spec, false, convention, hardware),
                        .. JoinerySymbols.Dressings(spec, wall, "elevation", 0)]),
                    ["exterior"] = Strokes([
                        .. JoinerySymbols.Elevation(spec, true, convention, hardware),
                        .. JoinerySymbols.Dressings(spec, wall, "exterior", 0)]),
                    ["plan"] = Strokes([
                        .. JoinerySymbols.Plan(spec, null, Joinery.WindowSwing(q.Model), 2, null, "auto", true),
                        .. JoinerySymbols.SillsPlan(spec, wall, false),
                        .. JoinerySymbols.ThresholdPlan(spec, wall),
                        .. JoinerySymbols.Dressings(spec, wall, "plan", 0)]),
                    ["section"] = Strokes([
                        .. JoinerySymbols.Section(spec, null),
                        .. JoinerySymbols.Dressings(spec, wall, "section", JoinerySymbols.SectionCut(spec))]),
                };

        // The project's symbol settings are echoed back so the preview can show which ones were
        // used.
        result["symbols"] = new JsonObject
        {
            ["convention"] = convention,
            ["hardware"] = hardware,
            ["windowSwing"] = Joinery.WindowSwing(q.Model),
        };
        // Garage clearances are only reported for a spec that has no problem and that GarageDoors
        // recognises.
        result["garage"] = problem == null && GarageDoors.Of(spec)
            ? new JsonObject
            {
                ["panels"] = GarageDoors.SectionCount(spec),
                ["headroom"] = GarageDoors.HeadroomOf(spec),
                ["backroom"] = GarageDoors.BackroomOf(spec),
                ["sideroom"] = GarageDoors.SideroomOf(spec),
            }
            : null;
        return result;
    }

    /// <summary>
    /// Gives the same reply as the 2D preview for an unreadable spec. Everything else is left to
    /// JoineryPreview3D.
    /// </summary>
    private static JsonNode? JoineryPreview3DOf(IQueryContext q, JsonObject a)
    {
        var spec = JsonSpec(a["spec"]);
        if (spec is null)
            return new JsonObject { ["problem"] = "The configuration is unreadable." };
        return JoineryPreview3D.Of(spec, q.Model, q.Services);
    }

    /// <summary>
    /// Unlike the preview, this parses with JoinerySpec.From and throws instead of returning a
    /// problem. The projecting check runs before validation, so a non-bay spec is rejected with
    /// that message first.
    /// </summary>
    private static JsonNode? SaveBayStyle(ICommandContext ctx, JsonObject a)
    {
        var spec = JoinerySpec.From(a["spec"])
            ?? throw new CommandException("The window's configuration is missing or unreadable.");
        if (!BayWindows.Projecting(spec))
            throw new CommandException("Only a bay, bow or box window is saved as a bay style.");
        var problem = Joinery.Problem(spec);
        if (problem != null)
            throw new CommandException(problem);
        return new JsonObject
        {
            ["styleId"] = ProjectStyles.Save(ctx, "bayStyles", (string?)a["name"] ?? "", (string?)a["styleId"], spec.ToJson(), "bay window"),
        };
    }

    /// <summary>
    /// A missing styleId or name is passed on as an empty string, and ProjectStyles decides how to
    /// handle it.
    /// </summary>
    private static JsonNode? RenameBayStyle(ICommandContext ctx, JsonObject a)
    {
        ProjectStyles.Rename(ctx, "bayStyles", (string?)a["styleId"] ?? "", (string?)a["name"] ?? "", "bay window");
        return null;
    }

    private static JsonNode? DeleteBayStyle(ICommandContext ctx, JsonObject a)
    {
        ProjectStyles.Delete(ctx, "bayStyles", (string?)a["styleId"] ?? "", "bay window");
        return null;
    }

    /// <summary>
    /// Makes a partial update: only the keys present in the arguments change, and the other stored
    /// settings are kept. Validation throws before Replace, so a bad value leaves the project
    /// unchanged.
    /// </summary>
    private static JsonNode? SetJoinerySymbols(ICommandContext ctx, JsonObject a)
    {
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var attrs = project.CloneAttrs();
        // The existing joinerySymbols object is edited in place inside the cloned attributes, or a
        // new one is started if none exists.
        var symbols = attrs["joinerySymbols"] as JsonObject ?? new JsonObject();
        var convention = (string?)a["convention"];
        if (convention != null)
        {
            if (!Joinery.Conventions.Contains(convention))
                throw new CommandException("The convention is handle or hinge.");
            symbols["convention"] = convention;
        }
        // Hardware changes only when the argument is a JSON boolean. Other values are ignored
        // without an error.
        if (a["hardware"] is JsonValue hardware && hardware.TryGetValue(out bool showHardware))
            symbols["hardware"] = showHardware;
        var windowSwing = (string?)a["windowSwing"];
        if (windowSwing != null)
        {
            if (!Joinery.WindowSwings.Contains(windowSwing))
                throw new CommandException("The window swing is auto, none, dashed or solid.");
            symbols["windowSwing"] = windowSwing;
        }
        attrs["joinerySymbols"] = symbols;
        ctx.Replace(project.With(null, attrs, null));
        return null;
    }

    /// <summary>
    /// Thin adapters that forward envelope and geometry requests to the Walls and Slabs helpers.
    /// </summary>
    private static Solid WallEnvelope(Entity wall, IModelView model) => Walls.Envelope(wall, model);

    private static Solid SlabEnvelope(Entity slab, IModelView model) => Slabs.Envelope(slab, model);

    private static ElementGeometry SlabGeometry(Entity slab, IModelView model, IServices services) =>
        Slabs.Geometry(slab, model, services);

    /// <summary>
    /// The type arguments are read before the type is created, and NewTypeArgs.Made applies them
    /// afterwards. The beam block is optional and is only set when an object is given.
    /// </summary>
    private static JsonNode? CreateFloorType(ICommandContext ctx, JsonObject a)
    {
        var typeArgs = NewTypeArgs.Read(a, "IfcSlabType");
        var type = Slabs.CreateType(ctx, (string?)a["name"], LayerSets.Parse(a["layers"], "A floor type"));
        if (a["beamBlock"] is JsonObject beamBlock)
            BeamBlock.Set(ctx, type, BeamBlockSpec.From(beamBlock));
        return NewTypeArgs.Made(ctx, type, typeArgs);
    }

    private static JsonNode? UpdateFloorType(ICommandContext ctx, JsonObject a)
    {
        // When layers is absent, null is passed for the layers.
        var type = Spatial.Require(ctx.Model, (string?)a["id"], "IfcSlabType");
        Slabs.UpdateType(ctx, type, (string?)a["name"],
            a["layers"] == null ? null : LayerSets.Parse(a["layers"], "A floor type"));
        // A beamBlock key that holds a non-object value, such as null, passes null to
        // BeamBlock.Set. The type is fetched again after UpdateType so that Set sees the updated
        // entity.
        if (a.ContainsKey("beamBlock"))
            BeamBlock.Set(ctx, ctx.Model.Get(type.Id),
                a["beamBlock"] is JsonObject beamBlock ? BeamBlockSpec.From(beamBlock) : null);
        return null;
    }

    /// <summary>
    /// A missing or non-object spec passes null to BeamBlock.Set.
    /// </summary>
    private static JsonNode? SetBeamBlock(ICommandContext ctx, JsonObject a)
    {
        var type = Spatial.Require(ctx.Model, (string?)a["id"], "IfcSlabType");
        BeamBlock.Set(ctx, type, a["spec"] is JsonObject spec ? BeamBlockSpec.From(spec) : null);
        return null;
    }

    /// <summary>
    /// The edge takes priority over the angle. When neither is a number, the stored span angle is
    /// removed.
    /// </summary>
    private static JsonNode? SetSpanDirection(ICommandContext ctx, JsonObject a)
    {
        foreach (var id in Ids(a))
        {
            var slab = Spatial.Require(ctx.Model, id, "IfcSlab");
            var attrs = slab.CloneAttrs();
            if (Json.Number(a["edge"]) is double edge)
            {
                var corners = Slabs.Corners(slab);
                // A fractional edge is truncated, so 1.7 selects edge 1. The last edge wraps
                // around from the final corner back to the first.
                var index = (int)edge;
                if (index < 0 || index >= corners.Count)
                    throw new CommandException("The floor has no such edge.");
                var along = corners[(index + 1) % corners.Count] - corners[index];
                // Bearing is atan2(x, -y) in degrees. For along = (1,0) this gives 90, and for
                // (0,1) it gives 180, which is then normalised to 0.
                var bearing = Math.Atan2(along.X, -along.Y) * 180 / Math.PI;
                // Folding into [0,180) treats opposite directions as the same span. An angle of
                // -30 becomes 150.
                attrs["spanAngle"] = Math.Round((bearing % 180 + 180) % 180, 6);
            }
            else if (Json.Number(a["angle"]) is double angle)
                attrs["spanAngle"] = Math.Round((angle % 180 + 180) % 180, 6);
            else
                attrs.Remove("spanAngle");
            ctx.Replace(slab.With(null, attrs, null));
        }
        return null;
    }

    /// <summary>
    /// Returns the names that ImportCsv reports. A missing csv is passed as an empty string.
    /// </summary>
    private static JsonNode? ImportBeamBlocks(ICommandContext ctx, JsonObject a) =>
        new JsonObject
        {
            ["names"] = new JsonArray(BeamBlock.ImportCsv(ctx, (string?)a["csv"] ?? "")
                .Select(n => (JsonNode?)n).ToArray()),
        };

    /// <summary>
    /// Whatever BeamBlockSpec.From produces from the spec argument goes straight to Preview.
    /// </summary>
    private static JsonNode? PreviewBeamBlock(IQueryContext q, JsonObject a) =>
        BeamBlock.Preview(BeamBlockSpec.From(a["spec"]));

    /// <summary>
    /// Returns every preset as JSON together with the CSV template that the import expects.
    /// </summary>
    private static JsonNode? BeamBlockPresets(IQueryContext q, JsonObject a) =>
        new JsonObject
        {
            ["presets"] = new JsonArray(BeamBlockSpec.Presets.Select(p => (JsonNode?)p.ToJson()).ToArray()),
            ["csvTemplate"] = BeamBlock.CsvTemplate(),
        };
}
