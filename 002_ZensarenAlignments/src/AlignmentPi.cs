using Zensaren.Geometry;

namespace Zensaren.Alignments;

/// <summary>Point of intersection with curve radius and spiral lengths</summary>
public sealed record AlignmentPi(double X, double Y, double Radius = 0, double SpiralIn = 0, double SpiralOut = 0)
{
	/// <summary>
	/// Built afresh on each read from X and Y.
	/// </summary>
	public Vec2 P => new(X, Y);
	/// <summary>
	/// Zero radius and spirals are passed through unchanged.
	/// </summary>
	public PiCurve Curve => new(Radius, SpiralIn, SpiralOut);
}
