using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>A cut between sill and head: the joinery at its real section outline (<see cref="Openings.FillPlanAt"/>),
/// a sunshade at its own.</summary>
internal sealed class JoineryPlanAtCut : IPlanAtCut
{
    public bool Handles(Entity e) => e.Class is "IfcDoor" or "IfcWindow" or "IfcShadingDevice";

    /// <summary>
    /// Shading devices use their own section; doors and windows use the joinery's real section
    /// outline at the cut height.
    /// </summary>
    public IReadOnlyList<PlanItem> PlanAt(IModelView m, Entity e, double cut)
        => e.Class == "IfcShadingDevice" ? Sunshades.PlanAt(e, m, cut)
            : Openings.FillPlanAt(e, m, cut); // joinery: the real section outline
}
