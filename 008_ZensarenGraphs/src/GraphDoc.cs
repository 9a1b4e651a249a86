/*
 * Turns a JSON graph of nodes and wires into a checked model and writes it back. Read upgrades
 * format 1 input, then walks nodes and wires, recursing into group nodes so each group holds its
 * own inner GraphDoc, with one node count shared across all levels. A path such as "g/n" names
 * node n inside group g, and Find, All and NodeJson all follow that form. WithValues edits input
 * values on a JSON copy and passes it through Read again, so every check runs on the result.
 */
using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Graphs;

public sealed class GraphDoc
{
    public const int Format = 2;
    public const string GroupKind = "group";
    public const int MaxDepth = 8;
    public const string SharedValues = "shared";
    public const string OwnValues = "own";
    /// <summary>
    /// The id pattern has no '/', so a '/' in a path always separates one group level from the
    /// next.
    /// </summary>
    private static readonly Regex IdPattern = new(@"^[A-Za-z0-9_\-:.]{1,64}$", RegexOptions.CultureInvariant);
    private static readonly Regex PortPattern = new(@"^[A-Za-z0-9_\-:.$]{1,130}$", RegexOptions.CultureInvariant);
    private readonly Dictionary<string, GraphNode> _byId;
    public IReadOnlyList<GraphNode> Nodes { get; }
    public IReadOnlyList<GraphWire> Wires { get; }
    public JsonObject? Tool { get; init; }
    /// <summary>
    /// False when Tool is null or its "values" is anything other than exactly "own".
    /// </summary>
    public bool EachUsersOwnValues => (string?)Tool?["values"] == OwnValues;
    /// <summary>
    /// ToDictionary throws on duplicate ids, so Read rejects duplicates before it builds a doc.
    /// </summary>
    private GraphDoc(List<GraphNode> nodes, List<GraphWire> wires) { Nodes = nodes; Wires = wires; _byId = nodes.ToDictionary(n => n.Id); }
    public GraphNode? Node(string id) => _byId.GetValueOrDefault(id);

    /// <summary>
    /// Splits at the first '/' only: "a/b/c" looks up "a" and hands "b/c" to a's inner graph. The
    /// result is null if any step is missing or names a node that is not a group.
    /// </summary>
    public GraphNode? Find(string path)
    {
        var cut = path.IndexOf('/');
        if (cut < 0) return Node(path);
        return Node(path[..cut])?.Inner?.Find(path[(cut + 1)..]);
    }
    /// <summary>
    /// Depth first, and each group comes before its inner nodes, with paths built like "g/n".
    /// </summary>
    public IEnumerable<(string Path, GraphNode Node)> All(string prefix = "")
    {
        foreach (var n in Nodes)
        {
            yield return (prefix + n.Id, n);
            if (n.Inner != null) foreach (var inner in n.Inner.All(prefix + n.Id + "/")) yield return inner;
        }
    }

    public static GraphDoc Read(JsonNode json)
    {
        if (json is not JsonObject root) throw new CommandException("A graph is a JSON object with its nodes and wires.");
        // Measures the serialized characters of the whole input, inner groups included, before any
        // upgrade; the limit is 262144.
        if (root.ToJsonString().Length > 256 * 1024) throw new CommandException($"A graph is at most {256} KB.");
        // A graph with no "format" is read as format 1.
        var number = Json.Number(root["format"]) ?? 1;
        if (number > Format) throw new CommandException("The graph was made by a newer Zensaren: update Zensaren to open it.");
        if (number < Format) root = FromFormat1(root);
        var count = 0;
        return Read(root, 0, ref count);
    }

    /// <summary>
    /// Copies only "nodes" and "wires", so any other top-level key, "tool" among them, is not kept.
    /// Group fields are removed from each node.
    /// </summary>
    public static JsonObject FromFormat1(JsonObject o)
    {
        var moved = new JsonObject
        {
            ["format"] = Format,
            ["nodes"] = o["nodes"]?.DeepClone(),
            ["wires"] = o["wires"]?.DeepClone()
        };
        foreach (var item in moved["nodes"] as JsonArray ?? new JsonArray())
        {
            if (item is not JsonObject n) continue;
            if ((string?)n["kind"] == GroupKind) throw new CommandException("A graph of format 1 has no groups.");
            n.Remove("palette");
            n.Remove("graph");
            n.Remove("inputs");
            n.Remove("outputs");
        }
        return moved;
    }

