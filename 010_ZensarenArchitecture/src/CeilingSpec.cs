using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture;

/// <summary>The immutable spec of a ceiling: its system, tile and grid
/// sizes, rotation, hangers, materials and colours, placement, height and
/// plenum.</summary>
public sealed record CeilingSpec(
    string Name,
    string System = "grid",
    double TileWidth = 0.6,
    double TileLength = 0.6,
    double Thickness = 0.015,
    double GridWidth = 0.024,
    double GridDepth = 0.038,
    /// <summary>The grid axes' rotation, degrees.</summary>
    double Rotation = 0,
    bool Hangers = true,
    double HangerSpacing = 1.2,
    string TileMaterial = "Mineral fibre tile",
    string GridMaterial = "Steel",
    string TileColor = "#f1f0ea",
    string GridColor = "#e4e4e4",
    string LightColor = "#fffbe6",
    string DiffuserColor = "#d5d9de",
    /// <summary>null (the slab default) or "floor".</summary>
    string? Placement = null,
    /// <summary>The ceiling height; null means <see cref="DefaultHeight"/>.</summary>
    double? Height = null,
    /// <summary>The plenum depth; null for none.</summary>
    double? Plenum = null)
{
    public const double DefaultHeight = 2.7;

    public static readonly string[] Systems = ["grid", "plain"];
    public static readonly string[] Placements = ["slab", "floor"];

    /// <summary>The depth of the ceiling: the board alone for a plain one,
    /// otherwise the deeper of the grid and the tile.</summary>
    public double Depth => System == "plain" ? Thickness : Math.Max(GridDepth, 0.003 + Thickness);

    /// <summary>A plain board ceiling: a 12.5 mm plasterboard.</summary>
    public static CeilingSpec Plain(string name = "Plasterboard ceiling") => new(
        name, "plain", TileWidth: 0.6, TileLength: 0.6, Thickness: 0.0125,
        TileMaterial: "Plasterboard", TileColor: "#f4f4f2");

    /// <summary>The shared fallback spec.</summary>
    public static CeilingSpec Default(string name = "Grid ceiling 600×600") => new(name);

    /// <summary>The stored shape.</summary>
    public JsonObject ToJson() => (JsonObject)JsonSerializer.SerializeToNode(this, ArchitectureJson.Default.CeilingSpec)!;

    /// <summary>Reads a stored spec back, or null for a missing or malformed
    /// node. An unknown system falls back to grid, the numbers clamp, and a
    /// placement other than floor or a height at the default reads as null.</summary>
    public static CeilingSpec? From(JsonNode? node)
    {
        try
        {
            // A node that is null, or that deserialises without a name, yields null and not a
            // spec.
            if ((node is null ? null : JsonSerializer.Deserialize(node, ArchitectureJson.Default.CeilingSpec)) is not { Name: not null } s) return null;
            return s with
            {
                System = Systems.Contains(s.System) ? s.System : "grid",
                TileWidth = Math.Clamp(s.TileWidth, 0.1, 3), TileLength = Math.Clamp(s.TileLength, 0.1, 3),
                Thickness = Math.Clamp(s.Thickness, 0.005, 0.1),
                GridWidth = Math.Clamp(s.GridWidth, 0.005, 0.1), GridDepth = Math.Clamp(s.GridDepth, 0.01, 0.2),
                HangerSpacing = Math.Clamp(s.HangerSpacing, 0.3, 3),
                Placement = s.Placement is "floor" ? "floor" : null,
                Height = s.Height is { } h && Math.Abs(h - DefaultHeight) > 1e-9 ? Math.Clamp(h, 1.5, 20) : null,
                Plenum = s.Plenum is { } p && p > 1e-9 ? Math.Clamp(p, 0, 5) : null,
            };
        }
        catch (JsonException) { return null; }
    }
}
