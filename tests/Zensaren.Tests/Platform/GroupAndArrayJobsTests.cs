/*
 * Checks the group.* and array.* commands on two 1 m box walls from the ElementJobsTests helpers,
 * one at x 0 and one at x 3. The group tests cover default naming, membership, the removal of an
 * emptied group, ungrouping and refusals. The array tests cover growing and shrinking an array,
 * asking which array an element belongs to, exploding an array, making a new one and previewing
 * one. Member positions are read from element.frame origins.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

public class GroupAndArrayJobsTests
{
    /// <summary>
    /// A spans x 0 to 1 and B spans x 3 to 4.
    /// </summary>
    static (Session S, string A, string B) TwoBodies()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        return (s, ElementJobsTests.Body(s, new JsonObject { ["ifcClass"] = "IfcWall", ["body"] = ElementJobsTests.Box(0) }),
            ElementJobsTests.Body(s, new JsonObject { ["ifcClass"] = "IfcWall", ["body"] = ElementJobsTests.Box(3) }));
    }

    [Fact]
    public void AGroupIsMadeFilledEmptiedAndUngrouped()
    {
        var (s, a, b) = TwoBodies();
        s.Execute("group.create", new JsonObject { ["ids"] = new JsonArray(a) }, out var r);
        var g = (string)r!["id"]!;
        // A group created without a name is called "Group 1".
        Assert.Equal("Group 1", s.Model.Get(g)!.Name);
        s.Execute("group.add", new JsonObject { ["id"] = g, ["ids"] = new JsonArray(b) }, out _);
        // Both sides are sorted because the order of the members is not part of the check.
        Assert.Equal(new[] { a, b }.Order(), Groups.MembersOf(s.Model, g).Order());

        // group.remove takes member ids, not the group's id.
        s.Execute("group.remove", new JsonObject { ["ids"] = new JsonArray(a) }, out _);
        Assert.Null(Groups.Of(s.Model, a));
        // The last member out takes the group with it.
        s.Execute("group.remove", new JsonObject { ["ids"] = new JsonArray(b) }, out _);
        Assert.Null(s.Model.Get(g));

        s.Execute("group.create", new JsonObject { ["ids"] = new JsonArray(a, b), ["name"] = "Pair" }, out r);
        s.Execute("group.ungroup", new JsonObject { ["ids"] = new JsonArray((string)r!["id"]!) }, out r);
        // Ungrouping returns the ids of the freed members, two here.
        Assert.Equal(2, r!["ids"]!.AsArray().Count);
        Assert.Empty(Groups.All(s.Model));
    }

    [Fact]
    public void WhatCannotBeGroupedIsRefused()
    {
        var (s, a, _) = TwoBodies();
        var storey = Spatial.Storeys(s.Model).First().Id;
        // A storey cannot be grouped, and a wall in no group cannot be removed from one. Passing a
        // plain wall as the group to add to is refused.
        Assert.Throws<CommandException>(() => s.Execute("group.create", new JsonObject { ["ids"] = new JsonArray(storey) }, out _));
        Assert.Throws<CommandException>(() => s.Execute("group.remove", new JsonObject { ["ids"] = new JsonArray(a) }, out _));
        Assert.Throws<CommandException>(() => s.Execute("group.add", new JsonObject { ["id"] = a, ["ids"] = new JsonArray(a) }, out _));
    }

    [Fact]
    public void AnArrayIsRedoneQueriedAndExploded()
    {
        var (s, a, _) = TwoBodies();
        // A project saved with an array of one copy so far.
        var array = new Entity("arr", Arrays.Class, "Array 1", new JsonObject
        {
            ["kind"] = "row", ["count"] = 2, ["step"] = new JsonArray(2, 0, 0),
            ["items"] = new JsonArray(new JsonObject { ["ids"] = new JsonArray(a), ["at"] = new JsonArray(0, 0, 0, 0) }),
        });
        // The saved array has a count of 2 and a step of 2 along x. Its items list only one entry,
        // holding wall A.
        s.Load([.. s.Model.Entities, array], s.Model.Relations, null);

        // A member's id is enough to find its array. Going to 3 gives count 3, with 2 added.
        s.Execute("array.update", new JsonObject { ["id"] = a, ["count"] = 3 }, out var r);
        Assert.Equal((3, 2), ((int)r!["count"]!, (int)r["added"]!));
        var of = s.Query("array.of", new JsonObject { ["id"] = "arr" })!;
        var ids = of["ids"]!.AsArray().Select(x => (string)x!).ToList();
        Assert.Equal(3, ids.Count);
        // The third member has index 2, so its origin is 2 × 2 = 4 along x from A at 0.
        Assert.Equal(2, (int)s.Query("array.of", new JsonObject { ["id"] = ids[2] })!["index"]!);
        Assert.Equal(4, (double)s.Query("element.frame", new JsonObject { ["id"] = ids[2] })!["origin"]![0]!, 6);

        // Shrinking back to 2 removes one element, the third, which is deleted from the model.
        s.Execute("array.update", new JsonObject { ["id"] = "arr", ["count"] = 2 }, out r);
        Assert.Equal(1, (int)r!["removed"]!);
        Assert.Null(s.Model.Get(ids[2]));

        // Exploding deletes the array entity, keeps its members, and leaves A in no array.
        s.Execute("array.explode", new JsonObject { ["id"] = "arr" }, out r);
        Assert.Null(s.Model.Get("arr"));
        Assert.All(ids.Take(2), id => Assert.NotNull(s.Model.Get(id)));
        Assert.Null(s.Query("array.of", new JsonObject { ["id"] = a }));
    }

    [Fact]
    public void AnArrayIsMadeOfFourAtThreeMetresAndUpdatedToSix()
    {
        var (s, a, _) = TwoBodies();
        // A count of 4 means the original plus 3 new copies, and only those copies are returned.
        s.Execute("array.make", new JsonObject { ["ids"] = new JsonArray(a), ["count"] = 4, ["step"] = new JsonArray(3, 0, 0) }, out var r);
        Assert.Equal(3, r!["ids"]!.AsArray().Count);
        s.Execute("array.update", new JsonObject { ["id"] = (string)r["array"]!, ["count"] = 6 }, out _);
        var ids = s.Query("array.of", new JsonObject { ["id"] = a })!["ids"]!.AsArray();
        // After growing to 6, the origins step by 3 from A at x 0: 0, 3, 6, 9, 12, 15.
        Assert.Equal([0.0, 3, 6, 9, 12, 15], ids.Select(id => (double)s.Query("element.frame", new JsonObject { ["id"] = (string)id! })!["origin"]![0]!));
    }

    [Fact]
    public void APreviewPlacesARowAndRefusesAStepOfNothing()
    {
        var s = CoreSessionTests.NewSession();
        // The preview runs on a session with no New call. Places go at i × step, so x is 0, 2, 4.
        var o = s.Query("array.preview", new JsonObject { ["count"] = 3, ["step"] = new JsonArray(2, 1, 0) })!;
        Assert.Equal([0.0, 2, 4], o["places"]!.AsArray().Select(p => (double)p!["x"]!));
        // A zero step is refused, and so is a count of 1 in the next call.
        Assert.Throws<CommandException>(() => s.Query("array.preview", new JsonObject { ["count"] = 3, ["step"] = new JsonArray(0, 0, 0) }));
        Assert.Throws<CommandException>(() => s.Query("array.preview", new JsonObject { ["count"] = 1, ["step"] = new JsonArray(1, 0, 0) }));
    }
}