    /// <summary>
    /// The count is passed by ref so that inner groups add to the same total. An inner graph is
    /// counted as it is read, before its parent's level is added. The top level has depth 0, so the
    /// ninth level of nesting throws.
    /// </summary>
    private static GraphDoc Read(JsonObject o, int depth, ref int count)
    {
        if (depth > MaxDepth) throw new CommandException($"Groups go at most {MaxDepth} deep.");
        var nodes = new List<GraphNode>();
        foreach (var item in o["nodes"] as JsonArray ?? new JsonArray())
        {
            if (item is not JsonObject n) throw new CommandException("A node of the graph is not an object.");
            var id = (string?)n["id"] ?? "";
            if (!IdPattern.IsMatch(id)) throw new CommandException($"„{id}” is not a node's id.");
            var kind = (string?)n["kind"] ?? throw new CommandException($"The node {id} has no kind.");
            // Non-string entries are dropped, and repeated names collapse into one.
            var whole = new HashSet<string>((n["whole"] as JsonArray ?? new JsonArray()).Select(x => (string?)x).OfType<string>(), StringComparer.Ordinal);
            var values = n["values"] as JsonObject ?? [];
            foreach (var (key, _) in values)
                if (!PortPattern.IsMatch(key)) throw new CommandException($"„{key}” is not an input's name.");
            // The values are cloned so the node shares no JSON with the input. A missing x or y
            // becomes 0.
            var node = new GraphNode(id, kind, Json.Number(n["x"]) ?? 0, Json.Number(n["y"]) ?? 0, (JsonObject)values.DeepClone(), whole, Text(n["label"], 80)) { Palette = PaletteOf(n["palette"]) };
            if (kind == GroupKind)
            {
                if (n["graph"] is not JsonObject inner) throw new CommandException($"The group {id} holds no graph.");
                var content = Read(inner, depth + 1, ref count);
                // The ports are read after the inner graph, because Ports checks them against that
                // graph's nodes and wires.
                node = node with { Inner = content, Ins = Ports(n["inputs"], content, id, "in"), Outs = Ports(n["outputs"], content, id, "out") };
            }
            nodes.Add(node);
        }
        count += nodes.Count;
        if (count > 500) throw new CommandException($"A graph has at most {500} nodes.");
        // Ids are unique only within one level; the same id may appear in different groups,
        // because paths tell them apart.
        if (nodes.Select(n => n.Id).Distinct().Count() != nodes.Count) throw new CommandException("Two nodes of the graph have the same id.");
        var byId = nodes.ToDictionary(n => n.Id);
        var wires = new List<GraphWire>();
        foreach (var item in o["wires"] as JsonArray ?? new JsonArray())
        {
            if (item is not JsonObject w) throw new CommandException("A wire of the graph is not an object.");
            var wire = new GraphWire((string?)w["from"] ?? "", (string?)w["out"] ?? "", (string?)w["to"] ?? "", (string?)w["in"] ?? "");
            // A wire joins nodes of the same level only; it cannot reach into a group except
            // through the group's ports.
            if (!byId.TryGetValue(wire.From, out var from) || !byId.TryGetValue(wire.To, out var to))
                throw new CommandException("A wire of the graph joins a node it does not have.");
            if (!PortPattern.IsMatch(wire.Out) || !PortPattern.IsMatch(wire.In)) throw new CommandException("A wire of the graph names no port.");
            // Port names are checked against the declared ports only on group ends; on other nodes
            // only the pattern applies.
            if (to.IsGroup && to.Ins.All(p => p.Name != wire.In)) throw new CommandException($"The group {to.Id} has no input „{wire.In}”.");
            if (from.IsGroup && from.Outs.All(p => p.Name != wire.Out)) throw new CommandException($"The group {from.Id} has no output „{wire.Out}”.");
            wires.Add(wire);
        }
        if (wires.Count > 2000) throw new CommandException($"A graph has at most {2000} wires.");
        // Each input (To, In) takes at most one wire, while an output may feed many.
        var fed = wires.GroupBy(w => (w.To, w.In)).FirstOrDefault(g => g.Count() > 1);
        if (fed != null) throw new CommandException($"The input „{fed.Key.In}” takes one wire.");
        // Only the top level keeps a tool section.
        var doc = new GraphDoc(nodes, wires) { Tool = depth == 0 ? ToolOf(o["tool"]) : null };
        // Called for its check alone: a cycle throws, and the order it returns is not kept.
        doc.Order();
        return doc;
    }

