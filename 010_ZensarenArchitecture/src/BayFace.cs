using Zensaren.Geometry;

namespace Zensaren.Architecture;

/// <summary>
/// One face of a bay: a <see cref="JoinerySpec"/> placed at <see cref="Mid"/>, running along U
/// with normal N over <see cref="Length"/>; <see cref="Solid"/> tells whether the face is closed.
/// </summary>
public sealed record BayFace(JoinerySpec Spec, Vec2 Mid, Vec2 U, Vec2 N, double Length, bool Solid)
{
	/// <summary>The point x along U and y along N from the face's mid point.</summary>
	public Vec2 At(double x, double y)
	{
		// U and N are not normalized here, so x and y scale by their lengths; with unit vectors
		// (1,0),(0,1), At(2,3) is Mid+(2,3).
		return Mid + U * x + N * y;
	}
}
