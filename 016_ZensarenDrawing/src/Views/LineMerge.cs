using Zensaren.Geometry;
using Vec2 = Zensaren.Geometry.Vec2;

namespace Zensaren.Drawing.Views;

/// Joins the facet segments of one element into whole lines before they go to
/// the drawing pipeline. A faceted face or curve arrives as many short collinear
/// segments. Segments that lie on one line, with the same direction and normal
/// distance within tolerance, and whose spans overlap or touch are emitted as a
/// single line.
public static class LineMerge
{
	/// <summary>
	/// The collinear spans <paramref name="segments" /> make up (lines that need
	/// not meet end to end).
	/// </summary>
	public static List<(Vec2 A, Vec2 B)> Merge(
		IReadOnlyList<(Vec2 A, Vec2 B)> segments,
		double tol = 1e-5)
	{
		// Normalise: a line is (theta, c, t0, t1). A point on the line is
		// n*c + tdir*t, with n = (-sin(theta), cos(theta)) and tdir = (cos(theta), sin(theta)).
		// n*c is the foot of the normal from the origin, and t is the coordinate
		// along tdir. theta is taken in [-pi/2, pi/2) and the direction is
		// canonicalised, so antiparallel segments agree.
		List<(double theta, double c, double t0, double t1)> lines = new(segments.Count);
		foreach ((Vec2 a0, Vec2 p1) in segments) {
			double dx = p1.X - a0.X, dy = p1.Y - a0.Y;
			double len = Math.Sqrt(dx * dx + dy * dy);
			// Segments shorter than tol are dropped, so the division below never sees a zero
			// length.
			if (len < tol) {
				continue;
			}
			dx /= len;
			dy /= len;
			// Make dx non-negative so a segment and its reverse give the same direction.
			if (dx < 0 || (dx == 0 && dy < 0)) {
				dx = -dx;
				dy = -dy;
			}
			double th = Math.Atan2(dy, dx);
			// Directions within 1e-6 of straight up are folded onto straight down. This keeps
			// theta in [-pi/2, pi/2) so vertical segments sort together.
			if (th > Math.PI / 2 - 1e-6) {
				th -= Math.PI;
				dx = -dx;
				dy = -dy;
			}
			double c = -a0.X * dy + a0.Y * dx; // a0 . (-dy, dx): signed normal distance
			double s0 = a0.X * dx + a0.Y * dy; // a0 . (dx, dy): tdir coordinate
			double s1 = p1.X * dx + p1.Y * dy;
			lines.Add((th, c, Math.Min(s0, s1), Math.Max(s0, s1)));
		}
		lines.Sort((p, q) => p.theta.CompareTo(q.theta));

		List<(Vec2, Vec2)> result = new();

		// Directions whose neighbouring angles differ by less than this count as one.
		const double AngleBand = 1e-6;
		for (int i = 0; i < lines.Count;) {
			int j = i;
			// Neighbours are chained, so a run can span more than AngleBand in total if each step
			// is smaller.
			while (j + 1 < lines.Count && lines[j + 1].theta - lines[j].theta < AngleBand) {
				j++;
			}
			List<(double theta, double c, double t0, double t1)> directions = lines.GetRange(i, j - i + 1);
			directions.Sort((p, q) => p.c.CompareTo(q.c));
			int g = 0;
			while (g < directions.Count) {
				int h = g;
				// Offsets are chained the same way: several lines each closer than tol to the next
				// become one group.
				while (h + 1 < directions.Count && directions[h + 1].c - directions[h].c < tol) {
					h++;
				}
				List<(double theta, double c, double t0, double t1)> grp = directions.GetRange(g, h - g + 1);
				// The emitted line uses the group's mean angle and offset, so merged output can
				// sit slightly off every input.
				double mth = grp.Average(r => r.theta); // mean direction
				double mc = grp.Average(r => r.c);      // mean normal distance
				grp.Sort((p, q) => p.t0.CompareTo(q.t0));
				double run0 = grp[0].t0, run1 = grp[0].t1;
				foreach (var (_, _, t0, t1) in grp.Skip(1)) {
					// Spans that overlap or meet within tol are joined. For example, (0,0)-(1,0)
					// and (1,0)-(2,0) give spans [0,1] and [1,2], which are emitted as
					// (0,0)-(2,0).
					if (t0 <= run1 + tol) {
						run1 = Math.Max(run1, t1);
					} else {
						Emit(mth, mc, run0, run1);
						double next0 = t0, next1 = t1;
						run0 = next0;
						run1 = next1;
					}
				}
				Emit(mth, mc, run0, run1);
				g = h + 1;
			}
			i = j + 1;
		}
		return result;

		void Emit(double th, double c, double t0, double t1)
		{
			double cos = Math.Cos(th), sin = Math.Sin(th);
			// Points on the line at in-line coordinates t0 and t1.
			result.Add((new Vec2(t0 * cos - c * sin, t0 * sin + c * cos),
				new Vec2(t1 * cos - c * sin, t1 * sin + c * cos)));
		}
	}
}
