using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>
/// Moves nodes and runs with a placement transform: a node carries its
/// position and rotation and its runs follow it; a run carries its points
/// and re-attaches to what it is connected to.
/// </summary>
internal sealed class MepPlacement : IElementPlacement, IElementUpdate
{
    public bool Handles(Entity e) => Nodes.IsNode(e) || Runs.IsRun(e);

    /// <summary>
    /// Rotation is stored in degrees while Placement2D works in radians, so the angle is converted
    /// back after the transform.
    /// </summary>
    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        var attrs = e.CloneAttrs();
        if (Nodes.IsNode(e))
        {
            var p = t.Point(Nodes.Position(e));
            attrs["x"] = p.X; attrs["y"] = p.Y;
            attrs["rotation"] = t.Angle(Nodes.Rotation(e)) * 180 / Math.PI;
            ctx.Replace(e.With(attrs: attrs));
            // Runs already in the moving set are skipped, so a run that also rides the transform
            // is not pulled twice.
            Runs.RefollowOn(ctx, e.Id, moving);                       // its runs turn with it
        }
        else
        {
            // Points are transformed before the end check, so a run with a moving host already
            // holds its final position when its branches refollow it.
            attrs["points"] = Runs.J(Runs.Points(e).Select(t.Point).ToList());
            ctx.Replace(e.With(attrs: attrs));
            // No end on a moving host -> re-snap to where the hosts stay;
            // otherwise the run rode along and its branches follow it.
            if (!new[] { "start", "end" }.Any(end =>
                Runs.EndOf(ctx.Model, e, end) is { } s && moving.Contains(s.NodeId ?? s.RunId ?? "")))
                Runs.Refollow(ctx, e.Id, moving);
            else
                foreach (var (b, _) in Runs.BranchesOf(ctx.Model, e.Id).ToList())  // a moving branch keeps its own
                    if (!moving.Contains(b.Id)) Runs.Refollow(ctx, b.Id, moving);
        }
    }

    // Edits write attrs straight - a run endpoint dragged in the inspector
    // wouldn't ride its node, so after any node I refollow its lines, and
    // after any run the run itself.
    public void Updated(ICommandContext ctx, Entity before, Entity after)
    {
        // Refollowing runs after every edit keeps endpoints attached even when an edit dragged an
        // end away from its node.
        if (Nodes.IsNode(after)) Runs.RefollowOn(ctx, after.Id);
        else if (Runs.IsRun(after)) Runs.Refollow(ctx, after.Id);
    }
}
