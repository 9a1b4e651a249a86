/*
 * Imports an IFC file with a single beam and checks that a session over the structure, drafting
 * and steel modules takes it as an OpenWebJoists element. The file is built by IfcJobsTests.File
 * around the beam. The beam's SweptSolid body is four extruded angle profiles, and a second Body
 * representation holds two 3D polylines. Recognition keeps the GlobalId, name and source class,
 * and derives a start point and the web axes.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Drafting;
using Zensaren.Ifc;
using Zensaren.Platform;
using Zensaren.Steel;
using Zensaren.Structure;

namespace Zensaren.Tests.Ifc;

/// <summary>An import through a session over the structure and steel modules, as the engine joins them.</summary>
public class IfcBodyRecognitionTests
{
    /// <summary>
    /// The import keeps this GlobalId as the element id, which is how the test finds the joist with
    /// Model.Get.
    /// </summary>
    const string Joist = "0JvctVUKr0kugbFTf53O9L";

    /// <summary>A 6 m open-web joist from another application, 400 deep: a top chord of two 40×40×4 angles and a
    /// bottom chord of two 35×35×4, 18 apart, the bottom one set back 600 at each end, and two web lines.</summary>
    static readonly string File = IfcJobsTests.File($"""
        #300=IFCBEAM('{Joist}',$,'Joist J1',$,$,#301,#310,$,.JOIST.);
        #301=IFCLOCALPLACEMENT(#51,#302);
        #302=IFCAXIS2PLACEMENT3D(#303,$,$);
        #303=IFCCARTESIANPOINT((0.,2000.,2800.));
        #304=IFCAXIS2PLACEMENT3D(#22,#305,#306);
        #305=IFCDIRECTION((1.,0.,0.));
        #306=IFCDIRECTION((0.,1.,0.));
        #307=IFCAXIS2PLACEMENT3D(#308,#305,#306);
        #308=IFCCARTESIANPOINT((600.,0.,0.));
        #310=IFCPRODUCTDEFINITIONSHAPE($,$,(#311,#312));
        #311=IFCSHAPEREPRESENTATION(#20,'Body','SweptSolid',(#320,#330,#340,#350));
        #312=IFCSHAPEREPRESENTATION(#20,'Body','Curve3D',(#360,#363));
        #320=IFCEXTRUDEDAREASOLID(#321,#304,#116,6000.);
        #321=IFCARBITRARYCLOSEDPROFILEDEF(.AREA.,$,#322);
        #322=IFCPOLYLINE((#323,#324,#325,#326,#327,#328,#323));
        #323=IFCCARTESIANPOINT((9.,0.));
        #324=IFCCARTESIANPOINT((49.,0.));
        #325=IFCCARTESIANPOINT((49.,-4.));
        #326=IFCCARTESIANPOINT((13.,-4.));
        #327=IFCCARTESIANPOINT((13.,-40.));
        #328=IFCCARTESIANPOINT((9.,-40.));
        #330=IFCEXTRUDEDAREASOLID(#331,#304,#116,6000.);
        #331=IFCARBITRARYCLOSEDPROFILEDEF(.AREA.,$,#332);
        #332=IFCPOLYLINE((#333,#334,#335,#336,#337,#338,#333));
        #333=IFCCARTESIANPOINT((-9.,0.));
        #334=IFCCARTESIANPOINT((-49.,0.));
        #335=IFCCARTESIANPOINT((-49.,-4.));
        #336=IFCCARTESIANPOINT((-13.,-4.));
        #337=IFCCARTESIANPOINT((-13.,-40.));
        #338=IFCCARTESIANPOINT((-9.,-40.));
        #340=IFCEXTRUDEDAREASOLID(#341,#307,#116,4800.);
        #341=IFCARBITRARYCLOSEDPROFILEDEF(.AREA.,$,#342);
        #342=IFCPOLYLINE((#343,#344,#345,#346,#347,#348,#343));
        #343=IFCCARTESIANPOINT((9.,-400.));
        #344=IFCCARTESIANPOINT((44.,-400.));
        #345=IFCCARTESIANPOINT((44.,-396.));
        #346=IFCCARTESIANPOINT((13.,-396.));
        #347=IFCCARTESIANPOINT((13.,-365.));
        #348=IFCCARTESIANPOINT((9.,-365.));
        #350=IFCEXTRUDEDAREASOLID(#351,#307,#116,4800.);
        #351=IFCARBITRARYCLOSEDPROFILEDEF(.AREA.,$,#352);
        #352=IFCPOLYLINE((#353,#354,#355,#356,#357,#358,#353));
        #353=IFCCARTESIANPOINT((-9.,-400.));
        #354=IFCCARTESIANPOINT((-44.,-400.));
        #355=IFCCARTESIANPOINT((-44.,-396.));
        #356=IFCCARTESIANPOINT((-13.,-396.));
        #357=IFCCARTESIANPOINT((-13.,-365.));
        #358=IFCCARTESIANPOINT((-9.,-365.));
        #360=IFCPOLYLINE((#361,#362));
        #361=IFCCARTESIANPOINT((600.,0.,-382.5));
        #362=IFCCARTESIANPOINT((900.,0.,-20.));
        #363=IFCPOLYLINE((#362,#364));
        #364=IFCCARTESIANPOINT((1200.,0.,-382.5));
        #370=IFCRELCONTAINEDINSPATIALSTRUCTURE('1JvctVUKr0kugbFTf53O9L',$,$,$,(#300),#50);
        """);

    [Fact]
    public void AnOpenWebJoistInTheFileComesInAsTheProjectsOwnJoist()
    {
        // Structure, drafting and steel are all loaded, as the engine joins them. The test relies
        // on them for the joist to be recognised rather than left a plain beam.
        var s = new Session(ModuleCatalog.Create([new StructureModule(), new DraftingModule(), new SteelModule()]),
            new ProductManifest("test", "Test", ["core", "structure", "drafting", "steel"]));
        s.New();
        // The geometry, traced: the top angles span x 9 to 49 and y 0 to -40 with a 4 thick leg,
        // so 40×40×4, mirrored about x 0, hence 18 apart. The bottom angles span 9 to 44 and -365
        // to -400, so 35×35×4 at 400 deep. They are placed 600 in and extruded 4800, which is 6000
        // less 600 at each end.
        var r = IfcImport.Run(s, Encoding.UTF8.GetBytes(File), "t.ifc", new IfcImportOptions(), out _);

        // The counts are keyed by IFC class name, and exactly one IfcBeam is recognised.
        Assert.Equal(1, r.RecognizedByClass.GetValueOrDefault("IfcBeam"));
        var joist = s.Model.Get(Joist)!;
        Assert.Equal((OpenWebJoists.Class, "Joist J1"), (joist.Class, joist.Name));
        // The test expects the placement point (0, 2000, 2800) in millimetres to arrive as metres.
        Assert.Equal("[0,2,2.8]", joist.Attrs["start"]!.ToJsonString());
        // There is one web axis per polyline in the Curve3D representation.
        Assert.Equal(2, ((JsonArray)joist.Attrs[OpenWebJoists.WebAxesKey]!).Count);
        // The imported marker keeps the class the element came from.
        Assert.Equal("IfcBeam", (string?)joist.Attrs["imported"]?["ifcClass"]);
    }
}
