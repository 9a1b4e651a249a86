/*
 * Removes a balcony together with its recess and back wall, as found by BalconyModule, and returns
 * false without removing anything when the id names no balcony.
 */
namespace Zensaren.Architecture.Balconies;

using Zensaren.Model;
using Zensaren.Platform;

/// <summary>Deleting a balcony also removes its recess cutter and back wall.</summary>
internal sealed class BalconyDeletion : IDeletion
{
    public bool Delete(ICommandContext ctx, string id)
    {
        Entity? bal = ctx.Model.Get(id);
        if (bal == null || bal.Class != "ZensarenBalcony") return false;

        // Either dependent may be absent; each is removed only if found, and the balcony goes
        // last.
        Entity? recess = BalconyModule.RecessOf(ctx.Model, id);
        if (recess != null) ctx.Remove(recess.Id);
        var back = BalconyModule.BackWallOf(ctx.Model, id);
        if (back != null) ctx.Remove(back.Id);
        ctx.Remove(id);
        return true;
    }
}
