using Zensaren.Analysis.Solver;

namespace Zensaren.Analysis.Design;

/// <summary>EN 1992-1-1 member checks over the analysis forces. Beam: bending at the extreme moments (doubly reinforced above K'), span/depth, shear by the stirrups with the minimum ratio up to VRd,c and the utilisation over VRd,max at cot θ = 1, torsion not taken; an axial force over 0.1 Ac fcd is flagged for a column check. Column: first order plus nominal curvature in both planes against the biaxial interaction ((My/MRd,y)^a + (Mz/MRd,z)^a ≤ 1, a from NEd/NRd), bars up to As,max; shear.</summary>
public static class ConcreteMembers
{
    private const string N = "SR EN 1992-1-1";
    /// <summary>
    /// m² to cm², for example 0.0012 m² → 12 cm².
    /// </summary>
    private static double Cm2(double m2) => m2 * 10000.0;

    /// <summary>The checks and the required reinforcement (bottom, top, total or column area, stirrups in m²/m, weak axis — m²).</summary>
    public static (List<Check> Checks, Required) Check(ConcreteMember m, IReadOnlyList<ForceSet> sets)
    {
        var need = new double[5];
        // The need array gathers the largest demand over every force set: 0 bottom, 1 top, 2 beam
        // total or column area, 3 stirrups, 4 weak axis. Each check method raises its entries and
        // never lowers them.
        var checks = Checks.Worst(sets, f => m.Column ? Column(m, f, need) : Beam(m, f, need));
        var c = m.C;
        if (!m.Column)
        {
            // SR EN 1992-1-1 7.4.2: span/depth against the system's limit, with the required ρ (utilisation above 1: too slender).
            var d = m.H - c.Edge;
            // ρ uses the more heavily reinforced face over b·d, so the span/depth limit follows
            // the greater demand.
            var rho = Math.Max(need[0], need[1]) / (m.B * d);
            var limit = ConcreteDesign.SpanDepth(rho, 0, c.FckMpa, m.SystemK);
            var slender = m.L / d;
            checks.Add(new Check("concrete.deflection", "Deflection (span/depth)", N + " 7.4.2, eq. 7.16", slender / limit, new[] { new Shown("L/d", slender, ""), new Shown("limit", limit, ""), new Shown("K", m.SystemK, ""), new Shown("ρ", rho * 100, "%"), new Shown("ρ0", Math.Sqrt(c.FckMpa) * 0.1, "%") },
                m.System + " (Table 7.4N); without the 310/σs and long-span factors (7.17)."));
            // The stirrups provided, each zone against the analysis' demand.
            var zones = m.ProvidedStirrups;
            if (zones is { Count: > 0 }) checks.Add(StirrupsProvided(m, sets, zones));
        }
        else if (m.ProvidedBars is { } providedAs)
        {
            // The bars provided against the required area.
            checks.Add(new Check("concrete.barsProvided", "Bars provided", N + " 6.1, 5.8.8", need[2] / providedAs,
                new[] { new Shown("As required", Cm2(need[2]), "cm²"), new Shown("As provided", Cm2(providedAs), "cm²") },
                "From the type's bars (the rebar module's settings)."));
        }
        return (checks, new(need[0], need[1], need[2], need[3], need[4]));
    }

