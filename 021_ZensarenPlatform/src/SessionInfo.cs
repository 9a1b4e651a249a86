using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

// ProductStorey and ProductManifest are declared in ProductManifest.cs.

/// <summary>
/// One command the session exposes, delivered in SessionInfo.Commands. Name is the identifier and
/// Label the text a host shows for it. Only these two values travel in the session contract;
/// panels, ribbon, keybindings and palette entries are composed by the host from modules.
/// </summary>
public sealed record CommandInfo(string Name, string Label);
/// <summary>A catalogue entry a product swapped for manifest-merged data.</summary>
public sealed record OverrideInfo(string Kind, string Name, string Module);

/// <summary>
/// The session contract, delivered in one round-trip (open/create). All catalog-derived
/// fields are semantics-driven. Panels/ribbon/keybindings/palette are NOT here — the host
/// composes them from modules, which is fast to start; this carries only the data a UI
/// needs.
/// </summary>
public sealed record SessionInfo(
    ProductManifest Product,               // the product id, its modules, and its (flat or floored) vertical
    IReadOnlyList<ModuleInfo> Modules,
    IReadOnlyList<object> Categories,      // schema category records — UI derives enums/vocabs
    IReadOnlyList<NodeTypeInfo> NodeTypes, // the open type system — any node type, metadata-driven
    IReadOnlyList<object> EdgeTypes,
    IReadOnlyList<CommandInfo> Commands,
    string Units,
    string EngineVersion,
    IReadOnlyDictionary<string, JsonNode?> Catalogs,   // opaque, keyed by module id
    IReadOnlyList<OverrideInfo>? Overrides = null);    // entries a product merged over a family catalogue (null = none)
