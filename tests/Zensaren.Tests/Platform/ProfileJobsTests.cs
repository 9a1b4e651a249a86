/*
 * Checks the profile jobs of a core session: catalogue profiles whose names and areas follow their
 * values, tables read in the units their headings give, and rows refused with notes. Also covers a
 * built-in library that round-trips through its own CSV, and lintel types that keep stock-length
 * codes. Every table goes in as base64 of UTF-8 text, and importing is a query that returns the
 * profiles; it does not write them into the model.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

public class ProfileJobsTests
{
    static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Extra arguments are copied in with DeepClone because a JsonNode can have only one parent,
    /// and the caller's object still owns its nodes.
    /// </summary>
    static JsonArray Import(Session s, string csv, JsonObject? more = null)
    {
        var a = new JsonObject { ["data"] = B64(csv), ["name"] = "table.csv" };
        foreach (var (k, v) in more ?? []) a[k] = v?.DeepClone();
        return s.Query("profiles.importTable", a)!["profiles"]!.AsArray();
    }

    [Fact]
    public void ACatalogueProfileIsNamedFromItsValuesAndFollowsAnUpdate()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        var values = new JsonObject { ["depth"] = 0.1, ["height"] = 0.2 };
        s.Execute("profile.create", new JsonObject { ["catalog"] = "rectangle", ["params"] = values }, out var r);
        var id = (string)r!["id"]!;
        // The values are in metres (0.1 by 0.2) and appear in the name as 100×200, that is, in
        // millimetres.
        Assert.Equal("Rectangle 100×200", s.Model.Get(id)!.Name);
        // The area is 0.1 × 0.2 = 0.02, checked to 9 decimal places; after the update below, 0.3 ×
        // 0.2 gives 0.06.
        Assert.Equal(0.02, (double)s.Query("profile.outline", new JsonObject { ["id"] = id })!["area"]!, 9);

        s.Execute("profile.update", new JsonObject { ["id"] = id, ["params"] = new JsonObject { ["depth"] = 0.3, ["height"] = 0.2 } }, out _);
        Assert.Equal(0.06, (double)s.Query("profile.outline", new JsonObject { ["id"] = id })!["area"]!, 9);
        // A catalogue kind that does not exist is refused.
        Assert.Throws<CommandException>(() => s.Execute("profile.create", new JsonObject { ["catalog"] = "nothing" }, out _));
    }

    [Fact]
    public void ATableIsReadInTheUnitsItsHeadingsSay()
    {
        var s = CoreSessionTests.NewSession();
        // A title line comes before the headings, and the cells use semicolons and decimal commas,
        // as in "5,6".
        var csv = "Profile catalogue\r\nname;h (mm);b (mm);tw (mm);tf (mm);r (mm);A (cm2)\r\nIPE 200;200;100;5,6;8,5;12;28,48\r\n";
        var read = s.Query("profiles.readTable", new JsonObject { ["data"] = B64(csv) })!;
        // A header value of 1 points at the second line, where the headings are, counting from 0.
        Assert.Equal(1, (int)read["header"]!);
        Assert.Equal("EN", (string?)read["convention"]);
        // Counting from 0 (name, h, b, tw, tf, r), the r column is at index 5 and is mapped to r1.
        Assert.Equal(5, (int)read["map"]!["r1"]!["column"]!);
        Assert.Equal("cm²", (string?)read["map"]!["A"]!["unit"]);

        var p = SectionProfileOf(Import(s, csv).Single());
        Assert.Equal(("I", "IPE"), (p.Kind, p.Family));
        // The millimetre values become metres: h 200 becomes 0.2, tf 8,5 becomes 0.0085 and r 12
        // becomes 0.012; A, given as 28,48 cm², becomes 28.48e-4 m².
        Assert.Equal(0.2, p.H, 9);
        Assert.Equal(0.0085, p.Tf, 9);
        Assert.Equal(0.012, p.R1, 9);
        Assert.Equal(28.48e-4, p.Given["A"], 9);
    }

    [Fact]
    public void AiscHeadingsReadTheirStrongAxisAsY()
    {
        var s = CoreSessionTests.NewSession();
        var csv = "AISC_Manual_Label;d;bf;tw;tf;Ix;Iy\r\nW8X31;8;8;0.285;0.435;110;37.1\r\n";
        var read = s.Query("profiles.readTable", new JsonObject { ["data"] = B64(csv) })!;
        Assert.Equal(("AISC", "imperial"), ((string?)read["convention"], (string?)read["system"]));
        var p = SectionProfileOf(Import(s, csv).Single());
        // d is in inches, so 8 in becomes 8 × 0.0254 m.
        Assert.Equal(8 * 0.0254, p.H, 9);
        // One in⁴ is 0.0254⁴ m⁴ (4.162314256e-7); the table's Ix goes into Iy and its Iy into Iz.
        Assert.Equal(110 * 4.162314256e-7, p.Given["Iy"], 12);
        Assert.Equal(37.1 * 4.162314256e-7, p.Given["Iz"], 12);
    }

    [Fact]
    public void RowsWithoutANameOrAShapeAreLeftOutAndSaid()
    {
        var s = CoreSessionTests.NewSession();
        // Of four rows, the first has no name, "Thing 1" has no kind and "Bad" has a tw of 150;
        // the IPE 200 row, which has no kind, is the only one kept.
        var csv = "name;kind;h;b;tw;tf\r\n;I;200;100;5;8\r\nThing 1;;200;100;5;8\r\nBad;I;200;100;150;8\r\nIPE 200;;200;100;5.6;8.5\r\n";
        var o = s.Query("profiles.importTable", new JsonObject { ["data"] = B64(csv) })!;
        Assert.Equal("IPE 200", (string?)o["profiles"]!.AsArray().Single()!["name"]);
        // Each of the three skipped rows gets its own note.
        Assert.Equal(3, (int)o["skipped"]!);
        Assert.Equal(3, o["notes"]!.AsArray().Count);
    }

    [Fact]
    public void TheCsvOfALibraryReadsBackAsTheSameProfiles()
    {
        var s = CoreSessionTests.NewSession();
        var ipe = s.Query("profiles.builtin", [])!["profiles"]!.AsArray().First(p => (string?)p!["name"] == "IPE 200")!;
        // The built-in entry is cloned because it still belongs to the builtin array.
        var csv = (string)s.Query("profiles.csv", new JsonObject { ["profiles"] = new JsonArray(ipe.DeepClone()) })!;
        var back = SectionProfileOf(Import(s, csv).Single());
        var was = SectionProfileOf(ipe);
        Assert.Equal((was.Name, was.Kind, was.Family), (back.Name, back.Kind, back.Family));
        // The name, kind, family and main dimensions all survive the trip from library to CSV and
        // back.
        Assert.Equal([was.H, was.B, was.Tw, was.Tf, was.R1], [back.H, back.B, back.Tw, back.Tf, back.R1]);
    }

    [Fact]
    public void ALintelTypeSendsTheCodeOfEachStockLength()
    {
        var s = CoreSessionTests.NewSession();
        var attrs = new JsonObject { ["section"] = new JsonObject { ["kind"] = "rectangle", ["width"] = 0.1, ["depth"] = 0.071 } };
        // The two stock lengths and their codes are passed in the same order, and the codes come
        // back in that order.
        LintelTypes.Write(attrs, [1.2, 2.4], ["L-1200", "L-2400"], "L", null, null, null);
        var type = new Entity("t", "IfcBeamType", "Lintel 100", attrs, LintelTypes.Lintel);
        var json = LintelTypes.ToJson(LintelTypes.Read(s.Model, type));
        Assert.Equal(new JsonArray("L-1200", "L-2400").ToJsonString(), json[LintelTypes.CodesKey]?.ToJsonString());
    }

    /// <summary>
    /// From can return null; the ! assumes the input is a valid profile, so a bad one fails later
    /// in the test.
    /// </summary>
    static Zensaren.Platform.ProfileLibraries.SectionProfile SectionProfileOf(JsonNode? n) =>
        Zensaren.Platform.ProfileLibraries.SectionProfile.From(n)!;
}
