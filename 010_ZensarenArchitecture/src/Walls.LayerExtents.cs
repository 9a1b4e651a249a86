using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class Walls
{
	/// <summary>
	/// The frame the extend handles sit in.
	///
	/// <c>Z</c> is the wall's base height. An arc is measured over its own length, so each segment
	/// of it carries its own direction and its own height lookup.
	/// </summary>
	public static ExtentFrame? ExtentFrameOf(Entity wall, IModelView m, IServices? services)
	{
		var xs = LayerExtents.Effective(wall, m);
		Func<double, IReadOnlyList<ZoneBand>> zones = (height) =>
		{
			var t = TypeOf(m, wall.Id);
			return t == null ? [] : WallZones.Bands(WallZones.Of(t), height);
		};
		var axis = PathCurve.Of(wall);
		if (axis.IsArc)
		{
			var elements = services?.Get<IPathElements>();
			// Without path services both ends stay unjoined (null), so the arc ends are placed
			// from the axis alone.
			var joinEnds = elements == null ? new (Vec2 Centre, EndCut Cut)?[2] : Joins.EndsOf(m, wall, elements, [], null);
			var bands = Section(m, wall);
			double yMin = bands.Min(x => x.From), yMax = bands.Max(x => x.To);
			var (from, to) = axis.Ends(joinEnds[0], joinEnds[1], yMin, yMax);
			double z = Spatial.Base(m, wall), height = HeightOf(m, wall);
			var (steps, built) = ArcRoof(wall, axis, m, services, from, to, yMin, yMax, z, height);
			// One line for the whole arc: each segment's heights placed at its offset along it, a
			// segment with no roof standing at the wall's height.
			List<(double At, double Z)>? arcProfile = null;
			if (steps.Any(x => x.Line != null))
			{
				arcProfile = [];
				foreach (var (_, _, len, offset, line) in steps)
				{
					var source = line ?? [(0, height), (len, height)];
					foreach (var (at, atTop) in source)
						if (arcProfile.Count == 0 || offset + at - arcProfile[^1].At > 1e-9)
							arcProfile.Add((offset + at, atTop));
				}
			}
			// The roof-cut solid reaches beyond the wall thickness by 5 cm plus a tenth of it;
			// e.g. a 0.3 thick wall gives 0.08.
			var reach = 0.05 + (yMax - yMin) * 0.1;
			return new ExtentFrame(axis, (end, b, atFrom) =>
				end == 0 ? from(atFrom ? b.From : b.To) : to(atFrom ? b.From : b.To),
				bands, z, height, built, zones(height),
				b => [axis.Band(y => from(y) - LayerExtents.Short(xs, b.Index, "start"),
					y => to(y) + LayerExtents.Short(xs, b.Index, "end"), b.From, b.To)],
				arcProfile,
				arcProfile == null ? null : s =>
					steps.Select(x =>
					{
						var line = x.Line ?? [(0, height), (x.Len, height)];
						return AboveRoof(
							Shifted(line, s), 0, x.Centre, x.Across, x.Across.Perp,
							z, yMin, yMax, built + Math.Max(0, s), reach);
					}).OfType<Solid>().ToList());
		}
		var lay = LayoutOf(wall, m, services, []);
		if (lay is not { BaseReach: { } baseReach }) return null;
		double sMin = lay.Bands.Min(b => b.From), sMax = lay.Bands.Max(b => b.To);
		var dir = (End(wall) - Start(wall)).Normalized();
		var roofTop = WallTops.Profile(wall, new Roofs.RoofTop.WallAxis(Start(wall), dir, (End(wall) - Start(wall)).Length,
				lay.Z, lay.Height, sMax - sMin), m, services);
		var top = roofTop == null ? lay.Height : Math.Max(lay.Height, roofTop.Max(p => p.Top));
		// The skew line is placed from the wall's orientation, not stored: derive its heights along
		// the same axis and place them where the line actually starts.
		var shift = Vec2.Dot(lay.Start - Start(wall), lay.Dir);
		var roofLine = roofTop?.Select(p => (At: p.X - shift, Z: p.Top)).ToList();
		return new ExtentFrame(
			new PathCurve(lay.Start, lay.End, 0),
			(end, b, atFrom) => end == 0 ? -baseReach(0, b, atFrom) : lay.Length + baseReach(1, b, atFrom),
			lay.Bands, lay.Z, lay.Height, top, zones(lay.Height), lay.Footprints, roofLine,
			roofTop == null ? null : s =>
			{
				var solid = AboveRoof(
					Shifted(roofTop, s), shift, lay.Start, lay.Dir, lay.Dir.Perp,
					lay.Z, sMin, sMax, top + Math.Max(0, s), 2);
				return solid == null ? [] : [solid];
			});
	}

	/// The wall as a frame-position roof line: each tangent segment's top profile laid out along the
	/// wall the way the extent handles lie along it, plus the height it is built up to.
	internal static (List<(Vec2 Centre, Vec2 Across, double Len, double Offset, List<(double At, double Z)>? Line)> Steps, double Built)
		ArcRoof(Entity wall, PathCurve c, IModelView m, IServices? services,
			Func<double, double> from, Func<double, double> to, double yMin, double yMax, double z, double height)
	{
		// The widest range along the arc over both faces, so every station between the two ends
		// falls inside it.
		double lo = Math.Min(from(yMin), from(yMax)), hi = Math.Max(to(yMin), to(yMax));
		var bounds = c.Stations(lo, hi);
		var steps = new List<(Vec2 Centre, Vec2 Across, double Len, double Offset, List<(double At, double Z)>? Line)>();
		for (var i = 0; i + 1 < bounds.Count; i++)
		{
			var a = c.PointAt(bounds[i]);
			var d = c.PointAt(bounds[i + 1]) - a;
			var len = d.Length;
			// Skips coincident stations, which would give a zero-length segment and a division by
			// zero in the direction.
			if (len < 1e-9) continue;
			var axis = d * (1 / len);
			steps.Add((a, axis, len, bounds[i],
				WallTops.Profile(wall, new Roofs.RoofTop.WallAxis(a, axis, len, z, height, yMax - yMin), m, services)));
		}

		// Built is the highest roof point when any segment has a roof, but never below the wall's
		// own height.
		var built = steps.Any(x => x.Line != null) ? Math.Max(height, steps.Where(x => x.Line != null).Max(x => x.Line!.Max(p => p.Z))) : height;
		return (steps, built);
	}

	static List<(double At, double Z)> Shifted(List<(double At, double Z)> line, double by) =>
		Math.Abs(by) < 1e-12 ? line : [.. line.Select(p => (p.At, p.Z + by))];

	/// Whether <paramref name="b"/> is built to the roofline rather than to its own top height.
	internal static bool FollowsRoof(Band b, double height) => b.Z1 is not double t || t >= height - 1e-9;

	/// A roofed band's own-height extents: its bottom always, its top only where it is flat -- a band
	/// that follows the roof reaches the roof, not its nominal top height, so trimming it back to that
	/// would leave the roofed part of the wall un-built.
	internal static (double Below, double Above) HeightExtents(IReadOnlyList<LayerExtents.Extent> xs, Band b, double height, bool roofed) =>
		(LayerExtents.Short(xs, b.Index, "bottom"),
			roofed && FollowsRoof(b, height) ? Math.Max(0, LayerExtents.Offset(xs, b.Index, "top")) : LayerExtents.Short(xs, b.Index, "top"));

	/// How far a band's near end sits below the roofline -- what the roof is cut back to follow it up.
	internal static double RoofShift(IReadOnlyList<LayerExtents.Extent> xs, Band b, double height) =>
		FollowsRoof(b, height) ? LayerExtents.Offset(xs, b.Index, "top") : 0;

	static Band? BandOfKey(IReadOnlyList<Band> bands, string? key)
	{
		if (key == null) return null;
		if (key.StartsWith("layer:", StringComparison.Ordinal) && int.TryParse(key[6..], out var i))
			return bands.Cast<Band?>().FirstOrDefault(b => b!.Value.Index == i);
		// Any "zone:" key maps to the core band, since zones only subdivide the core; other keys
		// give null.
		return key.StartsWith("zone:", StringComparison.Ordinal) ? bands.Cast<Band?>().FirstOrDefault(b => b!.Value.Core) : null;
	}

	/// The solids a wall's layer extents add to it, one per piece of each band that reaches past its
	/// ends, its bottom or its top. Closed over each piece's own footprint so it extends as a solid,
	/// and cut back where it reaches over the roof. A layer with an explicit parts stack is cut along
	/// its seams.
	public static List<LayerExtents.Piece> ExtentPieces(Entity wall, IModelView m, IServices? services,
		bool cuttingOnly, Func<LayerExtents.Extent, bool>? which = null)
	{
		var pieces = new List<LayerExtents.Piece>();
		var xs = LayerExtents.Effective(wall, m);
		// Every extent, or with cuttingOnly only those that cut (and that which accepts).
		var past = xs.Where(x => !cuttingOnly || x.Cuts && (which?.Invoke(x) ?? true)).ToList();
		if (past.Count == 0) return pieces;
		var f = ExtentFrameOf(wall, m, services);
		if (f == null) return pieces;
		var d = f.Axis; double z = f.Z, height = f.Height, built = f.Built; var zones = f.Zones;
		var roofed = f.AboveRoof != null;
		var booleans = services?.Get<ISolidBooleans>();
		foreach (var band in f.Bands)
		{
			// A band of no thickness makes no solid and would divide by zero in Edge.
			if (band.To - band.From <= 1e-9) continue;
			double s = Reach("start"), e = Reach("end");
			// A band that follows the roof takes no top extent here: its top is the roof, which
			// the cut further down handles instead.
			double b = Reach("bottom"), t = roofed && FollowsRoof(band, height) ? 0 : Reach("top");
			// How far the band reaches past an edge, where it reaches past it at all.
			double Reach(string edge) => Math.Max(0, LayerExtents.Offset(past, band.Index, edge));
			// No extent in any direction means no piece for this band.
			if (s + e + b + t <= 1e-9) continue;
			var (below, above) = HeightExtents(xs, band, height, roofed);
			// A core band takes its zones' own heights.
			var heights = new List<(double Z0, double Z1, string Material, string Name, string Key)>();
			if (band.Core && zones.Count > 0)
			{
				for (var i = 0; i < zones.Count; i++)
				{
					var zb = zones[i];
					// Only the lowest zone reaches down by the bottom extent, and only the highest
					// reaches up by the top extent when no gable sits above it; otherwise the
					// gable piece carries the top extent.
					heights.Add((zb.Z0 - (i == 0 ? below : 0), zb.Z1 + (i == zones.Count - 1 && built <= height + 1e-9 ? above : 0),
						zb.Zone.Material, zb.Zone.Name, "zone:" + zb.Zone.Key));
				}
				// A gable above every zone takes the last masonry zone's material, else the top zone's.
				if (built > height + 1e-9)
				{
					// Falls back to the top zone when no zone has the masonry role.
					var wt = (zones.LastOrDefault(zb => zb.Zone.Role == "masonry") ?? zones[^1]).Zone;
					heights.Add((height, built + above, wt.Material,
						"Gable (" + wt.Name + ")", "zone:gable"));
				}
			}
			else if (LayerSpan(band, built, below, above) is var (z0, z1))
			{
				// A band with parts stacks its parts here, each with its own height and material; a band
				// without any is the one piece it always was.
				foreach (var (a, bz, mat, name) in HeightPieces(m, band, z0, z1))
					heights.Add((a, bz, mat, name, $"layer:{band.Index}"));
			}
			// Drops pieces thinner than 1e-6, which could come from clamping or parts filling the
			// band.
			heights.RemoveAll(h => h.Z1 - h.Z0 <= 1e-6);
			if (heights.Count == 0) continue;
			var mine = new List<LayerExtents.Piece>();
			// Along the band, past each end it is extended at.
			foreach (var (end, d1) in new[] { (0, s), (1, e) })
			{
				if (d1 <= 1e-9) continue;
				// The band's end across its thickness, between where its two faces end.
				double Edge(double y) => f.EndAt(end, band, true)
					+ (f.EndAt(end, band, false) - f.EndAt(end, band, true)) * (y - band.From) / (band.To - band.From);
				var foot = end == 0
					? d.Band(y => Edge(y) - d1, Edge, band.From, band.To)
					: d.Band(Edge, y => Edge(y) + d1, band.From, band.To);
				for (var k = 0; k < heights.Count; k++)
					Add(foot, k == 0 ? heights[k].Z0 - b : heights[k].Z0, k == heights.Count - 1 ? heights[k].Z1 + t : heights[k].Z1, heights[k]);
			}
			// Below and above the band, over its own footprints.
			foreach (var footprint in f.Footprints(band))
			{
				if (b > 1e-9) Add(footprint, heights[0].Z0 - b, heights[0].Z0, heights[0]);
				if (t > 1e-9) Add(footprint, heights[^1].Z1, heights[^1].Z1 + t, heights[^1]);
			}
			// Cut back to the roof, lowered by however far the band's own top sits below it.
			if (roofed && booleans != null && mine.Count > 0)
			{
				// The roof solid is raised by the band's top offset, so a positive offset lets the
				// piece rise that far above the roof before being cut; a band that does not follow
				// the roof is cut at the roof itself.
				var over = f.AboveRoof!(RoofShift(xs, band, height));
				if (over is { Count: > 0 })
					mine = [.. mine.Select(p => LayerExtents.Cut(p, over, booleans)).OfType<LayerExtents.Piece>()];
			}
			pieces.AddRange(mine);
			void Add(IReadOnlyList<Vec2> foot, double z0, double z1, (double, double, string, string, string) h)
			{
				if (z1 - z0 <= 1e-9) return;
				var prism = Prism.ExtrudeFootprint(foot, z + z0, z1 - z0, h.Item4);
				if (prism == null) return;
				mine.Add(new LayerExtents.Piece(prism, h.Item3, h.Item4, h.Item5, band.Core, z + z0, z + z1));
			}
		}
		return pieces;
	}

	/// A layer end's stored offset for one face of the layer, or 0 where it has none.
	static double LayerEnd(Entity wall, int layer, int end, bool atFrom)
	{
		// A missing or non-array attribute, or a layer index past its end, means no stored offset.
		if (wall.Attrs[LayerEndsKey] is not JsonArray all || layer >= all.Count) return 0;
		// Each entry holds four numbers: start from, start to, end from, end to, read as end * 2
		// plus the face.
		if (all[layer] is not JsonArray both || both.Count != 4) return 0;
		return Json.Number(both[end * 2 + (atFrom ? 0 : 1)]) ?? 0;
	}

	/// A band's parts stacked up the wall from <paramref name="z0"/>, each over its own
	/// <see cref="LayerPart.Height"/>, with whatever of the band is left over at the top;
	/// a band with no parts is one piece, the whole of it.
	/// (<paramref name="m"/> supplies a fallback name for a part that has none of its own.)
	internal static List<(double Z0, double Z1, string Material, string Name)> HeightPieces(
		IModelView m, Band band, double z0, double z1)
	{
		var result = new List<(double Z0, double Z1, string Material, string Name)>();
		double z = z0;
		foreach (var part in band.Parts ?? [])
		{
			// Parts past the band's top are dropped; the last fitting part is clipped to z1.
			if (z >= z1 - 1e-9) break;
			var top = Math.Min(z1, z + part.Height);
			if (top - z > 1e-9) result.Add((z, top, part.Material, part.Name ?? m.Get(part.Material)?.Name ?? band.Name));
			z = top;
		}
		// Whatever height remains above the parts is filled with the band's own material.
		if (z1 - z > 1e-9) result.Add((z, z1, band.Material, band.Name));
		return result;
	}

	/// A band's own span of heights, where its <c>z0</c>/<c>z1</c> bounds say it has one — clamped to the
	/// wall's height (<paramref name="built"/>), <paramref name="below"/> and <paramref name="above"/> its
	/// bottom and top reach past it. Null where it has none.
	internal static (double Z0, double Z1)? LayerSpan(Band band, double built,
		double below = 0, double above = 0)
	{
		// Bounds are clamped into 0..built before the reaches are applied, so below and above can
		// push the span outside the wall.
		double z0 = Math.Clamp(band.Z0 ?? 0, 0, built) - below, z1 = Math.Clamp(band.Z1 ?? built, 0, built) + above;
		return z1 - z0 > 1e-6 ? (z0, z1) : null;
	}
}
