/*
 * Derives a profile's section properties from its shape and sets them against the catalogue values
 * the profile carries. Compute turns the section analysis into a keyed dictionary of values, plus
 * a method note for some keys. Checks compares each given value with its computed one under a
 * per-key relative tolerance. Table runs Compute once and passes the same values to Checks, then
 * combines the rows, the mismatches, the outline rings, the density and any shape problem into one
 * JSON object.
 */
using System.Text.Json.Nodes;
using Zensaren.Platform.Analysis;

namespace Zensaren.Platform.ProfileLibraries;

/// <summary>A given (catalogue) value that disagrees with the computed one
/// beyond its tolerance; Difference is relative to the computed value.</summary>
public sealed record ProfileCheck(string Profile, string Key, double Given, double Computed, double Difference);

/// <summary>Section properties computed from a profile's shape, compared
/// against the values the library gives for it.</summary>
public static class ProfileProps
{
    /// <summary>Relative tolerance for a given value; NaN when the key is
    /// never checked.</summary>
    public static double Tolerance(string key) => key switch
    {
        "A" or "mass" or "paint" => 0.02,
        "Wely" or "Welz" or "Wply" or "Wplz" or "Iy" or "iy" or "Iz" or "iz" or "Iu" or "Iv" => 0.03,
        "It" or "Iw" => 0.1,
        _ => double.NaN,
    };

    /// <summary>
    /// Returns empty dictionaries and a null Section when the profile reports a problem or its
    /// shape yields no SectionProps, so callers always get a Result.
    /// </summary>
    public static Result Compute(SectionProfile p)
    {
        var values = new Dictionary<string, double>();
        var methods = new Dictionary<string, string>();
        if (p.Problem() is not null || SectionProperties.Of(p.Shape()) is not SectionProps s)
        {
            return new Result(values, methods, null);
        }

        // Axis values come from the geometric axes when the section has them.
        SectionProps axes = s.Geometric ?? s;
        values["A"] = s.Area;
        values["Iy"] = axes.I33;
        values["Iz"] = axes.I22;
        values["Wely"] = axes.S33;
        values["Welz"] = axes.S22;
        values["Wply"] = axes.Z33;
        values["Wplz"] = axes.Z22;
        values["iy"] = Math.Sqrt(axes.I33 / s.Area);
        values["iz"] = Math.Sqrt(axes.I22 / s.Area);
        // When geometric axes exist, the section's own I33 and I22 are kept separately as Iu and
        // Iv, together with the principal angle.
        if (s.Geometric is not null)
        {
            values["Iu"] = s.I33;
            values["Iv"] = s.I22;
            values["alpha"] = s.PrincipalDeg;
        }
        // Outline profiles get no It entry, so no torsion value is checked or tabled for them.
        if (p.Kind != "outline")
        {
            values["It"] = s.J;
            methods["It"] = TorsionMethod(s.Method);
        }
        if (s.Iw is double iw)
        {
            values["Iw"] = iw;
            methods["Iw"] = s.IwMethod ?? "";
        }
        values["cx"] = s.Centroid.X;
        values["cy"] = s.Centroid.Y;
        if (p.DensityOrDefault > 0)
        {
            values["mass"] = s.Area * p.DensityOrDefault;
        }
        if (s.Perimeter > 0)
        {
            values["paint"] = s.Perimeter;
        }
        methods["A"] = s.Method;
        return new Result(values, methods, s);
    }

    /// <summary>
    /// Keeps only the text after the first "J: ". For example "shell; J: thin wall" becomes "thin
    /// wall", and text without that marker is returned whole.
    /// </summary>
    static string TorsionMethod(string method) =>
        method.Contains("J: ", StringComparison.Ordinal)
            ? method.Substring(method.IndexOf("J: ", StringComparison.Ordinal) + 3)
            : method;

