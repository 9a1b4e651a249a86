namespace Zensaren.Architecture;

// All four records are immutable.

/// <summary>Base dimension set for the bay. <c>Kind="none"</c> by default.</summary>
public sealed record BayBase(
    string Kind = "none",
    double Thickness = 0.15,
    double Overhang = 0.05,
    int Brackets = 2,
    string Material = null);

/// <summary>Roof-cap configuration of the bay.</summary>
public sealed record BayHead(
    string Kind = "hipped",
    double Thickness = 0.12,
    double Overhang = 0.10,
    double Pitch = 30.0,
    string Material = null,
    bool Flashing = true,
    string FlashingMaterial = null);

/// <summary>Window-sill protrusion at the glazed front face.
/// <c>On=false</c> = no sill.</summary>
public sealed record BaySill(
    bool On = true,
    double Projection = 0.04,
    double Thickness = 0.03,
    string Material = null);

/// <summary>Window bay joinery.</summary>
public sealed record JoineryBay(
    string Kind = "bay",
    double Projection = 0.6,
    double Angle = 45.0,
    string Sides = "glass",
    string SideMaterial = null,
    BaySeat Seat = null,
    BayBase Base = null,
    BayHead Head = null,
    BaySill Sill = null,
    string Style = null);
