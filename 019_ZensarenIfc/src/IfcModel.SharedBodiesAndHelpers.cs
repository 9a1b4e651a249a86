using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.ProfileLibraries;

namespace Zensaren.Ifc;

/// <summary>An IFC model as far as the drawings see it: the products in it, their footprints, the sections that
/// cut them, and the builder that modelled one well enough to trust.</summary>
public sealed partial class IfcModel
{
    /// <summary>A product's body, shared across instances. The key is the model's own identity for the thing: a
    /// map source and its transformation, or a map item and its placement. Done once per body rather than once
    /// per instance, and by keeping each type's items together the solver also batches across instances.
    /// `maps:` joins several sources at one origin, for a brep that renders as several by design.</summary>
    public List<(MeshBuilder mesh, string colour)> SharedBody(string key, ISolidBooleans booleans = null)
    {
        var o = new List<(MeshBuilder mesh, string colour)>();
        // Keys starting "maps:" hold '|'-separated parts of three ';'-separated fields: a map
        // entity id, a colour (empty for none) and a transformation for ParseXf. A part of any
        // other shape, a non-numeric id or an id not in the file is skipped, not treated as an
        // error.
        if (key.StartsWith("maps:", StringComparison.Ordinal))
        {
            // The five characters of "maps:" are dropped before splitting, so an empty remainder
            // yields one empty part, which fails the three-field check and adds nothing.
            foreach (var part in key[5..].Split('|'))
            {
                var bits = part.Split(';');
                if (bits.Length != 3 || !int.TryParse(bits[0], out var mid) || File.Entities.GetValueOrDefault(mid) is not { } m)
                    continue;
                // Every item of this source is placed by this part's transformation, which is how
                // several sources come to share one origin.
                var map = ParseXf(bits[2]);
                foreach (var item in Items(File.Get(m[1])?[3]))
                    Item(item, map, o, bits[1].Length > 0 ? bits[1] : null, booleans, 0);
            }
            // Returning here keeps a "maps:" key away from the ':' split below, which would
            // otherwise mistake "maps" for a plain key kind.
            return o;
        }
        // Plain keys are "kind:id" with an optional third field; a key with no ':' or a
        // non-numeric id returns an empty list.
        var k = key.Split(':');
        if (k.Length < 2 || !int.TryParse(k[1], out var id) || File.Entities.GetValueOrDefault(id) is not { } n)
            return o;
        // A "map" key draws the source's items untransformed, with the colour from the third field
        // when it is non-empty; any other kind reads the body items of the entity itself.
        if (k[0] == "map")
        {
            var colour = k.Length > 2 && k[2].Length > 0 ? k[2] : null;
            foreach (var item in Items(File.Get(n[1])?[3]))
                Item(item, Affine3.Identity, o, colour, booleans, 0);
        }
        else foreach (var item in BodyItems(n))
            Item(item, Affine3.Identity, o, null, booleans, 0);
        return o;
    }

    /// <summary>Whether an item is a boolean result, directly or through the source of a mapped item.</summary>
    private bool HasBooleanOperand(StepEntity item, int depth)
    {
        // The depth cap of 32 stops the walk through nested mapped items, so a source that maps
        // itself still returns instead of recursing without end.
        return item != null && depth < 32 &&
               (item.Type is "IFCBOOLEANRESULT" or "IFCBOOLEANCLIPPINGRESULT" ||
                (item.Type == "IFCMAPPEDITEM" && Items(File.Get(File.Get(item[0])?[1])?[3]).Any(x => HasBooleanOperand(x, depth + 1))));
    }

    /// <summary>Whether any of a product's representations holds a boolean result.</summary>
    private bool HasBooleanRepresentation(StepEntity e)
    {
        // Field 6 is the product's representation and field 2 its list of representations; a
        // boolean anywhere in any of them counts, not only in the body.
        return e != null && Items(File.Get(e[6])?[2]).Any(rep => Items(rep[3]).Any(x => HasBooleanOperand(x, 0)));
    }

    private static readonly HashSet<string> NotElements = new()
    {
        "IFCOPENINGELEMENT", "IFCSITE", "IFCBUILDING", "IFCBUILDINGSTOREY", "IFCANNOTATION", "IFCGRID",
        "IFCVIRTUALELEMENT", "IFCPROJECT",
    };

