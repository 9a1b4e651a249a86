using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>
/// One declared option of a pattern descriptor: its key, label, kind,
/// default value, and optional choices with their labels and type class.
/// </summary>
/// <param name="Label">The option's displayed label.</param>
/// <param name="ChoiceLabels">
/// Parallel array giving each choice its rendered label; only written out
/// when it has the same length as Choices.
/// </param>
public sealed record LineworkOption(
    string Key,
    string Label,
    string Kind,
    JsonNode? Default = null,
    string[]? Choices = null,
    string? TypeClass = null,
    string[]? ChoiceLabels = null)
{
    /// <summary>
    /// The default is deep-cloned because a JsonNode can belong to only one parent.
    /// </summary>
    public JsonObject ToJson()
    {
        JsonObject data = new()
        {
            ["key"] = Key,
            ["label"] = Label,
            ["kind"] = Kind,
            ["default"] = Default?.DeepClone(),
        };
        // A null Choices array omits the key; an empty one writes an empty array.
        if (Choices != null)
        {
            data["choices"] = new JsonArray(Choices.Select(c => (JsonNode)c).ToArray());
        }
        // Labels are written only when they pair one-to-one with the choices; a length mismatch
        // drops them silently.
        if (ChoiceLabels != null && Choices != null && ChoiceLabels.Length == Choices.Length)
        {
            data["choiceLabels"] = new JsonArray(ChoiceLabels.Select(c => (JsonNode)c).ToArray());
        }
        if (TypeClass != null)
        {
            data["typeClass"] = TypeClass;
        }
        return data;
    }
}
