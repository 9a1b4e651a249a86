namespace Zensaren.Steel.Sdnf;

/// <summary>
/// Maps an SDNF unit name (millimetres, centimetres, metres, feet or inches) to its
/// factor in metres; unknown units give null.
/// </summary>
public static class SdnfUnits
{
    /// <summary>
    /// Input is trimmed, lower-cased and stripped of trailing dots, so " MM. " gives 0.001. A
    /// result of 1.0 means metres; null means the name is not recognised.
    /// </summary>
    public static double? Metres(string unit) =>
        unit.Trim().ToLowerInvariant().TrimEnd('.') switch
        {
            "millimeters" or "millimetres" or "millimeter" or "millimetre" or "mm" => 0.001,
            "centimeters" or "centimetres" or "centimeter" or "centimetre" or "cm" => 0.01,
            "meters" or "metres" or "meter" or "metre" or "m" => 1.0,
            "ft" or "feet" or "foot" => 0.3048,
            "in" or "inches" or "inch" => 0.0254,
            _ => null,
        };
}
