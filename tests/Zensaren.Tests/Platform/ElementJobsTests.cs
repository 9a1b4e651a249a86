/*
 * Checks core element jobs: building an element from a raw triangle mesh, replacing its body,
 * duplicating a storey, moving elements between storeys, and reading an element's frame. Posts
 * builds a two-storey project by loading extra entities and a containment relation straight into
 * the model. Box and Body are internal so that GroupAndArrayJobsTests can reuse them.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

public class ElementJobsTests
{
    /// <summary>A box <paramref name="l"/> long and a metre wide and high at x, as a script hands it in.</summary>
    internal static JsonObject Box(double x, double l = 1) => new()
    {
        ["positions"] = new JsonArray(x, 0, 0, x + l, 0, 0, x + l, 1, 0, x, 1, 0, x, 0, 1, x + l, 0, 1, x + l, 1, 1, x, 1, 1),
        ["indices"] = new JsonArray(0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7),
    };

    /// <summary>
    /// The command's result comes back through the out parameter, with the new element's id under
    /// "id".
    /// </summary>
    internal static string Body(Session s, JsonObject args)
    {
        s.Execute("element.createBody", args, out var r);
        return (string)r!["id"]!;
    }

    /// <summary>A module that owns plain proxies, as a product's modules own their classes.</summary>
    sealed class ProxyModule : IZensarenModule
    {
        public string Id => "proxies";
        public string Name => "Proxies";
        /// <summary>
        /// Registering the proxy class gives the posts loaded in Posts an owning module that the
        /// product lists.
        /// </summary>
        public void Register(IModuleRegistry r) => r.Class(new ClassDescriptor("IfcBuildingElementProxy", "Proxy", []));
    }

    /// <summary>A project with two storeys and, on the lower, a post whose "baseId" links the base next to it.</summary>
    static Session Posts()
    {
        var s = new Session(ModuleCatalog.Create([new ProxyModule()]), new ProductManifest("test", "Test", ["core", "proxies"]));
        // The second value of each tuple is the storey's elevation; the first floor sits at 3, as
        // checked below.
        s.New(storeys: [("Ground floor", 0, 3), ("First floor", 3, 3)]);
        var ground = Spatial.Storeys(s.Model).First();
        // Load takes the whole entity and relation lists, so the existing ones are spread in to
        // keep the storeys. Relation "in" places both proxies in the ground storey.
        s.Load([.. s.Model.Entities,
                new Entity("post", "IfcBuildingElementProxy", "Post", new JsonObject { ["baseId"] = "base" }),
                new Entity("base", "IfcBuildingElementProxy", "Base", new JsonObject())],
            [.. s.Model.Relations, new Relation("in", "IfcRelContainedInSpatialStructure", ground.Id, ["post", "base"])], null);
        return s;
    }

    [Fact]
    public void CreateBodyReadsTheClassInAnyCaseAndSetBodyReplacesTheSharedShape()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        // The lower-case "ifcwall" is read as IfcWall.
        var wall = Body(s, new JsonObject { ["ifcClass"] = "ifcwall", ["body"] = Box(0) });
        Assert.Equal("IfcWall", s.Model.Get(wall)!.Class);

        // An unknown class falls back to a proxy and adds a note explaining why.
        s.Execute("element.createBody", new JsonObject { ["ifcClass"] = "Gizmo", ["body"] = Box(2) }, out var r);
        Assert.Equal("IfcBuildingElementProxy", s.Model.Get((string)r!["id"]!)!.Class);
        Assert.Contains("not an IFC element class", r["notes"]!.ToJsonString());

        // "bodyOf" holds the id of the shape entity. setBody points it at a new shape, and the old
        // one is expected to be gone.
        var before = s.Model.Get(wall)!.Str("bodyOf");
        s.Execute("element.setBody", new JsonObject { ["id"] = wall, ["body"] = Box(5) }, out _);
        Assert.NotEqual(before, s.Model.Get(wall)!.Str("bodyOf"));
        Assert.Null(s.Model.Get(before!));
    }

    [Fact]
    public void StoreyDuplicateCopiesTheContentsAndPointsTheirLinksAtTheCopies()
    {
        var s = Posts();
        var ground = Spatial.Storeys(s.Model).First();
        // Duplicating the ground storey puts the copy at elevation 3 and pushes the first floor
        // from 3 to 6, as the assertions check.
        s.Execute("storey.duplicate", new JsonObject { ["id"] = ground.Id, ["name"] = "Copy" }, out var r);

        var copy = s.Model.Get((string)r!["id"]!)!;
        Assert.Equal(3, copy.Num("elevation"));
        Assert.Equal(6, Spatial.Storeys(s.Model).Single(x => x.Name == "First floor").Num("elevation"));
        var copies = s.Model.RelatedOf(copy.Id, "IfcRelContainedInSpatialStructure").ToList();
        Assert.Equal(2, copies.Count);
        Assert.Equal(2, r["copied"]!.AsArray().Count);
        var post = copies.Single(e => e.Name == "Post");
        // The copied post's baseId points at the copied base, and the original post still points
        // at "base".
        Assert.Equal(copies.Single(e => e.Name == "Base").Id, post.Str("baseId"));
        Assert.Equal("base", s.Model.Get("post")!.Str("baseId"));

        // One Undo removes the copy and brings the first floor back to 3.
        s.Undo();
        Assert.Null(s.Model.Get(copy.Id));
        Assert.Equal(3, Spatial.Storeys(s.Model).Single(x => x.Name == "First floor").Num("elevation"));
    }

    [Fact]
    public void MoveToStoreyRehomesTheElementAndRefusesWhatIsNoStorey()
    {
        var s = Posts();
        var first = Spatial.Storeys(s.Model).Last();
        s.Execute("element.moveToStorey", new JsonObject { ["ids"] = new JsonArray("post"), ["storeyId"] = first.Id }, out var r);
        Assert.Equal(first.Id, Spatial.StoreyOf(s.Model, "post")!.Id);
        Assert.Equal("post", (string?)r!["moved"]![0]);

        // The target "base" is a proxy, not a storey, so the move is refused.
        Assert.Throws<CommandException>(() => s.Execute("element.moveToStorey", new JsonObject { ["ids"] = new JsonArray("post"), ["storeyId"] = "base" }, out _));
        // An unrecognised "keep" value is refused even when the storey is valid.
        Assert.Throws<CommandException>(() => s.Execute("element.moveToStorey", new JsonObject { ["ids"] = new JsonArray("post"), ["storeyId"] = first.Id, ["keep"] = "nowhere" }, out _));
    }

    [Fact]
    public void AnElementsFrameFollowsItsPlacement()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        // The box is 3 long along x, placed at (4, 0) and turned 90 degrees, so its frame's x axis
        // becomes (0, 1, 0). Abs and rounding absorb floating noise and negative zero.
        var id = Body(s, new JsonObject { ["ifcClass"] = "IfcWall", ["body"] = Box(0, 3), ["placement"] = new JsonObject { ["at"] = new JsonArray(4, 0), ["angle"] = 90 } });
        var f = s.Query("element.frame", new JsonObject { ["id"] = id })!;
        Assert.Equal([0.0, 1.0, 0.0], f["x"]!.AsArray().Select(v => Math.Abs(Math.Round((double)v!, 9))));
        Assert.Equal(3, (double)f["length"]!, 9);
    }
}
