/*
 * Three records (camera, clipping plane and line) convert between BcfPoint values and JsonObject
 * nodes, each through a ToJson writer and a static From reader. From returns null when the node is
 * not an object or a required point does not parse. ToJson writes the same keys From reads.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Platform.Cde.Remarks;

/// <summary>BCF camera: perspective vs orthogonal, camera location / direction / up vector, field of view / scale, aspect ratio.</summary>
public sealed record BcfCamera(bool Perspective, BcfPoint ViewPoint, BcfPoint Direction, BcfPoint Up, double FieldOfView, double ViewToWorldScale, double? AspectRatio = null)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["perspective"]      = Perspective,
            ["viewPoint"]        = ViewPoint.ToJson(),
            ["direction"]        = Direction.ToJson(),
            ["up"]               = Up.ToJson(),
            ["fieldOfView"]      = FieldOfView,
            ["viewToWorldScale"] = ViewToWorldScale
        };
        // A camera without an aspect ratio writes no aspectRatio key, so reading it back gives
        // null again.
        if (AspectRatio is { } v) o["aspectRatio"] = v;
        return o;
    }

    public static BcfCamera? From(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        var vp = BcfPoint.From(o["viewPoint"]);
        var d  = BcfPoint.From(o["direction"]);
        // Only ViewPoint and Direction are required; every other field falls back below.
        if (vp is null || d is null) return null;
        // Perspective defaults to true when absent or not a boolean, and Up defaults to (0, 0, 1).
        // FieldOfView becomes 45 and ViewToWorldScale 10 whenever Json.Number yields null, while
        // AspectRatio stays null.
        return new BcfCamera(
            Perspective:      o["perspective"] is JsonValue jb && jb.TryGetValue<bool>(out var b) ? b : true,
            ViewPoint:        vp, Direction: d,
            Up:               BcfPoint.From(o["up"]) ?? new BcfPoint(0, 0, 1),
            FieldOfView:      Zensaren.Model.Json.Number(o["fieldOfView"])      ?? 45,
            ViewToWorldScale: Zensaren.Model.Json.Number(o["viewToWorldScale"]) ?? 10,
            AspectRatio:      Zensaren.Model.Json.Number(o["aspectRatio"]));
    }
}

/// <summary>BCF clipping plane: location and direction.</summary>
public sealed record BcfClippingPlane(BcfPoint Location, BcfPoint Direction)
{
    public JsonObject ToJson()
    {
        return new JsonObject
        {
            ["location"] = Location.ToJson(),
            ["direction"]  = Direction.ToJson()
        };
    }

    public static BcfClippingPlane? From(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        var loc = BcfPoint.From(o["location"]);
        var d  = BcfPoint.From(o["direction"]);
        // A plane missing either point returns null instead of being built partly.
        if (loc is null || d is null) return null;
        return new BcfClippingPlane(loc, d);
    }
}

/// <summary>Minimal BCF line shape: start and end point.</summary>
public sealed record BcfLine(BcfPoint Start, BcfPoint End)
{
    public JsonObject ToJson()
    {
        return new JsonObject
        {
            ["start"] = Start.ToJson(),
            ["end"]   = End.ToJson()
        };
    }

    public static BcfLine? From(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        var s = BcfPoint.From(o["start"]);
        var e = BcfPoint.From(o["end"]);
        // A missing or unreadable start or end makes the whole line null.
        if (s is null || e is null) return null;
        return new BcfLine(s, e);
    }
}
