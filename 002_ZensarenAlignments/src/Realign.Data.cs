using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Alignments;

// ── Public shapes ───────────────────────────────────────────────────────
/// <summary>Knobs for a realignment.</summary>
/// <remarks>
/// The fitting knobs the caller chooses, defaulted for typical use.
/// </remarks>
public sealed record RealignOptions
{
    /// <summary>
    /// Maximum total plan shift in designer units. The default of 0.05
    /// tolerates a floating-point-only deflection.
    /// </summary>
    public double Slew { get; init; } = 0.05;

    /// <summary>
    /// Maximum total profile shift. Symmetric with <see cref="Slew"/>.
    /// </summary>
    public double Lift { get; init; } = 0.05;

    /// <summary>
    /// Station bands constraining plan shift (bidirectional).
    /// </summary>
    public IReadOnlyList<ShiftBand> SlewBands { get; init; } = [];

    /// <summary>
    /// Station bands constraining profile shift (bidirectional); see
    /// <see cref="SlewBands"/>.
    /// </summary>
    public IReadOnlyList<ShiftBand> LiftBands { get; init; } = [];

    /// <summary>
    /// Minimum accepted curve radius, 150 by default.
    /// </summary>
    public double MinRadius { get; init; } = 150.0;

    /// <summary>
    /// Spiral admissions: false degrades spirals to arcs;
    /// true admits them.
    /// </summary>
    public bool Spirals { get; init; } = true;

    /// <summary>
    /// Zero-based alignment-point indices whose coordinates hold exactly in
    /// both components.
    /// </summary>
    public IReadOnlyCollection<int> Locked { get; init; } = [];

    /// <summary>Minimum K at crests and sags, 2000 by default (0 off).</summary>
    public double MinVerticalRadius { get; init; } = 2000.0;

    /// <summary>
    /// PVI seed spacing, 40 by default (0 off).
    /// </summary>
    public double PviSpacing { get; init; } = 40.0;

    /// <summary>
    /// Limit on inserted points per invocation, 6 by default; 0 disables
    /// the insertion.
    /// </summary>
    public int MaxAddedPis { get; init; } = 6;

    /// <summary>
    /// Radius for added vertical curves, 20000 by default.
    /// </summary>
    public double AddedRadius { get; init; } = 20000.0;

    /// <summary>
    /// Budget of added PVIs, 40 by default; 0 disables the addition.
    /// </summary>
    public int MaxAddedPvis { get; init; } = 40;
}
