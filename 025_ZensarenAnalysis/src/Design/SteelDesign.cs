using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Analysis.Solver;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Design;

// Steel members to EN 1993-1-1: section class (Table 5.2), shear, cross-section resistance under N, My, Mz, flexural buckling from the
// buckling lengths, lateral torsional buckling of I sections, and the interaction of bending with compression by Annex A or Annex B (the member's method).
// Class 4 is not done (EN 1993-1-5 effective widths): the elastic modulus is taken and said so.
public static class SteelDesign
{
    public const double GammaM0 = 1, GammaM1 = 1, GammaM2 = 1.25;
    public const string Norm = "SR EN 1993-1-1";
    /// <summary>
    /// C1 for a simple span; C1Of returns these when the moment shape is not linear, with the
    /// uniform value for a distributed load and the point value otherwise.
    /// </summary>
    public const double C1Uniform = 1.127;
    public const double C1Point = 1.348;

    /// <summary>
    /// Only these kinds reach Set; for any other kind Check returns a single unverified note.
    /// Classify sends "rectangle" and "circle" to its default branch, class 1.
    /// </summary>
    public static bool Covers(string kind) => kind is "asymI" or "RHS" or "CHS" or "rectangle" or "circle" or "I" or "L" or "T" or "U";

    // the root radius: the shape's own, else the catalogue's, else none.
    static double Root(SectionShape s)
    {
        // An explicit root radius on the shape wins; otherwise the catalogue entry for the
        // designation gives it (Item3). Zero means no fillet is subtracted when c is measured.
        if (s.Root is double root) return root;
        var catalogue = SectionProperties.CatalogueOf(s.Designation);
        return catalogue.HasValue ? catalogue.Value.Item3 : 0;
    }

    // Section class by Table 5.2: the governing part, its c/t and the limits of classes 1, 2 and 3.
    public static (int Class, string Role, double Ratio, double[] Limits) Classify(SectionShape s, SectionProps p, double fy, double nEd, double mEd)
    {
        // ε = √(235/fy) with fy in N/m²; for fy = 355e6, ε ≈ 0.814, so the web's class-1 limit in
        // pure compression is about 26.9.
        double eps = Math.Sqrt(235e6 / fy);
        // Converted so that nEd (kN) divided by c·t (m²) and this value gives a dimensionless
        // share in the α formula.
        double fyk = fy / 1000;                                           // kN/m²
        double b = s.Width, h = s.Depth, tw = s.Web, tf = s.Flange, r = Root(s);
        var parts = new List<(string Name, double Ratio, double[] Limits)>();

        // an internal compression part under compression and bending
        void Internal(string name, double c, double t, double area, double wel)
        {
            if (!(c > 0) || !(t > 0)) return;
            // α is the compressed share of the part's depth: 0.5(1 + N/(c·t·fy)), clamped to [0,
            // 1]. With no axial force and a moment, α = 0.5; with no action at all it is set to 1.
            double alpha = nEd <= 0 && mEd <= 0 ? 1 : Math.Clamp(0.5 * (1 + nEd / (c * t * fyk)), 0, 1);
            double l1, l2;
            // No moment gives the pure compression limits; otherwise α picks the branch. At α =
            // 0.5 the second branch gives 72ε and 83ε, and at α = 1 the first gives 33ε and 38ε,
            // so the branches join.
            if (mEd < 1e-9) { l1 = 33 * eps; l2 = 38 * eps; }
            else if (alpha > 0.5) { l1 = 396 * eps / (13 * alpha - 1); l2 = 456 * eps / (13 * alpha - 1); }
            else { l1 = 36 * eps / alpha; l2 = 41.5 * eps / alpha; }
            double sigmaN = nEd / area;
            // The bending stress is scaled from the extreme fibre (W = I/(h/2)) to the part's edge
            // by c/h. Compression counts positive, so top is the part's more compressed edge.
            double sigmaM = wel > 0 ? mEd / wel * (c / h) : 0;
            double top = sigmaN + sigmaM, bottom = sigmaN - sigmaM;
            double l3;
            // If the more compressed edge is not in compression the part cannot be class 4; an
            // infinite class-3 limit makes ClassOf stop at 3.
            if (top <= 0) l3 = double.PositiveInfinity;
            else
            {
                double psi = Math.Clamp(bottom / top, -3, 1);
                // ψ = σbottom/σtop, clamped to [−3, 1]. ψ = 1 gives 42ε, ψ = 0 gives about 62.7ε,
                // and ψ = −1 falls to the second formula, 62ε·2·1 = 124ε.
                l3 = psi > -1 ? 42 * eps / (0.67 + 0.33 * psi) : 62 * eps * (1 - psi) * Math.Sqrt(-psi);
            }
            parts.Add((name, c / t, new[] { l1, l2, l3 }));
        }

        // an outstand flange in compression
        void Outstand(string name, double c, double t)
        {
            // Outstands always get the pure compression outstand limits 9ε, 10ε and 14ε, whatever
            // the stress gradient.
            if (c > 0 && t > 0) parts.Add((name, c / t, new[] { 9 * eps, 10 * eps, 14 * eps }));
        }

        switch (s.Kind)
        {
            case "asymI":
            case "I":
                // c of the web is the clear depth between the flanges less both root radii. The
                // flange outstand is half the width left after the web and two radii.
                Internal("web", h - 2 * tf - 2 * r, tw, p.Area, p.S33);
                Outstand("flange", (b - tw - 2 * r) / 2, tf);
                break;
            case "U":
                Internal("web", h - 2 * tf - 2 * r, tw, p.Area, p.S33);
                // A channel's flange outstand runs from the web face, so the whole width less web
                // and one root radius counts.
                Outstand("flange", b - tw - r, tf);
                break;
            case "T":
                // A tee has no internal part. Its stem is classed as an outstand with the flange
                // limits.
                Outstand("flange", (b - tw - 2 * r) / 2, tf);
                Outstand("stem", h - tf - r, tw);
                break;
            case "RHS":
                // For hollow rectangles c is the outer dimension less three wall thicknesses. The
                // flange gets only the pure compression limits (33ε, 38ε, 42ε).
                Internal("web", h - 3 * tw, tw, p.Area, p.S33);
                double cf = b - 3 * tw;
                if (cf > 0) parts.Add(("flange", cf / tw, new[] { 33 * eps, 38 * eps, 42 * eps }));
                break;
            case "CHS":
                // Circular hollow sections compare d/t against ε² limits: 50ε², 70ε², 90ε².
                parts.Add(("wall", b / tw, new[] { 50 * eps * eps, 70 * eps * eps, 90 * eps * eps }));
                break;
            case "L":
                double leg = Math.Max(tw, tf);
                // Angles are only ever class 3 or 4. The ratio is already divided by its limit
                // (the larger of h/t over 15ε and (b+h)/2t over 11.5ε), so the limits {0, 0, 1}
                // make 1 the class-3 bound.
                double legRatio = Math.Max(h / leg / (15 * eps), (b + h) / (2 * leg) / (11.5 * eps));
                return (legRatio <= 1 ? 3 : 4, "legs", legRatio, new double[] { 0, 0, 1 });
            default:
                return (1, "solid", 0, new double[] { 1, 1, 1 });
        }
        // Reached when every c or t was non-positive, so no part was added.
        if (parts.Count == 0) return (1, "solid", 0, new double[] { 1, 1, 1 });
        // The highest class wins. Among parts of the same class, the tiny term picks the one
        // nearest its class-1 limit, so the reported role is deterministic.
        var worst = parts.MaxBy(x => ClassOf(x.Ratio, x.Limits) + x.Ratio / x.Limits[0] * 1e-6);
        return (ClassOf(worst.Ratio, worst.Limits), worst.Name, worst.Ratio, worst.Limits);
    }

