/*
 * Exercises the studio module's solid jobs end to end through a Session from StudioSession.Open,
 * each test starting from a fresh model. Small helpers draw sketch shapes into a ground-floor plan
 * view with drafting.draw and pass the returned ids to studio jobs: extrude, revolve, sweep, loft,
 * push-pull, split, booleans, SubD editing, guides and feature steps. Results are checked through
 * element attributes, relations and the geometry the session produces, with volumes summed by
 * Measure.Volume. Several tests assert the diagnostic that names the boolean library when it is
 * absent, and one test loads that library from the engine's build output and applies a union
 * directly.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Tests.Studio.StudioSession;

namespace Zensaren.Tests.Studio;

/// <summary>The studio's solid jobs, one flow a group, through the session.</summary>
public class StudioSolidsTests
{
    /// <summary>
    /// drafting.draw answers with an "ids" array; its first entry is passed through Id, which
    /// accepts either a bare string or an object carrying an "id" field.
    /// </summary>
    static string Draw(Session s, string view, JsonObject shape) =>
        s.Run("drafting.draw", new JsonObject { ["viewId"] = view, ["shape"] = shape })!["ids"]![0]!.Id();

    /// <summary>
    /// The four corners are walked (x0,y0), (x1,y0), (x1,y1), (x0,y1) and closed, so Rect(0, 0, 2,
    /// 3) is a 2 by 3 rectangle of area 6.
    /// </summary>
    static string Rect(Session s, string view, double x0, double y0, double x1, double y1) => Draw(s, view, new JsonObject
        { ["type"] = "polyline", ["pts"] = new JsonArray(P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1)), ["closed"] = true });

    /// <summary>
    /// Two-point line, used below as a revolve axis, a sweep path and a follow-me path.
    /// </summary>
    static string Line(Session s, string view, double x0, double y0, double x1, double y1) =>
        Draw(s, view, new JsonObject { ["type"] = "line", ["a"] = P(x0, y0), ["b"] = P(x1, y1) });

    /// <summary>
    /// Sums every part's volume, so a solid held as several parts is measured as a whole; the
    /// null-forgiving access throws if the session produces no geometry for the id.
    /// </summary>
    static double Volume(Session s, string id) => s.Geometry(id)!.Parts.Sum(p => Measure.Volume(p.Solid));

    /// <summary>
    /// Draws a 2 by 3 rectangle at the origin in a new plan view and extrudes it; with the default
    /// depth of 2 the solid holds 2 × 3 × 2 = 12, the value several tests below rely on.
    /// </summary>
    static string Extruded(Session s, out string plan, double depth = 2)
    {
        plan = Plan(s);
        return s.Run("extrude", new JsonObject { ["profileId"] = Rect(s, plan, 0, 0, 2, 3), ["depth"] = depth, ["class"] = "extrude" }).Id();
    }

    [Fact]
    public void AnExtrusionGrowsItsProfileByTheDepthAndRefusesAUsedOutline()
    {
        var s = Open();
        var id = Extruded(s, out var plan);
        Assert.Equal("Revit.ExtrusionSolid", s.Model.Get(id)!.Class);
        // Profile area 6 times depth 2 gives 12, compared to six decimal places.
        Assert.Equal(12, Volume(s, id), 6);
        // The extrusion keeps its outline's id under "profile"; handing that same outline to a
        // second extrude must throw with a message containing "profile already".
        var profile = s.Model.Get(id)!.Str("profile")!;
        var ex = Assert.ThrowsAny<Exception>(() => s.Run("extrude", new JsonObject { ["profileId"] = profile, ["depth"] = 1 }));
        Assert.Contains("profile already", ex.Message);
    }

    [Fact]
    public void ARevolveTurnsTheProfileAboutItsAxis()
    {
        var s = Open();
        var plan = Plan(s);
        // The square profile spans x 1 to 2 and y 0 to 1, and the axis lies along x = 0; no angle
        // is passed, and 360 is expected to be stored.
        var id = s.Run("revolve", new JsonObject { ["profileId"] = Rect(s, plan, 1, 0, 2, 1), ["axisId"] = Line(s, plan, 0, 0, 0, 1), ["class"] = "revolve" }).Id();
        Assert.Equal(360, s.Model.Get(id)!.Num("angle"));
        // A unit square whose centroid lies 1.5 from the axis turns through 2π × 1.5 × 1 = 3π by
        // Pappus; zero decimal places let a faceted revolve pass.
        Assert.Equal(3 * Math.PI, Volume(s, id), 0);
    }

    [Fact]
    public void ASweepFollowsItsPath()
    {
        var s = Open();
        var plan = Plan(s);
        // A 0.5 by 0.5 profile (area 0.25) carried along a path of length 4 gives the volume of 1
        // checked below.
        var id = s.Run("sweep", new JsonObject { ["profileId"] = Rect(s, plan, 0, 0, 0.5, 0.5), ["pathId"] = Line(s, plan, 0, 0, 4, 0), ["class"] = "sweep" }).Id();
        Assert.Equal("Revit.SweptSolid", s.Model.Get(id)!.Class);
        Assert.Equal(1, Volume(s, id), 6);
    }

    [Fact]
    public void ALoftTakesItsProfilesInOrder()
    {
        var s = Open();
        var plan = Plan(s);
        var a = Rect(s, plan, 0, 0, 1, 1);
        var b = Rect(s, plan, 3, 0, 4, 1);
        // The loft is given a and b in that order, and the stored "profiles" array must list them
        // in the same order.
        var id = s.Run("loft", new JsonObject { ["profileId"] = a, ["profileIds"] = new JsonArray(a, b) }).Id();
        Assert.Equal(new[] { a, b }, ((JsonArray)s.Model.Get(id)!.Attrs["profiles"]!).Select(x => (string)x!));
        // This second loft names only one profile in profileIds and is expected to throw.
        Assert.ThrowsAny<Exception>(() => s.Run("loft", new JsonObject { ["profileId"] = Rect(s, plan, 6, 0, 7, 1), ["profileIds"] = new JsonArray(a) }));
    }

    [Fact]
    public void FollowMeSweepsAPickedFaceAlongAPath()
    {
        var s = Open();
        // The face to sweep is picked by a point on it and its outward normal, here the face at y
        // = -0.5 facing -y; the path starts on that plane and runs 4 away from the box.
        var box = s.Run("primitive", new JsonObject { ["shape"] = "box", ["at"] = new JsonArray(0, 0, 0) }).Id();
        var plan = Plan(s);
        var path = Line(s, plan, 0, -0.5, 0, -4.5);
        var r = s.Run("followMe", new JsonObject
        {
            ["profile"] = new JsonObject { ["id"] = box, ["point"] = new JsonArray(0.0, -0.5, 0.5), ["normal"] = new JsonArray(0, -1, 0) },
            ["path"] = new JsonObject { ["id"] = path },
        });
        var id = r.Id();
        // The path is recorded on the new solid as its "guide"; the expected volume 4 is that
        // face's area of 1 carried 4 along the path.
        Assert.Equal(path, s.Model.Get(id)!.Str("guide"));
        Assert.Equal(4, Volume(s, id), 6);
    }

    [Fact]
    public void PushPullAddsAStepToAStudioSolidAndAPrismToABody()
    {
        var s = Open();
        var box = s.Run("primitive", new JsonObject { ["shape"] = "box", ["at"] = new JsonArray(0, 0, 0), ["width"] = 2, ["length"] = 2 }).Id();
        // Picks the top face at z = 1 by a point inside it and the +z normal, with the given push
        // distance.
        JsonObject Top(string id, double d) => new() { ["id"] = id, ["point"] = new JsonArray(0.2, 0.2, 1.0), ["normal"] = new JsonArray(0, 0, 1), ["distance"] = d };
        var r = s.Run("pushPull", Top(box, 0.5))!;
        Assert.Equal("step", (string)r["how"]!);
        // On the studio box the push-pull becomes one entry in its "features" list, and the
        // geometry carries the diagnostic about the boolean library.
        Assert.Single((JsonArray)s.Model.Get(box)!.Attrs["features"]!);
        Assert.Contains(s.Geometry(box)!.Diagnostics ?? [], d => d.Contains("boolean library"));
        // A body that is no Studio solid is pushed into: a void prism, cut from it; setPush pulls it out again.
        var body = s.Run("element.createBody", new JsonObject { ["body"] = new JsonObject
        {
            ["positions"] = new JsonArray(-1, -1, 0, 1, -1, 0, 1, 1, 0, -1, 1, 0, -1, -1, 1, 1, -1, 1, 1, 1, 1, -1, 1, 1),
            ["indices"] = new JsonArray(0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7),
        } }).Id();
        // The mesh body is a 2 by 2 by 1 block; a negative distance on its top is answered with
        // "cut", and the result's id is the new prism.
        var cut = s.Run("pushPull", Top(body, -0.25))!;
        Assert.Equal("cut", (string)cut["how"]!);
        var prism = s.Model.Get(cut.Id())!;
        Assert.True(Zensaren.Studio.StudioModule.IsVoid(prism));
        // Exactly one interference relation with the body as relating element ties the prism to
        // it.
        Assert.Single(s.Model.Relations, x => x.Class == "IfcRelInterferesElements" && x.Relating == body);
        // A positive distance is stored as the prism's depth and the interference relation with
        // the body is dropped.
        s.Run("setPush", new JsonObject { ["id"] = prism.Id, ["distance"] = 0.4 });
        Assert.Equal(0.4, s.Model.Get(prism.Id)!.Num("depth"));
        Assert.DoesNotContain(s.Model.Relations, x => x.Class == "IfcRelInterferesElements" && x.Relating == body);
        // The studio box is no push-pull prism, and setPush on it is expected to throw.
        Assert.ThrowsAny<Exception>(() => s.Run("setPush", new JsonObject { ["id"] = box, ["distance"] = 1 }));
    }

    [Fact]
    public void SetUpToRunsAnExtrusionToAFaceAndIsCleared()
    {
        var s = Open();
        var id = Extruded(s, out _);
        // A 4 by 4 box standing at z = 5, above the 2-tall extrusion; its underside is picked at
        // (1, 1, 5) with the -z normal as the face to run up to.
        var roof = s.Run("primitive", new JsonObject { ["shape"] = "box", ["at"] = new JsonArray(0, 0, 5), ["width"] = 4, ["length"] = 4 }).Id();
        s.Run("setUpTo", new JsonObject { ["id"] = id, ["upTo"] = new JsonObject { ["id"] = roof, ["point"] = new JsonArray(1.0, 1.0, 5.0), ["normal"] = new JsonArray(0, 0, -1) } });
        Assert.Equal(roof, (string)s.Model.Get(id)!.Attrs["upTo"]!["id"]!);
        // setUpTo without an "upTo" field removes the attribute.
        s.Run("setUpTo", new JsonObject { ["id"] = id });
        Assert.Null(s.Model.Get(id)!.Attrs["upTo"]);
    }

    [Fact]
    public void ASplitLeavesTwoHalvesEachKeepingItsSide()
    {
        var s = Open();
        var id = Extruded(s, out _);
        // Cuts the 2-wide extrusion with the plane x = 1; the job answers with the two new ids.
        var ids = ((JsonArray)s.Run("split", new JsonObject { ["id"] = id, ["point"] = new JsonArray(1.0, 0.0, 0.0), ["normal"] = new JsonArray(1, 0, 0) })!["ids"]!).Select(x => (string)x!).ToList();
        Assert.Equal(2, ids.Count);
        // Each half carries one split feature naming its kept side: the first "back", the second
        // "front".
        Assert.Equal("back", (string)s.Model.Get(ids[0])!.Attrs["features"]![0]!["keep"]!);
        Assert.Equal("front", (string)((JsonArray)s.Model.Get(ids[1])!.Attrs["features"]!).Single()!["keep"]!);
        // Without the boolean library the slice is not made, and each half says why.
        Assert.All(ids, h => Assert.Contains(s.Geometry(h)!.Diagnostics ?? [], d => d.Contains("boolean library")));
    }

    [Fact]
    public void ARingAndABoxStandOnTheirSketches()
    {
        var s = Open();
        var plan = Plan(s);
        // A ring from a radius 2 circle with wall thickness 0.2 and height 1; only a positive
        // volume is checked.
        var ring = s.Run("ring", new JsonObject { ["profileId"] = Draw(s, plan, new JsonObject { ["type"] = "circle", ["c"] = P(0, 0), ["r"] = 2 }), ["thickness"] = 0.2, ["height"] = 1 }).Id();
        Assert.True(Volume(s, ring) > 0);
        // The box job on a 4 by 3 outline with "bottom" set answers with a "slabs" array holding
        // one slab.
        var box = s.Run("box", new JsonObject { ["profileId"] = Rect(s, plan, 10, 0, 14, 3), ["thickness"] = 0.2, ["height"] = 3, ["bottom"] = true })!;
        Assert.Single((JsonArray)box["slabs"]!);
        // A cylinder of radius 1 and height 2 holds π × 1² × 2 = 2π ≈ 6.28, checked to one decimal
        // so a faceted cylinder passes; "at" is given as two coordinates only.
        var cone = s.Run("primitive", new JsonObject { ["shape"] = "cylinder", ["at"] = new JsonArray(20, 0), ["radius"] = 1, ["height"] = 2 }).Id();
        Assert.Equal(2 * Math.PI, Volume(s, cone), 1);
    }

    [Fact]
    public void OperandsShowOnlyForAUnionAndRemoveBooleanUndoesIt()
    {
        var s = Open();
        var a = s.Run("primitive", new JsonObject { ["shape"] = "box", ["at"] = new JsonArray(0, 0) }).Id();
        var b = s.Run("primitive", new JsonObject { ["shape"] = "box", ["at"] = new JsonArray(0.5, 0) }).Id();
        // Before any boolean has been made on a, the operands job is expected to throw.
        Assert.ThrowsAny<Exception>(() => s.Run("operands", new JsonObject { ["id"] = a }));
        s.Run("boolean", new JsonObject { ["target"] = a, ["tools"] = new JsonArray(b), ["op"] = "union" });
        Assert.Contains(s.Geometry(a)!.Diagnostics ?? [], d => d.Contains("boolean library"));
        // After the union, operands answers "shown" true and stores showOperands on the target.
        Assert.Equal(true, (bool)s.Run("operands", new JsonObject { ["id"] = a })!["shown"]!);
        Assert.True((bool)s.Model.Get(a)!.Attrs["showOperands"]!);
        // Removing the boolean by naming the tool b reports one removal, and a's geometry then has
        // no boolean-library diagnostic left.
        Assert.Equal(1, (int)s.Run("removeBoolean", new JsonObject { ["ids"] = new JsonArray(b) })!["removed"]!);
        Assert.DoesNotContain(s.Geometry(a)!.Diagnostics ?? [], d => d.Contains("boolean library"));
    }

    /// <summary>The boolean library handed to the union alone, so that no Studio solid is made with it and
    /// keeps it for the cases that run without it; the tool's body is the one the session made.</summary>
    sealed class WithBooleans(ISolidBooleans booleans, Session s) : IServices, IGeometryProducers
    {
        /// <summary>
        /// Hands out the boolean library when T matches it, else this wrapper (which serves as
        /// IGeometryProducers), else null.
        /// </summary>
        public T Get<T>() where T : class => booleans as T ?? this as T ?? null!;
        /// <summary>
        /// Wraps the single Get result in a one-item list.
        /// </summary>
        public IReadOnlyList<T> All<T>() where T : class => [Get<T>()];
        /// <summary>
        /// Ignores the class and the further arguments: whatever element is asked for, the
        /// session's own geometry for its id is returned.
        /// </summary>
        public GeometryProducer Geometry(string ifcClass) => (t, _, _) => s.Geometry(t.Id)!;
    }

    [Fact]
    public void AUnionWithTheBooleanLibraryJoinsBothBoxes()
    {
        var s = Open();
        var a = s.Run("primitive", new JsonObject { ["shape"] = "box", ["at"] = new JsonArray(0, 0) }).Id();
        var b = s.Run("primitive", new JsonObject { ["shape"] = "box", ["at"] = new JsonArray(0.5, 0) }).Id();
        s.Run("boolean", new JsonObject { ["target"] = a, ["tools"] = new JsonArray(b), ["op"] = "union" });
        // The boolean library's stand-in, from its laid-out modules/booleans folder beside the built engine.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Zensaren.slnx"))) root = root.Parent!;
        // The parent of the test output folder names the build configuration, e.g.
        // bin/Debug/net10.0 gives "Debug", so the engine's build of the same configuration is
        // searched.
        var config = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
        // Loading only "booleans" must yield exactly one module, else Single throws.
        var module = ModuleLoader.Load(Path.Combine(root.FullName, "Zensaren.Engine", "bin", config, "net10.0", "modules"), ["booleans"]).Single();
        var services = new WithBooleans(ModuleCatalog.Create([module]).Get<ISolidBooleans>(), s);
        // Apply runs on a new StudioModule with a's element and its current session geometry, so
        // only this call sees the boolean library.
        var union = new Zensaren.Studio.StudioModule().Apply(s.Model.Get(a)!, s.Geometry(a)!, s.Model, services);
        // Two unit boxes overlapping by half: together they hold one and a half.
        Assert.Equal(1.5, union.Parts.Sum(p => Measure.Volume(p.Solid)), 6);
    }

    [Fact]
    public void ASubDSolidIsMadeEditedShapedAndSetThroughItsCage()
    {
        var s = Open();
        var id = s.Run("subdCreate", new JsonObject { ["shape"] = "box", ["at"] = new JsonArray(0, 0) }).Id();
        var cage = s.Ask("studio.subdCage", new JsonObject { ["id"] = id })!;
        // A box cage starts with 8 points and 6 faces.
        Assert.Equal(8, ((JsonArray)cage["points"]!).Count);
        Assert.Equal(6, ((JsonArray)cage["faces"]!).Count);
        // Remembers point 0's z so the edit below can be checked as a shift of exactly 0.5.
        var before = (double)cage["points"]![0]![2]!;
        s.Run("subdEdit", new JsonObject { ["id"] = id, ["vertices"] = new JsonArray(0), ["translate"] = new JsonArray(0, 0, 0.5) });
        Assert.Equal(before + 0.5, (double)s.Ask("studio.subdCage", new JsonObject { ["id"] = id })!["points"]![0]![2]!, 6);
        // Extruding cage face 0 by 1 must leave more than the original 6 faces.
        s.Run("subdOp", new JsonObject { ["id"] = id, ["op"] = "extrude", ["faces"] = new JsonArray(0), ["distance"] = 1 });
        Assert.True(((JsonArray)s.Ask("studio.subdCage", new JsonObject { ["id"] = id })!["faces"]!).Count > 6);
        // Setting two subdivision levels is stored as "levels" and still yields a solid of
        // positive volume.
        s.Run("subdSet", new JsonObject { ["id"] = id, ["levels"] = 2 });
        Assert.Equal(2, s.Model.Get(id)!.Num("levels"));
        Assert.True(Volume(s, id) > 0);

        // Mirrored across x, a point picked on the far side moves its partner, and each stays on its own side.
        var m = s.Run("subdCreate", new JsonObject { ["shape"] = "box", ["at"] = new JsonArray(10, 0) }).Id();
        double[][] Pts() => [.. ((JsonArray)s.Ask("studio.subdCage", new JsonObject { ["id"] = m })!["points"]!).Select(p => ((JsonArray)p!).Select(v => (double)v!).ToArray())];
        // The mirror plane passes through the cage's smallest x with normal +x.
        s.Run("subdSet", new JsonObject { ["id"] = m, ["symmetry"] = new JsonObject { ["point"] = new JsonArray(Pts().Min(p => p[0]), 0, 0), ["normal"] = new JsonArray(1, 0, 0) } });
        var pts = Pts();
        // The mean x of the cage after symmetry is set serves as the mirror's x position for the
        // checks below.
        var mid = pts.Average(p => p[0]);
        // Two points are mirror partners when their x values sum to 2 × mid and y and z match
        // within 1e-6; with mid 10, x 10.5 pairs with 9.5.
        bool Pair(double[] p, double[] q) => Math.Abs(p[0] + q[0] - 2 * mid) < 1e-6 && Math.Abs(p[1] - q[1]) < 1e-6 && Math.Abs(p[2] - q[2]) < 1e-6;
        // Two points on the +x side; they cannot be partners of each other, since both lie above
        // mid.
        var near = Enumerable.Range(0, pts.Length).Where(i => pts[i][0] > mid + 1e-6).Take(2).ToArray();
        // A point on the -x side that is no partner of either near point, so the three edited
        // vertices belong to three different pairs.
        var far = Enumerable.Range(0, pts.Length).First(i => pts[i][0] < mid - 1e-6 && !near.Any(n => Pair(pts[n], pts[i])));
        s.Run("subdEdit", new JsonObject { ["id"] = m, ["vertices"] = new JsonArray(near[0], near[1], far), ["translate"] = new JsonArray(0, 0, 0.5) });
        Assert.True(Pts()[far][0] < mid);
        // The far point rises by exactly 0.5 and keeps its side, though its partner was not
        // picked.
        Assert.Equal(pts[far][2] + 0.5, Pts()[far][2], 6);
    }

    [Fact]
    public void GuidesAreAddedNumberedAndCleared()
    {
        var s = Open();
        var point = s.Run("addGuide", new JsonObject { ["a"] = new JsonArray(0, 0, 0) }).Id();
        var line = s.Run("addGuide", new JsonObject { ["a"] = new JsonArray(0, 0, 0), ["b"] = new JsonArray(1, 0, 0) }).Id();
        // Numbers count all guides: the point guide is "Guide point 1" and the line guide made
        // after it is "Guide 2".
        Assert.Equal("Guide point 1", s.Model.Get(point)!.Name);
        Assert.Equal("Guide 2", s.Model.Get(line)!.Name);
        // A line guide whose two ends coincide is refused.
        Assert.ThrowsAny<Exception>(() => s.Run("addGuide", new JsonObject { ["a"] = new JsonArray(0, 0, 0), ["b"] = new JsonArray(0, 0, 0) }));
        // clearGuides reports both guides removed and leaves no ZensarenGuide element.
        Assert.Equal(2, (int)s.Run("clearGuides", new JsonObject())!["removed"]!);
        Assert.Empty(s.Model.OfClass("ZensarenGuide"));
    }

    [Fact]
    public void SetClassKeepsTheStoreyAndSetTypeMakesANamedType()
    {
        var s = Open();
        var id = Extruded(s, out _);
        // The predefined type is given in lower case and stored as "USERDEFINED", and the element
        // stays on its storey.
        s.Run("setClass", new JsonObject { ["id"] = id, ["class"] = "IfcBuildingElementProxy", ["predefinedType"] = "userdefined" });
        var e = s.Model.Get(id)!;
        Assert.Equal("USERDEFINED", e.PredefinedType);
        Assert.NotNull(Spatial.StoreyOf(s.Model, id));
        // "bad type" as a predefined type is refused.
        Assert.ThrowsAny<Exception>(() => s.Run("setClass", new JsonObject { ["id"] = id, ["predefinedType"] = "bad type" }));
        var type = s.Run("setType", new JsonObject { ["ids"] = new JsonArray(id), ["name"] = "Plinth" }).Id();
        // A second setType named "plinth" returns the first type's id, so names are matched
        // ignoring case.
        Assert.Equal(type, s.Run("setType", new JsonObject { ["ids"] = new JsonArray(id), ["name"] = "plinth" }).Id());
        Assert.Equal(type, s.Model.RelatingOf(id, "IfcRelDefinesByType")!.Id);
    }

    [Fact]
    public void FaceAtAndFeatureDescribeTheSolid()
    {
        var s = Open();
        var id = Extruded(s, out _);
        // The pick point lies on the extrusion's top face at z = 2 with the +z normal; the answer
        // includes a "normal".
        var face = s.Ask("studio.faceAt", new JsonObject { ["id"] = id, ["point"] = new JsonArray(1.0, 1.0, 2.0), ["normal"] = new JsonArray(0, 0, 1) })!;
        Assert.Contains("normal", face.ToJsonString());
        // A point away from the solid yields null rather than a face.
        Assert.Null(s.Ask("studio.faceAt", new JsonObject { ["id"] = id, ["point"] = new JsonArray(9.0, 9.0, 9.0), ["normal"] = new JsonArray(0, 0, 1) }));
        var info = s.Ask("studio.feature", new JsonObject { ["id"] = id })!;
        // The feature query's "sketch" list includes the extrusion's profile id.
        Assert.Contains(s.Model.Get(id)!.Str("profile"), ((JsonArray)info["sketch"]!).Select(x => (string?)x));
    }

    [Fact]
    public void StepsAreAddedChangedMovedAndRemoved()
    {
        var s = Open();
        var id = Extruded(s, out _);
        s.Run("addFeature", new JsonObject { ["id"] = id, ["feature"] = new JsonObject { ["op"] = "move", ["by"] = new JsonArray(1, 0, 0) } });
        s.Run("addFeature", new JsonObject { ["id"] = id, ["feature"] = new JsonObject { ["op"] = "move", ["by"] = new JsonArray(0, 1, 0) } });
        JsonArray steps() => (JsonArray)s.Model.Get(id)!.Attrs["features"]!;
        Assert.Equal(2, steps().Count);
        // Only "by" of step 0 is replaced, turning the first move into (2, 0, 0).
        s.Run("updateFeature", new JsonObject { ["id"] = id, ["index"] = 0, ["set"] = new JsonObject { ["by"] = new JsonArray(2, 0, 0) } });
        Assert.Equal("[2,0,0]", steps()[0]!["by"]!.ToJsonString());
        // Moving step 0 to index 1 swaps the two moves, so (2, 0, 0) now comes second.
        s.Run("moveFeature", new JsonObject { ["id"] = id, ["index"] = 0, ["to"] = 1 });
        Assert.Equal("[2,0,0]", steps()[1]!["by"]!.ToJsonString());
        // Moves leave the volume at 12; the profile began at x = 0, so after the (2, 0, 0) shift
        // the smallest x is 2.
        Assert.Equal(12, Volume(s, id), 6);
        Assert.Equal(2, s.Geometry(id)!.Parts[0].Solid.Vertices.Min(v => v.X), 6);
        // With two steps, index 5 is out of range and the move throws.
        Assert.ThrowsAny<Exception>(() => s.Run("moveFeature", new JsonObject { ["id"] = id, ["index"] = 0, ["to"] = 5 }));
        s.Run("removeFeature", new JsonObject { ["id"] = id, ["index"] = 0 });
        s.Run("removeFeature", new JsonObject { ["id"] = id, ["index"] = 0 });
        // Removing both steps deletes the "features" attribute itself rather than leaving an empty
        // array.
        Assert.Null(s.Model.Get(id)!.Attrs["features"]);
        // A chamfer on every edge of a picked face keeps its edges when its distance is changed.
        s.Run("addFeature", new JsonObject { ["id"] = id, ["feature"] = new JsonObject { ["op"] = "chamfer", ["distance"] = 0.1, ["face"] = true, ["point"] = new JsonArray(1.0, 1.0, 2.0), ["normal"] = new JsonArray(0, 0, 1) } });
        s.Run("updateFeature", new JsonObject { ["id"] = id, ["index"] = 0, ["set"] = new JsonObject { ["distance"] = 0.2 } });
        Assert.Equal(0.2, (double)steps()[0]!["distance"]!);
        // The top of the rectangular extrusion has 4 edges, and they are still stored after the
        // distance changes.
        Assert.Equal(4, ((JsonArray)steps()[0]!["edges"]!).Count);
    }
}
