namespace Zensaren.Wood;

using System.Text.Json.Nodes;
using Zensaren.Model;

/// <summary>Rough-opening and framing rules: how an opening is
/// reinforced, what its header is made of.</summary>
/// <param name="MaxWidth">Widest opening still framed by bare studs;
/// beyond it the opening is built.</param>
/// <param name="Kings">King studs beside each opening edge.</param>
/// <param name="Jacks">Jack studs beside the kings, flat against
/// them, carrying the header ends.</param>
/// <param name="Header">The opening's own header.</param>
/// <param name="Sill">Sill plates under the opening.</param>
public sealed record OpeningRule(
    double MaxWidth,
    int Kings,
    int Jacks,
    HeaderRule Header,
    int Sill)
{
    /// <summary>
    /// The header is written as a nested object with kind, section and plies. From reads it back
    /// from the same keys.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["maxWidth"] = MaxWidth,
        ["kings"] = Kings,
        ["jacks"] = Jacks,
        ["sill"] = Sill,
        ["header"] = new JsonObject
        {
            ["kind"] = Header.Kind,
            ["section"] = Header.Section,
            ["plies"] = Header.Plies,
        },
    };

    /// <summary>
    /// Reads a rule saved by ToJson. Any value that is absent, or that Json.Number or the string
    /// cast yields null for, falls back to the matching field of d. So a partial object keeps the
    /// rest of d's values.
    /// </summary>
    public static OpeningRule From(JsonNode? n, OpeningRule d)
    {
        // A null or non-object node gives back d unchanged.
        if (n is not JsonObject o) return d;
        // A missing or non-object header leaves h null, so every header field falls back to
        // d.Header.
        var h = o["header"] as JsonObject;
        return new OpeningRule(
            MaxWidth: Json.Number(o["maxWidth"]) ?? d.MaxWidth,
            Kings: (int)(Json.Number(o["kings"]) ?? d.Kings),
            Jacks: (int)(Json.Number(o["jacks"]) ?? d.Jacks),
            Header: new HeaderRule(
                (string?)h?["kind"] ?? d.Header.Kind,
                (string?)h?["section"] ?? d.Header.Section,
                (int)(Json.Number(h?["plies"]) ?? d.Header.Plies)),
            Sill: (int)(Json.Number(o["sill"]) ?? d.Sill));
    }
}
