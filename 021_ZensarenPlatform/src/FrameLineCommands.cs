using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>
/// <c>standards.frameLine</c>: print a drafting standard's own frame lines — a callout's leader,
/// an inset view's bounding line. An attribute over its weight, colour, or line type sets it; a
/// blank one brings it back to the standard's own.
/// </summary>
public static class FrameLineCommands
{
    public static void Register(IModuleRegistry r)
    {
        r.Command("standards.frameLine", "Change drafting standards", (ctx, a) =>
        {
            // Only "callout" and "inset" pass; each maps to the key its frame is stored under, and
            // anything else stops the command before the book is read.
            var kind = (string)a["kind"]! switch
            {
                "callout" => "calloutLine",
                "inset" => "insetFrame",
                _ => throw new CommandException("A frame line is a callout's (callout) or an inset view's (inset).")
            };
            var book = DraftingResources.Book(ctx.Model);
            var std = Standards.ToJson(book);
            // A standard with no entry for this frame yet starts from an empty object, so setting
            // one attribute creates it.
            var own = std[kind] as JsonObject ?? new JsonObject();

            // Only attributes actually passed are touched; absent ones keep the standard's current
            // value.
            if (a.ContainsKey("weight")) Weight(own, "weight", a["weight"]);
            if (a.ContainsKey("color")) Color(own, "color", a["color"]);
            if (a.ContainsKey("lineType")) Type(own, "lineType", a["lineType"], book);

            // Once every attribute is cleared, the frame's entry goes away so the standard's own
            // lines apply again.
            if (own.Count == 0) std.Remove(kind);
            else std[kind] = own;
            DraftingResources.Write(ctx, std);
            return null;
        });
    }

    /// <summary>
    /// Sets a frame's own weight, colour, and line type from a command's arguments.
    /// </summary>
    public static void SetOwn(ICommandContext ctx, JsonObject a, JsonNode attrs)
    {
        // The cast throws when attrs is not an object.
        var own = (JsonObject)attrs;
        // These read lineWeight and lineColor from the arguments but store them under the same
        // names, unlike the command above.
        if (a.ContainsKey("lineWeight")) Weight(own, "lineWeight", a["lineWeight"]);
        if (a.ContainsKey("lineColor")) Color(own, "lineColor", a["lineColor"]);
        if (a.ContainsKey("lineType")) Type(own, "lineType", a["lineType"], DraftingResources.Book(ctx.Model));
    }

    /// <summary>A blank attribute's — none, or an empty text.</summary>
    private static bool Blank(JsonNode? v) =>
        v is null || (v is JsonValue jv && jv.TryGetValue<string>(out var t) && t.Trim().Length == 0);

    /// <summary>A pen weight, checked the one way.</summary>
    private static void Weight(JsonObject into, string key, JsonNode? v)
    {
        // Weight clears only on a null, not on blank text as colour and line type do; empty text
        // goes on to the range check.
        if (v is null)
        {
            into.Remove(key);
            return;
        }
        into[key] = FrameLines.WeightOf(v)
            ?? throw new CommandException($"A pen weight is {0.05} to {2d} mm.");
    }

    /// <summary>A colour, checked the one way.</summary>
    private static void Color(JsonObject into, string key, JsonNode? v)
    {
        if (Blank(v)) { into.Remove(key); return; }
        into[key] = HexColor.Read(v)
            ?? throw new CommandException("A colour is #rrggbb.");
    }

    /// <summary>A line type, checked against the book's own list.</summary>
    private static void Type(JsonObject into, string key, JsonNode? v, StyleBook book)
    {
        if (Blank(v)) { into.Remove(key); return; }
        into[key] = FrameLines.TypeOf(v, book)
            ?? throw new CommandException(
                $"There is no line type {v!.ToJsonString()}: one of {string.Join(", ", Standards.LineTypeNames(book))}.");
    }
}
