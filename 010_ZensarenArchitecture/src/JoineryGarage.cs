namespace Zensaren.Architecture;

/// <summary>
/// The garage-door configuration: a stack of panel sections with an optional
/// man-door (wicket) set in one side, plus the track, the room around the
/// opening, the lift, the box and the mechanism.
/// </summary>
public sealed record JoineryGarage(
    int?    Sections      = null,    // door sections kept
    string  Finish        = "ribbed",
    bool    Wicket        = false,   // include the man-door panel
    double  WicketWidth   = 0.9,     // wicket panel width
    string  WicketSide    = "left",
    string  Track         = "standard",
    double? Headroom      = null,
    double? Backroom      = null,
    double? Sideroom      = null,
    double  Lift          = 0.6,     // extra lift
    string  Box           = "inside",
    string  Mechanism     = "canopy",
    bool    Tracks        = true);
