namespace Zensaren.Transport;

/// <summary>Limits ruled by EN 81 — the European lift standard (EN 81-20, EN 81-70, EN 81-41).</summary>
public static class En81
{
    /// <summary>Rated load in kg against maximum floor area in m² (EN 81-20). Extrapolation uses
    /// 0.16 m² per 100 kg (the last segment of the table).</summary>
    public static readonly (double Load, double Area)[] MaxArea =
    [
        (100, 0.37), (180, 0.58), (225, 0.70), (300, 0.90), (375, 1.10),
        (400, 1.17), (450, 1.30), (525, 1.45), (600, 1.60), (630, 1.66),
        (675, 1.75), (750, 1.90), (800, 2.00), (825, 2.05), (900, 2.20),
        (975, 2.35), (1000, 2.40), (1050, 2.50), (1125, 2.65), (1200, 2.80),
        (1250, 2.90), (1275, 2.95), (1350, 3.10), (1425, 3.25), (1500, 3.40),
        (1600, 3.56), (2000, 4.20), (2500, 5.00),
    ];

    /// <summary>Minimum car area for a number of persons, m² (EN 81-20): 0 to 20 persons here,
    /// more by 0.115 m² a person above 20.</summary>
    public static readonly double[] MinAreaForPersons =
    [
        0, 0.28, 0.49, 0.6, 0.79, 0.98, 1.17, 1.31, 1.45, 1.59,
        1.73, 1.87, 2.01, 2.15, 2.29, 2.43, 2.57, 2.71, 2.85, 2.99, 3.13,
    ];

    /// <summary>EN 81-70 accessible cars: car width × depth at least, door width at least, m.</summary>
    public static readonly Dictionary<string, (double Width, double Depth, double Door, double Load, string Note)> Accessible = new()
    {
        ["type1"] = (1.0, 1.25, 0.80, 450, "Type 1: one wheelchair user"),
        ["type2"] = (1.10, 1.40, 0.80, 630, "Type 2: a wheelchair user and a companion"),
        ["type3"] = (2.00, 1.40, 0.90, 1275, "Type 3: a wheelchair user and companions, room to turn"),
    };

    /// <summary>The largest rated load for <paramref name="area"/>. Extrapolation uses
    /// 0.16 m² per 100 kg (the last segment of <see cref="MaxArea"/>), on whole 5 kg.</summary>
    public static double LoadForArea(double area)
    {
        if (area <= MaxArea[0].Area) return MaxArea[0].Load;
        // Past the last row the load grows 100 kg per 0.16 m² and is rounded up to a whole 5 kg;
        // 5.32 m² gives 2500 + 0.32 / 0.16 × 100 = 2700 kg.
        if (area > MaxArea[^1].Area) return Math.Ceiling((MaxArea[^1].Load + (area - MaxArea[^1].Area) / 0.16 * 100) / 5d) * 5d;
        for (int i = 1; i < MaxArea.Length; i++)
        {
            // The 1e-9 tolerance lets an area that equals a table row after floating-point error
            // still fall in that row's segment.
            if (area <= MaxArea[i].Area + 1e-9)
            {
                var (l0, a0) = MaxArea[i - 1]; var (l1, a1) = MaxArea[i];
                // Linear interpolation between neighbouring rows, rounded up to 5 kg: 1.20 m² lies
                // between (400, 1.17) and (450, 1.30), giving 411.5, so 415 kg.
                return Math.Ceiling((l0 + (l1 - l0) * (area - a0) / (a1 - a0)) / 5d) * 5d;
            }
        }
        // Reached only if no segment matched; the checks above make it a fallback.
        return MaxArea[^1].Load;
    }

    /// <summary>Maximum floor area for a rated load in kg. Extrapolation uses 0.16 m² per 100 kg
    /// (the last segment of <see cref="MaxArea"/>).</summary>
    public static double AreaForLoad(double load)
    {
        // Below the first row the area scales in proportion to the load through zero, so 50 kg
        // gives 0.185 m².
        if (load <= MaxArea[0].Load) return MaxArea[0].Area * load / MaxArea[0].Load;
        // Above 2500 kg the area grows 0.16 m² a 100 kg: 2700 kg gives 5.32 m².
        if (load > MaxArea[^1].Load) return MaxArea[^1].Area + (load - MaxArea[^1].Load) / 100 * 0.16;
        for (int i = 1; i < MaxArea.Length; i++)
        {
            if (load <= MaxArea[i].Load)
            {
                var (l0, a0) = MaxArea[i - 1]; var (l1, a1) = MaxArea[i];
                // Interpolates between the rows around the load; 500 kg gives 1.30 + 0.15 × 50 /
                // 75 = 1.40 m².
                return a0 + (a1 - a0) * (load - l0) / (l1 - l0);
            }
        }
        return MaxArea[^1].Area;
    }

    /// <summary>Minimum area for a number of persons, m²; <see cref="MinAreaForPersons"/>
    /// for 0..20 and +0.115 m² a person above.</summary>
    public static double AreaForPersons(int persons) =>
        persons <= 0 ? 0 : persons < MinAreaForPersons.Length ? MinAreaForPersons[persons] : MinAreaForPersons[^1] + (persons - 20) * 0.115;

    /// <summary>The persons a car can carry under EN 81-20 — as many as its rated load in kg
    /// allows (75 kg a person, whole persons) and its area is for. <paramref name="load"/>
    /// and <paramref name="area"/> are the car's values, kg and m².</summary>
    public static int Persons(double load, double area)
    {
        // Whole persons at 75 kg each; the 1e-9 keeps 630 / 75 from dropping a person to rounding,
        // giving 8.
        int byLoad = (int)Math.Floor(load / 75d + 1e-9);
        int byArea = 0;
        while (byArea < 400 && AreaForPersons(byArea + 1) <= area + 1e-9) byArea++;
        // The smaller of the two limits applies, and the result is never negative for a negative
        // load.
        return Math.Max(0, Math.Min(byLoad, byArea));
    }
}
