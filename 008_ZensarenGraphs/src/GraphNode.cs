using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Zensaren.Graphs;

/// <summary>
/// A node on the graph canvas. A <c>group</c> is a node containing a graph of nodes: it shows a label, and its ports are listed in
/// <see cref="Ins"/> and <see cref="Outs"/>.
/// </summary>
public sealed record GraphNode(string Id, string Kind, double X, double Y, JsonObject Values, IReadOnlySet<string> Whole, string Label)
{
	/// <summary>The colours the node is painted, if supplied.</summary>
	public JsonObject Palette { get; init; }

	/// <summary>A group's graph, the nodes its label stands for.</summary>
	public GraphDoc Inner { get; init; }

	/// <summary>The group's input ports.</summary>
	public IReadOnlyList<GroupPort> Ins { get; init; } = System.Array.Empty<GroupPort>();

	/// <summary>The group's output ports.</summary>
	public IReadOnlyList<GroupPort> Outs { get; init; } = System.Array.Empty<GroupPort>();

	/// <summary>Whether this node is a group.</summary>
	public bool IsGroup => Kind == "group";
}

/// <summary>A port on a group: the node inside it and the port on that node the wire attaches to.</summary>
public sealed record GroupPort(string Node, string Port, string Label)
{
	/// <summary>A key with both parts, node and port.</summary>
	public string Name => Node + "." + Port;
}

/// <summary>A link from one node's output port to another node's input port.</summary>
public sealed record GraphWire(string From, string Out, string To, string In);
