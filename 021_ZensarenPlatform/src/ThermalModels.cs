/*
 * Immutable records with value equality: the input for a thermal layer, its expanded form with
 * optional values, and a calculation case.
 */
namespace Zensaren.Platform;

public sealed record ThermalLayerInput(
    string Name,
    string MaterialId,
    double Thickness);

/// <summary>
/// Unlike the input record, this adds an Index, a Material string and nullable Lambda, Source, As
/// and R values, which may be absent.
/// </summary>
public sealed record ThermalLayer(
    int Index,
    string Name,
    string Material,
    string MaterialId,
    double Thickness,
    double? Lambda,
    string? Source,
    string? As,
    double? R);

public sealed record ThermalCase(
    string Id,
    string Label,
    string Flow,
    double Rsi,
    double Rse);
