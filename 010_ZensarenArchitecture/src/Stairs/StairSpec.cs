namespace Zensaren.Architecture.Stairs;

/// <summary>
/// Parametric staircase description. Coordinates are model metres at elevation 0
/// (landing top), centreline on y=0. Positive width extends toward +y. Run is
/// measured in the direction of travel.
/// </summary>
using System.Text.Json.Serialization;

/// <summary>
/// JSON binds through this constructor. A missing "x" or "y" arrives as 0, and a missing optional
/// parameter takes the default shown. With the defaults, 17 risers × 0.18 m gives 3.06 m of total
/// rise.
/// </summary>
public sealed record StairSpec(
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y,
    [property: JsonPropertyName("rotationDegrees")] double RotationDegrees = 0,
    [property: JsonPropertyName("steps")] int Steps = 17,                 // flight step count (total risers)
    [property: JsonPropertyName("rise")] double Rise = 0.18,              // flight riser height
    [property: JsonPropertyName("run")] double Run = 0.27,
    [property: JsonPropertyName("width")] double Width = 1.1,             // horizontal span across direction of travel
    [property: JsonPropertyName("arm")] double Arm = 0.04,                // structural depth / stringer thickness
    [property: JsonPropertyName("slabThickness")] double SlabThickness = 0.18, // R/C structural thickness of each flight slab
    [property: JsonPropertyName("landingDepth")] double LandingDepth = 1.45, // plan depth of each horizontal landing
    [property: JsonPropertyName("winders")] int Winders = 5,
    [property: JsonPropertyName("winderTaper")] double WinderTaper = 0.42,
    [property: JsonPropertyName("winderStart")] double WinderStart = 1.3,
    [property: JsonPropertyName("angle")] double Angle = 0,
    [property: JsonPropertyName("width2")] double Width2 = 1.1,           // secondary flight span width clearance
    [property: JsonPropertyName("radius")] double Radius = 0,           // winder curve radius (0 = auto)
    [property: JsonPropertyName("levelId")] string? LevelId = null,
    [property: JsonPropertyName("material")] string? Material = null,
    [property: JsonPropertyName("baluster")] string BalusterMaterial = "Stainless steel 316",
    [property: JsonPropertyName("balusterProfile")] string BalusterProfile = "round",       // round | square
    [property: JsonPropertyName("sectionSize")] double SectionSize = 0.04,   // baluster tube diameter or square side
    [property: JsonPropertyName("balusterSpacing")] double BalusterSpacing = 0.10 // horizontal space
)
{
    // This is a read-only alias of Rise. It is written to JSON as "riserHeight" but ignored on
    // read, so changing it in JSON has no effect.
    public double RiserHeight => Rise;
}

/// <summary>
/// These names are PascalCase, unlike StairSpec. The web defaults match property names
/// case-insensitively on read, but output keeps "X", "Y" and "RotationDegrees". A null rotation is
/// left out when writing.
/// </summary>
public sealed record UnderStairSpec(
    [property: JsonPropertyName("X")] double X,
    [property: JsonPropertyName("Y")] double Y,
    [property: JsonPropertyName("RotationDegrees")] double? RotationDegrees = null);
