using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Transaction, Author and Replay are optional; only Kind is always set.
/// </summary>
public sealed record HistoryEvent(
    string Kind,
    Transaction? Transaction = null,
    string? Author = null,
    Action<Session>? Replay = null);

#pragma warning disable CA1716 // "From" is the established entity-wrapper factory name here.
// A sheet's placement of a view: a rectangle on the sheet (the paper-space viewport), and
// optionally the model center the view frames. Center is null until somebody pans, and the
// optional fields are only written when they differ from their defaults.
public sealed record SheetViewport(
    string Id,
    string ViewId,
    double X,
    double Y,
    double Width = 0,
    double Height = 0,
    Vec2? Center = null,
    int Page = 1,
    string? Boundary = null,
    bool Pinned = false)
{
    public JsonObject ToJson()
    {
        var n = new JsonObject { ["id"] = Id, ["viewId"] = ViewId,
            ["x"] = X, ["y"] = Y, ["width"] = Width, ["height"] = Height };
        // Center goes out as a two-element [x, y] array.
        if (Center is Vec2 c) n["center"] = new JsonArray(c.X, c.Y);
        // Page 1 is the default, so it is left out; a page of 0 or below is also dropped and reads
        // back as 1.
        if (Page > 1) n["page"] = Page;
        if (Boundary is not null) n["boundary"] = Boundary;
        if (Pinned) n["pinned"] = true;
        return n;
    }

    /// <summary>
    /// Returns null unless the node is an object with string "id" and "viewId"; missing numbers
    /// fall back to 0 and page, missing or below one, to 1, and "pinned" counts only when it is a
    /// JSON true.
    /// </summary>
    public static SheetViewport? From(JsonNode? n)
        => n is JsonObject o && (string?)o["id"] is { } id && (string?)o["viewId"] is { } vid
            ? new SheetViewport(id, vid,
                Json.Number(o["x"]) ?? 0, Json.Number(o["y"]) ?? 0,
                Json.Number(o["width"]) ?? 0, Json.Number(o["height"]) ?? 0, Args.TryPoint(o["center"]),
                Math.Max(1, (int?)Json.Number(o["page"]) ?? 1), (string?)o["boundary"],
                o["pinned"] is JsonValue pp && pp.TryGetValue<bool>(out var b) && b)
            : null;
}
