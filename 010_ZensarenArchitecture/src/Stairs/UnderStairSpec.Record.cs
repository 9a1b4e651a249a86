/*
 * Holds every parameter of an under-stair fit-out as one immutable record, together with the
 * allowed front and feature kinds, named colour swatches and six ready-made presets. Default and
 * Preset hand out preset specs, ToJson writes a spec through the ArchitectureJson.Default
 * source-generated context, and From reads one back through the same context. From then normalizes
 * the result, so callers get either null or a spec whose text fields are non-blank, whose kinds
 * come from the fixed lists and whose numbers lie in fixed ranges. Materials reports the distinct
 * material names, compared case-insensitively like the Colors keys.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture.Stairs;

/// <summary>
/// The whole state of an under-stair fit-out. It holds no geometry, only these few numbers and names.
/// </summary>
public sealed record UnderStairSpec(
    string Name, string Front = "doors", double DoorWidth = 0.5,
    bool Shelves = true, double ShelfSpacing = 0.35, bool Bookcase = false, double BookcaseWidth = 0.5,
    string Feature = "none", double FeatureWidth = 1.2,
    double BenchHeight = 0.45, bool Cushion = true, double DeskHeight = 0.75, bool Light = false,
    double HookHeight = 1.65, double HookSpacing = 0.25, double OpeningWidth = 0.6, double OpeningHeight = 1.1, bool Window = false,
    double Thickness = 0.018,
    string Carcass = "Oak plywood", string Fronts = "Painted MDF", string Fabric = "Upholstery fabric")
{
    /// <summary>How the open side of the fit-out shows.</summary>
    public static readonly string[] FrontKinds = { "doors", "panel", "open" };

    /// <summary>What can be built against the recess wall, under the shelves: nothing, a desk, a bench, cubbies for shoes over a bench, or a closed playable volume with an opening.</summary>
    public static readonly string[] Features = { "none", "desk", "bench", "mudroom", "playhouse", "dogbed" };

    /// <summary>The carcass, fronts and fabric swatches, by name.</summary>
    public static readonly IReadOnlyDictionary<string, string> Colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Oak plywood"] = "#c99a5b",
        ["Painted MDF"] = "#a3ae8c",
        ["Upholstery fabric"] = "#ddd0b8",
        ["Birch plywood"] = "#dcc39a",
        ["White lacquer"] = "#efece6",
    };

    /// <summary>Starting points, none of them prescribed.</summary>
    public static readonly (string Id, string Summary, UnderStairSpec Spec)[] Presets =
    {
        ("storage", "Cupboard doors on the open side, shelves behind them, open shelves at the high end",
            new UnderStairSpec("Storage cupboard", "doors", 0.5, true, 0.35, true, 0.5, "none", 1.2, 0.45, true, 0.75, false, 1.65, 0.25, 0.60, 1.10, false, 0.018, "Oak plywood", "Painted MDF", "Upholstery fabric")),
        ("office", "A desk at the high end with a shelf and a light over it, cupboards in the low part",
            new UnderStairSpec("Closet office", "doors", 0.5, true, 0.35, false, 0.5, "desk", 1.1, 0.45, true, 0.75, true, 1.65, 0.25, 0.60, 1.10, false, 0.018, "Oak plywood", "Painted MDF", "Upholstery fabric")),
        ("reading", "A bench with a cushion and back cushions, a bookcase at the high end, a reading light",
            new UnderStairSpec("Reading nook", "panel", 0.50, false, 0.35, true, 0.50, "bench", 1.40, 0.45, true, 0.75, true, 1.65, 0.25, 0.60, 1.10, false, 0.018, "Oak plywood", "Painted MDF", "Upholstery fabric")),
        ("mudroom", "A bench with cubbies for shoes under it and coat hooks over it, the low part closed",
            new UnderStairSpec("Entry and mudroom", "panel", 0.50, false, 0.35, false, 0.50, "mudroom", 1.40, 0.45, true, 0.75, false, 1.65, 0.25, 0.60, 1.10, false, 0.018, "Oak plywood", "Painted MDF", "Upholstery fabric")),
        ("playhouse", "A closed front with a small door and a window, a play mat inside",
            new UnderStairSpec("Toddler playhouse", "panel", 0.50, false, 0.35, false, 0.50, "playhouse", 1.20, 0.45, true, 0.75, false, 1.65, 0.25, 0.60, 1.10, true, 0.018, "Oak plywood", "Painted MDF", "Upholstery fabric")),
        ("dogbed", "A closed front with a framed opening and a dog's bed behind it",
            new UnderStairSpec("Dog bed house", "panel", 0.50, false, 0.35, false, 0.50, "dogbed", 1.10, 0.45, true, 0.75, false, 1.65, 0.25, 0.70, 0.65, false, 0.018, "Oak plywood", "Painted MDF", "Upholstery fabric")),
    };

    /// <summary>
    /// Returns the storage preset, and the same instance on every call.
    /// </summary>
    public static UnderStairSpec Default() => Presets[0].Spec;

    /// <summary>
    /// Ids are matched case-sensitively. An unknown id makes FirstOrDefault return the default
    /// tuple, whose Spec is null, so the result is null even though the return type is not marked
    /// nullable.
    /// </summary>
    public static UnderStairSpec Preset(string id) => Presets.FirstOrDefault(p => p.Id == id).Spec;

    /// <summary>
    /// The generated type info fixes the JSON shape, so ToJson and From stay in step only while
    /// both use ArchitectureJson.Default.UnderStairSpec.
    /// </summary>
    public JsonObject ToJson() => (JsonObject)JsonSerializer.SerializeToNode(this, ArchitectureJson.Default.UnderStairSpec)!;

    /// <summary>Reads the parameter object, tolerating missing keys and keeping every value within its range.</summary>
    public static UnderStairSpec? From(JsonNode? node)
    {
        // Every failure path below gives null rather than a partial spec, so callers only need one
        // check.
        UnderStairSpec? spec;
        // A null node skips deserializing. Malformed or mistyped JSON raises JsonException, which
        // maps to null. Any other exception type is not caught here.
        try { spec = node is null ? null : JsonSerializer.Deserialize(node, ArchitectureJson.Default.UnderStairSpec); }
        catch (JsonException) { return null; }
        // A JSON null literal deserializes to null and ends here.
        if (spec is null) return null;

        // Front and Feature are compared case-sensitively, so "Desk" is replaced by "none".
        // Material names are only checked for blankness, not looked up in Colors. Each number is
        // clamped into its range, e.g. DoorWidth 2.0 becomes 1.2 and 0.1 becomes 0.25. Booleans
        // pass through unchanged.
        return spec with
        {
            Name = Text(spec.Name, "Under-stair space"),
            Front = FrontKinds.Contains(spec.Front) ? spec.Front : "doors",
            Feature = Features.Contains(spec.Feature) ? spec.Feature : "none",
            Carcass = Text(spec.Carcass, "Oak plywood"),
            Fronts = Text(spec.Fronts, "Painted MDF"),
            Fabric = Text(spec.Fabric, "Upholstery fabric"),
            DoorWidth = Math.Clamp(spec.DoorWidth, 0.25, 1.2),
            ShelfSpacing = Math.Clamp(spec.ShelfSpacing, 0.15, 1.0),
            BookcaseWidth = Math.Clamp(spec.BookcaseWidth, 0.25, 1.5),
            FeatureWidth = Math.Clamp(spec.FeatureWidth, 0.40, 4.0),
            BenchHeight = Math.Clamp(spec.BenchHeight, 0.25, 0.7),
            DeskHeight = Math.Clamp(spec.DeskHeight, 0.5, 1.1),
            HookHeight = Math.Clamp(spec.HookHeight, 0.8, 2.2),
            HookSpacing = Math.Clamp(spec.HookSpacing, 0.1, 1.0),
            OpeningWidth = Math.Clamp(spec.OpeningWidth, 0.3, 1.5),
            OpeningHeight = Math.Clamp(spec.OpeningHeight, 0.3, 2.2),
            Thickness = Math.Clamp(spec.Thickness, 0.008, 0.05),
        };
    }

    /// <summary>The material names the fit-out uses - carcass, fronts and fabric - deduplicated.</summary>
    public IEnumerable<string> Materials() => new[] { Carcass, Fronts, Fabric }.Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null, empty or whitespace-only input yields the fallback d; anything else is trimmed, so "
    /// Oak plywood " becomes "Oak plywood".
    /// </summary>
    internal static string Text(string? v, string d) => string.IsNullOrWhiteSpace(v) ? d : v.Trim();
}
