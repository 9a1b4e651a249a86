namespace Zensaren.Architecture.Schedules;

using System.Text.Json.Nodes;

/// <summary>One sort of a table.</summary>
public sealed record FieldSort(string Field, bool Desc = false)
{
    /// <summary>The wire form: the field name alone, or, when descending, an
    /// object holding the field and <c>desc</c> set to true.</summary>
    public JsonNode ToJson() => !Desc ? Field : new JsonObject { ["field"] = Field, ["desc"] = true };
}