    public static List<ProfileCheck> Checks(SectionProfile p, IReadOnlyDictionary<string, double>? computed = null)
    {
        computed ??= Compute(p).Values;
        var checks = new List<ProfileCheck>();
        foreach ((string key, double given) in p.Given)
        {
            double tolerance = Tolerance(key);
            // Skips keys that have no tolerance (alpha, cx, cy), keys with no computed value, and
            // near-zero computed values that would blow up the division.
            if (double.IsNaN(tolerance) || !computed.TryGetValue(key, out double value) || Math.Abs(value) < 1e-30)
            {
                continue;
            }
            // Signs are ignored and the difference is relative to the computed value. For example,
            // given Iy 105 against computed 100 gives 0.05, which exceeds 0.03 and is reported.
            double difference = (Math.Abs(given) - Math.Abs(value)) / Math.Abs(value);
            if (Math.Abs(difference) > tolerance)
            {
                checks.Add(new ProfileCheck(p.Name, key, given, value, difference));
            }
        }
        return checks;
    }

    public static JsonObject Table(SectionProfile p)
    {
        Result result = Compute(p);
        var values = new JsonObject();
        // Rows follow the order of Keys. Given values under other keys are left out of the table
        // but are still checked.
        foreach (string key in Keys)
        {
            bool hasComputed = result.Values.TryGetValue(key, out double computed);
            bool hasGiven = p.Given.TryGetValue(key, out double given);
            if (!hasComputed && !hasGiven)
            {
                continue;
            }
            var row = new JsonObject();
            if (hasComputed)
            {
                row["computed"] = computed;
            }
            if (hasGiven)
            {
                row["given"] = given;
            }
            // Only non-empty method notes are written, so an Iw with a null IwMethod, stored as
            // "", shows no method.
            if (result.Methods.TryGetValue(key, out string? method) && method.Length > 0)
            {
                row["method"] = method;
            }
            values[key] = row;
        }
        return new JsonObject
        {
            ["values"] = values,
            ["checks"] = new JsonArray(Checks(p, result.Values).Select(c => (JsonNode?)CheckJson(c)).ToArray()),
            ["rings"] = SectionProfile.RingsJson(p.Outline()),
            ["density"] = p.DensityOrDefault,
            ["problem"] = p.Problem(),
        };
    }

    public static JsonObject CheckJson(ProfileCheck c) => new()
    {
        ["profile"] = c.Profile,
        ["key"] = c.Key,
        ["given"] = c.Given,
        ["computed"] = c.Computed,
        ["difference"] = Math.Round(c.Difference, 4),
        ["unit"] = UnitGuess(c.Key, c.Given, c.Computed),
    };

    /// <summary>A power-of-ten factor between given and computed values,
    /// hinting at a unit mix-up; null when there is none.</summary>
    public static string? UnitGuess(string key, double given, double computed)
    {
        // The negated comparisons also reject NaN, not just zero.
        if (!(Math.Abs(given) > 0) || !(Math.Abs(computed) > 0))
        {
            return null;
        }
        double exponent = Math.Log10(Math.Abs(given / computed));
        double rounded = Math.Round(exponent);
        // A rounded exponent of 0 means the values are of the same magnitude. An exponent off its
        // integer by more than 0.02 is not a clean power of ten. For example, given 12000 against
        // computed 1.2 gives exponent 4 and "×10^4".
        if (rounded == 0 || Math.Abs(exponent - rounded) > 0.02)
        {
            return null;
        }
        return $"×10^{rounded:0}";
    }

    public static readonly string[] Keys =
    [
        "A", "Iy", "Iz", "Wely", "Welz", "Wply", "Wplz", "iy", "iz", "It", "Iw", "Iu", "Iv", "alpha", "cx", "cy", "mass", "paint",
    ];

    /// <summary>
    /// Section is null exactly when Compute found nothing to compute.
    /// </summary>
    public sealed record Result(
        IReadOnlyDictionary<string, double> Values,
        IReadOnlyDictionary<string, string> Methods,
        SectionProps? Section);
}
