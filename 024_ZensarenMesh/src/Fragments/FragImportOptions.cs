using Zensaren.Ifc;

namespace Zensaren.Mesh.Fragments;

/// <summary>The choices of a .frag or .bos import: the kinds and storeys to keep (null keeps all), one
/// group for the file, the imported elements made editable, and recognition of native elements with its gate.</summary>
public sealed record FragImportOptions(
    IReadOnlySet<string>? Kinds = null,
    IReadOnlySet<string>? Storeys = null,
    bool Group = true,
    bool Editable = false,
    bool Recognize = false,
    FidelityOptions? Fidelity = null);
