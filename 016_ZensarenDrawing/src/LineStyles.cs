using System.Globalization;
using System.Text.Json.Nodes;
using Jn = Zensaren.Model.Json;

namespace Zensaren.Drawing;

/// <summary>A line's own style: a pen number (1–16), a #rrggbb colour and a pattern name; each
/// part is optional and an unset part leaves the resolved style's in place.</summary>
public sealed record LineStyleSpec(int? Pen, string? Color, string? Pattern = null)
{
    /// <summary>True when the spec sets nothing.</summary>
    public bool Empty => Pen is null && Color is null && Pattern is null;

    /// <summary>Reads <c>{pen, color, pattern}</c>; null when the node is not an object.</summary>
    public static LineStyleSpec? From(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        static string? Text(JsonNode? v) => v is JsonValue j && j.TryGetValue<string>(out var s) && s.Trim() is { Length: > 0 } t ? t : null;
        return new LineStyleSpec(Jn.Number(o["pen"]) is { } p && double.IsFinite(p) ? (int)Math.Round(p) : null,
            Text(o["color"]), Text(o["pattern"]));
    }
}

/// <summary>A line style resolved for drawing: its paper width in mm, colour and dash; a null part
/// leaves the drawing's default.</summary>
public sealed record ResolvedLine(double? WidthMm, string? Color, double[]? Dash);

/// <summary>
/// The project's object styles: which drawing category a class belongs to, the line roles each
/// category styles (a pen, colour and pattern per role), the pen table that turns a pen number
/// into a paper width by scale, and the resolver that a view draws its lines with.
/// </summary>
public static class LineStyles
{
    /// <summary>The line roles an object style can set.</summary>
    public static readonly string[] Roles = ["cut", "separation", "projection", "hidden", "overhead", "beyond"];

    /// <summary>The built-in line patterns; "solid" draws without dashes.</summary>
    public static readonly string[] Patterns = ["solid", "dashed", "hidden", "center", "dotted", "dashdot", "dashdotdot"];

    /// <summary>The classes of each drawing category.</summary>
    private static readonly (string Category, string[] Classes)[] Map =
    [
        ("walls", ["IfcWall", "IfcWallStandardCase", "IfcCurtainWall", "IfcChimney", "ZensarenRetainingWall", "ZensarenWallSweep"]),
        ("doors", ["IfcDoor", "ZensarenGate"]),
        ("windows", ["IfcWindow"]),
        ("slabs", ["IfcSlab", "ZensarenBalcony"]),
        ("roofs", ["IfcRoof"]),
        ("coverings", ["IfcCovering", "ZensarenCeiling", "ZensarenRoomFinish", "ZensarenSkirting"]),
        ("columns", ["IfcColumn"]),
        ("beams", ["IfcBeam", "ZensarenSteelMember"]),
        ("stairs", ["IfcStair", "IfcStairFlight", "IfcRamp", "IfcRampFlight", "ZensarenUnderStair"]),
        ("railings", ["IfcRailing", "ZensarenRailing"]),
        ("furniture", ["IfcFurniture", "IfcFurnishingElement", "IfcTransportElement"]),
        ("mep", ["IfcDistributionElement", "IfcFlowSegment", "IfcFlowFitting", "IfcFlowTerminal", "IfcFlowController",
            "IfcPipeSegment", "IfcPipeFitting", "IfcDuctSegment", "IfcDuctFitting", "IfcCableSegment",
            "IfcCableCarrierSegment", "IfcCableCarrierFitting", "IfcValve", "IfcPump", "IfcFan", "IfcBoiler", "IfcTank",
            "IfcBurner", "IfcFilter", "IfcFlowMeter", "IfcAirTerminal", "IfcLightFixture", "IfcOutlet",
            "IfcSanitaryTerminal", "IfcWasteTerminal", "IfcSpaceHeater", "IfcFireSuppressionTerminal",
            "IfcElectricDistributionBoard", "IfcSwitchingDevice", "IfcSensor", "IfcAlarm", "IfcUnitaryEquipment",
            "IfcUnitaryControlElement", "IfcDistributionChamberElement", "ZensarenDownpipe", "ZensarenExhaustFan"]),
        ("spaces", ["IfcSpace"]),
        ("site", ["IfcSite", "IfcGeographicElement", "IfcEarthworksCut", "IfcEarthworksFill", "IfcPavement", "IfcKerb",
            "IfcCourse", "ZensarenKerb", "ZensarenPlanting", "ZensarenHardscape", "ZensarenSiteFeature", "ZensarenEntourage"]),
        ("rebar", ["IfcReinforcingBar", "ZensarenRebar", "ZensarenRebarRun", "ZensarenRebarSet"]),
        ("formwork", ["ZensarenFormwork", "ZensarenScaffold"]),
        ("steelConnections", ["ZensarenSteelNode", "IfcMechanicalFastener", "IfcFastener", "IfcDiscreteAccessory"]),
        ("linework", ["IfcAnnotation"]),
        ("other", ["IfcMember", "IfcPlate", "IfcFooting", "IfcPile", "IfcBuildingElementProxy", "IfcBuildingElementPart",
            "IfcElementAssembly", "IfcShadingDevice"]),
    ];

    private static readonly Dictionary<string, string> ByClass =
        Map.SelectMany(m => m.Classes.Select(c => (c, m.Category))).ToDictionary(x => x.c, x => x.Category, StringComparer.Ordinal);

    /// <summary>The drawing categories, in display order.</summary>
    public static readonly string[] Categories = [.. Map.Select(m => m.Category)];

    /// <summary>The drawing category of a class, or null when it has none.</summary>
    public static string? CategoryOf(string? cls) => cls is not null && ByClass.TryGetValue(cls, out var c) ? c : null;

