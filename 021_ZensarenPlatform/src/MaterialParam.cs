using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A material's <b>parameter</b> — one named, typed value on the material or in one of its property sets.
/// </summary>
public sealed record MaterialParam(string Name, string? Pset, string Kind, JsonNode? Value, JsonObject? Stored)
{
    /// <summary>The field-language name — <c>Pset_MaterialThermal.ThermalConductivity</c>. The owning <c>Zensaren_Material</c> is
    /// the bare name; anything standard is always qualified, so <c>pset.param</c> never has to guess who it belongs to.</summary>
    public string Key => Pset is null ? Name : Pset + "." + Name;
}

/// <summary>
/// A material's <b>fields</b> — what a schedule reads: everything on it, and everything in every property set hanging off it.
/// </summary>
public sealed class MaterialFieldSet
{
    /// <summary>Greek symbols, and plain-ASCII spellings of them, for the fields they stand for.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Symbols = new(System.StringComparer.Ordinal)
    {
        ["λ"] = ["Pset_MaterialThermal.ThermalConductivity"],
        ["lambda"] = ["Pset_MaterialThermal.ThermalConductivity"],
        ["μ"] = ["Pset_MaterialHygroscopic.UpperVaporResistanceFactor", "Pset_MaterialHygroscopic.LowerVaporResistanceFactor"],
        ["µ"] = ["Pset_MaterialHygroscopic.UpperVaporResistanceFactor", "Pset_MaterialHygroscopic.LowerVaporResistanceFactor"],
        ["mu"] = ["Pset_MaterialHygroscopic.UpperVaporResistanceFactor", "Pset_MaterialHygroscopic.LowerVaporResistanceFactor"],
        ["ρ"] = ["Pset_MaterialCommon.MassDensity"],
        ["density"] = ["Pset_MaterialCommon.MassDensity"],
    };

    /// <summary>The material's id.</summary>
    public required string Id { get; init; }

    /// <summary>The material's name.</summary>
    public required string Name { get; init; }

    /// <summary>The material's <c>description</c>.</summary>
    public string? Description { get; init; }

    /// <summary>The material's category.</summary>
    public string? Category { get; init; }

    /// <summary>How much of it there is.</summary>
    public MaterialMeasure? Measure { get; init; }

    /// <summary>Everything it's readable by, in the grid's order.</summary>
    public required IReadOnlyList<MaterialParam> Params { get; init; }

    /// <summary>The material's property by a schedule <c>argument</c>; <b>null</b> when there isn't one by that name.</summary>
    public MaterialParam? Param(string field)
    {
        // A dotted name is tried as set.property first; if that misses, the whole text falls
        // through to the bare and symbol lookups.
        var name = field.Trim();
        var dot = name.IndexOf('.');
        // A leading dot (dot == 0) skips qualified lookup, so ".x" is matched as a bare name.
        if (dot > 0)
        {
            var set = name[..dot].Trim();
            var propertyName = TagText.Squash(name[(dot + 1)..]);
            // Zensaren_Parameters and Zensaren_Material both mean the material's own fields, the
            // ones with no Pset.
            bool own = set.Equals("Zensaren_Parameters", System.StringComparison.OrdinalIgnoreCase) || set.Equals("Zensaren_Material", System.StringComparison.OrdinalIgnoreCase);
            if (Params.FirstOrDefault(p => TagText.Squash(p.Name) == propertyName &&
                (own ? p.Pset is null : string.Equals(p.Pset, set, System.StringComparison.OrdinalIgnoreCase))) is { } qualified)
            {
                return qualified;
            }
        }

        // A bare name prefers the material's own field over any property set's field of the same
        // squashed name.
        var squashed = TagText.Squash(name);
        if (squashed.Length > 0 &&
            Params.Where(p => TagText.Squash(p.Name) == squashed).OrderBy(p => p.Pset is null ? 0 : 1).FirstOrDefault() is { } bare)
        {
            return bare;
        }

        // Lower-cased first so "Lambda" finds "lambda"; the exact-case retry keeps symbols whose
        // lower-case form differs.
        if (Symbols.TryGetValue(name.ToLowerInvariant(), out var aliases) || Symbols.TryGetValue(name, out aliases))
        {
            // Aliases are tried in order, so μ returns the upper vapour resistance factor when
            // both are present.
            foreach (var alias in aliases)
            {
                // Each alias is fully qualified and resolves in the first step, so the recursion
                // stops after one level.
                if (Param(alias) is { } surfaced)
                {
                    return surfaced;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The text a tag shows for one material field — <b>null</b> when the material has no such field.
    /// <c>name</c>, the material's name; <c>description</c>, the description (the name, then, when there is none);
    /// <c>category</c>; anything else goes to <see cref="Param"/>, its stored value written in <paramref name="units"/>.
    /// </summary>
    public string? Text(string field, string units = "mm") => field.Trim().ToLowerInvariant() switch
    {
        "name" or "material" => Name,
        // The description, else the name.
        "description" => Description is { Length: > 0 } described ? described : Name,
        "category" => Category,
        var name when Param(field) is { } param => TagText.ParamText(param.Stored, units),
        _ => null,
    };
}