    /// <summary>The worst provided/required utilisation across the stirrup zones — the worst zone's case goes on as the check's combination. The zone end stations are taken with the sections inside each zone.</summary>
    private static Check StirrupsProvided(ConcreteMember m, IReadOnlyList<ForceSet> sets, IReadOnlyList<StirrupZone> zones)
    {
        var req = new double[zones.Count];
        var worstSet = new ForceSet?[zones.Count];
        foreach (var f in sets)
        {
            var (bottom, top) = BeamBars(m, f);
            for (var z = 0; z < zones.Count; z++)
            {
                var a = zones[z].From;
                var b = zones[z].To;
                // The strict bounds leave out sections lying exactly on a zone end, so both ends
                // are added through At. A section on a shared boundary then counts in both zones.
                var need = f.Sections.Where(s => s.X > a && s.X < b).Append(f.At(a)).Append(f.At(b)).Max(s => StirrupNeed(m, s, bottom, top));
                // The null test records the first set even when its demand is 0, so every zone has
                // a combination to report.
                if (need > req[z] || worstSet[z] is null) { req[z] = need; worstSet[z] = f; }
            }
        }
        // A zone without stirrups gets 99, so it reads as failing whatever the demand.
        var util = zones.Select((z, i) => z.AswS > 0 ? req[i] / z.AswS : 99).ToArray();
        var worst = Array.IndexOf(util, util.Max());
        var shown = new List<Shown>();
        for (var i = 0; i < zones.Count; i++)
        {
            var span = zones.Count == 1 ? "" : $" ({Checks.F(zones[i].From, "0.##")}–{Checks.F(zones[i].To, "0.##")} m)";
            // An infinite demand from a section that is too small is shown as 0 rather than
            // written as infinity.
            shown.Add(new Shown("Asw/s required" + span, double.IsFinite(req[i]) ? Cm2(req[i]) : 0, "cm²/m"));
            shown.Add(new Shown("Asw/s provided" + span, Cm2(zones[i].AswS), "cm²/m"));
        }
        return new Check("concrete.stirrupsProvided", "Stirrups provided", N + " 6.2.3", util[worst], shown, "From the type's stirrups (the rebar module's settings), each zone against the shear where it lies; the zones taken over the bar's analytical length.")
        {
            Combination = worstSet[worst]?.Key,
            CombinationName = worstSet[worst]?.Name,
            X = (zones[worst].From + zones[worst].To) / 2.0,
        };
    }

    /// <summary>A beam's bottom and top bars (m²) from the extreme moments, each face with the other moment's compression reinforcement, never below the minimum.</summary>
    private static (double Bottom, double Top) BeamBars(ConcreteMember m, ForceSet f)
    {
        var c = m.C;
        var d = m.H - c.Edge;
        var min = ConcreteDesign.MinAs(m.B, d, c);
        var (bottom, bottom2, _, _) = ConcreteDesign.Bending(Math.Max(0, f.Sections.Max(s => s.Mz)), m.B, d, c.Edge, c);
        var (top, top2, _, _) = ConcreteDesign.Bending(Math.Max(0, -f.Sections.Min(s => s.Mz)), m.B, d, c.Edge, c);
        // Each face takes the larger of its own tension bars and the compression bars that the
        // opposite moment needs, never below As,min.
        return (Math.Max(min, Math.Max(bottom, top2)), Math.Max(min, Math.Max(top, bottom2)));
    }

    /// <summary>The stirrups' need (m²/m) at one section: the inclined stirrups above the shear resistance of the section's tensile-face bars, the minimum ratio below (6.2.2, down to VRd,c).</summary>
    private static double StirrupNeed(ConcreteMember m, Section s, double bottom, double top)
    {
        var c = m.C;
        var d = m.H - c.Edge;
        var v = Math.Abs(s.Vy);
        var (vRdc, _, _) = ConcreteDesign.VRdc(m.B, d, s.Mz >= 0 ? bottom : top, c);
        // Infinity marks a section too small for any stirrups; it carries through to an infinite
        // zone utilisation.
        return ConcreteDesign.Stirrups(v, m.B, d, c) is not { } sz ? double.PositiveInfinity : v <= vRdc ? sz.MinimumAswS : sz.AswS;
    }

