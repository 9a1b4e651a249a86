using System.Collections.Generic;
using Zensaren.Geometry;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Solver;

public sealed partial class StructuralProblem
{
    private sealed partial record FacadeCarrier;

    // A placed member, in arc length as well as section. `K` is the slope dT/dS.
    private sealed record Placed(Carrier C, double S0, double S1, double SA, double TA, double K)
    {
        /// <summary>
        /// Linear in arc length: T equals TA at SA and changes by K per unit of s, e.g. TA 2, K
        /// 0.5, SA 1 gives T(3) = 3.
        /// </summary>
        public double T(double s) => TA + K * (s - SA);
    }
}
