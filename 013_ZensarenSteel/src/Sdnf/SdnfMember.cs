using Zensaren.Geometry;

namespace Zensaren.Steel.Sdnf;

/// <summary>
/// SDNF database "MEMBER" record: one structural member's geometry, with its identity, cross-
/// section references, cutbacks, and orientation.
/// </summary>
public sealed record SdnfMember(
    long Id,
    int Cardinal,
    string Type,
    string PieceMark,
    string Size,
    string Grade,
    double Rotation,
    bool MirrorX,
    bool MirrorY,
    // Orientation direction of the member; not normalised on read.
    Vec3 Orientation,
    Vec3 Start,
    Vec3 End,
    // Cutbacks from the Start/End endpoints along the member axis.
    double StartCutback = 0, double EndCutback = 0)
{
    /// <summary>Member status code.</summary>
    public int Status { get; init; }

    /// <summary>Design classification (permanent, temporary, lifting…).</summary>
    public int Class { get; init; }

    /// <summary>
    /// Carried as read from the record; nothing here gives it a range or meaning beyond the integer
    /// value.
    /// </summary>
    public int Revision { get; init; }

    /// <summary>X offset of the member axis.</summary>
    public double OffsetX { get; init; }

    /// <summary>Y offset — same idea as <see cref="OffsetX"/>.</summary>
    public double OffsetY { get; init; }

    /// <summary>Start-point offsets.</summary>
    public Vec3 StartOffset { get; init; }

    /// <summary>End-point offsets.</summary>
    public Vec3 EndOffset { get; init; }

    /// <summary>The twelve RELEASES codes.</summary>
    public System.Collections.Generic.IReadOnlyList<int> Releases { get; init; } = new int[12];

    /// <summary>Circular-arc geometry record, when the member is curved.</summary>
    public SdnfArc? Arc { get; init; }

    /// <summary>Source line number (1-based), used to attach a parse error to a specific place.</summary>
    public int Line { get; init; }
}
