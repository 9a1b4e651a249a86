/*
 * Stores a hand-drawn stair sketch as boundary, riser and path lists of line pieces plus a flip
 * flag, and converts it to and from JSON. From returns null unless "boundary" is an array and
 * reads each list through Pieces; ToJson writes five rounded numbers per piece and leaves out an
 * empty path and a false flip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// <summary>
/// Stair geometry drawn by hand, kept on the entity so a stair can be edited afterwards.
/// </summary>
public readonly record struct SketchPiece(Vec2 A, Vec2 B, double Rise)
{
    /// <summary>
    /// Swaps the ends and negates the rise, so a piece rising 0.18 from A to B becomes one rising
    /// -0.18 from B to A.
    /// </summary>
    public SketchPiece Reversed => new(B, A, -Rise);

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"A = {A}, B = {B}, Rise = {Rise}");
        return true;
    }
}

public sealed record StairSketchData(
    IReadOnlyList<SketchPiece> Boundary,
    IReadOnlyList<SketchPiece> Riser,
    IReadOnlyList<SketchPiece> Path,
    bool Flip = false)
{
    public const string Key = "sketch";

    /// <summary>The sketch a stair entity carries, null for a rectangle stair.</summary>
    public static StairSketchData? From(JsonNode? node)
    {
        if (node is not JsonObject o || o["boundary"] is not JsonArray) return null;
        var boundary = Pieces(o["boundary"]);
        var riser = Pieces(o["riser"]);
        var path = Pieces(o["path"]);
        // Flip is set only by a JSON boolean true; a missing key or a string "true" gives false.
        return new(boundary, riser, path, o["flip"] is JsonValue f && f.TryGetValue<bool>(out var flip) && flip);
    }

    public static List<SketchPiece> Pieces(JsonNode? node)
    {
        var list = new List<SketchPiece>();
        foreach (var n in node as JsonArray ?? new JsonArray())
        {
            var a = n as JsonArray;
            double N(int i) => Json.Number(a![i]) ?? throw new CommandException("A sketch's line has a coordinate that is not a number.");
            if (a is null || a.Count < 4)
                throw new CommandException("A sketch's line is [ax, ay, bx, by] or [ax, ay, bx, by, rise].");
            // The fifth element is optional: a missing or non-numeric rise becomes 0, while a bad
            // coordinate throws.
            var p = new SketchPiece(new(N(0), N(1)), new(N(2), N(3)), a.Count > 4 ? Json.Number(a[4]) ?? 0 : 0);
            // One sum checks all five values, since a single NaN or infinite term makes the whole
            // sum non-finite.
            if (!double.IsFinite(p.A.X + p.A.Y + p.B.X + p.B.Y + p.Rise))
                throw new CommandException("A sketch's line has a coordinate that is not a number.");
            list.Add(p);
        }
        return list;
    }

    private static JsonArray ToJson(IEnumerable<SketchPiece> pieces) => new(pieces.Select(p => (JsonNode)new JsonArray(
            (JsonNode)R(p.A.X), R(p.A.Y), R(p.B.X), R(p.B.Y), R(p.Rise))).ToArray());
    // Rounded to six decimals, so a project file holds 0.129583 rather than 0.12958333333333334.
    private static double R(double v) => Math.Round(v, 6);

    public JsonObject ToJson()
    {
        var json = new JsonObject { ["boundary"] = ToJson(Boundary), ["riser"] = ToJson(Riser) };
        // An omitted path reads back as an empty list, because Pieces treats a null node as an
        // empty array.
        if (Path.Count > 0) json["path"] = ToJson(Path);
        if (Flip) json["flip"] = true;
        return json;
    }
}
