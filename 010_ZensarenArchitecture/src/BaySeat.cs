namespace Zensaren.Architecture;

/// <summary>Window-seat board inside the bay, at the sill. <c>On=false</c> = no seat.</summary>
public sealed record BaySeat(
    bool On = false,
    double Thickness = 0.03,
    string Material = null);
