/*
 * Tests for the mesh import and export rules. Most import cases export the one-box project from
 * MeshJobsTests.WithBox to frag or bos bytes and read those bytes back into a session through
 * FragImport or BosImport. They then check how many elements were taken, left out or recognised as
 * the project's own. The other cases check that unreadable files and bad export options throw
 * CommandException, that an STL is read as text only when it parses as text, and which unit scale
 * storey elevations get.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Mesh;
using Zensaren.Mesh.Bos;
using Zensaren.Mesh.Fragments;
using Zensaren.Platform;

namespace Zensaren.Tests.Mesh;

public class MeshRulesTests
{
    /// <summary>
    /// Id of the box entity in the WithBox model. Tests look it up after an import and hide it to
    /// make an export empty.
    /// </summary>
    const string Box = "2BvctVUKr0kugbFTf53O9L";

    /// <summary>
    /// Each call exports a fresh WithBox project, so the bytes never come from the session s. Frag
    /// bytes go straight to FragImport, while bos bytes are first parsed by BosImport.Read. A null
    /// options value passes no filter.
    /// </summary>
    static FragImportResult Import(Session s, string format, FragImportOptions? options = null)
    {
        var (bytes, _) = MeshExport.Write(MeshJobsTests.WithBox(), new MeshExportOptions(format));
        return format == "frag"
            ? FragImport.Run(s, bytes, "box.frag", out _, options)
            : BosImport.Run(s, BosImport.Read(bytes, "box.bos"), "box.bos", out _, options);
    }

    /// <summary>
    /// A session with an empty module catalog and a "core" product manifest. New() is called before
    /// it is returned, so each test starts on a new project.
    /// </summary>
    static Session Empty()
    {
        var s = new Session(ModuleCatalog.Create([]), new ProductManifest("test", "Test", ["core"]));
        s.New();
        return s;
    }

    /// <summary>
    /// The exported box comes in as IfcBuildingElementProxy, so asking for IfcWall leaves it out
    /// while asking for its own class takes it. A storey filter holding only "" also leaves it out.
    /// There is one element in the export, so Elements and LeftOut always sum to 1; for example,
    /// kind IfcWall gives (0, 1).
    /// </summary>
    [Theory]
    [InlineData("frag", "IfcWall", null, 0)]
    [InlineData("frag", "IfcBuildingElementProxy", null, 1)]
    [InlineData("frag", null, "", 0)]
    [InlineData("bos", "IfcWall", null, 0)]
    [InlineData("bos", null, "", 0)]
    public void TheSurveysChoiceOfKindsAndStoreysLeavesTheRestOut(string format, string? kind, string? storey, int taken)
    {
        var s = Empty();
        var result = Import(s, format, new FragImportOptions(kind is null ? null : new HashSet<string> { kind }, storey is null ? null : new HashSet<string> { storey }));

        Assert.Equal((taken, 1 - taken), (result.Elements, result.LeftOut));
        Assert.Equal(taken, s.Model.OfClass("IfcBuildingElementProxy").Count());
    }

    /// <summary>
    /// Importing an export into the session that made it finds the box as native (Native 1) and
    /// adds nothing. The box's format attribute, "fragment" or "bos", stays null, and a note names
    /// it as the project's own.
    /// </summary>
    [Theory]
    [InlineData("frag")]
    [InlineData("bos")]
    public void AnExportImportedIntoItsOwnProjectLeavesItsElementsAsTheyAre(string format)
    {
        var s = MeshJobsTests.WithBox();
        var (bytes, _) = MeshExport.Write(s, new MeshExportOptions(format));

        var result = format == "frag"
            ? FragImport.Run(s, bytes, "box.frag", out _, new FragImportOptions(Group: false))
            : BosImport.Run(s, BosImport.Read(bytes, "box.bos"), "box.bos", out _, new FragImportOptions(Group: false));

        Assert.Equal((0, 1), (result.Elements, result.Native));
        Assert.Null(s.Model.Get(Box)!.Attrs[format == "frag" ? "fragment" : "bos"]);
        Assert.Contains(result.Notes, n => n.Contains("this project's own"));
    }

    /// <summary>
    /// The second import of identical bytes still reports one element and no natives, but the
    /// entity count does not grow. So what the first import made is replaced, not duplicated.
    /// </summary>
    [Fact]
    public void ImportingTheSameFileAgainReplacesWhatTheFirstImportMade()
    {
        var s = Empty();
        Import(s, "frag", new FragImportOptions(Group: false));
        var count = s.Model.Entities.Count();

        var again = Import(s, "frag", new FragImportOptions(Group: false));

        Assert.Equal((1, 0), (again.Elements, again.Native));
        Assert.Equal(count, s.Model.Entities.Count());
    }

    [Theory]
    [InlineData("model.frag")]
    [InlineData("model.bos")]
    [InlineData("model.glb")]
    [InlineData("model.obj")]
    [InlineData("model.3ds")]
    public void AnUnreadableFileIsRefusedWithItsName(string name)
    {
        // The bytes start like OBJ text and then turn to junk, so they fit none of the five named
        // formats. For bos, only the Read step is run. The refusal must name the file and must
        // leave nothing on the undo history.
        var bytes = Encoding.ASCII.GetBytes("v 0 0 0\nf 1 2 3\nnot what its name says, not at all");
        var s = Empty();
        var e = Assert.Throws<CommandException>(() =>
        {
            if (name.EndsWith(".frag")) FragImport.Run(s, bytes, name, out _);
            else if (name.EndsWith(".bos")) BosImport.Read(bytes, name);
            else MeshImport.Run(s, bytes, name, [], null, out _);
        });
        Assert.Contains(name, e.Message);
        Assert.Null(s.History.UndoLabel);
    }

    [Fact]
    public void AnUnknownFormatOrOriginAndAnExportOfNothingAreRefused()
    {
        // "fbx" is an unknown format and "moon" an unknown origin. Hiding Box, the only element,
        // leaves nothing to export.
        Assert.Throws<CommandException>(() => MeshExportOptions.From(new JsonObject { ["format"] = "fbx" }));
        Assert.Throws<CommandException>(() => MeshExportOptions.From(new JsonObject { ["origin"] = "moon" }));
        var e = Assert.Throws<CommandException>(() => MeshExport.Write(MeshJobsTests.WithBox(), new MeshExportOptions(Hidden: new HashSet<string> { Box })));
        Assert.Contains("nothing to export", e.Message);
    }

    [Fact]
    public void AnStlIsReadAsTextOnlyWhenItPlainlyIsText()
    {
        // A text STL with one facet yields one solid with one triangle. The second input starts
        // with "solid" but its facet has no vertex, and it is padded with 100 spaces; it throws
        // FormatException instead of producing a mesh.
        var text = Encoding.ASCII.GetBytes("solid t\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 1 0 0\nvertex 0 1 0\nendloop\nendfacet\nendsolid t\n");
        Assert.Single(Assert.Single(MeshImport.Stl(text, "t")).Triangles);
        Assert.Throws<FormatException>(() => MeshImport.Stl(Encoding.ASCII.GetBytes("solid t\nfacet but no vertex\n" + new string(' ', 100)), "t"));
    }

    /// <summary>
    /// Storey steps of 3000 read as millimetres (0.001), steps of 20 as feet (0.3048), and steps of
    /// 3 as metres (1.0). Each elevation is paired with a null second value.
    /// </summary>
    [Theory]
    [InlineData(new[] { 0.0, 3000, 6000 }, 0.001)]
    [InlineData(new[] { 0.0, 20, 40 }, 0.3048)]
    [InlineData(new[] { 0.0, 3, 6 }, 1.0)]
    public void StoreyElevationsAreReadInTheUnitThatGivesPlausibleStoreys(double[] elevations, double scale)
    {
        Assert.Equal(scale, StoreyUnits.Scale([.. elevations.Select(e => (e, (double?)null))]));
    }
}
