/*
 * Runs the graphs module's commands and queries through a Session built with only that module. The
 * tests cover stored graphs from save to undone delete, evaluation with passed values, baking
 * command nodes into the model, the node catalogue, how errors spread between nodes, list parsing,
 * and input checks. Run executes a command and returns its result as an object. Sum builds the
 * two-input adder several tests share. Nodes returns each node's result keyed by node id.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Graphs;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Graphs;

/// <summary>The graphs jobs through Session with the graphs module registered, as the engine joins it.</summary>
public class GraphsJobsTests
{
    static Session Open()
    {
        // The manifest enables core and graphs, and New opens an empty model before any command
        // runs.
        var s = new Session(ModuleCatalog.Create([new GraphsModule()]), new ProductManifest("test", "Test", ["core", "graphs"]));
        s.New();
        return s;
    }

    static JsonObject Run(Session s, string command, JsonObject a)
    {
        // Execute hands the command's result back through the out parameter.
        s.Execute(command, a, out var r);
        return (JsonObject)r!;
    }

    /// <summary>
    /// Node values default to an empty object, so inputs without values fall back to the node
    /// kind's own default.
    /// </summary>
    static JsonObject Node(string id, string kind, JsonObject? values = null) =>
        new() { ["id"] = id, ["kind"] = kind, ["values"] = values ?? [] };

    /// <summary>
    /// A wire connects a named output of one node to a named input of another.
    /// </summary>
    static JsonObject Wire(string from, string @out, string to, string @in) =>
        new() { ["from"] = from, ["out"] = @out, ["to"] = to, ["in"] = @in };

    /// <summary>a + b, with a and b number inputs.</summary>
    static JsonObject Sum() => new()
    {
        ["nodes"] = new JsonArray(Node("a", "number", new() { ["value"] = 2 }), Node("b", "number", new() { ["value"] = 3 }), Node("s", "add")),
        ["wires"] = new JsonArray(Wire("a", "value", "s", "a"), Wire("b", "value", "s", "b")),
    };

    /// <summary>
    /// Evaluation is a query and returns an object with an entry for each node id.
    /// </summary>
    static JsonObject Nodes(Session s, JsonObject a) => (JsonObject)s.Query("graphs.evaluate", a)!["nodes"]!;

    [Fact]
    public void AGraphIsSavedRenamedSetReadListedAndDeleted()
    {
        var s = Open();
        // The name is given with spaces around it and is stored trimmed.
        var made = Run(s, "graphs.save", new JsonObject { ["name"] = " Sum ", ["graph"] = Sum(), ["description"] = "Adds" });
        var id = (string)made["id"]!;
        // The result reports the trimmed name, the node count (3) and that a new graph was
        // created.
        Assert.Equal($$"""{"id":"{{id}}","name":"Sum","nodes":3,"description":"Adds","created":true}""", made.ToJsonString());

        Assert.Equal("Total", (string?)Run(s, "graphs.rename", new JsonObject { ["id"] = id, ["name"] = "Total" })["name"]);
        // Values are keyed by input node id; this sets node a to 10.
        Run(s, "graphs.set", new JsonObject { ["id"] = id, ["values"] = new JsonObject { ["a"] = 10 } });
        var got = (JsonObject)s.Query("graphs.get", new JsonObject { ["id"] = id })!;
        // The first node, a, now stores 10 as its value.
        Assert.Equal("10", got["graph"]!["nodes"]![0]!["values"]!["value"]!.ToJsonString());
        Assert.Equal(["Total"], ((JsonArray)s.Query("graphs.list", [])!).Select(x => (string)x!["name"]!));

        s.Execute("graphs.delete", new JsonObject { ["id"] = id }, out _);
        Assert.Empty((JsonArray)s.Query("graphs.list", [])!);
        // Undo brings back the deleted graph.
        s.Undo();
        Assert.Single((JsonArray)s.Query("graphs.list", [])!);
    }

    [Fact]
    public void EvaluateRunsTheStoredGraphWithTheValuesGiven()
    {
        var s = Open();
        var id = (string)Run(s, "graphs.save", new JsonObject { ["name"] = "Sum", ["graph"] = Sum() })["id"]!;
        // a is given as 10 and b keeps 3, so the sum is 13.
        Assert.Equal(13, (double)Nodes(s, new JsonObject { ["id"] = id, ["values"] = new JsonObject { ["a"] = 10 } })["s"]!["outputs"]!["value"]!);
        // The values of a preview are not kept.
        Assert.Equal(5, (double)Nodes(s, new JsonObject { ["id"] = id })["s"]!["outputs"]!["value"]!);
    }

    [Fact]
    public void BakeRunsTheCommandsKeepsTheValuesAndRefusesInFull()
    {
        var s = Open();
        // A text node feeds the name input of a node that runs material.create.
        var graph = new JsonObject
        {
            ["nodes"] = new JsonArray(Node("t", "text", new() { ["value"] = "Oak" }), Node("m", "command:material.create")),
            ["wires"] = new JsonArray(Wire("t", "value", "m", "name")),
        };
        var id = (string)Run(s, "graphs.save", new JsonObject { ["name"] = "Wood", ["graph"] = graph })["id"]!;
        var before = s.Model.Entities.Count();

        // The preview runs the command on a copy: nothing is made.
        var preview = Nodes(s, new JsonObject { ["id"] = id });
        // The preview reports one made id even though the model's entity count is unchanged.
        Assert.Single(preview["m"]!["outputs"]!["ids"]!.AsArray());
        Assert.Equal(before, s.Model.Entities.Count());

        // Bake runs the command for real, with t set to Pine for this run.
        var baked = Run(s, "graphs.bake", new JsonObject { ["id"] = id, ["values"] = new JsonObject { ["t"] = "Pine" } });
        var made = (string)baked["made"]![0]!;
        Assert.Equal(("IfcMaterial", "Pine"), (s.Model.Get(made)!.Class, s.Model.Get(made)!.Name));
        // calls counts the command runs the bake made.
        Assert.Equal(1, (int)baked["calls"]!);
        // The values given are kept in the stored graph, so the same bake again meets the material it made.
        var e = Assert.Throws<CommandException>(() => s.Execute("graphs.bake", new JsonObject { ["id"] = id }, out _));
        // The second bake fails as a whole, and the message names the failing command between „
        // and ” quotes.
        Assert.StartsWith("The graph was not baked: „material.create” failed", e.Message);
        Assert.Single(s.Model.OfClass("IfcMaterial"), m => m.Name == "Pine");
    }

    [Fact]
    public void NodesListsTheBuiltinsAndTheCommandsAGraphMayRun()
    {
        var s = Open();
        var nodes = (JsonObject)s.Query("graphs.nodes", [])!;
        // The built-in catalogue lists range under the Lists group.
        Assert.Contains(nodes["nodes"]!.AsArray(), n => (string?)n!["kind"] == "range" && (string?)n["group"] == "Lists");
        var commands = nodes["commands"]!.AsArray().Select(c => (string)c!["name"]!).ToList();
        Assert.Contains("material.create", commands);
        // Commands under graphs. and project. are never offered as graph nodes.
        Assert.DoesNotContain(commands, c => c.StartsWith("graphs.") || c.StartsWith("project."));
    }

    [Fact]
    public void AFailedNodeFailsWhatItFeedsAndTheGraphGoesOn()
    {
        var s = Open();
        var graph = new JsonObject
        {
            ["nodes"] = new JsonArray(Node("z", "number"), Node("d", "divide"), Node("n", "number", new() { ["value"] = 4 }),
                Node("w", "watch"), Node("i", "command:project.setInfo")),
            ["wires"] = new JsonArray(Wire("z", "value", "d", "b"), Wire("d", "value", "w", "value")),
        };
        var nodes = Nodes(s, new JsonObject { ["graph"] = graph });
        // Each failure is recorded on its own node instead of stopping the evaluation.
        Assert.Equal("Division by zero.", (string?)nodes["d"]!["error"]);
        Assert.StartsWith("The input „value” has nothing", (string?)nodes["w"]!["error"]);
        // A node with no path from the failures still gives its value.
        Assert.Equal(4, (double)nodes["n"]!["outputs"]!["value"]!);
        Assert.Contains("cannot run in a graph", (string?)nodes["i"]!["error"]);
    }

    [Fact]
    public void ListsReadDecimalCommasAndSortTextsByTheirNumbers()
    {
        var s = Open();
        var graph = new JsonObject
        {
            ["nodes"] = new JsonArray(Node("n", "list", new() { ["items"] = "1,5; 2" }), Node("t", "list", new() { ["items"] = "W10; W2; 3" }), Node("o", "sort")),
            ["wires"] = new JsonArray(Wire("t", "list", "o", "list")),
        };
        var nodes = Nodes(s, new JsonObject { ["graph"] = graph });
        Assert.Equal("[1.5,2]", nodes["n"]!["outputs"]!["list"]!.ToJsonString());
        // Texts are ordered by the numbers inside them, so W2 comes before W10 and the bare 3
        // comes first.
        Assert.Equal("""["3","W2","W10"]""", nodes["o"]!["outputs"]!["list"]!.ToJsonString());
    }

    [Fact]
    public void GraphsAndTheirInputsAreChecked()
    {
        var s = Open();
        var circle = new JsonObject
        {
            ["nodes"] = new JsonArray(Node("a", "add"), Node("b", "add")),
            ["wires"] = new JsonArray(Wire("a", "value", "b", "a"), Wire("b", "value", "a", "a")),
        };
        // Two add nodes wired into each other form a loop, and the save is refused.
        Assert.Throws<CommandException>(() => s.Execute("graphs.save", new JsonObject { ["name"] = "Loop", ["graph"] = circle }, out _));
        Assert.Throws<CommandException>(() => s.Execute("graphs.save", new JsonObject { ["name"] = "a/b" }, out _));
        var id = (string)Run(s, "graphs.save", new JsonObject { ["name"] = "Sum", ["graph"] = Sum() })["id"]!;
        Assert.Throws<CommandException>(() => s.Execute("graphs.save", new JsonObject { ["name"] = "SUM" }, out _));
        // Only inputs take values, and only of their kind.
        Assert.Throws<CommandException>(() => s.Execute("graphs.set", new JsonObject { ["id"] = id, ["values"] = new JsonObject { ["s"] = 1 } }, out _));
        // Input a is a number node, so a text value is refused.
        Assert.Throws<CommandException>(() => s.Execute("graphs.set", new JsonObject { ["id"] = id, ["values"] = new JsonObject { ["a"] = "x" } }, out _));
        // A graph is changed in its panel, not by the element commands.
        var e = Assert.Throws<CommandException>(() => s.Execute("group.create", new JsonObject { ["ids"] = new JsonArray(id) }, out _));
        // The refusal points the user to the Graphs panel.
        Assert.Contains("Graphs panel", e.Message);
    }
}
