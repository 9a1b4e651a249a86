/*
 * Tests symbols through the session: creation, listing, export, and re-import under the library's
 * conflict choices. It also checks that definitions which draw nothing are refused. Def builds an
 * annotation-scale mark holding one line of length x. An identical symbol is kept on re-import.
 * Once the drawing differs, the default import adds the file's copy under a numbered name, while
 * all=update overwrites instead.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

public class SymbolsTests
{
    static JsonNode Def(double x) => JsonNode.Parse($$"""{"scale":"annotation","category":"mark","items":[{"type":"line","a":[0,0],"b":[{{x}},0]}]}""")!;

    [Fact]
    public void ASymbolIsMadeExportedAndImportedBackAsTheChoiceSays()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        var id = (string)SheetsTests.Run(s, "symbols.create", new() { ["name"] = "Tick", ["def"] = Def(5) })["id"]!;
        Assert.Contains(s.Query("symbols.list", [])!["items"]!.AsArray(), i => (string?)i!["id"] == id);
        var text = (string)s.Query("symbols.export", new() { ["ids"] = new JsonArray(id) })!["text"]!;

        // Importing the unchanged export into its own project finds the same symbol and keeps it.
        Assert.Equal(1, (int)SheetsTests.Run(s, "symbols.importFrom", new() { ["text"] = text })["kept"]!);
        // Once the project's drawing differs, the file's comes in beside it by default.
        SheetsTests.Run(s, "symbols.update", new() { ["id"] = id, ["def"] = Def(9) });
        var preview = s.Query("library.preview", new() { ["text"] = text })!["rows"]![0]!;
        // The preview names the fields that differ; only the drawing changed.
        Assert.Equal(["drawing"], preview["differs"]!.AsArray().Select(n => (string)n!));
        var both = SheetsTests.Run(s, "library.import", new() { ["text"] = text });
        Assert.Equal("Tick (2)", (string?)both["renamed"]![0]);
        Assert.Equal(1, (int)SheetsTests.Run(s, "symbols.importFrom", new() { ["text"] = text, ["all"] = "update" })["updated"]!);
    }

    [Fact]
    public void ASymbolDrawsSomethingAndAnExportNamesSymbols()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        // An empty item list and a circle of radius zero both count as drawing nothing.
        Assert.Throws<CommandException>(() => SheetsTests.Run(s, "symbols.create", new() { ["def"] = JsonNode.Parse("""{"items":[]}""") }));
        Assert.Throws<CommandException>(() => SheetsTests.Run(s, "symbols.create", new() { ["def"] = JsonNode.Parse("""{"items":[{"type":"circle","c":[0,0],"r":0}]}""") }));
        // An export with an empty ids array is refused.
        Assert.Throws<CommandException>(() => s.Query("symbols.export", new() { ["ids"] = new JsonArray() }));
    }
}
