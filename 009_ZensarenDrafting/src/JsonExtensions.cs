/*
 * Lets callers set JSON object properties in chained calls.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Drafting;

internal static class JsonExtensions
{
    /// <summary>
    /// An existing value under the key is replaced.
    /// </summary>
    public static JsonObject With(this JsonObject o, string key, JsonNode value) { o[key] = value; return o; }
}
