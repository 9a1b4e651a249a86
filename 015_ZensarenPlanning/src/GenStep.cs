using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Phases;
using System.Text.Json.Nodes;

namespace Zensaren.Planning;

/// <summary>
/// One step of a standard schedule: the IFC element classes it covers, the
/// part it belongs to, how it splits, how long it takes and how it links to
/// the step before it.
/// </summary>
public sealed record GenStep(string Key, string Name,
    IReadOnlyList<string> Classes, string? Part, string Split, int Days,
    string? Norm, int Crew, bool Wet = false, string Link = "FS", int Lag = 0,
    bool On = true, string? Kind = null, bool Cycle = false,
    IReadOnlyList<FieldCondition>? FieldConditions = null,
    IReadOnlyList<string>? SplitFields = null,
    string? QuantityField = null, string? DurationField = null)
{
    /// <summary>Allowed values for a step's split.</summary>
    public static readonly string[] Splits = ["once", "storey"];

    /// <summary>The demolition step's stamped kind (it creates no elements).</summary>
    public const string Demolition = "demolition";

    /// <summary>The most fields a step splits by.</summary>
    public const int MaxSplitFields = 4;

    /// <summary>The MEP classes an older plan listed one by one.</summary>
    static readonly HashSet<string> LegacyMep =
    [
        "IfcPipeSegment", "IfcPipeFitting", "IfcDuctSegment", "IfcDuctFitting",
        "IfcCableSegment", "IfcCableCarrierSegment", "IfcCableCarrierFitting",
        "IfcSanitaryTerminal", "IfcValve", "IfcBoiler", "IfcFlowMeter", "IfcAirTerminal",
        "IfcTank", "IfcSwitchingDevice", "IfcSpaceHeater", "IfcOutlet", "IfcLightFixture",
        "IfcFilter", "IfcFan", "IfcPump", "IfcElectricDistributionBoard", "IfcBurner",
        "IfcDistributionChamberElement", "IfcFlowTerminal",
    ];

    /// <summary>
    /// Never null, so callers can count or loop without checking.
    /// </summary>
    public IReadOnlyList<FieldCondition> Conditions => FieldConditions ?? Array.Empty<FieldCondition>();

    /// <summary>
    /// Never null, like Conditions.
    /// </summary>
    public IReadOnlyList<string> SplitBy => SplitFields ?? Array.Empty<string>();

    /// <summary>Its JSON form (the plan file's step shape).</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["key"] = Key, ["name"] = Name,
            ["classes"] = new JsonArray(Classes.Select(c => (JsonNode?)c).ToArray()),
            ["split"] = Split, ["days"] = Days, ["crew"] = Crew,
            ["link"] = Link, ["lag"] = Lag, ["on"] = On,
        };
        // Optional members are written only when set, so a default step keeps the file short and
        // Read restores the same defaults.
        if (Part != null) o["part"] = Part;
        if (Norm != null) o["norm"] = Norm;
        if (Wet) o["wet"] = true;
        if (Kind != null) o["kind"] = Kind;
        if (Cycle) o["cycle"] = true;
        if (Conditions.Count > 0) o["conditions"] = new JsonArray(Conditions.Select(c => (JsonNode?)c.ToJson()).ToArray());
        if (SplitBy.Count > 0) o["splitBy"] = new JsonArray(SplitBy.Select(x => (JsonNode?)x).ToArray());
        if (QuantityField != null) o["quantityField"] = QuantityField;
        if (DurationField != null) o["durationField"] = DurationField;
        return o;
    }

    /// <summary>
    /// Gives trimmed, non-empty text, or null for blanks, non-strings and non-values.
    /// </summary>
    static string? Text(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim() is { Length: > 0 } t ? t : null;

    /// <summary>Rejects anything <see cref="Read"/> would not carry — user rows are drafted from the browser's own schema, so how they read back is checked too.</summary>
    public static void Check(JsonNode? n)
    {
        // Anything that is not an object passes here, because Read turns it into no step rather
        // than an error.
        if (n is not JsonObject o) return;
        var name = Text(o["name"]) ?? Text(o["key"]) ?? "A step";
        FieldCondition.CheckAll(o["conditions"], 32);

        // A splitBy that is present but not a list is refused here, although Read would quietly
        // drop it.
        if (o["splitBy"] is JsonNode split && split is not JsonArray)
            throw new CommandException("„" + name + "”: splitBy is a list of fields.");

        if ((o["splitBy"] as JsonArray)?.Count > MaxSplitFields)
            throw new CommandException($"„{name}”: a step splits by at most {MaxSplitFields} fields.");

        // The defining formula of an output this step reads is checked when it is written.
        foreach (var f in (((o["splitBy"] as JsonArray) ?? new JsonArray()).Select(Text).OfType<string>()
                    .Append(Text(o["quantityField"])).Append(Text(o["durationField"])))
                 .OfType<string>())
        {
            // Fields with no formula, and template formulas, are skipped; only a concrete formula
            // is checked.
            if (ElementFields.FormulaOf(f) is not { } expr || ParamFormulas.IsTemplate(expr)) continue;
            ParamFormulas.Check(expr);
        }
    }

    /// <summary>
    /// Reads one step leniently: a value that is missing or does not read falls back to a default
    /// instead of failing. i is the step's position, used for the fallback key, so the third
    /// unnamed step becomes "step3".
    /// </summary>
    public static GenStep? Read(JsonNode? n, int i)
    {
        if (n is not JsonObject o) return null;
        // Keys and names are trimmed; a blank name falls back to the key.
        var key = Text(o["key"]) ?? $"step{i + 1}";
        var name = Text(o["name"]) ?? key;
        var classes = o["classes"] is JsonArray arr
            ? arr.Select(x => x is JsonValue xv && xv.TryGetValue<string>(out var xs) ? xs : "").Where(s => s.Length > 0).Distinct().ToList() : new List<string>();
        // A plan that lists the old MEP classes one by one reads as the one distribution class.
        if (classes.Count == LegacyMep.Count && LegacyMep.SetEquals(classes))
            classes = ["IfcDistributionElement"];
        // A part that does not read leaves the step with none.
        string? part;
        try { part = TaskParts.Parse(o["part"]); }
        catch (CommandException) { part = null; }
        // An unknown split, or one in another case, reads as "once", since the match against
        // Splits is case-sensitive.
        var split = o["split"] is JsonValue sv && sv.TryGetValue<string>(out var s) && Splits.Contains(s) ? s : "once";
        // Link types are matched and stored upper-case, so "ss" reads as "SS"; anything unknown
        // reads as "FS".
        var link = o["link"] is JsonValue lv && lv.TryGetValue<string>(out var L) && Plan.LinkTypes.Contains(L.ToUpperInvariant()) ? L.ToUpperInvariant() : "FS";
        var kind = o["kind"] is JsonValue kv && kv.TryGetValue<string>(out var kd) && Plan.Kinds.Contains(kd) ? kd : null;
        // Days are rounded and kept at least 1, so 0.4 or -3 both read as 1 and a missing value
        // reads as 5. Crew is kept at least 0; lag is rounded but may be negative.
        return new GenStep(key, name, classes, part, split,
            Math.Max(1, (int)Math.Round(Json.Number(o["days"]) ?? 5)),
            Text(o["norm"]),
            Math.Max(0, (int)Math.Round(Json.Number(o["crew"]) ?? 0)),
            o["wet"] is JsonValue { } wv && wv.TryGetValue<bool>(out var wet) && wet,
            link, (int)Math.Round(Json.Number(o["lag"]) ?? 0),
            o["on"] is not JsonValue ov || !ov.TryGetValue<bool>(out var on) || on,
            kind,
            o["cycle"] is JsonValue cv && cv.TryGetValue<bool>(out var cycle) && cycle,
            FieldCondition.ReadAll(o["conditions"]) is { Count: > 0 } cd ? cd : null,
            o["splitBy"] is JsonArray sa
                && sa.Select(Text).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(MaxSplitFields).ToList() is { Count: > 0 } sb ? sb : null,
            Text(o["quantityField"]), Text(o["durationField"]));
    }
}
