namespace Zensaren.Analysis.Seismic;

/// <summary>
/// A response spectrum after EN 1998-1 3.2.2 or P100-1/2013: the elastic
/// spectrum Se(T), the design spectrum Sd(T) and the design response
/// Design(T).
/// </summary>
public sealed record Spectrum(string Code, double Ag, double S, double TB, double TC, double TD,
                              double Q, double Factor, double Beta0 = 2.5, double Lower = 0.2)
{
    /// <summary>
    /// Standard gravity, m/s².
    /// </summary>
    public const double G = 9.80665;

    /// <summary>
    /// EN 1998-1 3.2.2.2: S, TB, TC, TD by spectrum type and ground type.
    /// For EN the importance factor is taken into <see cref="Ag"/>; for
    /// P100-1 it is carried in <see cref="Factor"/>.
    /// </summary>
    public static readonly IReadOnlyDictionary<(int Type, string Soil), (double S, double TB, double TC, double TD)> EnTable =
        new Dictionary<(int, string), (double, double, double, double)>
        {
            [(1, "A")] = (1.00, 0.15, 0.40, 2), [(1, "B")] = (1.20, 0.15, 0.50, 2),
            [(1, "C")] = (1.15, 0.20, 0.60, 2), [(1, "D")] = (1.35, 0.20, 0.80, 2),
            [(1, "E")] = (1.40, 0.15, 0.50, 2), [(2, "A")] = (1.00, 0.05, 0.25, 1.2),
            [(2, "B")] = (1.35, 0.05, 0.25, 1.2), [(2, "C")] = (1.50, 0.10, 0.25, 1.2),
            [(2, "D")] = (1.80, 0.10, 0.30, 1.2), [(2, "E")] = (1.60, 0.05, 0.25, 1.2),
        };

    /// <summary>
    /// The code string must match exactly; any other spelling is treated as EN 1998-1 and reads the
    /// EN table.
    /// </summary>
    public bool IsP100 => Code == "P100-1/2013";

    public static Spectrum Of(SeismicSettings s)
    {
        // Ag is given in units of g and converted to m/s² here; a missing value becomes zero, so
        // every ordinate is zero.
        var G = s.Ag.GetValueOrDefault() * Spectrum.G;
        if (s.IsP100)
        {
            var tc = s.Tc;
            // For P100-1 TB is one fifth of TC and TD steps from 3 to 2 once TC reaches 1.6 s;
            // with TC = 0.7 this gives TB = 0.14 and TD = 3.
            return new Spectrum(s.Code, G, 1, 0.2 * tc, tc,
                tc >= 1.6 - 1e-9 ? 2 : 3, s.Q, s.Gamma);
        }
        // Throws when the spectrum type and ground pair is not one of the ten table keys.
        var (S, tb, tC, td) = EnTable[(s.SpectrumType, s.Ground)];
        // The importance factor goes into Ag here, so Factor stays 1 and Design equals Sd.
        return new Spectrum(s.Code, G * s.Gamma, S, tb, tC, td, s.Q, 1);
    }

    /// <summary>
    /// P100-1/2013 amplification factor β(T): rising to Beta0 at TB, Beta0
    /// on the plateau up to TC, then falling as 1/T and past TD as 1/T².
    /// </summary>
    public double Beta(double t) =>
        t <= TB ? 1 + (Beta0 - 1) * t / TB
        : t <= TC ? Beta0
        : t <= TD ? Beta0 * TC / t
        : Beta0 * TC * TD / (t * t);

    /// <summary>
    /// EN 1998-1-1 3.2.2.2: the elastic response spectrum
    /// S(T) = a_g·S·(...), with the descending limb past TD. For P100-1 this
    /// is Se(T) = a_g·β(T).
    /// </summary>
    public double Se(double t) =>
        IsP100
            ? Ag * Beta(t)
            : Ag * S * (t <= TB ? 1 + t / TB * 1.5
                : t <= TC ? 2.5
                : t <= TD ? 2.5 * TC / t
                : 2.5 * TC * TD / (t * t));

    /// <summary>
    /// Sd(T), EN 1998-1-1 3.2.2.5 and P100-1: the elastic ordinate over q,
    /// floored at Lower·Ag past TB for P100-1 and past TC for EN. Not
    /// multiplied by <see cref="Factor"/>; see <see cref="Design"/>.
    /// </summary>
    public double Sd(double t)
    {
        if (IsP100)
        {
            // At T = 0 this is Ag and at TB it reaches Ag·Beta0/Q, joining the plateau.
            return t <= TB
                ? Ag * (1 + (Beta0 / Q - 1) * t / TB)
                : Math.Max(Ag * Beta(t) / Q, Lower * Ag);
        }
        // Starts at 2/3 of Ag·S and rises to 2.5/Q of it at TB; no floor applies on this branch or
        // the plateau.
        if (t <= TB) return Ag * S * (2.0 / 3 + t / TB * (2.5 / Q - 2.0 / 3));
        if (t <= TC) return Ag * S * 2.5 / Q;
        if (t <= TD) return Math.Max(Ag * S * 2.5 / Q * TC / t, Lower * Ag);
        return Math.Max(Ag * S * 2.5 / Q * TC * TD / (t * t), Lower * Ag);
    }

    /// <summary>
    /// The design response at T: Sd times <see cref="Factor"/>, the
    /// importance factor for P100-1 and 1 for EN, where Ag already carries it.
    /// </summary>
    public double Design(double t) => Factor * Sd(t);

    /// <summary>
    /// Modal correlation coefficient for CQC.
    /// </summary>
    public static double Rho(double wi, double wj, double xi)
    {
        // With wj = wi the ratio is 1 and ρ = 8ξ²·2 / (4ξ²·4) = 1 for any nonzero damping.
        var r = wj / wi;
        return 8 * xi * xi * (1 + r) * Math.Pow(r, 1.5)
             / ((1 - r * r) * (1 - r * r) + 4 * xi * xi * r * (1 + r) * (1 + r));
    }

    /// <summary>
    /// √(Σi Σj ρij·Ei·Ej) over the given modes, a negative sum taken as zero.
    /// </summary>
    public static double Cqc(IReadOnlyList<double> values, IReadOnlyList<double> omegas, double xi)
    {
        // Both orderings of each pair are summed, so off-diagonal terms count twice; the diagonal
        // gives Σ Ei².
        double sum = 0;
        for (var a = 0; a < values.Count; a++)
            for (var b = 0; b < values.Count; b++)
                sum += Rho(omegas[a], omegas[b], xi) * values[a] * values[b];
        // Rounding or a nonzero ρ with mixed signs can push the sum below zero, which would give
        // NaN.
        return Math.Sqrt(Math.Max(sum, 0));
    }
}
