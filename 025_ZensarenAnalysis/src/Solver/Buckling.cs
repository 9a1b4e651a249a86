
namespace Zensaren.Analysis.Solver;

/// <summary>The elastic critical loads of a model: the factors on the loads at which it stops
/// being stable, with the shapes it would buckle in.</summary>
public static class Buckling
{
    /// <summary>For a problem and a case: its critical factors under that case's loads. The case
    /// must load it in compression somewhere.</summary>
    public static BucklingResult Of(FrameProblem p, CaseLoads loads, int modes = 3)
    {
        (FrameSystem? sys, FrameSolution? sol) = FrameSystem.Build(p, FactorKind.Sparse);
        // Without any stiffness the problem has no critical factor to find: the result is marked
        // as not run, with the build's own refusal where it gave one.
        if (sys == null) return new(false, Array.Empty<double>(), Array.Empty<double[]>(), 0, false, false,
            sol?.Refused ?? "A mechanism: the problem has no stiffness to buckle.");
        CaseResult comb = sys.SolveCase(loads);
        // One axial force per element, in the same order as the problem's elements: Solve reads
        // them by that index.
        double[] axial = comb.Elements.Select(Nonlinear.AxialOf).ToArray();
        return Solve(sys, axial, modes);
    }

    /// <summary>The critical factors for given axial forces, one per member: a subspace iteration
    /// for the lowest few.</summary>
    public static BucklingResult Solve(FrameSystem sys, double[] axial, int p = 3,
        int maxIterations = 120, double tolerance = 1e-8)
    {
        FrameProblem prob = sys.P; int n = sys.Neq;
        int[] Eq = sys.Eq;
        var mats = new List<(int[] dofs, double[] k)>(); var owners = new List<int>();
        // Only a member in COMPRESSION can lose its stability: a tensile force stiffens it. A
        // force system with no compression anywhere has no critical load - it stays stable under
        // any factor of those forces.
        double comp = 0; double eps = 1e-9 * Math.Max(1, axial.Length == 0 ? 0 : axial.Max(Math.Abs));
        for (int e = 0; e < prob.Elements.Count; e++)
        {
            FrameElement el = prob.Elements[e];
            if (el.Inactive || axial[e] >= -eps) continue;
            comp = Math.Max(comp, -axial[e]);
            owners.Add(e);
            double[] kG = el.GeometricGlobal(axial[e]);
            // The geometric stiffness is negated so that the compressive part enters G positive:
            // the eigenvalues of K⁻¹G are then the reciprocals of the critical factors.
            for (int i = 0; i < 144; i++) kG[i] = -kG[i];
            var dofs = new int[12];
            for (int i = 0; i < 6; i++) { dofs[i] = Eq[el.I * 6 + i]; dofs[6 + i] = Eq[el.J * 6 + i]; }
            mats.Add((dofs, kG));
        }
        // No compression above 1e-9: a successful, converged result with no factors.
        if (comp <= 1e-9) return new(true, Array.Empty<double>(), Array.Empty<double[]>(), 0, true, false, null);
        // The geometric stiffness diagonal: the statics of the current case
        var gDiag = new double[n];
        foreach ((int[] dofs, double[] k) in mats)
            for (int i = 0; i < 12; i++) if (dofs[i] >= 0) gDiag[dofs[i]] += k[i * 12 + i];
        var kDiag = sys.Diagonal();
        // Freedoms ranked by G/K on the diagonal: a large ratio marks a freedom that loses its
        // stiffness early, so it starts the likeliest modes.
        var candidates = Enumerable.Range(0, n)
            .Where(i => gDiag[i] > 0)
            .OrderByDescending(i => gDiag[i] / Math.Max(kDiag[i], 1e-300))
            .ToList();
        if (candidates.Count == 0) // no compression on a diagonal: a general one
            candidates = Enumerable.Range(0, n).Where(i => gDiag[i] != 0).ToList();
        if (candidates.Count == 0) return new(true, Array.Empty<double>(), Array.Empty<double[]>(), 0,
            true, true, "No buckling mode: the compressed bars are held by what is round them.");
        p = Math.Max(1, Math.Min(p, candidates.Count));
        // The subspace is at least p+1 vectors where n allows, and at most min(2p, p+8): for p = 3
        // that is 6 vectors, for p = 10 it is 18.
        int ns = Math.Min(Math.Min(2 * p, p + 8), Math.Max(candidates.Count, 1));
        ns = Math.Max(ns, Math.Min(p + 1, n)); // a guard vector over the modes asked, where the
        // model is that large: an extra factored solve when convergence is slow, never a wrong mode
        var x = new double[ns][];
        x[0] = gDiag.Select(v => Math.Max(v, 0)).ToArray(); // geometry's own shape seeds one
        for (int i = 1; i < ns; i++)
            x[i] = i < ns - 1 || ns < 3 ? Stiff(i - 1) : Rand();
        double[] x0 = Enumerable.Repeat(double.NaN, p).ToArray(); // last converged

        // A unit vector on a candidate freedom, the most compressed for its stiffness first.
        double[] Stiff(int c)
        {
            var v = new double[n];
            v[candidates[c % candidates.Count]] = 1;
            return v;
        }
        // A fixed ±1 pattern over the candidates: the same start on every run.
        double[] Rand()
        {
            var v = new double[n];
            // A fixed seed with a linear congruential step: the same pattern, and so the same
            // iterations, on every run.
            uint seed = 12345u;
            foreach (int c in candidates)
            {
                seed = seed * 1664525u + 1013904223u;
                v[c] = (seed >> 16) % 2u == 0u ? 1 : -1;
            }
            return v;
        }
        double[] Apply(double[] v) // G · v
        {
            double[] gv = new double[n];
            foreach ((int[] dofs, double[] k) in mats)
            {
                for (int a = 0; a < 12; a++)
                {
                    if (dofs[a] < 0) continue;
                    double s = 0;
                    for (int b = 0; b < 12; b++) if (dofs[b] >= 0) s += k[a * 12 + b] * v[dofs[b]];
                    gv[dofs[a]] += s;
                }
            }
            return gv;
        }

        double[][] ys = Array.Empty<double[]>();
        double[] values = Array.Empty<double>();
        int iterations = 0; bool converged = false;

        while (iterations < maxIterations)
        {
            iterations++;
            ys = new double[ns][]; var xs = new double[ns][]; var gy = new double[ns][];
            // Each vector's solves are its own: sharded across the cores the model offers. Twenty tiny ones stay serial.
            FemParallel.For(ns, n, j => { ys[j] = Apply(x[j]); xs[j] = (double[])ys[j].Clone();
                sys.SolveInPlace(xs[j]); gy[j] = Apply(xs[j]); });
            double[,] Kr0 = new double[ns, ns], Kr = new double[ns, ns];
            for (int i = 0; i < ns; i++)
                for (int j = i; j < ns; j++)
                {
                    double a = 0, b = 0;
                    for (int k2 = 0; k2 < n; k2++)
                    {
                        // Each projection is symmetrised by averaging both products, so rounding
                        // cannot make the reduced matrices unsymmetric.
                        a += xs[i][k2] * ys[j][k2] + xs[j][k2] * ys[i][k2];
                        b += xs[i][k2] * gy[j][k2] + xs[j][k2] * gy[i][k2];
                    }
                    Kr0[j, i] = Kr0[i, j] = a / 2; Kr[j, i] = Kr[i, j] = b / 2;
                }
            // B-orthonormalise the x (Cholesky of K_r0: B = L·Lᵀ, x ← x(Lᵀ)⁻¹)
            var orthogonal = new List<int>();
            var L = new double[ns, ns];
            double total = Enumerable.Range(0, ns).Max(i => Kr0[i, i]);
            // A zero or NaN diagonal on every vector means G vanishes over the whole subspace: no
            // mode, reported as converged.
            if (!(total > 0)) return new(true, Array.Empty<double>(), Array.Empty<double[]>(), iterations,
                true, true, "No buckling mode: the compressed bars are held by what is round them.");
            for (int i = 0; i < ns; i++)
            {
                int m = orthogonal.Count; var s = new double[m + 1];
                for (int j = 0; j < m; j++)
                {
                    double v = Kr0[i, orthogonal[j]];
                    for (int k2 = 0; k2 < j; k2++) v -= s[k2] * L[j, k2];
                    s[j] = v / L[j, j];
                }
                double d = Kr0[i, i]; for (int j = 0; j < m; j++) d -= s[j] * s[j];
                // A vector that is nearly a combination of those already kept (pivot under 1e-12
                // of the largest diagonal) is dropped, so q can be below ns.
                if (d <= 1e-12 * total) continue;
                for (int j = 0; j < m; j++) L[m, j] = s[j];
                L[m, m] = Math.Sqrt(d); orthogonal.Add(i);
            }
            int q = orthogonal.Count;
            // A = Kr0⁻¹ Kr : the standard problem A z = s·z
            var t = new double[q, q];
            for (int j = 0; j < q; j++)
                for (int i = 0; i < q; i++)
                {
                    double v = Kr[orthogonal[j], orthogonal[i]];
                    for (int k2 = 0; k2 < i; k2++) v -= L[i, k2] * t[k2, j];
                    t[i, j] = v / L[i, i];
                }
            var z1 = new double[q, q];
            for (int i = 0; i < q; i++)
                for (int j = 0; j < q; j++)
                {
                    double v = t[i, j];
                    for (int k2 = 0; k2 < j; k2++) v -= z1[i, k2] * L[j, k2];
                    z1[i, j] = v / L[j, j];
                }
            for (int i = 0; i < q; i++)
                for (int j = i + 1; j < q; j++) z1[j, i] = z1[i, j] = (z1[i, j] + z1[j, i]) / 2;
            var (vals, vecs) = Subspace.Jacobi(z1);
            // The largest eigenvalues are the reciprocals of the lowest critical factors: largest first.
            var order = Enumerable.Range(0, q).OrderByDescending(i => vals[i]).ToArray();
            values = order.Select(i => vals[i]).ToArray();
            double[,] G = new double[q, q]; // back-substitute Lᵀ: the eigenvectors in the basis of the x
            for (int k = 0; k < q; k++)
                for (int j = q - 1; j >= 0; j--)
                {
                    double v = vecs[j, k];
                    for (int l = j + 1; l < q; l++) v -= L[l, j] * G[l, k];
                    G[j, k] = v / L[j, j];
                }
            // New vectors: the Ritz vectors expanded into the x space
            var newx = new double[q][];
            for (int ri = 0; ri < q; ri++)
            {
                newx[ri] = new double[n];
                int kc = order[ri];
                for (int j = 0; j < q; j++)
                {
                    double c = G[j, kc]; if (c == 0) continue;
                    double[] xc = xs[orthogonal[j]];
                    for (int k = 0; k < n; k++) newx[ri][k] += c * xc[k];
                }
            }
            ys = newx; // reuse the buffer name below
            // Only positive eigenvalues give critical factors; the rest belong to directions G
            // only stiffens.
            int positive = values.TakeWhile(v => v > 0).Count();
            int nc = Math.Min(p, positive);
            bool same = nc > 0;
            for (int i = 0; i < nc; i++)
            {
                // The negated test also fails on NaN, so the first pass, where x0 is all NaN,
                // never counts as converged.
                if (!(Math.Abs(values[i] - x0[i]) <= tolerance * Math.Abs(values[i]))) same = false;
                x0[i] = values[i];
            }
            if (same && iterations > 1) { converged = true; break; }
            // After a few passes with no positive eigenvalue the compression is taken to be held
            // throughout: stop rather than iterate to the limit.
            if (positive == 0 && iterations > 3) { converged = true; break; } // stable under the whole compression: no critical load
            x = new double[ns][];
            // Slots past the q kept vectors are refilled with unit vectors on the candidates, so
            // the subspace keeps its size.
            for (int i = 0; i < ns; i++) x[i] = i < q ? ys[i] : Stiff(i);
        }

        int count = Math.Min(p, values.TakeWhile(v => v > 0).Count());
        // Eigenvalue s is the reciprocal of the factor: s = 0.25 gives a critical factor of 4.
        var factors = values.Take(count).Select(v => 1 / v).ToArray();
        var shapes = ys.Take(count).Select(Upright).ToArray();
        var shares = ys.Take(count).Select(Energy).ToArray();

        // The mode in problem coordinates, scaled so its largest nodal translation is one, and
        // that translation's largest component positive.
        double[] Upright(double[] v)
        {
            double[] f = sys.ToGlobal(v); double top = 0; int nn = 0;
            for (int i = 0; i < f.Length; i += 6)
            {
                double d = Math.Sqrt(f[i] * f[i] + f[i + 1] * f[i + 1] + f[i + 2] * f[i + 2]);
                if (d > top) { top = d; nn = i; }
            }
            // Sign convention: the largest component of the largest translation is made positive,
            // so a mode does not flip between runs.
            int ax = Enumerable.Range(0, 3).MaxBy(d => Math.Abs(f[nn + d]));
            double sc = top > 0 ? Math.Sign(f[nn + ax]) / top : 1;
            for (int i = 0; i < f.Length; i++) f[i] *= sc;
            return f;
        }
        // Each bar's own share, at the mode it is asked about.
        double[] Energy(double[] v)
        {
            double[] share = new double[prob.Elements.Count]; double total = 0;
            for (int m = 0; m < mats.Count; m++)
            {
                (int[] dofs, double[] k) = mats[m];
                double e = 0;
                for (int a = 0; a < 12; a++)
                {
                    if (dofs[a] < 0) continue;
                    for (int b = 0; b < 12; b++)
                        if (dofs[b] >= 0) e += v[dofs[a]] * k[a * 12 + b] * v[dofs[b]];
                }
                // Negative contributions are clipped to zero; shares then sum to one over the
                // compressed bars, and a tensile bar's share stays zero.
                e = Math.Max(e, 0); share[owners[m]] += e; total += e;
            }
            if (total > 0) for (int i = 0; i < share.Length; i++) share[i] /= total;
            return share;
        }

        return new BucklingResult(true, factors, shapes, iterations, converged, true,
            count == 0 ? "No buckling under these loads: the geometric stiffness only stiffens." : null)
        { Shares = shares, Axial = axial };
    }
}
