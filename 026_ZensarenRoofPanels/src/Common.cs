/*
 * Reads the catalogue's shared "common" node into one immutable record of membrane, tape,
 * counter-batten and wood-fixing settings. Any missing or non-object sub-node is replaced by an
 * empty one, so each setting falls back to a built-in default.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.RoofPanels;

/// <summary>Catalogue entries shared by every profile: membrane, tape, and support-kit items.</summary>
public sealed record Common(
    string MembraneCode,
    string MembraneName,
    string MembraneUnit,
    int MembraneWidth,
    int MembraneLap,
    double MembraneRoll,
    double MembraneReserve,
    string TapeCode,
    string TapeName,
    string TapeUnit,
    double TapeRoll,
    SupportScheme CounterBatten,
    int CounterFixing,
    double FixingReserve,
    IReadOnlyList<(string Id, string Code, string Name, string Unit, int Pack)> WoodFixings)
{
    /// <summary>
    /// Rounds with Math.Round's default to-even rule, so 2.5 becomes 2. The fallback is used when
    /// Json.Number yields null.
    /// </summary>
    static int I(JsonNode? n, int fallback) =>
        (int)Math.Round(Json.Number(n) ?? fallback);

    /// <summary>Common settings from a "common" catalogue node.</summary>
    public static Common Read(JsonObject o)
    {
        // An empty object stands in for an absent node, so every lookup on it yields null and
        // takes its default.
        var m = o["membrane"] as JsonObject ?? new JsonObject();
        var tp = o["membraneTape"] as JsonObject ?? new JsonObject();
        var cb = o["counterBatten"] as JsonObject ?? new JsonObject();

        // Array items that are not objects are skipped. Each fixing defaults to empty strings,
        // unit "piece" and pack 1.
        var list = (o["woodFixings"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>()
            .Select(w =>
                ((string?)w["id"] ?? "", (string?)w["code"] ?? "", (string?)w["name"] ?? "",
                    (string?)w["unit"] ?? "piece", I(w["pack"], 1)))
            .ToList();

        // Only the name, code, section, bar and reserve come from the node. The other scheme
        // arguments are fixed.
        var sc = new SupportScheme("counter",
            (string?)cb["name"] ?? "Counter-batten", "counter",
            (string?)cb["code"] ?? "counter-batten",
            (string?)cb["section"] ?? "50x30", 0, null,
            0, null, 90.0,
            I(cb["bar"], 3000),
            Json.Number(cb["reserve"]) ?? 1.05,
            (string?)cb["note"] ?? "");

        // Arguments are positional, and several neighbours share a type (width and lap, roll and
        // reserve). Swapping them would still compile.
        return new Common(
            (string?)m["code"] ?? "membrane", (string?)m["name"] ?? "Roof membrane", (string?)m["unit"] ?? "roll",
            I(m["width"], 1500), I(m["lap"], 100), Json.Number(m["roll"]) ?? 75, Json.Number(m["reserve"]) ?? 1.08,
            (string?)tp["code"] ?? "membrane-tape", (string?)tp["name"] ?? "Membrane tape",
            (string?)tp["unit"] ?? "roll", Json.Number(tp["roll"]) ?? 25,
            sc, I(o["counterBattenFixing"], 600), Json.Number(o["fixingReserve"]) ?? 1.10,
            list);
    }
}
