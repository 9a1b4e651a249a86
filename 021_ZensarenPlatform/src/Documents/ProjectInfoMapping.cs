using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Platform.Documents;

/// The project information's mapping table (project-info-mapping.json, embedded): the
/// normalisation of a source's `projectInfoId` vocabulary onto canonical project-information
/// keys. `sources` holds, per source, an ordered row list — a row is one destination key with
/// `from` (ordered candidate project-information ids), an optional `parts` list and a `match`
/// rule, and the first row whose resolution is non-empty wins for its key.
///
///   from   ordered ids read off the document for this row's value; the first present one wins.
///   parts  ids composed, in this order, when no `from` id resolved, joined by `join`.
///   match  `phaseCode` — a `from` value must read like a phase code (`phaseCodes` below) and
///          is taken as that code. `notPhaseCode` — the negative: a `from` value must NOT read
///          like a phase code.
///   when   id of a field that must be present and whose value must disagree with this row's
///          `from` value; when it is missing or agrees, that `from` value is skipped.
///
/// `keys` is the list of canonical keys.
public sealed record ProjectInfoMappingRow(string Key, string[] From, string[] Parts, string Match, string When);

public sealed record SourceValue(string Label, string Value);

public sealed class ProjectInfoMapping
{
    /// The embedded mapping's manifest name.
    public const string ResourceName = "Zensaren.Platform.Documents.project-info-mapping.json";

    public required string[] Keys { get; init; }
    public required string[] PhaseCodes { get; init; }
    public required string Join { get; init; }
    public required IReadOnlyDictionary<string, ProjectInfoMappingRow[]> Sources { get; init; }
    /// The mapping table's text, as read.
    public required string Text { get; init; }

