using Zensaren.Geometry;

namespace Zensaren.Steel;

/// <summary>A notch at an end of a drawn band: which side of the band's middle line its floor lies on
/// (<c>Plus</c>), how far it runs along the band, and how deep it cuts in from that side's face.</summary>
public sealed record SketchCope(bool Plus, double Length, double Depth);

/// <summary>One end of a drawn band: the cut across it — where it crosses the band's middle line and which way
/// it faces (<c>Normal</c>, pointing out of the band) — and any notches at it.</summary>
public sealed record BandEnd(Vec2 At, Vec2 Normal, IReadOnlyList<SketchCope> Copes);

/// <summary>A band read from a drawing: its two cut ends, its width, and the unit vector <c>Across</c> it.</summary>
public sealed record Band(BandEnd Start, BandEnd End, double Width, Vec2 Across)
{
    /// <summary>The unit vector from the start end to the end end (the band's run).</summary>
    public Vec2 Along => (End.At - Start.At).Normalized();

    /// <summary>The distance between the end cuts — the band's length.</summary>
    public double Length => (End.At - Start.At).Length;
}
