using System.Collections.Generic;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>The dials applied to an IFC import — the same whatever the caller
/// (CLI or app). Defaults to auto mode with no narrowing, 2D plan symbology,
/// drawings only, and the same-spot repeats dropped.</summary>
public sealed record IfcImportOptions(
    string Mode = "auto",                    // auto | reference | elements
    IReadOnlySet<string>? Kinds = null,      // restrict to these IFC classes
    IReadOnlySet<string>? Storeys = null,    // restrict to these storeys
    bool Plan2d = true,                      // 2D plan symbology
    bool Only2d = true,                      // drawing symbology only
    bool Dedupe = true,                      // drop the benign same-spot repeats
    bool Flat = false,                       // read geometry through the elevation
    double? FarAway = null,                  // furthest wander allowed (metres)
    bool Duplicates = false,                 // keep the same-spot repeats too
    bool Pseudo = false,                     // keep Unicode-fill hatch glyphs
    double Simplify = 0,                     // douglas-peucker epsilon, metres
    bool Numbers = false,                    // print a number on duplicate hatch
    IReadOnlySet<string>? SkipSets = null,   // IfcDocumentInformation Identification values to drop
    bool Group = false,                      // group the imported elements into one mutable shape
    bool Editable = false,                   // import drawing-only Arc/Polyline/Text as native BaseDocument Elements (off: CAD layers)
    string? Source = null,                   // confine the import to this IfcProject + concrete rep (Zensaren.profile.json Ifc block)
    FidelityOptions? Fidelity = null         // per-file elevation/section gate overrides (Zensaren.profile.json ifc.fidelity)
)
{
    /// <summary>The effective fidelity gate — the profile's, else the default.</summary>
    public FidelityOptions Gate => Fidelity ?? FidelityOptions.Default;

    /// <summary>'reference' fills the IFC backdrop without Elements.</summary>
    public bool ReferenceOnly =>
        System.String.Equals(Mode, "reference", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the IFC classes or the storeys are narrowed.</summary>
    public bool Filtered => Kinds is not null || Storeys is not null;

    // A document-information set is kept unless it is named in SkipSets; a null SkipSets keeps
    // everything, and an entity with no set (null) is always kept. The match uses the set's own
    // comparer, so case sensitivity depends on how the caller built it. Only the
    // null-versus-present state of SkipSets matters here; an empty set also keeps everything.
    public bool Keeps(string? set) => SkipSets is null || set is null || !SkipSets.Contains(set);
}
