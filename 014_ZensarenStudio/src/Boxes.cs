using System;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

// Boxes as a composite element, handled through the open element-kind registry (Updated, Delete).
//
// A box owns its end slabs: each child is an ordinary entity (a slab run by boxSlab), the box's
// attributes are authoritative and a child's are derived, deleting the box takes its children,
// and a change to the box's end flags rebuilds its children through the same edit context.
public sealed class Boxes : IElementUpdate, IDeletion
{
    public const string AssemblyClass = "IfcElementAssembly";
    // The sides a box has end pieces on.
    static readonly string[] Sides = ["bottom", "top"];
    static bool On(Entity box, string side)
        => box.Attrs[side] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    // The slabs a box owns — by the marker its child carries, not by whatever an assembly happens
    // to hold.
    public static System.Collections.Generic.IEnumerable<Entity> SlabsOf(IModelView m, string boxId)
        => m.OfClass("IfcBuildingElementProxy")
            .Where(e => e.Str("operation") == "boxSlab" && e.Str("box") == boxId);
    public static Entity? AssemblyOf(IModelView m, string id) => m.RelatingOf(id, "IfcRelAggregates") is { } g && g.Class == AssemblyClass ? g : null;
    // A box with both ends together as thick as it is high has no middle left.
    public static void CheckSlabs(double height, JsonObject box)
    {
        // An end that is off adds nothing. An end that is on uses its own thickness, then the
        // shared "thickness", then 0.2.
        double T(string side) => box[side] is JsonValue s && s.TryGetValue<bool>(out var on) && on
            ? Zensaren.Model.Json.Number(box[side + "Thickness"]) ?? Zensaren.Model.Json.Number(box["thickness"]) ?? 0.2
            : 0;
        // Abs lets a negative height count by its size, and the 1e-9 margin means ends exactly as
        // thick as the box count as too thick. With height 3 and both ends at the 0.2 default, 0.4
        // passes, but height 0.4 fails.
        if (T("bottom") + T("top") >= System.Math.Abs(height) - 1e-9)
            throw new CommandException($"The bottom and the top are thicker together than the box is high ({System.Math.Abs(height):0.###} m).");
    }
    // Slabs exactly where the box says they are — added, kept, or taken away — and the box's
    // assembly holding exactly the box and its slabs.
    public static void Reconcile(ICommandContext ctx, Entity box)
    {
        var level = Zensaren.Platform.Spatial.StoreyOf(ctx.Model, box.Id)?.Id;
        foreach (var side in Sides)
        {
            // A slab with no "side" counts as the bottom one.
            var existing = SlabsOf(ctx.Model, box.Id).FirstOrDefault(s => (s.Str("side") ?? "bottom") == side);
            if (On(box, side) && existing is null)
            {
                var slab = new Entity(ctx.NewId(), "IfcBuildingElementProxy", box.Name + " " + side,
                    new JsonObject { ["operation"] = "boxSlab", ["box"] = box.Id, ["side"] = side, ["exportAs"] = "IfcSlab" });
                ctx.Add(slab);
                if (level is not null) Zensaren.Platform.Spatial.Contain(ctx, level, slab.Id);
            }
            else if (!On(box, side) && existing is not null)
                ctx.Remove(existing.Id);
        }
        // The slabs are read after the loop, so the list matches what the loop left.
        var slabs = SlabsOf(ctx.Model, box.Id).ToList();
        var assembly = AssemblyOf(ctx.Model, box.Id);
        if (slabs.Count == 0) { if (assembly is not null) ctx.Remove(assembly.Id); return; }
        if (assembly is null)
        {
            assembly = new Entity(ctx.NewId(), AssemblyClass, box.Name, new JsonObject { ["objectType"] = "Box" }, predefinedType: "USERDEFINED");
            ctx.Add(assembly);
            if (level is not null) Zensaren.Platform.Spatial.Contain(ctx, level, assembly.Id);
        }
        // The box goes first, and only members not already in this assembly get a new relation, so
        // running this again adds no duplicates.
        foreach (var memberId in slabs.Select(s => s.Id).Prepend(box.Id))
            if (AssemblyOf(ctx.Model, memberId)?.Id != assembly.Id) ctx.Relate("IfcRelAggregates", assembly.Id, memberId);
    }

    public void Updated(ICommandContext ctx, Entity before, Entity after)
    {
        // A justification that does not fit the operation is rejected at edit time.
        if (Thick.Is(after.Str("operation")) && after.Str("justify") is { } justify
            && Thick.JustifyProblem(after.Str("operation"), justify) is { } problem)
            throw new CommandException(problem);
        if (after.Str("operation") != "box") return;
        if (On(after, "bottom") || On(after, "top")) CheckSlabs(after.NumOrNull("height") ?? 3, after.Attrs);
        // Reconcile runs only when an end flag changes, so other edits leave the slabs alone.
        if (On(before, "bottom") != On(after, "bottom") || On(before, "top") != On(after, "top"))
            Reconcile(ctx, after);
    }

    public bool Delete(ICommandContext ctx, string id)
    {
        var e = ctx.Model.Get(id);
        switch (e?.Str("operation"))
        {
            case "box":
                var g = AssemblyOf(ctx.Model, id);
                // ToList takes the slabs before any removal, so nothing is removed while still
                // being enumerated.
                foreach (var slab in SlabsOf(ctx.Model, id).ToList()) ctx.Remove(slab.Id);
                if (g is not null) ctx.Remove(g.Id);
                ctx.Remove(id);
                return true;
            // Deleting one end piece of a box turns that end off on the box, which is then
            // reconciled.
            case "boxSlab":
                ctx.Remove(id);
                var owner = ctx.Model.Get(e!.Str("box") ?? "");
                if (owner is not null)
                {
                    var flags = owner.CloneAttrs();
                    flags[e.Str("side") ?? "bottom"] = false;
                    ctx.Replace(owner.With(attrs: flags));
                    // The box is read again after Replace so that Reconcile sees the end turned
                    // off. The slab is already gone, so Reconcile only drops the assembly if no
                    // slab remains.
                    Reconcile(ctx, ctx.Model.Get(owner.Id)!);
                }
                return true;
            default:
                return false;
        }
    }

}
