using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>How much of a material there is.</summary>
/// <param name="By"><c>area</c>, <c>volume</c>, <c>mass</c> or <c>count</c>.</param>
/// <param name="Thicknesses">Standard commercial thicknesses, in millimetres. Optional — most materials don't have any.</param>
/// <param name="Unit">The official unit to report in: <c>m²</c>, <c>m³</c>, <c>kg</c>, <c>t</c> or <c>pcs</c>. Optional.</param>
/// <param name="Board">For plate materials — the board's outer dimensions, in metres.</param>
public sealed record MaterialMeasure(string By, IReadOnlyList<double>? Thicknesses = null, string? Unit = null, (double Length, double Width)? Board = null)
{
    /// <summary>The kinds a material can be measured by.</summary>
    public static readonly string[] Kinds = ["area", "volume", "mass", "count"];

    /// <summary>
    /// Reads a material's measure rule, from its <c>attrs.measure</c>. Anything that isn't one of the four kinds is treated as
    /// not measured, not as a rule to guess.
    /// </summary>
    public static MaterialMeasure? Of(Entity? material)
    {
        if (material?.Attrs["measure"] is not JsonObject measure)
        {
            return null;
        }

        // Reading is lenient where Parse throws: an unknown kind here just means the material
        // isn't measured.
        if ((string?)measure["by"] is not string by || !Kinds.Contains(by))
        {
            return null;
        }

        // Thicknesses are filtered, deduplicated and sorted here, so an unparsed attribute still
        // yields an ascending list of positive, finite millimetres; non-numbers drop out silently.
        var thicknesses = measure["thicknesses"] is JsonArray list
            ? list.Select(node => Json.Number(node)).OfType<double>().Where(x => x > 0 && double.IsFinite(x)).Distinct().OrderBy(x => x).ToList()
            : null;

        // A board needs exactly two positive numbers; anything else reads as no board rather than
        // a half-filled one.
        var board = measure["board"] is JsonArray dims && dims.Count == 2 &&
                    Json.Number(dims[0]) is double length && Json.Number(dims[1]) is double width && length > 0 && width > 0
            ? ((double Length, double Width)?)(length, width)
            : null;

        // An empty thickness list or blank unit becomes null, so ToJson later omits the key
        // instead of writing an empty value.
        return new MaterialMeasure(by, thicknesses is { Count: > 0 } ? thicknesses : null, (string?)measure["unit"] is string unit && unit.Length > 0 ? unit : null, board);
    }

    /// <summary>
    /// The rule a material's <c>measure</c> attribute carries, normalised — <b>null</b> when there isn't one. Thicknesses in
    /// millimetres, the unit a short label, the board's dimensions in metres. A bad one is an error, not something to guess over.
    /// </summary>
    public static JsonObject? Parse(JsonNode? node)
    {
        if (node is null)
        {
            return null;
        }

        if (node is not JsonObject rule)
        {
            throw new CommandException("A material's measure is {by, thicknesses?, unit?, board?}.");
        }

        if ((string?)rule["by"] is not string by || !Kinds.Contains(by))
        {
            throw new CommandException("A material is measured by " + string.Join(", ", Kinds) + ".");
        }

        var normalised = new JsonObject { ["by"] = by };

        // An empty list is skipped without error, so "thicknesses": [] normalises to no
        // thicknesses at all.
        if (rule["thicknesses"] is JsonArray list && list.Count > 0)
        {
            var values = new List<double>();
            foreach (var entry in list)
            {
                // Each value must be finite, above zero and at most 10000 mm; one bad entry
                // rejects the whole rule.
                if (Json.Number(entry) is not { } number || !double.IsFinite(number) || number <= 0 || number > 10000)
                {
                    throw new CommandException("A commercial thickness is a number of millimetres above zero.");
                }

                // Rounded to a tenth before deduplicating, so 12.04 and 12.0 both become 12 and
                // collapse into one entry.
                values.Add(System.Math.Round(number, 1));
            }

            // Checked after the values, so a malformed number is reported before a wrong kind.
            if (by != "area" && by != "count")
            {
                throw new CommandException("Commercial thicknesses are for a material measured by area or by count.");
            }

            normalised["thicknesses"] = new JsonArray(values.Distinct().OrderBy(x => x).Select(x => (JsonNode)x).ToArray());
        }
        else if (rule["thicknesses"] is { } other && other is not JsonArray)
        {
            throw new CommandException("Commercial thicknesses are a list of millimetres.");
        }

        // The unit is trimmed first, so a whitespace-only unit counts as absent rather than as too
        // long.
        var unit = ((string?)rule["unit"])?.Trim();
        if (unit is { Length: > 0 })
        {
            if (unit.Length > 16)
            {
                throw new CommandException("A unit is a short label (m², m³, kg, t, pcs).");
            }

            normalised["unit"] = unit;
        }

        // A board array of any length other than two falls to the else branch and is rejected.
        if (rule["board"] is JsonArray dims && dims.Count == 2)
        {
            // Both dimensions must lie in (0, 100] metres; NaN fails the comparison and is
            // rejected too.
            if (Json.Number(dims[0]) is not double length || Json.Number(dims[1]) is not double width ||
                !(length > 0 && width > 0 && length <= 100 && width <= 100))
            {
                throw new CommandException("A board is [length, width] in metres, above zero.");
            }

            normalised["board"] = new JsonArray((JsonNode)length, (JsonNode)width);
        }
        else if (rule["board"] is not null)
        {
            throw new CommandException("A board is [length, width] in metres.");
        }

        return normalised;
    }

