/*
 * Checks the rules the IFC importer applies to the shared fixture from IfcJobsTests: whether an
 * element comes in native or as a reference, how the storey filter and opening a file treat
 * storeys, where placements put products, and how advanced faces are meshed. Native extends the
 * fixture with a proxy that reuses the wall's placement and shape and carries a Zensaren_Intent
 * property set giving a class and a mark. The two meshing tests parse standalone STEP text and
 * mesh entity #49 through IfcModel without a session.
 */
using Xunit;
using Zensaren.Ifc;
using Zensaren.Platform;

namespace Zensaren.Tests.Ifc;

public class IfcRulesTests
{
    /// <summary>
    /// GlobalId of the proxy that Native adds.
    /// </summary>
    const string Block = "0XvctVUKr0kugbFTf53O9L";

    /// <summary>A proxy carrying the project's intent: it is the project's own element, written back.</summary>
    static readonly string Native = IfcJobsTests.File($"""
        #200=IFCBUILDINGELEMENTPROXY('{Block}',$,'Block',$,$,#101,#110,$,$);
        #201=IFCPROPERTYSET('1XvctVUKr0kugbFTf53O9L',$,'Zensaren_Intent',$,(#202,#203));
        #202=IFCPROPERTYSINGLEVALUE('ZensarenClass',$,IFCLABEL('ZensarenBlock'),$);
        #203=IFCPROPERTYSINGLEVALUE('mark',$,IFCLABEL('B1'),$);
        #204=IFCRELDEFINESBYPROPERTIES('1YvctVUKr0kugbFTf53O9L',$,$,$,(#200),#201);
        #205=IFCRELCONTAINEDINSPATIALSTRUCTURE('1ZvctVUKr0kugbFTf53O9L',$,$,$,(#200),#50);
        """);

    [Fact]
    public void AnElementWithTheProjectsIntentComesBackNativeBesideTheReferences()
    {
        var s = IfcJobsTests.NewSession();
        var r = IfcJobsTests.Import(s, Native);

        // The intent proxy counts as one native element, and the template's wall stays one
        // reference.
        Assert.Equal((1, 1), (r.Elements, r.References));
        var block = s.Model.Get(Block)!;
        // The class comes from the ZensarenClass property rather than from the IFC entity type,
        // and the other intent property, mark, becomes a plain attribute.
        Assert.Equal(("ZensarenBlock", "B1"), (block.Class, block.Str("mark")));
        // Native elements carry no "reference" attribute.
        Assert.Null(block.Attrs["reference"]);
        Assert.Equal("Level 1", Spatial.StoreyOf(s.Model, Block)?.Name);
    }

    [Fact]
    public void ReferenceModeKeepsEvenAnIntentElementAReference()
    {
        var s = IfcJobsTests.NewSession();
        // The "reference" mode, passed as the first option, counts both products as references,
        // and the proxy keeps its IFC class name.
        var r = IfcJobsTests.Import(s, Native, new IfcImportOptions("reference"));

        Assert.Equal((0, 2), (r.Elements, r.References));
        Assert.Equal("IfcBuildingElementProxy", s.Model.Get(Block)!.Class);
    }

    [Fact]
    public void TheStoreyFilterTakesOnlyTheElementsOnTheChosenStoreys()
    {
        // The filter matches storeys by GlobalId. The fixture's storey id keeps its wall, while an
        // id not in the file keeps nothing.
        Assert.Equal(1, IfcJobsTests.Import(IfcJobsTests.NewSession(), IfcJobsTests.File(), new IfcImportOptions(Storeys: new HashSet<string> { "0SvctVUKr0kugbFTf53O9L" })).References);
        Assert.Equal(0, IfcJobsTests.Import(IfcJobsTests.NewSession(), IfcJobsTests.File(), new IfcImportOptions(Storeys: new HashSet<string> { "3SvctVUKr0kugbFTf53O9L" })).References);
    }

    [Fact]
    public void OpeningAFileSeedsTheProjectWithTheFilesStoreysAtTheirElevations()
    {
        var s = IfcJobsTests.NewSession();
        // Open takes an already parsed file and seeds the project's storeys from it.
        IfcImport.Open(s, StepFile.Parse(IfcJobsTests.File()), "t.ifc", new IfcImportOptions(), out _);

        var storey = Assert.Single(Spatial.Storeys(s.Model));
        // The seeded storey keeps the file's GlobalId as its id, and its elevation of 3000 mm
        // comes in as 3.0 m.
        Assert.Equal(("0SvctVUKr0kugbFTf53O9L", "Level 1", 3.0), (storey.Id, storey.Name, storey.Num("elevation")));
        Assert.Equal(storey.Id, Spatial.StoreyOf(s.Model, "0AvctVUKr0kugbFTf53O9L")?.Id);
    }

