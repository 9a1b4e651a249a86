using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// The least permitted pitch for each roof <see cref="RoofCatalog.Coverings">covering</see>, in
/// degrees — <c>{ "minPitch": { "&lt;covering id&gt;": &lt;pitch&gt;, ... } }</c>.
/// </summary>
/// <remarks>
/// <see cref="Check"/> walks the bundled table: a covering a Pack does not name keeps its bundled
/// value, and a key the bundle does not know is still checked and kept.
/// </remarks>
public sealed class RoofRuleSection : IRuleSection
{
    /// <summary>The section key in the wire format.</summary>
    public const string SectionKey = "roofs";

    /// <summary>
    /// The wire key; MinPitch reads the Pack section under this same key.
    /// </summary>
    public string Key => SectionKey;

    /// <summary>
    /// Shown to people; the wire format never uses it.
    /// </summary>
    public string Label => "Roofs";

    /// <summary>Every <see cref="RoofCatalog.Coverings">bundled covering</see>, at its bundled least pitch.</summary>
    public JsonObject Default => new JsonObject
    {
        ["minPitch"] = new JsonObject(RoofCatalog.Coverings.Select(c => KeyValuePair.Create(c.Id, (JsonNode)c.MinPitch))),
    };

    /// <inheritdoc/>
    public JsonObject Check(JsonNode? section)
    {
        // A missing section, a missing "minPitch", or a "minPitch" that is not an object all count
        // as naming no covering, so every bundled value stands.
        var given = section?["minPitch"] as JsonObject ?? new JsonObject();
        var values = new JsonObject();

        // Every bundled covering this Edition knows about.
        foreach (var c in RoofCatalog.Coverings)
            values[c.Id] = RulePacks.Num(given, new JsonObject { [c.Id] = c.MinPitch }, c.Id, min: 0, max: 89, c.Id + "'s least pitch");

        // And the keys the caller invented — kept, so they round-trip.
        foreach (var (id, node) in given)
            if (values[id] is null)
                values[id] = RulePacks.Num(given, new JsonObject { [id] = 0 }, id, min: 0, max: 89, id + "'s least pitch");

        // Bundled ids come first in the result, then caller keys in the order given.
        return new JsonObject { ["minPitch"] = values };
    }

    /// <summary>A covering's least pitch under <paramref name="m"/>'s Rule Pack — bundled when it does not name the covering.</summary>
    /// <remarks>Equal to <see cref="RoofCatalog.Covering.MinPitch"/> for every id this Edition bundles, until a Pack says otherwise.</remarks>
    public static double MinPitch(IModelView m, RoofCatalog.Covering c) =>
        Json.Number((RulePacks.RawSection(m, SectionKey)?["minPitch"] as JsonObject)?[c.Id]) is { } v && v is >= 0 and < 90 ? v : c.MinPitch;
}
