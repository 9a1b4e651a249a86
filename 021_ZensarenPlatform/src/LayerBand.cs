using Zensaren.Model;
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>
/// One band of the bond: its gauge range [<paramref name="From"/>, <paramref name="To"/>], and the one
/// material, name and index the scan gave it.
/// </summary>
public readonly record struct LayerBand(
    double From,
    double To,
    string Material,
    string Name,
    int Index,
    bool Core,
    double? Z0 = null,
    double? Z1 = null,
    IReadOnlyList<LayerPart>? Parts = null,
    int Rank = 0,
    string? Category = null,
    bool ExtendDown = false,
    bool ExtendUp = false,
    JsonObject? Graphics = null);