    // buckling curves about y-y and z-z (Table 6.2).
    public static (string, string) Curves(SectionShape s, double fy)
    {
        switch (s.Kind)
        {
            case "I":
            {
                double hb = s.Depth / s.Width, tf = s.Flange;
                // fy is in N/m²; 460e6 is the grade from which Table 6.2 gives the better curves.
                bool high = fy >= 460e6;
                if (hb > 1.2)
                {
                    // The pair is (y-y, z-z). For h/b > 1.2 and tf ≤ 40 mm this is curves a and b,
                    // or a0 for both at the higher grade.
                    if (tf <= 0.04) return high ? ("a0", "a0") : ("a", "b");
                    if (tf <= 0.1) return high ? ("a", "a") : ("b", "c");
                    return ("d", "d");
                }
                if (tf <= 0.1) return high ? ("a", "a") : ("b", "c");
                return high ? ("c", "c") : ("d", "d");
            }
            case "asymI":
                return ("b", "c");
            case "RHS":
            case "CHS":
            {
                // A section is treated as cold-formed, curve c, when its standard mentions 10219
                // or its family contains "cold". Otherwise it is taken as hot-finished: curve a,
                // or a0 from 460e6 N/m² upward.
                bool cold = (s.Standard ?? "").Contains("10219") || (s.Family ?? "").Contains("cold", StringComparison.OrdinalIgnoreCase);
                if (cold) return ("c", "c");
                return fy >= 460e6 ? ("a0", "a0") : ("a", "a");
            }
            case "L":
                return ("b", "b");
            default:
                return ("c", "c");
        }
    }

    // C1 for lateral torsional buckling, from the moment shape.
    public static (double C1, string Factor) C1Of(MomentShape m)
    {
        // For linear end moments C1 comes from C1Table by ψ; e.g. ψ = 0 gives 1.77 and ψ = −0.5
        // gives 2.33.
        if (m.Linear) return (Checks.Interp(C1Table, m.Psi), "end moments, ψ = " + Checks.F(m.Psi, "0.##"));
        if (m.SimpleSpan)
        {
            if (m.Uniform) return (C1Uniform, "uniform load on a simple span");
            return (C1Point, "point load at mid-span of a simple span");
        }
        // End moments combined with a span load are not tabulated here, so the lowest C1 = 1 is
        // taken.
        return (1, "end moments and a span load: C1 = 1.0 (the safe side)");
    }

