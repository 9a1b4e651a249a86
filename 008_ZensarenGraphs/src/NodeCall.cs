using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Graphs;

/// <summary>One run of a built-in node: the values at its inputs, the model it reads, the storey it is
/// drawn at and the query side, when there is one.</summary>
public sealed class NodeCall(GraphNode node, Dictionary<string, object?> inputs, IModelView model, string? storey, IQueryContext? query)
{
    public GraphNode Node => node;
    public IModelView Model => model;
    public string? Storey => storey;
    public IQueryContext? Query => query;

    /// <summary>The value at an input, null when it has none.</summary>
    public object? this[string port] => inputs.GetValueOrDefault(port);

    /// <summary>The input's label, for what an error names.</summary>
    private string What(string port) => Builtins.Of(node.Kind)?.Inputs.FirstOrDefault(p => p.Name == port)?.Label ?? port;

    public double Num(string port) => Values.Number(this[port], What(port));
    public double Num(string port, double fallback) => Values.Number(this[port], What(port), fallback);
    public int Int(string port) => (int)Math.Round(Num(port));
    public int Int(string port, int fallback) => Values.Integer(this[port], What(port), fallback);
    public string Text(string port) => Values.Text(this[port]);
    public Vec3 Pt(string port) => Values.Point(this[port], What(port));
}
