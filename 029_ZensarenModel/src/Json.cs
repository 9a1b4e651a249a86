using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Model;

/// <summary>Tolerant reads of model JSON, and the options it is written with.</summary>
public static class Json
{
    /// <summary>
    /// Compact, with text other than markup-sensitive ASCII written as it is (no \u escapes), so
    /// names and labels read back the same.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// The number a node holds: a JSON number of any CLR type, or a string that parses as one in the
    /// invariant culture ("1.5" reads the same under any locale). Null for a missing node, booleans,
    /// other strings, arrays and objects.
    /// </summary>
    public static double? Number(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue(out double d)) return d;
        return v.GetValueKind() switch
        {
            // Integers, decimals and floats held as such are read through their JSON text.
            JsonValueKind.Number => double.Parse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture),
            JsonValueKind.String when v.TryGetValue(out string? s) =>
                double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null,
            _ => null,
        };
    }
}

/// <summary>
/// <see cref="Json.Number"/> as an extension on a node. Kept apart from <see cref="Json"/>, since a
/// <c>using static</c> of it would not bring in an extension method for a plain call.
/// </summary>
public static class JsonNodeExtensions
{
    /// <summary>The number the node holds, as <see cref="Json.Number"/> reads it.</summary>
    public static double? Number(this JsonNode? n) => Json.Number(n);
}