    // Cm of EN 1993-1-1 Annex B (Table B.3) from the moment shape; the end moments are Ma, Mb, Ms the moment at mid-span.
    public static double Cm(MomentShape m)
    {
        double psi = m.Psi;
        // With a linear diagram or no mid-span moment, Cm = 0.6 + 0.4ψ, floored at 0.4: ψ = 0.5
        // gives 0.8, and ψ = −1 gives 0.2, raised to 0.4.
        if (m.Linear || Math.Abs(m.Ms) < 1e-12)
            return Math.Max(0.4, 0.6 + 0.4 * psi);
        double ms = Math.Abs(m.Ms), e2 = Math.Abs(m.Ma) >= Math.Abs(m.Mb) ? m.Ma : m.Mb;
        // The span moment governs. k = EndMax/Ms, made negative when Ms and the larger end moment
        // differ in sign. A simple span with no end moments has k = 0, so Cm = 0.95 for a uniform
        // load and 0.9 otherwise.
        if (ms >= m.EndMax)
        {
            double k = ms > 1e-12 ? m.EndMax / ms * (Math.Sign(m.Ms) == Math.Sign(e2) ? 1 : -1) : 0;
            double q = psi >= 0 || k >= 0 ? 1 : 1 + 2 * psi;
            return m.Uniform ? 0.95 + 0.05 * k * q : 0.9 + 0.1 * k * q;
        }
        double e = Math.Abs(m.Ma) >= Math.Abs(m.Mb) ? m.Ma : m.Mb;
        // Here the larger end moment governs. The ratio carries the sign of Ms relative to that
        // end moment; e.g. ratio 0.5 gives 0.2 + 0.4 = 0.6.
        double ratio = m.Ms / e;
        if (ratio >= 0) return Math.Max(0.4, 0.2 + 0.8 * ratio);
        if (psi >= 0) return Math.Max(0.4, m.Uniform ? 0.1 - 0.8 * ratio : -0.8 * ratio);
        return Math.Max(0.4, m.Uniform ? 0.1 * (1 - psi) - 0.8 * ratio : 0.2 * -psi - 0.8 * ratio);
    }

    // the elastic critical moment of the lateral torsional buckling (NCCI SN003).
    public static double Mcr(double c1, double e, double g, double iz, double iw, double it, double l)
    {
        double l2 = l * l;
        double term = Math.PI * Math.PI * e * iz / l2;
        // Mcr = C1·π²EIz/L²·√(Iw/Iz + L²GIt/(π²EIz)), with no load-height term. E and G are in
        // N/m², so dividing by 1000 gives kN·m.
        return c1 * term * Math.Sqrt(iw / iz + l2 * g * it / (Math.PI * Math.PI * e * iz)) / 1000;   // kN·m
    }

    public static List<Check> Check(SteelMember m, IReadOnlyList<ForceSet> sets)
    {
        var s = m.Shape;
        // An unsupported kind yields one check with utilisation 0 and its final flag false, so it
        // is reported as not verified rather than passed.
        if (!Covers(s.Kind))
            return new List<Check>(1) { new("steel.shape", "Steel section", Norm, 0, Array.Empty<Shown>(),
                "The section „" + s.Kind + "” has no rules in Zensaren's checks (cold-formed and arbitrary sections: EN 1993-1-3): not verified.", false) };
        // Set runs on the member that ForSet returns for each set's key, and the per-set sequences
        // go to Checks.Worst.
        return Checks.Worst(sets, f => Set(m.ForSet(f.Key), f));
    }

