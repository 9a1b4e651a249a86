using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// Positioning a <see cref="Roof"/> moves its contour with the rest of the body, while the
/// openings, markers and edge specification sit in the plan frame: re-mapped here, and
/// the numbering turned when the placement reflects it.
/// </summary>
internal sealed class RoofPlacement : IElementPlacement
{
    public bool Handles(Entity e) => e.Class == "ZensarenDownpipe"
        || (e.Class == "IfcRoof" && Roof.Contour(e).Count >= 3);

    public void Transform(ICommandContext ctx, Entity e, Placement2D t,
        IReadOnlySet<string> moving)
    {
        if (e.Class == "ZensarenDownpipe") return;
        // The model may hold a newer state than the passed entity, so that state is moved and
        // later compared.
        var before = ctx.Model.Get(e.Id) ?? e;
        Placement.Own(ctx, before, t, moving);
        Settle(ctx, before, ctx.Model.Get(e.Id), t, null);
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        // Returning null leaves downpipes to the roof copy below, so a pipe is never copied twice.
        if (e.Class == "ZensarenDownpipe") return null;   // Copied with its roof instead.
        // Pipes are gathered before the deep copy, so only pipes of the source roof are cloned.
        var downpipes = ctx.Model.OfClass("ZensarenDownpipe")
            .Where(p => p.Str("roofId") == e.Id).ToList();

        string id = Placement.DeepCopy(ctx, e, t);
        var after = ctx.Model.Get(id);
        var copiedPipes = new List<Entity>();
        foreach (var pipe in downpipes)
        {
            var json = pipe.CloneAttrs();
            json["roofId"] = id;
            var twin = new Entity(ctx.NewId(), pipe.Class, pipe.Name, json, pipe.PredefinedType);
            ctx.Add(twin);
            // Pipes follow the new roof's storey; with no storey they stay uncontained.
            var storey = Spatial.StoreyOf(ctx.Model, id);
            if (storey != null) Spatial.Contain(ctx, storey.Id, twin.Id);
            copiedPipes.Add(twin);
        }
        Settle(ctx, e, after, t, copiedPipes);
        return id;
    }

    /// <summary>
    /// Maps the opening markers and, where the placement reflects the footprint, turns the
    /// numbering of the edges.
    /// </summary>
    private static void Settle(ICommandContext ctx, Entity before, Entity after,
        Placement2D t, List<Entity> copiedPipes)
    {
        var json = after.CloneAttrs();
        if (json["openings"] is JsonArray openings)
            foreach (var marker in openings.OfType<JsonObject>())
            {
                Vec2 p = t.Point(new Vec2(
                    Json.Number(marker["x"]) ?? 0d, Json.Number(marker["y"]) ?? 0d));
                marker["x"] = p.X;
                marker["y"] = p.Y;
            }

        // Edge numbering is turned only for a mirrored placement, using the contour count of the
        // moved roof; the count is unchanged by the move.
        var teeth = t.Mirrored ? RoofEdges.Mirrored(Roof.Contour(after).Count) : null;
        if (teeth != null) RoofEdges.Renumber(json, teeth);
        var roof = after.With(attrs: json);
        ctx.Replace(roof);

        // Pipes are re-read from the model so that edge reassignment sees their added state.
        if (teeth != null)
            RoofEdges.Downpipes(ctx, before, roof, teeth, t.Point,
                copiedPipes?.Select(p => ctx.Model.Get(p.Id)));
    }
}
