/*
 * Holds a shell's local displacements with its centre and corner forces, and builds weighted sums
 * of such results.
 */
using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

public sealed record ShellResult(double[] ULocal, ShellForces Centre, ShellForces[] Corners)
{
    /// <summary>
    /// Array lengths come from the first term, so each later term needs at least as many entries.
    /// No terms give empty arrays and default centre forces.
    /// </summary>
    public static ShellResult Combine(IEnumerable<(ShellResult R, double F)> terms)
    {
        double[]? u = null;
        ShellForces c = default;
        ShellForces[]? k = null;
        foreach (var (r, f) in terms)
        {
            u ??= new double[r.ULocal.Length];
            k ??= new ShellForces[r.Corners.Length];
            for (int i = 0; i < u.Length; i++) u[i] += r.ULocal[i] * f;
            c += r.Centre * f;
            for (int i = 0; i < k.Length; i++) k[i] += r.Corners[i] * f;
        }
        return new ShellResult(u ?? Array.Empty<double>(), c, k ?? Array.Empty<ShellForces>());
    }
}
