/*
 * Holds JSON objects by key in memory, deep-cloning on read and write so callers never share the
 * stored instance; setting null removes the key.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

public sealed class MemoryCopyState : ICopyState
{
    public JsonObject? Get(string key) =>
        !_held.TryGetValue(key, out JsonObject? v) ? null : (JsonObject)v.DeepClone();

    public void Set(string key, JsonObject? value)
    {
        if (value == null) _held.Remove(key);
        else _held[key] = (JsonObject)value.DeepClone();
    }

    /// <summary>
    /// Ordinal comparison makes keys case-sensitive.
    /// </summary>
    private readonly Dictionary<string, JsonObject> _held = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
}
