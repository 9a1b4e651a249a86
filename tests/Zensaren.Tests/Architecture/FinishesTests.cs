/*
 * Covers wall finishes: painting a face with layers or a finish type, splitting a face into height
 * bands, and clearing part or all of it. It also covers taking finish types from a library once,
 * the finish palette, and skirtings with their types. Each step runs through session commands and
 * is checked with finishFaceAt or the element's quantities.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;
using static Zensaren.Tests.Architecture.ArchitectureSession;

namespace Zensaren.Tests.Architecture;

public class FinishesTests
{
    /// <summary>
    /// Reads a quantity by set and name; First throws when it is missing.
    /// </summary>
    static double Q(Session s, string id, string set, string name) =>
        s.Quantities(id).Where(q => q.Name == set).SelectMany(q => q.Quantities).First(q => q.Name == name).Value;
    /// <summary>
    /// Builds a point as a JSON [x, y, z] array, the form the finish commands take.
    /// </summary>
    static JsonArray P(double x, double y, double z) => new(x, y, z);

    /// <summary>
    /// Gives a fresh session with one wall from (0, 0) to (8, 0) on the ground floor.
    /// </summary>
    static (Session, string Wall) Wall()
    {
        var s = Open();
        return (s, s.Run("addWall", new JsonObject { ["storeyId"] = s.Storey(), ["x1"] = 0, ["y1"] = 0, ["x2"] = 8, ["y2"] = 0 }).Id());
    }

    [Fact]
    public void AWallFaceIsPaintedSplitAndPartlyCleared()
    {
        var (s, w) = Wall();
        var plaster = new JsonArray(new JsonObject { ["material"] = "Plaster", ["thickness"] = 0.015 });
        // The point 0.2 below the wall line picks the face named Face.Right. With whole set, the
        // entire face is painted and a zone id is returned.
        var r = s.Run("paintFinish", new JsonObject { ["id"] = w, ["point"] = P(4, -0.2, 1), ["layers"] = plaster, ["whole"] = true })!;
        var z = r.Id();
        Assert.Equal("Face.Right", (string)r["face"]!);
        // The 8 m by 3 m face.
        Assert.Equal(24, Q(s, z, "Qto_CoveringBaseQuantities", "GrossArea"), 9);
        var at = s.Ask("finishFaceAt", new JsonObject { ["id"] = w, ["point"] = P(4, -0.2, 1) })!;
        Assert.Equal(z, (string)at["zoneId"]!);
        // The face has one region before any split.
        Assert.Equal(1, (int)at["regions"]!);

        // Splitting at height 1.2 gives two regions; a split at 3, the top of the 3 m face, is
        // refused.
        s.Run("splitFinishFace", new JsonObject { ["id"] = w, ["point"] = P(4, -0.2, 1), ["height"] = 1.2 });
        Assert.Equal(2, (int)s.Ask("finishFaceAt", new JsonObject { ["id"] = w, ["point"] = P(4, -0.2, 0.5) })!["regions"]!);
        Assert.Throws<CommandException>(() => s.Run("splitFinishFace", new JsonObject { ["id"] = w, ["point"] = P(4, -0.2, 1), ["height"] = 3 }));

        // Clearing the lower band of a whole-face paint lays a bare band over it.
        s.Run("clearFinish", new JsonObject { ["id"] = w, ["point"] = P(4, -0.2, 0.5) });
        Assert.True((bool)s.Ask("finishFaceAt", new JsonObject { ["id"] = w, ["point"] = P(4, -0.2, 0.5) })!["bare"]!);
        var upper = s.Ask("finishFaceAt", new JsonObject { ["id"] = w, ["point"] = P(4, -0.2, 2) })!;
        Assert.Equal(z, (string)upper["zoneId"]!);
        Assert.False((bool)upper["bare"]!);

        // Clearing all with splits removes both the zone and the split, leaving one region again.
        // Clearing a bare point after that is refused.
        s.Run("clearFinish", new JsonObject { ["id"] = w, ["face"] = "Face.Right", ["all"] = true, ["splits"] = true });
        var clean = s.Ask("finishFaceAt", new JsonObject { ["id"] = w, ["point"] = P(4, -0.2, 1) })!;
        Assert.Null(clean["zoneId"]);
        Assert.Equal(1, (int)clean["regions"]!);
        Assert.Throws<CommandException>(() => s.Run("clearFinish", new JsonObject { ["id"] = w, ["point"] = P(4, -0.2, 1) }));
    }

    [Fact]
    public void SurfaceFinishTypesComeFromTheLibraryOnceAndFillThePalette()
    {
        var (s, w) = Wall();
        // Library names match regardless of case. A second request returns the same type with
        // created false, and an unknown name is refused.
        var lib = s.Run("surfaceFinishTypeFromLibrary", new JsonObject { ["name"] = "plaster and paint" })!;
        Assert.True((bool)lib["created"]!);
        var again = s.Run("surfaceFinishTypeFromLibrary", new JsonObject { ["name"] = "Plaster and paint" })!;
        Assert.False((bool)again["created"]!);
        Assert.Equal(lib.Id(), again.Id());
        Assert.Throws<CommandException>(() => s.Run("surfaceFinishTypeFromLibrary", new JsonObject { ["name"] = "nonesuch" }));
        // Once the type exists, the palette lists it by typeId and no longer offers the library
        // entry under its library key.
        var palette = s.Ask("finishPalette")!.AsArray();
        Assert.Contains(palette, o => (string?)o!["typeId"] == lib.Id());
        Assert.DoesNotContain(palette, o => (string)o!["key"]! == "library|Plaster and paint");

        var spec = (JsonObject)s.Get(lib.Id()).Attrs["spec"]!.DeepClone();
        spec["name"] = "Lime plaster";
        // Updating the spec renames the type entity to the spec's name.
        s.Run("updateSurfaceFinishType", new JsonObject { ["id"] = lib.Id(), ["spec"] = spec });
        Assert.Equal("Lime plaster", s.Get(lib.Id()).Name);
        var mine = s.Run("createSurfaceFinishType", new JsonObject { ["spec"] = spec.DeepClone() }).Id();

        // finishFaceAt also accepts the zone id in place of the wall id.
        var z = s.Run("paintFinish", new JsonObject { ["id"] = w, ["point"] = P(4, -0.2, 1), ["finishType"] = mine, ["whole"] = true }).Id();
        Assert.Equal(mine, (string)s.Ask("finishFaceAt", new JsonObject { ["id"] = z, ["point"] = P(4, -0.2, 1) })!["finishType"]!);
        // An empty layers array is refused.
        Assert.Throws<CommandException>(() => s.Run("paintFinish", new JsonObject { ["id"] = w, ["layers"] = new JsonArray() }));
    }

    [Fact]
    public void ASkirtingRunsAlongItsLineAndTakesItsType()
    {
        var s = Open();
        // A skirting along y = 0.2 has Length 8 and starts on the left side; flip switches it to
        // the right.
        var sk = s.Run("addSkirting", new JsonObject { ["storeyId"] = s.Storey(), ["points"] = Pts([0, 0.2], [8, 0.2]) }).Id();
        Assert.Equal(8, Q(s, sk, "Zensaren_SkirtingQuantities", "Length"), 9);
        Assert.Equal("left", s.Get(sk).Str("side"));
        s.Run("updateSkirting", new JsonObject { ["id"] = sk, ["points"] = Pts([0, 0.2], [6, 0.2]), ["side"] = "flip" });
        Assert.Equal(6, Q(s, sk, "Zensaren_SkirtingQuantities", "Length"), 9);
        Assert.Equal("right", s.Get(sk).Str("side"));

        var t = s.Run("createSkirtingType", new JsonObject { ["spec"] = new JsonObject { ["name"] = "Tall", ["height"] = 0.12, ["thickness"] = 0.015 } }).Id();
        // Assigning a type sets Height from its spec, and updating the type changes the height of
        // skirtings that use it.
        s.Run("updateSkirting", new JsonObject { ["id"] = sk, ["typeId"] = t });
        Assert.Equal(0.12, Q(s, sk, "Zensaren_SkirtingQuantities", "Height"), 9);
        s.Run("updateSkirtingType", new JsonObject { ["id"] = t, ["spec"] = new JsonObject { ["name"] = "Taller", ["height"] = 0.15, ["thickness"] = 0.015 } });
        Assert.Equal(0.15, Q(s, sk, "Zensaren_SkirtingQuantities", "Height"), 9);
        Assert.Equal("Taller", s.Get(t).Name);
        // skirtingTypeFromLibrary follows the same rules as the surface finish library:
        // case-insensitive, created once, unknown names refused.
        var oak = s.Run("skirtingTypeFromLibrary", new JsonObject { ["name"] = "oak 70 moulded" })!;
        Assert.True((bool)oak["created"]!);
        Assert.Equal(oak.Id(), s.Run("skirtingTypeFromLibrary", new JsonObject { ["name"] = "Oak 70 moulded" }).Id());
        Assert.Throws<CommandException>(() => s.Run("skirtingTypeFromLibrary", new JsonObject { ["name"] = "nonesuch" }));
        // A single point is refused.
        Assert.Throws<CommandException>(() => s.Run("addSkirting", new JsonObject { ["points"] = Pts([0, 0]) }));
    }
}
