/*
 * Holds lookup tables of IFC classes and the PredefinedType values each may carry, for Ifc4 and
 * for Ifc43. Classes is the Ifc4 table: a null value marks a class with no PredefinedType of its
 * own, while an empty array still counts as having one. UpperClasses re-keys that table by
 * upper-case name so that HasPredefined can answer for upper-case names. Each Classes43 entry that
 * repeats an Ifc4 class lists the full Ifc43 set, old values included, not only the additions.
 * AssemblyTypes4 repeats the Ifc4 IfcElementAssembly list, and CommonSets names the classes that
 * have a common property set.
 */
namespace Zensaren.Ifc;

public static partial class IfcExport
{
    /// <summary>The Ifc4 classes and the PredefinedType values each allows; null where the class has no PredefinedType of its own.</summary>
    private static readonly Dictionary<string, string[]?> Classes = new()
    {
        ["IfcWall"] = new[] { "MOVABLE", "PARAPET", "PARTITIONING", "PLUMBINGWALL", "SHEAR", "SOLIDWALL", "STANDARD", "POLYGONAL", "ELEMENTEDWALL" },
        ["IfcSlab"] = new[] { "FLOOR", "ROOF", "LANDING", "BASESLAB" },
        ["IfcRoof"] = new[] { "FLAT_ROOF", "SHED_ROOF", "GABLE_ROOF", "HIP_ROOF", "HIPPED_GABLE_ROOF",
            "GAMBREL_ROOF", "MANSARD_ROOF", "BARREL_ROOF", "RAINBOW_ROOF", "BUTTERFLY_ROOF",
            "PAVILION_ROOF", "DOME_ROOF", "FREEFORM" },
        ["IfcColumn"] = new[] { "COLUMN", "PILASTER" },
        ["IfcBeam"] = new[] { "BEAM", "JOIST", "HOLLOWCORE", "LINTEL", "SPANDREL", "T_BEAM" },
        ["IfcFooting"] = new[] { "CAISSON_FOUNDATION", "FOOTING_BEAM", "PAD_FOOTING", "PILE_CAP", "STRIP_FOOTING" },
        ["IfcDoor"] = new[] { "DOOR", "GATE", "TRAPDOOR" },
        ["IfcWindow"] = new[] { "WINDOW", "SKYLIGHT", "LIGHTDOME" },
        ["IfcMember"] = new[] { "BRACE", "CHORD", "COLLAR", "MEMBER", "MULLION", "PLATE", "POST", "PURLIN",
            "RAFTER", "STRINGER", "STRUT", "STUD" },
        ["IfcPlate"] = new[] { "CURTAIN_PANEL", "SHEET" },
        ["IfcCurtainWall"] = System.Array.Empty<string>(),
        ["IfcCovering"] = new[] { "CEILING", "FLOORING", "CLADDING", "ROOFING", "MOLDING", "SKIRTINGBOARD",
            "INSULATION", "MEMBRANE", "SLEEVING", "WRAPPING" },
        ["IfcRailing"] = new[] { "HANDRAIL", "GUARDRAIL", "BALUSTRADE" },
        ["IfcStair"] = new[] { "STRAIGHT_RUN_STAIR", "TWO_STRAIGHT_RUN_STAIR", "QUARTER_WINDING_STAIR",
            "QUARTER_TURN_STAIR", "HALF_WINDING_STAIR", "HALF_TURN_STAIR", "TWO_QUARTER_WINDING_STAIR",
            "TWO_QUARTER_TURN_STAIR", "THREE_QUARTER_WINDING_STAIR", "THREE_QUARTER_TURN_STAIR",
            "SPIRAL_STAIR", "DOUBLE_RETURN_STAIR", "CURVED_RUN_STAIR", "TWO_CURVED_RUN_STAIR" },
        ["IfcStairFlight"] = new[] { "STRAIGHT", "WINDER", "SPIRAL", "CURVED", "FREEFORM" },
        ["IfcRampFlight"] = new[] { "STRAIGHT", "SPIRAL" },
        ["IfcRamp"] = new[] { "STRAIGHT_RUN_RAMP", "TWO_STRAIGHT_RUN_RAMP", "QUARTER_TURN_RAMP",
            "TWO_QUARTER_TURN_RAMP", "HALF_TURN_RAMP", "SPIRAL_RAMP" },
        ["IfcChimney"] = System.Array.Empty<string>(),
        ["IfcFurnishingElement"] = null!,   // the predefined types sit on its subclasses
        ["IfcFurniture"] = new[] { "CHAIR", "TABLE", "DESK", "BED", "FILECABINET", "SHELF", "SOFA" },
        ["IfcShadingDevice"] = new[] { "JALOUSIE", "SHUTTER", "AWNING" },
        ["IfcBuildingElementProxy"] = new[] { "COMPLEX", "ELEMENT", "PARTIAL", "PROVISIONFORVOID", "PROVISIONFORSPACE" },
        ["IfcGeographicElement"] = new[] { "TERRAIN" },
        ["IfcPavement"] = new[] { "FLEXIBLE", "RIGID" },
        ["IfcEarthworksCut"] = new[] { "BASE_EXCAVATION", "CUT", "DREDGING", "EXCAVATION", "OVEREXCAVATION",
            "PAVEMENTMILLING", "STEPEXCAVATION", "TOPSOILREMOVAL", "TRENCH" },
        ["IfcBuildingElementPart"] = new[] { "INSULATION", "PRECASTPANEL" },
        ["IfcPipeSegment"] = new[] { "CULVERT", "FLEXIBLESEGMENT", "RIGIDSEGMENT", "GUTTER", "SPOOL" },
        ["IfcDiscreteAccessory"] = new[] { "ANCHORPLATE", "BRACKET", "SHOE" },
        ["IfcMechanicalFastener"] = new[] { "ANCHORBOLT", "BOLT", "DOWEL", "NAIL", "NAILPLATE", "RIVET",
            "SCREW", "SHEARCONNECTOR", "STAPLE", "STUDSHEARCONNECTOR" },
        ["IfcFastener"] = new[] { "GLUE", "MORTAR", "WELD" },
        ["IfcElementAssembly"] = new[] { "ACCESSORY_ASSEMBLY", "ARCH", "BEAM_GRID", "BRACED_FRAME",
            "GIRDER", "REINFORCEMENT_UNIT", "RIGID_FRAME", "SLAB_FIELD", "TRUSS" },
        ["IfcDuctSegment"] = new[] { "RIGIDSEGMENT", "FLEXIBLESEGMENT" },
        ["IfcCableSegment"] = new[] { "BUSBARSEGMENT", "CABLESEGMENT", "CONDUCTORSEGMENT", "CORESEGMENT" },
        ["IfcCableCarrierSegment"] = new[] { "CABLELADDERSEGMENT", "CABLETRAYSEGMENT", "CABLETRUNKINGSEGMENT", "CONDUITSEGMENT" },
        ["IfcCableCarrierFitting"] = new[] { "BEND", "CROSS", "REDUCER", "TEE" },
        ["IfcPipeFitting"] = new[] { "BEND", "CONNECTOR", "ENTRY", "EXIT", "JUNCTION", "OBSTRUCTION", "TRANSITION" },
        ["IfcDuctFitting"] = new[] { "BEND", "CONNECTOR", "ENTRY", "EXIT", "JUNCTION", "OBSTRUCTION", "TRANSITION" },
        ["IfcBoiler"] = new[] { "WATER", "STEAM" },
        ["IfcTransportElement"] = new[] { "ELEVATOR", "ESCALATOR", "MOVINGWALKWAY", "CRANEWAY", "LIFTINGGEAR" },
        ["IfcSpaceHeater"] = new[] { "CONVECTOR", "RADIATOR" },
        ["IfcPump"] = new[] { "CIRCULATOR", "ENDSUCTION", "SPLITCASE", "SUBMERSIBLEPUMP", "SUMPPUMP",
            "VERTICALINLINE", "VERTICALTURBINE" },
        ["IfcValve"] = new[] { "AIRRELEASE", "ANTIVACUUM", "CHANGEOVER", "CHECK", "COMMISSIONING", "DIVERTING",
            "DRAWOFFCOCK", "DOUBLECHECK", "DOUBLEREGULATING", "FAUCET", "FLUSHING", "GASCOCK", "GASTAP",
            "ISOLATING", "MIXING", "PRESSUREREDUCING", "PRESSURERELIEF", "REGULATING", "SAFETYCUTOFF",
            "STEAMTRAP", "STOPCOCK" },
        ["IfcFlowMeter"] = new[] { "ENERGYMETER", "GASMETER", "OILMETER", "WATERMETER" },
        ["IfcTank"] = new[] { "BASIN", "BREAKPRESSURE", "EXPANSION", "FEEDANDEXPANSION", "PRESSUREVESSEL", "STORAGE", "VESSEL" },
        ["IfcBurner"] = System.Array.Empty<string>(),
        ["IfcFilter"] = new[] { "AIRPARTICLEFILTER", "COMPRESSEDAIRFILTER", "ODORFILTER", "OILFILTER", "STRAINER", "WATERFILTER" },
        ["IfcDistributionChamberElement"] = new[] { "FORMEDDUCT", "INSPECTIONCHAMBER", "INSPECTIONPIT",
            "MANHOLE", "METERCHAMBER", "SUMP", "TRENCH", "VALVECHAMBER" },
        ["IfcSanitaryTerminal"] = new[] { "BATH", "BIDET", "CISTERN", "SHOWER", "SINK", "SANITARYFOUNTAIN", "TOILETPAN", "URINAL", "WASHHANDBASIN", "WCSEAT" },
        ["IfcWasteTerminal"] = new[] { "FLOORTRAP", "FLOORWASTE", "GULLYSUMP", "GULLYTRAP", "ROOFDRAIN", "WASTEDISPOSALUNIT", "WASTETRAP" },
        ["IfcFan"] = new[] { "CENTRIFUGALFORWARDCURVED", "CENTRIFUGALRADIAL", "CENTRIFUGALBACKWARDINCLINEDCURVED", "CENTRIFUGALAIRFOIL", "TUBEAXIAL", "VANEAXIAL", "PROPELLORAXIAL" },
        ["IfcAirTerminal"] = new[] { "DIFFUSER", "GRILLE", "LOUVRE", "REGISTER" },
        ["IfcElectricDistributionBoard"] = new[] { "CONSUMERUNIT", "DISTRIBUTIONBOARD", "MOTORCONTROLCENTRE", "SWITCHBOARD" },
        ["IfcOutlet"] = new[] { "AUDIOVISUALOUTLET", "COMMUNICATIONSOUTLET", "POWEROUTLET", "DATAOUTLET", "TELEPHONEOUTLET" },
        ["IfcLightFixture"] = new[] { "POINTSOURCE", "DIRECTIONSOURCE", "SECURITYLIGHTING" },
        ["IfcUnitaryControlElement"] = new[] { "ALARMPANEL", "CONTROLPANEL", "GASDETECTIONPANEL",
            "INDICATORPANEL", "MIMICPANEL", "HUMIDISTAT", "THERMOSTAT", "WEATHERSTATION" },
        ["IfcSensor"] = new[] { "CO2SENSOR", "CONDUCTANCESENSOR", "CONTACTSENSOR", "COSENSOR", "FIRESENSOR",
            "FLOWSENSOR", "FROSTSENSOR", "GASSENSOR", "HEATSENSOR", "HUMIDITYSENSOR", "IDENTIFIERSENSOR",
            "IONCONCENTRATIONSENSOR", "LEVELSENSOR", "LIGHTSENSOR", "MOISTURESENSOR", "MOVEMENTSENSOR",
            "PHSENSOR", "PRESSURESENSOR", "RADIATIONSENSOR", "RADIOACTIVITYSENSOR", "SMOKESENSOR", "SOUNDSENSOR",
            "TEMPERATURESENSOR", "WINDSENSOR" },
        ["IfcAlarm"] = new[] { "BELL", "BREAKGLASSBUTTON", "LIGHT", "MANUALPULLBOX", "SIREN", "WHISTLE" },
        ["IfcFireSuppressionTerminal"] = new[] { "BREECHINGINLET", "FIREHYDRANT", "HOSEREEL", "SPRINKLER", "SPRINKLERDEFLECTOR" },
        ["IfcVirtualElement"] = null!,
        ["IfcSwitchingDevice"] = new[] { "CONTACTOR", "DIMMERSWITCH", "EMERGENCYSTOP", "KEYPAD", "MOMENTARYSWITCH", "SELECTORSWITCH", "STARTER", "SWITCHDISCONNECTOR", "TOGGLESWITCH" },
    };
    /// <summary>
    /// Static initializers in one file run in declaration order, so Classes must stay above this
    /// line; otherwise ToDictionary reads a null source and type initialization fails. ToDictionary
    /// throws on duplicate keys, so two Classes entries that differ only in letter case would also
    /// fail here. Keys use the default case-sensitive comparer, so HasPredefined("IFCWALL") is true
    /// but "IfcWall" finds nothing and returns false. HasPredefined("IFCVIRTUALELEMENT") is false
    /// because its Ifc4 value is null. HasPredefined("IFCCURTAINWALL") is true because an empty
    /// array is not null. Only this Ifc4 table is consulted, so an Ifc43-only class such as IfcRail
    /// also returns false.
    /// </summary>
    private static readonly Dictionary<string, string[]?> UpperClasses = Classes.ToDictionary(
        kv => kv.Key.ToUpperInvariant(), kv => kv.Value);

