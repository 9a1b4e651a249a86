using System.Collections.Generic;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Orders strings the way people read them: runs of digits compare by their value,
/// everything else one character at a time, ignoring case.
/// </summary>
internal sealed class NaturalOrder : IComparer<string>
{
    /// <summary>The one comparer there needs to be.</summary>
    public static readonly NaturalOrder Instance = new();

    public int Compare(string? a, string? b)
    {
        // Null compares as an empty string, so null and "" are equal and sort before anything
        // else.
        a ??= "";
        b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            // A digit run is taken as a number only when both strings have one at the same point;
            // a digit against a letter compares as characters.
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                var startA = i;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                var startB = j;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                // Leading zeros are dropped so "007" and "7" compare equal as numbers; a run of
                // only zeros becomes empty and sorts below any other number.
                var numberA = a.Substring(startA, i - startA).TrimStart('0');
                var numberB = b.Substring(startB, j - startB).TrimStart('0');
                // With no leading zeros, a longer digit run is the larger number, and equal
                // lengths compare digit by digit, so runs of any length never overflow: "9" < "10"
                // because length 1 < 2.
                var c = numberA.Length == numberB.Length
                    ? string.CompareOrdinal(numberA, numberB)
                    : numberA.Length.CompareTo(numberB.Length);
                // Equal numbers fall through and comparison goes on after both runs, so "a01b" and
                // "a1b" compare equal.
                if (c != 0) return c;
            }
            else
            {
                var c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (c != 0) return c;
                i++;
                j++;
            }
        }
        // When one string runs out first, the one with characters left sorts after, so "a" < "ab";
        // when both are used up the result is 0.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}

/// <summary>
/// The frame round a sheet: whether it shows, and its margins in mm (0 to 60, 10 by default).
/// </summary>
public sealed record TitleBlockFrame(bool Show = true, double Left = 10, double Top = 10,
    double Right = 10, double Bottom = 10)
{
    /// <summary>The frame as JSON.</summary>
    public JsonObject ToJson() => new()
    {
        ["show"] = Show,
        ["left"] = Left,
        ["top"] = Top,
        ["right"] = Right,
        ["bottom"] = Bottom
    };

    /// <summary>The frame of a <c>titleBlock</c> node.</summary>
    public static TitleBlockFrame From(JsonNode? n)
    {
        // Anything but an object gives the default frame: shown, with 10 mm margins.
        if (n is not JsonObject o) return new(true, 10, 10, 10, 10);
        // A missing or non-numeric margin becomes 10, and every margin is held between 0 and 60
        // mm.
        static double Side(JsonNode? x) => Math.Clamp(Json.Number(x) ?? 10, 0, 60);
        return new(
            o["show"] is not JsonValue v || !v.TryGetValue<bool>(out var s) || s, Side(o["left"]), Side(o["top"]),
            Side(o["right"]), Side(o["bottom"]));
    }
}

