namespace Zensaren.Analysis.Design;

/// <summary>
/// One load combination's actions on a wall at its foot, mid-height and head.
/// </summary>
public sealed record WallForceSet(string Key, string Name, bool Seismic, WallSection Foot, WallSection? Middle, WallSection? Head);

/// <summary>
/// Design of a masonry wall: the vertical compression at the foot, head and mid-height, and the shear and bending in the
/// wall's plane (CR 6-2013, EN 1996-1-1).
/// </summary>
public static class MasonryDesign
{
    public const string Norm = "CR 6-2013";
    public const double GammaMSeismic = 1.65;
    private const string Capped = "The elastic analysis' moment gives an eccentricity over 0.4 t (a monolithic slab's end moment on a joint with no tension): taken as 0.4 t (EN 1996-1-1 Annex C(4), from memory, to be confirmed).";

    /// <summary>
    /// The mid-height check's reduction factor Φm = (1−2emk/t)·exp(−u²/2), u = (λ−0.063)/(0.73−1.17emk/t)
    /// (EN 1996-1-1 6.1.2.2, Annex G).
    /// </summary>
    public static double PhiM(double emk, double t, double hef, double fk, double e)
    {
        var lambda = hef / t * Math.Sqrt(fk / e);
        var a = 1 - 2 * emk / t;
        var b = (lambda - 0.063) / (0.73 - 1.17 * emk / t);
        // The clamp keeps the factor from going negative. Inside Set, emk is capped at 0.4 t, so a
        // is at least 0.2 there. With emk = 0 and λ = 0.063, Φm = 1.
        return Math.Max(0, a * Math.Exp(-b * b / 2));
    }

    /// <summary>The length left in compression under a triangular block: three times the resultant's distance from the
    /// compressed edge (3(l/2−e)), the whole length when the resultant lies in the middle third.</summary>
    public static double CompressedLength(double l, double n, double m)
    {
        // A wall with no compression, or one in tension, has no compressed length, so its shear
        // resistance is zero.
        if (n <= 0) return 0;
        var e = Math.Abs(m) / n;
        // For example, with l = 3 m the resultant stays in the middle third up to e = 0.5 m. At e
        // = 1 m, lc = 3(1.5 − 1) = 1.5 m, and at e ≥ l/2 lc falls to 0.
        return e <= l / 6 ? l : Math.Max(0, 3 * (l / 2 - e));
    }

    public static List<Check> Check(MasonryWall w, IReadOnlyList<WallForceSet> sets) => Checks.Worst(sets, s => s.Key, s => s.Name, s => Set(w, s));

    /// <summary>The check on a load effect against its design resistance. Both zero charge nothing; a demand against none
    /// charges the worst there is.</summary>
    private static double U(double effect, double resistance) => resistance > 1e-12 ? effect / resistance : effect > 1e-9 ? 99 : 0;