    private static IEnumerable<Check> Beam(ConcreteMember m, ForceSet f, double[] need)
    {
        var c = m.C;
        var d = m.H - c.Edge;
        var min = ConcreteDesign.MinAs(m.B, d, c);
        var asMax = 0.04 * m.Ac;
        var pos = f.Sections.MaxBy(s => s.Mz)!; // bottom reinforcement demand
        var neg = f.Sections.MinBy(s => s.Mz)!;
        var (bottomAs, bottomComp, kBottom, zBottom) = ConcreteDesign.Bending(Math.Max(0, pos.Mz), m.B, d, c.Edge, c);
        var (topAs, topComp, kTop, zTop) = ConcreteDesign.Bending(Math.Max(0, -neg.Mz), m.B, d, c.Edge, c);
        var bottom = Math.Max(min, Math.Max(bottomAs, topComp));
        var top = Math.Max(min, Math.Max(topAs, bottomComp));
        need[0] = Math.Max(need[0], bottom);
        need[1] = Math.Max(need[1], top);
        need[2] = Math.Max(need[2], bottom + top);
        // The face with the larger tensile area governs the reported values; a tie goes to the
        // bottom.
        var governing = bottomAs >= topAs
            ? (s: pos, tension: bottomAs, compression: bottomComp, k: kBottom, z: zBottom, which: "bottom")
            : (s: neg, tension: topAs, compression: topComp, k: kTop, z: zTop, which: "top");
        yield return new("concrete.bending", "Bending reinforcement", N + " 6.1, 9.2.1.1", (bottom + top) / asMax,
            new[] { new Shown("MEd", governing.s.Mz, "kN·m"), new Shown("K", governing.k, ""), new Shown("K'", c.KPrime, ""), new Shown("z", governing.z, "m"),
                new Shown("As bottom", Cm2(bottom), "cm²"), new Shown("As top", Cm2(top), "cm²"), new Shown("As,min", Cm2(min), "cm²"), new Shown("As,max", Cm2(asMax), "cm²") },
            (kBottom > c.KPrime || kTop > c.KPrime ? "Doubly reinforced (K > K'). " : "") + "Utilisation: the bars needed over As,max = 0.04 Ac.")
        { X = governing.s.X };

        // Weak-axis bending by the same rule across the width.
        var mzAbs = f.MaxAbs(4);
        if (mzAbs > 1e-6)
        {
            var dz = m.B - c.Edge;
            var (tension, comp, k, _) = ConcreteDesign.Bending(mzAbs, m.H, dz, c.Edge, c);
            need[4] = Math.Max(need[4], tension + comp);
            yield return new("concrete.bendingWeak", "Bending about the weak axis", N + " 6.1", (tension + comp) / asMax,
                new[] { new Shown("Mz,Ed", mzAbs, "kN·m"), new Shown("K", k, ""), new Shown("As each side", Cm2(tension + comp), "cm²") },
                "The same rule across the width; with the strong axis' bars, not summed as biaxial bending.");
        }

        // Shear: VEd against VRd,max (6.2.3) at cot θ = 1.
        var sv = f.Sections.MaxBy(s => Math.Abs(s.Vy))!;
        var v = Math.Abs(sv.Vy);
        // This holds the tensile face's bar area, not a moment; VRd,c depends on that area.
        var mEd = sv.Mz >= 0 ? bottom : top; // the tensile face's reinforcement
        var (vRdc, k2, _) = ConcreteDesign.VRdc(m.B, d, mEd, c);
        var vRdMax = ConcreteDesign.VRdMax(m.B, d, 1.0, c);
        if (ConcreteDesign.Stirrups(v, m.B, d, c) is { } stirrups)
        {
            var aswS = v <= vRdc ? stirrups.MinimumAswS : stirrups.AswS;
            need[3] = Math.Max(need[3], aswS);
            yield return new("concrete.shear", "Shear (stirrups)", N + " 6.2.2, 6.2.3, 9.2.2", v / vRdMax,
                new[] { new Shown("VEd", v, "kN"), new Shown("VRd,c", vRdc, "kN"), new Shown("k", k2, ""), new Shown("cot θ", stirrups.Cot, ""), new Shown("VRd,max", stirrups.VRdMax, "kN"), new Shown("Asw/s", Cm2(aswS), "cm²/m"), new Shown("Asw/s,min", Cm2(stirrups.MinimumAswS), "cm²/m") },
                (v <= vRdc ? "VEd ≤ VRd,c: the minimum stirrups. " : "") + "Utilisation: VEd over VRd,max at cot θ = 1. Torsion not checked.")
            { X = sv.X };
        }
        else yield return new("concrete.shear", "Shear (stirrups)", N + " 6.2.3", v / vRdMax,
            new[] { new Shown("VEd", v, "kN"), new Shown("VRd,max (cot θ = 1)", vRdMax, "kN") }, "VEd over VRd,max: the section is too small.")
            { X = sv.X };

        // A beam with an axial force over 0.1 Ac fcd is flagged for a column check.
        if (Math.Abs(f.Tension) > 0.1 * m.Ac * c.Fcd || f.Compression > 0.1 * m.Ac * c.Fcd)
            yield return new("concrete.axial", "Axial force in a beam", N, 0,
                new[] { new Shown("N", Math.Max(f.Tension, f.Compression), "kN") }, "The beam carries an axial force over 0.1 Ac fcd: check it as a column.", false);
    }

