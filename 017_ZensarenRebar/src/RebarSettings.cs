using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

// The RC-reinforcement display + output defaults, stored as one JSON object under the project's
// `rebarSettings` attr: the bar colouring, the leader text height, the balloon size, the steel
// grade, the cover, the stock and splice lengths and the bar-mark shape. `new RebarSettings()` is
// the built-in fallback `Of` returns when the project carries no `rebarSettings`.
namespace Zensaren.Rebar;

/// <summary>
/// The RC-reinforcement defaults: the markups the rebar workflows WRITE — their colour × diameter
/// policy, text and balloon sizes, the per-kind label config, the cutting-list output's steel
/// label, stock and splice lengths, and the bar-mark pattern.
/// </summary>
public sealed record RebarSettings
{
    /// <summary>The project-attr key these settings live under (the project notation's root).</summary>
    public const string Key = "rebarSettings";

    private readonly System.Collections.Generic.IReadOnlyDictionary<string, JsonObject> labels;

    /// <summary>
    /// This field holds the built-in table until an object initializer replaces it, as Of always
    /// does.
    /// </summary>
    private readonly Notation notation = RebarNotation.Default;

    public RebarSettings(
        bool ColorByDiameter = true,
        double TextHeight = 2.5,
        double Balloon = 7.5,
        string Steel = "SD40",
        bool SegmentLengths = false,
        double Cover = 0.025,
        System.Collections.Generic.IReadOnlyDictionary<string, JsonObject>? Labels = null,
        double StockLength = RebarSettings.DefaultStock,
        double? LapLength = null,
        string MarkPattern = "{prefix}{n}",
        System.Collections.Generic.IReadOnlyDictionary<string, string>? MarkPrefixes = null)
    {
        this.ColorByDiameter = ColorByDiameter; // color rebars by diameter palette (vs per bar)
        this.TextHeight = TextHeight;           // the leader text height (mm)
        this.Balloon = Balloon;                 // the mark balloon circle radius (mm)
        this.Steel = Steel;                     // the output cutting list's steel-grade defaulting
        this.SegmentLengths = SegmentLengths;   // append each bar's polyline own lengths to the tag
        this.Cover = Cover;                     // concrete cover (m) — the offset a surface set end rides (surface → axis)
        // A null argument becomes an empty map, so Labels and MarkPrefixes are never null for
        // readers.
        this.labels = Labels ?? new System.Collections.Generic.Dictionary<string, JsonObject>(); // the vocabulary's per-kind label config
        this.MarkPrefixes = MarkPrefixes ?? new System.Collections.Generic.Dictionary<string, string>(); // the mark prefix per group — `{prefix}` in MarkPattern
        this.StockLength = StockLength;         // the bar-stock length (m, 12 m by default)
        this.LapLength = LapLength;             // the fixed splice length (m) — the override of the 50·d lap rule (null = the 50·d rule rules)
        this.MarkPattern = MarkPattern;         // the mark string shape — {prefix}{n} and any literals combine ("BY-{prefix}{n}")
    }

    /// <summary>
    /// With a 16 mm bar (d = 0.016 m) and no LapLength, the lap is 50 × 0.016 = 0.8 m; a set
    /// LapLength is returned for every diameter.
    /// </summary>
    public double LapOf(double diameter) =>
        LapLength is { } lap ? lap : RebarSettings.LapDiameters * diameter;

    public bool ColorByDiameter { get; init; }

    public double TextHeight { get; init; }

    public double Balloon { get; init; }

    public string Steel { get; init; }

    /// <summary>
    /// Append each bar polyline's own segment lengths to the carried tag. Off by default.
    /// </summary>
    public bool SegmentLengths { get; init; }

    /// <summary>
    /// Concrete cover (m) — the surface→axis offset a bar set on a structure's surface is read
    /// through. 0.025 m (25 mm) by default. SI metres.
    /// </summary>
    public double Cover { get; init; }

    /// <summary>The bar-stock length (m) the cutting list measures against (12 m by default; SI metres, the Cover convention).</summary>
    public double StockLength { get; init; }

    /// <summary>The splice length (m) — a stock joint on one bar needs at least this length of OVERLAP with the adjacent bar; null = the 50·d rule (<c>LapOf</c>). SI metres, the Cover convention.</summary>
    public double? LapLength { get; init; }

    /// <summary>The mark string SHAPE — `{prefix}{n}` plus any literal anchors around it (`BY-{prefix}{n}`). Resolve per rebar with the rebar's prefix: `prefix` = `MarkPrefixes[group]`, else the role default.</summary>
    public string MarkPattern { get; init; }

    /// <summary>The per-group mark PREFIX overrides — keys from `RebarMarks.Groups`; absent → the role's default.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, string> MarkPrefixes { get; init; }

    /// <summary>
    /// The setter is init-only, so a `with` expression can swap the whole label map while the
    /// instance itself stays fixed.
    /// </summary>
    public IReadOnlyDictionary<string, JsonObject> Labels { get => labels; init => labels = value; }

    /// <summary>The notation the settings resolve through (Platform/Notation.cs). <c>Of</c> sets the model's own notation through an object initializer; the built-in table by default.</summary>
    public Notation Notation { get => notation; init => notation = value; }

