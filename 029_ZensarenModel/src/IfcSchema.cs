using System.Collections.Concurrent;

namespace Zensaren.Model;

/// <summary>
/// The structure of the schema the document is written against, beyond the disciplines' lists: which
/// classes are which kind — the distribution systems of the HVAC, plumbing and electrical sets. The
/// tree below records, for the distribution/control family, the parent each class extends, and a
/// document can add its own declarations on top of it.
/// </summary>
public static class IfcSchema
{
    /// <summary>
    /// Records that <paramref name="cls"/> extends <paramref name="of"/>, case-insensitively, on top
    /// of the compiled tree. A class declared to extend itself is ignored.
    /// </summary>
    public static void Subtype(string cls, string of)
    {
        // A class recorded as extending itself would make every Parent lookup return itself, so it
        // is skipped.
        if (!string.Equals(cls, of, StringComparison.OrdinalIgnoreCase)) Own[cls] = of;
    }

    /// <summary>The class <paramref name="cls"/> was declared to extend — the document's own first, the compiled tree past it.</summary>
    public static string? Parent(string cls) =>
        Own.TryGetValue(cls, out var p) ? p : Schema.GetValueOrDefault(cls);

    /// <summary>Whether the class extends <paramref name="of"/>, through up to 16 levels.</summary>
    public static bool IsA(string cls, string of)
    {
        if (string.Equals(cls, of, StringComparison.OrdinalIgnoreCase)) return true;
        var depth = 0;
        // The depth cap ends the walk on a cycle declared through Subtype, e.g. A extends B and B
        // extends A, returning false after 16 steps.
        for (var p = Parent(cls); p is not null && depth < 16; p = Parent(p), depth++)
            if (string.Equals(p, of, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>A distribution element of any kind — systems, flow segments, fittings, terminals, devices, controls.</summary>
    public static bool IsDistribution(string cls) => IsA(cls, DistributionElement);

    /// <summary>
    /// Every distribution class of the compiled tree by its schema name, the root first.
    /// </summary>
    public static IEnumerable<string> DistributionClasses =>
        Schema.Keys.Prepend(DistributionElement);

    /// <summary>The root of the distribution family.</summary>
    public const string DistributionElement = "IfcDistributionElement";

    /// <summary>The flow family.</summary>
    public const string DistributionFlowElement = "IfcDistributionFlowElement";

    /// <summary>The control family.</summary>
    public const string DistributionControlElement = "IfcDistributionControlElement";

    private static Dictionary<string, string> Build(params (string Parent, string[] Children)[] tree)
    {
        // Case-insensitive keys, so schema names match however a document capitalises them.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (parent, children) in tree)
            foreach (var child in children) map[child] = parent;
        return map;
    }

    /// <summary>
    /// Must stay after the constants it names; static fields are initialised in text order and a
    /// constant here is folded in anyway.
    /// </summary>
    private static readonly Dictionary<string, string> Schema = Build(
        (DistributionElement, [DistributionFlowElement, DistributionControlElement]),
        (DistributionFlowElement, [
            "IfcDistributionChamberElement", "IfcEnergyConversionDevice", "IfcFlowController",
            "IfcFlowFitting", "IfcFlowMovingDevice", "IfcFlowSegment", "IfcFlowStorageDevice",
            "IfcFlowTerminal", "IfcFlowTreatmentDevice",
        ]),
        ("IfcEnergyConversionDevice", [
            "IfcAirToAirHeatRecovery", "IfcBoiler", "IfcBurner", "IfcChiller", "IfcCoil",
            "IfcCondenser", "IfcCooledBeam", "IfcCoolingTower", "IfcElectricGenerator",
            "IfcElectricMotor", "IfcEngine", "IfcEvaporativeCooler", "IfcEvaporator",
            "IfcHeatExchanger", "IfcHumidifier", "IfcMotorConnection", "IfcSolarDevice",
            "IfcTransformer", "IfcTubeBundle", "IfcUnitaryEquipment",
        ]),
        ("IfcFlowController", [
            "IfcAirTerminalBox", "IfcDamper", "IfcElectricDistributionBoard", "IfcElectricTimeControl",
            "IfcFlowMeter", "IfcProtectiveDevice", "IfcSwitchingDevice", "IfcValve",
            "IfcElectricDistributionPoint",
        ]),
        ("IfcFlowFitting", [
            "IfcCableCarrierFitting", "IfcCableFitting", "IfcDuctFitting", "IfcJunctionBox",
            "IfcPipeFitting",
        ]),
        ("IfcFlowMovingDevice", ["IfcCompressor", "IfcFan", "IfcPump"]),
        ("IfcFlowSegment", [
            "IfcCableCarrierSegment", "IfcCableSegment", "IfcDuctSegment", "IfcPipeSegment",
            "IfcConveyorSegment",
        ]),
        ("IfcFlowStorageDevice", [
            "IfcElectricFlowStorageDevice", "IfcTank",
        ]),
        ("IfcFlowTerminal", [
            "IfcAirTerminal", "IfcAudioVisualAppliance", "IfcCommunicationsAppliance", "IfcElectricAppliance",
            "IfcFireSuppressionTerminal", "IfcLamp", "IfcLightFixture", "IfcLiquidTerminal",
            "IfcMedicalDevice", "IfcMobileTelecommunicationsAppliance", "IfcOutlet",
            "IfcSanitaryTerminal", "IfcSignal", "IfcSpaceHeater", "IfcStackTerminal",
            "IfcWasteTerminal",
        ]),
        ("IfcFlowTreatmentDevice", [
            "IfcDuctSilencer", "IfcElectricFlowTreatmentDevice", "IfcFilter", "IfcInterceptor",
        ]),
        (DistributionControlElement, [
            "IfcActuator", "IfcAlarm", "IfcController", "IfcFlowInstrument", "IfcProtectiveDeviceTrippingUnit", "IfcSensor",
            "IfcUnitaryControlElement",
        ]),
        (DistributionElement, [
            "IfcElectricalElement",
        ]));

    /// <summary>The subtypes a document declared through <see cref="Subtype"/>, kept for the session.</summary>
    private static readonly ConcurrentDictionary<string, string> Own = new(StringComparer.OrdinalIgnoreCase);
}
