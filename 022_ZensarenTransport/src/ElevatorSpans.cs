using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Transport;

// Tells which storeys an elevator's shaft crosses and what it draws on each of them.
internal sealed class ElevatorSpans : IStoreySpans
{
    public bool Handles(Entity e) => e.Class == "IfcTransportElement";

    /// <summary>
    /// A lift whose layout cannot be resolved is on no storey.
    /// </summary>
    public bool On(Model.IModelView m, Entity e, Entity storey)
        => ElevatorLayout.Resolve(m, e, out _) is { } l && l.Crosses(storey.Num("elevation", 0));

    public IReadOnlyList<PlanItem>? PlanOn(Model.IModelView m, Entity e, Entity storey)
        => ElevatorLayout.Resolve(m, e, out _) is { } l ? l.PlanOn(storey.Id) : null;
}
