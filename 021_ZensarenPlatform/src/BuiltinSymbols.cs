/*
 * Holds a fixed catalogue of annotation symbols, each built as JSON drawing items from small
 * helper factories and wrapped with its attributes into a SymbolDef. Every entry's id starts with
 * Prefix, which lets Is tell these definitions apart from others and lets Find look one up by
 * exact id. The catalogue is built once, when the class is first used, and is then only read.
 */
namespace Zensaren.Platform;

/// <summary>The annotation symbols that come with Zensaren, as built-in definitions:
/// north arrow, callout and section bubble, elevation marks, revision
/// triangles, break lines, spot levels, level markers and the grid bubbles.</summary>
public static class BuiltinSymbols
{
    /// <summary>The ids of built-in symbols are namespaced thus, so that they
    /// can be told apart from other definitions.</summary>
    public const string Prefix = "builtin:sym:";

    /// <summary>
    /// A null id gives false instead of throwing, and the prefix match is ordinal, so it is
    /// case-sensitive and independent of culture.
    /// </summary>
    public static bool Is(string? id) => id?.StartsWith(Prefix, StringComparison.Ordinal) is true;

    /// <summary>
    /// Turns each point into a two-element [x, y] array with both coordinates rounded to three
    /// decimals; for example, (4.2426, -5.6569) is stored as [4.243, -5.657].
    /// </summary>
    private static System.Text.Json.Nodes.JsonArray P(params (double x, double y)[] pts) => new(
        pts.Select(p => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonArray(
            (System.Text.Json.Nodes.JsonNode)Math.Round(p.x, 3),
            (System.Text.Json.Nodes.JsonNode)Math.Round(p.y, 3))).ToArray());

    /// <summary>
    /// The fill key is written only when fill is not null, so an unfilled shape has no fill entry
    /// at all. The w argument becomes the stroke width, and zero is passed where a shape should
    /// have no outline width.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Poly(bool closed, string? fill, double w, params (double x, double y)[] pts)
    {
        var o = new System.Text.Json.Nodes.JsonObject
            { ["type"] = "polyline", ["pts"] = P(pts), ["closed"] = closed, ["stroke"] = w };
        if (fill is not null) o["fill"] = fill;
        return o;
    }

    /// <summary>
    /// A single-point array is built through P so that the endpoints get the same rounding as
    /// polylines. Its first element is then deep-cloned because a JsonNode can have only one
    /// parent, and attaching the node while the array still owns it would throw.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Line(double x0, double y0, double x1, double y1, double w = 0.25) =>
        new() { ["type"] = "line", ["a"] = P((x0, y0))[0]!.DeepClone(), ["b"] = P((x1, y1))[0]!.DeepClone(), ["w"] = w };

