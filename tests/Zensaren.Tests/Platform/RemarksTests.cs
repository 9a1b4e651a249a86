/*
 * Covers the remark commands in one session: create, comment, update, list, snapshot and delete,
 * plus the refusals for bad input. Run executes a command and hands back its result node. The list
 * leaves out each viewpoint's snapshot data and only flags that one exists. The bytes themselves
 * are fetched through remarks.snapshot.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

/// <summary>The remark jobs: a BCF topic made, edited, commented and shown, its snapshot kept out of the list.</summary>
public class RemarksTests
{
    static JsonNode? Run(Session s, string command, JsonObject a)
    {
        s.Execute(command, a, out var r);
        return r;
    }

    [Fact]
    public void ARemarkIsMadeCommentedOnAViewpointEditedListedWithoutItsSnapshotAndDeleted()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        // Three arbitrary bytes are enough, as the snapshot is only stored and given back as
        // base64.
        var snapshot = Convert.ToBase64String([1, 2, 3]);
        var id = (string)Run(s, "remarks.create", new JsonObject
        {
            ["title"] = " Door clash ", ["author"] = "Ana",
            ["viewpoint"] = new JsonObject { ["selection"] = new JsonArray("w1"), ["snapshot"] = snapshot },
        })!["id"]!;
        // A comment's viewpoint is referred to by its guid, and the list reports just that guid on
        // the comment.
        var viewpoint = new JsonObject { ["guid"] = "6f0c3c4e-8d1a-4c55-9e0c-1b2a3c4d5e6f" };
        Run(s, "remarks.comment", new JsonObject { ["id"] = id, ["text"] = "Moved.", ["viewpoint"] = viewpoint });
        // Status Closed makes the listed remark's open flag false.
        Run(s, "remarks.update", new JsonObject { ["id"] = id, ["status"] = "Closed", ["assignedTo"] = "Bob" });

        var remark = Assert.Single(s.Query("remarks.list", [])!["remarks"]!.AsArray())!;
        // The title was created with surrounding spaces and is stored trimmed.
        Assert.Equal("Door clash", (string?)remark["title"]);
        Assert.False((bool)remark["open"]!);
        Assert.Equal("Bob", (string?)remark["assignedTo"]);
        Assert.Equal("6f0c3c4e-8d1a-4c55-9e0c-1b2a3c4d5e6f", (string?)remark["comments"]![0]!["viewpoint"]);
        Assert.True((bool)remark["viewpoints"]![0]!["hasSnapshot"]!);
        Assert.Null(remark["viewpoints"]![0]!["snapshot"]);
        Assert.Equal(snapshot, (string?)s.Query("remarks.snapshot", new JsonObject { ["id"] = id })!["data"]);

        Run(s, "remarks.delete", new JsonObject { ["id"] = id });
        Assert.Empty(s.Query("remarks.list", [])!["remarks"]!.AsArray());
    }

    [Fact]
    public void ARemarkWithoutATitleACommentWithoutTextAndAnUnknownRemarkAreRefused()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        // A title of only spaces counts as missing.
        Assert.Throws<CommandException>(() => Run(s, "remarks.create", new JsonObject { ["title"] = "  " }));
        var id = (string)Run(s, "remarks.create", new JsonObject { ["title"] = "T" })!["id"]!;
        Assert.Throws<CommandException>(() => Run(s, "remarks.comment", new JsonObject { ["id"] = id, ["text"] = "" }));
        // An id that names no remark is refused even with nothing to change.
        Assert.Throws<CommandException>(() => Run(s, "remarks.update", new JsonObject { ["id"] = "nope" }));
    }
}
