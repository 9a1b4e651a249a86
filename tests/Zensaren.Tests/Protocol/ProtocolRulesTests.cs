using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Protocol;

namespace Zensaren.Tests.Protocol;

/// <summary>The error replies and the role rules a remote caller meets.</summary>
public class ProtocolRulesTests
{
    static JsonObject O(params (string Key, JsonNode? Value)[] pairs) => new(pairs.Select(p => KeyValuePair.Create(p.Key, p.Value)));

    [Fact]
    public void EveryFailureIsAnErrorFrameForItsRequestAndTheEngineServesOn()
    {
        var e = new ProtocolEngine();
        var unknown = e.SendText("""{"id":"a1","method":"project.fly","params":{}}""");
        Assert.Equal("a1", (string?)unknown.Header["id"]);
        Assert.Equal("Unknown method „project.fly”.", (string?)unknown.Error);
        Assert.Null(unknown.Diff);

        // A fault of the engine's own is said as one, and the engine serves on.
        Assert.StartsWith("Internal engine error: ", (string?)e.Send("doc.query", O(("name", 5))).Error);

        // Text that does not parse still answers the id it carried.
        var broken = e.SendText("""{"id":7,"method":"session.info",""");
        Assert.Equal(7, (int)broken.Header["id"]!);
        Assert.Equal("bad_message", (string?)broken.Error!["code"]);
        Assert.Equal("refused", (string?)e.SendText("""{"id":8}""").Error!["code"]);

        // A host port is the shell's to answer.
        Assert.Equal("host_call_required", (string?)e.SendText("""{"id":9,"method":"host.pickFile"}""").Error!["code"]);

        Assert.Null(e.Send("session.info").Error);
    }

    [Fact]
    public void ARemoteCallerReachesWhatItsRoleAllows()
    {
        var e = new ProtocolEngine();
        var set = O(("command", "project.setInfo"), ("args", O(("number", "P-9"))));
        string? Refusal(string method, JsonObject p, string role) => (string?)e.Send(method, p, new Caller("ann", role)).Error;

        Assert.Equal("This connection has not been let in.", Refusal("session.info", [], EngineDispatcher.NoRole));
        Assert.Null(Refusal("session.info", [], EngineDispatcher.ReaderRole));
        Assert.Null(Refusal("doc.query", O(("name", "project.info")), "viewer"));
        Assert.Equal("Only the host can do that.", Refusal("doc.query", O(("name", "references.scan")), "owner"));
        Assert.Equal("Only the host can do that.", Refusal("project.save", [], "owner"));
        Assert.Equal("A guest cannot reach files on the host's computer.", Refusal("project.exportIfc", O(("path", "/tmp/x.ifc")), "owner"));

        Assert.StartsWith("You joined to look", Refusal("doc.execute", set, "viewer"));
        Assert.StartsWith("You joined to look", Refusal("doc.undo", [], "viewer"));
        // A viewer may run a site command (here one no module registers); a reader may not.
        Assert.StartsWith("Unknown command", Refusal("doc.execute", O(("command", "planning.markDone")), "viewer"));
        Assert.StartsWith("You joined to look", Refusal("doc.execute", O(("command", "planning.markDone")), EngineDispatcher.ReaderRole));

        // An editor edits, under its own name, but never runs a host-only command, not even inside a batch.
        var edit = e.Send("doc.execute", (JsonObject)set.DeepClone(), new Caller("ann", "editor"));
        Assert.Null(edit.Error);
        Assert.True(e.Session.StateFor("ann").CanUndo);
        Assert.False(e.Session.StateFor("me").CanUndo);
        Assert.Equal("me", e.Session.Author);
        Assert.Equal("Only the host can do that.", Refusal("doc.execute", O(("command", "scripting.save")), "editor"));
        var steps = new JsonArray(O(("command", "project.setInfo")), O(("command", "graphs.bake")));
        Assert.Equal("Only the host can do that.", Refusal("doc.execute", O(("command", "edit.batch"), ("args", O(("steps", steps)))), "editor"));
        Assert.Equal("A guest imports a file from their own computer.", Refusal("project.importIfc", [], "editor"));
    }
}
