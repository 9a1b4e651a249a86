/*
 * Reads the choices object sent with a merge into a map keyed case-insensitively by row key. Each
 * word is passed through Word, and any word the allowed list lacks is refused.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

public static partial class LibraryMerge
{
    /// <summary>The choices a merge was told, validated against what each row says it may be.</summary>
    public static Dictionary<string, string> Choices(JsonNode? node, string[] allowed)
    {
        var c = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (node is null) return c;
        if (node is not JsonObject o) throw new CommandException("The choices are an object: a name, then keep, update, both or skip.");

        foreach (var (key, raw) in o)
        {
            // A JSON null becomes an empty word, which is refused unless the allowed list holds
            // one.
            var what = Word((string?)raw ?? "", allowed);
            if (!allowed.Contains(what)) throw new CommandException($"„{(string?)raw}” is not a choice here ({string.Join(", ", allowed)}).");
            c[key] = what;
        }
        return c;
    }
}
