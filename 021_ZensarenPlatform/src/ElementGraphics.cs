using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Element graphics in a view — cut / projection lines, halftone, cut and surface hatch and fill.
/// Each element's graphics in each view live in that view's attrs.elementGraphics: element id → its fields.</summary>
public static class ElementGraphics
{
    public const string Key = "elementGraphics";

    public static readonly string[] Fields = ["cutHatch", "cutHatchScale", "cutHatchAngle", "cutFill",
        "surfaceHatch", "surfaceHatchScale", "surfaceHatchAngle", "surfaceFill", "hatchColor", "hatchHalftone",
        "cutLine", "projectionLine", "halftone"];

    private static readonly string[] Kinds = ["plan", "section", "elevation"];

    /// <summary>One element (or a few) in one view (or a few): change that element's graphics there — a field patch (null unsets a field) or a value
    /// to replace what's there. scope: all is every plan, section and elevation.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("view.elementGraphics", "Graphics in view", (ctx, a) =>
        {
            // Ids are de-duplicated in first-seen order; with no ids array, the single element
            // argument is used, and an empty ids array fails below.
            var ids = (a["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().Distinct().ToList()
                ?? [(string?)a["element"] ?? throw new CommandException("Name the elements (ids).")];
            if (ids.Count == 0) throw new CommandException("Name the elements (ids).");
            foreach (var id in ids)
            {
                var e = ctx.Model.Get(id);
                // Views, materials and any class ending in Type are refused, so graphics rows only
                // key drawn elements.
                if (e is null || e.Class == "ZensarenView" || e.Class == "IfcMaterial" || e.Class.EndsWith("Type", StringComparison.Ordinal))
                    throw new CommandException($"„{id}” is not an element a view draws.");
            }
            var patch = a["patch"] as JsonObject;
            // A value replaces a row whole, so it is checked once up front; a null value removes
            // the element's row.
            var value = patch is null ? Check(ctx.Model, a["value"] as JsonObject) : null;
            // Only the patch's non-null fields are checked here, since null means unset; each
            // merged row is checked again per view.
            if (patch is not null) Check(ctx.Model, new JsonObject(patch.Where(kv => kv.Value is not null).Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone()))));
            var views = ViewsOf(ctx, a);
            if (views.Count == 0) throw new CommandException("There is no plan, section or elevation to change.");
            foreach (var id in views)
            {
                var (v, writeView) = GraphicsSets.Target(ctx, id);
                // The graphics are cloned, so the view's own attrs are never mutated before
                // writeView.
                var graphics = v.Attrs[Key]?.DeepClone() as JsonObject ?? new JsonObject();
                foreach (var target in ids)
                {
                    JsonObject? row;
                    if (patch is not null)
                    {
                        var cur = graphics[target]?.DeepClone() as JsonObject ?? new JsonObject();
                        foreach (var (field, set) in patch)
                        {
                            // Removing first lets a null in the patch unset the field and keeps a
                            // set field from stacking.
                            cur.Remove(field);
                            if (set is not null) cur[field] = set.DeepClone();
                        }
                        // Check returns null when nothing is left, and the row is then dropped
                        // rather than stored empty.
                        row = Check(ctx.Model, cur);
                    }
                    else row = value?.DeepClone() as JsonObject;
                    if (row is not null) graphics[target] = row; else graphics.Remove(target);
                }
                var attrs = v.CloneAttrs();
                // An empty map is removed, so a view with no overrides carries no elementGraphics
                // key.
                if (graphics.Count > 0) attrs[Key] = graphics; else attrs.Remove(Key);
                writeView(attrs);
            }
            // The count is of views written, not elements.
            return new JsonObject { ["views"] = views.Count };
        });

        r.Query("view.elementGraphicsOf", (IQueryContext q, JsonObject a) =>
        {
            var id = (string?)a["id"] ?? throw new CommandException("Name the view (id).");
            // The id 3d reads the 3D view's graphics, which commands here never target by scope
            // all.
            var v = id == "3d" ? GraphicsSets.As3dView(q.Model)
                : q.Model.Get(id) is { Class: "ZensarenView" } view ? view : throw new CommandException("Not a view.");
            var graphics = v.Attrs[Key] as JsonObject ?? new JsonObject();
            var ids = (a["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet();
            var rows = new JsonObject();
            // Rows are cloned, so callers cannot alter the model's nodes through the result.
            foreach (var (target, row) in graphics) if (ids is null || ids.Contains(target)) rows[target] = row?.DeepClone();
            return new JsonObject { ["rows"] = rows, ["fields"] = new JsonArray(Fields.Select(f => (JsonNode)f).ToArray()) };
        });
    }

    /// <summary>A row's cut and projection lines: { cut, projection }, each with its color, weight and pattern where set;
    /// null where the row has neither.</summary>
    public static JsonObject? LinesOf(JsonObject? row)
    {
        if (row is null) return null;
        JsonObject? lines = null;
        // Each line field maps to its output name: cutLine to cut, projectionLine to projection.
        foreach (var (field, name) in new[] { ("cutLine", "cut"), ("projectionLine", "projection") })
            if (MaterialLine.From(row[field]) is { } line)
            {
                var l = new JsonObject();
                if (line.Color is not null) l["color"] = line.Color;
                if (line.Weight is { } weight) l["weight"] = weight;
                if (line.LineType is not null) l["pattern"] = line.LineType;
                (lines ??= [])[name] = l;
            }
        return lines;
    }

    /// <summary>A row → the internal shape: each known key's value is checked (a hatch's pattern has to exist, '' or none kept as none; a scale
    /// is over 0; an angle is in degrees, kept within the circle; a fill or hatch colour is #rrggbb; a halftone is true or false; a line goes
    /// through the standard-line check); null where nothing is left.</summary>
    public static JsonObject? Check(IModelView m, JsonObject? row)
    {
        if (row is null) return null;
        var o = new JsonObject();
        foreach (var (key, value) in row)
        {
            // Unknown keys fail the whole row, even ones holding null.
            if (!Fields.Contains(key)) throw new CommandException($"„{key}” is not a field of an element's graphics ({string.Join(", ", Fields)}).");
            if (value is null) continue;
            o[key] = key switch
            {
                "cutHatch" or "surfaceHatch" => ((string?)value is "" or "none" ? "none" : HatchLibrary.Find((string?)value ?? "", DraftingResources.Patterns(m))?.Name ?? throw new CommandException($"There is no hatch pattern „{(string?)value}”.")),
                "cutHatchScale" or "surfaceHatchScale" => Json.Number(value) is { } s && s > 0 && s <= 10000 && double.IsFinite(s) ? s : throw new CommandException("A hatch's scale is over 0 (1: the pattern's own)."),
                "cutHatchAngle" or "surfaceHatchAngle" => Json.Number(value) is { } angle && double.IsFinite(angle) ? Math.Round((angle % 360 + 360) % 360, 6) : throw new CommandException("A hatch's angle is in degrees."),
                "cutFill" or "surfaceFill" when ((string?)value is "" or "none") => (JsonNode)"none",
                "hatchColor" or "cutFill" or "surfaceFill" when (string?)value is not { } fill || !HexColor.IsColour(fill, false, false) => throw new CommandException($"An element's {key} is a colour (#rrggbb){(key == "hatchColor" ? "" : " or none")}."),
                "hatchColor" or "cutFill" or "surfaceFill" => ((string)value!).ToLowerInvariant(),
                "halftone" or "hatchHalftone" => value is JsonValue jv && jv.TryGetValue<bool>(out var flag) ? flag : throw new CommandException($"An element's {key} is true or false."),
                _ => DraftingResources.CheckStandardLine(m, value, "An element's graphics", key == "cutLine" ? "its cut line" : "its projection line"),
            };
            // A checker returning null drops the key instead of storing null.
            if (o[key] is null) o.Remove(key);
        }
        // halftone off is the default.
        foreach (var key in new[] { "halftone" })
            if (o[key] is JsonValue jv && jv.TryGetValue<bool>(out var on) && !on) o.Remove(key);
        return o.Count > 0 ? o : null;
    }

    /// <summary>The views an element-graphics change goes to: the named view or views — or, with scope all, every plan, section and
    /// elevation that has no viewId.</summary>
    private static List<string> ViewsOf(ICommandContext ctx, JsonObject a)
        => (string?)a["scope"] == "all"
            ? [.. ctx.Model.OfClass("ZensarenView").Where(v => Kinds.Contains(v.Str("kind") ?? "plan") && v.Str("viewId") is null).Select(v => v.Id)]
            : a["views"] is JsonArray many ? [.. many.Select(x => (string?)x).OfType<string>().Distinct()] : [(string?)a["id"] ?? throw new CommandException("Name the view (id), the views, or scope: all.")];
}
