namespace Zensaren.Drawing;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Geometry;

// One drafting standard's drawing rules: a match entry per rule, the
// per-view graphics it applies, and the rule's JSON block as loaded.

/// <summary>
/// One preferred term with all of its recognized forms.
/// <see cref="Names"/> maps the standard's preferred name to its match
/// lines; several lines under a name = several accepted spellings.
/// <see cref="Category"/> (when present) is an extra differentiator on
/// every match line.
/// </summary>
public sealed record StandardMatch(IReadOnlyDictionary<string, IReadOnlyList<string>> Names,
                                   string Category);

/// <summary>
/// One drawing rule from the standard: its <see cref="Match"/>, the
/// optional <see cref="Section"/>/<see cref="Plan"/>/
/// <see cref="Elevation"/> styles, and the rule's <see cref="Json"/>
/// block. <see cref="SetsCut"/> is true when the rule sets section or
/// plan graphics or a membrane flag.
/// </summary>
public sealed class StandardRule {
    public required StandardMatch Match { get; init; }
    public ViewGraphics? Section { get; init; }
    public ViewGraphics? Plan { get; init; }
    public ViewGraphics? Elevation { get; init; }
    /// <summary>
    /// Null means the rule leaves the membrane flag unset; false is a deliberate setting.
    /// </summary>
    public bool? Membrane { get; init; }
    public string? Category { get; init; }
    public required JsonObject Json { get; init; }
    internal Regex Re { get; init; }
    /// <summary>
    /// Any non-null Membrane counts, so a rule with Membrane explicitly false still reports that it
    /// changes cut drawing.
    /// </summary>
    public bool SetsCut => Section != null || Plan != null || Membrane != null;

    /// <summary>
    /// The fields this rule names at one level — for the plan level,
    /// the union of its section fields and its plan fields. A level
    /// the rule has no block for returns no fields.
    /// </summary>
    public IEnumerable<string> FieldsOf(string kind) =>
        kind == "plan" ? Keys("section").Concat(Keys("plan")).Distinct()
                       : Keys(kind);

    /// <summary>
    /// Reads the level's block from the loaded JSON, not from the typed properties, so the field
    /// names are exactly the keys written in the data file. A missing level, or one whose value is
    /// not a JSON object, yields an empty sequence rather than throwing.
    /// </summary>
    private IEnumerable<string> Keys(string kind) =>
        Json[kind] is JsonObject o ? o.Select(kv => kv.Key) : [];
}