    static IEnumerable<Check> Set(SteelMember m, ForceSet f)
    {
        var s = m.Shape; var p = m.P;
        double fy = m.Fy / 1000;                                         // kN/m²
        // Area in m² times fy in kN/m² gives Npl in kN.
        double npl = p.Area * fy / m.GammaM0;
        // the design actions: the compression, the moments about the element's own axes.
        double nc = f.Compression, myMax = f.MaxAbs(5), mzMax = f.MaxAbs(4);

        // 1 — Class (Table 5.2): classes 1 and 2 take the plastic moduli, classes 3 and 4 the elastic ones.
        var (cls, role, ratio, lim) = Classify(s, p, m.Fy, nc, myMax);
        bool plastic = cls <= 2;
        double wy = plastic ? p.Z33 : p.S33, wz = plastic ? p.Z22 : p.S22;
        double mrdY = wy * fy / m.GammaM0, mrdZ = wz * fy / m.GammaM0;
        string? c1Note = null;
        if (cls == 4) c1Note = "Class 4: effective widths (EN 1993-1-5) not done; the elastic section's utilisation shown as an orientation only.";
        // A class-4 section still gets each check computed, but with the flag false. Its class
        // check shows ratio over the class-3 limit; e.g. 50/42 ≈ 1.19.
        bool done = cls < 4;
        yield return new Check("steel.class", $"Section class {cls}", "SR EN 1993-1-1 Table 5.2",
            cls == 4 ? ratio / lim[2] : 0,
            new Shown[] { new("class", cls), new("c/t (" + role + ")", ratio), new("limit class 1", lim[0]),
                new("limit class 2", lim[1]), new("limit class 3", double.IsFinite(lim[2]) ? lim[2] : 0) }, c1Note, done);

        // 2 — Shear: 6.2.6 with the shear areas of the section's own properties.
        var avZ = p.Av2 ?? p.Area;                               // Av,z — shear along the second axis (V₂)
        var avY = p.Av3 ?? p.Area;                               // Av,y — shear along the third axis (V₃)
        // Vpl,Rd = Av·fy/√3/γM0 in kN, for each direction.
        double vplZ = avZ * fy / Math.Sqrt(3) / m.GammaM0, vplY = avY * fy / Math.Sqrt(3) / m.GammaM0;
        double vz = f.MaxAbs(1), vy = f.MaxAbs(2);
        // This picks the station with the highest shear ratio, only to attach its X. The
        // utilisation comes from the envelope maxima of forces 1 and 2.
        var shearFor = f.Sections.MaxBy(x => Math.Max(Math.Abs(x.Vy) / vplZ, Math.Abs(x.Vz) / vplY))!;
        string? c2 = null;
        // The web slenderness hw/tw above 72ε/η, with η = 1.2, only adds a note; the check itself
        // is not changed.
        if (s.Kind is "I" or "U" && s.Web > 0 && (s.Depth - 2 * s.Flange) / s.Web > 72 * Math.Sqrt(235e6 / m.Fy) / 1.2) c2 = "hw/tw > 72ε/η: shear buckling (EN 1993-1-5 §5) not checked.";
        yield return new Check("steel.shear", "Shear resistance", "SR EN 1993-1-1 6.2.6", Math.Max(vz / vplZ, vy / vplY),
            new Shown[] { new("Vz,Ed", vz, "kN"), new("Vpl,z,Rd", vplZ, "kN"), new("Vy,Ed", vy, "kN"), new("Vpl,y,Rd", vplY, "kN"), new("Av,z", avZ * 1e4, "cm²") }, c2, true) { X = shearFor.X };

        // 3 — Cross-section under N, My, Mz: 6.2.9.1 (I, boxes); else 6.2.1(7).
        Check? cross = null;
        foreach (var x in f.Sections)
        {
            // myL, checked against the y-y resistance, comes from the station's Mz, and mzL from
            // its My.
            double ns = x.N, myL = Math.Abs(x.Mz), mzL = Math.Abs(x.My);
            double v2 = Math.Abs(x.Vy), v3 = Math.Abs(x.Vz);

            // Reduction of the yield strength under high shear (6.2.8), one for each axis.
            double by = 0, bz = 0;
            // ρ = (2V/Vpl − 1)² once V exceeds half of Vpl; e.g. V = 0.75Vpl gives ρ = 0.25.
            if (v2 > 0.5 * vplZ) by = Math.Pow(2 * v2 / vplZ - 1, 2);
            if (v3 > 0.5 * vplY) bz = Math.Pow(2 * v3 / vplY - 1, 2);
            double mrdYl = mrdY, mrdZl = mrdZ;
            if (by > 0) mrdYl = s.Kind == "I" && plastic
                ? Math.Min(mrdYl, (p.Z33 - by * Math.Pow((s.Depth - 2 * s.Flange) * s.Web, 2) / (4 * s.Web)) * fy / m.GammaM0)
                : mrdYl * (1 - by);
            if (bz > 0) mrdZl *= 1 - bz;

            // n uses |N|, so tension and compression reduce the section alike.
            double n = Math.Abs(ns) / npl, util;
            string note;
            if (plastic && s.Kind is "I" or "RHS" or "CHS")
            {
                double mnY, mnZ, a, b;
                if (s.Kind == "I")
                {
                    // a = (A − 2btf)/A, capped at 0.5. For n = 0.2 and a = 0.4, MN,y = Mpl·0.8/0.8
                    // = Mpl, and MN,z stays at Mpl because n ≤ a.
                    double el = Math.Min(0.5, (p.Area - 2 * s.Width * s.Flange) / p.Area);
                    mnY = Math.Min(mrdYl, mrdYl * (1 - n) / (1 - 0.5 * el));
                    mnZ = n <= el ? mrdZl : mrdZl * (1 - Math.Pow((n - el) / (1 - el), 2));
                    // α = 2 and β = 5n, but at least 1.
                    a = 2; b = Math.Max(1, 5 * n); note = "6.2.9.1(5): (My/MN,y)² + (Mz/MN,z)^(5n)";
                }
                else if (s.Kind == "RHS")
                {
                    // 6.2.9.1(6): MN = Mpl(1 − n)/(1 − 0.5a) for each axis.
                    double el = Math.Min(0.5, (p.Area - 2 * s.Width * s.Web) / p.Area);
                    // The web share for z-z uses the depth in place of the width; both are capped
                    // at 0.5.
                    double ez = Math.Min(0.5, (p.Area - 2 * s.Depth * s.Web) / p.Area);
                    mnY = Math.Min(mrdYl, mrdYl * (1 - n) / (1 - 0.5 * el));
                    mnZ = Math.Min(mrdZl, mrdZl * (1 - n) / (1 - 0.5 * ez));
                    // α = β = 1.66/(1 − 1.13n²), at most 6; e.g. n = 0.5 gives 1.66/0.7175 ≈ 2.31.
                    a = b = Math.Min(6, 1.66 / (1 - 1.13 * n * n)); note = "6.2.9.1(6): RHS, α = β = 1.66/(1 − 1.13n²)";
                }
                else
                {
                    mnY = mrdYl * (1 - Math.Pow(n, 1.7)); mnZ = mrdZl * (1 - Math.Pow(n, 1.7)); a = 2; b = 2; note = "6.2.9.1(6): CHS, MN = Mpl(1 − n^1.7)";
                }

                // Once the axial force or a reduced moment uses up the section, the result is
                // forced to at least 1.0001 plus the plain moment ratios, so it always fails.
                if (n >= 1 || mnY <= 0 || mnZ <= 0) util = Math.Max(n, 1.0001) + myL / mrdYl + mzL / mrdZl;
                else
                {
                    double r = Math.Pow(myL / mnY, a) + Math.Pow(mzL / mnZ, b);
                    // The combined sum is raised to 1/max(α, β) so it reads as a ratio. For α = β
                    // = 2 with 0.6 and 0.3, √0.45 ≈ 0.67. It is never less than n.
                    util = Math.Max(n, Math.Pow(r, 1.0 / Math.Max(a, b)));
                }
            }
            else
            {
                util = n + myL / mrdYl + mzL / mrdZl; note = "6.2.1(7): N/NRd + My/My,Rd + Mz/Mz,Rd";
            }

            // Only the worst station is kept, with its X, so the reported forces belong to that
            // station.
            if (cross == null || util > cross.Utilisation)
                cross = new("steel.section", "Cross-section resistance (N, M, V)", "SR EN 1993-1-1 6.2",
                    util, new Shown[] { new("NEd", ns, "kN"), new("Npl,Rd", npl, "kN"),
                        new("My,Ed", myL, "kN·m"), new("My,Rd", mrdYl, "kN·m"), new("Mz,Ed", mzL, "kN·m"),
                        new("Mz,Rd", mrdZl, "kN·m"), new("class", cls) }, note + (by > 0 || bz > 0 ? "; fy reduced for high shear (6.2.8)" : ""), done) { X = x.X };
        }
        if (cross != null) yield return cross;

        // 4 — Flexural buckling (6.3.1): curves by Table 6.2, λ̄ from the buckling lengths.
        var (curveY, curveZ) = Curves(s, m.Fy);
        // These defaults (λ̄ = 0, χ = 1) reach the interaction functions when the buckling block
        // is skipped.
        double lamY = 0, lamZ = 0, chiY = 1, chiZ = 1;
        if (nc > 1e-9)
        {
            // Ncr = π²EI/Lcr², with E in N/m², divided by 1000 to give kN.
            double ncrY = Math.PI * Math.PI * m.E * p.I33 / (m.LcrY * m.LcrY) / 1000;   // kN
            double ncrZ = Math.PI * Math.PI * m.E * p.I22 / (m.LcrZ * m.LcrZ) / 1000;
            lamY = Math.Sqrt(p.Area * fy / ncrY); lamZ = Math.Sqrt(p.Area * fy / ncrZ);
            // λ̄ ≤ 0.2 is the plateau where χ = 1. Otherwise Checks.Chi gets α from the curve's
            // imperfection factor.
            chiY = lamY <= 0.2 ? 1 : Checks.Chi(lamY, Alpha[curveY], 0.2, 1);
            chiZ = lamZ <= 0.2 ? 1 : Checks.Chi(lamZ, Alpha[curveZ], 0.2, 1);
            // The smaller χ of the two axes governs Nb,Rd.
            double nb = Math.Min(chiY, chiZ) * p.Area * fy / m.GammaM1;
            double du = nc / nb;
            var pl = new[] { new Shown("NEd", nc, "kN"), new Shown("Lcr,y", m.LcrY, "m"), new Shown("Lcr,z", m.LcrZ, "m"),
                new Shown("λ̄y", lamY), new Shown("λ̄z", lamZ), new Shown("χy (curve " + curveY + ")", chiY), new Shown("χz (curve " + curveZ + ")", chiZ),
                new Shown("Nb,Rd", nb, "kN") };
            yield return new Check("steel.buckling", "Flexural buckling", "SR EN 1993-1-1 6.3.1", du, pl,
                (s.Kind is "U" or "T" or "L" ? "Torsional and flexural-torsional buckling (6.3.1.4) not checked. " : "") + m.LengthsSource, done);
        }

        // 5 — Lateral torsional buckling of the bending about the strong axis (I): 6.3.2.3 for catalogue sections, else 6.3.2.2.
        double chiLT = 1;
        var shapeY = MomentShape.Of(f, 5);                               // force 5 = My
        bool susceptible = s.Kind == "I" && m.Llt > 1e-9 && p.Iw.HasValue && myMax > 1e-9;
        if (susceptible)
        {
            var (c1, c1Factor) = C1Of(shapeY);
            double mcr = Mcr(c1, m.E, m.G, p.I22, p.Iw!.Value, p.J, m.Llt);
            // λ̄LT uses the same plastic or elastic modulus that the class chose.
            double lambdaF = Math.Sqrt(wy * fy / mcr);
            double h = s.Depth / s.Width;
            bool known = s.Designation != null || s.Standard != null;
            double fLt = 1;
            string curveLT;
            if (known)
            {
                // 6.3.2.3: λ̄LT,0 = 0.4, β = 0.75 and the modification factor f.
                curveLT = h <= 2 ? "b" : "c";
                chiLT = lambdaF <= 0.4 ? 1 : Math.Min(1, Math.Min(Checks.Chi(lambdaF, Alpha[curveLT], 0.4, 0.75), 1 / (lambdaF * lambdaF)));
                // kc for linear moments is 1/(1.33 − 0.33ψ): ψ = 1 gives 1 and ψ = 0 gives about
                // 0.752. A simple span gives 0.94 for a uniform load and 0.9 for a point load, and
                // any other shape gives 1.
                double kc = shapeY.Linear ? 1 / (1.33 - 0.33 * shapeY.Psi) : shapeY.SimpleSpan ? (shapeY.Uniform ? 0.94 : 0.9) : 1;
                // f never exceeds 1; e.g. kc = 0.94 at λ̄LT = 0.8 gives 1 − 0.5·0.06·1 = 0.97.
                fLt = Math.Min(1, 1 - 0.5 * (1 - kc) * (1 - 2 * Math.Pow(lambdaF - 0.8, 2)));
                // χLT,mod = χLT/f, still capped at 1 and at 1/λ̄².
                chiLT = Math.Min(Math.Min(1, 1 / (lambdaF * lambdaF)), chiLT / fLt);
            }
            // 6.3.2.2: the general case.
            else
            {
                curveLT = h <= 2 ? "c" : "d";
                chiLT = lambdaF <= 0.2 ? 1 : Checks.Chi(lambdaF, Alpha[curveLT], 0.2, 1);
            }

            // Mb,Rd = χLT·Wy·fy/γM1, compared with the envelope's largest My.
            double mb = chiLT * wy * fy / m.GammaM1;
            double du = myMax / mb;
            yield return new Check("steel.ltb", "Lateral torsional buckling", "SR EN 1993-1-1 " + (known ? "6.3.2.3" : "6.3.2.2"), du,
                new Shown[] { new("My,Ed", myMax, "kN·m"), new("L (unrestrained)", m.Llt, "m"), new("C1", c1), new("Mcr", mcr, "kN·m"),
                    new("λ̄LT", lambdaF), new("χLT (curve " + curveLT + ")", chiLT), new("f", fLt), new("Mb,Rd", mb, "kN·m") },
                "C1: " + c1Factor + "; Mcr by NCCI SN003, the load at the shear centre.", done);
        }
        else if (s.Kind is "U" or "T" or "L" or "asymI" && myMax > 1e-9 && m.Llt > 1e-9)
            yield return new Check("steel.ltb", "Lateral torsional buckling", "SR EN 1993-1-1 6.3.2", 0, Array.Empty<Shown>(),
                "Lateral torsional buckling of a „" + s.Kind + "” section is not done by Zensaren: check it.", false);

        // 6 — Interaction of bending and compression (6.3.3) by the member's method.
        if (nc <= 1e-9 || (myMax <= 1e-9 && mzMax <= 1e-9)) yield break;
        var shapeZ = MomentShape.Of(f, 4);                               // force 4 = Mz
        // Only "B" selects Annex B; any other method value falls through to Annex A.
        if (m.Method == "B")
        {
            // Annex B (method 2).
            yield return AnnexB(m, nc, myMax, mzMax, chiY, chiZ, lamY, lamZ, chiLT, susceptible, plastic, wy, wz, shapeY, shapeZ, done);
            yield break;
        }

        // Annex A (method 1).
        yield return AnnexA(m, nc, myMax, mzMax, chiY, chiZ, lamY, lamZ, chiLT, plastic, shapeY, shapeZ, done);
    }

