/*
 * Holds a system's default settings for its runs: size, the plane they are drawn on with floor,
 * ceiling and wall elevations, slope, pairing, separation, material, insulation and bend radius.
 * For gives each service its starting values, and an unknown service gets a generic floor-level
 * set; only the gas service gets a Gas and Pressure. With lays a JSON object's fields over these
 * defaults, and ToJson writes every field back out under the same keys. ElevationOf treats any
 * plane other than ceiling or wall as floor.
 */
using Zensaren.Model;
using System.Text.Json.Nodes;

namespace Zensaren.Mep;

/// <summary>A system's defaults for its runs.</summary>
public sealed record SystemDefaults(
    double Size, string Plane, double FloorElevation, double CeilingElevation, double WallElevation,
    double Slope, bool Pair, double Separation, string? Material, double Insulation, double BendRadius)
{
    /// <summary>The gas carried, for a gas system only.</summary>
    public string? Gas { get; init; }

    /// <summary>The pressure class, for a gas system only.</summary>
    public string? Pressure { get; init; }

    /// <summary>The elevation of the given plane, or of the system's own plane where none is given.</summary>
    public double ElevationOf(string? plane) => (plane ?? Plane) switch
    {
        "ceiling" => CeilingElevation,
        "wall" => WallElevation,
        _ => FloorElevation,
    };

    /// <summary>The defaults of a service — a service with none of its own still draws a run.</summary>
    public static SystemDefaults For(string service) => service switch
    {
        Services.Heating => new(0.020, "floor", 0.20, 2.40, 1.10, 0d, true, 0.100, "pex-al-pex", 0.020, 1.5),
        Services.ColdWater => new(0.020, "floor", 0.20, 2.40, 1.10, 0d, false, 0.080, "pex-al-pex", 0.010, 1.5),
        Services.HotWater => new(0.020, "floor", 0.20, 2.40, 1.10, 0d, false, 0.080, "pex-al-pex", 0.020, 1.5),
        Services.Drainage => new(0.110, "floor", 0.10, 2.30, 0.50, 0.020, false, 0d, "pvc", 0d, 1.5),
        Services.SupplyAir or Services.ExtractAir => new(0.125, "ceiling", 0.20, 2.50, 2.20, 0d, false, 0d, "galvanised", 0.030, 1.5),
        Services.Electrical => new(0.016, "ceiling", 0.05, 2.60, 1.10, 0d, false, 0d, "cable", 0d, 3d),
        Services.Gas => new(0.022, "wall", 0.20, 2.40, 2.10, 0d, false, 0d, "steel", 0d, 1.5) { Gas = "natural", Pressure = "low" },
        Services.FuelOil => new(0.012, "floor", 0.20, 2.40, 1.10, 0d, false, 0.050, "copper", 0d, 3d),
        Services.FireAlarm => new(0.016, "ceiling", 0.05, 2.60, 1.40, 0d, false, 0d, "fire-cable", 0d, 3d),
        Services.FireWater => new(0.050, "ceiling", 0.20, 2.50, 1.50, 0d, false, 0d, "galvanised-pipe", 0d, 1.5),
        _ => new(0.020, "floor", 0.20, 2.40, 1.10, 0d, false, 0.100, null, 0d, 1.5),
    };

    /// <summary>
    /// Writes every key, including Material, Gas and Pressure when they are null, so With can read
    /// the result back and get the same values, a null material included.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["size"] = Size, ["plane"] = Plane, ["floorElevation"] = FloorElevation,
        ["ceilingElevation"] = CeilingElevation, ["wallElevation"] = WallElevation, ["slope"] = Slope,
        ["pair"] = Pair, ["separation"] = Separation, ["material"] = Material, ["insulation"] = Insulation,
        ["bendRadius"] = BendRadius, ["gas"] = Gas, ["pressure"] = Pressure,
    };

    /// <summary>These defaults with <paramref name="n"/>'s fields in their stead, a value it leaves in place where it names none.</summary>
    public SystemDefaults With(JsonNode? n)
    {
        // A null node, or any node that is not an object, leaves these defaults unchanged.
        if (n is not JsonObject o) return this;
        // A key that is missing or gives no number keeps the current value d.
        double number(string k, double d) => Json.Number(o[k]) ?? d;
        // Only a JSON string counts, so a number or a bool under the key falls back to d.
        string? text(string k, string? d) => o[k] is JsonValue { } v && v.TryGetValue<string>(out var s) ? s : d;
        // Text outside the options keeps d; for example, "gas": "propane" keeps the current gas,
        // since Gases holds only natural and lpg.
        string? oneOf(string k, string? d, params string[] options) { var s = text(k, null); return s is not null && options.Contains(s) ? s : d; }

        // A plane name other than floor, ceiling or wall keeps the current Plane.
        var plane = o["plane"] is JsonValue { } pv && pv.TryGetValue<string>(out var pl)
            && pl is "floor" or "ceiling" or "wall" ? pl : Plane;

        // Unlike the number fields, a material key that holds null or a non-string clears Material
        // to null, because its presence alone decides.
        var next = this with
        {
            Size = number("size", Size),
            Plane = plane,
            FloorElevation = number("floorElevation", FloorElevation),
            CeilingElevation = number("ceilingElevation", CeilingElevation),
            WallElevation = number("wallElevation", WallElevation),
            Slope = number("slope", Slope),
            Pair = o["pair"] is JsonValue { } pv2 && pv2.TryGetValue<bool>(out var pair) ? pair : Pair,
            Separation = number("separation", Separation),
            Material = o.ContainsKey("material") ? text("material", null) : Material,
            Insulation = number("insulation", Insulation),
            BendRadius = number("bendRadius", BendRadius),
        };

        // Gas and Pressure change only where they are already set, so a heating system given
        // "gas": "lpg" keeps Gas null.
        return next with { Gas = Gas is null ? null : oneOf("gas", Gas, Services.Gases), Pressure = Pressure is null ? null : oneOf("pressure", Pressure, Services.Pressures) };
    }
}