    /// <summary>
    /// The embedded table is read and parsed once, on first use of `Default`, and shared
    /// afterwards.
    /// </summary>
    static readonly Lazy<ProjectInfoMapping> Embedded = new(() =>
    {
        using var stream = typeof(ProjectInfoMapping).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new System.InvalidOperationException("The project information's mapping table (project-info-mapping.json) is not embedded.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return Parse(reader.ReadToEnd());
    });

    public static ProjectInfoMapping Default => Embedded.Value;

    public static ProjectInfoMapping Parse(string text)
    {
        var root = JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("project-info-mapping.json is not an object.");
        // Source names are matched case-sensitively.
        var sources = new Dictionary<string, ProjectInfoMappingRow[]>(System.StringComparer.Ordinal);
        var sourcesNode = root["sources"] as JsonObject ?? new JsonObject();
        foreach (var (source, rowsNode) in sourcesNode)
        {
            // Non-object rows are dropped; a row with no `key` gets the empty string as its key.
            sources[source] = (rowsNode as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(row => new ProjectInfoMappingRow(
                (string?)row["key"] ?? "",
                Strings(row["from"]),
                Strings(row["parts"]),
                (string?)row["match"],
                (string?)row["when"])).ToArray();
        }
        return new ProjectInfoMapping
        {
            Keys = Strings(root["keys"]),
            PhaseCodes = Strings(root["phaseCodes"]),
            Join = (string?)root["join"] ?? ", ",
            Sources = sources,
            Text = text
        };
    }

    /// <summary>
    /// Non-string entries in the array are dropped rather than converted.
    /// </summary>
    static string[] Strings(JsonNode? node) => (node as JsonArray ?? new JsonArray()).Select(x => (string?)x).OfType<string>().ToArray();

    /// The table's phase code that the trimmed text equals, ignoring case; null when none does.
    public string? PhaseCode(string text)
        => PhaseCodes.FirstOrDefault(c => string.Equals(c, text.Trim(), System.StringComparison.OrdinalIgnoreCase));

    static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// Which destination keys a source's values feed, and with what: the key → its resolved
    /// value; plus the document's unmapped values. `raw` is each project-information field's
    /// caption and `projectInfoValue`, keyed by `projectInfoId`.
    public (Dictionary<string, string> Mapped, Dictionary<string, SourceValue> Unmapped) Map(string source, IReadOnlyDictionary<string, SourceValue> raw)
    {
        // A field counts as present only with a non-blank value, and it is returned trimmed; blank
        // or missing ids read as null.
        string? Field(string? id) => id is not null && raw.TryGetValue(id, out var field) && NonEmpty(field.Value) is { } v ? v : null;

        var mapped = new Dictionary<string, string>(System.StringComparer.Ordinal);
        var consumed = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var row in Sources.GetValueOrDefault(source) ?? [])
        {
            // Rows are ordered per key: once a key holds a value, later rows for it are skipped,
            // which is how the first non-empty resolution wins.
            if (mapped.ContainsKey(row.Key)) continue;
            string? value = null;
            string? winner = null;
            foreach (var id in row.From)
            {
                var read = Field(id);
                if (read is null) continue;
                if (row.Match == "phaseCode")
                {
                    // Under `phaseCode` the value is replaced by the table's own spelling of the
                    // code, so "  ab " matching a listed "AB" maps as "AB".
                    if (PhaseCode(read) is not { } matched) continue;
                    read = matched;
                }
                else if (row.Match == "notPhaseCode" && PhaseCode(read) is not null) continue;
                // The guard field must be present and differ from this candidate; a missing or
                // equal guard skips the candidate, not the row, so the next `from` id is still
                // tried.
                if (row.When is not null && (Field(row.When) is not { } against || against == read)) continue;
                value = read;
                winner = id;
                break;
            }
            // Parts are filtered before the join so blank fields add no empty separators; with
            // parts "a" blank and "b" = "X" and "c" = "Y", the joined value is "X, Y" under the
            // default join.
            var parts = row.Parts.Where(p => Field(p) is not null).ToArray();
            if (value is null && parts.Length > 0) value = string.Join(Join, parts.Select(p => Field(p)!));
            if (value is null) continue;
            mapped[row.Key] = value;
            // Parts are marked consumed even when a `from` value won, so present part fields never
            // show up as unmapped for a row that resolved.
            if (winner is not null) consumed.Add(winner);
            foreach (var p in parts) consumed.Add(p);
        }
        var unmapped = new Dictionary<string, SourceValue>(System.StringComparer.Ordinal);
        foreach (var (id, field) in raw)
        {
            // Blank raw values are never reported, matching how `Field` treats them as absent.
            var value = field.Value.Trim();
            // A field is reported unmapped only if no row consumed it and its trimmed value is not
            // already a mapped value, so a value copied under another id is not listed twice.
            if (!consumed.Contains(id) && value.Length > 0 && !mapped.ContainsValue(value)) unmapped[id] = field with { Value = value };
        }
        return (mapped, unmapped);
    }

    /// A fetched document's project-information, as caption and value per `projectInfoId`:
    /// an ordered `{ projectInfoId, projectInfoName, projectInfoValue }` array (or `{ id, label,
    /// value }`; objects under a `fields` key accepted too) — or an object keyed by
    /// `projectInfoId` whose value is either the scalar value or an object carrying `label`
    /// (caption) / `value`. Ids that are blank or longer than 100 characters are skipped.
    public static Dictionary<string, SourceValue> Raw(JsonNode? node)
    {
        var raw = new Dictionary<string, SourceValue>(System.StringComparer.Ordinal);
        // A `fields` array under an object is unwrapped first, so the array branch handles both
        // shapes.
        if (node is JsonObject wrapper && wrapper["fields"] is JsonArray wrapped) node = wrapped;
        if (node is JsonArray array)
        {
            foreach (var f in array.OfType<JsonObject>())
            {
                var id = Scalar(f["projectInfoId"]) ?? Scalar(f["id"]);
                // A blank caption becomes null rather than an empty label; a missing value becomes
                // the empty string.
                if (!string.IsNullOrWhiteSpace(id) && id.Length <= 100) raw[id] = new SourceValue((Scalar(f["projectInfoName"]) ?? Scalar(f["label"]))?.Trim() is { Length: > 0 } known ? known : null, Scalar(f["projectInfoValue"] ?? f["value"]) ?? "");
            }
            return raw;
        }
        if (node is not JsonObject obj) return raw;
        foreach (var (id, valueNode) in obj)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > 100) continue;
            // An object value carries its own `label`/`value`; any other value, scalar or array,
            // is taken as the value itself, and an array yields an empty value.
            if (valueNode is JsonObject info) raw[id] = new SourceValue((Scalar(info["label"]))?.Trim() is { Length: > 0 } known ? known : null, Scalar(info["value"]) ?? "");
            else raw[id] = new SourceValue(null, Scalar(valueNode) ?? "");
        }
        return raw;
    }

    /// A JSON value as text: a string as itself, any other value as its written JSON; an
    /// object or array gives none.
    static string? Scalar(JsonNode? node) => node switch
    {
        JsonValue value => value.TryGetValue<string>(out var text) ? text : value.ToJsonString(),
        _ => null
    };
}
