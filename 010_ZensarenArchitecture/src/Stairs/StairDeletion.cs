using Zensaren.Model;
using Zensaren.Platform;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture.Stairs
{
    /// <summary>Deletion for the stair — cascades the opening AND the under-stair
    ///  cupboard with it (siblings invariant: an orphaned opening or cupboard is a fault),
    ///  and deletes a per-edge railing on `<stairId>#r.<side>` by clearing that edge from
    ///  `railingSides` and dropping its `railings` rate override (already reverted via
    ///  `touched`, but done here too so a bare `Delete` is complete).</summary>
    internal sealed class StairDeletion : IDeletion
    {
        public bool Delete(ICommandContext ctx, string id)
        {
            // A railing id is tried first, so a per-edge id is never looked up as a whole entity;
            // only the parent stair is edited.
            if (StairBuilder.ParseRailingId(id) is var parsed && parsed is not null)
            {
                (string stairId, string side) = parsed.Value;
                Entity? run = ctx.Model.Get(stairId);
                // Only a stair carries railing edges; a railing id on a ramp or a missing entity
                // deletes nothing.
                if (run is null || run.Class != "IfcStair") return false;
                // Edits go to a copy so the model entity stays unchanged until the single Replace
                // below.
                JsonObject attrs = run.CloneAttrs();
                attrs["railingSides"] = StairsModule.WithSide(
                    StairBuilder.RailingOf(run, StairBuilder.SpecOf(ctx.Model, run)).Sides,
                    side, on: false);
                // Drop the switch AND the key — the rate falls back to the default; a dead
                // `false` is not left behind.
                if (attrs["railings"]?.DeepClone() is JsonObject railings
                 && railings.Remove(side))
                {
                    // An emptied override map is removed rather than left as an empty object.
                    if (railings.Count > 0) attrs["railings"] = railings;
                    else attrs.Remove("railings");
                }
                ctx.Replace(run.With(attrs: attrs));
                return true;
            }
            // A flight or a ramp — both are one schedule row, so one delete
            // sweeps both cascades: the opening already has to clear (siblings invariant),
            // and a cupboard nobody deleted on its own would sit closing a rail it guards,
            // undimensionable.
            Entity? r = ctx.Model.Get(id);
            // Anything but a stair or a ramp is refused, so nothing cascades from an unrelated id.
            if (r is null || (r.Class != "IfcStair" && r.Class != "IfcRamp")) return false;
            // ToList snapshots the matches before removal, so the model isn't altered while it is
            // being enumerated.
            foreach (Entity o in ctx.Model.OfClass("IfcOpeningElement").Where(o => o.Str("stairId") == id).ToList()) ctx.Remove(o.Id);
            foreach (Entity c in UnderStairs.Of(ctx.Model, id).ToList()) ctx.Remove(c.Id);
            // The flight goes last, after every opening and cupboard that refers to it is gone.
            ctx.Remove(id);
            return true;
        }
    }
}
