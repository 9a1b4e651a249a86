/*
 * Exercises mesh export and import. WithBox builds a project holding one proxy with a stored body
 * and a property set on the ground floor; each export format writes it, and the readers bring the
 * bytes back into an Empty session. STL and PLY inputs are built by hand, so the importers'
 * handling of scale, chosen storey and colours is checked without an exporter. The frag and bos
 * tests go through a read, a survey and a run, and check that the box keeps its id, name,
 * properties and storey.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Geometry;
using Zensaren.Mesh;
using Zensaren.Mesh.Bos;
using Zensaren.Mesh.Fragments;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Mesh;

public class MeshJobsTests
{
    /// <summary>
    /// The box's id. The frag and bos tests look it up after import to show that these formats keep
    /// it.
    /// </summary>
    const string Box = "2BvctVUKr0kugbFTf53O9L";

    /// <summary>A new project with one 1 × 2 × 3 m box on its ground floor, carrying a property set.</summary>
    internal static Session WithBox()
    {
        var s = new Session(ModuleCatalog.Create([]), new ProductManifest("test", "Test", ["core"]));
        s.New();
        // The eight corners of a 1 × 2 × 3 m box, followed by twelve triangles, two per side. The
        // twelve is the triangle count each export must report.
        Vec3[] v = [new(0, 0, 0), new(1, 0, 0), new(1, 2, 0), new(0, 2, 0), new(0, 0, 3), new(1, 0, 3), new(1, 2, 3), new(0, 2, 3)];
        (int, int, int)[] t = [(0, 2, 1), (0, 3, 2), (4, 5, 6), (4, 6, 7), (0, 1, 5), (0, 5, 4), (1, 2, 6), (1, 6, 5), (2, 3, 7), (2, 7, 6), (3, 0, 4), (3, 4, 7)];
        // The new project's storeys include one named Ground floor. First throws if it is missing.
        var ground = Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor");
        s.Edit("Box", e =>
        {
            // One part named Body with one colour, so every export reports a single material.
            e.Add(new Entity(Box, "IfcBuildingElementProxy", "Box", new JsonObject
            {
                ["body"] = StoredBodies.Write([("Body", "#aa3322", v, t)]),
                ["properties"] = new JsonObject { ["Pset_Test"] = new JsonObject { ["FireRating"] = "EI 60" } },
            }));
            // Containment is set inside the same edit as the Add, so the box and its storey link
            // arrive together.
            Spatial.Contain(e, ground.Id, Box);
        });
        return s;
    }

    static Session Empty()
    {
        var s = new Session(ModuleCatalog.Create([]), new ProductManifest("test", "Test", ["core"]));
        s.New();
        return s;
    }

    [Theory]
    [InlineData("glb", "glTF")]
    [InlineData("gltf", "{")]
    [InlineData("usdz", "PK")]
    [InlineData("usda", "#usda")]
    [InlineData("dae", "<?xml")]
    [InlineData("obj", "PK")]
    [InlineData("frag", "x")]
    [InlineData("bos", "PK")]
    public void EveryFormatWritesTheBox(string format, string opening)
    {
        // Only the first eight bytes are compared as ASCII. The usdz, obj and bos outputs all open
        // with PK, the zip signature.
        var (bytes, result) = MeshExport.Write(WithBox(), MeshExportOptions.From(new JsonObject { ["format"] = format }));
        Assert.StartsWith(opening, Encoding.ASCII.GetString(bytes, 0, 8));
        Assert.Equal((format, 1, 12, 1), (result.Format, result.Elements, result.Triangles, result.Materials));
    }

    [Fact]
    public void AGlbExportImportsBackAsOneProxyOfTheSameTriangles()
    {
        var (glb, _) = MeshExport.Write(WithBox(), new MeshExportOptions("glb"));
        var s = Empty();

        // The empty JsonObject gives default import options. The diff returned through out lists
        // the nodes the import added.
        var result = MeshImport.Run(s, glb, "box.glb", [], null, out var diff);

        Assert.Equal((1, 12), (result.Elements, result.Triangles));
        var proxy = Assert.Single(s.Model.OfClass("IfcBuildingElementProxy"));
        Assert.True(StoredBodies.Has(proxy));
        // Without a chosen storey the proxy is still placed on some storey.
        Assert.NotNull(Spatial.StoreyOf(s.Model, proxy.Id));
        Assert.Contains(diff.Nodes, n => n.Id == proxy.Id);
    }

    [Fact]
    public void AnObjExportReadsBackThroughTheObjReader()
    {
        // The obj export is a zip holding the obj text and its material file under the names
        // ObjWriter exposes.
        var (zip, _) = MeshExport.Write(WithBox(), new MeshExportOptions("obj"));
        using var archive = new ZipArchive(new MemoryStream(zip));
        using var obj = new MemoryStream();
        archive.GetEntry(ObjWriter.ObjName)!.Open().CopyTo(obj);
        Assert.NotNull(archive.GetEntry(ObjWriter.MtlName));

        var piece = Assert.Single(MeshImport.Obj(obj.ToArray(), []));
        Assert.Equal(12, piece.Triangles.Count);
    }

    [Fact]
    public void AnStlWrittenHereImportsScaledOnTheChosenStorey()
    {
        // A binary STL of one tetrahedron, in millimetres.
        float[][] corners = [[0, 0, 0], [1000, 0, 0], [0, 1000, 0], [0, 0, 1000]];
        int[][] faces = [[0, 2, 1], [0, 1, 3], [1, 2, 3], [0, 3, 2]];
        // Binary STL layout: an 80-byte header, a 4-byte triangle count at offset 80, then 50
        // bytes per facet (12 for the normal, 36 for three corners, 2 for attributes). Normals and
        // attributes stay zero here.
        var stl = new byte[84 + 50 * faces.Length];
        BitConverter.GetBytes(faces.Length).CopyTo(stl, 80);
        for (var f = 0; f < faces.Length; f++)
            for (var c = 0; c < 3; c++)
                for (var a = 0; a < 3; a++) BitConverter.GetBytes(corners[faces[f][c]][a]).CopyTo(stl, 84 + 50 * f + 12 + 12 * c + 4 * a);
        var s = Empty();
        var top = Spatial.Storeys(s.Model).Last();

        // A scale of 0.001 turns the 1000 mm corners into 1 m, and storeyId puts the proxy on the
        // last storey instead of a default one.
        var result = MeshImport.Run(s, stl, "tetra.stl", new JsonObject { ["scale"] = 0.001, ["storeyId"] = top.Id }, null, out _);

        Assert.Equal((1, 4), (result.Elements, result.Triangles));
        var proxy = Assert.Single(s.Model.OfClass("IfcBuildingElementProxy"));
        Assert.Equal(top.Id, Spatial.StoreyOf(s.Model, proxy.Id)!.Id);
        var geometry = s.Reader.Geometry(proxy.Id)!;
        // The tetrahedron's apex at 1000 mm tops out at z = 1 after scaling.
        Assert.Equal(1, geometry.Parts.SelectMany(p => p.Solid.Vertices).Max(v => v.Z), 6);
    }

    [Fact]
    public void APlyWrittenHereImportsAPiecePerColour()
    {
        // Two triangles over one square, the first red and the second blue. Differing colours
        // split them into two pieces, so two proxies.
        var ply = Encoding.ASCII.GetBytes("ply\nformat ascii 1.0\nelement vertex 4\nproperty float x\nproperty float y\nproperty float z\n"
            + "element face 2\nproperty list uchar int vertex_indices\nproperty uchar red\nproperty uchar green\nproperty uchar blue\nend_header\n"
            + "0 0 0\n1 0 0\n1 1 0\n0 1 0\n3 0 1 2 255 0 0\n3 0 2 3 0 0 255\n");
        var s = Empty();

        var result = MeshImport.Run(s, ply, "quad.ply", [], null, out _);

        Assert.Equal((2, 2), (result.Elements, result.Triangles));
        Assert.Equal(2, s.Model.OfClass("IfcBuildingElementProxy").Count());
    }

    [Fact]
    public void AFragExportIsSurveyedAndImportedWithItsStoreyAndProperties()
    {
        var (frag, _) = MeshExport.Write(WithBox(), new MeshExportOptions("frag"));
        // Read parses the bytes into a model that the survey and the import both use, so the file
        // is decoded only once.
        var model = FragImport.Read(frag, "box.frag");
        var survey = Zensaren.Mesh.Fragments.FragSurvey.Of(model, "box.frag", frag.Length);
        Assert.Equal(1, (int)survey["products"]!);
        Assert.Equal("Ground floor", (string?)survey["storeys"]![0]!["name"]);
        var s = Empty();

        var result = FragImport.Run(s, model, "box.frag", out _);

        // The box comes in as one element with no native ones, keeping its proxy class and name.
        Assert.Equal((1, 0), (result.Elements, result.Native));
        var box = s.Model.Get(Box)!;
        Assert.Equal(("IfcBuildingElementProxy", "Box"), (box.Class, box.Name));
        Assert.Equal("EI 60", (string?)box.Attrs["properties"]!["Pset_Test"]!["FireRating"]);
        Assert.Equal("Ground floor", Spatial.StoreyOf(s.Model, Box)!.Name);
        Assert.True(StoredBodies.Has(box));
    }

    [Fact]
    public void ABosExportIsSurveyedAndImportedWithItsStoreyAndProperties()
    {
        var (bos, _) = MeshExport.Write(WithBox(), new MeshExportOptions("bos"));
        // The same read, survey, run sequence as the frag test, through the bos reader.
        var view = BosImport.Read(bos, "box.bos");
        var survey = Zensaren.Mesh.Bos.BosSurvey.Of(view, "box.bos", bos.Length);
        Assert.Equal(1, (int)survey["products"]!);
        var s = Empty();

        var result = BosImport.Run(s, view, "box.bos", out _);

        Assert.Equal(1, result.Elements);
        var box = s.Model.Get(Box)!;
        Assert.Equal("Box", box.Name);
        Assert.Equal("EI 60", (string?)box.Attrs["properties"]!["Pset_Test"]!["FireRating"]);
        Assert.Equal("Ground floor", Spatial.StoreyOf(s.Model, Box)!.Name);
        Assert.True(StoredBodies.Has(box));
    }

    [Fact]
    public void ABosMeshRangeGivesTheVertexRangeUnderItsVertexNames()
    {
        // BosData.Read gives the raw tables of the bos export rather than an import view.
        var (bos, _) = MeshExport.Write(WithBox(), new MeshExportOptions("bos"));
        var d = BosData.Read(bos);
        var range = d.MeshRange(d.Meshes.Count - 1);
        // The last mesh's range starts at its own VertexOffset and ends at the total count of
        // VertexX, so it runs to the end of the shared vertex arrays.
        Assert.Equal((d.Meshes[^1].VertexOffset, d.VertexX.Count), (range.VertexStart, range.VertexEnd));
    }
}
