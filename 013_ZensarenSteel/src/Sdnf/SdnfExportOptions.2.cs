namespace Zensaren.Steel.Sdnf;

/// Options for an SDNF export: which elements are exported, so a fabricator can take the structural
/// steelwork without the architecture and MEP.
public sealed record SdnfExportOptions(IReadOnlySet<string>? Kinds, IReadOnlySet<string>? Storeys,
    DateTime? Now = null, IReadOnlySet<string>? Hidden = null);
