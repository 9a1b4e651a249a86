using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Analysis.Solver;

/// <summary>Section forces of a member at station X, found by statics.</summary>
public readonly record struct Section(double X, double N, double Vy, double Vz,
                                      double T, double My, double Mz)
{
    /// <summary>Component names in the indexer's order: {N, Vy, Vz, T, My, Mz}.</summary>
    public static readonly string[] Names = ["N", "Vy", "Vz", "T", "My", "Mz"];

    /// <summary>Component by index, in the order of <see cref="Names"/>.</summary>
    public double this[int q] => q switch
    {
        0 => N, 1 => Vy, 2 => Vz, 3 => T, 4 => My, _ => Mz,
    };

    public static int IndexOf(string name) => Array.IndexOf(Names, name);
}

/// <summary>Extremes of one component: position and value of the maximum and of the minimum.
/// Signed values, never an absolute value.</summary>
public readonly record struct Extreme(double XMax, double Max, double XMin, double Min);

/// <summary>The diagram station grid, the section kernel and the deflection kernel.</summary>
public static class Stations
{
    /// <summary>Sections per member.</summary>
    public const int Count = 11;

    /// <summary>The section of a member at x, by statics: the stored end forces plus the loads
    /// cut on 0 &lt; X &lt; x. N = -(F1+Fx), Vy = -(F2+Fy), Vz = -(F3+Fz), Mx = -F4,
    /// My = -(F5+F3*X+Fm), Mz = -(F6-F2*X-Fp).</summary>
    public static Section At(FrameElement e, ElementResult r, double x)
    {
        var F = r.Forces;
        double fx = 0, fy = 0, fz = 0, fm = 0, fp = 0;
        foreach (var q in r.Loads)
            if (q.Point)
            {
                // A point load at or beyond x is not cut.
                if (q.A >= x) continue;
                fx += q.Xa; fy += q.Ya; fz += q.Za;
                fm += q.Za * (x - q.A); fp += q.Ya * (x - q.A);
            }
            else
            {
                // Distributed: integral over (0, x) by Gauss.
                double a = Math.Max(0, q.A), b = Math.Min(Math.Min(e.L, q.B), x);
                // Skips a load lying wholly beyond x or outside the member; a zero-width interval
                // would add nothing but still cost three evaluations.
                if (b - a <= 1e-12) continue;
                double m = (a + b) / 2, s = (b - a) / 2;
                foreach (var (p, g) in FrameElement.Gauss3)
                {
                    // q.At takes the absolute position along the member, not the Gauss abscissa p.
                    var (xq, yq, zq) = q.At(m + s * p);
                    double w = g * s;
                    fx += xq * w; fy += yq * w; fz += zq * w;
                    // The lever arm x - xi runs from the Gauss point to the cut, so fm and fp are
                    // the moments of the cut load about x.
                    fm += zq * (x - (m + s * p)) * w; fp += yq * (x - (m + s * p)) * w;
                }
            }
        // Torsion takes no span term, so T is constant between the ends except for what the end
        // forces give.
        return new Section(x,
            -(F[0] + fx), -(F[1] + fy), -(F[2] + fz),
            -F[3],
            -(F[4] + F[2] * x + fm), -(F[5] - F[1] * x - fp));
    }

    /// <summary>The station list: equal spacing, <see cref="Count"/> sections per member, the
    /// first at 0 and the last at L.</summary>
    public static List<Section> Along(FrameElement e, ElementResult r, int count = Count)
        => Enumerable.Range(0, count).Select(k => At(e, r, e.L * k / (count - 1))).ToList();

    /// <summary>The span split into regions at the ends and at every load boundary, clamped to
    /// the member, sorted and deduplicated within 1e-9.</summary>
    public static List<double> Breaks(FrameElement e, ElementResult r)
    {
        var cuts = new List<double> { 0, e.L };
        foreach (var q in r.Loads)
        {
            cuts.Add(Math.Clamp(q.A, 0, e.L));
            cuts.Add(Math.Clamp(q.B, 0, e.L));
        }
        cuts.Sort();
        var breaks = new List<double>();
        foreach (var p in cuts)
            if (breaks.Count == 0 || p - breaks[^1] > 1e-9) breaks.Add(p);
        return breaks;
    }

