using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis;

/// <summary>An imposed-load category: its key, label and characteristic load qk (kN/m²).</summary>
public sealed record UseCategory(string Key, string Label, double Qk);

/// <summary>The combination factors of one category (ψ0 / ψ1 / ψ2).</summary>
public sealed record Psi(double Psi0, double Psi1, double Psi2)
{
    /// <summary>
    /// Keys "0", "1" and "2" name ψ0, ψ1 and ψ2; the values are written as given, with no range
    /// check.
    /// </summary>
    public JsonObject ToJson() => new() { ["0"] = Psi0, ["1"] = Psi1, ["2"] = Psi2 };
}

/// <summary>EN 1991-1-1 (recommended values) imposed-load categories and the load-case kinds
/// beyond floors (snow, wind). Per-project qk overrides live in the project attrs.</summary>
public static class Categories
{
    /// <summary>
    /// A room's explicit pick of "none" is kept by OfRoom, not replaced by the function's seed.
    /// </summary>
    public const string None = "none";
    /// <summary>
    /// Snow and wind are case kinds but not rows of All, so Of and Qk return null for them.
    /// </summary>
    public const string Snow = "snow";
    public const string Wind = "wind";

    // The per-project overrides live under a top-level project attr.
    public const string ProjectKey = "imposedLoads";
    public const string RoomKey = "loadCategory";

    /// <summary>The note the effective values carry.</summary>
    public const string Indicative = "indicative: EN 1991-1-1 Tables 6.2 and 6.10, recommended values; "
        + "set the national annex's with analysis.setImposedLoad";

    /// <summary>The categories with their recommended characteristic loads qk (kN/m²).</summary>
    public static readonly IReadOnlyList<UseCategory> All = new[]
    {
        new UseCategory("A", "Residential: rooms", 2.0),
        new UseCategory("A-stairs", "Residential: stairs", 2.0),
        new UseCategory("A-balcony", "Residential: balconies", 2.5),
        new UseCategory("B", "Offices", 3.0),
        new UseCategory("C1", "With tables (schools, cafés, restaurants)", 3.0),
        new UseCategory("C2", "With fixed seats (churches, theatres, conference rooms)", 4.0),
        new UseCategory("C3", "Without obstacles (museums, halls of public buildings)", 5.0),
        new UseCategory("C4", "Physical activities (dance halls, gymnasia)", 5.0),
        new UseCategory("C5", "Crowds (concert halls, sports halls, stands)", 5.0),
        new UseCategory("D1", "Small shops", 4.0),
        new UseCategory("D2", "Department stores", 5.0),
        new UseCategory("E1", "Storage", 7.5),
        new UseCategory("F", "Garages, vehicles ≤ 30 kN", 2.5),
        new UseCategory("G", "Vehicles 30–160 kN", 5.0),
        new UseCategory("H", "Roofs not accessible", 0.4),
    };

    /// <summary>
    /// Same values as the A, B and G rows of TableOf.
    /// </summary>
    public static readonly Psi Fallback = new(0.7, 0.5, 0.3);

    /// <summary>
    /// Ordinal, case-sensitive match: "b" finds nothing; null when the key is not in All.
    /// </summary>
    public static UseCategory? Of(string key) => All.FirstOrDefault(c => c.Key == key);

    /// <summary>
    /// True for snow, wind and the floor categories, false for "none" and unknown keys.
    /// </summary>
    public static bool IsCaseCategory(string key) =>
        key == Snow || key == Wind || Of(key) is not null;

    /// <summary>Per-project qk overrides: project attrs imposedLoads.{key: kN/m²}. Only
    /// recognized categories with finite, non-negative values carry.</summary>
    public static Dictionary<string, double> Overrides(IModelView m)
    {
        var o = new Dictionary<string, double>();
        // No project, a missing attr, or an attr that is not a JSON object gives an empty map.
        if ((Spatial.Project(m)?.Attrs[ProjectKey]) is not JsonObject section) return o;
        foreach (var (key, node) in section)
        {
            if (Of(key) is null) continue;   // a typo'd category key is not "recognized"
            // Non-numeric, NaN, infinite or negative values are skipped; a category that repeats
            // keeps its last value.
            if (Json.Number(node) is { } v && double.IsFinite(v) && v >= 0) o[key] = v;
        }
        return o;
    }

    /// <summary>The characteristic imposed load: the project override first, else the
    /// load rules' value, else the table's; null for keys that are not floor categories.</summary>
    public static double? Qk(IModelView m, string key) =>
        Overrides(m).TryGetValue(key, out var qk) ? qk : Of(key) is { } cat
            ? LoadRuleSection.Imposed(m, key) ?? cat.Qk : null;

    /// <summary>The load rules' value for a category, else the table's; null for keys that
    /// are not floor categories.</summary>
    public static double? PackQk(IModelView m, string key) =>
        Of(key) is not null ? LoadRuleSection.Imposed(m, key) ?? Of(key)!.Qk : null;

    /// <summary>The category a room's function seeds.</summary>
    public static string FromFunction(string? function) => (function ?? "").Trim().ToLowerInvariant() switch
    {
        "living" or "dining" or "bedroom" or "kitchen" or "bath" or "wc" or "circulation" => "A",
        "balcony" => "A-balcony",
        "office" => "B",
        "storage" or "technical" => "E1",
        "garage" => "F",
        _ => "A",
    };

    /// <summary>A room's effective category: its own pick (an explicit "none" included),
    /// else the one its function seeds.</summary>
    public static string OfRoom(Entity room)
    {
        // The pick is kept only if it is "none" or a known key; anything else falls back to the
        // function's seed.
        var c = room.Str(RoomKey);
        // Null or empty function also seeds "A", as does any unlisted function.
        return c is null || (c != None && Of(c) is null) ? FromFunction(room.Str("function")) : c;
    }

    /// <summary>A category's ψ row: the floor categories' rows and those of snow and wind;
    /// null for an unknown category.</summary>
    public static Psi? TableOf(string? category) => category switch
    {
        Snow => new(0.5, 0.2, 0.0),
        Wind => new(0.6, 0.2, 0.0),
        string c when c.StartsWith('A') || c is "B" or "G" // residential, office and G rows
            => new(0.7, 0.5, 0.3),
        string c when c.StartsWith('C') || c.StartsWith('D') || c is "F"
            => new(0.7, 0.7, 0.6),
        "E1" => new(1.0, 0.9, 0.8),
        "H" => new(0.0, 0.0, 0.0),           // roofs: ψ = 0
        _ => null,
    };
}
