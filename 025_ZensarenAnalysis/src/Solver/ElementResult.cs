/*
 * Holds one element's local displacements, end forces and local loads, and builds weighted sums of
 * such results.
 */
using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

public sealed class ElementResult(double[] uLocal, double[] forces, List<LocalLoad> loads)
{
    public double[] ULocal { get; } = uLocal;

    public double[] Forces { get; } = forces;

    public List<LocalLoad> Loads { get; } = loads;

    /// <summary>
    /// Adds each term's 12 displacements and 12 forces times its factor, and gathers every term's
    /// loads scaled by that factor. For example, factors 1.2 and 1.6 on forces 10 and 5 give 20. No
    /// terms give zero arrays and no loads.
    /// </summary>
    public static ElementResult Combine(IEnumerable<(ElementResult R, double F)> terms)
    {
        double[] u = new double[12], q = new double[12];
        List<LocalLoad> loads = [];
        foreach (var (r, f) in terms)
        {
            for (int i = 0; i < 12; i++) { u[i] += r.ULocal[i] * f; q[i] += r.Forces[i] * f; }

            loads.AddRange(r.Loads.Select(l => l.Scaled(f)));
        }
        return new ElementResult(u, q, loads);
    }
}