    private static IEnumerable<Check> Set(MasonryWall w, WallForceSet s)
    {
        var gm = s.Seismic ? w.GammaMSeismic : w.GammaM;
        // For example, Fk = 5 MPa with γM = 2.5 gives fd = 2000 kN/m².
        var fd = w.Fk / gm * 1000;      // kN/m² (w.Fk is in MPa)
        var l = w.L;
        var t = w.T;

        // Vertical compression at the wall's foot, head and mid-height. The foot and head use Φ = 1 − 2e/t with e capped at
        // 0.4 t (CR 6 6.16); the mid-height uses Φm (EN 1996-1-1 6.1.2.2, Annex G).
        yield return VerticalAction("foot", s.Foot);
        if (s.Head is { } head) yield return VerticalAction("head", head);
        if (s.Middle is { } mid)
        {
            // N is taken per metre of wall so that MOut (kN·m/m) divided by n gives an
            // eccentricity in metres. With no load, e = 0.05 t.
            var n = mid.N / l;
            var eTotal = n > 1e-9 ? Math.Max(Math.Abs(mid.MOut) / n + w.Ea, 0.05 * t) : 0.05 * t;
            // The same 0.4 t cap is applied at the foot and head. The note is added only when the
            // cap was actually used.
            var emk = Math.Min(eTotal, 0.4 * t);
            var phi = PhiM(emk, t, w.Hef, w.Fk, w.E);
            var nRd = phi * l * t * fd;
            yield return new Check("masonry.vertical.middle", "Vertical load (mid-height)", "EN 1996-1-1 6.1.2.2, Annex G",
                mid.N > 0 ? U(mid.N, nRd) : 0,
                new Shown[]
                {
                    new("NEd", mid.N, "kN"),
                    new("hef", w.Hef, "m"),
                    new("λ", w.Hef / t * Math.Sqrt(w.Fk / w.E), ""),
                    new("emk", emk * 1000, "mm"),
                    new("Φm", phi, ""),
                    new("NRd", nRd, "kN"),
                    new("γM", gm, ""),
                },
                "hef = ρ2 h, ρ2 = " + Checks.F(w.Rho2, "0.##") + " (EN 1996-1-1 5.5.1.2; the walls' sides not taken); creep (ek) not taken; CR 6 Table 6.2 not read." + (eTotal > 0.4 * t ? " " + Capped : ""),
                true);
        }

        // Shear in the plane of the wall, at the foot.
        var f = s.Foot;
        var lc = CompressedLength(l, f.N, f.M);
        // kN divided by m² gives kN/m², and dividing by 1000 gives MPa. With lc = 0, σd is 0, and
        // the zero length also makes VRd zero.
        var sigmaD = lc > 1e-9 ? f.N / (lc * t) / 1000 : 0;      // MPa
        // The friction term grows with compression but never passes 0.065 fb.
        var fvk = Math.Min(w.Fvk0 + 0.4 * sigmaD, 0.065 * w.Fb);
        // fvk in MPa is turned into kN/m² and multiplied by the sheared area t·lc.
        var vRd = fvk / gm * 1000 * t * lc;          // kN
        yield return new Check("masonry.shear", "Shear in the wall's plane", "CR 6-2013 4.4a, 6.6.4",
            U(Math.Abs(f.V), vRd),
            new Shown[]
            {
                new("VEd", Math.Abs(f.V), "kN"),
                new("NEd", f.N, "kN"),
                new("lc", lc, "m"),
                new("σd", sigmaD, "MPa"),
                new("fvk", fvk, "MPa"),
                new("VRd", vRd, "kN"),
                new("γM", gm, ""),
            },
            "Sliding in the bed joints; the diagonal tension failure (CR 6 6.6.4.1.2) not checked.",
            true);

        // Bending in the wall's plane, at the foot: a rectangular compression block of depth x = N/(0.85 fd t).
        var x = f.N > 0 ? f.N / (0.85 * fd * t) : double.PositiveInfinity;
        // A block deeper than the wall (x ≥ l) leaves no lever arm, so MRd = 0.
        var mRd = f.N > 0 && x < l ? f.N * (l - x) / 2 : 0;
        yield return new Check("masonry.bending", "Bending in the wall's plane", "CR 6-2013 6.6.3 (EN 1996-1-1 6.1.2.1)",
            U(Math.Abs(f.M), mRd),
            new Shown[]
            {
                new("MEd", Math.Abs(f.M), "kN·m"),
                new("NEd", f.N, "kN"),
                new("x", double.IsFinite(x) ? x : 0, "m"),
                new("MRd", mRd, "kN·m"),
                new("γM", gm, ""),
            },
            "MRd = N (l − x)/2, x = N/(0.85 fd t): the rectangular block's balance (CR 6 6.6.3.2 not read: to confirm).",
            true);

        // Only VerticalAction uses this. The mid-height, shear and bending checks build the γM
        // entry inline.
        Shown Gm() => new("γM", gm, "");

        Check VerticalAction(string where, WallSection x)
        {
            var n = x.N / l;
            var eTotal = n > 1e-9 ? Math.Max(Math.Abs(x.MOut) / n + w.Ea, 0.05 * t) : 0.05 * t;
            var e = Math.Min(eTotal, 0.4 * t);
            var phi = Math.Max(0, 1 - 2 * e / t);
            var nRd = phi * l * t * fd;
            return new Check("masonry.vertical." + where, "Vertical load (" + where + ")", "CR 6-2013 6.16, 6.18",
                x.N > 0 ? U(x.N, nRd) : 0,
                new Shown[]
                {
                    new("NEd", x.N, "kN"),
                    new("m (out of plane)", x.MOut, "kN·m/m"),
                    new("ea", w.Ea * 1000, "mm"),
                    new("ei", e * 1000, "mm"),
                    new("Φ", phi, ""),
                    new("fd", fd / 1000, "MPa"),
                    new("NRd", nRd, "kN"),
                    Gm(),
                },
                eTotal > 0.4 * t ? Capped : null,
                true);
        }
    }
}
