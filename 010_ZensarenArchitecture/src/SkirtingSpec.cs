/*
 * Describes a skirting profile as a record with defaults, a starting library and JSON
 * round-tripping. ToJson writes it through the ArchitectureJson context, and From reads the same
 * shape back, so any spec it returns has a known profile and in-range sizes.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture;

/// <summary>
///     A skirting profile: name, profile kind, height, thickness, material and colour.
///     <see cref="Library" /> is the starting set.
/// </summary>
public sealed record SkirtingSpec(
    string Name,
    string Profile = "bevelled",
    double Height = 0.08,
    double Thickness = 0.012,
    string Material = "MDF",
    string Color = "#f2efe8")
{
    public static readonly string[] Profiles = ["flush", "bevelled", "moulded", "cove", "pencil", "bullnose"];

    /// <summary>
    /// Entries pick their profile by position in Profiles, so reordering Profiles changes each
    /// entry's profile kind.
    /// </summary>
    public static readonly SkirtingSpec[] Library =
    [
        new("MDF 80 bevelled", Profiles[1], 0.08, 0.012, "MDF", "#f2efe8"),
        new("Oak 70 moulded", Profiles[2], 0.07, 0.015, "Oak", "#b98a55"),
        new("Tile 80 flush", Profiles[0], 0.08, 0.008, "Ceramic tile", "#d9d4cc"),
        new("Aluminium 60 cove", Profiles[3], 0.06, 0.010, "Aluminium", "#c4c8cc"),
        new("Pencil 50", Profiles[4], 0.05, 0.010, "MDF", "#f2efe8"),
        new("Bullnose 70", Profiles[5], 0.07, 0.015, "Pine", "#d9b77e")
    ];

    /// <summary>
    /// Every field but the name takes the record defaults, which match the first library entry.
    /// </summary>
    public static SkirtingSpec Default(string name = "MDF 80 bevelled")
    {
        return new SkirtingSpec(name);
    }

    public JsonObject ToJson()
    {
        return JsonSerializer.SerializeToNode(this, ArchitectureJson.Default.SkirtingSpec)!.AsObject();
    }

    public static SkirtingSpec? From(JsonNode? node)
    {
        try
        {
            var spec = node is null ? null : JsonSerializer.Deserialize(node, ArchitectureJson.Default.SkirtingSpec);
            // A missing name rejects the spec. An unknown profile falls back to flush
            // (Profiles[0]), not the bevelled default, and sizes are clamped: a height of 0.5
            // becomes 0.3.
            return spec?.Name is null
                ? null
                : spec with
                {
                    Profile = Array.Exists(Profiles, p => p == spec.Profile) ? spec.Profile : Profiles[0],
                    Height = Math.Clamp(spec.Height, 0.04, 0.300),
                    Thickness = Math.Clamp(spec.Thickness, 0.005, 0.040),
                    Material = string.IsNullOrWhiteSpace(spec.Material) ? "MDF" : spec.Material.Trim(),
                    Color = string.IsNullOrWhiteSpace(spec.Color) ? "#f2efe8" : spec.Color
                };
        }
        catch (JsonException)
        {
            // Malformed JSON gives null, the same as a missing name.
            return null;
        }
    }
}
