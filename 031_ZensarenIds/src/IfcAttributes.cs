/*
 * Maps an IFC class name and an instance's argument count to a positional list of attribute names,
 * so that an argument can be looked up by name. The small base arrays are built by chaining, and
 * they feed both the per-class table and the fallbacks. Of tries the IFC2X3 table first, then the
 * general table, then spatial, type and element guesses. Fit then trims or pads the chosen list to
 * the argument count. Class names must already be upper case, because every lookup uses the
 * default case-sensitive comparison.
 */
namespace Zensaren.Ids;

/// <summary>
/// Attribute names per IFC class, so attributes can be referred to by name. Classes
/// outside the table get the spatial, type or element names, fitted to the argument count.
/// </summary>
public static class IfcAttributes
{
    /// <summary>
    /// Each base array extends the one before it, so the lengths are fixed: Root 4, Object 5,
    /// Product 7, Element 8, TypeObject 6, TypeProduct 8, ElementType 9 and Spatial 9. The
    /// fallbacks in Of rely on these lengths when they pick a list by argument count.
    /// </summary>
    private static readonly string[] Root = ["GlobalId", "OwnerHistory", "Name", "Description"];
    private static readonly string[] Object = [.. Root, "ObjectType"];
    private static readonly string[] Product = [.. Object, "ObjectPlacement", "Representation"];
    private static readonly string[] Element = [.. Product, "Tag"];
    private static readonly string[] TypeObject = [.. Root, "ApplicableOccurrence", "HasPropertySets"];
    private static readonly string[] TypeProduct = [.. TypeObject, "RepresentationMaps", "Tag"];
    private static readonly string[] ElementType = [.. TypeProduct, "ElementType"];
    private static readonly string[] Spatial = [.. Product, "LongName", "CompositionType"];

