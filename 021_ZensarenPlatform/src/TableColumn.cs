using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>A column of a table — what the client offers and what the
/// import accepts, one description for both: the name it is written under,
/// the names people actually use for it, the units one may name next to the
/// number, and the few values it takes when they are not free.</summary>
public sealed record TableColumn(
    string Key, string Label, string Kind = "text", bool Required = false,
    string[]? Aliases = null, string[]? Choices = null, string? Help = null,
    bool Option = false) {
    /// <summary>
    /// Option and help appear only when set, and units only for a kind that has some, so clients
    /// must treat them as optional.
    /// </summary>
    public JsonObject ToJson() {
        var o = new JsonObject { ["key"] = Key, ["label"] = Label, ["kind"] = Kind, ["required"] = Required };
        if (Option) o["option"] = true;
        if (Choices != null) o["choices"] = new JsonArray([.. Choices.Select(c => (JsonNode)c)]);
        if (Help != null) o["help"] = Help;
        var units = TableUnits.Of(Kind);
        if (units is { Count: > 0 }) o["units"] = new JsonArray([.. units.Select(u => (JsonNode)u.Name)]);
        return o;
    }
}
