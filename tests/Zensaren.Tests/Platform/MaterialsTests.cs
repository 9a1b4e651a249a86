/*
 * Checks material commands on a core project holding one material, Brick. Table data is imported
 * into the material table, and material.exportData returns an xlsx workbook that XlsxReader reads
 * back. The tests also cover creating missing materials only when a mapped column asks for it, and
 * the checks that materialGraphicsSet.create makes on hatch names and set names.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Drawing.Export;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

public class MaterialsTests
{
    /// <summary>
    /// Returns the command's result object.
    /// </summary>
    static JsonObject Run(Session s, string c, JsonObject a) => SheetsTests.Run(s, c, a);

    static Session Project()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        Run(s, "material.create", new() { ["name"] = "Brick" });
        return s;
    }

    /// <summary>
    /// Import args for the material table, with rows split by newlines and columns by semicolons.
    /// </summary>
    static JsonObject Table(string text) => new() { ["target"] = MaterialTable.Id, ["text"] = text };

    [Fact]
    public void MaterialDataComesInFromATableAndGoesOutAsAWorkbook()
    {
        var s = Project();
        // Each heading the target does not know is a parameter: a quantity in its unit, or a set's.
        Run(s, "tables.import", Table("Material;Density [g/cm3];Fire.Class\nbrick;1,8;A1\n"));

        // The lower-case "brick" row matched Brick. "Density [g/cm3]" with 1,8 comes out as
        // Pset_MaterialCommon.MassDensity 1800, while Fire.Class keeps its heading as written.
        var data = s.Query("material.exportData", new() { ["format"] = "xlsx" })!;
        var rows = XlsxReader.Read(Convert.FromBase64String((string)data["data"]!));
        Assert.Equal(["Material", "Category", "Description", "Pset_MaterialCommon.MassDensity", "Fire.Class", "Id"], rows[0]);
        Assert.Equal(["Brick", "", "", "1800", "A1"], rows[1].Take(5));
    }

    [Fact]
    public void AMissingMaterialIsSkippedUnlessTheRowSaysCreate()
    {
        var s = Project();
        // Stone does not exist yet, so its row is skipped and the list still holds only Brick.
        Run(s, "tables.import", Table("Material;Fire.Class\nStone;A1\n"));
        Assert.Single(s.Query("material.list", [])!.AsArray());
        // An option column is never guessed: the mapping names it.
        var create = Table("Material;Fire.Class;If missing\nStone;A1;Create\n");
        // The mapping assigns each column to a key by its index, and column 2 is the ifMissing
        // option.
        create["mapping"] = JsonNode.Parse("""[{"column":0,"key":"material"},{"column":1,"key":"open"},{"column":2,"key":"ifMissing"}]""");
        Run(s, "tables.import", create);
        Assert.Equal(2, s.Query("material.list", [])!.AsArray().Count);
        // Two rows naming the same material in different case are refused.
        Assert.Throws<CommandException>(() => Run(s, "tables.import", Table("Material;Fire.Class\nBrick;A1\nbrick;A2\n")));
    }

    [Fact]
    public void AMaterialGraphicsSetTakesOnlyPatternsTheProjectKnows()
    {
        var s = Project();
        // A set with one entry, which gives the Insulation category the named section hatch.
        JsonObject Set(string name, string hatch) => new()
        {
            ["name"] = name,
            ["entries"] = new JsonArray(new JsonObject { ["match"] = new JsonObject { ["category"] = "Insulation" }, ["section"] = new JsonObject { ["hatch"] = hatch } }),
        };
        var id = (string)Run(s, "materialGraphicsSet.create", Set("Mine", "MASONRY"))["id"]!;
        Assert.Contains(s.Query("materialGraphicsSet.list", [])!["sets"]!.AsArray(), x => (string?)x!["id"] == id);
        // A hatch the project does not know is refused.
        Assert.Throws<CommandException>(() => Run(s, "materialGraphicsSet.create", Set("Other", "NO-SUCH-HATCH")));
        // "mine" clashes with the existing "Mine" despite the case, so it is refused.
        Assert.Throws<CommandException>(() => Run(s, "materialGraphicsSet.create", Set("mine", "MASONRY")));
    }
}
