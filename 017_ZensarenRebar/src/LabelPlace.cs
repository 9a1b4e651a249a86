using System.Text.Json.Nodes;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>Picked coordinates that override a string's automatic placement, any of them
/// independently.</summary>
public sealed record LabelPlace(
    Vec2? At,
    Vec2? Elbow,
    double? Offset)
{
    /// <summary>
    /// An empty place biases nothing and behaves the same as None.
    /// </summary>
    public bool IsEmpty => At is null && Elbow is null && Offset is null;

    /// <summary>Nothing biased: the string is laid exactly where the engine lays it.</summary>
    public static readonly LabelPlace None = new(null, null, null);

    /// <summary>A saved place. A bare pair reads as the label's point, an object as its separate
    /// settings; anything else is no place at all.</summary>
    public static LabelPlace? From(JsonNode? n) => n switch
    {
        JsonArray a => new(Rebars.P(a), null, null),
        JsonObject o => new(
            o["at"] is JsonArray at ? Rebars.P(at) : null,
            o["elbow"] is JsonArray e ? Rebars.P(e) : null,
            Json.Number(o["offset"])),
        _ => null,
    };

    public JsonObject ToJson()
    {
        // Only the settings that are set are written, so a None place saves as an empty object,
        // which From reads back as None.
        var o = new JsonObject();
        if (At is { } a)
        {
            o["at"] = Rebars.J(a);
        }
        if (Elbow is { } e)
        {
            o["elbow"] = Rebars.J(e);
        }
        if (Offset is { } off)
        {
            o["offset"] = off;
        }
        return o;
    }

    /// <summary>Write another placement command's edits over this one's settings -- absent keys
    /// keep the saved value, a null forgets it, and an offset must stay within 100 mm of the
    /// bars.</summary>
    public static void Write(JsonObject into, JsonObject a)
    {
        foreach (var k in new[] { "at", "elbow" })
        {
            if (!a.ContainsKey(k)) continue;
            // Any non-array value, null included, counts as clearing the key; the saved point is
            // removed rather than left as it was.
            if (a[k] is JsonArray)
            {
                into[k] = Rebars.J(Args.Point(a[k], k == "at" ? "the label's point" : "the leader's elbow"));
            }
            else
            {
                into.Remove(k);
            }
        }
        if (a.ContainsKey("offset"))
        {
            if (Json.Number(a["offset"]) is { } off)
            {
                // The range check is written negated so that a NaN offset fails it and throws
                // instead of being saved.
                if (!(off is >= -100 and <= 100))
                {
                    throw new CommandException("The string stands within 100 mm of the bars.");
                }
                into["offset"] = Math.Round(off, 2);
            }
            else
            {
                into.Remove("offset");
            }
        }
    }
}