    [Fact]
    public void TheFilesProductsStandWhereTheirPlacementsPutThem()
    {
        // Placements chain from wall to storey to building to site. The wall's 1000 mm along x and
        // the storey's 3000 mm up give (1,0,3) in metres.
        var product = Assert.Single(new IfcModel(StepFile.Parse(IfcJobsTests.File())).Products);
        Assert.Equal((1.0, 0.0, 3.0), (product.At.X, product.At.Y, product.At.Z));
    }

    [Fact]
    public void ACylindricalFaceIsMeshedOnItsSurfaceWithinItsEdges()
    {
        // Half a cylinder of radius 1 and height 1: two arcs joined by two vertical lines.
        var file = StepFile.Parse("""
            ISO-10303-21;HEADER;FILE_SCHEMA(('IFC4'));ENDSEC;DATA;
            #1=IFCCARTESIANPOINT((0.,0.,0.));#2=IFCDIRECTION((0.,0.,1.));#3=IFCDIRECTION((1.,0.,0.));
            #4=IFCAXIS2PLACEMENT3D(#1,#2,#3);#5=IFCCARTESIANPOINT((0.,0.,1.));#6=IFCAXIS2PLACEMENT3D(#5,#2,#3);
            #7=IFCCIRCLE(#4,1.);#8=IFCCIRCLE(#6,1.);
            #10=IFCVERTEXPOINT(#11);#11=IFCCARTESIANPOINT((1.,0.,0.));#12=IFCVERTEXPOINT(#13);#13=IFCCARTESIANPOINT((-1.,0.,0.));
            #14=IFCVERTEXPOINT(#15);#15=IFCCARTESIANPOINT((-1.,0.,1.));#16=IFCVERTEXPOINT(#17);#17=IFCCARTESIANPOINT((1.,0.,1.));
            #20=IFCEDGECURVE(#10,#12,#7,.T.);#21=IFCEDGECURVE(#12,#14,#30,.T.);#22=IFCEDGECURVE(#16,#14,#8,.T.);#23=IFCEDGECURVE(#16,#10,#31,.T.);
            #30=IFCLINE(#13,#32);#32=IFCVECTOR(#2,1.);#31=IFCLINE(#17,#33);#33=IFCVECTOR(#2,1.);
            #40=IFCORIENTEDEDGE(*,*,#20,.T.);#41=IFCORIENTEDEDGE(*,*,#21,.T.);#42=IFCORIENTEDEDGE(*,*,#22,.F.);#43=IFCORIENTEDEDGE(*,*,#23,.T.);
            #44=IFCEDGELOOP((#40,#41,#42,#43));#45=IFCFACEOUTERBOUND(#44,.T.);#46=IFCCYLINDRICALSURFACE(#4,1.);
            #47=IFCADVANCEDFACE((#45),#46,.T.);#48=IFCCLOSEDSHELL((#47));#49=IFCADVANCEDBREP(#48);
            ENDSEC;END-ISO-10303-21;
            """);
        // Meshes item #49, the advanced brep. Its one face lies on a radius-1 cylinder about z,
        // bounded by a half-circle at z 0 from (1,0,0) to (-1,0,0), an upright line, the z 1
        // half-circle traversed backwards, and a line back down.
        var m = new IfcModel(file).ItemMesh(49)!;

        // Every vertex sits at radius 1 from the z axis, so the mesh follows the curved surface
        // and not the flat chords between the arcs.
        Assert.All(m.Vertices, v => Assert.Equal(1, Math.Sqrt(v.X * v.X + v.Y * v.Y), 6));
        Assert.All(m.Triangles, t => Assert.True(Math.Max(t.Item1, Math.Max(t.Item2, t.Item3)) < m.Vertices.Count && Math.Min(t.Item1, Math.Min(t.Item2, t.Item3)) >= 0));
        var area = m.Triangles.Sum(t => global::Zensaren.Geometry.Vec3.Cross(m.Vertices[t.Item2] - m.Vertices[t.Item1], m.Vertices[t.Item3] - m.Vertices[t.Item1]).Length / 2);
        // A half cylinder's side has area π·r·h = π. The 0.05 tolerance absorbs the area lost to
        // flat triangles.
        Assert.Equal(Math.PI, area, 0.05);
    }

