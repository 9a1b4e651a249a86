using Zensaren.Platform;
using Zensaren.Model;
using Zensaren.Geometry;
using Zensaren.Architecture.Stairs;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture;
/// Riders that do not sit inside the footprint — room finishes laid in a space,
/// and understairs that live elsewhere and are found through the stair that
/// points at them.
internal sealed class StoreyCopies : IStoreyCopy {
    public IEnumerable<Entity> Riders(IModelView m, Entity e) => e.Class switch {
        "IfcSpace" => RoomFinishes.Laid(m, e.Id),
        "IfcStair" or "IfcRamp" => m.OfClass("ZensarenUnderStair")
            .Where(x => x.Str("host") == e.Id),
        _ => [],
    };

    public IEnumerable<string> RelationKeys => ["roofIds"];

    /// A copied wall whose top is tied to a storey keeps the same storey offset from the target storey.
    /// Where that storey does not exist, or would be the target itself, the wall gets the original's
    /// height as a fixed value instead.
    static void RemapTop(ICommandContext ctx, Entity copy, string originalId, Entity target) {
        var m = ctx.Model;
        var top = WallTop.Of(copy);
        // Walls with no top link, or topped at "above", are left unchanged.
        var original = top is not null and not "above" ? m.Get(originalId) : null;
        var here = original is null ? null : Spatial.StoreyOf(m, original.Id);
        if (here is null) return;
        var storeys = Spatial.Storeys(m).ToList();
        var ti = storeys.FindIndex(s => s.Id == here.Id);
        var tt = storeys.FindIndex(s => s.Id == top);
        var wi = storeys.FindIndex(s => s.Id == target.Id);
        var attrs = copy.CloneAttrs();
        // The copy keeps the storey distance: original on index 1 topped at index 3, copied to
        // index 4, lands on index 6. It falls back when the index runs off the list or equals the
        // target.
        if (ti >= 0 && tt >= 0 && wi >= 0 && wi + tt - ti is var to && to >= 0 && to < storeys.Count && to != wi)
            attrs["top"] = storeys[to].Id;
        else {
            // A fixed height replaces the tie, so top and topOffset are dropped to leave no stale
            // link.
            attrs["height"] = Math.Round(WallTop.Height(m, original), 6);
            attrs.Remove("top");
            attrs.Remove("topOffset");
        }
        ctx.Replace(copy.With(attrs: attrs));
    }

    public void Copied(ICommandContext ctx, StoreyCopyStep step) {
        var m = ctx.Model;
        // Holds the new ids, so an opening is kept only when its stair was copied too.
        var copied = step.Map.Values.ToHashSet();
        foreach (var (original, made) in step.Map) {
            var copy = m.Get(made);
            if (copy is null) continue;
            // An opening follows its stair, and means nothing apart from it.
            if (copy.Class is "IfcOpeningElement") {
                if (copy.Str("stairId") is { } sid && !copied.Contains(sid))
                    ctx.Remove(copy.Id);
                continue;
            }
            if (copy.Class is "IfcWall") {
                RemapTop(ctx, copy, original, step.Target);
                continue;
            }
            // The downpipes of a copied roof move to the target storey with it.
            if (copy.Class is "IfcRoof") {
                // ToList snapshots the downpipes before containment changes the model during the
                // loop.
                foreach (var p in m.OfClass("ZensarenDownpipe").Where(p => p.Str("roofId") == copy.Id).ToList())
                    if (Spatial.StoreyOf(m, p.Id)?.Id != step.Target.Id)
                        Spatial.Contain(ctx, step.Target.Id, p.Id);
                continue;
            }
            // A stair that reached the storey above its original reaches the storey above the target,
            // or no top storey when there is none.
            if (copy.Class is "IfcStair" or "IfcRamp") {
                if (copy.Str("topStoreyId") is {} top && original is not null && m.Get(original) is {} o
                    && Spatial.StoreyOf(m, o.Id) is {} below) {
                    var storeys = Spatial.Storeys(m).ToList();
                    // Only a stair reaching exactly the next storey up is retargeted; any other
                    // top link is kept as copied.
                    if (Up(below, storeys)?.Id == top) {
                        var attrs = copy.CloneAttrs();
                        if (Up(step.Target, storeys) is {} upper) attrs["topStoreyId"] = upper.Id;
                        else attrs.Remove("topStoreyId");
                        ctx.Replace(copy.With(attrs: attrs));
                    }
                }
                // Reads the entity again so the opening is built from the replaced copy, not the
                // stale one.
                StairBuilder.EnsureOpening(ctx, m.Get(made));
            }
        }
        // When storeys are inserted, the original stairs may now span differently, so their
        // openings are ensured too.
        if (step.Inserted)
            foreach (var id in step.Map.Keys) {
                var e = m.Get(id);
                if (e is {Class: "IfcStair" or "IfcRamp"}) StairBuilder.EnsureOpening(ctx, e);
            }
    }

    /// <summary>
    /// Assumes storeys are listed by rising elevation; the 1e-6 margin keeps a storey at the same
    /// height from counting as above.
    /// </summary>
    static Entity Up(Entity s, List<Entity> storeys) =>
        storeys.FirstOrDefault(x => x.Num("elevation") > s.Num("elevation") + 1e-6);
}
