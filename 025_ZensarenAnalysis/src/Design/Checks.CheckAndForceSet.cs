namespace Zensaren.Analysis.Design;

using System.Text.Json.Nodes;

/// <summary>
/// A single engineering check on a single member. <see cref="Utilisation"/> = S<sub>d</sub> / R<sub>d</sub>
/// is the only number the pass/fail rule reads, so every check shares one criterion.
/// </summary>
public sealed record Check(
    /// <summary>Stable machine key; <see cref="Checks.Worst{T}"/> unites checks by it.</summary>
    string Key,
    /// <summary>Display name of the check.</summary>
    string Name,
    /// <summary>The clause the check cites.</summary>
    string Clause,
    /// <summary>U = S<sub>d</sub>/R<sub>d</sub>; the check is ok when U ≤ 1.</summary>
    double Utilisation,
    /// <summary>The quantities used, each with its unit.</summary>
    IReadOnlyList<Shown> Values,
    string? Note = null,
    /// <summary>False when the check could not run; such a check is never ok.</summary>
    bool Done = true)
{
    /// <summary>The load combination the check was read under. Stamped by <see cref="Checks.Worst{T}"/>,
    /// not inside the per-set check.</summary>
    public string? Combination { get; init; }
    public string? CombinationName { get; init; }
    public double X { get; init; }

    /// <summary>The check as JSON. A non-finite utilisation is reported as 999, never as 0.</summary>
    public JsonObject ToJson() => new()
    {
        ["key"] = Key,
        ["name"] = Name,
        ["clause"] = Clause,
        ["utilisation"] = double.IsFinite(Utilisation) ? Math.Round(Utilisation, 4) : 999.0,
        ["ok"] = Done && Utilisation <= 1.0 + 1e-9,
        ["done"] = Done,
        ["combination"] = Combination,
        ["combinationName"] = CombinationName,
        ["x"] = R(X),
        ["values"] = new JsonArray(Values.Select(v => (JsonNode)new JsonObject
        {
            ["name"] = v.Name,
            ["value"] = R(v.Value),
            ["unit"] = v.Unit,
        }).ToArray()),
        ["note"] = Note,
    };

    /// <summary>
    /// Non-finite side quantities and positions are written as 0, unlike the utilisation, which
    /// becomes 999.
    /// </summary>
    private static double R(double v) => double.IsFinite(v) ? Math.Round(v, 4) : 0;
}

/// <summary>
/// The internal forces along one member under one load set, sampled at stations from 0 to
/// <see cref="L"/>.
/// </summary>
public sealed record ForceSet(string Key, string Name, IReadOnlyList<Zensaren.Analysis.Solver.Section> Sections, double L)
{
    public string Duration { get; init; } = "medium";
    public bool Seismic { get; init; }

    /// <summary>Internal force at a point along the member, by linear interpolation between the stations.</summary>
    public Zensaren.Analysis.Solver.Section At(double x)
    {
        var ss = Sections;
        // Points before the first station or past the last take the end value, not an
        // extrapolation. Sections must be sorted by X and non-empty.
        if (x <= ss[0].X) return ss[0];
        for (int i = 1; i < ss.Count; i++)
            if (x <= ss[i].X)
            {
                // The 1e-12 floor keeps coincident stations from dividing by zero; with two
                // stations at the same x, t becomes huge only if x lies between them, which the <=
                // test prevents.
                double t = (x - ss[i - 1].X) / Math.Max(1e-12, ss[i].X - ss[i - 1].X);
                var a = ss[i - 1]; var b = ss[i];
                return new Zensaren.Analysis.Solver.Section(x,
                    a.N + (b.N - a.N) * t, a.Vy + (b.Vy - a.Vy) * t, a.Vz + (b.Vz - a.Vz) * t,
                    a.T + (b.T - a.T) * t, a.My + (b.My - a.My) * t, a.Mz + (b.Mz - a.Mz) * t);
            }
        return ss[^1];
    }

    /// <summary>|N<sub>c,Ed</sub>|, the compression; 0 when in tension.</summary>
    public double Compression => Math.Max(0, -Sections.Min(s => s.N));
    /// <summary>N<sub>Ed,t</sub>, the tension; 0 when in compression.</summary>
    public double Tension => Math.Max(0, Sections.Max(s => s.N));
    /// <summary>max |q| along the member.</summary>
    public double MaxAbs(int q) => Sections.Max(s => Math.Abs(s[q]));
}

/// <summary>
/// The shape of a moment diagram along a member, sampled at 21 stations (0…L): the end moments, the
/// moment where the diagram departs furthest from the chord between them, whether it is linear,
/// and whether the quarter-span departure is close to the mid-span one.
/// </summary>
public sealed record MomentShape(double Ma, double Mb, double Ms, bool Linear, bool Uniform, double Max)
{
    /// <summary>The end-moment ratio: the smaller end over the larger, sign kept; 1 when both ends
    /// are zero.</summary>
    public double Psi => Math.Abs(Ma) >= Math.Abs(Mb) ? (Math.Abs(Ma) < 1e-12 ? 1 : Mb / Ma) : Ma / Mb;