    private static string? Text(JsonNode? n, int most)
    {
        // Non-string values become null. The text is trimmed, an empty string becomes null, and
        // longer text is cut, so "  abcd " with most 3 gives "abc".
        string? v = n is JsonValue value && value.TryGetValue(out string? s) ? s.Trim() : null;
        return string.IsNullOrEmpty(v) ? null : v.Length <= most ? v : v[..most];
    }

    /// <summary>
    /// NaN and infinities are dropped, just like a missing value.
    /// </summary>
    private static double? Finite(JsonNode? n) => Json.Number(n) is { } v && double.IsFinite(v) ? v : null;
    private static bool? Flag(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    /// <summary>
    /// Keeps only the listed keys with values of the right type. Returns null when none is left, so
    /// Body then writes no palette.
    /// </summary>
    private static JsonObject? PaletteOf(JsonNode? n)
    {
        if (n is not JsonObject p) return null;
        var clean = new JsonObject();
        if (Text(p["label"], 80) is { } label) clean["label"] = label;
        foreach (var key in new[] { "hide", "show" })
            if (Flag(p[key]) is { } f) clean[key] = f;
        foreach (var key in new[] { "order", "min", "max", "step" })
            if (Finite(p[key]) is { } d) clean[key] = d;
        return clean.Count > 0 ? clean : null;
    }

    private static JsonObject? ToolOf(JsonNode? n)
    {
        if (n is not JsonObject t) return null;
        var clean = new JsonObject();
        if (Flag(t["show"]) is { } f) clean["show"] = f;
        foreach (var (key, most) in new[] { ("name", 80), ("icon", 40), ("tooltip", 300), (GroupKind, 60) })
            if (Text(t[key], most) is { } text) clean[key] = text;
        // Kept only when the trimmed text is "shared" or "own".
        if (Text(t["values"], 10) is SharedValues or OwnValues) clean["values"] = (string?)t["values"];
        return clean.Count > 0 ? clean : null;
    }

    /// <summary>
    /// Entries that are not objects are skipped, and so is a port whose Name is already listed. An
    /// input port must not already be fed by a wire inside the group, because it would then have
    /// two sources.
    /// </summary>
    private static List<GroupPort> Ports(JsonNode? n, GraphDoc inner, string group, string side)
    {
        var ports = new List<GroupPort>();
        foreach (var item in n as JsonArray ?? new JsonArray())
        {
            if (item is not JsonObject o) continue;
            var node = (string?)o["node"] ?? ""; var port = (string?)o["port"] ?? "";
            if (inner.Node(node) == null || !PortPattern.IsMatch(port)) throw new CommandException($"The group {group} names a port of a node it does not hold.");
            var p = new GroupPort(node, port, Text(o["label"], 80));
            if (ports.Any(x => x.Name == p.Name)) continue;
            if (side == "in" && inner.Wires.Any(w => w.To == node && w.In == port)) throw new CommandException($"The group {group}'s input „{p.Name}” is wired inside it.");
            ports.Add(p);
        }
        return ports;
    }

    /// <summary>
    /// Uses Kahn's method. With wires a→b and b→c, the in-degrees are a 0, b 1 and c 1; a is
    /// dequeued first, which drops b to 0, then c. Nodes in a cycle never reach 0, so the order
    /// comes out shorter than Nodes.
    /// </summary>
    public IReadOnlyList<GraphNode> Order()
    {
        var indegree = Nodes.ToDictionary(n => n.Id, _ => 0);
        // Read has already made sure that every wire.To is a node of this level.
        foreach (var wire in Wires) indegree[wire.To] += 1;
        var outgoing = Wires.GroupBy(w => w.From).ToDictionary(g => g.Key, g => g.Select(w => w.To).ToList());
        var queue = new Queue<GraphNode>(Nodes.Where(n => indegree[n.Id] == 0));
        var order = new List<GraphNode>();
        while (queue.TryDequeue(out var node))
        {
            order.Add(node);
            foreach (var next in outgoing.GetValueOrDefault(node.Id) ?? [])
                if (--indegree[next] == 0) queue.Enqueue(_byId[next]);
        }
        if (order.Count != Nodes.Count) throw new CommandException("The graph goes round in a circle: a node cannot feed itself, even through others.");
        return order;
    }

    public JsonObject ToJson()
    {
        var json = Body();
        // "format" is put as the first key, and only at the top; inner graphs get their bodies
        // from Body alone, which matches Read taking "tool" only at depth 0.
        json.Insert(0, "format", Format);
        if (Tool != null) json["tool"] = Tool.DeepClone();
        return json;
    }

    private JsonObject Body() => new()
    {
        ["nodes"] = new JsonArray(Nodes.Select(n =>
        {
            // Coordinates are rounded to one decimal place, so 12.345 becomes 12.3.
            var node = new JsonObject { ["id"] = n.Id, ["kind"] = n.Kind, ["x"] = Math.Round(n.X, 1), ["y"] = Math.Round(n.Y, 1) };
            if (n.Values.Count > 0) node["values"] = n.Values.DeepClone();
            // The names are sorted by ordinal order, so the same set is always written the same
            // way.
            if (n.Whole.Count > 0) node["whole"] = new JsonArray(n.Whole.Order(StringComparer.Ordinal).Select(x => (JsonNode)x).ToArray());
            if (n.Label != null) node["label"] = n.Label;
            if (n.Palette != null) node["palette"] = n.Palette.DeepClone();
            if (n.Inner != null)
            {
                node["graph"] = n.Inner.Body();
                node["inputs"] = PortsJson(n.Ins);
                node["outputs"] = PortsJson(n.Outs);
            }
            return (JsonNode)node;
        }).ToArray()),
        ["wires"] = new JsonArray(Wires.Select(w => (JsonNode)new JsonObject { ["from"] = w.From, ["out"] = w.Out, ["to"] = w.To, ["in"] = w.In }).ToArray())
    };

    private static JsonArray PortsJson(IReadOnlyList<GroupPort> ports) => new([.. ports.Select(p =>
    {
        var o = (JsonNode)new JsonObject { ["node"] = p.Node, ["port"] = p.Port };
        if (p.Label != null) ((JsonObject)o)["label"] = p.Label;
        return o;
    })]);

    /// <summary>
    /// The keys are node paths as Find takes them. This doc is left unchanged, and a new doc is
    /// read from the edited JSON, so an edit that breaks a rule throws.
    /// </summary>
    public GraphDoc WithValues(JsonObject values)
    {
        if (values == null || values.Count == 0) return this;
        var edited = ToJson();
        foreach (var (path, value) in values)
        {
            var node = Find(path) ?? throw new CommandException($"The graph has no node {path}.");
            // The stem is the name of the value slot that the input kind uses; a kind with no such
            // port is refused.
            var stem = Builtins.InputPort(node.Kind) ?? throw new CommandException($"„{Name(node)}” is not an input of the graph.");
            Builtins.CheckInput(node.Kind, value, Name(node));
            var json = NodeJson(edited, path);
            if (json["values"] is not JsonObject v) json["values"] = v = [];
            // A null value is stored as JSON null, not removed.
            v[stem] = value?.DeepClone();
        }
        return Read(edited);
    }

    private static string Name(GraphNode n) => n.Label ?? Builtins.Of(n.Kind)?.Label ?? n.Kind;
    /// <summary>
    /// Follows the path step by step through the raw JSON, searching each level's "nodes" array for
    /// the id. It returns null if a step is missing or a node on the way has no "graph".
    /// </summary>
    private static JsonObject? NodeJson(JsonObject graph, string path)
    {
        var steps = path.Split('/');
        JsonObject? node = null;
        JsonObject? g = graph;
        foreach (var id in steps)
        {
            node = g?["nodes"] is JsonArray nodes ? nodes.OfType<JsonObject>().FirstOrDefault(n => (string?)n["id"] == id) : null;
            g = node?["graph"] as JsonObject;
        }
        return node;
    }
}
