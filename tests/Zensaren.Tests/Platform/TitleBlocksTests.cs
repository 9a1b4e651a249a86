/*
 * Tests title blocks: creation, and export and import under the library's conflict choices. It
 * also covers the project default that draws on new sheets and the fallback to the built-in block.
 * An unchanged re-import is kept. A block with the same name but a different template is reported
 * as a name conflict. Deleting the default leaves sheets drawing builtin:standard, which itself
 * can't be deleted.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

public class TitleBlocksTests
{
    static JsonObject Run(Session s, string c, JsonObject a) => SheetsTests.Run(s, c, a);

    [Fact]
    public void ABlockIsMadeExportedAndImportedAsTheChoiceSays()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        var id = (string)Run(s, "titleBlock.create", new() { ["name"] = "Office" })["id"]!;
        var file = s.Query("titleBlock.export", new() { ["id"] = id })!.AsObject();

        // The same block again is kept; a changed one under the same name is a name conflict,
        // which by default comes in beside the project's under a free name.
        Assert.Equal(1, (int)Run(s, "titleBlock.import", new() { ["json"] = file.DeepClone(), ["all"] = "same" })["kept"]!);
        var changed = (JsonObject)file.DeepClone();
        // Widening the template to 150 makes it differ from the project's block of the same name.
        changed["template"]!["w"] = 150;
        var preview = s.Query("library.preview", new() { ["text"] = changed.ToJsonString() })!;
        Assert.Equal("name", (string?)preview["rows"]![0]!["status"]);
        var both = Run(s, "library.import", new() { ["text"] = changed.ToJsonString() });
        // The default choice adds the file's block beside the project's under the next free name.
        Assert.Equal("Office (2)", (string?)both["renamed"]![0]);
        Assert.Equal(1, (int)Run(s, "library.import", new() { ["text"] = changed.ToJsonString(), ["all"] = "update" })["updated"]!);
    }

    [Fact]
    public void TheDefaultBlockDrawsOnSheetsUntilItIsDeleted()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        // A 100 by 30 block anchored topLeft inside 10 mm frame margins, made the default before
        // the sheet exists.
        var id = (string)Run(s, "titleBlock.create", new() { ["name"] = "Office", ["template"] = JsonNode.Parse(
            """{"w":100,"h":30,"anchor":"topLeft","frame":{"show":true,"left":10,"top":10,"right":10,"bottom":10},"items":[]}""") })["id"]!;
        Run(s, "titleBlock.setDefault", new() { ["id"] = id });
        var sheet = (string)Run(s, "sheet.create", new() { ["paper"] = "A3" })["id"]!;

        var page = s.Query("sheet.drawing", new() { ["id"] = sheet })!;
        Assert.Equal(id, (string?)page["titleBlockId"]);
        // The block's rectangle is the margin plus its size: 10 to 110 across and 10 to 40.
        Assert.Equal([10, 10, 110, 40], page["titleBlock"]!.AsArray().Select(n => (double)n!));

        Run(s, "titleBlock.delete", new() { ["id"] = id });
        // The sheet still draws after the delete, now with the built-in block.
        Assert.Equal("builtin:standard", (string?)s.Query("sheet.drawing", new() { ["id"] = sheet })!["titleBlockId"]);
        // The built-in block can't be deleted, and an unknown id can't become the default.
        Assert.Throws<CommandException>(() => Run(s, "titleBlock.delete", new() { ["id"] = "builtin:standard" }));
        Assert.Throws<CommandException>(() => Run(s, "titleBlock.setDefault", new() { ["id"] = "gone" }));
    }
}