    /// <summary>The dashes of a pattern name; solid (empty) when unknown.</summary>
    public static double[] DashOf(string pattern) => Dashes.Of(pattern);

    /// <summary>The field-wise merge of two specs: what <paramref name="over"/> sets wins.</summary>
    public static LineStyleSpec Merge(LineStyleSpec over, LineStyleSpec? under) =>
        new(over.Pen ?? under?.Pen, over.Color ?? under?.Color, over.Pattern ?? under?.Pattern);

    /// <summary>A pen table: its scales (the 1:N denominators) and, per pen, the paper width in mm
    /// at each scale.</summary>
    public sealed record PenTable(IReadOnlyList<int> Scales, IReadOnlyList<IReadOnlyList<double>> Widths);

    /// <summary>The number of pens a table holds.</summary>
    public const int PenCount = 16;

    private static readonly int[] DefaultScales = [10, 20, 50, 100, 200, 500];
    private static readonly double[] DefaultWidths =
        [0.05, 0.1, 0.13, 0.18, 0.25, 0.35, 0.5, 0.7, 1.0, 1.4, 2.0, 2.5, 3.0, 3.5, 4.0, 5.0];

    /// <summary>The application's own table: each pen one width at every scale.</summary>
    public static PenTable DefaultPenTable() =>
        new(DefaultScales, [.. DefaultWidths.Select(w => (IReadOnlyList<double>)DefaultScales.Select(_ => w).ToList())]);

    /// <summary>Reads <c>{scales, widths}</c>; null when it is absent or not a whole table (positive
    /// whole scales, sixteen rows, one width over 0 and up to 10 mm per scale).</summary>
    public static PenTable? ReadTable(JsonNode? n)
    {
        if (n is not JsonObject o || o["scales"] is not JsonArray sa || o["widths"] is not JsonArray wa) return null;
        var scales = new List<int>();
        foreach (var s in sa)
            if (Jn.Number(s) is { } v && v >= 1 && v == Math.Floor(v) && v <= 100000) scales.Add((int)v); else return null;
        if (scales.Count == 0 || scales.Distinct().Count() != scales.Count || wa.Count != PenCount) return null;
        var rows = new List<IReadOnlyList<double>>();
        foreach (var r in wa)
        {
            if (r is not JsonArray ra || ra.Count != scales.Count) return null;
            var row = new List<double>();
            foreach (var w in ra)
                if (Jn.Number(w) is { } x && x > 0 && x <= 10) row.Add(x); else return null;
            rows.Add(row);
        }
        return new PenTable(scales, rows);
    }

    /// <summary>The table's JSON form, as <see cref="ReadTable"/> reads it.</summary>
    public static JsonObject ToJson(PenTable t) => new()
    {
        ["scales"] = new JsonArray([.. t.Scales.Select(s => (JsonNode)s)]),
        ["widths"] = new JsonArray([.. t.Widths.Select(r => (JsonNode)new JsonArray([.. r.Select(w => (JsonNode)w)]))]),
    };

    /// <summary>A pen's paper width at a drawing scale: the column of the table's scale nearest to it
    /// (by ratio); a pen outside the table takes the nearest pen.</summary>
    public static double PenWidth(PenTable table, int pen, double scale)
    {
        var row = table.Widths[Math.Clamp(pen, 1, table.Widths.Count) - 1];
        var s = scale > 0 && double.IsFinite(scale) ? scale : 100;
        var col = Enumerable.Range(0, table.Scales.Count).MinBy(i => Math.Abs(Math.Log(table.Scales[i] / s)));
        return row[col];
    }

    private static JsonObject? Row(JsonObject? o, string? key) => key is null ? null : o?[key] as JsonObject;

    /// <summary>Resolves the style of a line by its role, its element's class and its element id.</summary>
    public delegate ResolvedLine? Resolver(string role, string cls, string? element);

    /// <summary>
    /// The resolver of a view: an element's own line (<c>elements[id][role]</c>: color, weight in mm,
    /// pattern) outranks its category's row in the view's graphics (<c>categories[cat][role]</c>),
    /// which outranks the project's object style (<c>objectStyles[cat][role]</c>: pen, color, pattern);
    /// each part separately. Null where nothing sets anything.
    /// </summary>
    public static Resolver For(JsonObject? objectStyles, JsonObject? categories, JsonObject? elements,
        PenTable? table, double scale, IReadOnlyList<LineTypeDef>? lineTypes = null)
    {
        var pens = table ?? DefaultPenTable();
        ResolvedLine? Read(JsonNode? n)
        {
            if (n is not JsonObject o) return null;
            double? width = Jn.Number(o["weight"]) is { } w && w > 0 && w <= 10 ? w
                : Jn.Number(o["pen"]) is { } p && double.IsFinite(p) ? PenWidth(pens, (int)Math.Round(p), scale) : null;
            var color = o["color"] is JsonValue cv && cv.TryGetValue<string>(out var c) && c.Length > 0 ? c : null;
            var pattern = o["pattern"] is JsonValue pv && pv.TryGetValue<string>(out var ps) && ps.Length > 0 ? ps : null;
            return width is null && color is null && pattern is null ? null
                : new ResolvedLine(width, color, pattern is null ? null : Dashes.Of(pattern, lineTypes));
        }
        return (role, cls, element) =>
        {
            var cat = CategoryOf(cls);
            ResolvedLine? r = null;
            foreach (var n in new[] { Row(elements, element)?[role], Row(categories, cat)?[role], Row(objectStyles, cat)?[role] })
                if (Read(n) is { } x)
                    r = r is null ? x : new ResolvedLine(r.WidthMm ?? x.WidthMm, r.Color ?? x.Color, r.Dash ?? x.Dash);
            return r;
        };
    }
}