    /// <summary>Per component, the signed maximum and minimum over every region: the region ends
    /// and the interior roots of the derivative of a cubic fitted through four stations.</summary>
    public static Extreme[] Extremes(FrameElement e, ElementResult r)
    {
        var best = new Extreme[6];
        // The infinities make the first tracked value set both Max and Min; with no regions they
        // stay infinite.
        for (int q = 0; q < 6; q++) best[q] = new Extreme(0, double.NegativeInfinity, 0, double.PositiveInfinity);

        void Track(int q, double x, double v)
        {
            var b = best[q];
            if (v > b.Max) b = b with { Max = v, XMax = x };
            if (v < b.Min) b = b with { Min = v, XMin = x };
            best[q] = b;
        }

        var breaks = Breaks(e, r);
        for (int s = 0; s + 1 < breaks.Count; s++)
        {
            double x0 = breaks[s], dh = breaks[s + 1] - x0;
            // Four local stations per region.
            double[] t4 = [0.1, 0.4, 0.6, 0.9];
            // The stations sit inside the region, never on a break, so the fit never straddles a
            // point load or a change of distributed load.
            var sr = t4.Select(t => At(e, r, x0 + dh * t)).ToArray();
            // A 3rd-degree Lagrange through the four stations, and the derivative's roots
            // inside the region.
            for (int q = 0; q < 6; q++)
            {
                double[] yv = sr.Select(s => s[q]).ToArray();
                var c = Cubic(t4, yv);
                double fy(double t) => ((c[3] * t + c[2]) * t + c[1]) * t + c[0];
                // The ends are read from the fitted cubic, not from At, so a jump at a point load
                // shows on each side through its own region.
                Track(q, x0, fy(0)); Track(q, breaks[s + 1], fy(1));
                // Roots of 3*c3*t^2 + 2*c2*t + c1; linear when the quadratic term is negligible.
                double a = 3 * c[3], b = 2 * c[2], den = c[1];
                var roots = new List<double>();
                // The quadratic branch is taken only when a is not negligible next to b and c1;
                // the 1e-300 keeps the test true for an all-zero fit from being a zero test.
                if (Math.Abs(a) > 1e-12 * (Math.Abs(b) + Math.Abs(den) + 1e-300))
                {
                    double disc = b * b - 4 * a * den;
                    // A negative discriminant gives no stationary point, so only the region ends
                    // count.
                    if (disc >= 0) { double sq = Math.Sqrt(disc); roots.Add((-b + sq) / (2 * a)); roots.Add((-b - sq) / (2 * a)); }
                }
                else if (Math.Abs(b) > 1e-300) roots.Add(-den / b);
                foreach (double root in roots)
                    if (root > 0 && root < 1) Track(q, x0 + dh * root, fy(root));
            }
        }
        return best;
    }

    /// <summary>Lagrange cubic coefficients in t ∈ [0,1], constant term first, through the four
    /// stations t = 0.1, 0.4, 0.6, 0.9.</summary>
    private static double[] Cubic(double[] t, double[] y)
    {
        var c = new double[4];
        for (int i = 0; i < 4; i++)
        {
            var poly = new double[4] { 1, 0, 0, 0 };   // the constant 1
            double den = 1; int deg = 0;
            for (int j = 0; j < 4; j++)
            {
                if (j == i) continue;
                den *= t[i] - t[j];
                // multiply by (t - t_j)
                for (int k = deg + 1; k >= 1; k--) poly[k] = poly[k - 1] - t[j] * poly[k];
                poly[0] = -t[j] * poly[0]; deg++;
            }
            // Each basis polynomial is 1 at t[i] and 0 at the other stations; den is its product
            // of differences, never zero for the four distinct stations.
            for (int k = 0; k < 4; k++) c[k] += y[i] * poly[k] / den;
        }
        return c;
    }

    /// <summary>Local deflection at x: the near-end displacements and rotations, plus the section
    /// strains integrated over (0, x) region by region — axial N/EA, bending Mz/EI33 and
    /// -My/EI22, shear Vy/GAs2 and Vz/GAs3. A zero stiffness skips its term.</summary>
    public static (double, double, double) Deflection(FrameElement e, ElementResult r, double x)
    {
        var u = r.ULocal;
        // Rigid-body part: uy grows with the near-end rotation u[5], uz with minus u[4], matching
        // the sign of -My in the bending term.
        double ux = u[0], uy = u[1] + u[5] * x, uz = u[2] - u[4] * x;
        var cuts = Breaks(e, r);
        // x itself becomes a break so the last piece ends exactly at the cut.
        cuts.Add(x);
        foreach (var (lo, hi) in Pieces(cuts, x))
        {
            double m = (lo + hi) / 2, s = (hi - lo) / 2;
            foreach (var (p, g) in FrameElement.Gauss3)
            {
                double xi = m + s * p;
                var sec = At(e, r, xi);
                double w = g * s;
                if (e.E * e.A > 0) ux += sec.N / (e.E * e.A) * w;
                // The weight (x - xi) turns curvature into deflection at x, integrating twice in
                // one pass.
                if (e.E * e.I33 > 0) uy += (x - xi) * sec.Mz / (e.E * e.I33) * w;
                if (e.E * e.I22 > 0) uz += (x - xi) * -sec.My / (e.E * e.I22) * w;
                if (e.G * e.As2 > 0) uy += sec.Vy / (e.G * e.As2) * w;
                if (e.G * e.As3 > 0) uz += sec.Vz / (e.G * e.As3) * w;
            }
        }
        return (ux, uy, uz);
    }

    /// <summary>The intervals between the sorted distinct breaks up to x, starting at 0.</summary>
    private static IEnumerable<(double, double)> Pieces(List<double> breaks, double x)
    {
        var xs = breaks.Where(b => b <= x + 1e-12).Distinct().OrderBy(b => b).ToList();
        // A leading 0 is added when breaks start after it, so integration always begins at the
        // near end.
        if (xs.Count == 0 || xs[0] > 1e-12) xs.Insert(0, 0);
        for (int i = 0; i + 1 < xs.Count; i++)
            if (xs[i + 1] - xs[i] > 1e-12) yield return (xs[i], xs[i + 1]);
    }
}
