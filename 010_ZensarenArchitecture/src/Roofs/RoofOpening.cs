/*
 * Describes a window or dormer set into a roof, built from a JSON object with a default for each
 * missing field.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Architecture.Roofs;

public sealed record RoofOpening(string Id, string Kind, string Name, Vec2 At, double Width, double Length, string DormerShape, double WallHeight, double Pitch, double Overhang, double Thickness)
{
    public const string Window = "window", Dormer = "dormer";
    /// <summary>
    /// Returns null unless the node is an object with a string id; any other kind becomes a window,
    /// and any other shape becomes gable. For example, a shed dormer with no pitch gets 15, and a
    /// gable gets 40.
    /// </summary>
    public static RoofOpening? From(JsonNode n) { if (n is not JsonObject o || (string?)o["id"] is not string id) return null; var kind = (string?)o["kind"] == Dormer ? Dormer : Window; var dormerShape = (string?)o["dormerShape"] == "shed" ? "shed" : "gable"; return new(id, kind, (string?)o["name"] ?? (kind == Window ? "Roof window" : "Dormer"), new(Json.Number(o["x"]) ?? 0, Json.Number(o["y"]) ?? 0), Json.Number(o["width"]) ?? (kind == Window ? .78 : 1.6), Json.Number(o["length"]) ?? 1.18, dormerShape, Json.Number(o["wallHeight"]) ?? 1.2, Json.Number(o["pitch"]) ?? (dormerShape == "shed" ? 15 : 40), Json.Number(o["overhang"]) ?? .2, Json.Number(o["thickness"]) ?? .15); }
}
