/*
 * Builds a PanelProfile from a JSON object and writes a summary of one back out. Read fills each
 * absent field with a default and turns every number through I, then builds the nested accessory,
 * support and fixing lists with their own readers. The panel lengths come from one of two sources.
 * An "order" object makes them a stepped range through OrderLengths; otherwise they are an
 * explicit "lengths" list. ToJson writes a subset of the profile, with lengths written only for
 * profiles not sold on order.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.RoofPanels;

using AccessoryLaps = IReadOnlyDictionary<string, int>;
using Colors = IReadOnlyList<PanelColor>;
using KeyedLengths = IReadOnlyList<int>;
using Lengths = IReadOnlyList<int>;

public sealed partial record PanelProfile
{
    /// <summary>
    /// Rounds whatever Zensaren.Model.Json.Number yields, using Math.Round's default to-even rule,
    /// so 2.5 becomes 2. A null result returns the fallback.
    /// </summary>
    private static int I(JsonNode? n, int fallback = 0)
        => Zensaren.Model.Json.Number(n) is { } v ? (int)Math.Round(v) : fallback;

    /// <summary>
    /// The sorted set keeps the result ascending and free of duplicates, and always holds min and
    /// max. For example, min 1000, start 1500, step 500 and max 3000 give 1000, 1500, 2000, 2500,
    /// 3000. A step of zero or less yields only min and max, and steps below min are skipped.
    /// </summary>
    public static List<int> OrderLengths(int min, int start, int step, int max)
    {
        var lengths = new SortedSet<int> { min, max };
        if (step > 0)
            for (var n = start; n < max; n += step)
                if (n >= min) lengths.Add(n);
        return [.. lengths];
    }

    public static PanelProfile Read(JsonObject o)
    {
        // Being on order is decided only by an "order" object being present. Its contents play no
        // part.
        var onOrder = o["order"] is JsonObject;
        // Explicit lengths drop zero and negative values and duplicates, then sort. A missing
        // array gives an empty list, which Problem rejects.
        List<int> lengths;
        // The start defaults to min, so a missing start steps upward from the shortest length.
        if (o["order"] is JsonObject order)
            lengths = OrderLengths(I(order["min"]), I(order["start"], I(order["min"])), I(order["step"]), I(order["max"]));
        else
            lengths = [.. (o["lengths"] as JsonArray ?? []).Select(n => I(n)).Where(n => n > 0).Distinct().Order()];
        var laps = new Dictionary<string, int>();
        // Lap values that are not numbers become 0 rather than being skipped.
        if (o["accessoryLaps"] is JsonObject al)
            foreach (var (k, v) in al) laps[k] = I(v);
        // The id defaults to empty, and the name falls back to it.
        var id = (string?)o["id"] ?? "";
        // Arguments are positional and must follow the record's parameter order. The hip-valley
        // pitch falls back to minPitch, then to 8. Max lengths are rounded but not filtered or
        // sorted, unlike lengths.
        var a = new PanelProfile(
            id,
            (string?)o["name"] ?? id,
            (string?)o["maker"] ?? "",
            (string?)o["kind"] ?? "tile",
            I(o["grossWidth"]),
            I(o["usefulWidth"]),
            I(o["slopeLap"]),
            I(o["module"], 1),
            (string?)o["joints"] ?? "module",
            I(o["stagger"]),
            I(o["endFold"]),
            lengths,
            onOrder,
            [.. (o["maxLengths"] as JsonArray ?? []).Select(n => I(n))],
            [.. (o["colors"] as JsonArray ?? []).OfType<JsonObject>().Select(c =>
            {
                var rgb = (string?)c["rgb"];
                // The colour is kept only when it is seven characters long and starts with '#'.
                // Otherwise it is null.
                return new PanelColor((string?)c["code"] ?? "", (string?)c["name"] ?? "", rgb is { Length: 7 } && rgb[0] == '#' ? rgb : null);
            })],
            Zensaren.Model.Json.Number(o["minPitch"]) ?? 8,
            Zensaren.Model.Json.Number(o["minPitchHipValley"]) ?? (Zensaren.Model.Json.Number(o["minPitch"]) ?? 8),
            (bool?)o["reuseOffcuts"] ?? false,
            I(o["valleyGap"], 65),
            I(o["waves"]),
            Zensaren.Model.Json.Number(o["waveHeight"]) ?? 20.0,
            I(o["accessoryLength"], 2000),
            laps,
            (string?)o["notes"] ?? "",
            (string?)o["source"] ?? "")
        {
            // Array entries that are not objects are skipped. Ridges drops null entries. An empty
            // or missing article falls back to the default pattern.
            Accessories = [.. (o["accessories"] as JsonArray ?? []).OfType<JsonObject>().Select(ReadAccessory)],
            Support = [.. (o["support"] as JsonArray ?? []).OfType<JsonObject>().Select(ReadSupport)],
            Fixings = [.. (o["fixings"] as JsonArray ?? []).OfType<JsonObject>().Select(ReadFixing)],
            Ridges = [.. (o["ridges"] as JsonArray ?? []).Select(n => (string?)n).OfType<string>()],
            Article = (string?)o["article"] is { Length: > 0 } art ? art : "{id}/{color}",
            FlatSheet = FlatSheet.Read(o["flatSheet"]),
        };
        return a;
    }

    /// <summary>
    /// With array-form edges, each listed edge weighs 1, and a repeated edge collapses to one key.
    /// With object-form edges, each edge takes its number, or 1 when the value is not numeric.
    /// </summary>
    private static AccessoryItem ReadAccessory(JsonObject a)
    {
        var edges = new Dictionary<string, double>();
        if (a["edges"] is JsonArray arr)
            foreach (var e in arr.Select(n => (string?)n).OfType<string>())
                edges[e] = 1;
        else if (a["edges"] is JsonObject obj)
            foreach (var (e, n) in obj)
                edges[e] = Zensaren.Model.Json.Number(n) ?? 1;
        // The lap is truncated rather than rounded, so 99.7 becomes 99, and it stays null when
        // absent. The name falls back to the code.
        return new AccessoryItem(
            (string?)a["code"] ?? "",
            (string?)a["name"] ?? (string?)a["code"] ?? "",
            (string?)a["unit"] is { } u ? u : "piece",
            (string?)a["rule"] is { } r ? r : "edges",
            edges,
            I(a["length"], 2000),
            Zensaren.Model.Json.Number(a["lap"]) is { } lap ? (int)lap : null,
            Zensaren.Model.Json.Number(a["factor"]) ?? 1,
            (string?)a["of"],
            (string?)a["option"],
            (bool?)a["jointBars"] ?? false,
            Zensaren.Model.Json.Number(a["joints"]) ?? 0,
            Zensaren.Model.Json.Number(a["snow"]) ?? 0,
            (string?)a["note"] ?? "")
        {
            // An empty madeFrom is treated as absent.
            MadeFrom = (string?)a["madeFrom"] is { Length: > 0 } made ? made : null,
        };
    }

    /// <summary>
    /// The second row and steep spacing are truncated and null when absent. Spacing defaults to
    /// 350, bar to 3000, steepFrom to 90 and reserve to 1.05.
    /// </summary>
    private static SupportScheme ReadSupport(JsonObject a)
    {
        // The name and code both fall back to this id.
        var id = (string?)a["id"] ?? "battens";
        return new SupportScheme(
            id,
            (string?)a["name"] ?? id,
            (string?)a["kind"] ?? "battens",
            (string?)a["code"] ?? id,
            (string?)a["section"] ?? "",
            I(a["first"]),
            Zensaren.Model.Json.Number(a["second"]) is { } s ? (int)s : null,
            I(a["spacing"], 350),
            Zensaren.Model.Json.Number(a["steepSpacing"]) is { } st ? (int)st : null,
            Zensaren.Model.Json.Number(a["steepFrom"]) ?? 90.0,
            I(a["bar"], 3000),
            Zensaren.Model.Json.Number(a["reserve"]) ?? 1.05,
            (string?)a["note"] ?? "");
    }

    private static FixingItem ReadFixing(JsonObject a)
    {
        // The name falls back to the code. Pack and roundTo default to 1, edge spacing to 250 and
        // reserve to 1.1.
        var code = (string?)a["code"] ?? "";
        return new FixingItem(
            code,
            (string?)a["name"] ?? code,
            (string?)a["unit"] ?? "piece",
            (string?)a["rule"] ?? "",
            I(a["pack"], 1),
            I(a["roundTo"], 1),
            Zensaren.Model.Json.Number(a["perM2"]) ?? 0,
            I(a["edgeSpacing"], 250),
            Zensaren.Model.Json.Number(a["reserve"]) ?? 1.1,
            (string?)a["note"] ?? "");
    }

    /// <summary>
    /// Lengths must be non-empty, because its first and last entries are read directly. Support and
    /// accessory entries keep only the listed fields, and fixings are not written.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["id"] = Id,
            ["name"] = Name,
            ["maker"] = Maker,
            ["kind"] = Kind,
            ["grossWidth"] = GrossWidth,
            ["usefulWidth"] = UsefulWidth,
            ["slopeLap"] = SlopeLap,
            ["module"] = Module,
            ["joints"] = Joints,
            ["stagger"] = Stagger,
            ["endFold"] = EndFold,
            ["onOrder"] = OnOrder,
            ["minLength"] = Lengths[0],
            ["maxLength"] = Lengths[^1],
            ["lengths"] = OnOrder ? null : new JsonArray([.. Lengths.Select(n => (JsonNode)n)]),
            ["maxLengths"] = new JsonArray([.. MaxLengths.Select(n => (JsonNode)n)]),
            ["colors"] = new JsonArray([.. Colors.Select(c => (JsonNode)new JsonObject
            {
                // A null Rgb is written as a JSON null.
                ["code"] = c.Code,
                ["name"] = c.Name,
                ["rgb"] = c.Rgb,
            })]),
            ["minPitch"] = MinPitch,
            ["minPitchHipValley"] = MinPitchHipValley,
            ["reuseOffcuts"] = ReuseOffcuts,
            ["valleyGap"] = ValleyGap,
            ["waves"] = Waves,
            ["waveHeight"] = WaveHeight,
            ["notes"] = Notes,
            ["source"] = Source,
            ["ridges"] = new JsonArray([.. Ridges.Select(r => (JsonNode)r)]),
            ["support"] = new JsonArray([.. Support.Select(s => (JsonNode)new JsonObject
            {
                ["id"] = s.Id,
                ["name"] = s.Name,
                ["kind"] = s.Kind,
                ["section"] = s.Section,
            })]),
            ["accessories"] = new JsonArray([.. Accessories.Select(a => (JsonNode)new JsonObject
            {
                ["code"] = a.Code,
                ["name"] = a.Name,
                ["unit"] = a.Unit,
                ["option"] = a.Option,
                ["madeFrom"] = a.MadeFrom,
            })]),
            ["article"] = Article,
        };
        return o;
    }
}
