using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Cde.Remarks;

/// <summary>
/// BIM Collaboration Format - a remark is its topic, its comments, and the viewpoints
/// the eye saw it with. These are the helpers its topics share.
/// </summary>
public static class Bcf {
    /// <summary>
    /// The two BCF versions this code names; a file's Version is compared against these words.
    /// </summary>
    public const string Version21 = "2.1", Version30 = "3.0";

    /// <summary>The reference-link scheme by which a topic names a document of the Cde.</summary>
    public const string DocumentLink = "zensaren-document:";

    /// <summary>
    /// UTC to the second, with a literal Z, in the invariant culture, so the text is the same on
    /// any machine locale, for example 2024-03-05T09:07:00Z.
    /// </summary>
    public static string Now () => DateTime.UtcNow.ToString ("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>A guid, or null where the word is no guid.</summary>
    public static Guid? ParseGuid (string s) => s is not null && Guid.TryParse (s.Trim (), out Guid g) ? g : null;

    /// <summary>
    /// No trimming or checking here; callers trim first, as WithDocuments does.
    /// </summary>
    public static string LinkOf (string document) => DocumentLink + document;

    /// <summary>The documents a topic's links name - the word after the scheme, taken once.</summary>
    public static List<string> DocumentsOf (IEnumerable<string> links) => links
        .Where (l => l.StartsWith (DocumentLink, StringComparison.OrdinalIgnoreCase))
        .Select (l => l [DocumentLink.Length..].Trim ())
        .Where (d => d.Length > 0)
        .Distinct (StringComparer.OrdinalIgnoreCase)
        .ToList ();

    /// <summary>
    /// The links and the documents a topic names as one list - the other links first, then the documents as links.
    /// </summary>
    public static List<string> WithDocuments (IEnumerable<string> links, IEnumerable<string> documents) =>
        [.. links.Where (l => !l.StartsWith (DocumentLink, StringComparison.OrdinalIgnoreCase)),
         .. documents.Select (d => d.Trim ()).Where (d => d.Length > 0).Distinct (StringComparer.OrdinalIgnoreCase).Select (LinkOf)];

    /// <summary>
    /// Null nodes, non-strings and empty strings are dropped, and a missing or non-array node gives
    /// an empty list; order and duplicates are kept.
    /// </summary>
    public static List<string> Strings (JsonNode n) => [.. (n as JsonArray ?? []).Select (x => x is JsonValue v && v.TryGetValue (out string t) ? t : null).OfType<string> ().Where (s => s.Length > 0)];

    /// <summary>A BCF number, in the invariant culture.</summary>
    public static string Num (double v) => Math.Round (v, 6).ToString ("0.######", CultureInfo.InvariantCulture);
    /// <summary>
    /// Null, blank or unparsable text gives null rather than zero; the invariant culture means
    /// "1,5" does not read as 1.5, while "1e3" reads as 1000.
    /// </summary>
    public static double? ParseNum (string s) => s is not null && double.TryParse (s.Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;
}
