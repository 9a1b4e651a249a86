using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>A roof's geometry with the cut priorities applied, and its cached envelope.</summary>
internal static class RoofCuts
{
    /// <summary>Each roof's envelope, kept per model revision.</summary>
    private static readonly RevisionCache<Solid> RoofEnvelopes = new();

    public static ElementGeometry? Geometry(Entity roof, IModelView m, IServices? services)
    {
        ElementGeometry g = Roofs.Roof.Geometry(roof, m, services);
        // With no services the cut priorities aren't applied and the raw geometry is returned
        // unchanged.
        if (g is null || g.Parts.Count == 0 || services is null) return g;
        var d = new List<string>();
        List<GeometryPart> parts = CutPriorities.Apply(roof, m, services, [.. g.Parts], d);
        // Diagnostics are appended only when the cuts report some, so any earlier ones are kept.
        return d.Count == 0 ? g with { Parts = parts }
            : g with { Parts = parts, Diagnostics = [.. g.Diagnostics ?? [], .. d] };
    }

    /// <summary>
    /// Cached per roof and revision: the envelope is computed again only after the model changes.
    /// </summary>
    public static Solid? Envelope(Entity roof, IModelView m) =>
        RoofEnvelopes.Get(roof, m, v => Roofs.Roof.Envelope(roof, v));
}

/// <summary>Deleting a storey releases the wall tops filed on it (WallTop.Release); editing a wall keeps
/// its openings' sills and its top in step.</summary>
internal sealed class WallTopDeletion : IDeletion, IElementUpdate
{
    /// <summary>Rechecks the openings' sills when the finished floor moves, clears a stale roof-top flag,
    /// and drops the top when the wall's height changes.</summary>
    public void Updated(ICommandContext ctx, Entity before, Entity after)
    {
        if ((after.Class is "IfcWall" or "IfcWallType")
            && before.NumOrNull("finishedFloor") != after.NumOrNull("finishedFloor"))
        {
            // A finished-floor change on a type rechecks the sills of the walls that use that
            // type.
            if (after.Class == "IfcWall") OpeningSills.CheckWall(ctx.Model, after);
            else OpeningSills.CheckType(ctx.Model, after);
        }
        // A changed roof top clears its gone flag.
        if (after.Class == "IfcWall" && after.Attrs["roofTopGone"] is not null
            && after.Str("roofTop") != before.Str("roofTop"))
        {
            JsonObject a = after.CloneAttrs();
            a.Remove("roofTopGone");
            ctx.Replace(after.With(attrs: a));
            // Reloaded so the height check below works on the replaced wall and doesn't overwrite
            // the cleared flag.
            after = ctx.Model.Get(after.Id)!;
        }
        // A new height drops the top.
        if (after.Class != "IfcWall" || WallTop.Of(after) is null
            || Math.Abs(after.Num("height", 3) - before.Num("height", 3)) < 1e-12) return;
        JsonObject f = after.CloneAttrs();
        f.Remove("top");
        f.Remove("topOffset");
        ctx.Replace(after.With(attrs: f));
    }

    /// <summary>The walls filed here lose their tops (WallTop.Release).</summary>
    /// <remarks>Before the storey is dropped: above its last floor the finished level falls back to the
    /// storey elevation, and a top left there would draw over the storey below.</remarks>
    public bool Delete(ICommandContext ctx, string id)
    {
        Entity? storey = ctx.Model.Get(id);
        // Runs before the storey is removed, while its walls can still be found from it.
        if (storey is not null && storey.Class == "IfcBuildingStorey") WallTop.Release(ctx, storey);
        // Returning false leaves the deletion to the caller; this hook only clears the tops first.
        return false; // not handled: the caller still deletes it
    }
}