    // Annex B: the interaction factors of Tables B.1 and B.2, Cm by Table B.3 (0.9 about a sway axis).
    static Check AnnexB(SteelMember m, double nc, double myMax, double mzMax, double chiY, double chiZ, double lamY, double lamZ, double chiLT, bool susceptible, bool plastic, double wy, double wz, MomentShape shapeY, MomentShape shapeZ, bool done)
    {
        var s = m.Shape; var p = m.P;
        double fy = m.Fy / 1000;
        double nRk = p.Area * fy;
        // In Annex B, ny and nz are NEd over the buckling resistance χ·NRk/γM1 for each axis.
        double ny = nc / (chiY * nRk / m.GammaM1), nz = nc / (chiZ * nRk / m.GammaM1);
        // CmLT reuses the strong-axis Cm, floored at 0.4.
        double cmy = Cm(shapeY), cmz = Cm(shapeZ), cmLT = Math.Max(0.4, Cm(shapeY));
        // A sway mode about an axis overrides its Cm with 0.9.
        if (m.SwayY) cmy = 0.9;
        if (m.SwayZ) cmz = 0.9;
        // Open sections take the Table B.2 form of kzz; closed ones use the same form as kyy.
        bool open = s.Kind is "I" or "asymI" or "U" or "T";
        double kyy, kzz, kyz, kzy;
        if (plastic)
        {
            // kyy = Cmy(1 + (λ̄y − 0.2)ny), at most Cmy(1 + 0.8ny); e.g. Cmy = 1, λ̄y = 0.5 and ny
            // = 0.4 give 1.12.
            kyy = Math.Min(cmy * (1 + (lamY - 0.2) * ny), cmy * (1 + 0.8 * ny));
            kzz = open
                ? Math.Min(cmz * (1 + (2 * lamZ - 0.6) * nz), cmz * (1 + 1.4 * nz))
                : Math.Min(cmz * (1 + (lamZ - 0.2) * nz), cmz * (1 + 0.8 * nz));
            kyz = 0.6 * kzz;
            if (susceptible)
            {
                kzy = Math.Max(1 - 0.1 * lamZ / (cmLT - 0.25) * nz, 1 - 0.1 / (cmLT - 0.25) * nz);
                // Below λ̄z = 0.4, kzy is taken as the smaller of 0.6 + λ̄z and the λ̄z-based
                // expression.
                if (lamZ < 0.4) kzy = Math.Min(0.6 + lamZ, 1 - 0.1 * lamZ / (cmLT - 0.25) * nz);
            }
            else kzy = 0.6 * kyy;
        }
        else
        {
            // Class 3 uses the elastic factors of Table B.1 with 0.6 in place of the plastic
            // terms.
            kyy = Math.Min(cmy * (1 + 0.6 * lamY * ny), cmy * (1 + 0.6 * ny));
            kzz = Math.Min(cmz * (1 + 0.6 * lamZ * nz), cmz * (1 + 0.6 * nz));
            kyz = kzz;
            kzy = susceptible ? Math.Max(1 - 0.05 * lamZ / (cmLT - 0.25) * nz, 1 - 0.05 / (cmLT - 0.25) * nz) : 0.8 * kyy;
        }
        double myRk = wy * fy, mzRk = wz * fy;
        // χLT is still 1 here unless the lateral torsional buckling block ran.
        double eq61 = ny + kyy * myMax / (chiLT * myRk / m.GammaM1) + kyz * mzMax / (mzRk / m.GammaM1);
        double eq62 = nz + kzy * myMax / (chiLT * myRk / m.GammaM1) + kzz * mzMax / (mzRk / m.GammaM1);
        return new Check("steel.interaction", "Bending and compression (buckling)", "SR EN 1993-1-1 6.3.3, Annex B", Math.Max(eq61, eq62),
            new Shown[] { new("eq. 6.61", eq61), new("eq. 6.62", eq62), new("kyy", kyy), new("kyz", kyz), new("kzy", kzy), new("kzz", kzz),
                new("Cmy", cmy), new("Cmz", cmz), new("CmLT", cmLT), new("χLT", chiLT) },
            "Annex B (method 2), as the project chose (analysis.setDesign steelInteraction); SR EN 1993-1-1/NA's is Annex A."
                + (m.SwayY || m.SwayZ ? " A sway mode's length about " + (m.SwayY && m.SwayZ ? "both axes" : m.SwayY ? "y-y" : "z-z") + ": Cm = 0.9 there (Table B.3)." : ""),
            done);
    }

