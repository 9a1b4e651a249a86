/*
 * Removes a roof along with every downpipe whose roofId names it, but only when at least one such
 * downpipe exists.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>Deletes the downpipes that hang on a roof together with it.</summary>
internal sealed class RoofDeletion : IDeletion
{
    public bool Delete(ICommandContext ctx, string id)
    {
        Entity? e = ctx.Model.Get(id);
        if (e is null || e.Class != "IfcRoof") return false;
        List<string> holes = ctx.Model.OfClass("ZensarenDownpipe").Where(p => p.Str("roofId") == id).Select(p => p.Id).ToList();
        // A roof with no downpipes is left in place, and false is returned.
        if (holes.Count == 0) return false;
        foreach (string h in holes) ctx.Remove(h);
        ctx.Remove(id);
        return true;
    }
}
