/*
 * Holds the fixed catalogue of placeable MEP roles and looks roles up by their string id. Each
 * entry pairs an IFC class and predefined type with a box size, a number, and ports. Each port
 * carries a service name, a flow direction, a local offset and a facing vector. Heating
 * supply/return ports come from a shared helper, so every heating connection is built the same
 * way. Callers can fetch a role with Get, which gives null when the id is unknown, or with
 * Require, which throws. Takes decides whether a port accepts a service by an exact name match or
 * through the "*" wildcard.
 */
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
    /// Unit facing vectors for port directions, with z pointing up and negative y as the front.
    /// Static field initializers run in the order they appear in the text. These must therefore
    /// stay above All, because All's initializer reads them through HeatingPair and the RolePort
    /// constructors. If All moved above them, every port would get these fields' default values
    /// instead of the axes.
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
    /// Ids in this list are all distinct, and its order is the order Get searches and Require
    /// prints. Worked example for the boiler: HeatingPair(0, -0.175, 0, Front, true) with the
    /// default 0.05 gap gives supply at (-0.025, -0.175, 0) flowing Out and return at (0.025,
    /// -0.175, 0) flowing In. Both face (0, -1, 0), and each names the other through Pair. The y of
    /// -0.175 is half the boiler's 0.35 depth, which puts the pair on its front face. A radiator
    /// passes false, so its supply flows In and its return flows Out. The manifold has both kinds
    /// of pair, so it carries four ports: two named supply and two named return.
    /// </summary>
    public static readonly IReadOnlyList<Role> All = [
        new Role("boiler", "Boiler", "IfcBoiler", "WATER",
        new Vec3(0.45, 0.35, 0.75), 1.00, HeatingPair(0, -0.175, 0, Front, true),
            Symbol: "boiler", Kind: "source", Duty: 24000, DutyUnit: "W"),

        new Role("manifold", "Manifold", "IfcPipeFitting", "JUNCTION",
        new Vec3(0.40, 0.10, 0.12), 0.40,
            [.. HeatingPair(-0.15, 0.05, 0.06, Back, false), .. HeatingPair(0.15, -0.05, 0.06, Front, true)],
            Symbol: "manifold", Kind: "source"),

        new Role("radiator", "Radiator", "IfcSpaceHeater", "RADIATOR",
        new Vec3(1.0, 0.10, 0.6), 0.15, HeatingPair(0, -0.05, 0, Down, false),
            Symbol: "radiator", Kind: "endpoint", Duty: 1200, DutyUnit: "W"),

        new Role("waterMeter", "Water meter", "IfcFlowMeter", "WATERMETER",
        new Vec3(0.20, 0.08, 0.08), 0.50, [
            new RolePort("in", "coldWater", Flow.In, new Vec3(-0.1, 0, 0.04), Left),
            new RolePort("out", "coldWater", Flow.Out, new Vec3(0.1, 0, 0.04), Right)],
            Symbol: "meter", Kind: "inline"),

        new Role("valve", "Valve", "IfcValve", "ISOLATING",
        new Vec3(0.08, 0.06, 0.06), 0.5, [
            new RolePort("in", "*", Flow.In, new Vec3(-0.04, 0, 0.03), Left),
            new RolePort("out", "*", Flow.Out, new Vec3(0.04, 0, 0.03), Right)],
            Symbol: "valve", Kind: "inline"),

        new Role("basin", "Wash basin", "IfcSanitaryTerminal", "WASHHANDBASIN",
        new Vec3(0.55, 0.45, 0.20), 0.8, [
            new RolePort("cold", "coldWater", Flow.In, new Vec3(-0.05, 0.15, 0), Down),
            new RolePort("hot", "hotWater", Flow.In, new Vec3(0.05, 0.15, 0), Down),
            new RolePort("waste", "drainage", Flow.Out, new Vec3(0, 0, 0), Down, 0.04)],
            Symbol: "basin", Kind: "endpoint", Duty: 0.1, DutyUnit: "L/s"),

        new Role("sink", "Kitchen sink", "IfcSanitaryTerminal", "SINK",
        new Vec3(0.8, 0.5, 0.20), 0.85, [
            new RolePort("cold", "coldWater", Flow.In, new Vec3(-0.05, 0.2, 0), Down),
            new RolePort("hot", "hotWater", Flow.In, new Vec3(0.05, 0.2, 0), Down),
            new RolePort("waste", "drainage", Flow.Out, new Vec3(0, 0, 0), Down, 0.04)],
            Symbol: "sink", Kind: "endpoint", Duty: 0.2, DutyUnit: "L/s"),

        new Role("shower", "Shower", "IfcSanitaryTerminal", "SHOWER",
        new Vec3(0.9, 0.9, 0.05), 0.0, [
            new RolePort("cold", "coldWater", Flow.In, new Vec3(-0.05, 0.4, 1.10), Back),
            new RolePort("hot", "hotWater", Flow.In, new Vec3(0.05, 0.4, 1.10), Back),
            new RolePort("waste", "drainage", Flow.Out, new Vec3(0, 0, 0), Down, 0.05)],
            Symbol: "shower", Kind: "endpoint", Duty: 0.2, DutyUnit: "L/s"),

        new Role("bath", "Bath", "IfcSanitaryTerminal", "BATH",
        new Vec3(1.7, 0.75, 0.55), 0.0, [
            new RolePort("cold", "coldWater", Flow.In, new Vec3(-0.05, 0.3, 0.55), Up),
            new RolePort("hot", "hotWater", Flow.In, new Vec3(0.05, 0.3, 0.55), Up),
            new RolePort("waste", "drainage", Flow.Out, new Vec3(-0.6, 0, 0), Down, 0.05)],
            Symbol: "bath", Kind: "endpoint", Duty: 0.3, DutyUnit: "L/s"),

        new Role("wc", "WC", "IfcSanitaryTerminal", "TOILETPAN",
        new Vec3(0.4, 0.65, 0.4), 0.0, [
            new RolePort("cold", "coldWater", Flow.In, new Vec3(0, 0.3, 0.4), Up),
            new RolePort("waste", "drainage", Flow.Out, new Vec3(0, 0.1, 0), Down, 0.11)],
            Symbol: "wc", Kind: "endpoint", Duty: 0.1, DutyUnit: "L/s"),

        new Role("stack", "Stack", "IfcPipeSegment", "RIGIDSEGMENT",
        new Vec3(0.11, 0.11, 3.0), 0.0, [
            new RolePort("in", "drainage", Flow.In, new Vec3(0, -0.055, 0.5), Front, 0.11),
            new RolePort("out", "drainage", Flow.Out, new Vec3(0, 0, 0), Down, 0.11),
            new RolePort("vent", "drainage", Flow.Out, new Vec3(0, 0, 3), Up, 0.11)],
            Symbol: "stack", Kind: "source"),

        new Role("cleanout", "Cleanout", "IfcPipeFitting", "USERDEFINED",
        new Vec3(0.15, 0.11, 0.11), 0.0, [
            new RolePort("in", "drainage", Flow.In, new Vec3(-0.075, 0, 0.055), Left),
            new RolePort("out", "drainage", Flow.Out, new Vec3(0.075, 0, 0.055), Right)],
            Symbol: "cleanout", Kind: "inline"),

        new Role("panel", "Consumer unit", "IfcElectricDistributionBoard", "CONSUMERUNIT",
        new Vec3(0.35, 0.1, 0.3), 1.4, [
            new RolePort("in", "electrical", Flow.In, new Vec3(0, 0, 0.3), Up),
            new RolePort("out", "electrical", Flow.Out, new Vec3(0, 0, 0), Down)],
            Symbol: "panel", Kind: "source"),

        new Role("outlet", "Outlet", "IfcOutlet", "POWEROUTLET",
        new Vec3(0.08, 0.04, 0.08), 0.3, [
            new RolePort("in", "electrical", Flow.In, new Vec3(0, 0, 0.08), Up)],
            Symbol: "outlet", Kind: "endpoint", Duty: 100, DutyUnit: "W"),

        new Role("light", "Light", "IfcLightFixture", "POINTSOURCE",
        new Vec3(0.2, 0.2, 0.1), 2.4, [
            new RolePort("in", "electrical", Flow.In, new Vec3(0, 0, 0.1), Up)],
            Symbol: "light", Kind: "endpoint", Duty: 10, DutyUnit: "W"),

        new Role("switch", "Switch", "IfcSwitchingDevice", "TOGGLESWITCH",
        new Vec3(0.08, 0.04, 0.08), 1.1, [
            new RolePort("in", "electrical", Flow.In, new Vec3(-0.02, 0, 0.08), Up),
            new RolePort("out", "electrical", Flow.Out, new Vec3(0.02, 0, 0.08), Up)],
            Symbol: "switch", Kind: "inline"),

        new Role("fan", "Fan", "IfcFan", "TUBEAXIAL",
        new Vec3(0.30, 0.15, 0.15), 2.2, [
            new RolePort("in", "supplyAir", Flow.In, new Vec3(-0.15, 0, 0.075), Left, 0.125),
            new RolePort("out", "supplyAir", Flow.Out, new Vec3(0.15, 0, 0.075), Right, 0.125)],
            Symbol: "fan", Kind: "source", Duty: 120, DutyUnit: "L/s"),

        new Role("diffuser", "Diffuser", "IfcAirTerminal", "DIFFUSER",
        new Vec3(0.30, 0.30, 0.05), 2.4, [
            new RolePort("in", "supplyAir", Flow.In, new Vec3(0, 0, 0.05), Up, 0.125)],
            Symbol: "diffuser", Kind: "endpoint", Duty: 30, DutyUnit: "L/s"),

        new Role("grille", "Extract grille", "IfcAirTerminal", "GRILLE",
        new Vec3(0.30, 0.15, 0.05), 2.4, [
            new RolePort("out", "extractAir", Flow.Out, new Vec3(0, 0, 0.05), Up, 0.125)],
            Symbol: "grille", Kind: "endpoint", Duty: 30, DutyUnit: "L/s"),

        new Role("meterBox", "Meter box", "IfcDistributionChamberElement", "METERCHAMBER",
        new Vec3(0.60, 0.25, 0.60), 0.5, [
            new RolePort("in", "gas", Flow.In, new Vec3(-0.15, 0, 0), Down),
            new RolePort("out", "gas", Flow.Out, new Vec3(0.15, 0.125, 0.45), Back)],
            Symbol: "meterBox", Kind: "source"),

        new Role("regulator", "Gas regulator", "IfcValve", "PRESSUREREDUCING",
        new Vec3(0.16, 0.10, 0.14), 1.5, [
            new RolePort("in", "gas", Flow.In, new Vec3(-0.08, 0, 0.04), Left),
            new RolePort("out", "gas", Flow.Out, new Vec3(0.08, 0, 0.04), Right)],
            Symbol: "regulator", Kind: "inline"),

        new Role("gasMeter", "Gas meter", "IfcFlowMeter", "GASMETER",
        new Vec3(0.25, 0.17, 0.30), 1.5, [
            new RolePort("in", "gas", Flow.In, new Vec3(-0.06, 0, 0.30), Up),
            new RolePort("out", "gas", Flow.Out, new Vec3(0.06, 0, 0.30), Up)],
            Symbol: "gasMeter", Kind: "inline"),

        new Role("gasShutoff", "Main gas shut-off valve", "IfcValve", "GASCOCK",
        new Vec3(0.10, 0.06, 0.06), 1.5, [
            new RolePort("in", "gas", Flow.In, new Vec3(-0.05, 0, 0.03), Left),
            new RolePort("out", "gas", Flow.Out, new Vec3(0.05, 0, 0.03), Right)],
            Symbol: "gasCock", Kind: "inline"),

        new Role("gasTap", "Appliance gas valve", "IfcValve", "GASTAP",
        new Vec3(0.07, 0.05, 0.05), 1.0, [
            new RolePort("in", "gas", Flow.In, new Vec3(-0.035, 0, 0.025), Left),
            new RolePort("out", "gas", Flow.Out, new Vec3(0.035, 0, 0.025), Right)],
            Symbol: "gasCock", Kind: "inline"),

        new Role("flexConnector", "Flexible connector", "IfcPipeSegment", "FLEXIBLESEGMENT",
        new Vec3(0.5, 0.03, 0.03), 0.9, [
            new RolePort("in", "*", Flow.In, new Vec3(-0.25, 0, 0.015), Left),
            new RolePort("out", "*", Flow.Out, new Vec3(0.25, 0, 0.015), Right)],
            Symbol: "flex", Kind: "inline"),

        new Role("gasBoiler", "Gas boiler", "IfcBoiler", "WATER",
        new Vec3(0.45, 0.35, 0.75), 1.00, [
            .. HeatingPair(0, -0.175, 0, Front, true),
            new RolePort("gas", "gas", Flow.In, new Vec3(0.12, -0.12, 0.0), Down)],
            Symbol: "boiler", Kind: "source", Duty: 24000, DutyUnit: "W")
        { EndpointFor = "gas", Consumption = 2.8, Flue = "C" },

        new Role("cooker", "Gas cooker", "IfcBurner", "USERDEFINED",
        new Vec3(0.6, 0.6, 0.85), 0.0,
            [new RolePort("gas", "gas", Flow.In, new Vec3(0.2, 0.3, 0.5), Back)],
            Symbol: "cooker", Kind: "endpoint", Duty: 7500, DutyUnit: "W")
        { Consumption = 0.8, ObjectType = "Gas cooker", Flue = "A" },

        new Role("waterHeater", "Gas water heater", "IfcBoiler", "WATER",
        new Vec3(0.35, 0.22, 0.6), 1.2, [
            new RolePort("gas", "gas", Flow.In, new Vec3(0.0, -0.05, 0), Down),
            new RolePort("cold", "coldWater", Flow.In, new Vec3(-0.08, -0.05, 0), Down),
            new RolePort("hot", "hotWater", Flow.Out, new Vec3(0.08, -0.05, 0), Down)],
            Symbol: "waterHeater", Kind: "endpoint", Duty: 19000, DutyUnit: "W")
        { Consumption = 2.2, ObjectType = "Gas water heater", Flue = "B" },

        new Role("tappingTee", "Tapping tee", "IfcPipeFitting", "JUNCTION",
        new Vec3(0.14, 0.10, 0.10), 0.0, [
            new RolePort("in", "gas", Flow.In, new Vec3(-0.07, 0, 0), Left),
            new RolePort("out", "gas", Flow.Out, new Vec3(0.07, 0, 0), Right),
            new RolePort("branch", "gas", Flow.Out, new Vec3(0, 0, 0.12), Up)],
            Symbol: "tappingTee", Kind: "inline"),

        new Role("oilTank", "Fuel oil tank", "IfcTank", "STORAGE",
        new Vec3(1.6, 0.7, 1.5), 0.0, [
            new RolePort("fill", "fuelOil", Flow.In, new Vec3(-0.6, 0.0, 1.5), Up) { Link = "fill" },
            new RolePort("vent", "fuelOil", Flow.Out, new Vec3(-0.4, 0.0, 1.5), Up) { Link = "vent" },
            new RolePort("supply", "fuelOil", Flow.Out, new Vec3(0.4, 0.0, 1.5), Up),
            new RolePort("return", "fuelOil", Flow.In, new Vec3(0.6, 0.0, 1.5), Up) { Link = "return" }],
            Symbol: "oilTank", Kind: "source"),

        new Role("fillPoint", "Fill point", "IfcPipeFitting", "ENTRY",
        new Vec3(0.12, 0.12, 0.12), 0.6,
            [new RolePort("out", "fuelOil", Flow.Out, new Vec3(0, 0, 0), Down) { Link = "fill" }],
            Symbol: "fillPoint", Kind: "endpoint") { ObjectType = "Fill point" },

        new Role("ventCap", "Vent cap", "IfcPipeFitting", "EXIT",
        new Vec3(0.10, 0.10, 0.10), 2.5,
            [new RolePort("in", "fuelOil", Flow.In, new Vec3(0, 0, 0), Down) { Link = "vent" }],
            Symbol: "ventCap", Kind: "endpoint") { ObjectType = "Vent cap" },

        new Role("oilFilter", "Oil filter", "IfcFilter", "OILFILTER",
        new Vec3(0.10, 0.08, 0.18), 0.5,
            [new RolePort("in", "fuelOil", Flow.In, new Vec3(-0.05, 0, 0.14), Left),
             new RolePort("out", "fuelOil", Flow.Out, new Vec3(0.05, 0, 0.14), Right)],
            Symbol: "oilFilter", Kind: "inline"),

        new Role("oilBoiler", "Oil boiler", "IfcBoiler", "WATER",
        new Vec3(0.6, 0.8, 0.9), 0.0, [
            .. HeatingPair(0, 0.4, 0.8, Back, true),
            new RolePort("oil", "fuelOil", Flow.In, new Vec3(-0.2, -0.4, 0.4), Front),
            new RolePort("oilReturn", "fuelOil", Flow.Out, new Vec3(-0.1, -0.4, 0.4), Front) { Link = "return" }],
            Symbol: "boiler", Kind: "source", Duty: 25000, DutyUnit: "W")
        { EndpointFor = "fuelOil", Consumption = 2.5, Flue = "B" },

        new Role("firePanel", "Fire alarm control panel", "IfcUnitaryControlElement", "ALARMPANEL",
        new Vec3(0.45, 0.12, 0.55), 1.3, [
            new RolePort("loop", "fireAlarm", Flow.Out, new Vec3(0.1, 0, 0.55), Up),
            new RolePort("return", "fireAlarm", Flow.In, new Vec3(-0.1, 0, 0.55), Up) { Link = "return" }],
            Symbol: "firePanel", Kind: "source"),

        new Role("smokeDetector", "Smoke detector", "IfcSensor", "SMOKESENSOR",
        new Vec3(0.11, 0.11, 0.06), 2.54, [
            new RolePort("in", "fireAlarm", Flow.In, new Vec3(-0.02, 0, 0.06), Up),
            new RolePort("out", "fireAlarm", Flow.Out, new Vec3(0.02, 0, 0.06), Up)],
            Symbol: "smokeDetector", Kind: "endpoint")
        { Chain = true, Coverage = 5.8 },

        new Role("heatDetector", "Heat detector", "IfcSensor", "HEATSENSOR",
        new Vec3(0.10, 0.10, 0.05), 2.55, [
            new RolePort("in", "fireAlarm", Flow.In, new Vec3(-0.02, 0, 0.05), Up),
            new RolePort("out", "fireAlarm", Flow.Out, new Vec3(0.02, 0, 0.05), Up)],
            Symbol: "heatDetector", Kind: "endpoint")
        { Chain = true, Coverage = 3.6 },

        new Role("callPoint", "Manual call point", "IfcAlarm", "BREAKGLASSBUTTON",
        new Vec3(0.09, 0.06, 0.09), 1.35, [
            new RolePort("in", "fireAlarm", Flow.In, new Vec3(-0.02, 0, 0.09), Up),
            new RolePort("out", "fireAlarm", Flow.Out, new Vec3(0.02, 0, 0.09), Up)],
            Symbol: "callPoint", Kind: "endpoint")
        { Chain = true },

        new Role("sounder", "Sounder", "IfcAlarm", "SIREN",
        new Vec3(0.11, 0.11, 0.08), 2.30, [
            new RolePort("in", "fireAlarm", Flow.In, new Vec3(-0.02, 0, 0.08), Up),
            new RolePort("out", "fireAlarm", Flow.Out, new Vec3(0.02, 0, 0.08), Up)],
            Symbol: "sounder", Kind: "endpoint")
        { Chain = true },

        new Role("sounderBeacon", "Sounder beacon", "IfcAlarm", "LIGHT",
        new Vec3(0.11, 0.11, 0.12), 2.30, [
            new RolePort("in", "fireAlarm", Flow.In, new Vec3(-0.02, 0, 0.12), Up),
            new RolePort("out", "fireAlarm", Flow.Out, new Vec3(0.02, 0, 0.12), Up)],
            Symbol: "sounderBeacon", Kind: "endpoint")
        { Chain = true, ObjectType = "Sounder beacon" },

        new Role("fireTank", "Fire water reserve", "IfcTank", "STORAGE",
        new Vec3(3.0, 2.0, 2.0), 0.0,
            [new RolePort("out", "fireWater", Flow.Out, new Vec3(1.5, 0, 0.3), Right) { Link = "suction" }],
            Symbol: "fireTank", Kind: "source") { ObjectType = "Fire water reserve" },

        new Role("firePump", "Fire pump set", "IfcPump", "ENDSUCTION",
        new Vec3(1.2, 0.8, 1.0), 0.0, [
            new RolePort("in", "fireWater", Flow.In, new Vec3(-0.6, 0, 0.3), Left) { Link = "suction" },
            new RolePort("out", "fireWater", Flow.Out, new Vec3(0.6, 0, 0.6), Right)],
            Symbol: "firePump", Kind: "source")
        { ObjectType = "Fire pump set" },

        new Role("hydrant", "Internal hydrant", "IfcFireSuppressionTerminal", "HOSEREEL",
        new Vec3(0.65, 0.25, 0.65), 0.85,
            [new RolePort("in", "fireWater", Flow.In, new Vec3(0.2, 0.125, 0.55), Back)],
            Symbol: "hydrant", Kind: "endpoint")
        { HoseLength = 20, JetLength = 6 },

        new Role("externalHydrant", "External hydrant", "IfcFireSuppressionTerminal", "FIREHYDRANT",
        new Vec3(0.35, 0.35, 1.0), 0.0,
            [new RolePort("in", "fireWater", Flow.In, new Vec3(0, 0, 0), Down)],
            Symbol: "externalHydrant", Kind: "endpoint"),

        new Role("breechingInlet", "Fire brigade inlet", "IfcFireSuppressionTerminal", "BREECHINGINLET",
        new Vec3(0.40, 0.20, 0.30), 0.8,
            [new RolePort("out", "fireWater", Flow.Out, new Vec3(0, 0.1, 0.15), Back) { Link = "inlet" }],
            Symbol: "breechingInlet", Kind: "source"),

        new Role("sprinkler", "Sprinkler", "IfcFireSuppressionTerminal", "SPRINKLER",
        new Vec3(0.06, 0.06, 0.08), 2.42,
            [new RolePort("in", "fireWater", Flow.In, new Vec3(0, 0, 0.08), Up, 0.025)],
            Symbol: "sprinkler", Kind: "endpoint"),

        new Role("rise", "Rise / drop", "IfcPipeFitting", "USERDEFINED",
        new Vec3(0.10, 0.10, 0.10), 0.0, [
            new RolePort("bottom", "*", Flow.Both, new Vec3(0, 0, 0), Down),
            new RolePort("top", "*", Flow.Both, new Vec3(0, 0, 0), Up)],
            Symbol: "rise", Kind: "rise"),

        new Role("cap", "Cap", "IfcPipeFitting", "USERDEFINED",
        new Vec3(0.05, 0.05, 0.05), 0.0,
            [new RolePort("in", "*", Flow.Both, new Vec3(0, 0, 0.025), Left)],
            Symbol: "cap", Kind: "endpoint"),

        new Role("coupling", "Coupling", "IfcPipeFitting", "CONNECTOR",
        new Vec3(0.06, 0.06, 0.06), 0.0, [
            new RolePort("in", "*", Flow.In, new Vec3(0, 0, 0.03), Left),
            new RolePort("out", "*", Flow.Out, new Vec3(0, 0, 0.03), Right)],
            Symbol: "coupling", Kind: "inline")
    ];

    /// <summary>
    /// Does a linear scan and returns the first role whose Id equals the argument under ordinal,
    /// case-sensitive string equality, so "Boiler" does not find "boiler". An unknown id gives null
    /// rather than throwing. A null argument also gives null, because no entry has a null Id.
    /// </summary>
    public static Role? Get(string id) => All.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// Builds on Get and turns a miss into a CommandException. The message quotes the rejected id
    /// and lists every valid id in list order, joined by ", ". This lets a caller see the accepted
    /// spellings, for example boiler, manifold, radiator and so on. A found role is returned
    /// unchanged.
    /// </summary>
    public static Role Require(string id) =>
        Get(id) ?? throw new CommandException($"„{id}” is not a role: {string.Join(", ", All.Select(r => r.Id))}.");

    /// <summary>A port takes a connection if it names the service. `*`
    /// is an unspecialised fitting port that meets whatever it is wired to.</summary>
    public static bool Takes(RolePort p, string service) => p.Service is "*" || p.Service == service;
}
