using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The IFC element classes an element may be made as: the built, civil, geographic,
/// furnishing, transport and distribution elements of IFC4X3 below IfcElement.</summary>
public static class IfcElementClasses
{
    static readonly string[] Own =
    [
        "IfcBeam", "IfcBearing", "IfcBuildingElementProxy", "IfcChimney", "IfcColumn", "IfcCourse",
        "IfcCovering", "IfcCurtainWall", "IfcDeepFoundation", "IfcDoor", "IfcEarthworksFill", "IfcFooting",
        "IfcKerb", "IfcMember", "IfcMooringDevice", "IfcNavigationElement", "IfcPavement", "IfcPile",
        "IfcPlate", "IfcRail", "IfcRailing", "IfcRamp", "IfcRampFlight", "IfcReinforcedSoil", "IfcRoof",
        "IfcShadingDevice", "IfcSlab", "IfcStair", "IfcStairFlight", "IfcTrackElement", "IfcWall",
        "IfcWallStandardCase", "IfcWindow", "IfcBuildingElementPart", "IfcElementAssembly",
        "IfcDiscreteAccessory", "IfcFastener", "IfcMechanicalFastener", "IfcImpactProtectionDevice",
        "IfcReinforcingBar", "IfcReinforcingMesh", "IfcTendon", "IfcTendonAnchor", "IfcTendonConduit",
        "IfcSign", "IfcVibrationDamper", "IfcVibrationIsolator", "IfcCivilElement", "IfcGeographicElement",
        "IfcFurnishingElement", "IfcFurniture", "IfcSystemFurnitureElement", "IfcTransportElement",
        "IfcVirtualElement", "IfcEarthworksCut", "IfcSurfaceFeature", "IfcVoidingFeature",
        "IfcDistributionElement", "IfcDistributionFlowElement", "IfcDistributionControlElement",
    ];

    static readonly Dictionary<string, string> All = Own.Concat(IfcSchema.DistributionClasses)
        .Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(c => c, c => c, StringComparer.OrdinalIgnoreCase);

    /// <summary>The class in its schema spelling, read in any case; null when it names no element class.</summary>
    public static string? Resolve(string? cls)
    {
        var t = cls?.Trim();
        return string.IsNullOrEmpty(t) ? null : All.GetValueOrDefault(t);
    }
}
