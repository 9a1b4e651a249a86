using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>What an IFC import produced.</summary>
public sealed record IfcImportResult(
    int Elements,
    int Updated,
    int References,
    int Storeys,
    IReadOnlyList<string> Notes,
    int Recognized = 0,                                  // drawing symbols read as Elements
    IReadOnlyDictionary<string, int>? RecognizedByClass = null,
    IReadOnlyDictionary<string, int>? ReferencesByClass = null,
    IReadOnlyDictionary<string, int>? Skipped = null,    // not imported: surface detail, import skips, …
    string? LinkId = null,                               // the reference LinkedDocument this import made current
    EditableReport? Editable = null,                     // the drawing-only entities made native Elements, with any VectorBacktrace holes
    FidelityReport? Fidelity = null,                     // the elevation/section gate's unplanned-geometry report
    StoreyReplacement? Replaced = null)                  // the storey-keyed cull's ledger, for the CHANGELOG line
{
    /// <summary>
    /// Absent optional reports become JSON null rather than being omitted, so the key is always
    /// present for the caller. The three tallies always appear as objects, empty when their
    /// dictionary is null.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["elements"] = Elements,
        ["updated"] = Updated,
        ["references"] = References,
        ["storeys"] = Storeys,
        ["recognized"] = Recognized,
        ["linkId"] = LinkId,
        ["recognizedByClass"] = Counts(RecognizedByClass),
        ["referencesByClass"] = Counts(ReferencesByClass),
        ["skipped"] = Counts(Skipped),
        ["notes"] = new JsonArray(Notes.Select(n => (JsonNode?)n).ToArray()),
        // The editable import's report and the elevation gate's unplanned-geometry report.
        ["editable"] = Editable?.ToJson(),
        ["fidelity"] = Fidelity?.ToJson(),
        ["replaced"] = Replaced?.ToJson(),
    };

    /// <summary>
    /// Emits a tally largest-first so the heaviest classes read at the top, e.g. {wall:12, door:3}.
    /// Ties keep the dictionary's enumeration order, since OrderByDescending is a stable sort.
    /// </summary>
    private static JsonObject Counts(IReadOnlyDictionary<string, int>? d)
    {
        var o = new JsonObject();
        // A null tally yields an empty object, not null, so consumers can iterate without a null
        // check.
        if (d is null) return o;
        // Keys are unique because the source is a dictionary, so no assignment overwrites another.
        foreach (var (k, v) in d.OrderByDescending(kv => kv.Value))
            o[k] = v;
        return o;
    }
}