    /// <summary>One plane's design moment: the greater end or span moment plus the imperfection moment, never below NEd·e0, with the nominal curvature moment added when slender.</summary>
    private static (double M2, double Mr, bool Slender, double Lambda, double Limit) DesignMoment(ConcreteMember m, double nEd, double hAxis, double l0, double ma, double mb, double mSpan, double asTotal)
    {
        var c = m.C;
        var d = hAxis - c.Edge;
        var i = hAxis / Math.Sqrt(12);
        var lambda = l0 / i;
        var nu = nEd / (m.Ac * c.Fcd);
        // λlim = 20·A·B·C/√n with A = 0.7, B = 1.1, C = 0.7. For example, n = 0.25 gives 10.78/0.5
        // = 21.56. With no compression the limit is infinite, so the member is never slender.
        var lambdaLimit = nu > 0 ? 20 * 0.7 * 1.1 * 0.7 / Math.Sqrt(nu) : double.PositiveInfinity;
        var e0 = l0 / 400.0;
        (var msmall, var mbig) = Math.Abs(ma) < Math.Abs(mb) ? (ma, mb) : (mb, ma);
        var m0E20 = Math.Abs(mbig) + nEd * e0;
        // M01 keeps its sign relative to M02, so double curvature (ends of opposite sign) gives a
        // smaller equivalent moment.
        var m0E201 = Math.Sign(msmall * (mbig == 0 ? 1 : Math.Sign(mbig))) * Math.Abs(msmall) + nEd * e0;
        // The minimum eccentricity is max(h/30, 20 mm). For example, h = 0.3 m gives 0.01, so 0.02
        // m is used.
        var msmall0 = Math.Max(hAxis / 30, 0.02);
        var m2 = Math.Max(Math.Max(m0E20, Math.Abs(mSpan) + nEd * e0), nEd * msmall0);
        if (lambda <= lambdaLimit || nEd <= 0) return (m2, 0, false, lambda, lambdaLimit);
        // Nominal curvature (5.8.8.2, Kφ = 1: creep not taken): 1/r from ε_yd/(0.45 d) at n < 1, e2 = (1/r) l0²/10.
        var omega = asTotal * c.Fyd / (m.Ac * c.Fcd);
        var nBal = 1.0 + omega;
        // Kr = (nu − n)/(nu − nbal) with nbal = 0.4, capped at 1. It is clamped at 0 below, so a
        // high axial ratio cannot give negative curvature.
        var kR = Math.Min(1.0, (nBal - nu) / (nBal - 0.4));
        var curvature = Math.Max(0, kR) * c.EpsYd / (0.45 * d);
        var mr = nEd * curvature * l0 * l0 / 10;
        // The equivalent first-order moment is 0.6 M02 + 0.4 M01, never below 0.4 M02.
        var m0 = Math.Max(0.6 * m0E20 + 0.4 * m0E201, 0.4 * m0E20);
        // The result is the largest of the end, equivalent, half-curvature and span cases. The
        // curvature moment is added to each except the bare end moment and the minimum
        // eccentricity moment.
        return (Math.Max(Math.Max(Math.Max(m0E20, m0 + mr), Math.Max(m0E201 + 0.5 * mr, nEd * msmall0)), Math.Abs(mSpan) + nEd * e0 + mr), mr, true, lambda, lambdaLimit);
    }

