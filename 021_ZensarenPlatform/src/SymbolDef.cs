using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>A library symbol's declaration: its scale (<c>annotation</c>, paper mm, or <c>model</c>,
/// the building's mm), its category, the items it draws — <c>line</c> <c>rect</c> <c>polyline</c>
/// <c>circle</c> <c>arc</c> <c>text</c> <c>table</c> — the attributes it shows, and an optional
/// description and layers.</summary>
public sealed record SymbolDef(
    string Scale, string Category, JsonArray Items,
    IReadOnlyList<SymbolAttribute> Attributes, string? Description = null,
    JsonArray? Layers = null)
{
    /// <summary>The sizes a symbol is placed at: its paper in millimetres, or the building's.</summary>
    public static readonly string[] Scales = { "annotation", "model" };

    /// <summary>The kinds of item a symbol draws — the whole grammar, checked while uploading.</summary>
    public static readonly string[] ItemTypes = { "line", "rect", "polyline", "circle", "arc", "text", "table" };

    /// <summary>A symbol has at most this many items.</summary>
    public const int MaxItems = 4000;

    /// <summary>No coordinate above this, in millimetres.</summary>
    public const double MaxReach = 100000;

    /// <summary>The groups symbols are listed under, in order.</summary>
    public static readonly string[] Categories =
    {
        "annotation", "north", "section", "elevation", "level", "grid", "callout", "revision",
        "break", "furniture", "sanitary", "electrical", "fire", "landscape", "other"
    };

    public JsonObject ToJson()
    {
        JsonObject o = new()
        {
            ["scale"] = Scale, ["category"] = Category, ["items"] = Items.DeepClone(),
            ["attributes"] = new JsonArray(Attributes.Select(a => a.ToJson()).ToArray()),
        };
        // Layers and description are left out when empty, and From reads an empty layers array
        // back as null.
        if (Layers is { Count: > 0 }) { o["layers"] = Layers.DeepClone(); }
        if (Description is { Length: > 0 }) { o["description"] = Description; }
        return o;
    }

    /// <summary>A stored record back as a declaration, read loosely: a scale other than model is
    /// annotation, a missing category is other. Null when the node is not an object.</summary>
    public static SymbolDef? From(JsonNode? n)
    {
        if (n is not JsonObject m) { return null; }
        string scale = (string?)m["scale"] == "model" ? "model" : "annotation";
        string category = (string?)m["category"] is { Length: > 0 } c ? c : "other";
        JsonArray attributes = m["attributes"] as JsonArray ?? new JsonArray();
        // Attributes the grammar cannot read are dropped silently here, whereas Parse throws on
        // them.
        List<SymbolAttribute> definitions = attributes.Select(SymbolAttribute.From).OfType<SymbolAttribute>().ToList();
        // This local holds the items array, not the layers; the layers are read separately from
        // "layers" below.
        JsonArray? layers = m["items"] as JsonArray;
        return new SymbolDef(
            scale, category, layers?.DeepClone() as JsonArray ?? new JsonArray(), definitions,
            (string?)m["description"],
            m["layers"] as JsonArray is { Count: > 0 } l ? l.DeepClone() as JsonArray : null);
    }

    /// <summary>The declaration out of an uploaded package: its scale, its category, its items and
    /// its attributes, each item and attribute checked. Throws <see cref="CommandException"/>.</summary>
    public static SymbolDef Parse(JsonNode? n)
    {
        if (n is not JsonObject m) { throw new CommandException("A symbol is an object: its scale, category and items."); }
        // A missing scale passes here and From then reads it as annotation; only a scale that is
        // present and not in Scales is rejected.
        if (m["scale"] is { } s && !Scales.Contains((string?)s)) { throw new CommandException("A symbol's scale is annotation (paper mm) or model (the building's mm)."); }
        JsonArray items = m["items"] as JsonArray ?? throw new CommandException("A symbol needs its items (a list).");
        if (items.Count == 0) { throw new CommandException("A symbol draws something: it needs one item at least."); }
        if (items.Count > MaxItems) { throw new CommandException($"A symbol has at most {MaxItems} items."); }
        JsonArray cleaned = new();
        for (int i = 0; i < items.Count; i++) { cleaned.Add(CheckItem(items[i], i + 1)); }
        List<SymbolAttribute> defs = new();
        foreach (JsonNode? a in m["attributes"] as JsonArray ?? new JsonArray())
        {
            SymbolAttribute attr = SymbolAttribute.From(a) ?? throw new CommandException("An attribute is {key, label?, default?}: its key letters, digits and _ only.");
            // Keys are compared ignoring case, so "Ref" and "ref" count as a duplicate.
            if (defs.Any(x => x.Key.Equals(attr.Key, StringComparison.OrdinalIgnoreCase))) { throw new CommandException($"The attribute „{attr.Key}” is there twice."); }
            defs.Add(attr);
        }
        SymbolDef declared = From(m)!;
        // Parse reuses From for scale, category, description and layers, so these fields follow
        // its loose reading; only items and attributes come from the checked lists built above. A
        // category over 40 characters is cut to its first 40.
        return declared with { Items = cleaned, Attributes = defs, Category = declared.Category.Length > 40 ? declared.Category[..40] : declared.Category };
    }

    private static double Real(string k, JsonObject m, int index, string type)
    {
        // A missing or unreadable value and a non-finite one both produce the "needs its" message.
        double v = Zensaren.Model.Json.Number(m[k]) ?? throw new CommandException($"Item {index} ({type}) needs its {k} (mm).");
        if (!double.IsFinite(v)) { throw new CommandException($"Item {index} ({type}) needs its {k} (mm)."); }
        if (Math.Abs(v) > MaxReach) { throw new CommandException($"Item {index} ({type}) reaches too far ({k})."); }
        return v;
    }

    private static void Point(JsonNode? p, string k, int index, string type)
    {
        // A point is exactly two finite numbers; three coordinates, strings that Number cannot
        // read, or NaN are all rejected by the throw below.
        if (p is JsonArray { Count: 2 } a && Zensaren.Model.Json.Number(a[0]) is { } x && Zensaren.Model.Json.Number(a[1]) is { } y
            && double.IsFinite(x) && double.IsFinite(y))
        {
            if (Math.Abs(x) > MaxReach || Math.Abs(y) > MaxReach) { throw new CommandException($"Item {index} ({type}) reaches too far."); }
            return;
        }
        throw new CommandException($"Item {index} ({type}) needs its {k} as [x, y] (mm).");
    }

    private static JsonObject CheckItem(JsonNode? n, int index)
    {
        if (n is not JsonObject m) { throw new CommandException($"Item {index} is not an object."); }
        string type = (string?)m["type"] ?? "";
        // A missing type becomes the empty string, which is not in ItemTypes, so it is rejected
        // with the same message as an unknown type.
        if (!ItemTypes.Contains(type)) { throw new CommandException($"Item {index} is not a kind of item ({string.Join(", ", ItemTypes)})."); }
        switch (type)
        {
            case "line":
                Point(m["a"], "a", index, "line"); Point(m["b"], "b", index, "line");
                break;
            case "rect":
                Real("x", m, index, "rect"); Real("y", m, index, "rect");
                // Both w and h are read through Real, so each must be present, finite and within
                // MaxReach before its sign is checked. Zero or negative sizes are rejected.
                if (Real("w", m, index, "rect") <= 0 || Real("h", m, index, "rect") <= 0) { throw new CommandException($"Item {index} (rect) has a width and a height above 0."); }
                break;
            case "polyline":
                if (m["pts"] is not JsonArray pts || pts.Count < 2) { throw new CommandException($"Item {index} (polyline) needs two points at least."); }
                foreach (JsonNode? p in pts) { Point(p, "points", index, "polyline"); }
                break;
            case "circle":
                Point(m["c"], "centre", index, "circle");
                if (Real("r", m, index, "circle") <= 0) { throw new CommandException($"Item {index} (circle) has a radius above 0."); }
                break;
            case "arc":
                Point(m["c"], "centre", index, "arc");
                if (Real("r", m, index, "arc") <= 0) { throw new CommandException($"Item {index} (arc) has a radius above 0."); }
                // Start and end are only required to be finite and within MaxReach; no relation
                // between them is checked.
                Real("start", m, index, "arc"); Real("end", m, index, "arc");
                break;
            case "table":
                Point(m["at"], "at", index, "table");
                if (m["table"] is not JsonObject t || t["rows"] is not JsonArray rows || rows.Count == 0 || t["cols"] is not JsonArray cols || cols.Count == 0)
                { throw new CommandException($"Item {index} (table) needs its table: its rows and columns."); }
                // Only the row and column counts are bounded (at most 500 rows and 100 columns);
                // the cells themselves are not checked.
                if (rows.Count > 500 || cols.Count > 100) { throw new CommandException($"Item {index} (table) has too many rows or columns."); }
                break;
            case "text":
                Point(m["at"], "at", index, "text");
                if (m["text"] is not JsonValue) { throw new CommandException($"Item {index} (text) needs its text."); }
                // The height is optional, but when present it must be a number in (0, 10000]; a
                // non-numeric height fails the same way as an out-of-range one.
                if (m["h"] is { } th && Zensaren.Model.Json.Number(th) is not (> 0 and <= 10000)) { throw new CommandException($"Item {index} (text): a height is above 0."); }
                break;
        }
        // The dash applies to every item type. Each entry must lie in (0, 1000) mm, so an empty
        // dash array passes.
        if (m["dash"] is JsonArray d && d.Any(x => Zensaren.Model.Json.Number(x) is not (> 0 and < 1000))) { throw new CommandException($"Item {index}: a dash is lengths above 0 (mm)."); }
        // The returned item is a deep copy, so the stored declaration does not share nodes with
        // the uploaded document.
        return (JsonObject)m.DeepClone();
    }
}

/// <summary>One attribute a symbol declares: its key, its label and its default value.</summary>
public sealed record SymbolAttribute(string Key, string Label, string Default)
{
    public JsonObject ToJson() => new() { ["key"] = Key, ["label"] = Label, ["default"] = Default };

    /// <summary>«{key, label?, default?}» — the key letters/digits/underscore only, at most 40 of
    /// them; the label falls back to the key; null on one the grammar does not read.</summary>
    public static SymbolAttribute? From(JsonNode? n)
    {
        if (n is not JsonObject o) { return null; }
        string? key = ((string?)o["key"])?.Trim();
        // The key must be 1 to 40 characters after trimming, each a letter, digit or underscore.
        if (key is not { Length: > 0 and <= 40 } || !key.All(c => char.IsLetterOrDigit(c) || c == '_')) { return null; }
        string? label = ((string?)o["label"])?.Trim();
        // A default that is not a string, such as 5, is kept as its JSON text; a missing default
        // becomes the empty string.
        return new SymbolAttribute(key, label is { Length: > 0 } ? label : key, o["default"]?.ToString() ?? "");
    }
}
