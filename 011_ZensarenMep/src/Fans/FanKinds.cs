/*
 * Holds the fixed catalogue of fan kinds and the parameter table, and builds and edits a fan's
 * spec as a JSON object. NewSpec seeds a spec from a kind's defaults and hands the user's choices
 * to Merge. Merge checks each value against the parameter table and the kind's mountings before
 * storing it, and throws a CommandException at the first bad value. Catalog and ParamsCatalog turn
 * both tables into JSON arrays.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Mep.Fans;

/// <summary>A catalogue of exhaust fans and extractor terminals, and the parameters each one takes.</summary>
public static class FanKinds
{
    /// <summary>
    /// Duct sizes are millimetre strings: Merge compares choices as text, and FanSpec parses them
    /// and divides by 1000 to get metres.
    /// </summary>
    public static readonly string[] Diameters = ["100", "125", "150", "200"];
    public static readonly string[] Mountings = ["wall", "ceiling", "window", "inline"];
    public static readonly string[] Controls = ["switch", "humidity", "timer", "humidityTimer", "motion"];
    public static readonly string[] Patterns = ["louvres", "slots", "rings", "plain"];
    public static readonly string[] Finishes = ["white", "silver", "black", "stainless", "chrome"];

    /// <summary>The material for each finish, by name and colour.</summary>
    public static readonly IReadOnlyDictionary<string, (string Name, string Color)> FinishMaterials =
        new Dictionary<string, (string, string)>
        {
            // The keys match the Finishes list; FanSpec falls back to the white entry for a finish
            // not found here.
            ["white"] = ("Plastic white (fan)", "#f1f1ee"),
            ["silver"] = ("Aluminium silver (fan)", "#c3c8cd"),
            ["black"] = ("Plastic black (fan)", "#2a2a2a"),
            ["stainless"] = ("Stainless steel brushed", "#b5babe"),
            ["chrome"] = ("Chrome", "#dde1e4"),
        };

    /// <summary>The fan head, the light diffuser and the wall panel are no finish; one each.</summary>
    public static readonly (string Name, string Color) Housing = ("Plastic grey (fan housing)", "#8f969d");
    public static readonly (string Name, string Color) Light = ("Opal diffuser", "#fbf7e4");
    public static readonly (string Name, string Color) Panel = ("Black glass", "#202326");

    /// <summary>
    /// The first mounting a kind lists is the one NewSpec writes. A kind's defaults hold only the
    /// parameters it takes, and Merge relies on this: a key missing from Defaults is removed from
    /// the spec.
    /// </summary>
    public static readonly IReadOnlyList<FanKind> All =
    [
        new("wallAxial", "Wall fan (axial)", "PROPELLORAXIAL", ["wall", "window"], D(
            ("diameter", (JsonNode)"100"), ("grille", "round"), ("faceSize", 0.165),
            ("pattern", "rings"), ("finish", "white"), ("airflow", 95d), ("power", 14d),
            ("control", "switch"), ("backdraft", true))),

        new("ceilingDuct", "Ceiling fan with duct", "CENTRIFUGALRADIAL", ["ceiling"], D(
            ("diameter", "100"), ("grille", "square"), ("faceSize", 0.25),
            ("pattern", "slots"), ("finish", "white"), ("airflow", 110d), ("power", 18d),
            ("control", "switch"), ("backdraft", true))),

        new("inline", "Inline duct fan", "TUBEAXIAL", ["inline"], D(
            ("diameter", "125"), ("grille", "round"), ("faceSize", 0.2),
            ("pattern", "plain"), ("finish", "white"), ("airflow", 280d), ("power", 25d),
            ("control", "switch"), ("backdraft", true), ("bodyLength", 0.3))),

        new("window", "Window fan", "PROPELLORAXIAL", ["window", "wall"], D(
            ("diameter", "150"), ("grille", "square"), ("faceSize", 0.24),
            ("pattern", "louvres"), ("finish", "white"), ("airflow", 240d), ("power", 30d),
            ("control", "switch"), ("backdraft", true))),

        new("ceilingLight", "Ceiling fan with light", "CENTRIFUGALRADIAL", ["ceiling"], D(
            ("diameter", "100"), ("grille", "round"), ("faceSize", 0.30),
            ("pattern", "plain"), ("finish", "white"), ("airflow", 90d), ("power", 15d),
            ("control", "switch"), ("backdraft", true), ("light", true))),

        new("louvrePanel", "Fan with louvre panel", "PROPELLORAXIAL", ["wall"], D(
            ("diameter", "100"), ("grille", "round"), ("faceSize", 0.20),
            ("pattern", "rings"), ("finish", "white"), ("airflow", 105d), ("power", 16d),
            ("control", "switch"), ("backdraft", true), ("panelWidth", 0.6), ("panelHeight", 0.42))),
    ];

    /// <summary>Every parameter the dialog offers, with the kinds it shows it for.</summary>
    public static readonly IReadOnlyList<FanParam> Params =
    [
        new("mounting", "Mounting", "choice", null, null, Mountings),
        new("diameter", "Duct size (mm)", "choice", null, null, Diameters),
        new("grille", "Grille shape", "choice", null, null, ["round", "square"]),
        new("faceSize", "Grille size", "length", 0.10, 0.60, null),
        new("pattern", "Grille pattern", "choice", null, null, Patterns),
        new("finish", "Finish", "choice", null, null, Finishes),
        new("airflow", "Airflow (m³/h)", "number", 10, 3000, null),
        new("power", "Power (W)", "number", 1, 1000, null),
        new("control", "Control", "choice", null, null, Controls),
        new("backdraft", "Backdraft shutter", "bool", null, null, null),
        new("light", "Light", "bool", null, null, null, If("kind", "ceilingLight")),
        new("bodyLength", "Body length", "length", 0.15, 0.8, null, If("kind", "inline")),
        new("panelWidth", "Panel width", "length", 0.3, 1.2, null, If("kind", "louvrePanel")),
        new("panelHeight", "Panel height", "length", 0.2, 0.9, null, If("kind", "louvrePanel")),
    ];

    /// <summary>
    /// Builds a JSON object from key and value pairs; a later pair with the same key replaces an
    /// earlier one.
    /// </summary>
    static JsonObject D(params (string Key, JsonNode? Value)[] v)
    {
        var o = new JsonObject();
        foreach (var (k, n) in v) o[k] = n;
        return o;
    }

    /// <summary>A condition: the key has one of the given values.</summary>
    static Dictionary<string, string[]> If(string key, params string[] values) => new() { [key] = values };

    /// <summary>
    /// Gives null when no kind has the key, and FanSpec then falls back to the first kind.
    /// </summary>
    public static FanKind Find(string? key) => All.FirstOrDefault(k => k.Key == key);

    /// <summary>The parameters a fan takes, seeded from its kind. <paramref name="given"/> holds only what the user chose.</summary>
    public static JsonObject NewSpec(FanKind kind, JsonObject? given)
    {
        // Mounting is not among any kind's defaults, so it is seeded here from the kind's first
        // allowed mounting, for example "ceiling" for ceilingDuct.
        var spec = new JsonObject { ["kind"] = kind.Key, ["mounting"] = kind.Mountings[0] };
        // Each default is deep-cloned because a JsonNode can belong to only one parent, and so
        // that edits to a spec never reach the shared catalogue.
        foreach (var (key, value) in kind.Defaults) spec[key] = value?.DeepClone();
        if (given is not null) Merge(spec, given, kind);
        return spec;
    }

    /// <summary>Copies the given parameters over the fan's own, keeping what each one is limited to. A null is a request to remove the parameter — the key goes back to its kind's own value, which is a null for one it does not take.</summary>
    public static void Merge(JsonObject spec, JsonObject given, FanKind kind)
    {
        foreach (var (key, value) in given)
        {
            if (key == "kind") continue;
            // Articles are copied as given, without a check against the parameter table.
            if (key == "articles") { spec[key] = value?.DeepClone(); continue; }
            // Any other key must be a known parameter. An unknown key stops the merge with an
            // error, and keys handled before it stay applied to the spec.
            var param = Params.FirstOrDefault(x => x.Key == key)
                ?? throw new CommandException($"An exhaust fan has no „{key}”.");
            if (value is null)
            {
                // The indexer gives null for a key the kind's defaults lack. So a null "light" on
                // a wallAxial, or a null "mounting" on any kind, removes the key, and FanSpec then
                // reads the first allowed mounting.
                var d = kind.Defaults[key];
                if (d is not null) spec[key] = d.DeepClone(); else spec.Remove(key);
                continue;
            }
            switch (param.Kind)
            {
                case "length" or "number":
                    if (Model.Json.Number(value) is not double n)
                        throw new CommandException($"{param.Label} is a number.");
                    // The bounds allow 1e-9 of rounding slack, so for faceSize 0.6 passes and 0.61
                    // throws. A null Min or Max leaves that side unbounded, because a comparison
                    // with null is false.
                    if (n < param.Min - 1e-9 || n > param.Max + 1e-9)
                        throw new CommandException($"{param.Label} is between {param.Min?.ToString(CultureInfo.InvariantCulture)} and {param.Max?.ToString(CultureInfo.InvariantCulture)}.");
                    spec[key] = n;
                    break;
                case "bool":
                    // Only a JSON true or false passes; text such as "true" or a number is
                    // rejected.
                    if (value is not JsonValue jb || !jb.TryGetValue<bool>(out var b))
                        throw new CommandException($"{param.Label} is on or off.");
                    spec[key] = b;
                    break;
                default:
                    // A non-string value is written as JSON and stripped of quotes, so a diameter
                    // given as the number 125 becomes "125" and matches the Diameters list.
                    var text = value is JsonValue js && js.TryGetValue<string>(out var s) ? s : value.ToJsonString().Trim('"');
                    if (!param.Choices.Contains(text))
                        throw new CommandException($"{param.Label} is one of {string.Join(", ", param.Choices)}.");
                    // A mounting must also be one the kind allows: "wall" is a valid choice in
                    // general but is rejected for ceilingDuct, whose only mounting is ceiling.
                    if (key == "mounting" && !kind.Mountings.Contains(text))
                        throw new CommandException($"A {kind.Label.ToLowerInvariant()} is mounted {string.Join(" or ", kind.Mountings)}.");
                    spec[key] = text;
                    break;
            }
        }
    }

    /// <summary>The catalogue the commands and the dialog show.</summary>
    public static JsonArray Catalog() => [.. All.Select(k => (JsonNode?)k.ToJson())];
    public static JsonArray ParamsCatalog() => [.. Params.Select(p => (JsonNode?)p.ToJson())];
}