/// <summary>
/// The title block spelled out: its size in mm, the corner it sits in, the frame round it,
/// how revisions are shown, and the rules - <c>line</c>s, <c>rect</c>s, <c>polyline</c>s,
/// <c>text</c>, <c>image</c>s and <c>revisions</c> - in mm, each anchored at the block's corner.
/// </summary>
public sealed record TitleBlockTemplate(double W, double H, string Anchor, TitleBlockFrame Frame,
    string Revisions, JsonArray Items)
{
    /// <summary>Where a block sits: <c>bottomRight</c>, <c>bottomLeft</c>, <c>topRight</c>, <c>topLeft</c>.</summary>
    public static readonly string[] Anchors = ["bottomRight", "bottomLeft", "topRight", "topLeft"];

    /// <summary>Its kinds of rule.</summary>
    public static readonly string[] ItemTypes = ["line", "rect", "polyline", "text", "image", "revisions"];

    /// <summary>At most this many rules in a template.</summary>
    public const int MaxItems = 2000;

    /// <summary>The template as JSON.</summary>
    public JsonObject ToJson() => new()
    {
        ["w"] = W,
        ["h"] = H,
        ["anchor"] = Anchor,
        ["frame"] = Frame.ToJson(),
        ["revisions"] = Revisions,
        ["items"] = Items.DeepClone()
    };

    /// <summary>The template of a <c>template</c> node, read leniently.</summary>
    public static TitleBlockTemplate? From(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        var w = Json.Number(o["w"]) ?? 180;
        var h = Json.Number(o["h"]) ?? 50;
        // An unknown or missing corner falls back to bottomRight rather than failing; Parse is the
        // strict path.
        string anchor = (string?)o["anchor"] is { } s && Anchors.Contains(s) ? s : "bottomRight";
        // Any value but "none", including a missing one, means revisions are shown above.
        string revs = (string?)o["revisions"] == "none" ? "none" : "above";
        var frame = TitleBlockFrame.From(o["frame"]);
        return new(w, h, anchor, frame, revs,
            o["items"] is JsonArray a ? (JsonArray)a.DeepClone() : new JsonArray());
    }

    /// <summary>A template spelled out on a command - every member checked.</summary>
    public static TitleBlockTemplate Parse(JsonNode? n)
    {
        var o = n as JsonObject;
        double Size(string k, double d)
        {
            // A key that is present but not a number is an error; only a missing key takes the
            // default.
            var v = o!.ContainsKey(k) ? Json.Number(o[k]) ?? throw new CommandException("The template's " + k + " is a number (mm).") : d;
            // The pattern also rejects NaN, since NaN matches neither bound.
            if (v is not (>= 10 and <= 1000)) throw new CommandException("A title block is 10 to 1000 mm across.");
            return v;
        }
        if (o is null)
            throw new CommandException("A title block template is an object: its size, corner and items.");
        var w = Size("w", 180);
        var h = Size("h", 50);
        // Only a present anchor is checked; a missing one takes bottomRight in From.
        if (o["anchor"] is { } an && !Anchors.Contains((string)an!))
            throw new CommandException("A title block sits in a corner: " + string.Join(", ", Anchors) + ".");
        var items = o["items"] as JsonArray ?? (o.ContainsKey("items")
            ? throw new CommandException("The template's items are a list.") : new JsonArray());
        // The count is checked before any item, so an oversized list fails without checking each
        // rule.
        if (items.Count > MaxItems) throw new CommandException($"A title block has at most {MaxItems} items.");
        var clean = new JsonArray();
        // Items are numbered from 1 in the error messages.
        for (var i = 0; i < items.Count; i++) clean.Add(CheckItem(items[i], i + 1));
        // From fills anchor, frame and revisions leniently; size and items are replaced with the
        // checked values.
        return From(o)! with { W = w, H = h, Items = clean };
    }

    /// <summary>A rule of a template, checked: every member it needs, it whole.</summary>
    private static JsonObject CheckItem(JsonNode? n, int index)
    {
        if (n is not JsonObject o) throw new CommandException($"Item {index} is not an object.");
        var type = (string?)o["type"];
        if (type is null || !ItemTypes.Contains(type))
            throw new CommandException($"Item {index} is not a kind of item ({string.Join(", ", ItemTypes)}).");
        switch (type)
        {
            case "line":
                Pair("a"); Pair("b"); break;
            case "rect" or "image" or "revisions":
                Numbers(["x", "y", "w", "h"]);
                break;
            case "polyline":
                // Each point must be a two-element array of numbers; unlike rect, the numbers are
                // not checked to be finite.
                if (o["pts"] is not JsonArray pts || pts.Count < 2
                    || pts.Any(p => p is not JsonArray { Count: 2 } pair || Json.Number(pair[0]) is null || Json.Number(pair[1]) is null))
                    throw new CommandException($"Item {index} (polyline) needs two points at least, each [x, y].");
                break;
            case "text":
                Pair("at");
                if (o["text"] is not JsonValue) throw new CommandException($"Item {index} (text) needs its text.");
                // A height is optional, but when present it must be a number in (0, 100].
                if (o["h"] is { } h && !(Json.Number(h) is { } hh && hh is > 0 and <= 100))
                    throw new CommandException($"Item {index} (text): a height is above 0 and at most 100 mm.");
                break;
        }
        // The checked item is cloned so it can join the new array; the original keeps its parent
        // in the source list.
        return (JsonObject)o.DeepClone();

        void Pair(string k)
        {
            if (o[k] is not JsonArray { Count: 2 } a || Json.Number(a[0]) is null || Json.Number(a[1]) is null)
                throw new CommandException($"Item {index} ({type}) needs its {k} as [x, y] (mm).");
        }

        void Numbers(string[] keys)
        {
            foreach (var k in keys)
                if (Json.Number(o[k]) is not { } v || !double.IsFinite(v))
                    throw new CommandException($"Item {index} ({type}) needs its {k} (mm).");
        }
    }

    // -- the blocks' rules, as a template's items -----------------------------------

    internal static JsonNode? N(double v) => JsonValue.Create(Math.Round(v, 3));

    /// <summary>A rule of a template: a line, in mm.</summary>
    internal static JsonNode? Line(double x0, double y0, double x1, double y1, double w = 0.25) => new JsonObject
    {
        ["type"] = "line",
        ["a"] = new JsonArray(N(x0), N(y0)),
        ["b"] = new JsonArray(N(x1), N(y1)),
        ["w"] = w
    };

    /// <summary>A rule of a template: a rectangle, in mm.</summary>
    internal static JsonNode? Rect(double x, double y, double w, double h, double stroke = 0.25, string? fill = null)
    {
        var r = new JsonObject
        {
            ["type"] = "rect",
            ["x"] = N(x),
            ["y"] = N(y),
            ["w"] = N(w),
            ["h"] = N(h),
            ["stroke"] = stroke
        };
        if (fill is not null) r["fill"] = fill;
        return r;
    }

    /// <summary>A rule of a template: text at <c>(x, y)</c>, aligned by <paramref name="align"/>.</summary>
    internal static JsonNode? Text(double x, double y, string text, double h, bool bold = false, string align = "start")
        => new JsonObject
        {
            ["type"] = "text",
            ["at"] = new JsonArray(N(x), N(y)),
            ["text"] = text,
            ["h"] = h,
            ["bold"] = bold,
            ["align"] = align
        };

    /// <summary>
    /// Invariant culture keeps a dot as the decimal sign whatever the machine's locale, so 2.5
    /// never becomes "2,5".
    /// </summary>
    internal static string F(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
