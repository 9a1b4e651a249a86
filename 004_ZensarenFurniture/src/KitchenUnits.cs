/*
 * Defines every kind of unit that a kitchen's base line and wall line can hold: its width bounds,
 * any fixed sizes, its typed fields and its defaults. Normalise checks a JSON list of units
 * against these kinds and builds a new list that keeps only type, width and known fields. Catalog
 * turns the same table into JSON for the drawing side, and Typical supplies a starter base line.
 * RequiredLength adds up base-line widths, then adds room for corners and a tall end, to size a
 * new worktop.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Mesh;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Furniture;

/// <summary>The units a kitchen's base line and wall line are made of.</summary>
public static class KitchenUnits
{
    /// <summary>The base line is <c>units</c>.</summary>
    public const string BaseKey = "units";
    /// <summary>The wall line is <c>upper</c>.</summary>
    public const string UpperKey = "upper";

    /// <summary>The cabinet widths offered, in metres.</summary>
    public static readonly double[] Steps = [0.15, 0.20, 0.30, 0.40, 0.45, 0.50, 0.60, 0.80];
    /// <summary>
    /// Each factory fixes the kind string ("length", "number", "choice" or "bool"), and Normalise
    /// switches on that string to parse and round the value; the optional when pair is carried
    /// unchanged into Catalog as a key and its values.
    /// </summary>
    private static UnitField L(string k, string l, double min, double max, (string Key, string[] Values)? when = null) => new(k, l, "length", min, max, null, when);
    private static UnitField N(string k, string l, double min, double max, (string Key, string[] Values)? when = null) => new(k, l, "number", min, max, null, when);
    private static UnitField C(string k, string l, string[] c, (string Key, string[] Values)? when = null) => new(k, l, "choice", null, null, c, when);
    private static UnitField B(string k, string l, (string Key, string[] Values)? when = null) => new(k, l, "bool", null, null, null, when);
    /// <summary>
    /// Builds a JsonObject from name and value pairs, relying on JsonNode's implicit conversions,
    /// so ("width", 0.6) or ("oven", true) can be written directly.
    /// </summary>
    private static JsonObject D(params (string Name, JsonNode V)[] v)
    {
        var o = new JsonObject();
        // Assigning through the indexer means a repeated name keeps its last value rather than
        // throwing.
        foreach (var (k, x) in v) { o[k] = x; }
        return o;
    }
    /// <summary>
    /// A number field, so Normalise rounds a door count to a whole number after the 1 to 2 range
    /// check.
    /// </summary>
    private static UnitField Doors((string Key, string[] Values)? when = null) => N("doors", "Doors", 1, 2, when);
    private static readonly string[] Hands = ["left", "right"];
    private static UnitField Hand((string Key, string[] Values)? when = null) => C("hand", "Hinged on the", Hands, when);

    /// <summary>The kinds on a line: upper cabinets are only the wall, the hood and the gap above the worktop.</summary>
    public static readonly IReadOnlyList<UnitType> Types =
    [
        // ── the base line ──────────────────────────────────────
        new("base", "Base unit", "base", 0.1, 0.8, null, [
            C("front", "Front", ["drawerDoor", "doors", "drawers", "pan", "open"]),
            Doors(("front", ["doors"])),
            Hand(("front", ["doors"])),
            N("drawers", "Drawers", 1, 4, ("front", ["drawers"])),
        ], D(("width", 0.6), ("front", "drawerDoor"))),
        new("sink", "Sink unit", "base", 0.1, 0.8, null, [
            C("sink", "Sink", ["single", "one-half", "double", "corner"]),
            C("tap", "Tap", ["standard", "pull-out", "none"]),
            Doors(), Hand()
        ], D(("width", 0.6), ("sink", "single"), ("tap", "standard"))),
        new("hob", "Hob over an oven", "base", 0.6, 0.9, [0.6, 0.8, 0.9], [
            C("fuel", "Hob", ["induction", "gas"]), B("oven", "Oven under it")
        ], D(("width", 0.6), ("fuel", "induction"), ("oven", true))),
        new("cooker", "Freestanding cooker", "base", 0.5, 0.9, [0.5, 0.6, 0.9], [
            C("fuel", "Hob", ["induction", "gas"])
        ], D(("width", 0.6), ("fuel", "induction"))),
        new("dishwasher", "Dishwasher", "base", 0.45, 0.6, [0.45, 0.6], [], D(("width", 0.6))),
        new("fridge", "Fridge", "base", 0.45, 0.95, [0.5, 0.6, 0.7, 0.9], [
            C("fridge", "Fridge", ["under-counter", "tall", "freestanding"]), Hand(),
            L("height", "Height", 0.8, 2.7, ("fridge", ["tall", "freestanding"]))
        ], D(("width", 0.6), ("fridge", "under-counter")), true),
        new("oven", "Oven tall unit", "base", 0.45, 0.8, null, [
            L("height", "Height", 1.4, 2.7)
        ], D(("width", 0.6)), true),
        new("tall", "Tall unit", "base", 0.1, 0.8, null, [
            C("front", "Front", ["doors", "open"]),
            Doors(("front", ["doors"])),
            Hand(("front", ["doors"])),
            L("height", "Height", 1.4, 2.7)
        ], D(("width", 0.6), ("front", "doors")), true),
        new("filler", "Filler", "base", 0.01, 0.3, null, [], D(("width", 0.05))),
        new("gap", "Gap", "base", 0.01, 2.4, null, [], D(("width", 0.6))),
        // ── the wall line ──────────────────────────────────────
        new("wall", "Wall unit", "upper", 0.1, 0.8, null, [
            C("front", "Front", ["doors", "glass", "open"]),
            Doors(("front", ["doors", "glass"])),
            Hand(("front", ["doors", "glass"])),
            L("height", "Height", 0.2, 1.4),
            L("from", "From the floor", 0.9, 2.4)
        ], D(("width", 0.6), ("front", "doors"))),
        new("hood", "Hood", "upper", 0.5, 1.2, [0.6, 0.9], [
            C("hood", "Hood", ["chimney", "integrated"]), L("from", "From the floor", 0.9, 2.4)
        ], D(("width", 0.6), ("hood", "chimney"))),
        new("space", "Gap", "upper", 0.01, 2.4, null, [], D(("width", 0.6)))
    ];

    /// <summary>One kind on a line.</summary>
    public static UnitType? Find(string key, bool upper) => Types.FirstOrDefault(t => t.Key == key && (t.Line == UpperKey) == upper);

    /// <summary>True when a kitchen has either line of cabinets.</summary>
    public static bool Has(Spec s) => (s.List(BaseKey)?.Count ?? 0) > 0 || (s.List(UpperKey)?.Count ?? 0) > 0;

    /// <summary>A typical base line: a 600-mm single sink unit, a 600-mm dishwasher, a 600-mm unit with three
    /// drawers, and a 600-mm induction hob over an oven.</summary>
    public static JsonArray Typical() =>
    [
        D(("type", "sink"), ("width", 0.6), ("sink", "single"), ("tap", "standard")),
        D(("type", "dishwasher"), ("width", 0.6)),
        D(("type", "base"), ("width", 0.6), ("front", "drawers"), ("drawers", 3)),
        D(("type", "hob"), ("width", 0.6), ("fuel", "induction"), ("oven", true))
    ];

    /// <summary>A width, for error messages.</summary>
    private static string Mm(double v) => Numbers.Mm(v);
    /// <summary>Units validated to the kitchen's shape.</summary>
    public static JsonArray Normalise(JsonNode? given, bool upper)
    {
        // The result is a new array, so unknown keys never reach it: each unit is rebuilt from its
        // type, its width and the fields its kind declares.
        var r = new JsonArray();
        // A missing line counts as an empty line, so a kitchen may have no wall units at all.
        if (given is null) { return r; }
        if (given is not JsonArray units) { throw new CommandException("A kitchen's units are a list."); }
        foreach (var u in units)
        {
            if (u is not JsonObject o) { throw new CommandException("A kitchen unit is an object with its type and width."); }
            // A missing type becomes "", which matches no key, so it fails like an unknown type;
            // the message lists only the keys of the line asked for, e.g. base, sink, hob, cooker,
            // dishwasher, fridge, oven, tall, filler, gap for the base line.
            var t = Find((string?)o["type"] ?? "", upper) ?? throw new CommandException(
                $"A {(upper ? "wall line's" : "base line's")} unit is one of " +
                string.Join(", ", Types.Where(x => x.Line == UpperKey == upper).Select(x => x.Key)) + ".");
            // Without a usable width, the kind's default width is used; every kind's defaults
            // carry one.
            var width = Json.Number(o["width"]) ?? Json.Number(t.Defaults["width"])!.Value;
            // The or-pattern binds to t.Key, so only dishwashers, hobs and cookers must match a
            // listed size exactly. Fridges and hoods also list sizes but fall to the range check,
            // so a 0.75 m fridge passes. A 0.7 m hob fails and the message lists 600, 800 or 900
            // mm.
            if (t.Sizes is not null && t.Key is "dishwasher" or "hob" or "cooker")
            {
                // The 1e-6 tolerance lets values such as 0.6000000001 from arithmetic still match
                // a listed size.
                if (!t.Sizes.Any(x => Math.Abs(x - width) < 1e-6))
                { throw new CommandException($"A {t.Label.ToLowerInvariant()} is {string.Join(", ", t.Sizes[..^1].Select(Mm))} or {Mm(t.Sizes[^1])} mm wide."); }
            }
            else if (width < t.Min - 1e-9 || width > t.Max + 1e-9)
            { throw new CommandException(t.Key is "base" or "sink" or "tall" or "wall" ? "A cabinet is 100 to 800 mm wide." : $"A {t.Label.ToLowerInvariant()} is {Mm(t.Min)} to {Mm(t.Max)} mm wide."); }
            // Width is stored to four decimals, so 0.600049 becomes 0.6; the checks above used the
            // unrounded value.
            var u2 = new JsonObject { ["type"] = t.Key, ["width"] = Math.Round(width, 4) };
            foreach (var (key, given2) in o)
            {
                // Type and width are already handled; a field given as null is dropped rather than
                // rejected.
                if (key is "type" or "width" || given2 is null) { continue; }
                // Any key the kind does not declare is an error, whatever the unit's other choices
                // are.
                var f = t.Fields.FirstOrDefault(x => x.Key == key) ?? throw new CommandException($"A {t.Label.ToLowerInvariant()} has no „{key}”.");
                switch (f.Kind)
                {
                    case "length" or "number":
                        {
                            var v = Json.Number(given2) ?? throw new CommandException(f.Label + " is a number.");
                            // && binds tighter than ||, so each bound is tested only when it is
                            // set; both ends are inclusive within 1e-9.
                            if (f.Min is not null && v < f.Min - 1e-9 || f.Max is not null && v > f.Max + 1e-9)
                            { throw new CommandException(f.Kind == "length" ? $"{t.Label}: {f.Label.ToLowerInvariant()} is between {Mm(f.Min.GetValueOrDefault())} and {Mm(f.Max.GetValueOrDefault())} mm." : $"{t.Label}: {f.Label.ToLowerInvariant()} is between {f.Min} and {f.Max}."); }
                            // The range check happens before rounding. A door count of 2.4 passes
                            // and becomes 2, and Math.Round rounds halves to even, so 2.5 also
                            // becomes 2. Lengths keep four decimals.
                            u2[key] = f.Kind == "number" ? Math.Round(v) : Math.Round(v, 4); break;
                        }
                    case "choice":
                        {
                            string? s = (string?)given2;
                            // Choices is set for every choice field, and the match is exact and
                            // case-sensitive, so "Gas" is refused while "gas" is accepted.
                            if (s is null || !f.Choices!.Contains(s)) { throw new CommandException($"{t.Label}, {f.Label.ToLowerInvariant()}: one of {string.Join(", ", f.Choices!)}."); }
                            u2[key] = s; break;
                        }
                    case "bool":
                        // Only a JSON true or false is accepted; objects, arrays and other values
                        // throw.
                        u2[key] = given2 as JsonValue is { } bv && bv.TryGetValue<bool>(out var b) ? b : throw new CommandException(f.Label + " is on or off."); break;
                }
            }
            // A sink is a kind with choices, but its width must carry its bowls, so this is checked after them.
            if (t.Key == "sink")
            {
                // This reads the sink choice already validated into u2, so its value is known to
                // be valid; without one, a single sink is assumed.
                var nd = (string?)u2["sink"] ?? "single";
                // One-and-a-half bowls need 0.6 m, a double 0.8 m, and single and corner sinks 0.4
                // m. For example, a double sink in a 0.6 m unit throws a message saying it needs
                // at least 800 mm.
                var need = nd == "one-half" ? 0.6 : nd == "double" ? 0.8 : 0.4;
                if (width < need - 1e-9) { throw new CommandException($"A {Label(nd).ToLowerInvariant()} needs a unit of at least {Mm(need)} mm."); }
            }
            // Units keep their input order, which is the order along the line.
            r.Add(u2);
        }
        return r;
    }

    /// <summary>The kitchen's kinds and their choices, for whoever draws it: each with its width, its sizes, the
    /// options each of its fields offers, and the texts, so the labels are not fixed in the face.</summary>
    public static JsonObject Catalog() => new()
    {
        ["steps"] = new JsonArray([.. Steps.Select(x => (JsonNode)x)]),
        ["typical"] = Typical(),
        ["types"] = new JsonArray([.. Types.Select(t => (JsonNode)new JsonObject
        {
            // Defaults are deep-cloned because a JsonNode can have only one parent, and the shared
            // objects in Types must stay attached there.
            ["key"] = t.Key, ["label"] = t.Label, ["line"] = t.Line,
            ["min"] = t.Min, ["max"] = t.Max, ["tall"] = t.Tall,
            ["sizes"] = t.Sizes is null ? null : new JsonArray([.. t.Sizes.Select(x => (JsonNode)x)]),
            ["defaults"] = t.Defaults.DeepClone(),
            ["fields"] = new JsonArray([.. t.Fields.Select(f => (JsonNode)new JsonObject
            {
                // A field's when pair becomes an object with key and values, or null when the
                // field has none.
                ["key"] = f.Key, ["label"] = f.Label, ["kind"] = f.Kind,
                ["min"] = f.Min, ["max"] = f.Max,
                ["choices"] = f.Choices is null ? null : new JsonArray([.. f.Choices.Select(x => (JsonNode)x)]),
                ["when"] = f.When is (var k, var v) ? new JsonObject { ["key"] = k, ["values"] = new JsonArray([.. v.Select(x => (JsonNode)x)]) } : null
            })])
        })])
    };
    /// <summary>A choice, as the options say it.</summary>
    public static string Label(string key) => key switch
    {
        "drawerDoor" => "Drawer over a door",
        "doors" => "Doors",
        "drawers" => "Drawers",
        "pan" => "Pan drawers",
        "open" => "Open shelves",
        "glass" => "Glazed doors",
        "single" => "Single sink",
        "one-half" => "1½ bowl sink",
        "double" => "Double sink",
        "corner" => "Corner sink",
        "standard" => "standard tap",
        "pull-out" => "pull-out tap",
        "none" => "no tap",
        "induction" => "Induction",
        "gas" => "Gas",
        "under-counter" => "Under-counter",
        "tall" => "Tall integrated",
        "freestanding" => "Freestanding",
        "chimney" => "Chimney hood",
        "integrated" => "Integrated hood",
        _ => key,
    };

    /// <summary>How long the base line needs, so a new kitchen's worktop is long enough to hold it.</summary>
    public static double RequiredLength(Spec s)
    {
        // Only object entries count, and a unit without a usable width counts as 0.6 m, so the
        // four-unit typical line sums to 2.4.
        var sum = (s.List("units") ?? []).OfType<JsonObject>().Sum(u => Json.Number(u["width"]) ?? 0.6);
        var layout = KitchenLayouts.Of(s);
        // Each corner adds a worktop's depth, and a tall run at a free end of the line adds 0.6 m.
        var handTall = s.Str("tall", "none");
        // For a handed kitchen the tall side is mirrored, so "left" is treated as "right" and the
        // other way round.
        if (KitchenLayouts.Handed(s)) { handTall = handTall is "left" ? "right" : handTall is "right" ? "left" : handTall; }
        // L-shaped and peninsula layouts add s.D, plus 0.6 only for a tall run on the right side
        // after mirroring. U-shaped layouts add 2 * s.D and ignore the tall run. Other layouts add
        // 0.6 for a tall run on either side. For example, the typical 2.4 with a left tall run in
        // a straight layout gives 3.0.
        var extra = layout switch
        {
            "l-shaped" or "peninsula" => s.D + (handTall == "right" ? 0.6 : 0),
            "u-shaped" => 2 * s.D,
            _ => handTall is "left" or "right" ? 0.6 : 0
        };
        // The floor of 0.6 means an empty base line still asks for 0.6 m; the result is kept to
        // four decimals.
        return Math.Round(Math.Max(0.6, sum + extra), 4);
    }
}