    /// <summary>
    /// Unlike P, the centre and radius are stored exactly as given, without rounding. As with Poly,
    /// the fill key appears only when a fill is passed.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Circle(double x, double y, double r, double w = 0.25, string? fill = null)
    {
        var o = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "circle",
            ["c"] = new System.Text.Json.Nodes.JsonArray((System.Text.Json.Nodes.JsonNode)x, (System.Text.Json.Nodes.JsonNode)y),
            ["r"] = r, ["stroke"] = w,
        };
        if (fill is not null) o["fill"] = fill;
        return o;
    }

    /// <summary>
    /// The text is stored as written, so placeholders such as {attr.number} stay literal in the
    /// JSON. Unless told otherwise, a label is centred horizontally, sits on its bottom edge and is
    /// not bold.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Text(double x, double y, string text, double h,
        string align = "middle", string valign = "bottom", bool bold = false) => new()
        {
            ["type"] = "text", ["at"] = new System.Text.Json.Nodes.JsonArray((System.Text.Json.Nodes.JsonNode)x, (System.Text.Json.Nodes.JsonNode)y),
            ["text"] = text, ["h"] = h, ["align"] = align, ["valign"] = valign, ["bold"] = bold,
        };

    /// <summary>
    /// Pairs an attribute key with its display label and default value; the key is the name that
    /// {attr.key} placeholders refer to.
    /// </summary>
    private static SymbolAttribute A(string key, string label, string def) => new(key, label, def);

    /// <summary>
    /// The item nodes are adopted by the new JsonArray, so each node must be newly built and not
    /// already attached elsewhere, as every helper call here ensures. The kind is always
    /// "annotation", and the last SymbolDef argument is always null.
    /// </summary>
    private static SymbolDef Def(string category, string description, System.Text.Json.Nodes.JsonNode[] items,
        params SymbolAttribute[] attrs) => new("annotation", category, new System.Text.Json.Nodes.JsonArray(items), attrs, description, null);

    /// <summary>
    /// Each {attr.x} placeholder has a matching attribute declared with A in the same entry; for
    /// example, the callout uses number and sheet and declares both, with defaults "1" and "A-101".
    /// Placeholders in the level, grid and point namespaces have no declared attribute here.
    /// </summary>
    public static readonly IReadOnlyList<Builtin> All =
    [
        new(Prefix + "north-arrow", "North arrow", Def("north", "An arrow pointing north, its left half black, N over its tip. Turn it to the project's north.", [
            Poly(true, "byInstance", 0.25, (0, 10), (-4, -6), (0, -2)),
            Poly(true, null, 0.25, (0, 10), (4, -6), (0, -2), (-4, -6)),
            Text(0, 11.5, "N", 3.5, "middle", "bottom", true),
        ])),
        new(Prefix + "north-arrow-circle", "North arrow (circle)", Def("north", "A circle with a black arrow through it and N above.", [
            Circle(0, 0, 8), Poly(true, "byInstance", 0.25, (0, 8), (-3, -6), (0, -3.5), (3, -6)),
            Text(0, 9.5, "N", 3.5, "middle", "bottom", true),
        ])),
        new(Prefix + "callout", "Callout bubble", Def("callout", "A bubble with the detail's number over the sheet it is drawn on.", [
            Circle(0, 0, 6), Line(-6, 0, 6, 0),
            Text(0, 1.2, "{attr.number}", 3, "middle", "bottom", true),
            Text(0, -4.3, "{attr.sheet}", 2.2, "middle", "bottom", false),
        ], A("number", "Number", "1"), A("sheet", "Sheet", "A-101"))),
        new(Prefix + "section-head", "Section head (bubble and arrow)", Def("section", "A bubble with the section's number and sheet, and a black arrow along the way it looks (+y).", [
            Poly(true, "byInstance", 0, (-4.24, 4.24), (0, 9.5), (4.24, 4.24)),
            Circle(0, 0, 6, 0.25, "#ffffff"), Line(-6, 0, 6, 0),
            Text(0, 1.2, "{attr.number}", 3, "middle", "bottom", true),
            Text(0, -4.3, "{attr.sheet}", 2.2, "middle", "bottom", false),
        ], A("number", "Number", "1"), A("sheet", "Sheet", "A-101"))),
        new(Prefix + "elevation-mark", "Elevation mark", Def("elevation", "A circle and a black arrow looking +y, the elevation's number inside.", [
            Poly(true, "byInstance", 0, (-5.66, 5.66), (0, 11.3), (5.66, 5.66)),
            Circle(0, 0, 8, 0.25, "#ffffff"),
            Text(0, 0, "{attr.number}", 3, "middle", "middle", true),
        ], A("number", "Number", "1"))),
        new(Prefix + "revision", "Revision triangle", Def("revision", "A triangle with the revision's number.", [
            Poly(true, null, 0.25, (-4, -3), (4, -3), (0, 4)),
            Text(0, -1.9, "{attr.rev}", 2.5, "middle", "bottom", false),
        ], A("rev", "Revision", "1"))),
        new(Prefix + "break-line", "Break line", Def("break", "A straight line with a zigzag in its middle, 30 mm long.", [
            Poly(false, null, 0.25, (-15, 0), (-2, 0), (-1, 3), (1, -3), (2, 0), (15, 0)),
        ])),
        new(Prefix + "spot-level", "Spot level", Def("level", "A small open triangle standing on a point, its level beside: read from the model in sections and elevations, the plan's level in plans.", [
            Poly(true, null, 0.25, (0, 0), (-1.7, 3), (1.7, 3)),
            Line(-3, 0, 3, 0),
            Text(2.4, 3.4, "{point.elevation}", 2.5, "start", "bottom", false),
        ])),
        new(Prefix + "level-open", "Level marker (open)", Def("level", "An open triangle on the level line, the level's name and elevation beside it.", [
            Poly(true, null, 0.25, (0, 0), (-2.9, 5), (2.9, 5)),
            Text(3.9, 1, "{level.name} {level.elevation}", 2.5, "start", "bottom", false),
        ])),
        new(Prefix + "level-half", "Level marker (half black)", Def("level", "A triangle one half black, as the Romanian standard has it.", [
            Poly(true, "byInstance", 0, (0, 0), (-2.9, 5), (0, 5)),
            Poly(true, null, 0.25, (0, 0), (-2.9, 5), (2.9, 5)),
            Line(0, 0, 0, 5),
            Text(3.9, 1, "{level.name} {level.elevation}", 2.5, "start", "bottom", false),
        ])),
        new(Prefix + "grid-circle", "Grid bubble (circle)", Def("grid", "A circle with the axis' label, its insertion point where the axis ends.", [
            Circle(0, 5, 5), Text(0, 5, "{grid.label}", 3.5, "middle", "middle", true),
        ])),
        new(Prefix + "grid-square", "Grid bubble (square)", Def("grid", "A square with the axis' label.", [
            new System.Text.Json.Nodes.JsonObject { ["type"] = "rect", ["x"] = -5, ["y"] = 0, ["w"] = 10, ["h"] = 10, ["stroke"] = 0.25 },
            Text(0, 5, "{grid.label}", 3.5, "middle", "middle", true),
        ])),
    ];

    /// <summary>
    /// A linear search with exact, case-sensitive string equality that returns null when no entry
    /// matches; the id is not checked for the prefix first.
    /// </summary>
    public static Builtin? Find(string id) => All.FirstOrDefault(b => b.Id == id);

    /// <summary>
    /// As a record, two Builtin values with equal members compare equal.
    /// </summary>
    public sealed record Builtin(string Id, string Name, SymbolDef Def);
}
