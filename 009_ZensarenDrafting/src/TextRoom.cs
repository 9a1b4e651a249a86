using System;
using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Drafting;

// The boxes already placed on a drawing: words, dimension lines and extension
// lines, each held by the dimension that owns it.
public sealed class TextRoom
{
	public readonly List<Box> Boxes = new List<Box>();

	// Trouble a box would be in: every word it overlaps, and every line of
	// another owner; extension lines cost less than the rest.
	public int Score(in Box b)
	{
		int score = 0;
		foreach (var other in Boxes)
		{
			// Words always count; a line counts only when it belongs to a different dimension, so
			// a label never scores against its own lines.
			if (other.What == Kind.Text || other.Owner != b.Owner)
			{
				if (b.Overlaps(in other))
					score += other.What == Kind.Extension ? 1 : 10;
			}
		}
		return score;
	}

	// How many dimension lines of other owners a path crosses.
	public int Crossings(in Box path)
	{
		int count = 0;
		foreach (var other in Boxes)
		{
			if (other.What == Kind.Line && other.Owner != path.Owner && path.Overlaps(in other))
				count++;
		}
		return count;
	}

	public readonly record struct Box(string Owner, Kind What, Vec2 C, Vec2 R, Vec2 Up, double Hw, double Hh)
	{
		public Box Grown(double by) => this with { Hw = Hw + by, Hh = Hh + by };

		// Separating-axis test on the two boxes' own axes.
		public bool Overlaps(in Box o)
		{
			foreach (var axis in new[] { R, Up, o.R, o.Up })
			{
				double distance = Math.Abs(Vec2.Dot(o.C - C, axis));
				double mine = Hw * Math.Abs(Vec2.Dot(R, axis)) + Hh * Math.Abs(Vec2.Dot(Up, axis));
				double theirs = o.Hw * Math.Abs(Vec2.Dot(o.R, axis)) + o.Hh * Math.Abs(Vec2.Dot(o.Up, axis));
				// Touching boxes count as apart; one axis with a gap is enough to separate them.
				if (distance >= mine + theirs)
					return false;
			}
			return true;
		}

		public Vec2 Nearest(Vec2 p)
		{
			var offset = p - C;
			// Clamping in the box's own frame gives the closest point on or inside the box.
			return C + R * Math.Clamp(Vec2.Dot(offset, R), -Hw, Hw) + Up * Math.Clamp(Vec2.Dot(offset, Up), -Hh, Hh);
		}

		public static Box Segment(string owner, Kind what, Vec2 a, Vec2 b)
		{
			double length = (b - a).Length;
			// A zero-length segment gets an arbitrary x direction so the axes stay unit length.
			var dir = length < 1e-12 ? new Vec2(1d, 0d) : (b - a) * (1d / length);
			// Zero half-height makes the segment a flat box along its own direction.
			return new Box(owner, what, (a + b) * 0.5, dir, dir.Perp, length / 2d, 0d);
		}
	}

	public enum Kind
	{
		Text = 0,
		Line = 1,
		Extension = 2,
	}
}
