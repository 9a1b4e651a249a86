/*
 * Removes every plain bar, run and set whose host is in the deletion set, logging a warning for
 * each one whose view is found.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>Bars whose host a deletion is taking with it go with it.</summary>
internal sealed class RebarHosts : IDeletionFollowers
{
    public void Deleting(ICommandContext ctx, IReadOnlySet<string> deleting)
    {
        // Bars already in the deletion set are skipped, so none is removed twice.
        var bars = ctx.Model.OfClass("ZensarenRebar").Concat(ctx.Model.OfClass("ZensarenRebarRun"))
            .Concat(ctx.Model.OfClass("ZensarenRebarSet"))
            .Where(b => b.Str("host") is { } h && deleting.Contains(h) && !deleting.Contains(b.Id));
        foreach (var bar in bars)
        {
            // Only bars whose view exists produce the warning; a bar without one is removed
            // silently.
            if (Views.Find(ctx.Model, bar.Str("viewId") ?? "") != null)
                ctx.Query.Warn(RebarSettings.Of(ctx.Model).Notation.Format("log.followed", _ => null));
            ctx.Remove(bar.Id);
        }
    }
}
