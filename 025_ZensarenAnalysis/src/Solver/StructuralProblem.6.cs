using System.Collections.Generic;
using Zensaren.Geometry;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Solver;

public sealed partial class StructuralProblem
{
    private sealed partial record FacadeCarrier;

    /// <summary>
    /// Dir pairs with A as the line's start point; PlanLength and Length are kept apart because one
    /// is measured in plan.
    /// </summary>
    private sealed record Carrier(int Element, Vec2 A, Vec2 Dir, double PlanLength, double Length);

    // A placed member, in arc length as well as section. `K` is the slope dT/dS.
    private sealed record Placed(Carrier C, double S0, double S1, double SA, double TA, double K)
    {
        /// <summary>
        /// Linear in arc length: T equals TA at SA and changes by K per unit of s, e.g. TA 2, K
        /// 0.5, SA 1 gives T(3) = 3.
        /// </summary>
        public double T(double s) => TA + K * (s - SA);
    }

    // One roof and the planes it is made of.
    private sealed class RoofPlane
    {
        public required List<Vec2> Plan;
        public required List<List<Vec2>> Convex;
        public Vec3 Normal;
        public required List<Carrier> Carriers;
    }

    private sealed class Roof
    {
        public required string Id;
        public required List<RoofPlane> Planes;
        public double ZMin, ZMax;
    }

}