    [Fact]
    public void AFaceOnASurfaceOfRevolutionIsMeshedAboutItsAxis()
    {
        // Half a cylinder of radius 1 and height 1 about the upright axis through (3,0,0), made by
        // turning a line about an axis 2 m along the x of a position at (1,0,0) whose y is up.
        var file = StepFile.Parse("""
            ISO-10303-21;HEADER;FILE_SCHEMA(('IFC4'));ENDSEC;DATA;
            #1=IFCCARTESIANPOINT((3.,0.,0.));#2=IFCDIRECTION((0.,0.,1.));#3=IFCDIRECTION((1.,0.,0.));
            #4=IFCAXIS2PLACEMENT3D(#1,#2,#3);#5=IFCCARTESIANPOINT((3.,0.,1.));#6=IFCAXIS2PLACEMENT3D(#5,#2,#3);
            #7=IFCCIRCLE(#4,1.);#8=IFCCIRCLE(#6,1.);
            #10=IFCVERTEXPOINT(#11);#11=IFCCARTESIANPOINT((4.,0.,0.));#12=IFCVERTEXPOINT(#13);#13=IFCCARTESIANPOINT((2.,0.,0.));
            #14=IFCVERTEXPOINT(#15);#15=IFCCARTESIANPOINT((2.,0.,1.));#16=IFCVERTEXPOINT(#17);#17=IFCCARTESIANPOINT((4.,0.,1.));
            #20=IFCEDGECURVE(#10,#12,#7,.T.);#21=IFCEDGECURVE(#12,#14,#30,.T.);#22=IFCEDGECURVE(#16,#14,#8,.T.);#23=IFCEDGECURVE(#16,#10,#31,.T.);
            #30=IFCLINE(#13,#32);#32=IFCVECTOR(#2,1.);#31=IFCLINE(#17,#33);#33=IFCVECTOR(#2,1.);
            #40=IFCORIENTEDEDGE(*,*,#20,.T.);#41=IFCORIENTEDEDGE(*,*,#21,.T.);#42=IFCORIENTEDEDGE(*,*,#22,.F.);#43=IFCORIENTEDEDGE(*,*,#23,.T.);
            #44=IFCEDGELOOP((#40,#41,#42,#43));#45=IFCFACEOUTERBOUND(#44,.T.);
            #50=IFCCARTESIANPOINT((1.,0.,0.));#51=IFCDIRECTION((0.,-1.,0.));#52=IFCAXIS2PLACEMENT3D(#50,#51,#3);
            #53=IFCCARTESIANPOINT((2.,0.,0.));#54=IFCDIRECTION((0.,1.,0.));#55=IFCAXIS1PLACEMENT(#53,#54);
            #56=IFCCARTESIANPOINT((3.,0.));#57=IFCCARTESIANPOINT((3.,1.));#58=IFCPOLYLINE((#56,#57));
            #59=IFCARBITRARYOPENPROFILEDEF(.CURVE.,$,#58);#46=IFCSURFACEOFREVOLUTION(#59,#52,#55);
            #47=IFCADVANCEDFACE((#45),#46,.T.);#48=IFCCLOSEDSHELL((#47));#49=IFCADVANCEDBREP(#48);
            ENDSEC;END-ISO-10303-21;
            """);
        // Worked placement: position #52 at (1,0,0) has z (0,-1,0) and x (1,0,0), so its y is z ×
        // x = (0,0,1). Profile points (3,0) and (3,1) land at (4,0,0) and (4,0,1). The axis at
        // local (2,0,0) along local y lands at (3,0,0) pointing up, so the profile turns at radius
        // 1.
        var m = new IfcModel(file).ItemMesh(49)!;

        // Distances are measured from the axis at x = 3 in the xy plane.
        Assert.All(m.Vertices, v => Assert.Equal(1, Math.Sqrt((v.X - 3) * (v.X - 3) + v.Y * v.Y), 6));
        var area = m.Triangles.Sum(t => global::Zensaren.Geometry.Vec3.Cross(m.Vertices[t.Item2] - m.Vertices[t.Item1], m.Vertices[t.Item3] - m.Vertices[t.Item1]).Length / 2);
        Assert.Equal(Math.PI, area, 0.05);
    }

    [Fact]
    public void AFileWithoutADataSectionIsRefusedAndLeavesTheModelAsItWas()
    {
        var s = IfcJobsTests.NewSession();
        var before = s.Model.Entities.Count();
        // A file with no DATA section throws a FormatException.
        Assert.Throws<FormatException>(() => IfcJobsTests.Import(s, "ISO-10303-21;\nHEADER;\nENDSEC;\nEND-ISO-10303-21;\n"));
        // The entity count is unchanged after the failure, so nothing from the refused file
        // reached the model.
        Assert.Equal(before, s.Model.Entities.Count());
    }
}
