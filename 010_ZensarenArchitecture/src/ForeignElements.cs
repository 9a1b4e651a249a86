using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Makes what an IFC model brings as walls, floors and roofs out of recognisable prisms: a wall of one
/// upright body on a wall-shaped footprint (its parts read as layers where they lie side by side), a floor of
/// one level body, a roof of a deck under a covering. Anything else keeps the file's body, with the reason.</summary>
public sealed class ForeignElements : IIfcRecognizer
{
    /// <summary>The lintel rule of what brings its own openings as they are: no lintel is added.</summary>
    public static readonly LintelRule NoLintel = LintelRule.Default with { Mode = "none" };

    /// <summary>The shape's one prism when it has exactly one and that one passes <paramref name="ok"/>; else null.</summary>
    public static ShapePrism? OnePrismOrNull(IReadOnlyList<ShapePrism> prisms, Func<ShapePrism, bool> ok) =>
        prisms.Count == 1 && ok(prisms[0]) ? prisms[0] : null;

    public bool Takes(string ifcClass) => ifcClass is "IfcWall" or "IfcWallStandardCase" or "IfcSlab" or "IfcRoof";

    public string? Recognize(IEdit edit, ForeignElement e, RecognitionContext ctx)
    {
        if (e.IfcClass == "IfcRoof" || e.IfcClass == "IfcSlab" && e.PredefinedType == "ROOF")
            return ForeignRoofs.Recognize(edit, e, ctx);
        if (edit.Model.Get(e.StoreyId) is not { Class: "IfcBuildingStorey" } storey)
        {
            ctx.Skip("an element without a storey");
            return null;
        }
        return e.IfcClass == "IfcSlab" ? Slab(edit, e, ctx, storey) : Wall(edit, e, ctx, storey);
    }

    /// <summary>A wall along the long axis of its footprint, as high as its body.</summary>
    private static string? Wall(IEdit edit, ForeignElement e, RecognitionContext ctx, Entity storey)
    {
        var prism = OnePrismOrNull(e.Prisms, p => p.Vertical && p.Height > 0.01);
        // A footprint counts as a wall's when nearly all of it runs along its axis.
        if (prism is null || Footprints.Axis(Footprints.Plan(prism.Outer)) is not { confidence: > 0.95 } axis)
        {
            ctx.Skip("a wall that is not one upright body on a straight footprint");
            return null;
        }
        var (a, b, thickness, _) = axis;
        double bottom = prism.BaseZ, height = prism.Height;
        List<LayerSpec> layers;
        string? reason = null;
        if (e.Parts is { Count: >= 2 } && ForeignWallParts.Read(e, a, b, out reason) is { } read)
            (layers, bottom, height) = (read.Layers, read.BaseZ, read.Height);
        else
        {
            if (reason is not null) ctx.Notes.Add($"„{e.Name}” came in as one layer: {reason}");
            layers = [new LayerSpec(e.Material ?? "Masonry", Math.Round(thickness, 4), true)];
        }
        var key = "wall:" + string.Join("|", layers.Select(l => $"{l.Material}:{l.Thickness}:{l.From}:{l.To}"));
        if (!ctx.TypeIds.TryGetValue(key, out var typeId) || edit.Model.Get(typeId) is null)
        {
            // The file's openings come as they are, so its walls' types add no lintels.
            var type = WallTypes.Create(edit, e.TypeName ?? WallTypes.DefaultName(layers), layers, null, null, NoLintel.ToJson());
            ctx.TypeIds[key] = typeId = type.Id;
            ctx.CreatedTypes.Add(type.Id);
        }
        var wall = Walls.AddUnjoined(edit, storey.Id, a, b, Math.Round(height, 6),
            Math.Round(bottom - storey.Num("elevation", 0), 6), edit.Model.Get(typeId));
        if (e.Name is { Length: > 0 } name) edit.Replace(edit.Model.Get(wall.Id)!.With(name));
        ctx.Made.Add(wall.Id);
        return wall.Id;
    }

    /// <summary>A floor of its body's outline, its top at the body's top.</summary>
    private static string? Slab(IEdit edit, ForeignElement e, RecognitionContext ctx, Entity storey)
    {
        var prism = OnePrismOrNull(e.Prisms, p => p.Vertical && p.Height > 0.005);
        var plan = prism is null ? [] : Footprints.Plan(prism.Outer);
        if (prism is null || plan.Count < 3)
        {
            ctx.Skip("a floor that is not one level body");
            return null;
        }
        var thickness = Math.Round(prism.Height, 4);
        var material = e.Material ?? "Reinforced concrete";
        var key = $"slab:{material}:{thickness}";
        if (!ctx.TypeIds.TryGetValue(key, out var typeId) || edit.Model.Get(typeId) is null)
        {
            var type = Slabs.CreateType(edit, e.TypeName, [new LayerSpec(material, thickness, true)]);
            ctx.TypeIds[key] = typeId = type.Id;
            ctx.CreatedTypes.Add(type.Id);
        }
        var slab = Slabs.Add(edit, storey.Id, plan, Math.Round(prism.TopZ - storey.Num("elevation", 0), 6), edit.Model.Get(typeId));
        if (prism.Holes.Count > 0) ctx.Notes.Add($"„{e.Name}” came in without its {prism.Holes.Count} hole(s)");
        if (e.Name is { Length: > 0 } name) edit.Replace(edit.Model.Get(slab.Id)!.With(name));
        ctx.Made.Add(slab.Id);
        return slab.Id;
    }
}
