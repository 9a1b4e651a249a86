/*
 * Holds one node's named outputs with optional error and warning text, and ToJson turns them into
 * a JSON object, adding each optional field only when it is set and a count for each list-valued
 * output.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Graphs;

/// <summary>One node's outputs in a JSON-friendly shape with a readable projection.</summary>
public sealed class NodeResult
{
    public Dictionary<string, object> Outputs { get; } = new Dictionary<string, object>(StringComparer.Ordinal);

    public string Error { get; set; }

    public string Warning { get; set; }

    public int Failed { get; set; }

    public bool IsCommand { get; init; }

    public int Items { get; set; } = 1;

    public JsonObject ToJson()
    {
        var json = new JsonObject();
        var outputs = new JsonObject();
        foreach (var (name, value) in Outputs)
        {
            outputs[name] = Values.ToDisplay(value, 100);
        }
        json["outputs"] = outputs;
        if (Error != null)
        {
            json["error"] = Error;
        }
        if (Warning != null)
        {
            json["warning"] = Warning;
        }
        // Items defaults to 1, so it is written only when it differs; for example, 3 appears as
        // "items": 3.
        if (Items != 1)
        {
            json["items"] = Items;
        }
        var counts = new JsonObject();
        foreach (var (name, value) in Outputs)
        {
            // Only outputs stored as List<object> get a count, and other enumerable values are
            // left out.
            if (value is List<object> list)
            {
                counts[name] = list.Count;
            }
        }
        if (counts.Count > 0)
        {
            json["counts"] = counts;
        }
        return json;
    }
}

public sealed class GraphStopped : ModelException
{
    public GraphStopped(string message) : base(message) { }
}
