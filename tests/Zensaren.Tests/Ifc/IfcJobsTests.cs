/*
 * Builds a small IFC4 text file and runs it through import, IFC and STEP export, the file and
 * model surveys and the handover of work schedules, checking what each leaves in a session's
 * model. File inserts the wall and storey GlobalIds into a fixed template and appends extra
 * instances through its argument. NewSession and Import give each test a fresh session and feed
 * the text in as UTF-8 bytes named t.ifc. Box and Near turn an element's geometry into bounds in
 * metres and compare them to six decimal places. The schedule tests register ScheduleTaker as the
 * IIfcProcesses service so that what an import hands over can be inspected afterwards.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Geometry;
using Zensaren.Ifc;
using Zensaren.Model;
using Zensaren.Phases;
using Zensaren.Planning;
using Zensaren.Platform;
using Zensaren.Tests.Architecture;

namespace Zensaren.Tests.Ifc;

public class IfcJobsTests
{
    /// <summary>
    /// GlobalIds of the template's wall and storey. Tests look entities up by them after import to
    /// check that the file's ids were kept.
    /// </summary>
    const string Wall = "0AvctVUKr0kugbFTf53O9L", Storey = "0SvctVUKr0kugbFTf53O9L";

    /// <summary>A small IFC4 file in millimetres: one storey at 3 m and a 4 × 0.2 × 2.5 m wall on it, 1 m along x;
    /// <paramref name="more"/> adds instances.</summary>
    internal static string File(string more = "") => $"""
        ISO-10303-21;
        HEADER;
        FILE_DESCRIPTION(('ViewDefinition [ReferenceView_V1.2]'),'2;1');
        FILE_NAME('t.ifc','2024-01-01T00:00:00',(''),(''),'test','test','');
        FILE_SCHEMA(('IFC4'));
        ENDSEC;
        DATA;
        #1=IFCPROJECT('0PvctVUKr0kugbFTf53O9L',$,'Test project',$,$,$,$,(#20),#10);
        #10=IFCUNITASSIGNMENT((#11,#12));
        #11=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);
        #12=IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.);
        #20=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#21,$);
        #21=IFCAXIS2PLACEMENT3D(#22,$,$);
        #22=IFCCARTESIANPOINT((0.,0.,0.));
        #30=IFCSITE('0TvctVUKr0kugbFTf53O9L',$,'Site',$,$,#31,$,$,.ELEMENT.,$,$,$,$,$);
        #31=IFCLOCALPLACEMENT($,#21);
        #40=IFCBUILDING('0BvctVUKr0kugbFTf53O9L',$,'Building',$,$,#41,$,$,.ELEMENT.,$,$,$);
        #41=IFCLOCALPLACEMENT(#31,#21);
        #50=IFCBUILDINGSTOREY('{Storey}',$,'Level 1',$,$,#51,$,$,.ELEMENT.,3000.);
        #51=IFCLOCALPLACEMENT(#41,#52);
        #52=IFCAXIS2PLACEMENT3D(#53,$,$);
        #53=IFCCARTESIANPOINT((0.,0.,3000.));
        #60=IFCRELAGGREGATES('1AvctVUKr0kugbFTf53O9L',$,$,$,#1,(#30));
        #61=IFCRELAGGREGATES('1BvctVUKr0kugbFTf53O9L',$,$,$,#30,(#40));
        #62=IFCRELAGGREGATES('1CvctVUKr0kugbFTf53O9L',$,$,$,#40,(#50));
        #100=IFCWALL('{Wall}',$,'Wall A',$,$,#101,#110,$,.STANDARD.);
        #101=IFCLOCALPLACEMENT(#51,#102);
        #102=IFCAXIS2PLACEMENT3D(#103,$,$);
        #103=IFCCARTESIANPOINT((1000.,0.,0.));
        #110=IFCPRODUCTDEFINITIONSHAPE($,$,(#111));
        #111=IFCSHAPEREPRESENTATION(#20,'Body','SweptSolid',(#112));
        #112=IFCEXTRUDEDAREASOLID(#113,#21,#116,2500.);
        #113=IFCRECTANGLEPROFILEDEF(.AREA.,$,#114,4000.,200.);
        #114=IFCAXIS2PLACEMENT2D(#115,$);
        #115=IFCCARTESIANPOINT((2000.,100.));
        #116=IFCDIRECTION((0.,0.,1.));
        #120=IFCRELCONTAINEDINSPATIALSTRUCTURE('1DvctVUKr0kugbFTf53O9L',$,$,$,(#100),#50);
        #130=IFCPROPERTYSET('1EvctVUKr0kugbFTf53O9L',$,'Pset_WallCommon',$,(#131));
        #131=IFCPROPERTYSINGLEVALUE('FireRating',$,IFCLABEL('EI 60'),$);
        #132=IFCRELDEFINESBYPROPERTIES('1FvctVUKr0kugbFTf53O9L',$,$,$,(#100),#130);
        {more}
        ENDSEC;
        END-ISO-10303-21;
        """;

    /// <summary>
    /// The catalog has no modules, so in these tests the file's wall comes in as a reference under
    /// its own GlobalId. With the architecture modules it is recognised as a native wall instead.
    /// </summary>
    internal static Session NewSession()
    {
        var s = new Session(ModuleCatalog.Create([]), new ProductManifest("test", "Test", ["core"]));
        s.New();
        return s;
    }

    /// <summary>
    /// Passing null uses default options. The out value is discarded; the tests that need the diff
    /// call IfcImport.Run themselves.
    /// </summary>
    internal static IfcImportResult Import(Session s, string text, IfcImportOptions? options = null) =>
        IfcImport.Run(s, Encoding.UTF8.GetBytes(text), "t.ifc", options ?? new IfcImportOptions(), out _);

    /// <summary>
    /// Returns the axis-aligned bounds of every vertex of every part of the element's geometry. The
    /// null-forgiving Geometry(id)! means an element with no geometry fails on .Parts rather than
    /// returning empty bounds.
    /// </summary>
    static (Vec3 Lo, Vec3 Hi) Box(Session s, string id)
    {
        var v = s.Geometry(id)!.Parts.SelectMany(p => p.Solid.Vertices).ToList();
        return (new(v.Min(p => p.X), v.Min(p => p.Y), v.Min(p => p.Z)), new(v.Max(p => p.X), v.Max(p => p.Y), v.Max(p => p.Z)));
    }

    static void Near(Vec3 expected, Vec3 actual)
    {
        Assert.Equal(expected.X, actual.X, 6);
        Assert.Equal(expected.Y, actual.Y, 6);
        Assert.Equal(expected.Z, actual.Z, 6);
    }

    [Fact]
    public void ImportingAFileBringsItsWallAsAReferenceOnItsStoreyInMetres()
    {
        var s = NewSession();
        var r = Import(s, File());

        // In a session with no modules the only product, the wall, is counted as one reference.
        Assert.Equal(1, r.References);
        var wall = s.Model.Get(Wall)!;
        Assert.Equal("IfcWall", wall.Class);
        Assert.Equal("Wall A", wall.Name);
        // Each property set becomes an object under attrs["properties"], keyed by set name and
        // then property name, holding the label's text.
        Assert.Equal("EI 60", (string?)wall.Attrs["properties"]?["Pset_WallCommon"]?["FireRating"]);
        var storey = Spatial.StoreyOf(s.Model, Wall)!;
        // The storey's elevation of 3000. is in millimetres (LENGTHUNIT is MILLI METRE) and comes
        // back as 3.0 metres.
        Assert.Equal(("Level 1", 3.0), (storey.Name, storey.Num("elevation")));
        // Bounds worked from the template: the profile is 4000 × 200 centred at (2000,100), so it
        // spans x 0..4000 and y 0..200. The wall is placed 1000 along x and the storey 3000 up,
        // and the extrusion is 2500. In metres that gives lo (1,0,3) and hi (1+4, 0.2, 3+2.5) =
        // (5,0.2,5.5).
        var (lo, hi) = Box(s, Wall);
        Near(new(1, 0, 3), lo);
        Near(new(5, 0.2, 5.5), hi);

        // A plan line trimmed at parameters 0 and 2 of a 1000 mm vector is 2 m long.
        var drawn = NewSession();
        // The proxy reuses the wall's placement #101 and storey #50, but its only representation
        // is a FootPrint Curve2D: a line trimmed by parameter.
        Import(drawn, File("""
            #200=IFCBUILDINGELEMENTPROXY('0YvctVUKr0kugbFTf53O9L',$,'Mark',$,$,#101,#201,$,$);
            #201=IFCPRODUCTDEFINITIONSHAPE($,$,(#202));
            #202=IFCSHAPEREPRESENTATION(#20,'FootPrint','Curve2D',(#203));
            #203=IFCTRIMMEDCURVE(#204,(IFCPARAMETERVALUE(0.)),(IFCPARAMETERVALUE(2.)),.T.,.PARAMETER.);
            #204=IFCLINE(#205,#206);
            #205=IFCCARTESIANPOINT((0.,0.));
            #206=IFCVECTOR(#207,1000.);
            #207=IFCDIRECTION((1.,0.));
            #208=IFCRELCONTAINEDINSPATIALSTRUCTURE('1YvctVUKr0kugbFTf53O9L',$,$,$,(#200),#50);
            """));
        var line = Assert.Single(Plan2d.Read(drawn.Model.Get("0YvctVUKr0kugbFTf53O9L")!)).Points;
        Assert.Equal(2, (line[1] - line[0]).Length, 6);
    }

    [Fact]
    public void AnExportedModelReadsBackWithItsWallStoreyAndProperties()
    {
        var s = NewSession();
        Import(s, File());

        // Re-exports the imported model. The checks that follow show the wall keeps its GlobalId
        // as attribute 0 of its IFCWALL instance.
        var (bytes, result) = IfcExport.Bytes(s, "out.ifc");
        Assert.Equal("IFC4", result.Schema);
        var file = StepFile.Read(bytes);
        Assert.Contains(file.OfType("IFCWALL"), e => IfcModel.Str(e[0]) == Wall);

        var back = NewSession();
        // Round trip into a fresh session. The same bounds as on first import show that units and
        // placements survive export.
        var r = IfcImport.Run(back, bytes, "out.ifc", new IfcImportOptions(), out _);
        Assert.Equal(1, r.References);
        Assert.Equal("Level 1", Spatial.StoreyOf(back.Model, Wall)?.Name);
        Assert.Equal("EI 60", (string?)back.Model.Get(Wall)!.Attrs["properties"]?["Pset_WallCommon"]?["FireRating"]);
        var (lo, hi) = Box(back, Wall);
        Near(new(1, 0, 3), lo);
        Near(new(5, 0.2, 5.5), hi);
    }

    [Fact]
    public void StepExportWritesTheWallAsOneSolidOfItsSize()
    {
        var s = NewSession();
        Import(s, File());

        // STEP export writes the wall as one solid. Reading it back gives meshes whose extents are
        // the wall's 4 m length along x and its 2.5 m height along z.
        var (bytes, result) = StepExport.Bytes(s, "out.step");
        Assert.Equal(1, result.Solids);
        var meshes = StepBreps.Read(bytes).Select(x => x.Mesh).OfType<MeshBuilder>().ToList();
        var v = meshes.SelectMany(m => m.Vertices).ToList();
        Assert.Equal(4, v.Max(p => p.X) - v.Min(p => p.X), 6);
        Assert.Equal(2.5, v.Max(p => p.Z) - v.Min(p => p.Z), 6);
    }

    [Fact]
    public void TheSurveyCountsTheFilesWallPerStoreyAndTheModelsAfterImport()
    {
        // Surveys the parsed file directly, with no session, and counts the one wall under its
        // single storey with its elevation in metres.
        var survey = IfcSurvey.Summarize(StepFile.Parse(File()), "t.ifc", 1000);
        var storey = survey["storeys"]!.AsArray().Single()!;
        Assert.Equal(("Level 1", 3.0, 1), ((string?)storey["name"], (double)storey["elevation"]!, (int)storey["count"]!));

        var s = NewSession();
        Import(s, File());
        var model = ModelSurvey.Of(s);
        // Contains rather than Single, so the check still holds if the model survey lists other
        // storeys of the new project.
        Assert.Contains(model["storeys"]!.AsArray(), x => (string?)x!["name"] == "Level 1" && (int)x["count"]! == 1);
    }

    /// <summary>Takes the work schedules an import hands to the process importers.</summary>
    sealed class ScheduleTaker : IZensarenModule, IIfcProcesses
    {
        /// <summary>
        /// Every schedule list passed to Import is added here, in call order.
        /// </summary>
        public List<IfcScheduleData> Received { get; } = [];
        public string Id => "schedules";
        public string Name => "Schedules";
        /// <summary>
        /// Registering as the IIfcProcesses service is what lets an import find this object and
        /// hand it the file's schedules.
        /// </summary>
        public void Register(IModuleRegistry registry) => registry.Service<IIfcProcesses>(this);
        public IEnumerable<IfcScheduleData> Schedules(IQueryContext query) => [];
        /// <summary>
        /// Records the schedules and reports their count as the first figure, with zeros and an
        /// empty list for the rest.
        /// </summary>
        public IfcProcessImport Import(IEdit edit, IReadOnlyList<IfcScheduleData> schedules, Func<string, string> idOf)
        {
            Received.AddRange(schedules);
            return new IfcProcessImport(schedules.Count, 0, 0, []);
        }
    }

    [Fact]
    public void ANestedTaskComesInUnderItsParentWithTheProductItBuilds()
    {
        var schedules = new ScheduleTaker();
        var s = new Session(ModuleCatalog.Create([schedules]), new ProductManifest("test", "Test", ["core"]));
        s.New();
        // Only the parent task #301 is assigned to the schedule, while IFCRELNESTS puts #302 under
        // it and IFCRELASSIGNSTOPRODUCT ties #302 to the wall.
        Import(s, File("""
            #300=IFCWORKSCHEDULE('2AvctVUKr0kugbFTf53O9L',$,'Plan',$,$,$,$,$,$,$,$,$,$,.PLANNED.);
            #301=IFCTASK('2BvctVUKr0kugbFTf53O9L',$,'Build',$,$,'1',$,$,$,.F.,0,$,.CONSTRUCTION.);
            #302=IFCTASK('2CvctVUKr0kugbFTf53O9L',$,'Walls',$,$,'1.1',$,$,$,.F.,0,$,.CONSTRUCTION.);
            #303=IFCRELNESTS('2DvctVUKr0kugbFTf53O9L',$,$,$,#301,(#302));
            #304=IFCRELASSIGNSTOCONTROL('2EvctVUKr0kugbFTf53O9L',$,$,$,(#301),$,#300);
            #305=IFCRELASSIGNSTOPRODUCT('2FvctVUKr0kugbFTf53O9L',$,$,$,(#302),$,#100);
            """));

        var schedule = Assert.Single(schedules.Received);
        Assert.Equal("Plan", schedule.Name);
        // The nested task appears among the schedule's tasks, with Parent holding #301's GlobalId
        // and Outputs holding the wall's GlobalId.
        var walls = Assert.Single(schedule.Tasks, t => t.Name == "Walls");
        Assert.Equal("2BvctVUKr0kugbFTf53O9L", walls.Parent);
        Assert.Equal([Wall], walls.Outputs!);
    }

    [Fact]
    public void AProductATaskTakesComesInAsItsInput()
    {
        var schedules = new ScheduleTaker();
        var s = new Session(ModuleCatalog.Create([schedules]), new ProductManifest("test", "Test", ["core"]));
        s.New();
        // IFCRELASSIGNSTOPROCESS assigns the wall to the task, the opposite direction to an
        // assignment to a product, so the wall shows up as an input.
        Import(s, File("""
            #300=IFCWORKSCHEDULE('2AvctVUKr0kugbFTf53O9L',$,'Plan',$,$,$,$,$,$,$,$,$,$,.PLANNED.);
            #301=IFCTASK('2BvctVUKr0kugbFTf53O9L',$,'Plaster',$,$,'1',$,$,$,.F.,0,$,.CONSTRUCTION.);
            #302=IFCRELASSIGNSTOCONTROL('2EvctVUKr0kugbFTf53O9L',$,$,$,(#301),$,#300);
            #303=IFCRELASSIGNSTOPROCESS('2FvctVUKr0kugbFTf53O9L',$,$,$,(#100),$,#301,$);
            """));

        var task = Assert.Single(Assert.Single(schedules.Received).Tasks);
        Assert.Equal([Wall], task.Inputs!);
    }

    [Fact]
    public void ATaskBuildsTheWallTheFilesWallIsRecognisedAs()
    {
        // With the phases and planning modules loaded, the task reaches the model as an IfcTask
        // entity instead of going to a test taker.
        var s = ArchitectureSession.Open(new PhasesModule(), new PlanningModule());
        Import(s, File("""
            #300=IFCWORKSCHEDULE('2AvctVUKr0kugbFTf53O9L',$,'Plan',$,$,$,$,$,$,$,$,$,$,.PLANNED.);
            #301=IFCTASK('2BvctVUKr0kugbFTf53O9L',$,'Walls',$,$,'1',$,$,$,.F.,0,$,.CONSTRUCTION.);
            #302=IFCRELASSIGNSTOCONTROL('2EvctVUKr0kugbFTf53O9L',$,$,$,(#301),$,#300);
            #303=IFCRELASSIGNSTOPRODUCT('2FvctVUKr0kugbFTf53O9L',$,$,$,(#301),$,#100);
            """));

        // The file's wall comes in as the project's own wall, under an id of its own.
        var wall = Assert.Single(s.Model.OfClass("IfcWall"));
        // Recognition gives the wall a new id, not the file's GlobalId.
        Assert.NotEqual(Wall, wall.Id);
        var task = Assert.Single(s.Model.OfClass("IfcTask"));
        // The task's "add" list points at the wall's new id, so the link from the file follows the
        // change of id.
        Assert.Equal([wall.Id], task.Attrs["add"]!.AsArray().Select(x => (string)x!));
    }
}