    private static IEnumerable<Check> Column(ConcreteMember m, ForceSet f, double[] need)
    {
        var c = m.C;
        // Compression is negative N in the sections, so its negation is taken; a column wholly in
        // tension gives nEd ≤ 0 and no slenderness effect.
        var nEd = f.Sections.Max(s => -s.N); // the greatest compression over the sections
        var bases = f.Sections[0];          // the two ends
        var top = f.Sections[^1];
        var mzAbs = f.Sections.Max(s => Math.Abs(s.Mz));
        var myAbs = f.Sections.Max(s => Math.Abs(s.My));
        // As,min (9.5.2): 0.1 NEd/fyd, at least 0.002 Ac.
        var as0 = Math.Max(0.1 * Math.Max(0, nEd) / c.Fyd, 0.002 * m.Ac);
        var asMax = 0.04 * m.Ac;
        double? need1 = null;
        (double Util, double My, double Mz, double Mry, double Mrz, double AsEach, double M2, (double M2Weak, bool SlenderY, bool SlenderZ, double LambdaY, double LambdaZ, double Limit) Other) best = default;
        // The bars stepped by 0.1 % of Ac from As,min up to As,max, until both planes' design moments meet the biaxial interaction.
        for (var step = 0; step <= 400; step++)
        {
            // Steps below As,min repeat the As,min area, so the first useful steps are identical
            // trials.
            var asStep = Math.Max(as0, m.Ac * 0.001 * step);
            // The tolerance keeps the step that lands on 4 % despite rounding.
            if (asStep > asMax + 1e-12) break;
            // The strong plane uses depth H with the Mz moments, and the weak plane uses B with
            // My. The plane names differ from the moment names.
            var (my, mr, slY, lambdaY, lambdaLim) = DesignMoment(m, Math.Max(0, nEd), m.H, m.L0Y, bases.Mz, top.Mz, mzAbs, asStep);
            var (mz, mrz, slZ, lambdaZ, _) = DesignMoment(m, Math.Max(0, nEd), m.B, m.L0Z, bases.My, top.My, myAbs, asStep);
            var mry = ConcreteDesign.MomentResistance(nEd, m.B, m.H, c.Edge, asStep, c);
            var mrx = ConcreteDesign.MomentResistance(nEd, m.H, m.B, c.Edge, asStep, c);
            var nRk = m.Ac * c.Fcd + asStep * c.Fyd;
            var an = ConcreteDesign.BiaxialA(Math.Max(0, nEd) / nRk);
            // A missing resistance counts as failing (99) and sends the loop on to more steel.
            var util = mry is { } mryV && mrx is { } mrxV
                ? Math.Pow(Math.Pow(my / Math.Max(mryV, 1e-9), an) + Math.Pow(mz / Math.Max(mrxV, 1e-9), an), 1.0 / an)
                : 99;
            // best is overwritten on every step, so without a passing area it holds the last
            // trial, at As,max.
            best = (util, my, mz, mry ?? 0, mrx ?? 0, asStep, mr, (mrz, slY, slZ, lambdaY, lambdaZ, lambdaLim));
            if (util <= 1.0) { need1 = asStep; break; }
        }
        var as2 = need1 ?? asMax;
        need[2] = Math.Max(need[2], as2);
        // A failing column reads at least 1.0001, so it stays over 1 even when the last trial
        // rounds to unity.
        yield return new Check("concrete.column", "Axial force and biaxial bending", N + " 5.8.8, 6.1, 5.39, 9.5.2", need1 is null ? Math.Max(1.0001, best.Util) : as2 / asMax, [
            new Shown("NEd", nEd, "kN"), new Shown("My,Ed (strong)", best.My, "kN·m"), new Shown("Mz,Ed (weak)", best.Mz, "kN·m"),
            new Shown("MRd,y", best.Mry, "kN·m"), new Shown("MRd,z", best.Mrz, "kN·m"), new Shown("M2 (strong)", best.M2, "kN·m"), new Shown("M2 (weak)", best.Other.M2Weak, "kN·m"),
            new Shown("λ (strong)", best.Other.LambdaY, ""), new Shown("λ (weak)", best.Other.LambdaZ, ""), new Shown("λlim", double.IsFinite(best.Other.Limit) ? best.Other.Limit : 0, ""),
            new Shown("As required", Cm2(as2), "cm²"), new Shown("As,min", Cm2(as0), "cm²"), new Shown("As,max", Cm2(asMax), "cm²") ],
            (need1 is null ? "Over 4 %: the section is too small. " : "")
            + (best.Other.SlenderY || best.Other.SlenderZ ? "Slender: second order by nominal curvature, Kφ = 1 (creep not taken). " : "First order only: λ ≤ λlim. ")
            + "e0 = max(h/30, 20 mm), imperfection l0/400; bars symmetric, half on each face; utilisation: the bars needed over As,max. " + m.LengthsSource);
        var vMax = Math.Max(f.MaxAbs(1), f.MaxAbs(2));
        var dC = m.H - c.Edge;
        // The shear width is the smaller side, while d comes from H in both calls.
        var vRdMax = ConcreteDesign.VRdMax(Math.Min(m.B, m.H), dC, 1.0, c);
        if (ConcreteDesign.Stirrups(vMax, Math.Min(m.B, m.H), dC, c) is { } sz)
        {
            need[3] = Math.Max(need[3], sz.AswS);
            yield return new Check("concrete.shear", "Shear (stirrups)", N + " 6.2.3", vMax / vRdMax,
                new[] { new Shown("VEd", vMax, "kN"), new Shown("cot θ", sz.Cot, ""), new Shown("Asw/s", Cm2(sz.AswS), "cm²/m") }, "Axial compression's benefit (σcp) not taken.");
        }
        else
        {
            yield return new Check("concrete.shear", "Shear (stirrups)", N + " 6.2.3", vMax / vRdMax,
                new[] { new Shown("VEd", vMax, "kN"), new Shown("VRd,max", vRdMax, "kN") }, "VEd over VRd,max: the section is too small.");
        }
    }
}
