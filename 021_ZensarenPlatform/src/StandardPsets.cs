/*
 * Holds a fixed catalogue of standard property sets and checks a requested property write against
 * it. Each Set names the IFC classes it applies to and maps its property names to a value-type
 * token. Check is the entry point. It trims the set name and treats an empty name or Own as no
 * set. For a "Pset_" name it finds the catalogue entry, matches the class through AppliesTo and
 * returns the property's token. Any other name comes back as given, unless it starts with "Qto_"
 * or matches a reserved name; those throw CommandException. ToJson publishes the same data as
 * JSON, and MaterialMeasures maps each material property name to an IFC measure-type class name.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>
/// The IFC 4.3 standard property sets Zensaren knows, with their properties and the type of each value.
/// A set of the project's own is <c>Zensaren_…</c>; a <c>Qto_…</c> set is refused by <see cref="Check"/>:
/// quantities are computed, never typed.
/// </summary>
public static class StandardPsets
{
    /// <summary>
    /// Name is compared with ordinal == in Check, so catalogue names must be spelled and cased
    /// exactly. Classes holds base class names only, because AppliesTo also accepts each one with
    /// "Type" appended. The values in Properties are one of the six tokens below.
    /// </summary>
    public sealed record Set(string Name, string[] Classes, IReadOnlyDictionary<string, string> Properties);

    /// <summary>The value-type tokens: «text» «bool» «number» «length» «area» «angle».</summary>
    private const string T = "text"; private const string B = "bool"; private const string N = "number"; private const string L = "length";
    /// <summary>
    /// These tokens are the only values used in All's property maps. Check hands them back
    /// unchanged as its Type, and ToJson writes them out as plain strings.
    /// </summary>
    private const string A = "area"; private const string G = "angle";

    /// <summary>
    /// Builds an ordinal, case-sensitive map, so Check finds "IsExternal" but not "isexternal".
    /// ToDictionary throws on a repeated property name, so a duplicate inside one set would fail
    /// when the class's static fields are first initialised.
    /// </summary>
    private static Dictionary<string, string> P(params (string, string)[] props) =>
        props.ToDictionary(p => p.Item1, p => p.Item2, StringComparer.Ordinal);

    /// <summary>The IFC 4.3 standard property sets.</summary>
    public static readonly IReadOnlyList<Set> All =
    [
        // ----- type-level element Psets (PsetDef scope [Type], i.e. X / XType) ------------
        new("Pset_WallCommon", ["IfcWall", "IfcCurtainWall"], P(
            ("Reference", T), ("Status", T), ("AcousticRating", T), ("FireRating", T), ("Combustible", B), ("SurfaceSpreadOfFlame", T),
            ("ThermalTransmittance", N), ("IsExternal", B), ("ExtendToStructure", B), ("LoadBearing", B), ("Compartmentation", B))),
        // Only the properties it shares with Pset_WallCommon, so a curtain wall is not left without
        // IsExternal/ThermalTransmittance.
        new("Pset_CurtainWallCommon", ["IfcCurtainWall"], P(
            ("Reference", T), ("Status", T), ("AcousticRating", T), ("FireRating", T), ("Combustible", B), ("SurfaceSpreadOfFlame", T),
            ("ThermalTransmittance", N), ("IsExternal", B))),
        new("Pset_SlabCommon", ["IfcSlab"], P(
            ("Reference", T), ("Status", T), ("AcousticRating", T), ("FireRating", T), ("Combustible", B), ("SurfaceSpreadOfFlame", T),
            ("ThermalTransmittance", N), ("IsExternal", B), ("LoadBearing", B), ("PitchAngle", G), ("Compartmentation", B))),
        new("Pset_RoofCommon", ["IfcRoof"], P(
            ("Reference", T), ("Status", T), ("AcousticRating", T), ("FireRating", T), ("ThermalTransmittance", N), ("IsExternal", B),
            ("ProjectedArea", A), ("TotalArea", A))),
        new("Pset_ColumnCommon", ["IfcColumn"], P(
            ("Reference", T), ("Status", T), ("Slope", G), ("Roll", G), ("IsExternal", B), ("ThermalTransmittance", N),
            ("LoadBearing", B), ("FireRating", T))),
        new("Pset_BeamCommon", ["IfcBeam"], P(
            ("Reference", T), ("Status", T), ("Span", L), ("Slope", G), ("Roll", G), ("IsExternal", B), ("ThermalTransmittance", N),
            ("LoadBearing", B), ("FireRating", T))),
        new("Pset_MemberCommon", ["IfcMember"], P(
            ("Reference", T), ("Status", T), ("Span", L), ("Slope", G), ("Roll", G), ("IsExternal", B), ("ThermalTransmittance", N),
            ("LoadBearing", B), ("FireRating", T))),
        new("Pset_PlateCommon", ["IfcPlate"], P(
            ("Reference", T), ("Status", T), ("AcousticRating", T), ("FireRating", T), ("ThermalTransmittance", N), ("IsExternal", B),
            ("LoadBearing", B))),
        new("Pset_FootingCommon", ["IfcFooting"], P(("Reference", T), ("Status", T), ("LoadBearing", B))),
        new("Pset_DoorCommon", ["IfcDoor"], P(
            ("Reference", T), ("Status", T), ("FireRating", T), ("AcousticRating", T), ("SecurityRating", T),
            ("DurabilityRating", T), ("HygrothermalRating", T), ("WaterTightnessRating", T), ("MechanicalLoadRating", T), ("WindLoadRating", T),
            ("Infiltration", N), ("IsExternal", B), ("ThermalTransmittance", N), ("GlazingAreaFraction", N),
            ("HandicapAccessible", B), ("FireExit", B), ("HasDrive", B), ("SelfClosing", B), ("SmokeStop", B))),
        new("Pset_WindowCommon", ["IfcWindow"], P(
            ("Reference", T), ("Status", T), ("AcousticRating", T), ("FireRating", T), ("SecurityRating", T),
            ("IsExternal", B), ("Infiltration", N), ("ThermalTransmittance", N), ("GlazingAreaFraction", N),
            ("HasSillExternal", B), ("HasSillInternal", B), ("HasDrive", B), ("SmokeStop", B), ("FireExit", B),
            ("WaterTightnessRating", T), ("MechanicalLoadRating", T), ("WindLoadRating", T))),
        new("Pset_CoveringCommon", ["IfcCovering"], P(
            ("Reference", T), ("Status", T), ("AcousticRating", T), ("FlammabilityRating", T), ("FragilityRating", T),
            ("Combustible", B), ("SurfaceSpreadOfFlame", T), ("Finish", T), ("IsExternal", B), ("ThermalTransmittance", N), ("FireRating", T))),
        new("Pset_RailingCommon", ["IfcRailing"], P(
            ("Reference", T), ("Status", T), ("Height", L), ("Diameter", L), ("IsExternal", B))),
        new("Pset_StairCommon", ["IfcStair"], P(
            ("Reference", T), ("Status", T), ("NumberOfRiser", N), ("NumberOfTreads", N), ("RiserHeight", L), ("TreadLength", L),
            ("NosingLength", L), ("WalkingLineOffset", L), ("TreadLengthAtOffset", L), ("TreadLengthAtInnerSide", L), ("WaistThickness", L),
            ("RequiredHeadroom", L), ("HandicapAccessible", B), ("HasNonSkidSurface", B), ("IsExternal", B),
            ("ThermalTransmittance", N), ("LoadBearing", B), ("FireRating", T), ("FireExit", B))),
        new("Pset_RampCommon", ["IfcRamp"], P(
            ("Reference", T), ("Status", T), ("RequiredHeadroom", L), ("RequiredSlope", G), ("HandicapAccessible", B),
            ("HasNonSkidSurface", B), ("IsExternal", B), ("ThermalTransmittance", N), ("LoadBearing", B), ("FireRating", T), ("FireExit", B))),
        new("Pset_ChimneyCommon", ["IfcChimney"], P(
            ("Reference", T), ("Status", T), ("NumberOfDrafts", N), ("AcousticRating", T), ("FireRating", T), ("LoadBearing", B),
            ("IsExternal", B), ("ThermalTransmittance", N))),
        new("Pset_TransportElementCommon", ["IfcTransportElement"], P(
            ("Reference", T), ("Status", T), ("CapacityPeople", N), ("CapacityWeight", N), ("FireExit", B))),
        new("Pset_TransportElementElevator", ["IfcTransportElement"], P(
            ("FireFightingLift", B), ("ClearWidth", L), ("ClearDepth", L), ("ClearHeight", L))),
        new("Pset_BuildingElementProxyCommon", ["IfcBuildingElementProxy"], P(
            ("Reference", T), ("Status", T), ("IsExternal", B), ("ThermalTransmittance", N), ("LoadBearing", B), ("FireRating", T))),
        new("Pset_SpaceCommon", ["IfcSpace"], P(
            ("Reference", T), ("IsExternal", B), ("GrossPlannedArea", A), ("NetPlannedArea", A), ("PubliclyAccessible", B), ("HandicapAccessible", B))),
        new("Pset_MaterialCommon", ["IfcMaterial"], P(
            ("MolecularWeight", N), ("Porosity", N), ("MassDensity", N))),
        new("Pset_MaterialThermal", ["IfcMaterial"], P(
            ("SpecificHeatCapacity", N), ("BoilingPoint", N), ("FreezingPoint", N), ("ThermalConductivity", N))),
        new("Pset_MaterialHygroscopic", ["IfcMaterial"], P(
            ("UpperVaporResistanceFactor", N), ("LowerVaporResistanceFactor", N), ("IsothermalMoistureCapacity", N),
            ("VaporPermeability", N), ("MoistureDiffusivity", N))),
        new("Pset_MaterialMechanical", ["IfcMaterial"], P(
            ("DynamicViscosity", N), ("YoungModulus", N), ("ShearModulus", N), ("PoissonRatio", N), ("ThermalExpansionCoefficient", N))),
        new("Pset_MaterialConcrete", ["IfcMaterial"], P(
            ("CompressiveStrength", N), ("MaxAggregateSize", L), ("AdmixturesDescription", T), ("Workability", T),
            ("WaterImpermeability", T), ("ProtectivePoreRatio", N))),
        new("Pset_MaterialSteel", ["IfcMaterial"], P(
            ("YieldStress", N), ("UltimateStress", N), ("UltimateStrain", N), ("HardeningModule", N),
            ("ProportionalStress", N), ("PlasticStrain", N))),
        new("Pset_MaterialWood", ["IfcMaterial"], P(
            ("Species", T), ("StrengthGrade", T), ("AppearanceGrade", T), ("MoistureContent", N))),
    ];

    /// <summary>A material Pset property name → its IFC <i>measure type class</i>.</summary>
    public static readonly IReadOnlyDictionary<string, string> MaterialMeasures =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["MolecularWeight"] = "IFCMOLECULARWEIGHTMEASURE", ["Porosity"] = "IFCNORMALISEDRATIOMEASURE", ["MassDensity"] = "IFCMASSDENSITYMEASURE",
            ["SpecificHeatCapacity"] = "IFCSPECIFICHEATCAPACITYMEASURE", ["BoilingPoint"] = "IFCTHERMODYNAMICTEMPERATUREMEASURE",
            ["FreezingPoint"] = "IFCTHERMODYNAMICTEMPERATUREMEASURE", ["ThermalConductivity"] = "IFCTHERMALCONDUCTIVITYMEASURE",
            ["UpperVaporResistanceFactor"] = "IFCPOSITIVERATIOMEASURE", ["LowerVaporResistanceFactor"] = "IFCPOSITIVERATIOMEASURE",
            ["IsothermalMoistureCapacity"] = "IFCISOTHERMALMOISTURECAPACITYMEASURE", ["VaporPermeability"] = "IFCVAPORPERMEABILITYMEASURE",
            ["MoistureDiffusivity"] = "IFCMOISTUREDIFFUSIVITYMEASURE", ["DynamicViscosity"] = "IFCDYNAMICVISCOSITYMEASURE",
            ["YoungModulus"] = "IFCMODULUSOFELASTICITYMEASURE", ["ShearModulus"] = "IFCMODULUSOFELASTICITYMEASURE", ["PoissonRatio"] = "IFCPOSITIVERATIOMEASURE",
            ["ThermalExpansionCoefficient"] = "IFCTHERMALEXPANSIONCOEFFICIENTMEASURE", ["CompressiveStrength"] = "IFCPRESSUREMEASURE",
            ["ProtectivePoreRatio"] = "IFCNORMALISEDRATIOMEASURE", ["YieldStress"] = "IFCPRESSUREMEASURE", ["UltimateStress"] = "IFCPRESSUREMEASURE",
            ["UltimateStrain"] = "IFCPOSITIVERATIOMEASURE", ["HardeningModule"] = "IFCMODULUSOFELASTICITYMEASURE", ["ProportionalStress"] = "IFCPRESSUREMEASURE",
            ["PlasticStrain"] = "IFCPOSITIVERATIOMEASURE", ["MoistureContent"] = "IFCPOSITIVERATIOMEASURE",
        };

    /// <summary>The project's own property set for materials.</summary>
    public const string MaterialOwn = "Zensaren_Material";

    /// <summary>The project's own property set for elements; <see cref="Check"/> lets any property into it.</summary>
    public const string Own = "Zensaren_Parameters";

    /// <summary>Zensaren's own sets, which cannot be written by hand.</summary>
    public static readonly string[] Reserved = ["Zensaren_Intent", "Zensaren_Phase"];

    /// <summary>
    /// The prefix test ignores case, so "pset_wallcommon" counts as standard. It then fails the
    /// exact catalogue lookup in Check with a "not a standard property set" error. Check only calls
    /// this after ruling out a null or empty name.
    /// </summary>
    public static bool IsStandard(string pset) => pset.StartsWith("Pset_", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a set is for an IFC class, the class itself or its <c>…Type</c>.</summary>
    public static bool AppliesTo(Set set, string ifcClass) =>
        set.Classes.Any(c => c == ifcClass || c + "Type" == ifcClass || (c == "IfcCurtainWall" && ifcClass == "IfcCurtainWallType"));

    /// <summary>Checks that a property may be written into a set for an IFC class. Returns the set's name and,
    /// for a standard set, the property's value type; <c>(null, null)</c> for no set or <see cref="Own"/>.</summary>
    public static (string? Name, string? Type) Check(string ifcClass, string? pset, string name)
    {
        // Trimming lets " Pset_WallCommon " match the catalogue. The null-conditional keeps a null
        // set name null, so it reaches the empty test below instead of throwing.
        var p = pset?.Trim();
        // A null, empty or whitespace-only name, or exactly Own, gives (null, null). The Own
        // comparison is ordinal, so "zensaren_parameters" falls through and is returned at the end
        // as a custom set of that spelling.
        if (string.IsNullOrEmpty(p) || p == Own) return (null, null);

        // The standard branch runs before the Qto_ and reserved tests. So every name with a Pset_
        // prefix, in any case, is settled here and never reaches them.
        if (IsStandard(p))
        {
            // The lookup is an exact ordinal match on Name. Any Pset_ name missing from All ends
            // here, which is why the message warns that a custom set must not use that prefix.
            var set = All.FirstOrDefault(s => s.Name == p)
                ?? throw new CommandException($"„{p}” is not a standard property set Zensaren knows; a set of your own must not start with „Pset_”.");
            // Pset_CurtainWallCommon accepts IfcCurtainWall and, via the appended "Type",
            // IfcCurtainWallType. Pset_WallCommon accepts IfcWall, IfcWallType, IfcCurtainWall and
            // IfcCurtainWallType. A class not listed in either form, such as IfcWallStandardCase,
            // throws here.
            if (!AppliesTo(set, ifcClass))
                throw new CommandException($"{set.Name} is not for {ifcClass}.");
            // Property names are matched with case. The error lists every valid key of the set,
            // comma-separated, in the map's enumeration order, so the user can see the accepted
            // spellings.
            if (!set.Properties.TryGetValue(name, out var type))
                throw new CommandException($"{set.Name} has no property „{name}” ({string.Join(", ", set.Properties.Keys)}).");
            // Returns the catalogue's name, which equals the trimmed input here, and the token.
            // Worked example: Check("IfcBeam", "Pset_BeamCommon", "Span") gives
            // ("Pset_BeamCommon", "length").
            return (set.Name, type);
        }

        // Quantity sets are refused whatever their case, so "qto_WallBaseQuantities" is rejected
        // here too.
        if (p.StartsWith("Qto_", StringComparison.OrdinalIgnoreCase))
            throw new CommandException("„Qto_” sets are IFC's quantities: Zensaren computes them.");

        // Reserved names are matched without regard to case, so "zensaren_phase" is refused. Own, by
        // contrast, must match exactly above.
        if (Reserved.Contains(p, StringComparer.OrdinalIgnoreCase) || p.StartsWith("Pset_Zensaren", StringComparison.OrdinalIgnoreCase))
            throw new CommandException($"„{p}” is Zensaren's own set: it cannot be written by hand.");

        // A custom set name is returned trimmed with a null type, because only catalogue sets
        // carry a token. Worked example: Check("IfcWall", " MySet ", "Colour") gives ("MySet",
        // null) without checking the property name.
        return (p, null);
    }

    /// <summary>
    /// Builds a new JsonObject on every call, emitting only Own, Reserved and All. The arrays keep
    /// the order of Reserved and All, and each string is cast to JsonNode so it becomes a JSON
    /// string value.
    /// </summary>
    public static JsonObject ToJson() => new()
    {
        ["own"] = Own,
        ["reserved"] = new JsonArray(Reserved.Select(r => (JsonNode)r).ToArray()),
        ["sets"] = new JsonArray(All.Select(s => (JsonNode)new JsonObject
        {
            // Each set becomes an object with its name, its class list and a properties object
            // mapping each property name to its token string. The properties object's constructor
            // throws on repeated keys, but keys from a Set's map are already unique.
            ["name"] = s.Name,
            ["classes"] = new JsonArray(s.Classes.Select(c => (JsonNode)c).ToArray()),
            ["properties"] = new JsonObject(s.Properties.Select(kv => KeyValuePair.Create<string, JsonNode?>(kv.Key, kv.Value))),
        }).ToArray()),
    };
}
