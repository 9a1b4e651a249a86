using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>
/// One layer of the layup set the operator names by hand.
/// </summary>
/// <param name="Material">The material named by the operator (e.g. "резина технич. разной толщины").</param>
/// <param name="Thickness">The layup's own thickness for this layer.</param>
/// <param name="Core">True iff this layer is the layup's core.</param>
/// <param name="Color">The layer's color (e.g. "#829B07"), when the layup gives one.</param>
/// <param name="Name">The layer's name as it appears on the list (e.g. "1 ротанглю (от бумаги)").</param>
/// <param name="From">The gauge distance at which the band starts, when the layup gives one.</param>
/// <param name="To">The gauge distance at which the band ends, when the layup gives one.</param>
/// <param name="Parts">The parts the layer is split into. Empty or absent: the layer is one part.</param>
/// <param name="Priority">The rank of the band the layup sets, when it gives one.</param>
/// <param name="Note">The layer's free note, when the layup gives one (e.g. «длина должна быть 610 min»).</param>
/// <param name="Category">The design category of the layer as the operator names it, when the
/// layup gives one (e.g. "Т", "В/С").</param>
/// <param name="ExtendDown">The layup marks this layer to extend downwards.</param>
/// <param name="ExtendUp">The layup marks this layer to extend upwards.</param>
/// <param name="Graphics">The layup's drawing graphics for this layer. Null for a layup without any.</param>
public sealed record LayerSpec(
    string Material,
    double Thickness,
    bool Core = false,
    string? Color = null,
    string? Name = null,
    double? From = null,
    double? To = null,
    IReadOnlyList<LayerPartSpec>? Parts = null,
    int? Priority = null,
    string? Note = null,
    string? Category = null,
    bool ExtendDown = false,
    bool ExtendUp = false,
    JsonObject? Graphics = null);
