/*
 * Tests for the model store and its undo history. Every change goes through History.Execute as a
 * labelled edit that can be undone, redone or rolled back as a whole. The Wall helper builds a
 * storey, a wall, an opening and a door with predictable relation ids, so tests can compare exact
 * relation listings. The cases cover cascading removal, rollback of a throwing edit, dirty
 * tracking against the saved entry, steps that group several edits, undo per author, change stamps
 * and GlobalId ids.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;

namespace Zensaren.Tests.Model;

public class ModelStoreTests
{
    /// <summary>
    /// The containment relationship class. A later test shows that relating a member with it moves
    /// that member out of its other relationship of this class.
    /// </summary>
    const string Contains = "IfcRelContainedInSpatialStructure";

    /// <summary>
    /// Builds an entity whose name equals its id and which has no attributes.
    /// </summary>
    static Entity E(string id, string cls) => new(id, cls, id, []);

    /// <summary>A storey holding a wall whose opening a door fills; relationship ids r1, r2, ...</summary>
    static History Wall()
    {
        var n = 0;
        // The counter gives ids in Relate order: r1 s>w, r2 s>d, r3 for the wall voided by the
        // opening, and r4 for the opening filled by the door.
        var h = new History(new ModelStore()) { NewId = () => "r" + ++n };
        h.Execute("Wall", e =>
        {
            foreach (var x in new[] { E("s", "IfcBuildingStorey"), E("w", "IfcWall"), E("o", "IfcOpeningElement"), E("d", "IfcDoor") })
                e.Add(x);
            e.Relate(Contains, "s", "w");
            e.Relate(Contains, "s", "d");
            e.Relate("IfcRelVoidsElement", "w", "o");
            e.Relate("IfcRelFillsElement", "o", "d");
        });
        return h;
    }

    static IEnumerable<string> Ids(History h) => h.Store.Entities.Select(x => x.Id);
    /// <summary>
    /// Formats each relation as "id:relating&gt;member,member" so that order and membership can be
    /// compared as plain strings.
    /// </summary>
    static IEnumerable<string> Rels(History h) => h.Store.Relations.Select(r => r.Id + ":" + r.Relating + ">" + string.Join(",", r.Related));

    /// <summary>
    /// Removing the wall takes the opening through r3 and the door through r4. Every relation then
    /// involves a removed entity, so none remain, not even r1 from the storey.
    /// </summary>
    [Fact]
    public void RemovingAWallTakesItsOpeningAndDoorAndEveryRelationOfThem()
    {
        var h = Wall();
        h.Execute("Remove", e => e.Remove("w"));
        Assert.Equal(["s"], Ids(h));
        Assert.Empty(h.Store.Relations);
    }

    /// <summary>
    /// Removing the door takes the opening it fills, along with r2, r3 and r4. Only r1, s&gt;w, is
    /// left.
    /// </summary>
    [Fact]
    public void RemovingADoorTakesItsOpeningAndLeavesTheWallInItsStorey()
    {
        var h = Wall();
        h.Execute("Remove", e => e.Remove("d"));
        Assert.Equal(["s", "w"], Ids(h));
        Assert.Equal(["r1:s>w"], Rels(h));
    }

    /// <summary>
    /// Undo returns the undone entry. Entities come back in their original order s, w, o, d, and
    /// the relations match the listing captured before the removal. After Redo there is nothing
    /// left to redo.
    /// </summary>
    [Fact]
    public void UndoPutsARemovalBackInModelOrderAndRedoTakesItAgain()
    {
        var h = Wall();
        var rels = Rels(h).ToList();
        h.Execute("Remove", e => e.Remove("w"));
        Assert.Equal("Remove", h.Undo()?.Label);
        Assert.Equal(["s", "w", "o", "d"], Ids(h));
        Assert.Equal(rels, Rels(h));
        h.Redo();
        Assert.Equal(["s"], Ids(h));
        Assert.False(h.CanRedo);
    }

    /// <summary>
    /// MarkSaved pins the current entry. Undoing back to it clears Dirty, and a new edit after that
    /// undo discards the redo entry and is dirty again.
    /// </summary>
    [Fact]
    public void AnEditAfterUndoDropsTheRedoAndDirtyFollowsTheSavedEntry()
    {
        var h = Wall();
        h.MarkSaved();
        h.Execute("Rename", e => e.Replace(e.Model.Get("w").With(name: "North")));
        Assert.True(h.Dirty);
        h.Undo();
        Assert.False(h.Dirty);
        h.Execute("Rename", e => e.Replace(e.Model.Get("w").With(name: "South")));
        Assert.False(h.CanRedo);
        Assert.True(h.Dirty);
    }

    /// <summary>
    /// One step of this edit throws ModelException. The store ends exactly as before, and the last
    /// recorded entry is still "Wall".
    /// </summary>
    [Fact]
    public void AThrowingEditIsRolledBackAndRecordsNothing()
    {
        var h = Wall();
        var rels = Rels(h).ToList();
        Assert.Throws<ModelException>(() => h.Execute("Bad", e =>
        {
            e.Add(E("x", "IfcSlab"));
            e.Remove("d");
            e.Replace(E("w", "IfcSlab"));
        }));
        Assert.Equal(["s", "w", "o", "d"], Ids(h));
        Assert.Equal(rels, Rels(h));
        Assert.Equal("Wall", h.UndoLabel);
    }

    /// <summary>
    /// An entity may not take the relation id r1, and a relation may not take the entity id w.
    /// </summary>
    [Fact]
    public void EntitiesAndRelationshipsShareOneIdSpace()
    {
        var h = Wall();
        Assert.Throws<ModelException>(() => h.Execute("Add", e => e.Add(E("r1", "IfcWall"))));
        Assert.Throws<ModelException>(() => h.Execute("Add", e => e.AddRelation(new Relation("w", Contains, "s", ["d"]))));
    }

    /// <summary>
    /// With no NewId override, new relation ids are valid GlobalIds that survive a trip through
    /// Guid and back. The last line pins the expected encoding of one known Guid.
    /// </summary>
    [Fact]
    public void NewIdsAreGlobalIdsThatRoundTrip()
    {
        var h = new History(new ModelStore());
        h.Execute("Add", e => { e.Add(E("s", "IfcBuildingStorey")); e.Add(E("w", "IfcWall")); e.Relate(Contains, "s", "w"); });
        var id = h.Store.Relations.Single().Id;
        Assert.True(GlobalId.IsValid(id));
        Assert.Equal(id, GlobalId.FromGuid(GlobalId.ToGuid(id)));
        Assert.Equal("0100000000000000000000", GlobalId.FromGuid(new Guid("01000000-0000-0000-0000-000000000000")));
    }

    /// <summary>
    /// Relating w to s2 takes w out of r1, so r1 keeps only the door.
    /// </summary>
    [Fact]
    public void RelateMovesAMemberOutOfItsOtherRelationshipOfTheClass()
    {
        var h = Wall();
        h.Execute("Move", e => { e.Add(E("s2", "IfcBuildingStorey")); e.Relate(Contains, "s2", "w"); });
        Assert.Equal("s2", h.Store.RelationRelating("w", Contains)?.Relating);
        Assert.Equal(["d"], h.Store.RelationRelating("d", Contains)!.Related);
    }

    /// <summary>
    /// ReadStamp gives stamps both per entity id and per "class:" key, and an unknown id gets a
    /// stamp different from w's. Replacing w changes both w's stamp and its class's stamp, and Undo
    /// restores both.
    /// </summary>
    [Fact]
    public void AReplacedEntityStampsAnewAndUndoBringsTheOldStampBack()
    {
        var h = Wall();
        var stamp = h.Store.ReadStamp("w");
        var cls = h.Store.ReadStamp("class:IfcWall");
        Assert.NotEqual(h.Store.ReadStamp("gone"), stamp);
        h.Execute("Raise", e => e.Replace(e.Model.Get("w").With(attrs: new JsonObject { ["height"] = 3 })));
        Assert.NotEqual(stamp, h.Store.ReadStamp("w"));
        Assert.NotEqual(cls, h.Store.ReadStamp("class:IfcWall"));
        h.Undo();
        Assert.Equal(stamp, h.Store.ReadStamp("w"));
        Assert.Equal(cls, h.Store.ReadStamp("class:IfcWall"));
    }

    /// <summary>
    /// Edits run between Begin and Commit join one entry, labelled "Both". A single Undo reverts
    /// both the rename and the removal.
    /// </summary>
    [Fact]
    public void AStepIsOneEntryUndoneWhole()
    {
        var h = Wall();
        h.Begin("Both");
        h.Execute("One", e => e.Replace(e.Model.Get("w").With(name: "A")));
        h.Execute("Two", e => e.Remove("d"));
        Assert.Equal("Both", h.Commit()?.Label);
        h.Undo();
        Assert.Equal("w", h.Store.Get("w")!.Name);
        Assert.Equal(["s", "w", "o", "d"], Ids(h));
    }

    /// <summary>
    /// After bob changes w on top of alice's edit, alice's undo is refused and leaves "B" in place.
    /// Bob's own undo goes back to "A".
    /// </summary>
    [Fact]
    public void WithTwoAuthorsUndoIsRefusedWhereTheOtherChangedTheEntitySince()
    {
        var h = Wall();
        h.Execute("A", e => e.Replace(e.Model.Get("w").With(name: "A")), "alice");
        h.Execute("B", e => e.Replace(e.Model.Get("w").With(name: "B")), "bob");
        Assert.Throws<ModelException>(() => h.Undo("alice"));
        Assert.Equal("B", h.Store.Get("w")!.Name);
        h.Undo("bob");
        Assert.Equal("A", h.Store.Get("w")!.Name);
    }
}
