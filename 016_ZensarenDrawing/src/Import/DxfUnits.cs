using System;

namespace Zensaren.Drawing.Import;

/// <summary>Metres per drawing unit, by $INSUNITS.</summary>
public static class DxfUnits
{
    /// <summary>
    /// Codes 0, negatives and anything above 17 return null, so the caller falls back to guessing.
    /// Example: 250 units under code 4 is 0.25 m.
    /// </summary>
    public static double? Factor(int insunits)
    {
        switch (insunits)
        {
            case 1: return 0.0254;   // inches
            case 2: return 0.3048;   // feet
            case 3: return 1609.344; // miles
            case 4: return 0.001;    // millimetres
            case 5: return 0.01;     // centimetres
            case 6: return 1.0;      // metres
            case 7: return 1000.0;   // kilometres
            case 8: return 2.54e-08; // microinches
            case 9: return 2.54e-05; // mils
            case 10: return 0.9144;  // yards
            case 11: return 1e-10;   // angstroms
            case 12: return 1e-9;    // nanometres
            case 13: return 1e-6;    // microns
            case 14: return 0.1;     // decimetres
            case 15: return 10.0;    // decametres
            case 16: return 100.0;   // hectometres
            case 17: return 1e9;     // gigametres
        }
        return null; // unitless or unknown: the caller guesses
    }

    /// <summary>Metres for a unit named the way authors write it
    /// (`m', `mm', `inch', …); null for anything not a length.</summary>
    public static double? Factor(string name) => name?.Trim().ToLowerInvariant() switch
    {
        "mm" or "millimetre" or "millimeter" => 0.001,
        "cm" => 0.01,
        "dm" => 0.1,
        "m" or "metre" or "meter" => 1.0,
        "in" or "inch" or "inches" => 0.0254,
        "ft" or "foot" or "feet" => 0.3048,
        "yd" => 0.9144,
        _ => null
    };

    /// <summary>
    /// Only exact double matches get a short name, so a factor built by arithmetic that differs in
    /// the last bit falls through. For example, 0.0005 prints as "0.0005 m/unit".
    /// </summary>
    public static string Name(double factor) => factor switch
    {
        0.001 => "mm",
        0.01 => "cm",
        0.1 => "dm",
        1 => "m",
        0.0254 => "in",
        0.3048 => "ft",
        0.9144 => "yd",
        _ => factor.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + " m/unit"
    };

    /// <summary>Last resort when the file declares nothing: an extent over
    /// 2000 means millimetres, over 300 centimetres, else metres.</summary>
    public static double Guess(double extent) => extent > 2000 ? 0.001 : extent > 300 ? 0.01 : 1.0;
}
