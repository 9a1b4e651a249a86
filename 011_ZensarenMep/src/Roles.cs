using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>
/// The endpoints, sources and inline fittings an engineer places, each with
/// its IFC class, predefined type, size and named ports.
/// </summary>
public static class Roles
{
    /// <summary>
    /// Axis convention for port directions: z points up, +y is the back of an element, -y is its
    /// front, and x runs left to right. Each port's direction is one of these unit vectors.
    /// </summary>
    static readonly Vec3 Up = new(0, 0, 1), Down = new(0, 0, -1),
        Back = new(0, 1, 0), Front = new(0, -1, 0),
        Left = new(-1, 0, 0), Right = new(1, 0, 0);

    /// <summary>A supply/return pair side by side along x, <paramref name="gap"/> apart.</summary>
    static RolePort[] HeatingPair(double x, double y, double z, Vec3 dir, bool source, double gap = 0.05) => [
        new((source ? "supply" : "supply"), "heating", source ? Flow.Out : Flow.In,
            new Vec3(x - gap / 2, y, z), dir) { Pair = "return" },
        new("return", "heating", source ? Flow.In : Flow.Out,
            new Vec3(x + gap / 2, y, z), dir) { Pair = "supply" }
    ];

    /// <summary>
    /// The whole catalogue, in the order used wherever ids are listed. Ids must stay unique. Get
    /// returns the first match, so a later entry with a repeated id could never be looked up.
    /// </summary>
    public static readonly IReadOnlyList<Role> All = [
        new Role("boiler", "Boiler", "IfcBoiler", "WATER",
        new Vec3(0.45, 0.35, 0.75), 1.00, HeatingPair(0, -0.175, 0, Front, true),
            Effect: "boiler", NodeKind: "source", Rating: 24000, RatingUnit: "W"),

        new Role("manifold", "Manifold", "IfcPipeFitting", "JUNCTION",
        new Vec3(0.40, 0.10, 0.12), 0.40,
            [.. HeatingPair(-0.15, 0.05, 0.06, Back, false), .. HeatingPair(0.15, -0.05, 0.06, Front, true)],
            Effect: "manifold", NodeKind: "source"),

        new Role("radiator", "Radiator", "IfcSpaceHeater", "RADIATOR",
        new Vec3(1.0, 0.10, 0.6), 0.15, HeatingPair(0, -0.05, 0, Down, false),
            Effect: "radiator", NodeKind: "endpoint", Rating: 1200, RatingUnit: "W"),

        new Role("waterMeter", "Water meter", "IfcFlowMeter", "WATERMETER",
        new Vec3(0.20, 0.08, 0.08), 0.50, [
            new RolePort("in", "coldWater", Flow.In, new Vec3(-0.1, 0, 0.04), Left),
            new RolePort("out", "coldWater", Flow.Out, new Vec3(0.1, 0, 0.04), Right)],
            Effect: "meter", NodeKind: "inline"),

        new Role("valve", "Valve", "IfcValve", "ISOLATING",
        new Vec3(0.08, 0.06, 0.06), 0.5, [
            new RolePort("in", "*", Flow.In, new Vec3(-0.04, 0, 0.03), Left),
            new RolePort("out", "*", Flow.Out, new Vec3(0.04, 0, 0.03), Right)],
            Effect: "valve", NodeKind: "inline"),

        new Role("basin", "Wash basin", "IfcSanitaryTerminal", "WASHHANDBASIN",
        new Vec3(0.55, 0.45, 0.20), 0.8, [
            new RolePort("cold", "coldWater", Flow.In, new Vec3(-0.05, 0.15, 0), Down),
            new RolePort("hot", "hotWater", Flow.In, new Vec3(0.05, 0.15, 0), Down),
            new RolePort("waste", "drainage", Flow.Out, new Vec3(0, 0, 0), Down, 0.04)],
            Effect: "basin", NodeKind: "endpoint", Rating: 0.1, RatingUnit: "L/s"),

        new Role("sink", "Kitchen sink", "IfcSanitaryTerminal", "SINK",
        new Vec3(0.8, 0.5, 0.20), 0.85, [
            new RolePort("cold", "coldWater", Flow.In, new Vec3(-0.05, 0.2, 0), Down),
            new RolePort("hot", "hotWater", Flow.In, new Vec3(0.05, 0.2, 0), Down),
            new RolePort("waste", "drainage", Flow.Out, new Vec3(0, 0, 0), Down, 0.04)],
            Effect: "sink", NodeKind: "endpoint", Rating: 0.2, RatingUnit: "L/s"),

        new Role("shower", "Shower", "IfcSanitaryTerminal", "SHOWER",
        new Vec3(0.9, 0.9, 0.05), 0.0, [
            new RolePort("cold", "coldWater", Flow.In, new Vec3(-0.05, 0.4, 1.10), Back),
            new RolePort("hot", "hotWater", Flow.In, new Vec3(0.05, 0.4, 1.10), Back),
            new RolePort("waste", "drainage", Flow.Out, new Vec3(0, 0, 0), Down, 0.05)],
            Effect: "shower", NodeKind: "endpoint", Rating: 0.2, RatingUnit: "L/s"),

        new Role("bath", "Bath", "IfcSanitaryTerminal", "BATH",
        new Vec3(1.7, 0.75, 0.55), 0.0, [
            new RolePort("cold", "coldWater", Flow.In, new Vec3(-0.05, 0.3, 0.55), Up),
            new RolePort("hot", "hotWater", Flow.In, new Vec3(0.05, 0.3, 0.55), Up),
            new RolePort("waste", "drainage", Flow.Out, new Vec3(-0.6, 0, 0), Down, 0.05)],
            Effect: "bath", NodeKind: "endpoint", Rating: 0.3, RatingUnit: "L/s"),

        new Role("wc", "WC", "IfcSanitaryTerminal", "TOILETPAN",
        new Vec3(0.4, 0.65, 0.4), 0.0, [
            new RolePort("cold", "coldWater", Flow.In, new Vec3(0, 0.3, 0.4), Up),
            new RolePort("waste", "drainage", Flow.Out, new Vec3(0, 0.1, 0), Down, 0.11)],
            Effect: "wc", NodeKind: "endpoint", Rating: 0.1, RatingUnit: "L/s"),

        new Role("stack", "Stack", "IfcPipeSegment", "RIGIDSEGMENT",
        new Vec3(0.11, 0.11, 3.0), 0.0, [
            new RolePort("in", "drainage", Flow.In, new Vec3(0, -0.055, 0.5), Front, 0.11),
            new RolePort("out", "drainage", Flow.Out, new Vec3(0, 0, 0), Down, 0.11),
            new RolePort("vent", "drainage", Flow.Out, new Vec3(0, 0, 3), Up, 0.11)],
            Effect: "stack", NodeKind: "source"),

        new Role("cleanout", "Cleanout", "IfcPipeFitting", "USERDEFINED",
        new Vec3(0.15, 0.11, 0.11), 0.0, [
            new RolePort("in", "drainage", Flow.In, new Vec3(-0.075, 0, 0.055), Left),
            new RolePort("out", "drainage", Flow.Out, new Vec3(0.075, 0, 0.055), Right)],
            Effect: "cleanout", NodeKind: "inline"),

        new Role("panel", "Consumer unit", "IfcElectricDistributionBoard", "CONSUMERUNIT",
        new Vec3(0.35, 0.1, 0.3), 1.4, [
            new RolePort("in", "electrical", Flow.In, new Vec3(0, 0, 0.3), Up),
            new RolePort("out", "electrical", Flow.Out, new Vec3(0, 0, 0), Down)],
            Effect: "panel", NodeKind: "source"),

        new Role("outlet", "Outlet", "IfcOutlet", "POWEROUTLET",
        new Vec3(0.08, 0.04, 0.08), 0.3, [
            new RolePort("in", "electrical", Flow.In, new Vec3(0, 0, 0.08), Up)],
            Effect: "outlet", NodeKind: "endpoint", Rating: 100, RatingUnit: "W"),

        new Role("light", "Light", "IfcLightFixture", "POINTSOURCE",
        new Vec3(0.2, 0.2, 0.1), 2.4, [
            new RolePort("in", "electrical", Flow.In, new Vec3(0, 0, 0.1), Up)],
            Effect: "light", NodeKind: "endpoint", Rating: 10, RatingUnit: "W"),

        new Role("switch", "Switch", "IfcSwitchingDevice", "TOGGLESWITCH",
        new Vec3(0.08, 0.04, 0.08), 1.1, [
            new RolePort("in", "electrical", Flow.In, new Vec3(-0.02, 0, 0.08), Up),
            new RolePort("out", "electrical", Flow.Out, new Vec3(0.02, 0, 0.08), Up)],
            Effect: "switch", NodeKind: "inline"),

        new Role("fan", "Fan", "IfcFan", "TUBEAXIAL",
        new Vec3(0.30, 0.15, 0.15), 2.2, [
            new RolePort("in", "supplyAir", Flow.In, new Vec3(-0.15, 0, 0.075), Left, 0.125),
            new RolePort("out", "supplyAir", Flow.Out, new Vec3(0.15, 0, 0.075), Right, 0.125)],
            Effect: "fan", NodeKind: "source", Rating: 120, RatingUnit: "L/s"),

        new Role("diffuser", "Diffuser", "IfcAirTerminal", "DIFFUSER",
        new Vec3(0.30, 0.30, 0.05), 2.4, [
            new RolePort("in", "supplyAir", Flow.In, new Vec3(0, 0, 0.05), Up, 0.125)],
            Effect: "diffuser", NodeKind: "endpoint", Rating: 30, RatingUnit: "L/s"),

        new Role("grille", "Extract grille", "IfcAirTerminal", "GRILLE",
        new Vec3(0.30, 0.15, 0.05), 2.4, [
            new RolePort("out", "extractAir", Flow.Out, new Vec3(0, 0, 0.05), Up, 0.125)],
            Effect: "grille", NodeKind: "endpoint", Rating: 30, RatingUnit: "L/s"),

        new Role("meterBox", "Meter box", "IfcDistributionChamberElement", "METERCHAMBER",
        new Vec3(0.60, 0.25, 0.60), 0.5, [
            new RolePort("in", "gas", Flow.In, new Vec3(-0.15, 0, 0), Down),
            new RolePort("out", "gas", Flow.Out, new Vec3(0.15, 0.125, 0.45), Back)],
            Effect: "meterBox", NodeKind: "source"),

        new Role("regulator", "Gas regulator", "IfcValve", "PRESSUREREDUCING",
        new Vec3(0.16, 0.10, 0.14), 1.5, [
            new RolePort("in", "gas", Flow.In, new Vec3(-0.08, 0, 0.04), Left),
            new RolePort("out", "gas", Flow.Out, new Vec3(0.08, 0, 0.04), Right)],
            Effect: "regulator", NodeKind: "inline"),

        new Role("gasMeter", "Gas meter", "IfcFlowMeter", "GASMETER",
        new Vec3(0.25, 0.17, 0.30), 1.5, [
            new RolePort("in", "gas", Flow.In, new Vec3(-0.06, 0, 0.30), Up),
            new RolePort("out", "gas", Flow.Out, new Vec3(0.06, 0, 0.30), Up)],
            Effect: "gasMeter", NodeKind: "inline"),

        new Role("gasShutoff", "Main gas shut-off valve", "IfcValve", "GASCOCK",
        new Vec3(0.10, 0.06, 0.06), 1.5, [
            new RolePort("in", "gas", Flow.In, new Vec3(-0.05, 0, 0.03), Left),
            new RolePort("out", "gas", Flow.Out, new Vec3(0.05, 0, 0.03), Right)],
            Effect: "gasCock", NodeKind: "inline"),

        new Role("gasTap", "Appliance gas valve", "IfcValve", "GASTAP",
        new Vec3(0.07, 0.05, 0.05), 1.0, [
            new RolePort("in", "gas", Flow.In, new Vec3(-0.035, 0, 0.025), Left),
            new RolePort("out", "gas", Flow.Out, new Vec3(0.035, 0, 0.025), Right)],
            Effect: "gasCock", NodeKind: "inline"),

        new Role("flexConnector", "Flexible connector", "IfcPipeSegment", "FLEXIBLESEGMENT",
        new Vec3(0.5, 0.03, 0.03), 0.9, [
            new RolePort("in", "*", Flow.In, new Vec3(-0.25, 0, 0.015), Left),
            new RolePort("out", "*", Flow.Out, new Vec3(0.25, 0, 0.015), Right)],
            Effect: "flex", NodeKind: "inline"),

        new Role("gasBoiler", "Gas boiler", "IfcBoiler", "WATER",
        new Vec3(0.45, 0.35, 0.75), 1.00, [
            .. HeatingPair(0, -0.175, 0, Front, true),
            new RolePort("gas", "gas", Flow.In, new Vec3(0.12, -0.12, 0.0), Down)],
            Effect: "boiler", NodeKind: "source", Rating: 24000, RatingUnit: "W")
        { EndpointFor = "gas", Consumption = 2.8, Flue = "C" },

        new Role("cooker", "Gas cooker", "IfcBurner", "USERDEFINED",
        new Vec3(0.6, 0.6, 0.85), 0.0,
            [new RolePort("gas", "gas", Flow.In, new Vec3(0.2, 0.3, 0.5), Back)],
            Effect: "cooker", NodeKind: "endpoint", Rating: 7500, RatingUnit: "W")
        { Consumption = 0.8, ObjectType = "Gas cooker", Flue = "A" },

        new Role("waterHeater", "Gas water heater", "IfcBoiler", "WATER",
        new Vec3(0.35, 0.22, 0.6), 1.2, [
            new RolePort("gas", "gas", Flow.In, new Vec3(0.0, -0.05, 0), Down),
            new RolePort("cold", "coldWater", Flow.In, new Vec3(-0.08, -0.05, 0), Down),
            new RolePort("hot", "hotWater", Flow.Out, new Vec3(0.08, -0.05, 0), Down)],
            Effect: "waterHeater", NodeKind: "endpoint", Rating: 19000, RatingUnit: "W")
        { Consumption = 2.2, ObjectType = "Gas water heater", Flue = "B" },

        new Role("tappingTee", "Tapping tee", "IfcPipeFitting", "JUNCTION",
        new Vec3(0.14, 0.10, 0.10), 0.0, [
            new RolePort("in", "gas", Flow.In, new Vec3(-0.07, 0, 0), Left),
            new RolePort("out", "gas", Flow.Out, new Vec3(0.07, 0, 0), Right),
            new RolePort("branch", "gas", Flow.Out, new Vec3(0, 0, 0.12), Up)],
            Effect: "tappingTee", NodeKind: "inline"),

        new Role("oilTank", "Fuel oil tank", "IfcTank", "STORAGE",
        new Vec3(1.6, 0.7, 1.5), 0.0, [
            new RolePort("fill", "fuelOil", Flow.In, new Vec3(-0.6, 0.0, 1.5), Up) { Link = "fill" },
            new RolePort("vent", "fuelOil", Flow.Out, new Vec3(-0.4, 0.0, 1.5), Up) { Link = "vent" },
            new RolePort("supply", "fuelOil", Flow.Out, new Vec3(0.4, 0.0, 1.5), Up),
            new RolePort("return", "fuelOil", Flow.In, new Vec3(0.6, 0.0, 1.5), Up) { Link = "return" }],
            Effect: "oilTank", NodeKind: "source"),

        new Role("fillPoint", "Fill point", "IfcPipeFitting", "ENTRY",
        new Vec3(0.12, 0.12, 0.12), 0.6,
            [new RolePort("out", "fuelOil", Flow.Out, new Vec3(0, 0, 0), Down) { Link = "fill" }],
            Effect: "fillPoint", NodeKind: "endpoint") { ObjectType = "Fill point" },

        new Role("ventCap", "Vent cap", "IfcPipeFitting", "EXIT",
        new Vec3(0.10, 0.10, 0.10), 2.5,
            [new RolePort("in", "fuelOil", Flow.In, new Vec3(0, 0, 0), Down) { Link = "vent" }],
            Effect: "ventCap", NodeKind: "endpoint") { ObjectType = "Vent cap" },

        new Role("oilFilter", "Oil filter", "IfcFilter", "OILFILTER",
        new Vec3(0.10, 0.08, 0.18), 0.5,
            [new RolePort("in", "fuelOil", Flow.In, new Vec3(-0.05, 0, 0.14), Left),
             new RolePort("out", "fuelOil", Flow.Out, new Vec3(0.05, 0, 0.14), Right)],
            Effect: "oilFilter", NodeKind: "inline"),

        new Role("oilBoiler", "Oil boiler", "IfcBoiler", "WATER",
        new Vec3(0.6, 0.8, 0.9), 0.0, [
            .. HeatingPair(0, 0.4, 0.8, Back, true),
            new RolePort("oil", "fuelOil", Flow.In, new Vec3(-0.2, -0.4, 0.4), Front),
            new RolePort("oilReturn", "fuelOil", Flow.Out, new Vec3(-0.1, -0.4, 0.4), Front) { Link = "return" }],
            Effect: "boiler", NodeKind: "source", Rating: 25000, RatingUnit: "W")
        { EndpointFor = "fuelOil", Consumption = 2.5, Flue = "B" },

        new Role("firePanel", "Fire alarm control panel", "IfcUnitaryControlElement", "ALARMPANEL",
        new Vec3(0.45, 0.12, 0.55), 1.3, [
            new RolePort("loop", "fireAlarm", Flow.Out, new Vec3(0.1, 0, 0.55), Up),
            new RolePort("return", "fireAlarm", Flow.In, new Vec3(-0.1, 0, 0.55), Up) { Link = "return" }],
            Effect: "firePanel", NodeKind: "source"),

        new Role("smokeDetector", "Smoke detector", "IfcSensor", "SMOKESENSOR",
        new Vec3(0.11, 0.11, 0.06), 2.54, [
            new RolePort("in", "fireAlarm", Flow.In, new Vec3(-0.02, 0, 0.06), Up),
            new RolePort("out", "fireAlarm", Flow.Out, new Vec3(0.02, 0, 0.06), Up)],
            Effect: "smokeDetector", NodeKind: "endpoint")
        { Chain = true, Coverage = 5.8 },

        new Role("heatDetector", "Heat detector", "IfcSensor", "HEATSENSOR",
        new Vec3(0.10, 0.10, 0.05), 2.55, [
            new RolePort("in", "fireAlarm", Flow.In, new Vec3(-0.02, 0, 0.05), Up),
            new RolePort("out", "fireAlarm", Flow.Out, new Vec3(0.02, 0, 0.05), Up)],
            Effect: "heatDetector", NodeKind: "endpoint")
        { Chain = true, Coverage = 3.6 },

        new Role("callPoint", "Manual call point", "IfcAlarm", "BREAKGLASSBUTTON",
        new Vec3(0.09, 0.06, 0.09), 1.35, [
            new RolePort("in", "fireAlarm", Flow.In, new Vec3(-0.02, 0, 0.09), Up),
            new RolePort("out", "fireAlarm", Flow.Out, new Vec3(0.02, 0, 0.09), Up)],
            Effect: "callPoint", NodeKind: "endpoint")
        { Chain = true },

        new Role("sounder", "Sounder", "IfcAlarm", "SIREN",
        new Vec3(0.11, 0.11, 0.08), 2.30, [
            new RolePort("in", "fireAlarm", Flow.In, new Vec3(-0.02, 0, 0.08), Up),
            new RolePort("out", "fireAlarm", Flow.Out, new Vec3(0.02, 0, 0.08), Up)],
            Effect: "sounder", NodeKind: "endpoint")
        { Chain = true },

        new Role("sounderBeacon", "Sounder beacon", "IfcAlarm", "LIGHT",
        new Vec3(0.11, 0.11, 0.12), 2.30, [
            new RolePort("in", "fireAlarm", Flow.In, new Vec3(-0.02, 0, 0.12), Up),
            new RolePort("out", "fireAlarm", Flow.Out, new Vec3(0.02, 0, 0.12), Up)],
            Effect: "sounderBeacon", NodeKind: "endpoint")
        { Chain = true, ObjectType = "Sounder beacon" },

        new Role("fireTank", "Fire water reserve", "IfcTank", "STORAGE",
        new Vec3(3.0, 2.0, 2.0), 0.0,
            [new RolePort("out", "fireWater", Flow.Out, new Vec3(1.5, 0, 0.3), Right) { Link = "suction" }],
            Effect: "fireTank", NodeKind: "source") { ObjectType = "Fire water reserve" },

        new Role("firePump", "Fire pump set", "IfcPump", "ENDSUCTION",
        new Vec3(1.2, 0.8, 1.0), 0.0, [
            new RolePort("in", "fireWater", Flow.In, new Vec3(-0.6, 0, 0.3), Left) { Link = "suction" },
            new RolePort("out", "fireWater", Flow.Out, new Vec3(0.6, 0, 0.6), Right)],
            Effect: "firePump", NodeKind: "source")
        { ObjectType = "Fire pump set" },

        new Role("hydrant", "Internal hydrant", "IfcFireSuppressionTerminal", "HOSEREEL",
        new Vec3(0.65, 0.25, 0.65), 0.85,
            [new RolePort("in", "fireWater", Flow.In, new Vec3(0.2, 0.125, 0.55), Back)],
            Effect: "hydrant", NodeKind: "endpoint")
        { HoseLength = 20, JetLength = 6 },

        new Role("externalHydrant", "External hydrant", "IfcFireSuppressionTerminal", "FIREHYDRANT",
        new Vec3(0.35, 0.35, 1.0), 0.0,
            [new RolePort("in", "fireWater", Flow.In, new Vec3(0, 0, 0), Down)],
            Effect: "externalHydrant", NodeKind: "endpoint"),

        new Role("breechingInlet", "Fire brigade inlet", "IfcFireSuppressionTerminal", "BREECHINGINLET",
        new Vec3(0.40, 0.20, 0.30), 0.8,
            [new RolePort("out", "fireWater", Flow.Out, new Vec3(0, 0.1, 0.15), Back) { Link = "inlet" }],
            Effect: "breechingInlet", NodeKind: "source"),

        new Role("sprinkler", "Sprinkler", "IfcFireSuppressionTerminal", "SPRINKLER",
        new Vec3(0.06, 0.06, 0.08), 2.42,
            [new RolePort("in", "fireWater", Flow.In, new Vec3(0, 0, 0.08), Up, 0.025)],
            Effect: "sprinkler", NodeKind: "endpoint"),

        new Role("rise", "Rise / drop", "IfcPipeFitting", "USERDEFINED",
        new Vec3(0.10, 0.10, 0.10), 0.0, [
            new RolePort("bottom", "*", Flow.Both, new Vec3(0, 0, 0), Down),
            new RolePort("top", "*", Flow.Both, new Vec3(0, 0, 0), Up)],
            Effect: "rise", NodeKind: "rise"),

        new Role("cap", "Cap", "IfcPipeFitting", "USERDEFINED",
        new Vec3(0.05, 0.05, 0.05), 0.0,
            [new RolePort("in", "*", Flow.Both, new Vec3(0, 0, 0.025), Left)],
            Effect: "cap", NodeKind: "endpoint"),

        new Role("coupling", "Coupling", "IfcPipeFitting", "CONNECTOR",
        new Vec3(0.06, 0.06, 0.06), 0.0, [
            new RolePort("in", "*", Flow.In, new Vec3(0, 0, 0.03), Left),
            new RolePort("out", "*", Flow.Out, new Vec3(0, 0, 0.03), Right)],
            Effect: "coupling", NodeKind: "inline")
    ];

    /// <summary>
    /// This is a linear scan with exact, case-sensitive string equality. An unknown or differently
    /// cased id gives null, and so does an empty one, since no entry has an empty id.
    /// </summary>
    public static Role? Get(string id) => All.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// This is the throwing form of Get. The message names the bad id and lists every valid id in
    /// catalogue order, so the user sees the choices. A catalogue entry added to All shows up in
    /// this list automatically.
    /// </summary>
    public static Role Require(string id) =>
        Get(id) ?? throw new CommandException($"„{id}” is not a role: {string.Join(", ", All.Select(r => r.Id))}.");

    /// <summary>A port takes a connection if it names the service. `*`
    /// is an unspecialised fitting port that meets whatever it is wired to.</summary>
    public static bool Takes(RolePort p, string service) => p.Service is "*" || p.Service == service;
}
