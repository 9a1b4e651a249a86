using System.Text.Json.Nodes;

namespace Zensaren.Drawing;

/// <summary>
/// Catalog entry pairing a table style's id with the tree a table entity carries.
/// </summary>
public sealed record TableStyleDef(
    string Id,
    string Name,
    JsonObject Table,
    bool Cells = false);