    /// <summary>IfcDistributionElement's concrete children: the air, water and power of a building.</summary>
    private static readonly string[] Distribution = "IfcDistributionFlowElement IfcDistributionControlElement IfcDistributionChamberElement IfcDistributionPort IfcDistributionSystem IfcDistributionCircuit IfcFlowStorageDevice IfcFlowTreatmentDevice IfcFlowMovingDevice IfcFlowInstrument IfcFlowMeter IfcEnergyConversionDevice IfcPipeSegment IfcPipeFitting IfcDuctSegment IfcDuctFitting IfcCableSegment IfcCableFitting IfcCableCarrierSegment IfcCableCarrierFitting IfcAirTerminal IfcAirTerminalBox IfcAirToAirHeatRecovery IfcActuator IfcAlarm IfcAudioVisualAppliance IfcBoiler IfcBurner IfcChiller IfcCoil IfcCommunicationsAppliance IfcCompressor IfcCondenser IfcController IfcCooledBeam IfcCoolingTower IfcDamper IfcDuctSilencer IfcElectricAppliance IfcElectricDistributionBoard IfcElectricFlowStorageDevice IfcElectricGenerator IfcElectricMotor IfcElectricTimeControl IfcEngine IfcEvaporativeCooler IfcEvaporator IfcFan IfcFilter IfcFireSuppressionTerminal IfcHeatExchanger IfcHumidifier IfcInterceptor IfcJunctionBox IfcLamp IfcLightFixture IfcMedicalDevice IfcMotorConnection IfcOutlet IfcProtectiveDevice IfcProtectiveDeviceTrippingUnit IfcPump IfcSanitaryTerminal IfcSensor IfcSolarDevice IfcSpaceHeater IfcStackTerminal IfcSwitchingDevice IfcTank IfcTransformer IfcTubeBundle IfcUnitaryControlElement IfcUnitaryEquipment IfcValve IfcWasteTerminal IfcElectricalElement IfcEquipmentElement IfcSystemFurnitureElement IfcVirtualElement IfcReinforcingMesh IfcTendon".Split(' ');

    private static readonly string[] Known =
    [
        "IfcWall", "IfcWallStandardCase", "IfcSlab", "IfcRoof", "IfcBeam", "IfcColumn",
        "IfcDoor", "IfcWindow", "IfcStair", "IfcStairFlight", "IfcRamp", "IfcRampFlight", "IfcRailing",
        "IfcCovering", "IfcCurtainWall", "IfcPlate", "IfcMember", "IfcFooting", "IfcPile",
        "IfcBuildingElementProxy", "IfcFurnishingElement", "IfcFurniture",
        // The MEP parents a Revit project's ducts, pipes, terminals and fittings arrive under.
        "IfcFlowSegment", "IfcFlowTerminal", "IfcFlowFitting", "IfcDistributionElement", "IfcGeographicElement",
        "IfcReinforcingBar", "IfcChimney", "IfcShadingDevice", "IfcTransportElement", "IfcBuildingElementPart", "IfcElementAssembly",
        "IfcDiscreteAccessory", "IfcMechanicalFastener", "IfcFastener", "IfcFlowController",
    ];

    private static readonly HashSet<string> NotBody = new()
    { "AXIS", "FOOTPRINT", "BOX", "ANNOTATION", "PROFILE", "SURFACE", "REFERENCE", "LIGHTSOURCE" };

