/*
 * Drives the furniture commands and queries through an architecture session with the furniture
 * module added. The tests cover types, placing pieces against walls, setting chairs round tables,
 * fitting kitchens, casework previews, imported GLB models and the plan drawing. Each test opens
 * its own session, so nothing carries between tests. The helpers put the module's "furniture."
 * prefix on command names and read ids from the results.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Furniture;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Tests.Architecture;

namespace Zensaren.Tests.Furniture;

public class FurnitureJobsTests
{
    static Session Open() => ArchitectureSession.Open(new FurnitureModule());
    /// <summary>
    /// Run executes a command that can change the model; Ask sends a read-only query.
    /// </summary>
    static JsonNode? Run(Session s, string c, JsonObject a) => s.Run("furniture." + c, a);
    static JsonNode? Ask(Session s, string q, JsonObject a) => s.Ask("furniture." + q, a);
    /// <summary>
    /// Creates a type of the given kind and returns its id; a null spec leaves the kind's defaults
    /// to the module.
    /// </summary>
    static string Type(Session s, string kind, JsonObject? spec = null) =>
        Run(s, "createType", new() { ["kind"] = kind, ["spec"] = spec }).Id();
    /// <summary>
    /// Finds the type entity a placed piece belongs to, through the module's own lookup.
    /// </summary>
    static string TypeOf(Session s, string id) => FurnitureModule.TypeOf(s.Model, s.Get(id))!.Id;

    [Fact]
    public void TypeIsCreatedUpdatedDuplicatedAndComesBackFromTheLibrary()
    {
        var s = Open();
        var chair = Type(s, "chair");
        // Only the width is given in the spec; the test checks that it lands in the stored spec.
        Run(s, "updateType", new() { ["id"] = chair, ["name"] = "Dining chair", ["spec"] = new JsonObject { ["width"] = 0.5 } });
        Assert.Equal("Dining chair", s.Get(chair).Name);
        Assert.Equal(0.5, (double)s.Get(chair).Attrs["spec"]!["width"]!);
        var copy = Run(s, "duplicateType", new() { ["id"] = chair }).Id();
        // A duplicate takes the source's current name with " copy" appended.
        Assert.Equal("Dining chair copy", s.Get(copy).Name);

        var item = Ask(s, "libraryItem", new() { ["typeId"] = chair })!.AsObject();
        // A JsonNode can have only one parent, so a clone of the exported item is passed.
        var r = Run(s, "insertFromLibrary", new() { ["item"] = item.DeepClone() })!;
        // Inserting the library item of an existing type reuses that type, so the model still
        // holds just the chair and its copy.
        Assert.True((bool)r["reused"]!);
        Assert.Equal(2, s.Model.OfClass("IfcFurnitureType").Count());
    }

    [Fact]
    public void PieceHugsTheWallFlipsAndTakesAnotherType()
    {
        var s = Open();
        // A wall 6 m long along the x axis, 0.2 m thick.
        s.Run("addWall", new() { ["x1"] = 0.0, ["y1"] = 0.0, ["x2"] = 6.0, ["y2"] = 0.0, ["height"] = 2.7, ["thickness"] = 0.2 });
        // The sofa is placed 0.8 m from the wall's line without an "against" flag, and the result
        // reports that it stands against the wall.
        var r = Run(s, "place", new() { ["kind"] = "sofa", ["x"] = 3.0, ["y"] = 0.8 })!;
        Assert.True((bool)r["against"]!);
        var sofa = r.Id();
        Assert.NotEmpty(s.Geometry(sofa)!.Parts);
        Run(s, "flip", new() { ["id"] = sofa });
        Assert.True(s.Get(sofa).Bool("mirror"));

        var armchair = Type(s, "armchair");
        // setType takes a list of piece ids, so several pieces can be retyped at once.
        Run(s, "setType", new() { ["typeId"] = armchair, ["ids"] = new JsonArray(sofa) });
        Assert.Equal(armchair, TypeOf(s, sofa));
        // A retyped piece also takes its new type's name.
        Assert.Equal(s.Get(armchair).Name, s.Get(sofa).Name);
    }

    [Fact]
    public void ChairsGoRoundATableOnly()
    {
        var s = Open();
        // "against" is false, so the table stays where it is put, away from any wall.
        var table = Run(s, "place", new() { ["kind"] = "table", ["x"] = 2.0, ["y"] = 2.0, ["against"] = false }).Id();
        var ids = Run(s, "chairsAround", new() { ["tableId"] = table })!["ids"]!.AsArray();
        Assert.NotEmpty(ids);
        // Each placed chair resolves, through its type's spec, to the chair kind.
        Assert.All(ids, id => Assert.Equal("chair", new Spec(FurnitureModule.TypeOf(s.Model, s.Get((string)id!))!.Attrs["spec"] as JsonObject).Kind.Key));

        var sofa = Run(s, "place", new() { ["kind"] = "sofa", ["x"] = 6.0, ["y"] = 6.0, ["against"] = false }).Id();
        // The same command on a sofa is refused with a message naming the rule.
        var ex = Assert.ThrowsAny<Exception>(() => Run(s, "chairsAround", new() { ["tableId"] = sofa }));
        Assert.Contains("Chairs go round a table.", ex.Message);
    }

    [Fact]
    public void KitchenRunsAlongTheWallAndFitsToItsUnits()
    {
        var s = Open();
        s.Run("addWall", new() { ["x1"] = 0.0, ["y1"] = 0.0, ["x2"] = 6.0, ["y2"] = 0.0, ["height"] = 2.7, ["thickness"] = 0.2 });
        var type = Type(s, "kitchen", new JsonObject { ["units"] = KitchenUnits.Typical() });
        // The run goes from x 0.5 to 4.5 at y 0.4, so its length is 4.0.
        var k = Run(s, "kitchen", new() { ["typeId"] = type, ["x1"] = 0.5, ["y1"] = 0.4, ["x2"] = 4.5, ["y2"] = 0.4 }).Id();
        Assert.Equal(4.0, s.Get(k).Num("length"), 3);
        // Four 600 mm units and the type's tall unit on the right.
        Run(s, "fitKitchen", new() { ["id"] = k });
        // Four units at 0.6 m make 2.4 m, so the tall unit supplies the remaining 0.6 m of the
        // fitted 3.0 m.
        Assert.Equal(3.0, s.Get(k).Num("length"), 3);

        // Too short a kitchen and a kitchen type without units are refused.
        Assert.ThrowsAny<Exception>(() => Run(s, "kitchen", new() { ["typeId"] = type, ["x1"] = 0.5, ["y1"] = 0.4, ["x2"] = 0.8, ["y2"] = 0.4 }));
        var plain = Type(s, "kitchen");
        var k2 = Run(s, "kitchen", new() { ["typeId"] = plain, ["x1"] = 0.5, ["y1"] = 2.4, ["x2"] = 3.5, ["y2"] = 2.4 }).Id();
        // A kitchen type with no units can still be laid out, but fitting it is refused.
        Assert.ThrowsAny<Exception>(() => Run(s, "fitKitchen", new() { ["id"] = k2 }));
    }

    [Fact]
    public void CaseworkPreviewListsBoardsAndDropsCarcassesPastThePiece()
    {
        var s = Open();
        var spec = Casework.Preset("sideboard");
        // The preset is cloned because the spec is changed and sent again below.
        var r = Ask(s, "preview", new() { ["kind"] = "casework", ["spec"] = spec.DeepClone() })!;
        // The sideboard's three carcasses share its 1.8 m, each listing its boards.
        Assert.Equal([-0.9, -0.3, 0.3], r["carcasses"]!.AsArray().Select(c => (double)c!["x0"]!));
        // Carcasses are numbered from 1, and each has one Bottom board.
        Assert.Equal([1, 2, 3], r["boards"]!.AsArray().Where(b => (string)b!["part"]! == "Bottom").Select(b => (int)b!["carcass"]!));
        Assert.Empty(r["warnings"]!.AsArray());

        // Two fixed 1 m carcasses in a 1.2 m piece: the second is left out with a warning.
        spec["width"] = 1.2;
        // 1.0 + 1.0 = 2.0 m is more than the 1.2 m piece, so only the first carcass fits.
        spec["carcasses"] = new JsonArray(new JsonObject { ["width"] = 1.0 }, new JsonObject { ["width"] = 1.0 });
        r = Ask(s, "preview", new() { ["kind"] = "casework", ["spec"] = spec })!;
        Assert.Single(r["carcasses"]!.AsArray());
        Assert.Single(r["warnings"]!.AsArray());
    }

    [Fact]
    public void ImportedModelIsListedUsedRenamedAndKeptWhileInUse()
    {
        var s = Open();
        var glb = Convert.ToBase64String(Triangle());
        // Valid GLB data without a licence is refused.
        Assert.ThrowsAny<Exception>(() => Run(s, "importModel", new() { ["data"] = glb, ["name"] = "Lamp" }));   // no licence
        // Sixteen zero bytes are not a GLB, so the import is refused even with a licence.
        Assert.ThrowsAny<Exception>(() => Run(s, "importModel", new() { ["data"] = Convert.ToBase64String(new byte[16]), ["licence"] = "CC0" }));
        var r = Run(s, "importModel", new() { ["data"] = glb, ["name"] = "Lamp", ["licence"] = "CC0" })!;
        var asset = r.Id();
        var code = (string)r["model"]!;
        // The natural size comes from the triangle's bounds, which span 0 to 1 on each axis.
        Assert.Equal([1.0, 1.0, 1.0], r["natural"]!.AsArray().Select(x => Math.Round((double)x!, 6)));

        var type = Type(s, "model", new JsonObject { ["model"] = code });
        var listed = Ask(s, "models", new())!["models"]!.AsArray().Single()!;
        // The listing counts the one type that refers to the model.
        Assert.Equal(1, (int)listed["types"]!);
        // Deleting a model that a type still uses is refused.
        Assert.ThrowsAny<Exception>(() => Run(s, "deleteModel", new() { ["id"] = asset }));

        var moved = (string)Run(s, "updateModel", new() { ["id"] = asset, ["name"] = "Desk lamp", ["group"] = "Lights" })!["model"]!;
        // Renaming and regrouping gives the model a new code, and the type's spec is updated to
        // point at it.
        Assert.NotEqual(code, moved);
        Assert.Equal(moved, (string)s.Get(type).Attrs["spec"]!["model"]!);
        Assert.Equal("Desk lamp", s.Get(asset).Name);

        // The shipped register's first model is the model kind's default, built from its own GLB.
        var box = Run(s, "place", new() { ["kind"] = "model", ["x"] = 1.0, ["y"] = 1.0, ["against"] = false }).Id();
        Assert.NotEmpty(s.Geometry(box)!.Parts);
    }

    /// <summary>A GLB holding one triangle spanning a metre on each axis, material "Wood".</summary>
    static byte[] Triangle()
    {
        var bin = new MemoryStream();
        var w = new BinaryWriter(bin);
        // Three vertices of three floats each: 9 × 4 = 36 bytes, the first buffer view.
        foreach (var f in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 1 }) w.Write(f);
        // Three indices plus a fourth zero word, 8 bytes in all, so the buffer is 36 + 8 = 44
        // bytes; the index view covers only the first 6.
        foreach (var i in new ushort[] { 0, 1, 2, 0 }) w.Write(i);
        var json = """{"asset":{"version":"2.0"},"scene":0,"scenes":[{"nodes":[0]}],"nodes":[{"mesh":0}],"materials":[{"name":"Wood"}],"meshes":[{"primitives":[{"attributes":{"POSITION":0},"indices":1,"material":0}]}],"buffers":[{"byteLength":44}],"bufferViews":[{"buffer":0,"byteOffset":0,"byteLength":36},{"buffer":0,"byteOffset":36,"byteLength":6}],"accessors":[{"bufferView":0,"componentType":5126,"count":3,"type":"VEC3","min":[0,0,0],"max":[1,1,1]},{"bufferView":1,"componentType":5123,"count":3,"type":"SCALAR"}]}""";
        // The JSON is padded with spaces to a multiple of four bytes, as GLB chunks must be.
        var j = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        var o = new MemoryStream();
        var g = new BinaryWriter(o);
        // The header holds the magic, version 2, and the total length: the 12-byte header, two
        // 8-byte chunk headers and both chunk bodies.
        g.Write(Encoding.ASCII.GetBytes("glTF")); g.Write(2u); g.Write((uint)(12 + 8 + j.Length + 8 + bin.Length));
        // Each chunk is written as its length, its type word, then its bytes; the 44-byte binary
        // chunk needs no padding.
        g.Write((uint)j.Length); g.Write(0x4E4F534Au); g.Write(j);
        g.Write((uint)bin.Length); g.Write(0x004E4942u); g.Write(bin.ToArray());
        return o.ToArray();
    }

    [Fact]
    public void AWardrobesHangingRailIsDrawnDashedOnThePlan()
    {
        var s = Open();
        // The wardrobe is placed on the current storey so that the storey's plan view includes it.
        Run(s, "place", new() { ["kind"] = "wardrobe", ["x"] = 2.0, ["y"] = 2.0, ["storeyId"] = s.Storey() });
        s.Execute("view.create", new JsonObject { ["kind"] = "plan", ["storeyId"] = s.Storey() }, out var plan);
        var pens = s.Query("view.drawing", new JsonObject { ["id"] = plan.Id() })!["pens"]!.AsArray();
        // The rail shows up as a pen on the HIDDEN layer of the plan's drawing.
        Assert.Contains(pens, p => (string?)p!["layer"] == "HIDDEN");
    }
}
