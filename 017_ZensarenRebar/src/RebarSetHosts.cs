using System.Collections.Generic;
using System.Linq;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>Deleting a host entity also drops the RebarSets hosted in it.</summary>
internal sealed class RebarSetHosts : IDeletionFollowers
{
    /// <summary>
    /// Sets without a host string never match.
    /// </summary>
    public void Deleting(ICommandContext ctx, IReadOnlySet<string> deleting)
    {
        // ToList snapshots the matches before removal so Remove never alters the sequence being
        // enumerated; sets already being deleted are skipped.
        foreach (var s in ctx.Model.OfClass("ZensarenRebarSet").Where(s => s.Str("host") is { } h && deleting.Contains(h) && !deleting.Contains(s.Id)).ToList())
            ctx.Remove(s.Id);
    }
}