    /// <summary>The predefined colour names and their hex values.</summary>
    private static readonly Dictionary<string, string> Predefined = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = "#000000", ["red"] = "#ff0000", ["green"] = "#00ff00", ["blue"] = "#0000ff",
        ["yellow"] = "#ffff00", ["magenta"] = "#ff00ff", ["cyan"] = "#00ffff", ["white"] = "#ffffff",
    };

    /// <summary>
    /// Shifts a by whole turns until it lies within pi of prev, so a run of angles has no 2*pi
    /// jumps. With prev = 3.0 and a = -3.0, a becomes about 3.283.
    /// </summary>
    internal static double UnwrapAngle(double a, double prev)
    {
        while (a - prev > Math.PI) a -= 2 * Math.PI;
        while (a - prev < -Math.PI) a += 2 * Math.PI;
        // Each loop steps by one turn, so the number of passes grows with how far a lies from
        // prev.
        return a;
    }

    private static Flat InterpolateFlat(Flat a, Flat b, double t)
    {
        // The result's depth is always zero; Depth and At from either end are not carried over.
        return new Flat(a.U + (b.U - a.U) * t, a.V + (b.V - a.V) * t, 0);
    }

    private readonly record struct Flat(double U, double V, double Depth, Vec3? At = null);

    /// <summary>The profile definitions a section's shape is read from.</summary>
    private static readonly string[] ProfileTypes =
    [
        "IFCISHAPEPROFILEDEF", "IFCASYMMETRICISHAPEPROFILEDEF", "IFCUSHAPEPROFILEDEF", "IFCTSHAPEPROFILEDEF",
        "IFCLSHAPEPROFILEDEF", "IFCCSHAPEPROFILEDEF", "IFCZSHAPEPROFILEDEF",
        "IFCRECTANGLEHOLLOWPROFILEDEF", "IFCCIRCLEHOLLOWPROFILEDEF", "IFCRECTANGLEPROFILEDEF",
        "IFCROUNDEDRECTANGLEPROFILEDEF", "IFCCIRCLEPROFILEDEF", "IFCELLIPSEPROFILEDEF", "IFCARBITRARYCLOSEDPROFILEDEF",
        "IFCARBITRARYPROFILEDEFWITHVOIDS", "IFCCOMPOSITEPROFILEDEF", "IFCDERIVEDPROFILEDEF",
    ];

    /// <summary>The standard property sets' names for a section's own numbers, and the display names and units
    /// a drawing labels them with.</summary>
    private static readonly Dictionary<string, (string Label, string Unit)> PsetNames = new()
    {
        ["MassPerLength"] = ("mass", "mass"),
        ["CrossSectionArea"] = ("A", "area"),
        ["Perimeter"] = ("perimeter", "length"),
        ["MomentOfInertiaY"] = ("IY", "inertia"),
        ["MomentOfInertiaZ"] = ("IZ", "inertia"),
        ["TorsionalConstantX"] = ("It", "inertia"),
        ["WarpingConstant"] = ("Iw", "warping"),
        ["MaximumSectionModulusY"] = ("WmaxY", "modulus"),
        ["MinimumSectionModulusY"] = ("WminY", "modulus"),
        ["MaximumSectionModulusZ"] = ("WmaxZ", "modulus"),
        ["MinimumSectionModulusZ"] = ("WminZ", "modulus"),
        ["PlasticShapeFactorY"] = ("psY", "ratio"),
        ["PlasticShapeFactorZ"] = ("psZ", "ratio"),
    };

    /// <summary>The recognized shapes and their IFC names, upper-cased the way Item meets them.</summary>
    private static readonly Dictionary<string, string> ItemNames = new[]
    {
        "IfcExtrudedAreaSolid", "IfcExtrudedAreaSolidTapered",
        "IfcFacetedBrep", "IfcFacetedBrepWithVoids", "IfcAdvancedBrep", "IfcPolygonalFaceSet", "IfcTriangulatedFaceSet",
        "IfcBooleanResult", "IfcBooleanClippingResult", "IfcMappedItem",
        "IfcHalfSpaceSolid", "IfcPolygonalBoundedHalfSpace", "IfcBoxedHalfSpace",
        "IfcSweptDiskSolid", "IfcRevolvedAreaSolid", "IfcShellBasedSurfaceModel", "IfcFaceBasedSurfaceModel",
        "IfcCsgSolid", "IfcBlock",
        "IfcSurfaceCurveSweptAreaSolid", "IfcFixedReferenceSweptAreaSolid",
        "IfcRectangleProfileDef", "IfcRoundedRectangleProfileDef", "IfcRectangleHollowProfileDef",
        "IfcCircleProfileDef", "IfcCircleHollowProfileDef", "IfcEllipseProfileDef",
        "IfcIShapeProfileDef", "IfcTShapeProfileDef", "IfcLShapeProfileDef", "IfcUShapeProfileDef",
        "IfcCShapeProfileDef", "IfcZShapeProfileDef",
        "IfcArbitraryClosedProfileDef", "IfcArbitraryProfileDefWithVoids", "IfcCompositeProfileDef",
        "IfcDerivedProfileDef", "IfcCenterLineProfileDef",
    }.ToDictionary(n => n.ToUpperInvariant(), n => n);

    /// <summary>A product as the drawings list it: its identity, names, storey, elevation and where it stands.</summary>
    public sealed partial record Product(int Id, string Class, string GlobalId, string Name, string ObjectType, string Tag,
        string Storey, double Elevation, Vec3 At);

    /// <summary>The loop wound counter-clockwise or clockwise as asked, reversed where it runs the other way.</summary>
    internal static List<Vec3> EnsureWinding(List<Vec3> loop, bool ccw)
    {
        // A positive Area is read as counter-clockwise. A loop already wound as asked comes back
        // as the same list; only a reversed one is a new list.
        return Area(loop) > 0 != ccw ? loop.AsEnumerable().Reverse().ToList() : loop;
    }

    /// <summary>A holed footprint as the outer/holes pair `Footprints` and the platform's extruder both take,
    /// keeping only the holes that are real loops.</summary>
    internal static List<(List<Vec3> outer, List<List<Vec3>> holes)> BuildFace(List<Vec3> outer, params List<Vec3>[] holes)
    {
        // An outer loop of fewer than three points gives no face at all rather than a degenerate
        // one, and holes under three points are dropped without a word.
        return outer.Count >= 3
            ? [(outer, holes.Where(h => h.Count >= 3).ToList())]
            : [];
    }

    /// <summary>A closed circle, or an ellipse where a second radius is given, with its chord count proportional
    /// to its size - the same angular tolerance everywhere, so nothing comes out faceted.</summary>
    internal static List<Vec3> CirclePoints(double r, double r2 = -1)
    {
        // The chord count follows the larger radius, so an ellipse is as fine as a circle of its
        // long radius. A negative r2 means a plain circle, since r2 is then used only for this
        // maximum.
        var n = Chords.Circle(Math.Max(r, r2));
        // The first point is not repeated at the end; the loop closes implicitly.
        return Enumerable.Range(0, n).Select(k => new Vec3(
            r * Math.Cos(2 * Math.PI * k / n), (r2 < 0 ? r : r2) * Math.Sin(2 * Math.PI * k / n), 0)).ToList();
    }

    private Vec3 PointFromRef(int r)
    {
        return Point(new StepRef(r));
    }

    private Vec3? TrimPoint(object trim, ref MappedRef a)
    {
        // Only a positive reference is taken as the trim's point; a trim holding only a parameter
        // value gives null.
        if (trim is not List<object> list || list.OfType<StepRef>().FirstOrDefault() is not { Id: > 0 } r)
            return null;
        return Point(r);
    }

    internal static double? TrimParameter(object trim)
    {
        // A trim list's first IfcParameterValue, if it has one.
        if (trim is not List<object> list
            || list.OfType<StepTyped>().FirstOrDefault(t => t.Type == "IFCPARAMETERVALUE") is not { } pv)
            return null;
        return Num(pv);
    }

    private bool HasNonCartesianTrim(object trim, ref MappedRef a)
    {
        // A parameter counts as non-Cartesian when there is no point to fall back on, or when the
        // preferred form is not "CARTESIAN".
        return TrimParameter(trim) != null && (TrimPoint(trim, ref a) == null || a.master != "CARTESIAN");
    }

    private Vec3? ResolveTrimPoint(object trim, ref MappedRef a, ref AxisRay b)
    {
        if (!HasNonCartesianTrim(trim, ref a))
            return TrimPoint(trim, ref a);
        // The parameter is read as a distance along the axis ray from its origin; a non-finite
        // value gives no point.
        double pv = TrimParameter(trim) ?? 0;
        return double.IsFinite(pv) ? b.origin + (b.dir * pv) : null;
    }

    private void CollectBodyFlags(StepEntity rep, int depth, ref BodyFlags a)
    {
        if (rep == null)
            return;
        Deeper(depth, rep);
        // A representation that is a 2D view is never a body: "plan" marks plan geometry and any
        // other view is ignored.
        switch (View2d(rep))
        {
            case "plan":
                a.plan = true;
                return;
            case not null:
                return;
            default:
                var sub = false;
                // A representation made of mapped items is judged by the sources it maps, not by
                // its own identifier.
                foreach (var item in Items(rep[3]))
                    if (item.Type == "IFCMAPPEDITEM" && File.Get(item[0]) is { } s)
                    {
                        sub = true;
                        CollectBodyFlags(File.Get(s[1]), depth + 1, ref a);
                    }

                // Only a representation that maps nothing and whose identifier is not in NotBody
                // counts as body; a missing identifier reads as empty and so counts.
                if (!sub && !NotBody.Contains((Str(rep[1]) ?? "").ToUpperInvariant()))
                    a.body = true;
                break;
        }
    }

    private double ScaledLength(int i, ref ProductInfo a)
    {
        // Lengths are taken as absolute and scaled to model units; a missing attribute gives zero.
        return a.Entity[i] == null ? 0 : Math.Abs(Num(a.Entity[i])) * _len;
    }

    private double ScaledTangent(int i, ref ProductInfo a)
    {
        // An angle attribute is scaled to radians before the tangent; a missing one gives zero,
        // which is also tan(0).
        return a.Entity[i] == null ? 0 : Math.Tan(Num(a.Entity[i]) * _angle);
    }

    private SectionProfile MakeSectionProfile(string kind, double h, double b, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(0d)] double tw, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(0d)] double tf, ref ProductInfo a)
    {
        return new SectionProfile
        {
            Name = a.name ?? SectionProfile.LabelOf(kind, h, b, tw, tf), Kind = kind, H = h, B = b, Tw = tw, Tf = tf,
            Material = a.material, Source = a.source,
        };
    }

    private double ExtraDouble(string f, ref ProductInfo a)
    {
        // A missing or unparseable value reads as 0, so callers cannot tell it apart from a real
        // zero; ExtraNullableDouble keeps the difference.
        return a.extra.TryGetValue(f, out var s)
                && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : 0;
    }

    /// <summary>An extra property's text, or null where it is missing or empty.</summary>
    private string ExtraString(string f, ref ProductInfo a)
    {
        return a.extra.TryGetValue(f, out var s) && s.Length > 0 ? s : null;
    }

    private double? ExtraNullableDouble(string f, ref ProductInfo a)
    {
        return ExtraString(f, ref a) is { } s
               && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
    }

    private void CollectItem(StepEntity item, Affine3 at, int depth, ref FootprintContext a)
    {
        // The context holds only the transform; the geometric set and mapped cases pass it on
        // down.
        var b = new PlacementContext { transform = at };
        Deeper(depth, item);
        switch (item.Type)
        {
            case "IFCGEOMETRICCURVESET" or "IFCGEOMETRICSET":
                foreach (var x in Items(item[0]))
                    CollectItem(x, b.transform, depth + 1, ref a);
                return;
            case "IFCMAPPEDITEM":
                var src = File.Get(item[0]);
                // The mapped transform is applied first after the outer placement, then the
                // source's own axis placement, so nested maps compose from the outside in.
                var k = b.transform.Then(Operator(File.Get(item[1])))
                    .Then(Axis2(src?[0]));
                foreach (var x in Items(File.Get(src?[1])?[3]))
                    CollectItem(x, k, depth + 1, ref a);
                return;
        }

        var pts = Curve(item).Select(b.ProjectToPlane).ToList();
        // A closing point that repeats the first within 1e-6 is dropped, so a closed polyline and
        // an open one give the same loop.
        if (pts.Count >= 3 && (pts[0] - pts[^1]).Length < 1e-6)
            pts.RemoveAt(pts.Count - 1);

        // Loops with near-zero area after projection, such as curves seen edge-on, are skipped
        // rather than added as slivers.
        if (pts.Count >= 3 && Math.Abs(Polygon2.SignedArea(pts)) > 1e-6)
            a.loops.Add(Zensaren.Platform.Footprints.Clean(pts, 1e-6));
    }
}