    /// <summary>
    /// Keys are upper-case class names and values give attribute names in argument order. Entries
    /// such as IFCGROUP and IFCSYSTEM hold the Object array itself, not a copy of it.
    /// </summary>
    private static readonly Dictionary<string, string[]> Known = new()
    {
        // IfcContext
        ["IFCPROJECT"] = [.. Object, "LongName", "Phase", "RepresentationContexts", "UnitsInContext"],
        ["IFCPROJECTLIBRARY"] = [.. Object, "LongName", "Phase", "RepresentationContexts", "UnitsInContext"],
        // IfcSpatialElement + Spatial
        ["IFCSITE"] = [.. Spatial, "RefLatitude", "RefLongitude", "RefElevation", "LandTitleNumber", "SiteAddress"],
        ["IFCBUILDING"] = [.. Spatial, "ElevationOfRefHeight", "ElevationOfTerrain", "BuildingAddress"],
        ["IFCBUILDINGSTOREY"] = [.. Spatial, "Elevation"],
        ["IFCSPACE"] = [.. Spatial, "PredefinedType", "ElevationWithFlooring"],
        ["IFCSPATIALZONE"] = [.. Product, "LongName", "PredefinedType"],
        ["IFCEXTERNALSPATIALELEMENT"] = [.. Product, "LongName", "PredefinedType"],
        // Product occurrences
        ["IFCDOOR"] = [.. Element, "OverallHeight", "OverallWidth", "PredefinedType", "OperationType", "UserDefinedOperationType"],
        ["IFCWINDOW"] = [.. Element, "OverallHeight", "OverallWidth", "PredefinedType", "PartitioningType", "UserDefinedPartitioningType"],
        ["IFCSTAIRFLIGHT"] = [.. Element, "NumberOfRisers", "NumberOfTreads", "RiserHeight", "TreadLength", "PredefinedType"],
        ["IFCPILE"] = [.. Element, "PredefinedType", "ConstructionType"],
        ["IFCELEMENTASSEMBLY"] = [.. Element, "AssemblyPlace", "PredefinedType"],
        ["IFCREINFORCINGBAR"] = [.. Element, "SteelGrade", "NominalDiameter", "CrossSectionArea", "BarLength", "PredefinedType", "BarSurface"],
        ["IFCMECHANICALFASTENER"] = [.. Element, "NominalDiameter", "NominalLength", "PredefinedType"],
        ["IFCDISTRIBUTIONPORT"] = [.. Product, "FlowDirection", "PredefinedType", "SystemType"],
        ["IFCGRID"] = [.. Product, "UAxes", "VAxes", "WAxes", "PredefinedType"],
        ["IFCANNOTATION"] = [.. Product, "PredefinedType"],
        ["IFCALIGNMENT"] = [.. Product, "PredefinedType"],
        ["IFCPROXY"] = [.. Product, "ProxyType", "Tag"],
        // Systems, groups, resources
        ["IFCGROUP"] = Object,
        ["IFCSYSTEM"] = Object,
        ["IFCZONE"] = [.. Object, "LongName"],
        ["IFCDISTRIBUTIONSYSTEM"] = [.. Object, "LongName", "PredefinedType"],
        ["IFCDISTRIBUTIONCIRCUIT"] = [.. Object, "LongName", "PredefinedType"],
        ["IFCBUILDINGSYSTEM"] = [.. Object, "PredefinedType", "LongName"],
        ["IFCBUILTSYSTEM"] = [.. Object, "PredefinedType", "LongName"],
        ["IFCSTRUCTURALANALYSISMODEL"] = [.. Object, "PredefinedType", "OrientationOf2DPlane", "LoadedBy", "HasResults", "SharedPlacement"],
        ["IFCACTOR"] = [.. Object, "TheActor"],
        ["IFCOCCUPANT"] = [.. Object, "TheActor", "PredefinedType"],
        ["IFCTASK"] = [.. Object, "Identification", "LongDescription", "Status", "WorkMethod", "IsMilestone", "Priority", "TaskTime", "PredefinedType"],
        ["IFCPROCEDURE"] = [.. Object, "Identification", "LongDescription", "PredefinedType"],
        ["IFCEVENT"] = [.. Object, "Identification", "LongDescription", "PredefinedType", "EventTriggerType", "UserDefinedEventTriggerType", "EventOccurenceTime"],
        ["IFCCOSTITEM"] = [.. Object, "Identification", "PredefinedType", "CostValues", "CostQuantities"],
        ["IFCCOSTSCHEDULE"] = [.. Object, "Identification", "PredefinedType", "Status", "SubmittedOn", "UpdateDate"],
        ["IFCWORKSCHEDULE"] = [.. Object, "Identification", "CreationDate", "Creators", "Purpose", "Duration", "TotalFloat", "StartTime", "FinishTime", "PredefinedType"],
        ["IFCWORKPLAN"] = [.. Object, "Identification", "CreationDate", "Creators", "Purpose", "Duration", "TotalFloat", "StartTime", "FinishTime", "PredefinedType"],
        // Element types
        ["IFCDOORTYPE"] = [.. ElementType, "PredefinedType", "OperationType", "ParameterTakesPrecedence", "UserDefinedOperationType"],
        ["IFCWINDOWTYPE"] = [.. ElementType, "PredefinedType", "PartitioningType", "ParameterTakesPrecedence", "UserDefinedPartitioningType"],
        ["IFCDOORSTYLE"] = [.. TypeProduct, "OperationType", "ConstructionType", "ParameterTakesPrecedence", "Sizeable"],
        ["IFCWINDOWSTYLE"] = [.. TypeProduct, "ConstructionType", "OperationType", "ParameterTakesPrecedence", "Sizeable"],
        ["IFCSPACETYPE"] = [.. ElementType, "PredefinedType", "LongName"],
        ["IFCTASKTYPE"] = [.. TypeObject, "Identification", "LongDescription", "ProcessType", "PredefinedType", "WorkMethod"],
        // Materials
        ["IFCMATERIAL"] = ["Name", "Description", "Category"],
        ["IFCMATERIALLAYERSET"] = ["MaterialLayers", "LayerSetName", "Description"],
        ["IFCMATERIALLAYER"] = ["Material", "LayerThickness", "IsVentilated", "Name", "Description", "Category", "Priority"],
        ["IFCMATERIALPROFILESET"] = ["Name", "Description", "MaterialProfiles", "CompositeProfile"],
        ["IFCMATERIALCONSTITUENTSET"] = ["Name", "Description", "MaterialConstituents"],
        // Element-part properties
        ["IFCDOORLININGPROPERTIES"] = [.. Root, "LiningDepth", "LiningThickness", "ThresholdDepth", "ThresholdThickness", "TransomThickness", "TransomOffset", "LiningOffset", "ThresholdOffset", "CasingThickness", "CasingDepth", "ShapeAspectStyle", "LiningToPanelOffsetX", "LiningToPanelOffsetY"],
        ["IFCDOORPANELPROPERTIES"] = [.. Root, "PanelDepth", "PanelOperation", "PanelWidth", "PanelPosition", "ShapeAspectStyle"],
        ["IFCWINDOWLININGPROPERTIES"] = [.. Root, "LiningDepth", "LiningThickness", "TransomThickness", "MullionThickness", "FirstTransomOffset", "SecondTransomOffset", "FirstMullionOffset", "SecondMullionOffset", "ShapeAspectStyle", "LiningOffset", "LiningToPanelOffsetX", "LiningToPanelOffsetY"],
        ["IFCWINDOWPANELPROPERTIES"] = [.. Root, "OperationType", "PanelPosition", "FrameDepth", "FrameThickness", "ShapeAspectStyle"],
    };

