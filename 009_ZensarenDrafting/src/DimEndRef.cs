/*
 * Converts a dimension endpoint between this record and a JSON object whose fields depend on Kind.
 * ToJson writes only the fields that kind uses, and any kind other than grid, axis, vertex or
 * opening is written with the edge fields. From reads them back and returns null when the node is
 * not an object, the kind is not one of the five, or a required field is missing or has the wrong
 * type.
 */
using System;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>
/// A dimension measurement endpoint bound by *reference* rather than by fixed coordinate.
/// <c>Kind</c> selects the binding:
///
///   "edge" — a line edge through <c>Offset</c>:<c>Dir</c>, or through frame-local <c>Local</c>
///            with frame <c>LocalDir</c> when both are present; <c>FrameRev</c> is the frame stamp
///            written with them, and <c>Len</c> an optional length;
///   "opening" — <c>Local</c> (and optional <c>LocalDir</c>) on opening <c>Element</c>;
///   "vertex"  — vertex <c>Element</c>[<c>S</c>];
///   "axis"    — axis <c>Element</c> at <c>S</c> (and optional <c>S2</c>);
///   "grid"    — grid <c>Element</c> tagged <c>Tag</c> at <c>S</c> (and optional <c>S2</c>).
/// </summary>
public sealed record DimEndRef(
    string Kind,
    string Element,
    Vec2 Offset,
    Vec2 Dir,
    Vec2? Local = null,
    Vec2? LocalDir = null,
    string? Tag = null,
    double S = 0,
    double? S2 = null,
    double? Len = null,
    int FrameRev = 0)
{
    public const int CurrentFrame = 2;

    /// <summary>
    /// Points are stored as two-element [x, y] arrays.
    /// </summary>
    private static JsonArray J(Vec2 p) => new(p.X, p.Y);
    /// <summary>
    /// Returns whatever Args.TryPoint yields; a null here makes an optional field absent or makes a
    /// required one fail.
    /// </summary>
    private static Vec2? V(JsonNode? n) => Args.TryPoint(n);

    public JsonObject ToJson()
    {
        var o = new JsonObject { ["kind"] = Kind };

        switch (Kind)
        {
            case "grid":
                o["grid"] = Element;
                o["tag"] = Tag;
                o["s"] = S;
                if (S2 is double s2)
                {
                    o["s2"] = s2;
                }

                break;

            case "axis":
                o["element"] = Element;
                o["s"] = S;
                if (S2 is double t2)
                {
                    o["s2"] = t2;
                }

                break;

            case "vertex":
                o["element"] = Element;
                // A vertex index is kept in S as a double; the int cast truncates, so S = 2.0 is
                // written as index 2.
                o["index"] = (int)S;
                break;

            case "opening":
                o["element"] = Element;
                // An opening without Local still writes a local array, built from the default
                // Vec2.
                o["local"] = J(Local.GetValueOrDefault());

                if (LocalDir is Vec2 d)
                {
                    o["localDir"] = J(d);
                }

                break;

            default:
                o["element"] = Element;
                o["offset"] = J(Offset);
                o["dir"] = J(Dir);

                // Local and LocalDir are written only as a pair, and frame only with them and only
                // when positive, so FrameRev 0 leaves frame out and From reads it back as 0.
                if (Local is Vec2 lo && LocalDir is Vec2 ld)
                {
                    o["local"] = J(lo);
                    o["localDir"] = J(ld);

                    if (FrameRev is int fr && fr > 0)
                    {
                        o["frame"] = fr;
                    }
                }

                if (Len is double len)
                {
                    o["len"] = len;
                }

                break;
        }

        return o;
    }

    public static DimEndRef? From(JsonNode? n)
    {
        if (n is not JsonObject o)
        {
            return null;
        }

        // A missing or non-string kind is read as an edge endpoint.
        var k = (string?)o["kind"] ?? "edge";

        switch (k)
        {
            case "grid":
                if ((string?)o["grid"] is { } g
                    && (string?)o["tag"] is { } tg)
                {
                    // Both grid and tag must be strings; s falls back to 0, while s2 stays null
                    // when Json.Number gives null.
                    return new("grid", g, default, default, null, null, tg, Json.Number(o["s"]) ?? 0, Json.Number(o["s2"]));
                }

                break;

            case "axis":
                if ((string?)o["element"] is { } ax)
                {
                    return new("axis", ax, default, default, null, null, null, Json.Number(o["s"]) ?? 0, Json.Number(o["s2"]));
                }

                break;

            case "vertex":
                if ((string?)o["element"] is { } v
                    && v.Length > 0
                    && Json.Number(o["index"]) is double vi
                    && vi >= 0)
                {
                    // Negative indexes are rejected and fractions are floored, so index 3.9 gives
                    // S = 3.
                    return new("vertex", v, default, default, null, null, null, Math.Floor(vi));
                }

                break;

            case "opening":
                if ((string?)o["element"] is { } oe
                    && oe.Length > 0
                    && V(o["local"]) is Vec2 l)
                {
                    // Only local is required; localDir stays null when absent.
                    return new("opening", oe, default, default, l, V(o["localDir"]));
                }

                break;

            case "edge":
                if ((string?)o["element"] is { } ee
                    && ee.Length > 0
                    && V(o["offset"]) is Vec2 of
                    && V(o["dir"]) is Vec2 dr)
                {
                    // Local and localDir are read independently here, so either may be set without
                    // the other; frame is truncated to an int, e.g. 2.9 becomes 2.
                    return new("edge", ee, of, dr, V(o["local"]), V(o["localDir"]), null, 0, null,
                        Json.Number(o["len"]), (int)(Json.Number(o["frame"]) ?? 0));
                }

                break;
        }

        // Reached for an unrecognised kind, or when a case's required fields do not match.
        return null;
    }
}
