using System.Text.Json.Nodes;

namespace Zensaren.Transport;

/// <summary>A named lift preset: its label, group, description and the values it sets in the
/// panel's attributes.</summary>
public sealed record ElevatorStyle(string Id, string Label, string Group, string Description, JsonObject Values)
{
    /// <summary>
    /// Values is deep-cloned so the returned object does not share nodes with this preset; a
    /// JsonNode can have only one parent.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["id"] = Id, ["label"] = Label, ["group"] = Group, ["description"] = Description, ["values"] = Values.DeepClone(),
    };
}
