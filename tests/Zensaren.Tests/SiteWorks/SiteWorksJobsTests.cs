/*
 * Tests the site works module through a Session that also registers the structure module and the
 * Faces module declared here, which answers IElementFaces for walls and slabs from a few
 * attributes. Walls and slabs are added as raw entities in the ground floor storey, columns and
 * beams through structure commands, and scaffolds and formwork through sitework commands. The
 * tests then read quantities by name, the task life a scaffold reports, a formwork plan view, and
 * preview queries that need no element at all.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.SiteWorks;
using Zensaren.Structure;

namespace Zensaren.Tests.SiteWorks;

/// <summary>The site works jobs through Session with the site works module registered, as the engine joins it; the
/// structure module gives columns and beams, and a stand-in gives walls and slabs their faces.</summary>
public class SiteWorksJobsTests
{
    /// <summary>Stand-in faces of a straight wall (start, end, thickness, height) and a flat slab (contour, top, thickness).</summary>
    sealed class Faces : IZensarenModule, IElementFaces
    {
        public string Id => "faces";
        public string Name => "Faces";
        /// <summary>
        /// Registers itself as the IElementFaces service; Covers limits it to IfcWall and IfcSlab.
        /// </summary>
        public void Register(IModuleRegistry r) => r.Service<IElementFaces>(this);
        public bool Covers(string ifcClass) => ifcClass is "IfcWall" or "IfcSlab";

        /// <summary>
        /// Builds the faces from the entity's attributes, measuring heights from the base z0 that
        /// Spatial.Base gives.
        /// </summary>
        public IReadOnlyList<ElementFace> FacesOf(Entity e, IModelView m)
        {
            var z0 = Spatial.Base(m, e);
            if (e.Class == "IfcSlab")
            {
                // The contour is made counter-clockwise so that every edge face's normal, the
                // negated Perp of its direction, points to the same side of the ring.
                var ring = Polygon2.EnsureCcw(e.Attrs["contour"]!.AsArray().Select(Args.PointOf).ToList());
                // top defaults to 0 above the base and thickness to 0.2; the soffit lies one
                // thickness below the top.
                var top = z0 + e.Num("top", 0); var soffit = top - e.Num("thickness", 0.2);
                // Edge faces span from soffit to top, and (i + 1) % ring.Count joins the last
                // point back to the first.
                return [ElementFaces.Level("Soffit", "Soffit", ring, soffit, down: true), ElementFaces.Level("Top", "Top", ring, top, down: false),
                    .. ring.Select((a, i) => ElementFaces.Upright($"Edge[{i}]", "Edge", a, ring[(i + 1) % ring.Count], soffit, top, -(ring[(i + 1) % ring.Count] - a).Normalized().Perp))];
            }
            // Any other covered class is read as a straight wall from start to end.
            Vec2 s = Args.PointOf(e.Attrs["start"]), t = Args.PointOf(e.Attrs["end"]);
            // half reaches from the axis to either face, half the thickness (0.3 by default, so
            // 0.15) along the left perpendicular; the wall stands height above the base, 3 by
            // default.
            var d = (t - s).Normalized(); var half = d.Perp * (e.Num("thickness", 0.3) / 2); var z1 = z0 + e.Num("height", 3);
            // Only the two ends and the top are built; the ends face outward along -d and d.
            return [ElementFaces.Upright("End.Start", "Start", s - half, s + half, z0, z1, -d), ElementFaces.Upright("End.End", "End", t - half, t + half, z0, z1, d),
                ElementFaces.Level("Top", "Top", [s - half, t - half, t + half, s + half], z1, down: false)];
        }
    }

    static Session Open(out ModuleCatalog catalog)
    {
        catalog = ModuleCatalog.Create([new StructureModule(), new SiteWorksModule(), new Faces()]);
        var s = new Session(catalog, new ProductManifest("test", "Test", ["core", "structure", "sitework", "faces"]));
        s.New();
        return s;
    }

    static Session Open() => Open(out _);

    static JsonNode? Run(Session s, string command, JsonObject a)
    {
        s.Execute(command, a, out var r);
        return r;
    }

    static string Id(JsonNode? r) => (string)r!["id"]!;
    /// <summary>
    /// First throws when the new model has no storey named Ground floor.
    /// </summary>
    static string Ground(Session s) => Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor").Id;
    static JsonArray Pts(params double[][] p) => new(p.Select(x => (JsonNode?)new JsonArray(x[0], x[1])).ToArray());

    /// <summary>
    /// Searches every quantity set of the element for the named quantity; First throws when it is
    /// missing, so an absent quantity fails the test.
    /// </summary>
    static double Q(Session s, string id, string name) =>
        s.Quantities(id).SelectMany(q => q.Quantities).First(q => q.Name == name).Value;

    static string Add(Session s, string cls, JsonObject attrs)
    {
        string id = "";
        // The id is captured inside the edit so it can be returned, and the entity is put into the
        // ground floor within the same edit.
        s.Edit("add", e => { id = e.NewId(); e.Add(new Entity(id, cls, cls, attrs)); Spatial.Contain(e, Ground(s), id); });
        return id;
    }

    [Fact]
    public void AScaffoldIsTypedDrawnChangedAndMeasured()
    {
        var s = Open();
        var type = Id(Run(s, "sitework.createScaffoldType", new JsonObject { ["name"] = "Light", ["spec"] = new JsonObject { ["bay"] = 2.5, ["colour"] = "red" } }));
        // The stored spec keeps bay and drops colour.
        Assert.Equal("""{"bay":2.5}""", s.Model.Get(type)!.Attrs["spec"]!.ToJsonString());
        var id = Id(Run(s, "sitework.addScaffold", new JsonObject { ["points"] = Pts([0, 0], [10, 0]), ["height"] = 6, ["typeId"] = type }));
        // 10 m in 2.5 m bays gives 4 bays; 6 m high gives 3 lifts, and the area of 70 is 10 m
        // times 7 m.
        Assert.Equal((4, 3, 36, 70.0), ((int)Q(s, id, "Bays"), (int)Q(s, id, "Lifts"), (int)Q(s, id, "DeckBoards"), Math.Round(Q(s, id, "Area"), 6)));

        // Raising the height to 8 m gives 4 lifts; side is stored as given.
        Run(s, "sitework.updateScaffold", new JsonObject { ["id"] = id, ["height"] = 8, ["side"] = "right" });
        Assert.Equal(4, (int)Q(s, id, "Lifts"));
        Assert.Equal("right", s.Model.Get(id)!.Str("side"));
        // A single point makes no run, so the add is refused.
        Assert.Throws<CommandException>(() => s.Execute("sitework.addScaffold", new JsonObject { ["points"] = Pts([0, 0]) }, out _));
    }

    [Fact]
    public void AScaffoldOnARingOfWallsGoesRoundItsOutsideAndStaysUntilTheirLastWork()
    {
        var s = Open(out var catalog);
        var corners = new[] { (0.0, 0.0), (10.0, 0.0), (10.0, 8.0), (0.0, 8.0) };
        // Four walls meet corner to corner round a 10 by 8 m rectangle, each one's end being the
        // next one's start through (i + 1) % 4.
        var walls = corners.Select((c, i) => Add(s, "IfcWall", new JsonObject
            { ["start"] = new JsonArray(c.Item1, c.Item2), ["end"] = new JsonArray(corners[(i + 1) % 4].Item1, corners[(i + 1) % 4].Item2) }))
            .ToArray();
        var made = Run(s, "sitework.scaffoldFromWalls", new JsonObject { ["wallIds"] = new JsonArray(walls.Select(w => (JsonNode?)w).ToArray()) })!;
        // The reply reports the path as closed, since the walls form a ring.
        Assert.True((bool)made["closed"]!);
        var scaffold = s.Model.Get(Id(made))!;
        var path = scaffold.Attrs["path"]!.AsArray().Select(Args.PointOf).ToList();
        Assert.Equal(4, path.Count);
        // The path runs clockwise along the walls' outer faces, so the scaffold on its left stands outside.
        Assert.All(new Vec2[] { new(-0.15, -0.15), new(10.15, -0.15), new(10.15, 8.15), new(-0.15, 8.15) },
            c => Assert.Contains(path, p => (p - c).Length < 1e-9));
        Assert.True(Polygon2.SignedArea(path) < 0);
        // Up to the walls' top at 3 m, and the guardrail over it.
        Assert.Equal(4, Q(s, scaffold.Id, "Height"), 6);

        // The temporaries of every ITaskLife service are gathered, and exactly one entry belongs
        // to the scaffold; it lasts until the last work of its hosts, the four walls.
        var life = catalog.All<ITaskLife>().SelectMany(l => l.Temporaries(s.Model)).Single(l => l.Element == scaffold.Id);
        Assert.True(life.UntilLast);
        Assert.Equal(walls.Order(), life.Hosts.Order());
        // An empty wall list is refused.
        Assert.Throws<CommandException>(() => s.Execute("sitework.scaffoldFromWalls", new JsonObject { ["wallIds"] = new JsonArray() }, out _));
    }

    [Fact]
    public void ColumnFormworkIsAddedRetypedAndMeasured()
    {
        var s = Open();
        var ct = Id(Run(s, "structure.createColumnType", new JsonObject { ["section"] = new JsonObject { ["kind"] = "rectangle", ["width"] = 0.4, ["depth"] = 0.4 }, ["height"] = 3.2 }));
        var column = Id(Run(s, "structure.addColumn", new JsonObject { ["storeyId"] = Ground(s), ["typeId"] = ct, ["x"] = 1, ["y"] = 2 }));
        var f = (string)Run(s, "sitework.addFormwork", new JsonObject { ["hostIds"] = new JsonArray(column) })!["ids"]![0]!;
        // A 0.4 by 0.4 m column 3.2 m high has four faces of 0.4 × 3.2, 5.12 m² of contact.
        Assert.Equal(4 * 0.4 * 3.2, Q(s, f, "ContactArea"), 6);
        Assert.Equal((6, 2), ((int)Q(s, f, "Clamps"), (int)Q(s, f, "Braces")));
        // Asking again for the same column keeps the one formwork.
        Run(s, "sitework.addFormwork", new JsonObject { ["hostIds"] = new JsonArray(column) });
        Assert.Single(s.Model.OfClass(Formwork.Class));

        var floors = Id(Run(s, "sitework.createFormworkType", new JsonObject { ["kind"] = "slab" }));
        // A slab formwork type can't be given to the column's formwork.
        Assert.Throws<CommandException>(() => s.Execute("sitework.updateFormwork", new JsonObject { ["id"] = f, ["typeId"] = floors }, out _));
        var uprights = Id(Run(s, "sitework.createFormworkType", new JsonObject { ["kind"] = "upright", ["spec"] = new JsonObject { ["clampSpacing"] = 0.8, ["stripAfter"] = 3 } }));
        Run(s, "sitework.updateFormwork", new JsonObject { ["id"] = f, ["typeId"] = uprights });
        // With clamps 0.8 m apart the count falls from 6 to 4.
        Assert.Equal(4, (int)Q(s, f, "Clamps"));
        // An empty face list is refused, and so is roof as a formwork kind.
        Assert.Throws<CommandException>(() => s.Execute("sitework.updateFormwork", new JsonObject { ["id"] = f, ["faces"] = new JsonArray() }, out _));
        Assert.Throws<CommandException>(() => s.Execute("sitework.createFormworkType", new JsonObject { ["kind"] = "roof" }, out _));
    }

    [Fact]
    public void BeamFormworkLeavesOutWhereColumnsCarryIt()
    {
        var s = Open();
        var ct = Id(Run(s, "structure.createColumnType", new JsonObject { ["section"] = new JsonObject { ["kind"] = "rectangle", ["width"] = 0.4, ["depth"] = 0.4 }, ["height"] = 3 }));
        foreach (var x in new[] { 0.0, 6.0 })
            Run(s, "structure.addColumn", new JsonObject { ["storeyId"] = Ground(s), ["typeId"] = ct, ["x"] = x, ["y"] = 0 });
        // A 6 m beam runs between the two columns at x 0 and x 6.
        var beam = Id(Run(s, "structure.addBeam", new JsonObject { ["storeyId"] = Ground(s), ["x1"] = 0, ["y1"] = 0, ["x2"] = 6, ["y2"] = 0 }));
        var f = (string)Run(s, "sitework.addFormwork", new JsonObject { ["hostIds"] = new JsonArray(beam) })!["ids"]![0]!;
        // Free between the columns' faces: 6 m less half a column at each end.
        Assert.Equal(5.6, Q(s, f, "FormedLength"), 6);
        Assert.True(Q(s, f, "Props") > 0);
        Assert.True(Q(s, f, "SideArea") > 0);
    }

    [Fact]
    public void SlabFormworkIsProppedUnderItsSoffit()
    {
        var s = Open();
        // A 6 by 4 m slab, its top 3 m above the ground floor and 0.2 m thick.
        var slab = Add(s, "IfcSlab", new JsonObject { ["contour"] = Pts([0, 0], [6, 0], [6, 4], [0, 4]), ["top"] = 3, ["thickness"] = 0.2 });
        var f = (string)Run(s, "sitework.addFormwork", new JsonObject { ["hostIds"] = new JsonArray(slab) })!["ids"]![0]!;
        // The soffit is 6 × 4 = 24 m², and the edges the 20 m perimeter times 0.2 m, 4 m².
        Assert.Equal(24, Q(s, f, "SoffitArea"), 6);
        Assert.Equal(2 * (6 + 4) * 0.2, Q(s, f, "EdgeArea"), 6);
        // Props stand on the ground floor, 3 m under the slab less its 0.2 m and the 0.421 m build-up: 2.379 m.
        var props = (int)Q(s, f, "Props");
        Assert.True(props > 0);
        // Every prop falls in the one size band named after the colon, as 2.379 m lies between 1.5
        // and 2.5 m.
        Assert.Equal(props, (int)Q(s, f, "Props:Prop 1.5–2.5 m"));
        Assert.True(Q(s, f, "PrimaryPieces") > 0);
        // Roof is not among the faces the Faces module gives a slab, so the request is refused.
        Assert.Throws<CommandException>(() => s.Execute("sitework.addFormwork", new JsonObject { ["hostIds"] = new JsonArray(slab), ["faces"] = new JsonArray("Roof") }, out _));
    }

    [Fact]
    public void AFormworkPlanIsAStoreyPlanSeenFromBelow()
    {
        var s = Open();
        var view = s.Model.Get(Id(Run(s, "sitework.formworkPlan", new JsonObject { ["storeyId"] = Ground(s) })))!;
        // The plan is stored as a ZensarenView of kind plan on the ground floor, its look set to
        // up.
        Assert.Equal(("ZensarenView", "plan", "up", Ground(s)), (view.Class, view.Str("kind"), view.Str("look"), view.Str("storeyId")));
        // side is refused as a look.
        Assert.Throws<CommandException>(() => s.Execute("sitework.formworkPlan", new JsonObject { ["look"] = "side" }, out _));
    }

    [Fact]
    public void PreviewsFigureASampleAndRefuseAnAbsurdOne()
    {
        var s = Open();
        var scaffold = s.Query("sitework.scaffoldPreview", new JsonObject { ["length"] = 10, ["height"] = 6 })!;
        // The preview of a 10 m run 6 m high gives the same 4 bays, 3 lifts and 70 m² as the
        // scaffold in the first test.
        Assert.Equal((4, 3, 70.0), ((int)scaffold["bays"]!, (int)scaffold["lifts"]!, (double)scaffold["area"]!));
        var upright = s.Query("sitework.formworkPreview", new JsonObject { ["kind"] = "upright", ["width"] = 0.3, ["height"] = 2.8 })!;
        Assert.Equal("[0.3]", upright["across"]!.ToJsonString());
        // A 0.3 m wide upright is one piece across, and its 2.8 m height is listed as pieces of
        // 2.7 and 0.6.
        Assert.Equal("[2.7,0.6]", upright["up"]!.ToJsonString());
        var slab = s.Query("sitework.formworkPreview", new JsonObject { ["thickness"] = 0.22, ["height"] = 3 })!;
        // A slab 0.22 m thick gives a rowThickness of 0.25.
        Assert.Equal(0.25, (double)slab["rowThickness"]!);
        // A zero length and a height of 201 are both refused.
        Assert.Throws<CommandException>(() => s.Query("sitework.scaffoldPreview", new JsonObject { ["length"] = 0 }));
        Assert.Throws<CommandException>(() => s.Query("sitework.formworkPreview", new JsonObject { ["height"] = 201 }));
    }
}