    /// <summary>Larger |end moment|.</summary>
    public double EndMax => Math.Max(Math.Abs(Ma), Math.Abs(Mb));
    /// <summary>A non-linear diagram whose end moments are small against its span moment.</summary>
    public bool SimpleSpan => !Linear && EndMax <= 0.05 * Math.Abs(Ms);

    /// <summary>Read the 21 stations of one set and one component: the end moments, whether the
    /// diagram is a straight line between them, and its maximum.</summary>
    public static MomentShape Of(ForceSet f, int q)
    {
        const int n = 21;
        double L = f.L;
        var xs = Enumerable.Range(0, n).Select(i => L * i / (n - 1)).ToArray();
        var ms = xs.Select(x => f.At(x)[q]).ToArray();

        double ma = ms[0], mb = ms[^1], s = ms.Max(v => Math.Abs(v));
        // The chord is the straight line from Ma to Mb; L must be non-zero or x / L is not finite.
        var dev = xs.Select((x, i) => ms[i] - (ma + (mb - ma) * x / L)).ToArray();
        double dmax = dev.Max(v => Math.Abs(v));
        // Linear when no station departs from the chord by more than 0.1% of the largest |moment|;
        // the 1e-9 keeps an all-zero diagram linear.
        bool lin = dmax <= 1e-3 * s + 1e-9;
        // The index of the largest departure; IndexOf matches exactly because dmax was taken from
        // the same absolute values. The first station wins on ties.
        int imax = Array.IndexOf(dev.Select(v => Math.Abs(v)).ToArray(), dmax);
        // A linear diagram has no span moment apart from its ends, so Ms is 0.
        double ms0 = lin ? 0 : ms[imax];
        double q1 = Math.Abs(dev[n / 4]), h = Math.Abs(dev[n / 2]);
        // With 21 stations, index 5 is the quarter point and index 10 the mid-span. A parabola
        // departs 0.75 as far at the quarter as at mid-span, a mid-span point load 0.5, so 0.625
        // separates them.
        bool uni = h > 1e-12 && q1 / h > 0.625;
        return new MomentShape(ma, mb, ms0, lin, uni, s);
    }
}

/// <summary>Shared helpers: number formatting, table interpolation, the buckling reduction factor
/// and the worst-case union across force sets.</summary>
public static class Checks
{
    /// <summary>
    /// Invariant culture keeps the decimal point a dot whatever the machine's locale.
    /// </summary>
    public static string F(double v, string fmt = "0.###") => v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Linear interpolation in a table, clamped at the end points.</summary>
    public static double Interp(IReadOnlyList<(double X, double Y)> t, double x)
    {
        // The table must be sorted by X; equal neighbouring X never divide because the earlier row
        // already matched.
        if (x <= t[0].X) return t[0].Y;
        for (int i = 1; i < t.Count; i++)
            if (x <= t[i].X) return t[i - 1].Y + (t[i].Y - t[i - 1].Y) * (x - t[i - 1].X) / (t[i].X - t[i - 1].X);
        return t[^1].Y;
    }

    /// <summary>The reduction factor χ = 1/(Φ+√(Φ²−β·λ̄²)) with Φ = 0.5·(1+α·(λ̄−λ̄0)+β·λ̄²),
    /// capped at 1.</summary>
    public static double Chi(double lambda, double alpha, double lambda0 = 0.2, double beta = 1)
    {
        double psi = 0.5 * (1 + alpha * (lambda - lambda0) + beta * lambda * lambda);
        // The discriminant is floored at 0 so rounding never feeds a negative number to Sqrt. With
        // λ̄ = 1, α = 0.49: Φ = 0.5·(1+0.392+1) = 1.196, χ = 1/(1.196+√(1.430−1)) ≈ 0.597.
        double chi = 1 / (psi + Math.Sqrt(Math.Max(0, psi * psi - beta * lambda * lambda)));
        // Small slenderness can give χ above 1, so it is capped.
        return Math.Min(1, chi);
    }

    /// <summary>Worst-case union per check across force sets: keep, for each check, the set that
    /// produces the greatest utilisation — never the mean.</summary>
    public static List<Check> Worst(IEnumerable<ForceSet> sets, Func<ForceSet, IEnumerable<Check>> each)
        => Worst(sets, s => s.Key, s => s.Name, each);

    /// <summary>The same union, for check sets that aren't a ForceSet. The stamped key/name are the
    /// set's, so each check shows which set decided it. Checks keep the order in which their keys
    /// first appeared.</summary>
    public static List<Check> Worst<T>(IEnumerable<T> sets, Func<T, string> key, Func<T, string> name,
        Func<T, IEnumerable<Check>> each)
    {
        var best = new Dictionary<string, Check>();
        var order = new List<string>();
        foreach (var s in sets)
        {
            foreach (var c in each(s))
            {
                // The stamp is applied to a copy, so the check returned by each stays untouched.
                var tag = c with { Combination = key(s), CombinationName = name(s) };
                // A new key keeps its first set and its place in the output order; later sets
                // replace it only when strictly greater, so on a tie the earlier set is kept.
                if (!best.TryGetValue(c.Key, out var cur)) { best[c.Key] = tag; order.Add(c.Key); }
                else if (c.Utilisation > cur.Utilisation) best[c.Key] = tag;
            }
        }
        return order.Select(k => best[k]).ToList();
    }
}
