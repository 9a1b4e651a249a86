namespace Zensaren.Architecture.Stairs;

/// <summary>The rule envelope for a stair: riser, tread and step ranges, width, flight length,
/// headroom and slope. A rule set is a region, not a line.</summary>
public sealed record StairRules(
    string Set,
    double RiserMin, double RiserMax, double RiserTarget,
    double TreadMin, double TreadMax, double TreadTarget,
    double StepMin, double StepMax,
    double MinWidth, int MaxRisers, double Headroom, double MaxSlope,
    int MinRisers = 3,
    bool AimTread = false)
{
    // Aims the target tread while 2h + t stays inside [StepMin, StepMax]; otherwise the tread
    // centres the step formula between StepMin and StepMax.
    public double TreadFor(double h) =>
        AimTread && 2 * h + TreadTarget >= StepMin - 1e-9 && 2 * h + TreadTarget <= StepMax + 1e-9
            ? TreadTarget : (StepMin + StepMax) / 2 - 2 * h;

    /// <summary>
    /// With the target tread, risers from 0.150 to 0.180 all keep the step in range: a 0.170 riser
    /// gives 2 × 0.17 + 0.28 = 0.62, so the tread stays 0.280.
    /// </summary>
    public static readonly StairRules Residential = new("residential",
        0.150, 0.180, 0.170, 0.260, 0.320, 0.280, 0.60, 0.64,
        0.90, MaxRisers: 18, Headroom: 2.0, MaxSlope: 0.08, AimTread: true);

    public static readonly StairRules Public = new("public",
        0.130, 0.160, 0.160, 0.280, 0.340, 0.300, 0.60, 0.64,
        1.20, MaxRisers: 16, Headroom: 2.1, MaxSlope: 0.06, AimTread: true);

    /// <summary>
    /// MinRisers is 1, so a single step is allowed. A 0.150 riser gives a step of 0.65, inside the
    /// 0.60–0.70 range, so the tread stays 0.350.
    /// </summary>
    public static readonly StairRules Entrance = new("entrance",
        0.120, 0.170, 0.150, 0.300, 0.400, 0.350, 0.60, 0.70,
        1.20, MaxRisers: 10, Headroom: 2.1, MaxSlope: 0.06, MinRisers: 1, AimTread: true);

    /// <summary>
    /// Every riser, tread, step and flight limit is inherited from Public. MinWidth is already 1.20
    /// there, so only Set and the slope limit actually change.
    /// </summary>
    public static readonly StairRules Ramp = Public with { Set = "ramp", MinWidth = 1.20, MaxSlope = 0.08 };

    /// <summary>
    /// Matching is exact and case-sensitive. Any other name, including null, falls back to
    /// Residential rather than failing.
    /// </summary>
    public static StairRules Of(string set) => set switch
    {
        "public" => Public,
        "entrance" => Entrance,
        "ramp" => Ramp,
        _ => Residential,
    };
}