    /// <summary>A material's density, in kg/m³ — its <c>Pset_MaterialCommon.MassDensity</c> field (or any alias of it) takes precedence over the value stored on the entity itself; <b>null</b> when neither says so.</summary>
    public static double? DensityOf(Entity? material)
    {
        if (material is null)
        {
            return null;
        }

        var fields = MaterialFields.Of(material);
        // The first alias giving a positive number wins, so the qualified Pset field beats the
        // bare names and the stored attribute.
        foreach (var alias in new[] { "Pset_MaterialCommon.MassDensity", "Density", "MassDensity", "ρ" })
        {
            if (fields.Param(alias) is { } param && Json.Number(param.Value) is { } density && density > 0)
            {
                return density;
            }
        }

        // A zero or negative density anywhere counts as not given.
        return material.Attrs["density"] is { } raw && Json.Number(raw) is { } stored && stored > 0 ? stored : null;
    }

    /// <summary>The board a plate material is built off, in metres — <see cref="Board"/> when given, else the material's Board length and width fields; <b>null</b> when there is none.</summary>
    public (double Length, double Width)? BoardOf(Entity? material)
    {
        // An explicit board on the rule overrides the material's Board length and width fields.
        if (Board is { } dims)
        {
            return dims;
        }

        var fields = MaterialFields.Of(material);
        // Both fields must be present and positive; one without the other yields no board.
        return fields.Param("Board length") is { } lengthParam && fields.Param("Board width") is { } widthParam &&
               Json.Number(lengthParam.Value) is { } boardLength && Json.Number(widthParam.Value) is { } boardWidth && boardLength > 0 && boardWidth > 0
            ? (boardLength, boardWidth)
            : null;
    }

    /// <summary>
    /// Whether a material's thickness is among what it's commonly sold as, within five hundredths of a millimetre. <b>True</b> when
    /// there's nothing to compare against.
    /// </summary>
    public static bool InCatalogue(MaterialMeasure? rule, double thicknessMm)
        => rule?.Thicknesses is not { Count: > 0 } list || thicknessMm <= 1e-6 || list.Any(x => System.Math.Abs(x - thicknessMm) < 0.05);

    /// <summary>The same rule, in the wire shape an edit upserts an attribute to.</summary>
    public JsonObject ToJson()
    {
        var node = new JsonObject { ["by"] = By };
        if (Thicknesses is not null)
        {
            node["thicknesses"] = new JsonArray(Thicknesses.Select(x => (JsonNode)x).ToArray());
        }

        if (Unit is not null)
        {
            node["unit"] = Unit;
        }

        if (Board is { } dims)
        {
            node["board"] = new JsonArray((JsonNode)dims.Length, (JsonNode)dims.Width);
        }

        return node;
    }
}
