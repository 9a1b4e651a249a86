/*
 * Covers classification systems through Session commands. A system is created, items are added by
 * its name or id, and codes are assigned to elements. Systems are listed, items are filtered by
 * parent and exported as semicolon text, and assignments are removed before the system is deleted.
 * Assignments live in an attribute on each element, read back with Classifications.RefsOf, and
 * deleting the system clears them from the elements.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

public class ClassificationJobsTests
{
    /// <summary>
    /// A null parent leaves the item at the top level.
    /// </summary>
    static JsonObject Item(string code, string title, string? parent = null) =>
        new() { ["code"] = code, ["title"] = title, ["parent"] = parent };

    [Fact]
    public void ASystemIsFilledAssignedExportedAndDeletedWithItsTags()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        var wall = ElementJobsTests.Body(s, new JsonObject { ["ifcClass"] = "IfcWall", ["body"] = ElementJobsTests.Box(0) });
        s.Execute("classification.create", new JsonObject { ["name"] = "Uniclass", ["items"] = new JsonArray(Item("Ss", "Systems")) }, out var r);
        var id = (string)r!["id"]!;
        // The system is found by its name regardless of case. "Ss" is already there, so its title
        // becomes "All systems" and the count stays 2.
        s.Execute("classification.addItems", new JsonObject { ["system"] = "uniclass", ["items"] = new JsonArray(Item("Ss_25", "Walls", "Ss"), Item("Ss", "All systems")) }, out r);
        Assert.Equal(2, (int)r!["count"]!);

        s.Execute("classification.assign", new JsonObject { ["system"] = id, ["code"] = "Ss_25", ["ids"] = new JsonArray(wall) }, out _);
        Assert.Equal([(id, "Ss_25")], Classifications.RefsOf(s.Model.Get(wall)));
        var listed = s.Query("classification.list", [])!["systems"]![0]!;
        Assert.Equal((2, 1), ((int)listed["items"]!, (int)listed["uses"]!));
        // Only the children of "Ss" are listed.
        var items = s.Query("classification.items", new JsonObject { ["id"] = id, ["parent"] = "Ss" })!["items"]!.AsArray();
        Assert.Equal("Ss_25", (string?)items.Single()!["code"]);

        // Rows come by code with semicolons, and an item with no parent gets an empty last field.
        Assert.Equal("Code;Title;Parent\nSs;All systems;\nSs_25;Walls;Ss\n",
            (string?)s.Query("classification.export", new JsonObject { ["id"] = id })!["text"]);

        s.Execute("classification.delete", new JsonObject { ["id"] = id }, out _);
        Assert.Null(s.Model.Get(id));
        Assert.Empty(Classifications.RefsOf(s.Model.Get(wall)));

        // A paste at create may repeat a code; adding items to that system still works.
        s.Execute("classification.create", new JsonObject { ["name"] = "Pasted", ["items"] = new JsonArray(Item("A", "One"), Item("A", "Again")) }, out _);
        // With "A" repeated from the paste and "B" new, the count comes to 3.
        s.Execute("classification.addItems", new JsonObject { ["system"] = "Pasted", ["items"] = new JsonArray(Item("A", "First"), Item("B", "Two")) }, out r);
        Assert.Equal(3, (int)r!["count"]!);
    }

    [Fact]
    public void AnUnknownCodeIsAssignedOnlyWhenAskedToAddItAndNamesStayUnique()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        var wall = ElementJobsTests.Body(s, new JsonObject { ["ifcClass"] = "IfcWall", ["body"] = ElementJobsTests.Box(0) });
        s.Execute("classification.create", new JsonObject { ["name"] = "Local" }, out _);
        var assign = new JsonObject { ["system"] = "Local", ["code"] = "X1", ["ids"] = new JsonArray(wall) };
        // X1 is not in the system, so it is refused until "add" is true; then the code is added
        // and assigned.
        Assert.Throws<CommandException>(() => s.Execute("classification.assign", assign, out _));

        assign["add"] = true;
        s.Execute("classification.assign", assign, out _);
        Assert.Equal("X1", Classifications.RefsOf(s.Model.Get(wall)).Single().Code);
        // System names are unique regardless of case.
        Assert.Throws<CommandException>(() => s.Execute("classification.create", new JsonObject { ["name"] = "LOCAL" }, out _));

        s.Execute("classification.unassign", new JsonObject { ["system"] = "Local", ["ids"] = new JsonArray(wall) }, out _);
        // Unassigning the wall's only system leaves the attribute null.
        Assert.Null(s.Model.Get(wall)!.Attrs[Classifications.Key]);
    }
}