    /// <summary>
    /// The project's rebar settings — `RebarSettings` under the notation root. A bare project
    /// (never built by `Zaltanor.Rebar`) reads the shipped defaults.
    /// </summary>
    public static RebarSettings Of(IModelView model)
    {
        // The notation is resolved before the early return, so both paths carry the model's
        // notation and not RebarNotation.Default.
        var notation = Notation.Of(model, RebarNotation.Domain);
        // A project with no attr, or one that is not a JSON object, gets the built-in defaults,
        // but still with the model's notation.
        if ((Spatial.Project(model)?.Attrs[RebarSettings.Key]) is not JsonObject o)
            return new() { Notation = notation };

        var labels = new Dictionary<string, JsonObject>();
        if (o["labels"] is JsonObject all)
            foreach (var (kind, node) in all)
                if (node is JsonObject obj && LabelStyle.Kinds.Contains(kind)) labels[kind] = obj;

        // empty values decline — an authored empty prefix must not poison the mark string
        var prefixes = new Dictionary<string, string>();
        if (o["marks"]?["prefixes"] is JsonObject pref)
            foreach (var (group, node) in pref)
                if (RebarMarks.Groups.Contains(group) && ((string?)node)?.Trim() is { Length: > 0 } v) prefixes[group] = v;

        // Of reads each key leniently: a missing, mistyped or unparsable value falls back to the
        // same default the constructor uses, so a partly authored object still yields usable
        // settings.
        return new RebarSettings(
            ColorByDiameter: o["colorByDiameter"] is not JsonValue v0 || !v0.TryGetValue<bool>(out var c) || c,
            TextHeight: Json.Number(o["textHeight"]) ?? 2.5,
            Balloon: Json.Number(o["balloon"]) ?? 7.5,
            Steel: (string?)o["steel"] ?? "SD40",
            SegmentLengths: o["segmentLengths"] is JsonValue v1 && v1.TryGetValue<bool>(out var s) && s,
            Cover: Json.Number(o["cover"]) ?? 0.025,
            Labels: labels,
            StockLength: Json.Number(o["stockLength"]) is { } sl && sl > 0 ? sl : RebarSettings.DefaultStock,
            LapLength: Json.Number(o["lapLength"]) is { } ll && ll > 0 ? ll : null,
            MarkPattern: ((string?)o["marks"]?["pattern"])?.Trim() is { Length: > 0 } pat ? pat : "{prefix}{n}",
            MarkPrefixes: prefixes)
            { Notation = notation };
    }

    /// <summary>The stored object (the project-attr shape) — exactly what `Of` parses.</summary>
    public JsonObject ToJson() => new()
    {
        ["colorByDiameter"] = ColorByDiameter,
        ["textHeight"] = TextHeight,
        ["balloon"] = Balloon,
        ["steel"] = Steel,
        ["segmentLengths"] = SegmentLengths,
        ["cover"] = Cover,
        ["labels"] = new JsonObject(Labels.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value.DeepClone()))),
        ["stockLength"] = StockLength,
        ["lapLength"] = LapLength,
        ["marks"] = new JsonObject { ["pattern"] = MarkPattern, ["prefixes"] = new JsonObject(MarkPrefixes.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))) },
    };

    /// <summary>The full effective settings — the stored project view with every vocabulary kind's label config RESOLVED (`LabelStyle.Resolve` over these settings), so feeding the returned json back writes back what a display showed.</summary>
    public JsonObject Resolved()
    {
        // The labels from ToJson hold only the authored kinds, so they are replaced with every
        // kind resolved against these settings.
        var res = ToJson();
        // No type or element style is given, so only these settings feed the resolution.
        res["labels"] = new JsonObject(LabelStyle.Kinds.Select(k => KeyValuePair.Create(
            k, (JsonNode?)LabelStyle.Resolve(k, this).ToJson())));
        return res;
    }

    /// <summary>
    /// This keeps the positional shape of the constructor, so callers can deconstruct the settings
    /// in the same order they build them; Notation is left out.
    /// </summary>
    public void Deconstruct(
        out bool ColorByDiameter,
        out double TextHeight,
        out double Balloon,
        out string Steel,
        out bool SegmentLengths,
        out double Cover,
        out IReadOnlyDictionary<string, JsonObject> Labels,
        out double StockLength,
        out double? LapLength,
        out string MarkPattern,
        out IReadOnlyDictionary<string, string> MarkPrefixes)
    {
        (ColorByDiameter, TextHeight, Balloon, Steel, SegmentLengths, Cover) =
            (this.ColorByDiameter, this.TextHeight, this.Balloon, this.Steel, this.SegmentLengths, this.Cover);
        (Labels, StockLength, LapLength, MarkPattern, MarkPrefixes) =
            (this.Labels, this.StockLength, this.LapLength, this.MarkPattern, this.MarkPrefixes);
    }

    /// <summary>
    /// These are constants, not settings, because the constructor's default arguments must be
    /// compile-time values.
    /// </summary>
    public const double LapDiameters = 50.0;   // 50·d — the splice rule when no LapLength is set
    public const double DefaultStock = 12.0;   // 12 m — the default bar-stock length
}