    // Cmi,0 of Annex A (Table A.2).
    public static double Cm0(MomentShape m, double nOverNcr)
    {
        // Linear diagram: 0.79 + 0.21ψ + 0.36(ψ − 0.33)·N/Ncr. For ψ = 1 and N/Ncr = 0.1 this is
        // about 1.024.
        if (m.Linear || Math.Abs(m.Ms) < 1e-12) return 0.79 + 0.21 * m.Psi + 0.36 * (m.Psi - 0.33) * nOverNcr;
        // Shapes other than linear or a simple span take 1.
        if (!m.SimpleSpan) return 1;
        return m.Uniform ? 1 + 0.03 * nOverNcr : 1 - 0.18 * nOverNcr;
    }

    // Annex A: the interaction factors of Table A.1 with the auxiliary terms of the annex.
    static Check AnnexA(SteelMember m, double nc, double myMax, double mzMax, double chiY, double chiZ, double lamY, double lamZ, double chiLT, bool plastic, MomentShape shapeY, MomentShape shapeZ, bool done)
    {
        var p = m.P;
        // E and G go to kN/m² so that every Ncr here is in kN.
        double fy = m.Fy / 1000, e = m.E / 1000, g = m.G / 1000;
        double ncrY = Math.PI * Math.PI * e * p.I33 / (m.LcrY * m.LcrY);
        double ncrZ = Math.PI * Math.PI * e * p.I22 / (m.LcrZ * m.LcrZ);
        // The torsional length is the unrestrained length, or the member length when none is
        // given.
        double lt = m.Llt > 1e-9 ? m.Llt : m.L;
        // i0² is the polar radius of gyration squared about the centroid.
        double i0 = (p.I33 + p.I22) / p.Area;
        // Ncr,T = (GIt + π²EIw/lt²)/i0², with Iw taken as 0 when absent.
        double ncrT = (g * p.J + Math.PI * Math.PI * e * (p.Iw ?? 0) / (lt * lt)) / i0;
        double ny = nc / ncrY, nz = nc / ncrZ, nt = nc / ncrT;
        double nRk = p.Area * fy;
        // μ = (1 − N/Ncr)/(1 − χ·N/Ncr) for each axis; ny and nz here are N/Ncr, not the Annex B
        // ratios.
        double muY = (1 - ny) / (1 - chiY * ny), muZ = (1 - nz) / (1 - chiZ * nz);
        // wy and wz are Wpl/Wel capped at 1.5, or 1 for class 3.
        double wY = plastic ? Math.Min(1.5, p.Z33 / p.S33) : 1, wZ = plastic ? Math.Min(1.5, p.Z22 / p.S22) : 1;
        double npl = nc / (nRk / m.GammaM1);
        // aLT = 1 − It/Iy, floored at 0.
        double aLT = Math.Max(0, 1 - p.J / p.I33);
        double lam0 = 0;
        double c1 = C1Of(shapeY).C1;
        if (m.Shape.Kind == "I" && m.Llt > 1e-9 && p.Iw is double iw)
            lam0 = Math.Sqrt((plastic ? p.Z33 : p.S33) * fy / Mcr(1, m.E, m.G, p.I22, iw, p.J, m.Llt));
        double lamLim = 0.2 * Math.Sqrt(c1) * Math.Pow(Math.Max(0, (1 - nz) * (1 - nt)), 0.25);
        // The member counts as torsionally susceptible when It < Iy and λ0 exceeds the limit
        // above.
        bool torsional = !(p.J >= p.I33) && lam0 > lamLim;
        double cmy0 = Cm0(shapeY, ny), cmz = Cm0(shapeZ, nz), cmLT = 1, cmy;
        if (!torsional) cmy = cmy0;
        else
        {
            double epsY = Math.Sqrt(myMax / nc * p.Area / p.S33 * aLT);
            // Cmy is moved from Cmy,0 toward 1 by epsY/(1 + epsY); e.g. epsY = 1 puts it halfway.
            cmy = cmy0 + (1 - cmy0) * epsY / (1 + epsY);
            // CmLT is at least 1; the 1e-12 floor keeps the root positive as N approaches Ncr,z or
            // Ncr,T.
            cmLT = Math.Max(1, cmy * cmy * aLT / Math.Sqrt(Math.Max(1e-12, (1 - nz) * (1 - nt))));
        }
        // Lateral torsional buckling reduction enters only when the member is susceptible.
        double chiLTUsed = torsional ? chiLT : 1;
        double mplY = p.Z33 * fy / m.GammaM0, mplZ = p.Z22 * fy / m.GammaM0;
        double lamMax = Math.Max(lamY, lamZ);
        double cyy = 1, cyz = 1, czy = 1, czz = 1;
        double kyy, kyz, kzy, kzz;
        if (plastic)
        {
            double lamZ4 = Math.Pow(lamZ, 4);
            // These auxiliary terms are zero when λ0 or aLT is zero, so Cij then depends only on
            // npl and λ̄max.
            double bLT = 0.5 * aLT * lam0 * lam0 * myMax / (chiLTUsed * mplY) * mzMax / mplZ;
            double cLT = 10 * aLT * lam0 * lam0 / (5 + lamZ4) * myMax / (cmy * chiLTUsed * mplY);
            double dLT = 2 * aLT * lam0 / (0.1 + lamZ4) * myMax / (cmy * chiLTUsed * mplY) * mzMax / (cmz * mplZ);
            double eLT = 1.7 * aLT * lam0 / (0.1 + lamZ4) * myMax / (cmy * chiLTUsed * mplY);
            // Cyy is floored at Wel,y/Wpl,y and Czz at Wel,z/Wpl,z.
            cyy = Math.Max(p.S33 / p.Z33, 1 + (wY - 1) * ((2 - 1.6 / wY * cmy * cmy * lamMax - 1.6 / wY * cmy * cmy * lamMax * lamMax) * npl - bLT));
            cyz = Math.Max(0.6 * Math.Sqrt(wZ / wY) * p.S22 / p.Z22, 1 + (wZ - 1) * ((2 - 14 * cmz * cmz * lamMax * lamMax / Math.Pow(wZ, 5)) * npl - cLT));
            czy = Math.Max(0.6 * Math.Sqrt(wY / wZ) * p.S33 / p.Z33, 1 + (wY - 1) * ((2 - 14 * cmy * cmy * lamMax * lamMax / Math.Pow(wY, 5)) * npl - dLT));
            czz = Math.Max(p.S22 / p.Z22, 1 + (wZ - 1) * ((2 - 1.6 / wZ * cmz * cmz * lamMax - 1.6 / wZ * cmz * cmz * lamMax * lamMax - eLT) * npl));
            // Plastic kij divide by Cij and carry the 0.6√(wz/wy) or 0.6√(wy/wz) factors on the
            // cross terms.
            kyy = cmy * cmLT * muY / (1 - ny) / cyy;
            kyz = cmz * muY / (1 - nz) / cyz * 0.6 * Math.Sqrt(wZ / wY);
            kzy = cmy * cmLT * muZ / (1 - ny) / czy * 0.6 * Math.Sqrt(wY / wZ);
            kzz = cmz * muZ / (1 - nz) / czz;
        }
        else
        {
            // Class 3 keeps every Cij at 1 and drops the w factors.
            kyy = cmy * cmLT * muY / (1 - ny);
            kyz = cmz * muY / (1 - nz);
            kzy = cmy * cmLT * muZ / (1 - ny);
            kzz = cmz * muZ / (1 - nz);
        }
        double myRk = (plastic ? p.Z33 : p.S33) * fy, mzRk = (plastic ? p.Z22 : p.S22) * fy;
        double eq61 = nc / (chiY * nRk / m.GammaM1) + kyy * myMax / (chiLTUsed * myRk / m.GammaM1) + kyz * mzMax / (mzRk / m.GammaM1);
        double eq62 = nc / (chiZ * nRk / m.GammaM1) + kzy * myMax / (chiLTUsed * myRk / m.GammaM1) + kzz * mzMax / (mzRk / m.GammaM1);
        // When N reaches either Ncr, the μ and (1 − N/Ncr) terms lose meaning, so the utilisation
        // is reported as 99.
        bool critical = ny >= 1 || nz >= 1;
        return new Check("steel.interaction", "Bending and compression (buckling)", "SR EN 1993-1-1 6.3.3, Annex A", critical ? 99 : Math.Max(eq61, eq62),
            new Shown[] { new("eq. 6.61", eq61), new("eq. 6.62", eq62), new("kyy", kyy), new("kyz", kyz), new("kzy", kzy), new("kzz", kzz),
                new("Cmy", cmy), new("Cmz", cmz), new("CmLT", cmLT), new("μy", muY), new("μz", muZ), new("Cyy", cyy), new("Czy", czy),
                new("npl", npl), new("λ0", lam0), new("Ncr,T", ncrT, "kN"), new("χLT", chiLTUsed) },
            "Annex A (method 1, the Romanian annex's); "
                + (torsional ? "susceptible to torsional deformations (λ0 over 0.2√C1·⁴√((1 − N/Ncr,z)(1 − N/Ncr,T)))" : "not susceptible to torsional deformations: χLT = 1")
                + "; Cmi,0 by Table A.2.",
            done);
    }

    // C1 for end moments against ψ (NCCI SN003).
    static readonly (double, double)[] C1Table =
    {
        (-1, 2.55), (-0.75, 2.57), (-0.5, 2.33), (-0.25, 2.05), (0, 1.77), (0.25, 1.52), (0.5, 1.31), (0.75, 1.14), (1, 1)
    };

    // imperfection factors of the buckling curves (Table 6.1).
    public static readonly Dictionary<string, double> Alpha = new()
    {
        ["a0"] = 0.13, ["a"] = 0.21, ["b"] = 0.34, ["c"] = 0.49, ["d"] = 0.76
    };

    /// <summary>
    /// Returns the first class whose limit the ratio does not exceed; e.g. 30 against {33, 38, 42}
    /// is class 1. An infinite third limit means class 4 is never reached.
    /// </summary>
    internal static int ClassOf(double ratio, double[] lim)
    {
        if (ratio <= lim[0]) return 1;
        if (ratio <= lim[1]) return 2;
        if (ratio <= lim[2]) return 3;
        return 4;
    }
}
