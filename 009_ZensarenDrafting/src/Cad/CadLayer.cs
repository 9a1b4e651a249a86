using System;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;

namespace Zensaren.Drafting.Cad;

/// <summary>One drawing layer.
///
/// The kernel solves this set and throws it away — a drawing is plain geometry,
/// every segment equally loose. Layers are what give the drawing structure:
/// a cut plane and a cross-section are the macro-drafting vocabulary grown up,
/// and the construction still beneath the finished lines is a layer that is
/// switched off rather than deleted.
///
/// Colour, weight and line type are the three things a drawing's appearance is
/// made of, and a layer carries them so the drawing takes them on export. Weight
/// is real points; line type and colour are names.</summary>
public sealed record CadLayer(
    string Name,
    string Color = "#18181b",
    double Weight = 0.25,
    string LineType = "continuous",
    bool Visible = true,
    bool Locked = false,
    string Group = null)
{
    public static readonly string[] LineTypes =
        ["continuous", "dashed", "dotted", "dashdot", "dashdotdot"];

    /// <summary>A shared name and look across sheets — floors and schedules, so
    /// they stack. Set by Assemble; null on a loose layer.</summary>
    public string Group { get; init; } = Group;

    /// <summary>The group's own switch-off and lock, copied onto every member by
    /// Assemble — the same way PartAttr.Joinery is copied onto each part's own
    /// record. They are sticky one-way: once a group's flag is set, Assemble
    /// re-applies it on every later pass, so a drawing made apart and brought in
    /// cannot quietly un-hide a "remove before construction" layer.</summary>
    public bool GroupHidden { get; init; } = false;

    public bool GroupLocked { get; init; } = false;

    /// <summary>
    /// A layer is shown only when neither it nor its group hides it.
    /// </summary>
    public bool Shows => Visible && !GroupHidden;

    public bool Held => Locked || GroupLocked;

    /// <summary>The dash pattern, when the line type is one — null for a solid.
    ///
    /// This is what filter.Dash is fed, so a dropped drawing and a
    /// rebuilt one cut the same dashes.</summary>
    public double[] Dash
    {
        get
        {
            var p = Dashes.Of(LineType);
            // An empty pattern is treated like no pattern, so callers only need to test for null.
            return p is { Length: > 0 } ? p : null;
        }
    }

    /// <summary>The dash pattern, against this drawing's own line-type table —
    /// since a drawing can replace an ISO pattern, that replacement must reach
    /// the screen too.</summary>
    public double[] DashIn(StyleBook book)
    {
        var p = Standards.DashOf(book, LineType);
        return p is { Length: > 0 } ? p : null;
    }

    public JsonObject ToJson()
    {
        // GroupHidden and GroupLocked are not written here, so they never round-trip through this
        // JSON.
        var o = new JsonObject
        {
            ["name"] = Name,
            ["color"] = Color,
            ["weight"] = Weight,
            ["lineType"] = LineType,
            ["visible"] = Visible,
            ["locked"] = Locked,
        };
        // A loose layer writes no "group" key, and From reads a missing or empty group back as
        // null.
        if (Group is not null) o["group"] = Group;
        return o;
    }

    public static CadLayer From(JsonNode n)
    {
        // Anything other than a JSON object gives null rather than a layer, so the caller must
        // handle a missing result.
        if (n is not JsonObject o) return null;
        // The name is trimmed before the emptiness test, so a name of only spaces counts as absent
        // and the layer is rejected.
        var name = ((string)o["name"])?.Trim();
        if (string.IsNullOrEmpty(name)) return null;
        // Bad or missing fields fall back to the constructor defaults rather than failing. A
        // weight of 5 is clamped to 2, and 0.01 becomes 0.05.
        return new CadLayer(
            name,
            Color: (string)o["color"] ?? "#18181b",
            Weight: Math.Clamp(Json.Number(o["weight"]) ?? 0.25, 0.05, 2),
            LineType: (string)o["lineType"] is { Length: > 0 and <= 64 } lt ? lt : "continuous",
            Visible: Bool(o["visible"], true),
            Locked: Bool(o["locked"], false),
            Group: (o["group"] is JsonValue gv && gv.TryGetValue<string>(out var gn) && gn.Length > 0) ? gn : null);
    }

    /// <summary>
    /// Only a true JSON boolean is read. A string "true" or a number gives the default d.
    /// </summary>
    internal static bool Bool(JsonNode x, bool d) =>
        x is JsonValue v && v.TryGetValue<bool>(out var b) ? b : d;
}
