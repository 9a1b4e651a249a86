/*
 * Counters for what a merge did, each turned by ToJson into a JSON object with the renamed names
 * as an array. MaterialTally has no skipped count, as MaterialChoices offers no skip.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

public static partial class LibraryMerge
{
    public sealed class Tally
    {
        public int Added, Updated, Kept, Skipped;
        /// <summary>
        /// The list cannot be swapped, though names can be added to it; ToJson copies them on each
        /// call.
        /// </summary>
        public readonly List<string> Renamed = new();

        public JsonObject ToJson() => new()
        {
            ["added"] = Added, ["updated"] = Updated, ["kept"] = Kept, ["skipped"] = Skipped,
            ["renamed"] = new JsonArray([.. Renamed.Select(n => (JsonNode)n)]),
        };
    }

    public sealed class MaterialTally
    {
        public int Made, Updated, Kept;
        public readonly List<string> Renamed = new();

        public JsonObject ToJson() => new()
        {
            ["made"] = Made, ["updated"] = Updated, ["kept"] = Kept,
            ["renamed"] = new JsonArray([.. Renamed.Select(n => (JsonNode)n)]),
        };
    }
}
