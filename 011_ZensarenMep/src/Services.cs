namespace Zensaren.Mep;

/// <summary>The services a system carries.</summary>
public static class Services
{
    /// <summary>
    /// These strings are the keys stored for a system's service. Renaming one breaks matching in
    /// every switch below.
    /// </summary>
    public const string Heating = "heating";
    public const string ColdWater = "coldWater";
    public const string HotWater = "hotWater";
    public const string Drainage = "drainage";
    public const string SupplyAir = "supplyAir";
    public const string ExtractAir = "extractAir";
    public const string Electrical = "electrical";
    public const string Gas = "gas";
    public const string FuelOil = "fuelOil";
    public const string FireAlarm = "fireAlarm";
    public const string FireWater = "fireWater";

    /// <summary>The segment class a run of a system is built as.</summary>
    public static string RunClass(string service) => service switch
    {
        SupplyAir or ExtractAir => "IfcDuctSegment",
        Electrical or FireAlarm => "IfcCableSegment",
        _ => "IfcPipeSegment",
    };

    /// <summary>Carries air, in ducts.</summary>
    public static bool IsAir(string service)
        => service is SupplyAir or ExtractAir;

    /// <summary>Supplies the building with fuel, and so is sleeved where it crosses a wall.</summary>
    public static bool IsFuel(string service)
        => service is Gas or FuelOil;

    /// <summary>Serves the building's fire protection.</summary>
    public static bool IsFire(string service)
        => service is FireAlarm or FireWater;

    /// <summary>Carries current, in cables.</summary>
    public static bool IsCable(string service)
        => service is Electrical or FireAlarm;

    /// <summary>A service's readable name; an unknown service reads as itself.</summary>
    public static string Label(string service) => service switch
    {
        Heating => "Heating",
        ColdWater => "Cold water",
        HotWater => "Hot water",
        Drainage => "Drainage",
        SupplyAir => "Supply air",
        ExtractAir => "Extract air",
        Electrical => "Electrical",
        Gas => "Gas",
        FuelOil => "Fuel oil",
        FireAlarm => "Fire detection and alarm",
        FireWater => "Fire hydrants",
        _ => service,
    };

    /// <summary>Every service.</summary>
    public static readonly string[] All =
    [
        Heating, ColdWater, HotWater, Drainage, SupplyAir, ExtractAir, Electrical, Gas, FuelOil, FireAlarm, FireWater,
    ];

    /// <summary>The gases a gas system can carry.</summary>
    public static readonly string[] Gases = ["natural", "lpg"];

    /// <summary>The pressure classes a gas system can take.</summary>
    public static readonly string[] Pressures = ["low", "medium"];
}
