/*
 * Gives IFC entity and relationship class names as string constants, so callers compare against
 * one spelling instead of literals. The values are the exact IFC schema names and match
 * case-sensitively when held in a default string set, as in the spatial index, which builds cells
 * only for Wall.
 */
namespace Zensaren.Model;

/// The IFC classes and relationship classes this model distinguishes.
public static class IfcClass
{
    /// <summary>
    /// Project, Site, Building, BuildingStorey and Space are the IFC spatial levels that
    /// RelAggregates and RelContainedInSpatialStructure tie elements into.
    /// </summary>
    public const string Project = "IfcProject";
    public const string Site = "IfcSite";
    public const string Building = "IfcBuilding";
    public const string BuildingStorey = "IfcBuildingStorey";
    public const string Space = "IfcSpace";
    public const string Wall = "IfcWall";
    /// <summary>
    /// Each Type constant names a shared type object that RelDefinesByType links to its
    /// occurrences, such as walls to a WallType.
    /// </summary>
    public const string WallType = "IfcWallType";
    public const string Slab = "IfcSlab";
    public const string Roof = "IfcRoof";
    public const string Grid = "IfcGrid";
    public const string Annotation = "IfcAnnotation";
    public const string SlabType = "IfcSlabType";
    public const string Column = "IfcColumn";
    public const string ColumnType = "IfcColumnType";
    public const string Beam = "IfcBeam";
    public const string BeamType = "IfcBeamType";
    public const string Footing = "IfcFooting";
    public const string FootingType = "IfcFootingType";
    /// <summary>
    /// An opening element voids its host through RelVoidsElement, and a door or window fills it
    /// through RelFillsElement.
    /// </summary>
    public const string OpeningElement = "IfcOpeningElement";
    public const string Door = "IfcDoor";
    public const string DoorType = "IfcDoorType";
    public const string Window = "IfcWindow";
    public const string WindowType = "IfcWindowType";
    public const string Stair = "IfcStair";
    public const string StairType = "IfcStairType";
    public const string StairFlight = "IfcStairFlight";
    public const string Ramp = "IfcRamp";
    public const string RampType = "IfcRampType";
    public const string RampFlight = "IfcRampFlight";
    public const string GeographicElement = "IfcGeographicElement";
    public const string EarthworksCut = "IfcEarthworksCut";
    public const string Pavement = "IfcPavement";
    public const string BuildingElementProxy = "IfcBuildingElementProxy";
    /// <summary>
    /// These are what RelAssociatesMaterial attaches to elements or types.
    /// </summary>
    public const string Material = "IfcMaterial";
    public const string MaterialLayerSet = "IfcMaterialLayerSet";
    public const string MaterialLayerSetUsage = "IfcMaterialLayerSetUsage";
    public const string RelAggregates = "IfcRelAggregates";
    public const string RelContainedInSpatialStructure = "IfcRelContainedInSpatialStructure";
    public const string RelDefinesByType = "IfcRelDefinesByType";
    public const string RelAssociatesMaterial = "IfcRelAssociatesMaterial";
    public const string RelVoidsElement = "IfcRelVoidsElement";
    public const string RelFillsElement = "IfcRelFillsElement";
    public const string RelConnectsPathElements = "IfcRelConnectsPathElements";
    public const string RelInterferesElements = "IfcRelInterferesElements";
    public const string RelConnectsElements = "IfcRelConnectsElements";
}