    /// <summary>Whether an upper-case class name has a PredefinedType of its own in Ifc4.</summary>
    internal static bool HasPredefined(string upper) => UpperClasses.TryGetValue(upper, out var values) && values != null;

    /// <summary>
    /// The Ifc43 PredefinedType values of the classes that are new since Ifc4 or have gained values there.
    /// </summary>
    private static readonly Dictionary<string, string[]?> Classes43 = new()
    {
        ["IfcShadingDevice"] = new[] { "JALOUSIE", "SHUTTER", "AWNING", "LOUVER" },
        ["IfcSlab"] = new[] { "FLOOR", "ROOF", "LANDING", "BASESLAB", "APPROACH_SLAB", "PAVING", "WEARING",
            "SIDEWALK", "TRACKSLAB" },
        ["IfcElementAssembly"] = new[] { "ACCESSORY_ASSEMBLY", "ARCH", "BEAM_GRID", "BRACED_FRAME",
            "GIRDER", "REINFORCEMENT_UNIT", "RIGID_FRAME", "SLAB_FIELD", "TRUSS", "ABUTMENT", "PIER", "PYLON",
            "CROSS_BRACING", "DECK", "MAST", "SIGNALASSEMBLY", "GRID", "SHELTER", "SUPPORTINGASSEMBLY",
            "SUSPENSIONASSEMBLY", "TRACTION_SWITCHING_ASSEMBLY", "TRACKPANEL", "TURNOUTPANEL",
            "DILATATIONPANEL", "RAIL_MECHANICAL_EQUIPMENT_ASSEMBLY", "ENTRANCEWORKS", "SUMPBUSTER",
            "TRAFFIC_CALMING_DEVICE" },
        // The railway and earthworks vocabulary Ifc4 lacks.
        ["IfcRail"] = new[] { "RACKRAIL", "BLADE", "GUARDRAIL", "STOCKRAIL", "CHECKRAIL", "RAIL" },
        ["IfcTrackElement"] = new[] { "TRACKENDOFALIGNMENT", "BLOCKINGDEVICE", "VEHICLESTOP", "SLEEPER",
            "HALF_SET_OF_BLADES", "SPEEDREGULATOR", "DERAILER", "FROG" },
        ["IfcCourse"] = new[] { "ARMOUR", "FILTER", "BALLASTBED", "CORE", "PAVEMENT", "PROTECTION" },
        ["IfcKerb"] = System.Array.Empty<string>(),
        ["IfcEarthworksFill"] = new[] { "BACKFILL", "COUNTERWEIGHT", "EMBANKMENT", "SLOPEFILL",
            "SUBGRADE", "SUBGRADEBED", "TRANSITIONSECTION" },
        ["IfcSignal"] = new[] { "VISUAL", "AUDIO", "MIXED" },
        // Ifc4 left IfcVirtualElement untyped; Ifc43 gives it a PredefinedType.
        ["IfcVirtualElement"] = new[] { "BOUNDARY", "CLEARANCE", "PROVISIONFORVOID" },
    };
    /// <summary>The Ifc4 PredefinedType values of IfcElementAssembly.</summary>
    private static readonly string[] AssemblyTypes4 = { "ACCESSORY_ASSEMBLY", "ARCH", "BEAM_GRID",
        "BRACED_FRAME", "GIRDER", "REINFORCEMENT_UNIT", "RIGID_FRAME", "SLAB_FIELD", "TRUSS" };

    /// <summary>The classes for which a common property set is predefined.</summary>
    private static readonly HashSet<string> CommonSets = new(new[] { "IfcWall", "IfcSlab", "IfcRoof", "IfcColumn", "IfcBeam",
        "IfcFooting", "IfcDoor", "IfcWindow", "IfcMember", "IfcPlate", "IfcCovering", "IfcRailing", "IfcStair",
        "IfcRamp", "IfcChimney", "IfcBuildingElementProxy", "IfcTransportElement" });
}
