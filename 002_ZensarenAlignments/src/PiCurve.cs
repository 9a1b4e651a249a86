namespace Zensaren.Alignments;

/// <summary>What the road does around one of the points of an alignment.</summary>
/// <param name="Radius">Curve radius inside the spirals (0 = corner).</param>
/// <param name="SpiralIn">Entry spiral (m).</param>
/// <param name="SpiralOut">Exit spiral (m).</param>
public sealed record PiCurve(double Radius = 0, double SpiralIn = 0, double SpiralOut = 0)
{
    /// <summary>No curve: a corner.</summary>
    public static readonly PiCurve None = new(0, 0, 0);

    /// <summary>True if it is a corner.</summary>
    public bool IsCorner => !(this.Radius > 0);
}