    // IFC2X3 attribute lists for the classes where they differ from the later schemas.
    private static readonly Dictionary<string, string[]> Known2X3 = new()
    {
        ["IFCDOOR"] = [.. Element, "OverallHeight", "OverallWidth"],
        ["IFCWINDOW"] = [.. Element, "OverallHeight", "OverallWidth"],
        ["IFCSPACE"] = [.. Spatial, "InteriorOrExteriorSpace", "ElevationWithFlooring"],
        ["IFCSTAIRFLIGHT"] = [.. Element, "NumberOfRiser", "NumberOfTreads", "RiserHeight", "TreadLength"],
        ["IFCMATERIAL"] = ["Name"],
        ["IFCTASK"] = [.. Object, "TaskId", "Status", "WorkMethod", "IsMilestone", "Priority"],
    };

    /// <summary>
    /// Spatial classes without their own entry get the nine Spatial names plus PredefinedType, ten
    /// names in all.
    /// </summary>
    private static readonly HashSet<string> SpatialClasses =
    [
        "IFCFACILITY", "IFCFACILITYPART", "IFCBRIDGE", "IFCBRIDGEPART",
        "IFCROAD", "IFCROADPART", "IFCRAILWAY", "IFCRAILWAYPART",
        "IFCMARINEFACILITY", "IFCMARINEPART", "IFCFACILITYPARTCOMMON",
    ];

    /// <summary>
    /// Attribute names whose values are lengths. Membership is an exact, case-sensitive match on
    /// the attribute name, not on the class.
    /// </summary>
    private static readonly HashSet<string> Lengths =
    [
        "OverallHeight", "OverallWidth", "Elevation", "ElevationWithFlooring",
        "RiserHeight", "TreadLength", "ElevationOfRefHeight", "ElevationOfTerrain",
        "RefElevation", "NominalDiameter", "BarLength", "NominalLength", "LayerThickness",
    ];

    /// <summary>
    /// Returns true only for a name spelled exactly as listed, so "elevation" gives false.
    /// </summary>
    public static bool IsLength(string name) => Lengths.Contains(name);

    /// <summary>Attribute names for a class, fitted to the instance's own argument count.</summary>
    public static IReadOnlyList<string> Of(string type, int count, string schema)
    {
        // The order of the lookups sets the priority. An IFC2X3 override wins over the general
        // table, and a listed class wins over any guess based on its name.
        string[]? table;
        // The schema must equal "IFC2X3" exactly. For example, IFCDOOR with schema IFC2X3 gets 10
        // names, ending with OverallWidth, while in any other schema it gets 13.
        if (schema == "IFC2X3" && Known2X3.TryGetValue(type, out table)) return Fit(table, count);
        if (Known.TryGetValue(type, out table)) return Fit(table, count);

        // For example, IFCBRIDGE with 10 arguments gets Spatial plus PredefinedType unchanged, and
        // with 11 arguments it gets one padded slot at the end.
        if (SpatialClasses.Contains(type))
            return Fit([.. Spatial, "PredefinedType"], count);
        // An unlisted name ending in TYPE or STYLE is treated as a type object, and the list is
        // chosen by count. With 10 or more arguments it is ElementType plus PredefinedType, so 12
        // arguments give those 10 names plus 2 padded slots. With exactly 9 it is ElementType, and
        // with fewer it is TypeProduct, so 7 arguments drop TypeProduct's last name, Tag.
        if (type.EndsWith("TYPE", StringComparison.Ordinal) || type.EndsWith("STYLE", StringComparison.Ordinal))
            return count >= 10
                ? Fit([.. ElementType, "PredefinedType"], count)
                : count == 9 ? Fit(ElementType, count) : Fit(TypeProduct, count);
        // Any other class is treated as an element. With 9 arguments it gets Element plus
        // PredefinedType, a new 9-name array that already matches the count. With any other count,
        // Element's 8 names are fitted, so IFCWALL with 8 arguments gets them as they are.
        return count == 9 ? [.. Element, "PredefinedType"] : Fit(Element, count);
    }

    /// <summary>
    /// With a matching count the same array comes back, not a copy. A smaller count returns a new
    /// array holding the first count names. A larger count appends count minus length null entries,
    /// so 12 arguments against 10 names give 2 nulls at the end.
    /// </summary>
    private static string[] Fit(string[] names, int count) =>
        count == names.Length ? names
        : count < names.Length ? names[..count]
        : [.. names, .. new string[count - names.Length]];
}
