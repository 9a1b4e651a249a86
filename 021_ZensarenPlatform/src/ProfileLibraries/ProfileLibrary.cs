using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Platform.Analysis;

namespace Zensaren.Platform.ProfileLibraries;

/// <summary>A named catalogue of section profiles, the file a designer shares to
/// pin the same profiles across a team or a project.  <see cref="Format"/> and the
/// <see cref="Extension"/> are the on-disk contract.
/// The keys and spellings are likewise the contract — <see cref="ToJson"/> writes
/// what <see cref="From"/> reads back.</summary>
public sealed record ProfileLibrary(
    string Name,
    string Description,
    string Material,
    IReadOnlyList<SectionProfile> Profiles
)
{
    /// <summary>The tag that marks the file as a profile library (``zensaren-profiles``),
    /// and <see cref="Extension"/> (``lapinprofiles``) the file is named by.</summary>
    public const string Format = "zensaren-profiles";
    /// <summary>
    /// The extension differs from the format tag; both are fixed by files already shared, so
    /// changing either breaks reading them.
    /// </summary>
    public const string Extension = "lapinprofiles";

    /// <summary>The standard the library's profiles come from, or <c>null</c>.</summary>
    public string? Standard { get; init; }

    /// <summary>The library as its open format carries it: its identity, the
    /// material a member defaults to, and every profile as
    /// <see cref="SectionProfile.ToJson"/> writes it.</summary>
    /// <param name="summaries">Which form the profiles are embedded in.  The default
    /// (``false``) embeds each in full; ``true`` embeds a summary of each instead.</param>
    public JsonObject ToJson(bool summaries = false) => new()
    {
        ["format"] = Format,
        ["version"] = 1,
        ["name"] = Name,
        ["description"] = Description,
        ["material"] = Material,
        ["standard"] = Standard,
        ["profiles"] = new JsonArray([.. Profiles.Select(p => summaries ? ProjectProfiles.WithSummary(p) : p.ToJson())]),
    };

    /// <summary>The library <see cref="ToJson"/> wrote, an element that does not
    /// read back as a profile dropped rather than rejecting the rest.  <c>null</c>
    /// for a node that is not an object with a profile array.</summary>
    public static ProfileLibrary? From(JsonNode? n)
    {
        // Without a profiles array the node is rejected whole; with one, unreadable entries are
        // skipped and the rest kept.
        if (n is not JsonObject o || o["profiles"] is not JsonArray profiles) return null;
        var kept = profiles.Select(SectionProfile.From).OfType<SectionProfile>().ToList();
        // An empty name falls back to the default; a blank standard is no standard.
        string Name(string name) => name is { Length: > 0 } value ? value : "Profiles";
        // A standard made only of whitespace becomes null, and any other value is stored trimmed,
        // so "EN" reads back the same as written.
        string? Standard(string standard) => standard is { Length: > 0 } value && value.Trim().Length > 0
            ? value.Trim() : null;
        // A missing material defaults to steel and a missing or empty name to "Profiles"; the
        // description is passed on unchecked and may be null.
        return new ProfileLibrary(
            Name((string?)o["name"] ?? ""),
            (string?)o["description"],
            (string?)o["material"] ?? "steel",
            kept)
        { Standard = Standard((string?)o["standard"] ?? "") };
    }

    /// <summary>Zensaren's built-in catalogue of standard EN steel sections.</summary>
    public static ProfileLibrary BuiltIn() => new(
        "EN steel (Zensaren)",
        "Standard dimensions of the common European steel profiles; every property worked out by Zensaren.",
        "steel", BuiltInProfiles.All)
    { Standard = "EN" };
}
