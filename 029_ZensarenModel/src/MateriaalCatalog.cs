/*
 * Records for a layered material build-up, where each layer names a material and thickness and can
 * be split into parts with their own material and height.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Model;

/// <summary>
/// Only Material and Thickness are required; every other member defaults to null or false.
/// </summary>
public sealed record MaterialLayer(
    string Material,
    double Thickness,
    bool Core = false,
    string? Name = null,
    double? From = null,
    double? To = null,
    List<LayerPart>? Parts = null,
    int? Priority = null,
    string? Note = null,
    string? Category = null,
    bool? ExtendDown = null,
    bool? ExtendUp = null,
    JsonObject? Graphics = null
);

/// <summary>
/// One piece of a layer, sized by its own height.
/// </summary>
public sealed record LayerPart(string Material, double Height, string? Name = null);
