using System.Collections.Generic;
using System.Linq;
using Zensaren.Platform;
using Zensaren.Model;

namespace Zensaren.Mep;

// MEP plan-in: a System view handles node entities and scopes the reach items of its plan by the
// system's coverage.
public sealed class MepPlanInView : IPlanInView
{
    public bool Handles(Entity e) => Nodes.IsNode(e);

    // Without reach items, or with coverage "all", the items pass through unchanged; otherwise every reach
    // item is dropped.
    public IReadOnlyList<PlanItem> PlanIn(IModelView m, Entity view, Entity e, IReadOnlyList<PlanItem> items)
    {
        // The reach check runs first, so a plan with no reach items returns without looking up the
        // system.
        if (!items.Any(i => i.Kind == "reach")) return items;
        // A missing systemId looks up an empty id; anything not an IfcDistributionSystem yields a
        // null system passed to Coverage.
        var system = m.Get(e.Str("systemId") ?? "") is { Class: "IfcDistributionSystem" } s ? s : null;
        if (Systems.Coverage(view, system) == "all") return items;
        // Builds a new list, leaving the input unchanged.
        return [.. items.Where(i => i.Kind != "reach")];
    }
}
