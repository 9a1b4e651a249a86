namespace Zensaren.Analysis.Seismic;

using Zensaren.Analysis.Solver;
using Zensaren.Geometry;

/// <summary>One vibration mode: circular frequency, shape and participation by direction.</summary>
public sealed record Mode(int N, double Omega, double[] Phi, double[] Gamma, double[] Mass,
    double Rayleigh, double Residual)
{
    /// <summary>Period [s].</summary>
    public double T => 2 * Math.PI / Omega;
    /// <summary>Frequency [Hz].</summary>
    public double F => Omega / (2 * Math.PI);
}

/// <summary>The solved spectrum and the condition on it.</summary>
public sealed record ModalResult(List<Mode> Modes, double[] TotalMass, double SupportMass,
    int Iterations, bool Converged, bool Reached, int MassDofs)
{
    /// <summary>Fraction of the mass excited along direction d by the spectrum found so far.</summary>
    public double Cumulative(int d) => TotalMass[d] > 0
        ? Modes.Sum(m => m.Mass[d]) / TotalMass[d] : 0;
}

/// <summary>
/// Modal analysis by subspace iteration with a lumped diagonal mass given by each node's
/// tributary mass. The number of modes starts at the initial count and doubles until the modes
/// found capture the target fraction of each horizontal mass, the cap is hit, or no further modes
/// can be found.
/// </summary>
public static class Modal
{
    /// <summary>Fraction of each horizontal mass the modes must capture.</summary>
    public const double Target = 0.90;

    /// <summary>
    /// <c>nodeMass</c>[node] is the tributary mass at the node. <paramref name="limit"/> is only a
    /// safety cap against a pathological model; on exit the result says whether the target was
    /// reached, so a cap that is hit is reported rather than silent.
    /// </summary>
    public static ModalResult Solve(FrameSystem sys, double[] nodeMass, int limit = 60,
        int initial = 12, double target = Target)
    {
        var nodes = sys.P.Nodes.Count;
        var m = new double[sys.Neq];
        var total = new double[3];
        var support = 0.0;
        var vec = new double[3][];
        for (var d = 0; d < 3; d++) vec[d] = new double[sys.Neq];
        for (var n = 0; n < nodes; n++)
        {
            var ms = nodeMass[n];
            // Zero or negative node masses add nothing to the mass vector or to the totals.
            if (ms <= 0) continue;
            // a mass on a restrained DOF cannot move; a node held in both horizontal directions
            // counts as support mass
            var excites = false;
            for (var d = 0; d < 3; d++)
            {
                // Each node has six equation slots; only the first three, the translations, take
                // mass, so rotations keep zero mass.
                var eq = sys.Eq[n * 6 + d];
                if (eq < 0) continue;
                m[eq] = ms; vec[d][eq] = 1; total[d] += ms; excites = true;
            }
            // A node also counts as support mass when fixed in both X and Y, even if its vertical
            // DOF is free.
            if (!excites || (sys.Eq[n * 6] < 0 && sys.Eq[n * 6 + 1] < 0))
                support += ms;
        }
        var massDofs = m.Count(x => x > 0);
        var diag = sys.Diagonal();

        // Whatever limit is passed, it is held between 1 and 300.
        limit = Math.Clamp(limit, 1, 300);
        var wanted = Math.Min(initial, limit);
        Zensaren.Analysis.Solver.EigenResult er;
        double[][]? seed = null;
        int iters = 0;
        while (true)
        {
            er = Subspace.Solve(sys.SolveInPlace, m, diag, wanted, 200, 1e-8, seed);
            // The previous vectors seed the next, larger solve, so modes already found are not
            // searched for again.
            seed = er.Vectors;
            iters += er.Iterations;
            var cum = new double[2];
            foreach (var v in er.Vectors)
                for (var d = 0; d < 2; d++)
                {
                    double l = 0;
                    for (var i = 0; i < v.Length; i++) l += v[i] * m[i] * vec[d][i];
                    // With mass-normalized vectors, the squared participation l² is the mode's
                    // effective mass along d.
                    cum[d] += l * l;
                }
            // Only the two horizontal directions are checked; a direction with no free mass never
            // holds up the loop.
            var enough = Enumerable.Range(0, 2).All(d => total[d] <= 0 ||
                cum[d] >= target * total[d] - 1e-12);
            // A lost Ritz vector means the requested count exceeds the free DOFs!
            if (enough || wanted >= limit || er.Lambda.Length < wanted || wanted >= massDofs) break;
            // Doubling the count, for example 12, 24, 48 and then the limit of 60, reaches the
            // target in only a few solves.
            wanted = Math.Min(2 * wanted, limit);
        }

        var modes = new List<Mode>();
        for (var k = 0; k < er.Lambda.Length; k++)
        {
            var phi = er.Vectors[k];
            // The eigenvalue is floored above zero so that a rigid-body or rounding-negative mode
            // still gives a finite square root.
            var lam = Math.Max(er.Lambda[k], 1e-300);
            var g = new double[3];
            for (var d = 0; d < 3; d++)
            {
                double l = 0;
                for (var i = 0; i < phi.Length; i++) l += phi[i] * m[i] * vec[d][i];
                g[d] = l;
            }
            var glob = sys.ToGlobal(phi);
            var mv = sys.Multiply(glob);
            double num = 0, den = 0, reaction = 0;
            for (var i = 0; i < glob.Length; i++)
            {
                if (sys.Eq[i] < 0) continue;
                reaction += glob[i] * mv[i];
                // The residual |K·φ − λ·M·φ| / |K·φ| is taken over free DOFs only and measures how
                // far each mode is from an exact eigenpair.
                var r = mv[i] - lam * m[sys.Eq[i]] * glob[i];
                num += r * r; den += mv[i] * mv[i];
            }
            modes.Add(new Mode(k + 1, Math.Sqrt(lam), glob,
                g,
                g.Select(x => x * x).ToArray(),
                reaction, den > 0 ? Math.Sqrt(num / den) : 0));
        }
        var result = new ModalResult(modes, total, support, iters, er.Converged, false, massDofs);
        // Reached is computed afterward from the returned modes, and the tolerance of 1e-9 lets a
        // ratio that sits exactly at the target still count.
        var reached = Enumerable.Range(0, 2).All(d => total[d] <= 0 ||
            result.Cumulative(d) >= target - 1e-9);
        return result with { Reached = reached };
    }
}
