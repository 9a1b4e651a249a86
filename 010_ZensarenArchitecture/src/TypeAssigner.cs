/*
 * Gives an element a type and keeps typed elements in step when the type changes. A wall is
 * related to its type, then its layers are laid out so that the type's core layer is centred where
 * the wall's current core band (or widest band) sits. Slabs, doors and windows go to their own
 * type setters, and any other element only gets the relation. When a type is updated, each related
 * wall is laid out again and its sweeps rebuilt, and each related slab takes the type again.
 */
using Zensaren.Architecture;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Assigns an IfcWallType, IfcSlabType, IfcDoorType, or IfcWindowType and lays the element out.</summary>
public sealed class TypeAssigner : ITypeAssigner
{
    public IReadOnlyCollection<string> TypeClasses { get; } =
        new[] { "IfcWallType", "IfcSlabType", "IfcDoorType", "IfcWindowType", "IfcRoofType" };

    public void Assign(IEdit edit, IServices services, Entity element, Entity type)
    {
        if (element.Class == "IfcWall")
        {
            var bands = Walls.Section(edit.Model, element);
            // Prefer the first band flagged as core, otherwise the widest.
            var core = bands.Any(b => b.Core) ? bands.First(b => b.Core)
                     : bands.MaxBy(b => b.To - b.From);
            double middle = (core.From + core.To) / 2;
            edit.Relate("IfcRelDefinesByType", type.Id, element.Id);
            LayerSets.LayOut(edit, edit.Model.Get(element.Id), type, "AXIS2", (order, negative) =>
            {
                int core = Layers.CoreIndex(order);
                double before = order.Take(core).Sum(l => l.Thickness);
                // Offset puts the core's middle on the old middle: middle 0.1, layers 0.05 then
                // core 0.2 gives 0.1 − (0.05 + 0.1) = −0.05, or 0.25 when negative.
                return Math.Round(middle - ((negative ? -1 : 1) * (before + order[core].Thickness / 2)), 6);
            });
            return;
        }
        if (element.Class == "IfcSlab") { Slabs.SetType(edit, element, type); return; }
        if (element.Class == "IfcDoor" || element.Class == "IfcWindow") { Openings.SetType(edit, element, type); return; }
        edit.Relate("IfcRelDefinesByType", type.Id, element.Id);
    }

    /// <summary>When a type changes, every element of that type follows it.</summary>
    public void Updated(IEdit edit, IServices services, Entity type)
    {
        // The list is copied first because the loop edits the model it reads.
        foreach (var e in edit.Model.RelatedOf(type.Id, "IfcRelDefinesByType").ToList())
        {
            if (type.Class == "IfcWallType" && e.Class == "IfcWall")
            { Walls.LayOut(edit, e, edit.Model.Get(type.Id)); WallSweepTypes.Rebuild(edit, edit.Model.Get(e.Id)); }
            else if (type.Class == "IfcSlabType" && e.Class == "IfcSlab")
                Slabs.SetType(edit, e, edit.Model.Get(type.Id));
        }
    }
}
