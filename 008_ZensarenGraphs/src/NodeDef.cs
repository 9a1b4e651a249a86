using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Graphs;

/// <summary>A port of a built-in node: its name and label, the type it carries, whether it takes a list
/// whole, whether it is a setting of the node, its default and the choices a setting offers.</summary>
public sealed record Port(string Name, string Label, string Type, bool Whole, bool Setting, JsonNode? Default, string[]? Choices = null)
{
    /// <summary>The port as the Graphs panel lists it.</summary>
    public JsonObject ToJson()
    {
        var j = new JsonObject { ["name"] = Name, ["label"] = Label, ["type"] = Type };
        if (Whole) j["whole"] = true;
        if (Setting) j["setting"] = true;
        if (Default is not null) j["default"] = Default.DeepClone();
        if (Choices is not null) j["choices"] = new JsonArray(Choices.Select(c => (JsonNode?)c).ToArray());
        return j;
    }
}

/// <summary>A built-in node kind: its ports, its group in the panel, and what it does with its inputs —
/// one value per output port, in port order.</summary>
public sealed record NodeDef(string Kind, string Label, string Group, IReadOnlyList<Port> Inputs, IReadOnlyList<Port> Outputs,
    Func<NodeCall, object?[]> Run, string? Description = null)
{
    /// <summary>The kind as the Graphs panel lists it.</summary>
    public JsonObject ToJson()
    {
        var j = new JsonObject
        {
            ["kind"] = Kind, ["label"] = Label, ["group"] = Group,
            ["inputs"] = new JsonArray(Inputs.Select(p => (JsonNode?)p.ToJson()).ToArray()),
            ["outputs"] = new JsonArray(Outputs.Select(p => (JsonNode?)p.ToJson()).ToArray()),
        };
        if (Description is not null) j["description"] = Description;
        return j;
    }
}
