using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drafting;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>
/// A named symbol set. A set is a base + sparse overrides.
/// </summary>
public sealed record MepSymbolSet(
    string Id, string Name,
    string? Standard, string? Base,
    IReadOnlyDictionary<string, MepSymbolEntry> Symbols,
    bool Builtin = false, bool Pending = false, string? Description = null,
    IReadOnlyList<string>? Needs = null)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["id"] = Id, ["name"] = Name };
        if (Standard is { Length: > 0 }) o["standard"] = Standard;
        if (Base != null) o["base"] = Base;
        if (Pending) o["pending"] = true;
        if (Description != null) o["description"] = Description;
        if (Needs != null) o["needs"] = new JsonArray(Needs.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        var symbols = new JsonObject();
        // Keys are written in ordinal order so the output is stable across runs.
        foreach (var (k, e) in Symbols.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            symbols[k] = e.ToJson();
        }
        o["symbols"] = symbols;
        return o;
    }

    /// <summary>Parse the schema written by <see cref="ToJson"/>.</summary>
    public static MepSymbolSet? From(JsonNode? n, bool builtin = false)
    {
        // A node that is not an object, or has a missing or empty id, yields null rather than a
        // set.
        if (n is not JsonObject o || (string?)o["id"] is not { Length: > 0 } id) return null;
        var dict = new Dictionary<string, MepSymbolEntry>(StringComparer.Ordinal);
        if (o["symbols"] is not JsonObject so) so = new JsonObject();
        foreach (var (k, v) in so)
        {
            // Entries that fail to parse are dropped; a later duplicate key overwrites an earlier
            // one.
            if (MepSymbolEntry.From(v) is { } e) dict[k] = e;
        }
        return new MepSymbolSet(
            id, (string?)o["name"] is { Length: > 0 } nm ? nm : id,
            Standard: (string?)o["standard"],
            Base: (string?)o["base"],
            dict,
            builtin, (o["pending"] as JsonValue)?.TryGetValue<bool>(out var p) == true && p,
            (string?)o["description"],
            o["needs"] is JsonArray a ? a.Select(x => (string?)x).OfType<string>().ToList() : null);
    }
}

/// <summary>One entry resolved against a set: <see cref="Def"/> is null when no symbol is drawn;
/// <see cref="Entry"/> still carries the code and the paper flag.</summary>
public sealed record MepSymbolChoice(string Key, MepSymbolEntry Entry, SymbolDef? Def, string SetId)
{
    /// <summary>
    /// When a symbol is drawn, its scale decides: anything other than "model" counts as paper. Only
    /// when no symbol is drawn does the entry's own paper flag apply.
    /// </summary>
    public bool Paper => Def != null ? Def.Scale != "model" : Entry.Paper;
    /// <summary>The CAD block name, <c>GN-HVAC-VAV</c>.</summary>
    public string Coded => Entry.Coded ?? Key;
}
