/*
 * Computes Eurocode 5 timber checks from analysis results: it looks up strength classes, derives
 * the modification and size factors, and turns member forces and deflections into utilisations.
 * Check narrows the member to each force set's region with ForSet and passes each set to Set,
 * letting Checks.Worst gather the results. Set turns characteristic strengths into design values
 * with kmod, γM and the height factors. It then yields the section, shear, buckling and lateral
 * torsional buckling checks. Deflection scans the characteristic combinations on its own and keeps
 * the highest ratio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Analysis.Solver;

namespace Zensaren.Analysis.Design;

/// <summary>Strength classes, parameters and checks for Eurocode 5 (SR EN 1995-1-1).</summary>
public static class TimberDesign
{
    public const string Norm = "SR EN 1995-1-1";
    /// <summary>
    /// Span divisors for deflection limits: 300 means a limit of L/300.
    /// </summary>
    public const double InstLimit = 300;
    public const double FinLimit = 250;

    /// <summary>Strength classes and stiffnesses per EN 338:2016 Table 1 and EN 14080:2013 Table 5.</summary>
    public static readonly TimberClass[] Classes =
    [
        new("C16", 16, 8.5, 17, 3.2, 8000, 5400, 310, false, "EN 338:2016 Table 1"),
        new("C20", 20, 11.5, 19, 3.6, 9500, 6400, 330, false, "EN 338:2016 Table 1"),
        new("C24", 24, 14.5, 21, 4.0, 11000, 7400, 350, false, "EN 338:2016 Table 1"),
        new("C30", 30, 19.0, 24, 4.0, 12000, 8000, 380, false, "EN 338:2016 Table 1"),
        new("GL24h", 24, 19.2, 24, 3.5, 11500, 9600, 385, true, "EN 14080:2013 Table 5"),
        new("GL28h", 28, 22.3, 28, 3.5, 12600, 10500, 425, true, "EN 14080:2013 Table 5"),
        new("GL30h", 30, 24.0, 30, 3.5, 13600, 11300, 430, true, "EN 14080:2013 Table 5"),
        new("GL24c", 24, 17.0, 21.5, 3.5, 11000, 9100, 365, true, "EN 14080:2013 Table 5"),
        new("GL28c", 28, 19.5, 24.0, 3.5, 12500, 10400, 390, true, "EN 14080:2013 Table 5"),
        new("GL30c", 30, 19.5, 24.5, 3.5, 13000, 10800, 390, true, "EN 14080:2013 Table 5"),
    ];

    /// <summary>kmod for service classes 1–2 and 3, in the same order as AnalysisRun.Durations.</summary>
    static readonly double[][] kmodTable =
    [
        [0.6, 0.7, 0.8, 0.9, 1.1],
        [0.5, 0.55, 0.65, 0.7, 0.9],
    ];

    /// <summary>
    /// The name match ignores case; an unmatched grade yields the element type's default value.
    /// </summary>
    public static TimberClass Find(string grade) =>
        Classes.FirstOrDefault(c => string.Equals(c.Name, grade, StringComparison.OrdinalIgnoreCase));

    public static double Kmod(int serviceClass, string duration)
    {
        // IndexOf gives -1 for a duration not in the list (null included), and Max turns that into
        // 0, the first column. Service class 3 or higher reads the second row; any lower number,
        // including 0 or negatives, reads the first.
        int i = Math.Max(0, Array.IndexOf(AnalysisRun.Durations, duration));
        return kmodTable[serviceClass >= 3 ? 1 : 0][i];
    }

    /// <summary>
    /// Any value other than 1 or 2 falls to 2.0, so service class 3 and out-of-range inputs are
    /// treated alike.
    /// </summary>
    public static double Kdef(int serviceClass) => serviceClass switch { 1 => 0.6, 2 => 0.8, _ => 2.0 };

    /// <summary>Table 2.3.</summary>
    public static double GammaM(TimberClass t) => t.Glulam ? 1.25 : 1.3;

    /// <summary>Height factor kh (h in m).</summary>
    public static double Kh(TimberClass t, double h) =>
        t.Glulam ? (h < 0.6 ? Math.Min(Math.Pow(0.6 / h, 0.1), 1.1) : 1.0)
                 : (h < 0.15 ? Math.Min(Math.Pow(0.15 / h, 0.2), 1.3) : 1.0);

    /// <summary>Column factor kc (beta_c 0.1 for glulam, 0.2 otherwise) and lambda_rel.</summary>
    public static (double kc, double lambdaRel) Kc(TimberClass t, double lambda)
    {
        // Relative slenderness is λ/π·√(fc,0,k/E0,05); at or below 0.3 there is no buckling
        // reduction.
        double lr = lambda / Math.PI * Math.Sqrt(t.Fc0k / t.E005);
        if (lr <= 0.3)
        {
            return (1, lr);
        }

        double beta = t.Glulam ? 0.1 : 0.2;
        // Worked example for sawn timber with lr = 1: k = 0.5·(1 + 0.2·0.7 + 1) = 1.07, so kc =
        // 1/(1.07 + √(1.1449 − 1)) ≈ 0.689. Min caps rounding above 1.
        double kInv = 0.5 * (1 + beta * (lr - 0.3) + lr * lr);
        return (Math.Min(1.0, 1.0 / (kInv + Math.Sqrt(kInv * kInv - lr * lr))), lr);
    }

    /// <summary>kcrit, lambda_rel,m and the critical stress, which uses E0,05 (the 5 % stiffness).</summary>
    public static (double kcrit, double lambdaRel, double sigmaCrit) Kcrit(TimberClass t, double b, double h, double lef)
    {
        // The three branches of kcrit meet almost continuously. At lr = 0.75 the middle branch
        // gives 0.9975, and at lr = 1.4 both outer branches give about 0.51.
        double sigmaCrit = 0.78 * b * b * t.E005 / (h * lef);
        double lr = Math.Sqrt(t.Fmk / sigmaCrit);
        double k = lr <= 0.75 ? 1 : lr <= 1.4 ? 1.56 - 0.75 * lr : 1 / (lr * lr);

        return (k, lr, sigmaCrit);
    }

    /// <summary>Every member force set in the member's region (ULS).</summary>
    public static List<Check> Check(TimberMember m, IReadOnlyList<ForceSet> sets) => Checks.Worst(sets, f => Set(m.ForSet(f.Key), f));

    static IEnumerable<Check> Set(TimberMember m, ForceSet f)
    {
        var t = m.T;
        string[] durations = AnalysisRun.Durations;
        double kmod = Kmod(m.ServiceClass, f.Duration);
        double gm = GammaM(t);
        double b = m.B, h = m.H;
        // wy is the section modulus about the strong axis, which uses h; wz is about the weak
        // axis, which uses b.
        double a = b * h, wy = b * h * h / 6, wz = h * b * b / 6;

        // Strengths in MPa times 1e3 give kN/m², matching forces in kN and sizes in m; displayed
        // stresses are divided by 1e3 back to MPa.
        double Fd(double fk) => kmod * fk / gm * 1e3;
        // Duration is shown as its index in AnalysisRun.Durations, so an unknown duration shows as
        // -1.
        IEnumerable<Shown> Basis() => [new("kmod", kmod, ""), new("γM", gm, ""), new("duration", Array.IndexOf(durations, f.Duration), "")];

        // Each bending strength is scaled by the size factor of the depth in its plane; tension
        // uses the larger dimension.
        double kh = Kh(t, h), kb = Kh(t, b);
        double fmyd = Fd(t.Fmk) * kh;
        double fmzd = Fd(t.Fmk) * kb;
        double ft0d = Fd(t.Ft0k) * Kh(t, Math.Max(b, h));
        double fc0d = Fd(t.Fc0k);
        double fvd = Fd(t.Fvk);

        string kTxt = $"kmod {Checks.F(kmod, "0.00")} ({f.Duration}, service class {m.ServiceClass}); γM {Checks.F(gm, "0.00")}.";

        // Bending with axial tension or compression, 6.2.3/6.2.4.
        Check bending = null;
        // Only the section with the highest utilisation is kept, and its position is recorded in
        // X.
        foreach (Section s in f.Sections)
        {
            double sigmaY = Math.Abs(s.Mz) / wy, sigmaZ = Math.Abs(s.My) / wz;
            // These are the two interaction forms, with km = 0.7 applied to the other axis in
            // turn; the larger one governs.
            double b1 = sigmaY / fmyd + 0.7 * sigmaZ / fmzd, b2 = 0.7 * sigmaY / fmyd + sigmaZ / fmzd;
            double u;
            string mode;
            // Positive N is tension. N = 0 takes the compression branch, where its squared term
            // adds nothing.
            if (s.N > 0)
            {
                u = s.N / a / ft0d + Math.Max(b1, b2);
                mode = "6.2.3: σt,0/ft,0 + σm/fm";
            }
            else
            {
                u = Math.Pow(-s.N / a / fc0d, 2) + Math.Max(b1, b2);
                mode = "6.2.4: (σc,0/fc,0)² + σm/fm";
            }

            if (bending is null || u > bending.Utilisation)
            {
                bending = new Check("timber.section", "Bending and axial force", "SR EN 1995-1-1 6.1.6, 6.2.3, 6.2.4", u, [
                    new("N", s.N, "kN"), new("σm,y,d", sigmaY / 1e3, "MPa"), new("fm,y,d", fmyd / 1e3, "MPa"), new("σm,z,d", sigmaZ / 1e3, "MPa"), new("fm,z,d", fmzd / 1e3, "MPa"), new("kh", kh, ""), .. Basis(),
                ], mode + "; km = 0.7. " + kTxt, true) { X = s.X };
            }
        }

        if (bending is not null)
        {
            yield return bending;
        }

        // Shear, 6.1.7: kcr 0.67 — the coefficient for longitudinal cracks.
        Section sh = f.Sections.MaxBy(s => Math.Max(Math.Abs(s.Vy), Math.Abs(s.Vz)));
        // The shear check uses the section with the largest shear in either direction.
        double v = Math.Max(Math.Abs(sh.Vy), Math.Abs(sh.Vz));
        // τ = 1.5·V/(kcr·b·h), the peak for a rectangle with the width reduced by kcr.
        double tau = 1.5 * v / (0.67 * a);
        yield return new Check("timber.shear", "Shear", "SR EN 1995-1-1 6.1.7", tau / fvd, [
            new("VEd", v, "kN"), new("τd", tau / 1e3, "MPa"), new("fv,d", fvd / 1e3, "MPa"), new("kcr", 0.67, ""), .. Basis(),
        ], kTxt, true) { X = sh.X };

        // Axial compression with buckling about either axis, 6.3.2.
        if (f.Compression > 1e-9)
        {
            // The radius of gyration of a rectangle is depth/√12. For example, h = 0.3 m gives i ≈
            // 0.0866 m, so a 3 m buckling length gives λ ≈ 34.6.
            var (kcY, lrY) = Kc(t, m.LcrY / (h / Math.Sqrt(12)));
            var (kcZ, lrZ) = Kc(t, m.LcrZ / (b / Math.Sqrt(12)));
            // Moment stresses use the set's envelope maxima rather than one section's values.
            double sigmaC = f.Compression / a, sigmaMy = f.MaxAbs(5) / wy, sigmaMz = f.MaxAbs(4) / wz;
            double b1 = sigmaC / (kcY * fc0d) + sigmaMy / fmyd + 0.7 * sigmaMz / fmzd;
            double b2 = sigmaC / (kcZ * fc0d) + 0.7 * sigmaMy / fmyd + sigmaMz / fmzd;
            yield return new Check("timber.buckling", "Compression with buckling", "SR EN 1995-1-1 6.3.2", Math.Max(b1, b2), [
                new("NEd", f.Compression, "kN"), new("λrel,y", lrY, ""), new("λrel,z", lrZ, ""), new("kc,y", kcY, ""), new("kc,z", kcZ, ""), new("eq. 6.23", b1, ""), new("eq. 6.24", b2, ""), .. Basis(),
            ], (kTxt + " " + m.LengthsSource).Trim(), true);
        }

        // Lateral torsional buckling — bending about the strong axis, lef from Table 6.1 unless given.
        if (f.MaxAbs(5) > 1e-9 && h > b)
        {
            var shape = MomentShape.Of(f, 5);
            // A given lef overrides the table. A cantilever takes 0.5L under a uniform moment
            // shape and 0.8L otherwise. A linear shape takes L, and a simple span takes 0.9L for
            // uniform and 0.8L otherwise. Any other shape falls back to L.
            double lef = m.Lef ?? (m.Cantilever ? (shape.Uniform ? 0.5 : 0.8) * m.L
                : shape.Linear ? m.L
                : shape.SimpleSpan ? (shape.Uniform ? 0.9 : 0.8) * m.L : m.L);

            // A zero lef would divide by zero in Kcrit, so the check is skipped.
            if (lef > 1e-9)
            {
                var (kcrit, lr, sigmaCrit) = Kcrit(t, b, h, lef);
                double sigmaMd = f.MaxAbs(5) / wy;
                double kcz = Kc(t, m.LcrZ / (b / Math.Sqrt(12))).kc;
                // The combined form with compression is reported only when compression exists;
                // otherwise the plain bending ratio is used.
                double u = Math.Pow(sigmaMd / (kcrit * fmyd), 2) + (f.Compression > 0 ? f.Compression / a / (kcz * fc0d) : 0);
                yield return new Check("timber.ltb", "Lateral torsional buckling", "SR EN 1995-1-1 6.3.3", f.Compression > 0 ? u : sigmaMd / (kcrit * fmyd), [
                    new("lef", lef, "m"), new("σm,crit", sigmaCrit, "MPa"), new("λrel,m", lr, ""), new("kcrit", kcrit, ""), new("σm,d", sigmaMd / 1e3, "MPa"), .. Basis(),
                ], (f.Compression > 0 ? "eq. 6.35 with compression. " : "eq. 6.33. ") + "lef by Table 6.1 from the moment's shape (the load at the centre of gravity) unless given. " + kTxt, true);
            }
        }
    }

    /// <summary>Instantaneous and final deflections against the member's L/inst and L/fin limits; the worst combination
    /// governs.</summary>
    public static Check Deflection(TimberMember m, IReadOnlyList<(string Key, string Name, double[] Span, double[] Up)> combos)
    {
        Check best = null;
        // A cantilever is measured against twice its length. For example, L = 5 m with inst = 300
        // gives a limit of 33.3 mm for a cantilever and 16.7 mm for a span.
        double effective = m.Cantilever ? 2 * m.L : m.L, inst = m.InstLimit, fin = m.FinLimit;
        foreach (var (key, name, span, up) in combos)
        {
            // span holds the instantaneous deflections and up the final ones; each is reduced to
            // its largest absolute value.
            double winst = span.Max(Math.Abs), wfin = up.Max(Math.Abs);
            double u = Math.Max(winst / (effective / inst), wfin / (effective / fin));
            if (best is null || u > best.Utilisation)
            {
                best = new Check("timber.deflection", "Deflection (SLS)", "SR EN 1995-1-1 2.3.2.2, 7.2", u, [
                    new("winst", winst * 1e3, "mm"), new("limit inst", effective / inst * 1e3, "mm"), new("wfin", wfin * 1e3, "mm"), new("limit fin", effective / fin * 1e3, "mm"), new("kdef", Kdef(m.ServiceClass), ""),
                ], $"Limits L/{Checks.F(inst, "0.#")} and L/{Checks.F(fin, "0.#")} (Table 7.2's ranges, indicative; the designer's to set: analysis.setDesign timberInst / timberFin); E0,mean, shear deformation included as the analysis has it.", true) { Combination = key, CombinationName = name };
            }
        }

        // With no combinations, a zero-utilisation check is returned with the final flag false.
        return best ?? new Check("timber.deflection", "Deflection (SLS)", "SR EN 1995-1-1 7.2", 0, [], "No characteristic combination.", false);
    }
}
