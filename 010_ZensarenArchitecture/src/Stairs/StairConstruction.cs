namespace Zensaren.Architecture.Stairs;

/// <summary>How it is built — the structure panel: kind, waist, landing, concrete, optional
/// landing beam and footing sizes.</summary>
public sealed record StairConstruction(
    string Kind,
    double Waist,
    double LandingThickness,
    string Concrete,
    double? LandingBeamWidth = null,
    double? LandingBeamDepth = null,
    double? FootingDepth = null,
    double FootingWidth = 0.30);
