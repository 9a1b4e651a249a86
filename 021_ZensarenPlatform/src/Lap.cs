using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>The value codec the level tags read their stored colour through (Views.TagMarks).</summary>
internal static class Lap
{
    internal static class Codec
    {
        /// <summary>A stored colour (#rrggbb), or null when the value is none.</summary>
        public static string? DecodeColor(JsonNode? n) => HexColor.Read(n);
    }
}
