using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs;

/// <summary>
/// A free hand-drawn stair: each riser is an arbitrary line sketched across the run.
/// A riser is a polyline (a straight pen stroke is its common case), so a run may be
/// angled or change direction between flights. Rise order is the sequence of strokes.
/// </summary>
public sealed record SketchRun(IReadOnlyList<Vec2[]> Risers, Vec2[] Left, Vec2[] Right,
	int[] LeftAt, int[] RightAt, Vec2[] Walk, bool[] Landing)
{
	/// <summary>Total planar length of the walk line from the bottom riser to the top.</summary>
	public double Length
	{ get {
		double length = 0.0;
		// With fewer than two walk points the loop is skipped and the length is 0.
		for (int i = 0; i < Walk.Length - 1; i++) length += (Walk[i + 1] - Walk[i]).Length;
		return length;
	} }

	/// <summary>
	/// The walk anchor of riser <paramref name="k"/> and its riser direction: the normal of
	/// the stroke's end-to-end direction, flipped so it points the way the walk climbs.
	/// </summary>
	public (Vec2 Anchor, Vec2 Across) Across(int k)
	{
		Vec2[] riser = Risers[k];
		Vec2 stroke = (riser[riser.Length - 1] - riser[0]).Normalized();
		// The top riser has no segment above it, so it borrows the one below. Walk needs at least
		// two points there, and Walk[k] must pair with riser k.
		Vec2 along = k + 1 < Walk.Length ? Walk[k + 1] - Walk[k] : Walk[k] - Walk[k - 1];
		Vec2 across = stroke.Perp * -1.0;
		// This flip sets the final facing, so the sign chosen above doesn't matter. A walk segment
		// parallel to the stroke gives a zero dot and keeps it unflipped.
		if (Vec2.Dot(across, along) < 0.0) across *= -1.0;
		return (Walk[k], across);
	}
}
