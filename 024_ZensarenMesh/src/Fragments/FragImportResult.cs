/*
 * Summarizes a fragment import as counts, notes, a per-class tally and optional reports, and
 * renders it all as one JSON object.
 */
using System.Text.Json.Nodes;
using Zensaren.Ifc;
using Zensaren.Platform;

namespace Zensaren.Mesh.Fragments;

/// <summary>What a native fragment import produced.</summary>
public sealed record FragImportResult(
    int Elements,
    int Shared,
    int Storeys,
    int Skipped,
    IReadOnlyList<string> Notes,
    IReadOnlyDictionary<string, int> ByClass,
    int Native = 0,
    int LeftOut = 0,
    EditableReport? Editable = null,
    MeshRecognitionReport? Recognition = null,
    StoreyReplacement? Replaced = null)
{
    public JsonObject ToJson()
    {
        var by = new JsonObject();
        // Classes are inserted by descending count, so the JSON lists the largest first; ties keep
        // the dictionary's order.
        foreach (var (k, v) in ByClass.OrderByDescending(kv => kv.Value)) by[k] = v;
        // Reports that are absent become JSON null through the null-conditional calls.
        return new()
        {
            ["elements"] = Elements,
            ["shared"] = Shared,
            ["storeys"] = Storeys,
            ["skipped"] = Skipped,
            ["byClass"] = by,
            ["native"] = Native,
            ["leftOut"] = LeftOut,
            ["editable"] = Editable?.ToJson(),
            ["recognition"] = Recognition?.ToJson(),
            ["replaced"] = Replaced?.ToJson(),
            ["notes"] = new JsonArray(Notes.Select(n => (JsonNode)n).ToArray()),
        };
    }
}
