/*
 * Runs a script step through the engine: doc.begin opens it under a label, each doc.execute adds
 * an edit, and doc.commit folds the edits into one undo entry under that label, while doc.rollback
 * drops them. The test checks both endings and that doc.commit fails once no step is open.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Protocol;

namespace Zensaren.Tests.Protocol;

/// <summary>A script's step through the dispatcher: doc.begin, the edits, doc.commit or doc.rollback.</summary>
public class ScriptStepTests
{
    static JsonObject Info(string number) => new() { ["command"] = "project.setInfo", ["args"] = new JsonObject { ["number"] = number } };

    [Fact]
    public void TheEditsOfAStepUndoAsOneAndARolledBackStepLeavesNothing()
    {
        var e = new ProtocolEngine();
        e.Ok("doc.begin", new() { ["label"] = "Numbering" });
        e.Ok("doc.execute", Info("P-1"));
        e.Ok("doc.execute", new() { ["command"] = "project.setInfo", ["args"] = new JsonObject { ["name"] = "Depot" } });
        // Another connection is kept out while the step is open.
        Assert.NotNull(e.Send("doc.execute", Info("P-2"), new Caller("ann", "editor") { Connection = new object() }).Error);
        e.Ok("doc.commit");
        Assert.Equal("Numbering", e.Session.StateFor("me").UndoLabel);
        e.Ok("doc.undo");
        // One undo empties the stack, so both setInfo edits were a single entry.
        Assert.False(e.Session.StateFor("me").CanUndo);

        e.Ok("doc.begin", new() { ["label"] = "Try" });
        e.Ok("doc.execute", Info("P-3"));
        e.Ok("doc.rollback");
        // The rolled-back P-3 leaves no number at all.
        Assert.Null((string?)e.Session.Query("project.info", [])!["number"]);
        Assert.Equal("No step is open.", (string?)e.Send("doc.commit").Error);
    }
}
