/*
 * Tests the standards pack and LIN exchange. Line types and symbols are exported from one project
 * and imported into another, and line types also travel as LIN text. Run forwards to
 * SheetsTests.Run. The first test shows that entries are matched by id across projects, so a
 * second import updates instead of renaming. The second test checks LIN import against the
 * project's own line types and the refusals around it.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

public class StandardsTests
{
    static JsonObject Run(Session s, string c, JsonObject a) => SheetsTests.Run(s, c, a);

    static Session Project()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        return s;
    }

    /// <summary>
    /// With $$, single braces are literal JSON and {{x}} is interpolated, giving one line from the
    /// origin to (x, 0).
    /// </summary>
    static JsonNode Tick(double x) => JsonNode.Parse($$"""{"items":[{"type":"line","a":[0,0],"b":[{{x}},0]}]}""")!;

    [Fact]
    public void StandardsTravelBetweenProjectsAndAChangedEntryIsUpdatedByDefault()
    {
        var a = Project();
        Run(a, "standards.setLineType", new() { ["name"] = "Rail", ["dashes"] = new JsonArray(5, 2) });
        Run(a, "symbols.create", new() { ["name"] = "Tick", ["def"] = Tick(5) });
        var text = (string)a.Query("standards.export", new() { ["name"] = "Office" })!["text"]!;

        var b = Project();
        Assert.Contains("Rail", b.Query("standards.readPack", new() { ["text"] = text })!["entries"]!.AsArray().Select(e => (string?)e!["name"]));
        // At least the line type and the symbol are added; the count may include further entries
        // of the pack.
        Assert.True((int)Run(b, "standards.importFrom", new() { ["text"] = text })["added"]! >= 2);
        // Both entries are changed in b so that the next import finds them differing from the
        // file.
        Run(b, "standards.setLineType", new() { ["name"] = "Rail", ["dashes"] = new JsonArray(9, 2) });
        Run(b, "symbols.update", new() { ["id"] = b.Model.OfClass(Symbols.Class).Single().Id, ["def"] = Tick(9) });

        // Entries met by their id: the file's version replaces the project's.
        var done = Run(b, "standards.importFrom", new() { ["text"] = text });
        // Both changed entries are updated in place and nothing is renamed, so Rail's dashes go
        // back from [9, 2] to the exported [5, 2].
        Assert.Equal(2, (int)done["updated"]!);
        Assert.Empty(done["renamed"]!.AsArray());
        Assert.Equal([5d, 2d], b.Query("standards.lineTypes", [])!["own"]![0]!["dashes"]!.AsArray().Select(d => (double)d!));
    }

    [Fact]
    public void LinFilesReadAgainstTheProjectsOwnLineTypes()
    {
        var s = Project();
        Run(s, "standards.setLineType", new() { ["name"] = "Rail", ["dashes"] = new JsonArray(5, 2) });
        var lin = (string)s.Query("standards.exportLin", [])!["text"]!;
        // Read back before any change, the exported Rail matches the project's own and is marked
        // same.
        Assert.True((bool)s.Query("standards.readLin", new() { ["text"] = lin })!["lineTypes"]![0]!["same"]!);

        Run(s, "standards.setLineType", new() { ["name"] = "Rail", ["dashes"] = new JsonArray(1, 1) });
        // After the dashes change to [1, 1], the first import updates Rail; the second then finds
        // it equal and keeps it.
        Assert.Equal(1, (int)Run(s, "standards.importLin", new() { ["text"] = lin })["updated"]!);
        Assert.Equal(1, (int)Run(s, "standards.importLin", new() { ["text"] = lin })["kept"]!);

        // A line type named dashed is refused.
        Assert.Throws<CommandException>(() => Run(s, "standards.setLineType", new() { ["name"] = "dashed", ["dashes"] = new JsonArray(1, 1) }));
        Run(s, "standards.removeLineType", new() { ["name"] = "Rail" });
        // With no own line types left, exporting LIN is refused.
        Assert.Throws<CommandException>(() => s.Query("standards.exportLin", []));
    }
}
