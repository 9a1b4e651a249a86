/*
 * Replaces a roof with standalone body entities. It gathers the roof's parts, taking stored
 * geometry first and computing it otherwise, together with the parts of downpipes whose `roofId`
 * names the roof. Each part is written as a body relative to its own anchor and added to the
 * roof's storey. The pipes and the roof are then removed. Every check that can throw runs before
 * anything is added, so a failed explode leaves the model unchanged.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

public static partial class Roof
{
    /// <summary>Replaces the roof and its downpipes with one editable solid per part, on the
    /// roof's storey, and returns the new entities' ids.</summary>
    public static List<string> Explode(ICommandContext ctx, Entity roof)
    {
        // New entities may take the proxy type, so a producer for it must exist.
        if (ctx.Services.Get<IGeometryProducers>()?.Geometry("IfcBuildingElementProxy") is null)
            throw new CommandException("Exploding a roof into editable 3D solids requires the Studio module.");
        var storey = Spatial.StoreyOf(ctx.Model, roof.Id) ?? throw new CommandException("The roof is not on a storey.");
        var content = ctx.Query.Geometry(roof.Id) ?? Geometry(roof, ctx.Model, ctx.Services);
        var parts = (content?.Parts ?? []).ToList();
        var pipes = ctx.Model.OfClass("ZensarenDownpipe")
            .Where(p => p.Str("roofId") == roof.Id).ToList();
        foreach (var pipe in pipes)
        {
            var g = ctx.Query.Geometry(pipe.Id);
            if (g?.Parts is { Count: > 0 } gp) parts.AddRange(gp);
        }
        // Parts without vertices are left out.
        parts = parts.Where(p => p.Solid.Vertices.Count() > 0).ToList();
        if (parts.Count == 0) throw new CommandException("The roof has no 3D geometry to explode.");
        // Each part becomes a body of its own, placed at the centre of its extent at its
        // lowest point.
        var finishings = new List<string>(parts.Count);
        foreach (var part in parts)
        {
            var v = part.Solid.Vertices;
            // The anchor is the bounding box's centre in plan at its lowest z. For example, x from
            // 2 to 6 gives 4. Vertices are stored relative to it, and `at` puts them back.
            var at = new Vec3((v.Min(x => x.X) + v.Max(x => x.X)) / 2, (v.Min(x => x.Y) + v.Max(x => x.Y)) / 2, v.Min(x => x.Z));
            var shapes = StoredBodies.Write([(part.Name, part.Color, [.. v.Select(x => x - at)],
                [.. Measure.Triangles(part.Solid)])]);
            // Only these keys get specific IFC types. Gutters, downpipes, glass, layers and
            // windows all become proxy elements.
            var (type, cls) = part.Key switch
            {
                "covering" or "deck" or "dormer-roofs" => ("IfcCovering", "ROOFING"),
                { } k when k.StartsWith("timber:", StringComparison.Ordinal)
                    || k.StartsWith("truss:", StringComparison.Ordinal) => ("IfcMember", "RAFTER"),
                _ => ("IfcBuildingElementProxy", "ELEMENT"),
            };
            var attrs = new JsonObject
            {
                ["operation"] = "body",
                ["solidBody"] = shapes,
                ["at"] = new JsonArray((JsonNode)at.X, at.Y, at.Z),
                ["rotation"] = 0,
            };
            if (part.Material is { } material && material.Length > 0) attrs["material"] = material;
            if (part.Color is { } c && c.Length > 0) attrs["color"] = c;
            // A part without a name takes the roof's name.
            var finishing = new Entity(
                ctx.NewId(), type, string.IsNullOrWhiteSpace(part.Name) ? roof.Name : part.Name, attrs, cls);
            ctx.Add(finishing);
            Spatial.Contain(ctx, storey.Id, finishing.Id);
            finishings.Add(finishing.Id);
        }
        // Removal comes after every new entity is added and contained.
        foreach (var pipe in pipes) ctx.Remove(pipe.Id);
        ctx.Remove(roof.Id);
        return finishings;
    }
}
