/*
 * Turns a loosely typed JSON request object into a validated HtmlExportOptions, where absent or
 * empty entries fall back to the same defaults the record's constructor declares.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Protocol;

/// <summary>Knobs for the authored-page HTML export.</summary>
public sealed record HtmlExportOptions(
    IReadOnlyList<string>? Drawings = null,   // view ids/names to embed (null = none)
    bool Model3d = true,
    bool Tables = true,
    bool Project = true,
    string? ViewId = null,                    // call-out "open this view"
    string? Viewer = null,
    JsonObject? Strings = null,               // i18n
    string Lang = "en",
    string? Edition = null,                   // single-page identity chip
    string? App = null,                       // single-page identity chip app name
    JsonObject? Theme = null)                 // per-book theme override
{
    public static HtmlExportOptions From(JsonObject p)
    {
        // Only a JSON boolean value is used, so a missing key or any non-boolean value yields the
        // fallback.
        static bool Flag(JsonNode? n, bool fallback) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

        // Null array elements are dropped by OfType, and a missing or non-array "drawings" leaves
        // the list null.
        var drawings = (p["drawings"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList();
        bool model3d = Flag(p["model3d"], true), tables = Flag(p["tables"], true), project = Flag(p["project"], true);
        // An empty string is treated like an absent key and becomes null.
        string? viewId = (string?)p["viewId"] is { Length: > 0 } vi ? vi : null;
        string? viewer = (string?)p["viewer"] is { Length: > 0 } vw ? vw : null;
        var strings = p["strings"] as JsonObject;
        // Letters-only codes of one to eight characters pass: "de" stays "de", but "pt-BR" or ""
        // falls back to "en".
        string lang = (string?)p["lang"] is { } lg && lg.Length is > 0 and <= 8 && lg.All(char.IsAsciiLetter) ? lg : "en";
        string? edition = (string?)p["edition"] is { Length: > 0 } ed ? ed : null;
        string? app = (string?)p["app"] is { Length: > 0 } ap ? ap : null;
        JsonObject? theme = p["theme"] as JsonObject;
        return new(drawings, model3d, tables, project, viewId, viewer, strings, lang, edition, app, theme);
    }
}
