/*
 * Reads a project's style book from a loosely typed JSON document and then resolves and formats
 * what drawings draw with it. Read calls ReadBook, which checks every field against fixed choice
 * lists and numeric ranges and falls back to the defaults declared here. ReadBook collects custom
 * line type names before it reads axis styles, dimension styles and layers, so those entries can
 * name the custom types. At draw time, TextOf, DimOf and AxisOf look up a style, falling back to
 * the standard entry, and the Resolve methods apply an element's "o." overrides. The Format
 * methods turn metres into dimension and level text. The only shared state is the static readonly
 * defaults and choice arrays.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Drawing;

/// <summary>The known defaults: what a fresh book holds and what the legacy geometry drew.</summary>
public static class Standards
{
    /// <summary>
    /// The id of the entry that WithStandard adds to the text, dimension and axis style lists, and
    /// the last id the lookup methods try before the built-in defaults.
    /// </summary>
    public const string Standard = "standard";
    /// <summary>
    /// Serves twice: each field ReadText cannot read takes its value from here, and TextOf returns
    /// it when the book has no usable entry.
    /// </summary>
    public static readonly TextStyle DefaultText = new(Standard, "Standard", 2.5, "sans", false, false, null);
    /// <summary>
    /// Positional in ReadDim's order. Precision -1 makes FormatDimension use UsualPrecision. The
    /// "project" unit, zeros and autoText values are inherits that ResolveDim replaces with the
    /// book's settings. The twelve trailing nulls leave every extension, line and text override
    /// unset.
    /// </summary>
    public static readonly DimStyle DefaultDim = new(
        Standard, "Standard", Standard, "tick", 1.5, 1.0, 1.5, "above", 0.8, -1,
        "project", null, "off", "project", "project", null, null, null, null, null, null, null, null, null, null, null, null);
    /// <summary>
    /// Fields in ReadAxis order: id, name, text style, bubble, ends, size, line type, first label
    /// and colour. ReadAxis uses the first label "1" when a document's label is missing or blank.
    /// </summary>
    public static readonly AxisStyle DefaultAxis = new(Standard, "Standard", Standard, "circle", "both", 10.0,
        "dashdot", "1", null);
    /// <summary>
    /// The only default keyed "0" rather than Standard; ReadBook passes "0" to WithStandard for
    /// layers, and ReadLayer borrows this colour when a layer's own colour is unreadable.
    /// </summary>
    public static readonly DraftLayer Layer0 = new("0", "0", "#18181b", true, false, null, null, null);
    public const double DefaultMarkSize = 10.0;
    /// <summary>
    /// Inclusive bounds for MarkValue on the section and elevation mark sizes read in ReadBook.
    /// </summary>
    public const double MinMarkSize = 1, MaxMarkSize = 50;
    /// <summary>
    /// Inclusive bounds for the mark text heights; a value outside them reads as null, not as a
    /// clamped value.
    /// </summary>
    public const double MinMarkText = 0.5, MaxMarkText = 20;
    /// <summary>
    /// The palette ScalesOf returns when the book carries no valid "scales" array of its own.
    /// </summary>
    public static readonly double[] DefaultViewScales = [1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000];
    /// <summary>
    /// ViewScale checks against the literal 1 and MaxViewScale, so 10000 is accepted and 10000.5 is
    /// not.
    /// </summary>
    public const double MinViewScale = 1, MaxViewScale = 10000;
    public static readonly string[] Fonts = ["sans", "serif", "mono"];
    public static readonly string[] Arrows = ["tick", "arrow", "dot", "none"];
    public static readonly string[] Placements = ["above", "centered", "below"];
    /// <summary>
    /// Holds NewProjectOpeningHeight, declared below; it can be named here because it is a
    /// constant. OpeningFormat returns null for "off".
    /// </summary>
    public static readonly string[] OpeningHeights = ["off", NewProjectOpeningHeight, "h", "hp", "slash", "line", "custom"];
    /// <summary>
    /// OpeningTextOf cuts a trimmed opening text to this many characters instead of rejecting it.
    /// </summary>
    public const int MaxOpeningText = 120;
    public static readonly string[] ZeroChoices = ["project", "keep", "suppress"];
    public static readonly string[] AutoTextChoices = ["project", "on", "off"];
    public static readonly string[] ExtSuppressChoices = ["none", "first", "second", "both"];
    /// <summary>
    /// Within uses MaxDimPen as the upper bound for extWeight, dimLineWeight and tickWeight, and
    /// MaxExtFixed for extFixed.
    /// </summary>
    public const double MaxDimPen = 5, MaxExtFixed = 100;
    /// <summary>
    /// DefaultTextLeader becomes the book's DimTextLeader when the document has none; ResolveDim
    /// then uses that value for any style whose own leader is missing.
    /// </summary>
    public const double DefaultTextLeader = 5, MaxTextLeader = 100;
    public const string NewProjectOpeningHeight = "number";
    /// <summary>
    /// Dimension styles may say "project" to inherit; the book's own unit comes from ProjectUnits,
    /// which has no such entry, and falls back to "mm".
    /// </summary>
    public static readonly string[] Units = ["project", "m", "cm", "mm", "ft-in", "in"];
    public static readonly string[] ProjectUnits = ["mm", "cm", "m", "ft-in", "in"];

    /// <summary>A legacy project's plan scale: absent, non-finite, or out of range is null,
    /// and a plan then uses a concrete scale from its scale buttons the way a new project does.</summary>
    public static double? ViewScale(JsonNode? v) =>
        Zensaren.Model.Json.Number(v) is { } n && double.IsFinite(n) && n >= 1 && n <= MaxViewScale ? n : null;

    /// <summary>The project’s plan-scale palette: every finite in-range number, de-duplicated and
    /// sorted; absent or empty is null, which keeps the defaults.</summary>
    public static IReadOnlyList<double>? ViewScales(JsonNode? v)
    {
        // Only an array counts; a single number or any other node yields null, so ScalesOf keeps
        // the defaults.
        if (v is not JsonArray arr) return null;
        // Each entry is checked with ViewScale, and failures drop out through OfType. For example,
        // [100, 50, 100, 0.5] becomes [50, 100].
        var scales = arr.Select(ViewScale).OfType<double>().Distinct().Order().ToList();
        // An array whose entries all fail is treated like an absent one.
        return scales.Count > 0 ? scales : null;
    }

    /// <summary>
    /// The book's own palette wins whole; it is never merged with the defaults.
    /// </summary>
    public static IReadOnlyList<double> ScalesOf(StyleBook b) => b.Scales ?? DefaultViewScales;

    /// <summary>The project’s default concrete scale for a drawing kind, for a brand-new drawing of
    /// that kind and for a legacy drawing that has none. Null is unconstrained.</summary>
    public static double? DefaultScaleOf(StyleBook b, string? kind) => kind switch
    {
        "plan" => b.PlanScale,
        "section" => b.SectionScale,
        "elevation" => b.ElevationScale,
        _ => null
    };

    /// <summary>A mark-size / mark-text value: finite and inside its own range, or null.</summary>
    public static double? MarkValue(JsonNode? v, double min, double max) =>
        Zensaren.Model.Json.Number(v) is { } n && double.IsFinite(n) && n >= min && n <= max ? n : null;

    /// <summary>Maps an opening-height choice to its text format. A blank custom text falls back
    /// to <c>h={h}|p={p}</c>; "off" or an unknown choice is null.</summary>
    public static string? OpeningFormat(string? choice, string? text) => choice switch
    {
        NewProjectOpeningHeight => "{h}", "h" => "h={h}", "hp" => "h={h}|p={p}", "slash" => "{h}[/{p}]",
        "line" => "h={h}[, p={p}]", "custom" => string.IsNullOrWhiteSpace(text) ? "h={h}|p={p}" : text,
        _ => null
    };

    /// <summary>
    /// Only a string node counts. It is trimmed first; a blank result is null, and a longer result
    /// keeps only its first MaxOpeningText characters.
    /// </summary>
    public static string? OpeningTextOf(JsonNode? v) => v is not JsonValue js || !js.TryGetValue<string>(out var s)
        ? null
        : s.Trim() is { Length: > 0 } cap ? cap.Length <= MaxOpeningText ? cap : cap[..MaxOpeningText] : null;

    /// <summary>
    /// "none" is not accepted and reads as null, the same as an absent value; ResolveDim also maps
    /// any other reading to null.
    /// </summary>
    public static string? ExtSuppressOf(JsonNode? v) =>
        v is JsonValue js && js.TryGetValue<string>(out var s) &&
        (s == "first" || s == "second" || s == "both") ? s : null;

    /// <summary>
    /// Strictly positive and at most max. A zero weight reads as null (inherit), unlike
    /// TextLeaderOf, which keeps zero.
    /// </summary>
    private static double? Within(JsonNode? v, double max) =>
        Zensaren.Model.Json.Number(v) is { } n && double.IsFinite(n) && n > 0 && n <= max ? n : null;

    /// <summary>
    /// Zero is a valid leader length here; negative, non-finite or over 100 is null.
    /// </summary>
    public static double? TextLeaderOf(JsonNode? v) =>
        Zensaren.Model.Json.Number(v) is { } n && double.IsFinite(n) && n >= 0 && n <= MaxTextLeader ? n : null;

    /// <summary>
    /// A non-string node or an empty string both give the fallback; whitespace alone is kept as
    /// written.
    /// </summary>
    private static string Str(JsonNode? v, string fallback) =>
        v is JsonValue js && js.TryGetValue<string>(out var s) && s.Length > 0 ? s : fallback;

    /// <summary>
    /// Zero is kept and negatives fall back, so callers that need strictly positive values use
    /// Positive instead.
    /// </summary>
    private static double Num(JsonNode? v, double fallback) =>
        Zensaren.Model.Json.Number(v) is { } n && double.IsFinite(n) && n >= 0 ? n : fallback;

    /// <summary>
    /// Only a JSON boolean true counts; the string "true" or a number reads as false.
    /// </summary>
    private static bool True(JsonNode? v) => v is JsonValue js && js.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// The match is exact and case-sensitive, so "Tick" falls back while "tick" is kept.
    /// </summary>
    private static string OneOf(JsonNode? v, string[] values, string fallback) =>
        v is JsonValue js && js.TryGetValue<string>(out var s) && values.Contains(s) ? s : fallback;

    /// The documented #RRGGBB colour, or null when the value is absent or not one — which is how
    /// a dimension falls back to its text style and a text style to nothing.
    private static string? Color(JsonNode? v) => Geometry.HexColor.Read(v);

    /// <summary>
    /// Num keeps zero, so this second check makes a zero height or size take the fallback as well.
    /// </summary>
    private static double Positive(JsonNode? v, double fallback)
    {
        var n = Num(v, fallback);
        return n > 0 ? n : fallback;
    }

    /// <summary>
    /// Each field is read on its own, so one bad field never rejects the whole style.
    /// </summary>
    private static TextStyle ReadText(JsonObject v)
    {
        var d = DefaultText;
        return new TextStyle(Str(v["id"], d.Id), Str(v["name"], d.Name),
            Positive(v["height"], d.Height), OneOf(v["font"], Fonts, d.Font),
            True(v["bold"]), True(v["italic"]), Color(v["color"]));
    }

    /// <summary>
    /// This overload accepts only the built-in line types; ReadBook calls the two-argument form
    /// with its full name list, custom types included.
    /// </summary>
    private static DimStyle ReadDim(JsonObject v) => ReadDim(v, LineTypes);
    private static DimStyle ReadDim(JsonObject v, string[] lineTypes)
    {
        var d = DefaultDim;
        var id = Str(v["id"], d.Id);
        var name = Str(v["name"], d.Name);
        var text = Str(v["textStyle"], d.TextStyle);
        var arrow = OneOf(v["arrow"], Arrows, d.Arrow);
        var arrowSize = Num(v["arrowSize"], d.ArrowSize);
        var extGap = Num(v["extGap"], d.ExtGap);
        var extOver = Num(v["extOver"], d.ExtOver);
        var placement = OneOf(v["placement"], Placements, d.Placement);
        var textGap = Num(v["textGap"], d.TextGap);
        // Any finite number is rounded to a whole precision and floored at -1. For example, 2.6
        // becomes 3 and -5 becomes -1; a non-finite or absent value keeps the default -1.
        var precision = v["precision"] is JsonValue p && Zensaren.Model.Json.Number(p) is { } pv && double.IsFinite(pv)
            ? Math.Max(-1, (int)Math.Round(pv)) : d.Precision;
        // An unknown line type name gives null for extLineType and dimLineType, through the empty
        // fallback of OneOf, so the line inherits rather than being forced to continuous.
        return new DimStyle(id, name, text, arrow, arrowSize, extGap, extOver, placement, textGap, precision,
            OneOf(v["unit"], Units, d.Unit), Color(v["color"]),
            OneOf(v["openingHeight"], OpeningHeights, d.OpeningHeight),
            OneOf(v["zeros"], ZeroChoices, d.Zeros), OneOf(v["autoText"], AutoTextChoices, d.AutoText),
            TextLeaderOf(v["textLeader"]), ExtSuppressOf(v["extSuppress"]),
            Within(v["extFixed"], MaxExtFixed), Within(v["extWeight"], MaxDimPen), Color(v["extColor"]),
            v["extLineType"] is JsonValue el ? OneOf(el, lineTypes, "") is { Length: > 0 } elt ? elt : null : null,
            Within(v["dimLineWeight"], MaxDimPen), Color(v["dimLineColor"]),
            v["dimLineType"] is JsonValue dle ? OneOf(dle, lineTypes, "") is { Length: > 0 } dlt ? dlt : null : null,
            Color(v["textColor"]), Within(v["tickWeight"], MaxDimPen),
            OpeningTextOf(v["openingText"]));
    }

    /// <summary>
    /// Like ReadDim, this overload accepts only the built-in line types.
    /// </summary>
    private static AxisStyle ReadAxis(JsonObject v) => ReadAxis(v, LineTypes);
    private static AxisStyle ReadAxis(JsonObject v, string[] lineTypes)
    {
        var d = DefaultAxis;
        // An unknown axis line type falls back to the default "dashdot", not to null. The first
        // label is trimmed before the blank check.
        return new AxisStyle(Str(v["id"], d.Id), Str(v["name"], d.Name), Str(v["textStyle"], d.TextStyle),
            OneOf(v["bubble"], Bubbles, d.Bubble), OneOf(v["ends"], AxisEnds, d.Ends), Positive(v["size"], d.Size),
            OneOf(v["lineType"], lineTypes, d.LineType),
            v["firstLabel"] is JsonValue fl && fl.TryGetValue<string>(out var s) && s.Trim() is { Length: > 0 } label ? label : d.FirstLabel,
            Color(v["color"]));
    }

    // --- Tags ---

    public static readonly string[] LineCaps = ["round", "square"];

    /// <summary>
    /// Bubble shapes accepted by ReadAxis; any other value falls back to the default "circle".
    /// </summary>
    public static readonly string[] Bubbles = ["circle", "square"];

    /// <summary>
    /// Axis end choices accepted by ReadAxis, with "both" as the fallback.
    /// </summary>
    public static readonly string[] AxisEnds = ["both", "start", "end", "none"];

    /// Every line type the config can hold names among (continuous stays first).
    public static readonly string[] LineTypes = ["continuous", "dashed", "dotted", "dashdot", "dashdotdot"];

    /// <summary>
    /// Overridden checks each name both as "o." plus the name on the element and as a property of
    /// the serialized style, so each entry must match a property name written by DrawingJson.
    /// </summary>
    public static readonly string[] TextOverrides = ["height", "font", "bold", "italic", "color"];
    public static readonly string[] DimOverrides = ["arrow", "arrowSize", "placement",
        "textGap", "precision", "unit", "color", "openingHeight", "zeros", "autoText", "textLeader",
        "extSuppress", "extFixed", "extWeight", "extColor", "extLineType",
        "dimLineWeight", "dimLineColor", "dimLineType", "tickWeight", "openingText"];
    /// <summary>
    /// Axis elements may override only these four fields; a colour tint goes through "o.lineColor"
    /// in ResolveAxis instead.
    /// </summary>
    public static readonly string[] AxisOverrides = ["bubble", "ends", "size", "lineType"];

    /// <summary>
    /// Like the other tag lists below, ReadTag checks these with Pick, so an unknown value becomes
    /// null rather than a default.
    /// </summary>
    public static readonly string[] LeaderShapes = ["straight", "elbow"];
    public static readonly string[] Underlines = ["first", "each", "last", "none"];
    public static readonly string[] TagShapes = ["box", "opening", "room", "buildup"];

    public static readonly string[] BuildupOrders = ["out-in", "in-out"];
    public static readonly string[] BuildupLeaders = ["one", "per-layer"];
    public static readonly string[] BuildupBullets = ["bullet", "dash", "number", "none"];
    /// <summary>
    /// The width of the build-up preset; a document's own width is clamped to between 10 and 1000
    /// by ReadTag.
    /// </summary>
    public const double BuildupWidth = 80;

    /// The wall build-up preset, with the reserved `buildup` id.
    public static readonly TagType DefaultBuildupTag = new(
        "buildup", "Build-up (exterior → interior)", "{description}[, λ = {λ} W/mK]: {thickness} mm",
        ["IfcWall", "IfcSlab", "IfcRoof", "IfcCovering", "ZensarenRoomFinish"], "buildup", "", "mm", 6, Standard, "across",
        "EXTERIOR", "INTERIOR", "out-in", true, "one", "bullet", BuildupWidth, null, null, null,
        null, null, null, null, null, null, null,
        null, null, null, null, null, null);

    /// <summary>
    /// Only "bubble" survives ReadTag; "line" and anything else read as null.
    /// </summary>
    public static readonly string[] MarkerLayouts = ["line", "bubble"];
    public const double BubbleLine = 0.6;
    public const double BubbleSize = 0.3;
    public const double MaxMarkerReach = 10;

    /// Marker presets: Polish bubble markers for doors and windows, and a Czech door marker.
    public static readonly IReadOnlyList<TagType> TagTypePresets =
    [
        new("door-pl", "Door marker (Polish: bubble, clear opening)", "{mark}", ["IfcDoor"], "opening",
            "", "cm", 6, Standard, "across", null, null, null, null, null, null, null, null, null, null,
            null, null, null, "bubble", "{clearWidth}", "{clearHeight}", "{FireRating}",
            BubbleLine, 0, null, BubbleSize, 0, null),
        new("window-pl", "Window marker (Polish: bubble, wall opening, sill)", "{mark}", ["IfcWindow"], "opening",
            "{sillFinished}", "cm", 6, Standard, "across", null, null, null, null, null, null, null, null, null, null,
            null, null, null, "bubble", "{openingWidth}", "{openingHeight}", null,
            BubbleLine, 0, 0.1, BubbleSize, null, 0),
        new("door-cz", "Door marker (Czech: clear opening 800/1970)", "{mark}", ["IfcDoor"], "opening",
            "{clearWidth}/{clearHeight}", "mm", 6, Standard, "across", null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            null, null, null, null, null, null),
    ];
    /// <summary>
    /// ReadTag falls back to "across" for any other orientation.
    /// </summary>
    public static readonly string[] TagOrientations = ["across", "along"];
    /// <summary>
    /// Unlike the dimension units, "project" here is last, and ReadTag falls back to "cm".
    /// </summary>
    public static readonly string[] TagUnits = ["cm", "mm", "m", "ft-in", "in", "project"];

    /// The room stamp preset, with the reserved `room` id.
    public static readonly TagType DefaultRoomTag = new(
        "room", "Room stamp", "{name}|{number}|{area}", ["IfcSpace"], "room",
        "", "cm", 6, Standard, "across", null, null, null, null, null, null, null, null, null, null,
        null, null, null, null, null, null, null,
        null, null, null, null, null, null);

    /// <summary>
    /// Used only when the document has no "tagTypes" array at all; an empty array leaves the book
    /// with no tag types.
    /// </summary>
    public static readonly IReadOnlyList<TagType> DefaultTagTypes =
    [
        new("door", "Door marker", "{mark}", ["IfcDoor"], "opening",
            "{width}/{height}", "cm", 6, Standard, "across", null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            null, null, null, null, null, null),
        new("window", "Window marker", "{mark}", ["IfcWindow"], "opening",
            "{width}/{height}|sill {sill}", "cm", 6, Standard, "across", null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            null, null, null, null, null, null),
        DefaultRoomTag,
        new("fire", "Fire rating", "{FireRating}", [], "box",
            "", "cm", 6, Standard, "across", null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            null, null, null, null, null, null),
        new("acoustic", "Acoustic rating", "{AcousticRating}", [], "box",
            "", "cm", 6, Standard, "across", null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            null, null, null, null, null, null),
        new("thermal", "Thermal transmittance", "U = {ThermalTransmittance}", [], "box",
            "", "cm", 6, Standard, "across", null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            null, null, null, null, null, null),
        DefaultBuildupTag,
    ];

    /// <summary>
    /// Returns null for an entry without a non-empty string id or a string template, and ReadBook
    /// then drops it through OfType.
    /// </summary>
    private static TagType? ReadTag(JsonObject v)
    {
        // Empty strings read as null, so an empty header or prefix means "none" rather than an
        // empty one.
        string? Text(string key) => v[key] is JsonValue j && j.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
        string? Pick(string key, string[] values) =>
            v[key] is JsonValue j && j.TryGetValue<string>(out var s) && values.Contains(s) ? s : null;
        // Without a usable id the entry could never be referenced, so it is rejected outright.
        if (v["id"] is not JsonValue jid || !jid.TryGetValue<string>(out var id) || id.Length == 0) return null;
        // The template must be a string, but an empty template is allowed.
        if (v["template"] is not JsonValue jt || !jt.TryGetValue<string>(out var template)) return null;
        // `classes` is a list, or a comma-separated string
        List<string> classes = v["classes"] is JsonArray arr
            ? [.. arr.Select(c => c is JsonValue cv && cv.TryGetValue<string>(out var cs) ? cs.Trim() : "").Where(s => s.Length > 0)]
            : v["classes"] is JsonValue cj && cj.TryGetValue<string>(out var list)
                ? [.. list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)]
                : [];
        // "top-down" / "bottom-up" are older spellings of the build-up order
        var order = Pick("order", [.. BuildupOrders, "top-down", "bottom-up"]) switch
        {
            "top-down" => "out-in",
            "bottom-up" => "in-out",
            var o => o
        };
        // A positive width is clamped rather than rejected. For example, 5 becomes 10 and 2000
        // becomes 1000; zero or a negative width is null.
        double? width = Zensaren.Model.Json.Number(v["width"]) is { } w && double.IsFinite(w) && w > 0 ? Math.Clamp(w, 10, 1000) : null;
        // Negative or non-finite values read as null, and large ones are capped, so 250 becomes
        // 100.
        double? extension = Zensaren.Model.Json.Number(v["extension"]) is { } e && double.IsFinite(e) && e >= 0 ? Math.Min(e, 100) : null;
        // "top-down" and "bottom-up" have already been mapped to "out-in" and "in-out". A reach of
        // zero or less becomes 6, and the six Metres calls clamp the marker geometry instead of
        // rejecting it.
        return new TagType(id, Str(v["name"], "Tag"), template, classes, OneOf(v["shape"], TagShapes, "box"),
            v["inner"] is JsonValue ji && ji.TryGetValue<string>(out var inner) ? inner : "",
            OneOf(v["unit"], TagUnits, "cm"), Positive(v["reach"], 6), Str(v["textStyle"], Standard),
            OneOf(v["textOrientation"], TagOrientations, "across"), Text("header"), Text("footer"), order,
            v["zeroLayers"] is JsonValue jz && jz.TryGetValue<bool>(out var zero) ? zero : null,
            Pick("leaders", BuildupLeaders), Pick("bullet", BuildupBullets), width,
            Pick("leaderShape", LeaderShapes), Pick("underline", Underlines), extension,
            Text("symbol"), Text("prefix"), Text("suffix"), Pick("layout", MarkerLayouts) == "bubble" ? "bubble" : null,
            Text("above"), Text("below"), Text("centre"),
            Metres(v["lineLength"], 0.01, 10), Metres(v["lineOffset"], -10, 10), Metres(v["lineInside"], -10, 10),
            Metres(v["bubbleSize"], 0, 10), Metres(v["centreOffset"], -10, 10), Metres(v["innerOffset"], -10, 10));
    }

    /// <summary>
    /// The only public entry point for reading a whole book. A null or non-object input still
    /// yields a full book of defaults.
    /// </summary>
    public static StyleBook Read(JsonNode? raw)
    {
        // FrameLines.With receives both the base book and the raw object; the fields in the
        // with-expression are set after it returns, from the raw document.
        var base0 = ReadBook(raw);
        var r = FrameLines.With(base0, raw as JsonObject) with
            {
                DateFormat = DrawingDates.Of(raw?["dateFormat"]),
                FloorSlopeMarks = FloorSlopeMarksOf(raw?["floorSlopeMarks"]),
                DrawingLang = DrawingLanguage.Known((raw?["drawingLang"] as JsonValue)?.ToString()),
                ClearHeightLessThreshold = ClearHeightLessThresholdOf(raw?["clearHeightLessThreshold"])
            };
        // The key format is kept only when its trimmed text is 1 to 24 characters and contains
        // "{n". For example, "M{n}" is kept and "M-1" reads as null.
        return r with { MaterialKeyFormat = raw?["materialKeyFormat"] is JsonValue matKey && matKey.TryGetValue<string>(out var format) && format.Trim() is { Length: > 0 and <= 24 } trimmed && trimmed.Contains("{n", StringComparison.Ordinal) ? trimmed : null };
    }

    /// <summary>Only <c>false</c> is kept; anything else (<c>true</c> or a corrupt value) is null, the checked default.</summary>
    public static bool? ClearHeightLessThresholdOf(JsonNode? n) =>
        n is JsonValue { } v && v.TryGetValue<bool>(out var include) && !include ? false : null;

    /// <summary>
    /// Requires the JSON number kind, so "50" given as a string is rejected, and parses the raw
    /// JSON text invariantly. Values from 1 to 100000 are rounded to even, so 2.5 becomes 2.
    /// </summary>
    public static int? FloorSlopeMarksOf(JsonNode? n) => n is JsonValue v &&
        v.GetValueKind() == System.Text.Json.JsonValueKind.Number &&
        double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) && d >= 1 && d <= 100000
        ? (int)Math.Round(d) : null;

    /// <summary>
    /// Reads every collection of the book from one object; the order matters because the line type
    /// names must exist before the axis, dimension and layer readers use them.
    /// </summary>
    private static StyleBook ReadBook(JsonNode? raw)
    {
        // An empty object gives every later lookup its missing-key path, so all settings take
        // their defaults.
        var o = raw as JsonObject ?? new JsonObject();
        // Entries that are not objects are skipped silently, and a key that is not an array gives
        // no entries.
        IEnumerable<JsonObject> Each(string key) => o[key] is JsonArray a ? a.OfType<JsonObject>() : [];
        // Duplicate custom names collapse case-insensitively, and the last one written wins, so
        // "Fence" followed by "fence" keeps the second.
        var custom = Each("lineTypes").Select(ReadLineType).OfType<LineTypeDef>()
            .GroupBy(l => l.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).ToList();
        // The combined list is built in the same order as LineTypeNames: the built-ins, then the
        // pattern names not already present, then the custom names.
        var names = new List<string>();
        names.AddRange(LineTypes);
        names.AddRange(LineStyles.Patterns.Where(p => !LineTypes.Contains(p)));
        names.AddRange(custom.Select(l => l.Name));
        var known = names.ToArray();
        // Axis styles are completed before defaultAxis is checked, so the standard id always
        // passes the Any test.
        var axes = WithStandard(Each("axisStyles").Select(v => ReadAxis(v, known)).ToList(), DefaultAxis, a => a.Id);
        // A default naming no existing axis id falls back to Standard rather than being kept
        // dangling.
        var defaultAxis = o["defaultAxisStyle"] is JsonValue da && da.TryGetValue<string>(out var dav) && axes.Any(a => a.Id == dav)
            ? dav : Standard;
        var text = WithStandard(Each("textStyles").Select(ReadText).ToList(), DefaultText, t => t.Id);
        var dim = WithStandard(Each("dimStyles").Select(v => ReadDim(v, known)).ToList(), DefaultDim, d => d.Id);
        // `tagTypes` absent → the presets (an older document without tag types gains the
        // build-up tag it never had); present, even empty → exactly
        // what the document wrote (the author removed the ones it came with).
        var tags = o["tagTypes"] is JsonArray
            ? Each("tagTypes").Select(ReadTag).OfType<TagType>().ToList()
            : DefaultTagTypes.ToList();
        // Layers are completed with Layer0 under the key "0", not under Standard.
        var layers = WithStandard(Each("layers").Select(v => ReadLayer(v, known)).ToList(), Layer0, l => l.Id, "0");
        // A group needs an id node; Str then turns an empty or non-string id into "", which the
        // filter after the Select removes.
        var groups = Each("layerGroups")
            .Where(g => g["id"] is JsonValue)
            .Select(g =>
            {
                var gid = Str(g["id"], "");
                var gn = Str(g["name"], "Group");
                // A group is visible unless its value is the boolean false; an absent or malformed
                // value counts as visible.
                var gv = g["visible"] is JsonValue gvj && gvj.TryGetValue<bool>(out var gvb) ? gvb : true;
                return new LayerGroup(gid, gn, gv, True(g["locked"]));
            })
            .Where(g => g.Id.Length > 0).ToList();
        var cap = OneOf(o["lineCap"], LineCaps, "round");
        var units = OneOf(o["units"], ProjectUnits, "mm");
        // `markSize`/`markText` are the shared fallback; the per-type `sectionMark…`/`elevationMark…`
        // values win when present.
        var sectionMarkSize = MarkValue(o["sectionMarkSize"] ?? o["markSize"], MinMarkSize, MaxMarkSize);
        var sectionMarkText = MarkValue(o["sectionMarkText"] ?? o["markText"], MinMarkText, MaxMarkText);
        var elevationMarkSize = MarkValue(o["elevationMarkSize"] ?? o["markSize"], MinMarkSize, MaxMarkSize);
        var elevationMarkText = MarkValue(o["elevationMarkText"] ?? o["markText"], MinMarkText, MaxMarkText);
        // The raw number goes straight to AreaRounding.Read, which decides its meaning and range.
        var areaRounding = AreaRounding.Read(Zensaren.Model.Json.Number(o["areaRounding"]));
        var scales = ViewScales(o["scales"]);
        var planScale = ViewScale(o["planScale"]);
        var sectionScale = ViewScale(o["sectionScale"]);
        var elevationScale = ViewScale(o["elevationScale"]);
        // DimAutoText stays true unless the document holds the boolean false. LevelDecimals falls
        // back to 2. Tag rules and table styles keep the first entry for each id, the opposite of
        // the line type rule, and an empty list becomes null.
        return new StyleBook(text, dim, axes, defaultAxis, tags, layers, groups,
            LineCap: cap, Units: units, sectionMarkSize, sectionMarkText, elevationMarkSize, elevationMarkText, areaRounding,
            Scales: scales, PlanScale: planScale, SectionScale: sectionScale, ElevationScale: elevationScale,
            LineTypes: custom.Count > 0 ? custom : null,
            SuppressZeros: True(o["suppressZeros"]),
            LevelDecimals: LevelDecimalsOf(o["levelDecimals"]) ?? 2,
            LevelZeros: OneOf(o["levelZeros"], ZeroChoices, "project"),
            DimAutoText: o["dimAutoText"] is not JsonValue dat || !dat.TryGetValue<bool>(out var autoText) || autoText,
            DimTextLeader: TextLeaderOf(o["dimTextLeader"]) ?? DefaultTextLeader,
            TagRules: Each("tagRules").Select(ReadTagRule).OfType<TagRule>().DistinctBy(r => r.Id).ToList() is { Count: > 0 } rules ? rules : null,
            TableStyles: Each("tableStyles").Select(ReadTableStyle).OfType<TableStyleDef>().DistinctBy(t => t.Id).ToList() is { Count: > 0 } tables ? tables : null);
    }

    /// <summary>
    /// A cap on the serialized JSON length of a table, checked in ReadTableStyle.
    /// </summary>
    public const int MaxTableStyle = 2_000_000;

    /// <summary>
    /// A style must hold a table object whose rows and cols are non-empty arrays, plus a name of 1
    /// to 80 characters; anything else is null.
    /// </summary>
    private static TableStyleDef? ReadTableStyle(JsonObject v)
    {
        string Text(string key) => v[key] is JsonValue j && j.TryGetValue<string>(out var s) ? s.Trim() : "";
        if (v["table"] is not JsonObject table || table["rows"] is not JsonArray { Count: > 0 }
            || table["cols"] is not JsonArray { Count: > 0 }) return null;   // must be a real formed table, or it is no style at all
        var name = Text("name");
        // The length check serializes the table, so an oversized table is refused before any copy
        // is made.
        if (name.Length is 0 or > 80 || table.ToJsonString().Length > MaxTableStyle) return null;
        var id = Text("id");
        // Without an id the style takes "table-" plus its name. DeepClone gives the style its own
        // node tree, detached from the parsed document.
        return new TableStyleDef(id is { Length: > 0 } ? id : "table-" + name, name, (JsonObject)table.DeepClone(),
            True(v["cells"]));
    }

    /// <summary>A finite number clamped to [min, max] and rounded to four places; else null.</summary>
    private static double? Metres(JsonNode? v, double min, double max) =>
        Zensaren.Model.Json.Number(v) is { } n && double.IsFinite(n) ? Math.Round(Math.Clamp(n, min, max), 4) : null;

    /// <summary>
    /// All three of class, guard and tag type must be non-empty after trimming, and the guard may
    /// be at most 2000 characters.
    /// </summary>
    private static TagRule? ReadTagRule(JsonObject v)
    {
        string Text(string key) => v[key] is JsonValue jv && jv.TryGetValue<string>(out var s) ? s.Trim() : "";
        var ifcClass = Text("class"); var guardClause = Text("when"); var tagType = Text("tagType");
        if (ifcClass.Length == 0 || guardClause.Length is 0 or > 2000 || tagType.Length == 0) return null;   // a rule is all of these
        var id = Text("id");   // the document’s own id; else the derived one
        // The derived id joins class and type; class IfcDoor with tag type door gives
        // "rule-IfcDoor-door".
        return new TagRule(id is { Length: > 0 } ? id : "rule-" + ifcClass + "-" + tagType, ifcClass, guardClause, tagType);
    }

    /// The tag TYPE for an element. The explicit type id wins; with no id, the FIRST
    /// non-buildup type whose `classes` list names the class, in document order. Null when
    /// neither resolves anything.
    public static TagType? TagTypeOf(this StyleBook b, string? id, string? ifcClass = null)
    {
        // An id that matches no type gives null, and because the class fallback needs id to be
        // null, an unknown id never falls back to the class.
        var t = id is { } i ? b.TagTypes.FirstOrDefault(t => t.Id == i) : null;
        // The class match is exact and case-sensitive, and the first matching type in list order
        // wins.
        return t is null && ifcClass is { } ic && id is null
            ? b.TagTypes.FirstOrDefault(t => t.Classes.Contains(ic) && t.Shape != "buildup") : t;
    }

    /// <summary>
    /// Like the other one-argument readers, this accepts only the built-in line types.
    /// </summary>
    private static DraftLayer ReadLayer(JsonObject v) => ReadLayer(v, LineTypes);
    /// <summary>
    /// The name defaults to the id, and the id to "0". A layer is visible unless it holds the
    /// boolean false. A line weight of zero or less, or an unreadable one, becomes null, and an
    /// unknown line type becomes null as well.
    /// </summary>
    public static DraftLayer ReadLayer(JsonObject v, string[] lineTypes) => new(Str(v["id"], "0"), Str(v["name"], Str(v["id"], "0")),
        Color(v["color"]) ?? Layer0.Color, v["visible"] is not JsonValue vk || !vk.TryGetValue<bool>(out var vb) || vb,
        True(v["locked"]), v["group"] is JsonValue g && g.TryGetValue<string>(out var gs) && gs.Length > 0 ? gs : null,
        Num(v["lineWeight"], -1) is var lw && lw > 0 ? lw : null,
        OneOf(v["lineType"], lineTypes, "") is { Length: > 0 } lt ? lt : null);
    /// <summary>
    /// A name clashing with a built-in type or a pattern, in any letter case, is rejected, so
    /// custom types can never shadow them.
    /// </summary>
    public static LineTypeDef? ReadLineType(JsonObject v)
    {
        var name = v["name"] is JsonValue jn && jn.TryGetValue<string>(out var ns) ? ns.Trim() : "";
        if (name.Length is 0 or > 64 || LineTypes.Contains(name, StringComparer.OrdinalIgnoreCase)
            || LineStyles.Patterns.Contains(name, StringComparer.OrdinalIgnoreCase)
            || v["dashes"] is not JsonArray arr) return null;
        // A non-number entry becomes NaN, which the next check rejects, because NaN fails the x >
        // 0 test.
        var pair = arr.Select(x => Zensaren.Model.Json.Number(x) ?? double.NaN).ToArray();
        // Needs 2 to 24 lengths, each strictly between 0 and 100, rounded to four places; [5,
        // 2.123456] becomes [5, 2.1235]. The name serves as both id and name.
        return pair.Length is < 2 or > 24 || pair.Any(x => !(x > 0) || !(x < 100)) ? null :
            new LineTypeDef(name, name, pair.Select(x => Math.Round(x, 4)).ToArray(),
                v["description"] is JsonValue d && d.TryGetValue<string>(out var ds) && ds.Trim() is { Length: > 0 } text ? text : null);
    }

    /// <summary>
    /// Builds the same order ReadBook uses for its known names, with the book's custom types last.
    /// </summary>
    public static string[] LineTypeNames(StyleBook? b)
    {
        var list = new List<string>();
        list.AddRange(LineTypes);
        list.AddRange(LineStyles.Patterns.Where(p => !LineTypes.Contains(p)));
        list.AddRange((b?.LineTypes ?? []).Select(l => l.Name));
        return list.ToArray();
    }

    /// <summary>
    /// The book's custom types are passed along so that Dashes.Of can resolve their names.
    /// </summary>
    public static double[] DashOf(StyleBook? b, string? lineType) => Dashes.Of(lineType, b?.LineTypes);

    /// <summary>A style document must always offer (and accept back) the standard entry.</summary>
    private static List<T> WithStandard<T>(List<T> list, T standard, Func<T, string> id, string key = Standard) =>
        list.Any(s => id(s) == key) ? list : [standard, .. list];

    /// Serialize a style book for writing to a document; the book is written whole.
    public static JsonObject ToJson(StyleBook b) =>
        (JsonObject)JsonSerializer.SerializeToNode(b, DrawingJson.Default.StyleBook)!;

    /// Document references resolve with the standard as fallback — a missing id draws the
    /// standard rather than nothing.
    public static TextStyle TextOf(StyleBook b, string? id = null) =>
        b.TextStyles.FirstOrDefault(s => s.Id == id) ?? b.TextStyles.FirstOrDefault(s => Named(s.Name, id))
            ?? b.TextStyles.FirstOrDefault(s => s.Id == Standard) ?? DefaultText;
    /// <summary>
    /// The lookup runs by exact id, then by trimmed case-insensitive name, then by the standard id,
    /// then DefaultDim, so a reference never resolves to nothing.
    /// </summary>
    public static DimStyle DimOf(StyleBook b, string? id) =>
        b.DimStyles.FirstOrDefault(s => s.Id == id) ?? b.DimStyles.FirstOrDefault(s => Named(s.Name, id))
            ?? b.DimStyles.FirstOrDefault(s => s.Id == Standard) ?? DefaultDim;
    /// <summary>A historical story may bind an old display name; fresh drafts write ids, so names
    /// are matched only after the ids.</summary>
    private static bool Named(string name, string? typed) =>
        typed is { Length: > 0 } t && string.Equals(name.Trim(), t.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Unlike TextOf and DimOf, there is no name match here, only the id, the standard entry and
    /// DefaultAxis.
    /// </summary>
    public static AxisStyle AxisOf(StyleBook b, string? id) =>
        b.AxisStyles.FirstOrDefault(s => s.Id == id) ?? b.AxisStyles.FirstOrDefault(s => s.Id == Standard) ?? DefaultAxis;

    /// <summary>An element may override single fields of its style (`o.*`). Which
    /// fields an element is allowed to override is the element’s own list, not the style’s.</summary>
    private static T Overridden<T>(T style, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> info, JsonObject p, string[] fields) where T : class
    {
        // Round-trips through JSON so that one generic routine can patch any style type by
        // property name.
        var json = (JsonObject)JsonSerializer.SerializeToNode(style, info)!;
        // A string override is accepted for any field, while number and boolean overrides must
        // match the kind of the existing value; an override of null or another kind is ignored.
        foreach (var f in fields)
            // a field absent on the style takes any override; a present one takes a number for a
            // number, a boolean for a boolean, and any string
            if (p["o." + f] is JsonValue v
                && (json[f] is not JsonValue old
                    || old.GetValueKind() == JsonValueKind.Number && v.GetValueKind() == JsonValueKind.Number
                    || (old.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
                        && (v.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
                    || v.GetValueKind() == JsonValueKind.String))
                json[f] = v.DeepClone();
        // The patched object is deserialized back into a new style, and the style passed in is not
        // changed.
        return JsonSerializer.Deserialize(json, info)!;
    }

    /// The effective (text style, dimension style) of a primitive, per its param override.
    public static TextStyle ResolveText(StyleBook b, JsonObject p) =>
        Overridden((p["textStyle"] is JsonValue ts ? TextOf(b, (string)ts!) : p["axisStyle"] is JsonValue ax
            ? TextOf(b, AxisOf(b, (string)ax!).TextStyle) : TextOf(b, DimOf(b, (string)p["dimStyle"]).TextStyle)),
            DrawingJson.Default.TextStyle, p, TextOverrides);
    /// <summary>
    /// Applies the overrides first, then resolves every inherit, so an element's "o.unit" of
    /// "project" also becomes the book's unit.
    /// </summary>
    public static DimStyle ResolveDim(StyleBook b, JsonObject p)
    {
        var r = Overridden(DimOf(b, (string)p["dimStyle"]), DrawingJson.Default.DimStyle, p, DimOverrides);
        // For example, "project" in a book with "cm" units gives "cm".
        if (r.Unit == "project") r = r with { Unit = b.Units };
        // A value that names no definite reading is an inherit, which means the project.
        if (r.Zeros is not ("keep" or "suppress")) r = r with { Zeros = b.SuppressZeros ? "suppress" : "keep" };
        // Anything other than "on" or "off" takes the book's DimAutoText setting.
        if (r.AutoText is not ("on" or "off")) r = r with { AutoText = b.DimAutoText ? "on" : "off" };
        if (r.TextLeader is not { } tl || tl < 0) r = r with { TextLeader = b.DimTextLeader };   // a bad value has no behaviour of its own
        // A value other than these three, such as "none", leaves no extension line suppressed.
        if (r.ExtSuppress is not ("first" or "second" or "both")) r = r with { ExtSuppress = null };
        // This also catches a zero or negative fixed length that came in through an override.
        if (r.ExtFixed is not > 0) r = r with { ExtFixed = null };
        return r;
    }
    /// The CSS colour a dimension's numerals draw in.
    ///
    /// Ramp: the element's own `o.color` outranks its style's `textColor`, which outranks the
    /// style's text style, and the line's own colour is only the last fallback.
    public static string? DimTextColor(JsonObject p, DimStyle dim, TextStyle text) =>
        p["o.color"] is JsonValue ? dim.Color : dim.TextColor ?? text.Color ?? dim.Color;

    public static AxisStyle ResolveAxis(StyleBook b, JsonObject p)
    {
        // The lineColor check comes after Overridden, so it replaces even a colour the style or an
        // override supplied.
        var r = Overridden(AxisOf(b, (string)p["axisStyle"]), DrawingJson.Default.AxisStyle, p, AxisOverrides);
        // `o.lineColor` is the always-exposed axis tint.
        return p["o.lineColor"] is JsonValue lc && lc.TryGetValue<string>(out var clr) ? r with { Color = clr } : r;
    }
    /// <summary>
    /// The fallback precision when a style's precision is negative: 0 for mm, 1 for cm and 2 for
    /// any other unit.
    /// </summary>
    public static int UsualPrecision(string unit) => unit switch { "mm" => 0, "cm" => 1, _ => 2 };
    public static string FormatDimension(double metres, string unit, int precision, bool suppressZeros = false)
    {
        // A negative precision is the "usual" marker, resolved per unit before any branching.
        if (precision < 0) precision = UsualPrecision(unit);
        // Imperial units go to their own fraction formatting, which reads precision as a fraction
        // grid rather than as decimal places.
        if (unit is "ft-in" or "in") return FormatImperial(metres, unit == "ft-in", precision);
        // Any unit other than mm or cm, metres included, uses factor 1.
        var factor = unit == "mm" ? 1000 : unit == "cm" ? 100 : 1;
        // Precision is clamped to 0 to 6 places. For example, 1.23456 m in cm with precision -1
        // becomes 123.456 at 1 place, giving "123.5".
        var text = (metres * factor).ToString("F" + Math.Clamp(precision, 0, 6), System.Globalization.CultureInfo.InvariantCulture);
        return suppressZeros ? TrimZeros(text) : text;
    }
    /// <summary>
    /// Only text with a decimal point is trimmed, so "100" stays "100". "2.500" becomes "2.5", and
    /// "-0.000" becomes "0" rather than "-0".
    /// </summary>
    public static string TrimZeros(string text) =>
        !text.Contains('.') ? text : text.TrimEnd('0').TrimEnd('.') is "-0" or "-" or "" ? "0" : text.TrimEnd('0').TrimEnd('.');

    /// Imperial length on a fraction grid of 1/4 to 1/64 inch by precision, with the fraction
    /// reduced (8/16 → 1/2); feet and inches when <paramref name="feet"/> is set.
    public static string FormatImperial(double metres, bool feet, int precision = 2)
    {
        // The grid has 2^(precision+2) steps per inch, with the exponent clamped to 0 to 6:
        // precision 2 gives 16 steps and 4 gives 64.
        var per = 1 << Math.Clamp(precision + 2, 0, 6);
        // The absolute length in grid steps; the sign is added back at the end.
        var v = (long)Math.Round(Math.Abs(metres) / 0.0254 * per);   // nearest grid step
        // Despite its name, ft holds whole inches here.
        var ft = v / per;
        var num = v % per;
        var den = per;
        // Halves the fraction while it stays even, so 6/16 becomes 3/8.
        while (num > 0 && num % 2 == 0) { num /= 2; den /= 2; }
        var sign = metres < 0 ? "-" : "";
        // A length under one inch prints as a bare fraction such as 3/8", and a whole number drops
        // the fraction.
        string Inches(long inch) => (inch == 0 && num > 0 ? $"{num}/{den}" : num > 0 ? $"{inch} {num}/{den}" : $"{inch}") + "\"";
        // In inch mode the whole inches are never split into feet.
        if (!feet) return sign + Inches(ft);
        // For example, 1 m at precision 2 gives 630 steps, that is 39 inches and 6/16, so 3/8.
        // This yields 3 feet and 3 inches, written 3'-3 3/8".
        var f1 = ft / 12;
        // Below one foot, the feet form prints inches only, with no 0' part.
        return sign + (f1 <= 0 ? Inches(ft) : $"{f1}'-{Inches(ft % 12)}");
    }

    /// Level labels are set text, not dimensions: metric by default, imperial feet/inches for an
    /// imperial project. The labels read + above, ± at the datum, − below.
    public static int? LevelDecimalsOf(JsonNode? v) =>
        Zensaren.Model.Json.Number(v) is { } n && double.IsFinite(n) && Math.Abs(n - Math.Round(n)) < 1e-9 && n is >= 0 and <= MaxLevelDecimals
            ? (int)Math.Round(n) : null;
    /// <summary>
    /// The same value ReadBook uses when levelDecimals is missing.
    /// </summary>
    public const int DefaultLevelDecimals = 2;

    /// <summary>
    /// An explicit keep or suppress wins; "project" or any other value follows the book's
    /// SuppressZeros.
    /// </summary>
    public static bool SuppressesLevelZeros(StyleBook b) => b.LevelZeros switch
    {
        "keep" => false,
        "suppress" => true,
        _ => b.SuppressZeros
    };
    /// <summary>
    /// FormatLevel clamps to this limit, and LevelDecimalsOf rejects anything above it.
    /// </summary>
    public const int MaxLevelDecimals = 4;
    /// <summary>
    /// Always two decimals without trimming, regardless of any book.
    /// </summary>
    public static string FormatLevel(double z) => FormatLevel(z, 2, false);

    /// <param name="plusAtZero">The outermost storey's level prints +0.00 rather than ±0.00.</param>
    public static string FormatLevel(double z, int decimals, bool suppressZeros, bool plusAtZero = false)
    {
        // Decimals are clamped, so a book value outside 0 to 4 cannot widen the label.
        decimals = Math.Clamp(decimals, 0, MaxLevelDecimals);
        // The sign is added separately from the absolute value, so no hyphen minus from ToString
        // reaches the label.
        var body = Math.Abs(z).ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture);
        if (suppressZeros) body = TrimZeros(body);
        // A body that rounds to zero gets ± (or + with plusAtZero), so -0.004 at 2 places reads
        // ±0.00. Below the datum the sign is the true minus character, not a hyphen, and 3.5 reads
        // +3.50.
        return (body.All(c => c is '.' or '0') ? plusAtZero ? "+" : "±" : z > 0 ? "+" : "−") + body;
    }

    /// <summary>
    /// Imperial projects ignore LevelDecimals, zero suppression and plusAtZero, and use the fixed
    /// 1/16-inch format below.
    /// </summary>
    public static string FormatLevel(double z, StyleBook b, bool plusAtZero = false) => IsImperial(b.Units) ? FormatLevel(z, b.Units) : FormatLevel(z, b.LevelDecimals, SuppressesLevelZeros(b), plusAtZero);

    public static bool IsImperial(string unit) => unit is "ft-in" or "in";

    /// <summary>
    /// A metric unit here takes the two-decimal FormatLevel(z), not the book's settings.
    /// </summary>
    public static string FormatLevel(double z, string units)
    {
        if (!IsImperial(units)) return FormatLevel(z);
        // Precision 2 gives a 1/16-inch grid. For example, 3 m in ft-in is 1890 steps, that is 118
        // 1/8 inches, which prints as +9'-10 1/8".
        var body = FormatImperial(Math.Abs(z), units == "ft-in", 2);
        // Only an exact "0\"" body becomes ±0"; in feet-and-inches mode that is any length that
        // rounds to zero.
        return body == "0\"" ? "±0\"" : (z > 0 ? "+" : "−") + body;
    }

    /// Folds an angle in degrees into [-90, 90), so text drawn along it never reads upside down.
    public static double ReadableDeg(double deg)
    {
        // The C# remainder keeps the sign, so adding 540 before the second modulo brings any input
        // into [-180, 180). For example, 200 becomes -160.
        var w = (((deg % 360) + 540) % 360) - 180;
        // The fold then moves the result into [-90, 90) with a small tolerance, so -160 becomes 20
        // and exactly 90 becomes -90.
        if (w >= 89.999999) w -= 180; else if (w < -90.000001) w += 180;
        // Adding positive zero turns -0 into +0 under IEEE arithmetic.
        return w + 0.0;   // normalise -0
    }

    /// <summary>
    /// No book is passed here, so Dashes.Of gets no custom line types to look in.
    /// </summary>
    public static double[] DashOf(string lineType) => Dashes.Of(lineType);

    /// Whether a layer draws at all: its own switches, its group's switch, and the
    /// drawing's layer clauses — both for the tab’s view and for its viewports.
    public static bool LayerShows(DraftLayer layer, IEnumerable<LayerGroup> groups,
        IEnumerable<string>? viewHides = null, IEnumerable<string>? viewportHides = null)
    {
        // A layer's own switch is checked first and overrides all the others.
        if (!layer.Visible) return false;
        if (layer.Group is { } gid)
        {
            // A group id that names no existing group leaves the layer shown.
            var g = groups.FirstOrDefault(g => g.Id == gid);
            if (g is not null && !g.Visible) return false;
        }
        // The tab's view list and the viewport's list each hide by layer id alone, so either can
        // hide a layer.
        if (viewHides is not null && viewHides.Contains(layer.Id)) return false;
        return viewportHides is null || !viewportHides.Contains(layer.Id);
    }

    /// <summary>
    /// ReadBook's FloorSlopeMarksOf returns null for a bad value and leaves the book without a
    /// count; this constant is declared here for that case.
    /// </summary>
    public const int DefaultFloorSlopeMarks = 50;
}
