namespace Zensaren.Architecture;

/// <summary>
/// Door-side accessory family primitives for the opening-joinery extension.
///
/// Each is a self-contained spine-relative record with sensible defaults and
/// <c>On = false</c>.
/// </summary>

/// <summary>Shutters (the door-side opening-joinery).</summary>
public sealed record JoineryShutters(
    bool On = false,
    /// <summary>"louvred" | "solidpanel".</summary>
    string Style = "louvred",
    /// <summary>1 or 2; two-leaf shutters meet at the centre.</summary>
    int Leaves = 2,
    bool Open = true,
    double Thickness = 0.03,
    double Gap = 0.01,
    double Overlap = 0.03,
    double Along = 0,
    double Rise = 0,
    /// <summary>Shutter height; null = the opening's height.</summary>
    double? Height = null,
    double Pitch = 0.05,
    string? Material = null,
    string Color = "#4f6f52"
);

/// <summary>Grille / mullion / treillis (the door-side opening-joinery).</summary>
public sealed record JoineryGrille(
    bool On = false,
    /// <summary>Which side of the opening the grille sits on.</summary>
    string Side = "revealInside",
    /// <summary>"horizontal" | "vertical" | "grid".</summary>
    string Pattern = "horizontal",
    double Bar = 0.012,
    double Spacing = 0.1,
    /// <summary>Perimeter frame width.</summary>
    double FrameWidth = 0.03,
    double Gap = 0.03,
    double Overlap = 0.05,
    double Along = 0,
    double Rise = 0,
    string? Material = null,
    string Color = "#2f2f2f"
);

/// <summary>Window box / trough (the door-side opening-joinery).</summary>
public sealed record JoineryWindowBox(
    bool On = false,
    /// <summary>Trough width across the facade; null = the opening's.</summary>
    double? Width = null,
    /// <summary>Trough outer depth (projection from the wall).</summary>
    double Depth = 0.20,
    double Height = 0.18,
    /// <summary>Gap between the window and the trough's inner mid-plane.</summary>
    double Gap = 0,
    /// <summary>Trough centre height below the window's bottom rail.</summary>
    double Drop = 0.06,
    double Along = 0,
    string? Material = null,
    string Color = "#8a5a3c"
);
