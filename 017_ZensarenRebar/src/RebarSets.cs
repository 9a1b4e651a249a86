using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;
using static Zensaren.Platform.Args;

namespace Zensaren.Rebar;

/// <summary>A parallel set of bars in a slab, a wall or a footing — one placement for any number of bars, laid at a spacing or as a count.</summary>
public static class RebarSets
{
	public const string Class = "ZensarenRebarSet";

	public const double MinBar = 0.1;
	public const int MaxPositions = 5000;

	/// <summary>Where a set lies on a slab's horizontal layers (bottom B1, B2; top T1, T2); on a wall its vertical faces, exterior E and interior I, the numerals being the layer order from that face.</summary>
	public static readonly string[] SlabLayers = { "B1", "B2", "T1", "T2" };
	public static readonly string[] WallLayers = { "E1", "E2", "I1", "I2" };

	public static readonly string[] Modes = { "spacing", "count" };

	public static readonly string[] HostClasses = { "IfcSlab", "IfcFooting", "IfcWall" };

	public sealed record Spec(string Host, string Layer, double Angle, double Diameter, string Mode,
		double Step, int Count, double? Cover, IReadOnlyList<Vec2> Region, double Legs, bool Splice, string Show)
	{
		/// <summary>The set lies at a slab's top or at a wall's interior face.</summary>
		public bool Top => Layer[0] is 'I' or 'T';
		/// <summary>The layer is the second from its face.</summary>
		public bool Second => Layer.EndsWith('2');
	}

	/// <summary>One bar of the set, straight unless legged, with its length and the index of its position across the set.</summary>
	public sealed record Piece(Vec3 A, Vec3 B, Vec3? LegA, Vec3? LegB, double Length, int Position)
	{
		/// <summary>The bar's centreline through its turns, ends included.</summary>
		public Vec3[] Chain
		{
			get
			{
				var p = new List<Vec3>();
				p.AddRange(new[] { LegA }.OfType<Vec3>());
				p.Add(A); p.Add(B);
				p.AddRange(new[] { LegB }.OfType<Vec3>());
				return p.ToArray();
			}
		}

		/// <summary>
		/// Exactly one leg makes an L.
		/// </summary>
		public string Shape => LegA != null && LegB != null ? "U" : LegA == null && LegB == null ? "straight" : "L";
	}

	/// <summary>A resolved set: its frame on the host's face, the positions across it, its bars and their extent along.</summary>
	public sealed record Laid(Spec Spec, Vec3 Origin, Vec3 X, Vec3 Y, Vec2 U, Vec2 V, List<double> Positions,
		List<Piece> Pieces, string StepText, double UMin, double UMax)
	{
		public Vec3 At(double u, double v)
		{
			var q = U * u + V * v;
			return Origin + X * q.X + Y * q.Y;
		}

		public Vec3 U3 => X * U.X + Y * U.Y;
		public Vec3 V3 => X * V.X + Y * V.Y;

		/// <summary>The number of positions that carry a bar.</summary>
		public int Lines => Pieces.Select(p => p.Position).Distinct().Count();
	}

	public static Spec SpecOf(Entity e)
	{
		// Fewer than three stored points means there is no region.
		var region = e.Attrs["region"] is JsonArray ra && ra.Count >= 3 ? ra.Select(Rebars.P).ToList() : null;
		// The defaults here must match those written by addSet and Write: 12 mm bars, 0.15
		// spacing, layer B1, splice on.
		return new Spec(e.Str("host") ?? "", e.Str("layer") ?? "B1", e.Num("angle"), e.NumOrNull("diameter") ?? 0.012,
			e.Str("mode") ?? "spacing", e.NumOrNull("step") ?? 0.15, (int)Math.Clamp(Math.Round(e.Num("count", 10)), 1, MaxPositions),
			e.NumOrNull("cover"), region, e.Num("legs"),
			e.Attrs["splice"] is JsonValue sv && sv.TryGetValue<bool>(out var splice) ? splice : true, e.Str("show") ?? "one");
	}

	static bool IsWall(Entity host) => host.Class == "IfcWall";

	public static string[] LayersOf(Entity host) => IsWall(host) ? WallLayers : SlabLayers;

	/// <summary>Lays a set in its host: a slab or footing at its bottom or top, a straight wall at one of its faces, openings cut out, long bars cut to the stock and lapped. Null where the host is gone or cannot be measured.</summary>
	public static Laid? Lay(IModelView m, Func<string, ElementGeometry?> geometry, Entity e, RebarSettings st)
	{
		var s = SpecOf(e);
		var host = m.Get(s.Host);
		var g = host != null ? geometry?.Invoke(host.Id) : null;
		if (g == null || g.Parts is not { Count: > 0 }) return null;
		var pts = Rebar3D.Body(host, g).SelectMany(p => p.Solid.Vertices).ToList();
		if (pts.Count == 0) return null;
		double cover = s.Cover ?? st.Cover;
		double d = s.Diameter;
		// The second layer steps back by the diameter of the first layer on the same face. If that
		// layer has no set, its own diameter stands in.
		double second = s.Second ? m.OfClass(Class).Where(x => x.Str("host") == host.Id && x.Str("layer") == s.Layer[..1] + "1")
			.Select(x => x.NumOrNull("diameter") ?? 0.012).FirstOrDefault(d) : 0;
		// a second layer lies behind the bars of the first layer on the same face.
		double clear = cover + second + d / 2; // clear of the near face, to the bars' centrelines.
		Vec3 origin;
		Vec3 x, y;
		List<Vec2[]> polys;
		double angle;
		if (IsWall(host))
		{
			var curve = PathCurve.Of(host);
			if (curve.IsArc || curve.Chord < 1e-6) return null; // a curved course is not done yet
			var dir = curve.End - curve.Start;
			var t = dir.Normalized();
			var perp = t.Perp;
			var a = curve.Start;
			double a0 = pts.Min(p => Vec2.Dot(p.Xy - a, t)), a1 = pts.Max(p => Vec2.Dot(p.Xy - a, t));
			double low = pts.Min(p => p.Z), high = pts.Max(p => p.Z);
			double p0 = pts.Min(p => Vec2.Dot(p.Xy - a, perp)), p1 = pts.Max(p => Vec2.Dot(p.Xy - a, perp));
			double @base = Spatial.Elevation(m, host) + host.Num("baseOffset"); // the wall's base, for an opening's sill
			// Positions on the wall are measured across the course from its start. The set's face
			// is the one at p1 or p0, moved in by the clearance.
			double face = LeftFace(m, host, s) ? p1 - clear : p0 + clear;
			origin = new Vec3(a.X, a.Y, 0) + new Vec3(perp.X, perp.Y, 0) * face;
			x = new Vec3(t.X, t.Y, 0); y = new(0, 0, 1);
			// The face is measured along the course and up in Z, so the outer polygon is the
			// wall's box in those coordinates.
			polys = [[new(a0, low), new(a1, low), new(a1, high), new(a0, high)]];
			foreach (var o in Openings(m, host.Id))
			{
				var p = Architecture.Openings.Place(m, o);
				if (p.Width > 0 && p.Height > 0)
					// along the course and up from the base: the hole the opening cuts.
					polys.Add(Box(new Vec2[] { new(p.Along - p.Width / 2, @base + p.Sill), new(p.Along + p.Width / 2, @base + p.Sill + p.Height) }));
				else if (geometry(o.Id) is { Parts.Count: > 0 } og)
				{
					// An opening without a placement stands by the box of its geometry on the face.
					var hole = og.Parts.SelectMany(p => p.Solid.Vertices).Select(p => new Vec2(Vec2.Dot(p.Xy - a, t), p.Z)).ToList();
					if (hole is { Count: > 2 }) polys.Add(Box(hole));
				}
			}
			angle = s.Angle;
			// Both faces need the clearance, so a wall thinner than twice it cannot hold the set.
			if (p1 - p0 < 2 * clear) return null; // the wall is too thin to bear the bars
		}
		else
		{
			// A slab's layer lies at its bottom or top, in by the cover and any first layer.
			double min = pts.Min(p => p.Z), max = pts.Max(p => p.Z);
			double z = s.Top ? max - clear : min + clear;
			// The same rule applies to a slab's depth.
			if (max - min < 2 * clear) return null;
			origin = new Vec3(0, 0, z);
			x = new Vec3(1, 0, 0); y = new Vec3(0, 1, 0);
			// The slab's drawn contour where it has one, the hull of its geometry otherwise.
			var built = ArcOutline.BuiltOf(host, "contour", "arcs");
			polys = [built.Count >= 3 ? built.ToArray() : Polygon2.ConvexHull(pts.Select(p => p.Xy))];
			foreach (var o in OutlineHoles.Built(host)) if (o.Count >= 3) polys.Add(o.ToArray()); // the holes drawn in the slab's outline.
			foreach (var o in Openings(m, host.Id))
				// An opening by its drawn contour, or the hull of its geometry.
				if (ArcOutline.BuiltOf(o, "contour", "arcs") is { Count: >= 3 } rc) polys.Add(rc.ToArray());
				else if (geometry(o.Id) is { Parts.Count: > 0 } og) polys.Add(Polygon2.ConvexHull(og.Parts.SelectMany(p => p.Solid.Vertices).Select(p => p.Xy)));
			angle = s.Angle;
		}
		double rad = angle * Math.PI / 180;
		var u = new Vec2(Math.Cos(rad), Math.Sin(rad));
		var v = u.Perp;
		// A region fences the bars to a patch of a slab's face.
		var region = s.Region is { Count: >= 3 } && !IsWall(host) ? s.Region.ToArray() : null;

		// The first polygon is always the outer boundary, and any later ones are holes.
		var outer = polys[0];
		// The positions run across the face between the covers.
		double v0 = outer.Min(p => Vec2.Dot(p, v)) + cover + d / 2, v1 = outer.Max(p => Vec2.Dot(p, v)) - cover - d / 2;
		// The region narrows the band across and never widens it.
		if (region != null) { v0 = Math.Max(v0, region.Min(p => Vec2.Dot(p, v))); v1 = Math.Min(v1, region.Max(p => Vec2.Dot(p, v))); }
		// The run is extended 1 m past the outline each way, so the intersection test starts and
		// ends outside the face.
		double u0 = outer.Min(p => Vec2.Dot(p, u)) - 1, u1 = outer.Max(p => Vec2.Dot(p, u)) + 1;
		// By count the bars spread across; by spacing the count is the fewest that keeps to it, spread evenly.
		var positions = v1 - v0 < -1e-9 ? [] : s.Mode == "count" ? Rebar3D.Spread(s.Count, v0, v1) : ((Func<List<double>>)(() =>
		{
			double w = Math.Max(0, v1 - v0);
			// Spacing mode takes the fewest positions whose gap does not exceed the step, at least
			// two. A 1.0 m width at 0.15 gives ceil(1/0.15 + 1) = 8 positions, 0.1429 m apart. The
			// 1e-9 keeps an exact fit, 0.9 m at 0.15, at 7 rather than 8.
			int n = w < 1e-9 ? 1 : (int)Math.Clamp(Math.Ceiling(w / s.Step + 1 - 1e-9), 2, MaxPositions);
			return n == 1 ? [v0] : Enumerable.Range(0, n).Select(k => v0 + w * k / (n - 1)).ToList();
		}))();
		// The step text in count mode is the actual gap between positions. A single bar reports 0.
		string stepText = RebarShapes.Mm(s.Mode == "count" && v1 - v0 >= -1e-9 ? (s.Count > 1 ? (v1 - v0) / (s.Count - 1) : 0) : s.Step);
		// Bars longer than the stock are cut and lapped.
		double stock = st.StockLength, lap = st.LapOf(d);
		// A leg points toward the far face: down from a top layer, up from a bottom layer. On a
		// wall it points away from the set's face.
		Vec3 up = new(0, 0, s.Top ? -1 : 1); // off the face a bar bends to the far side
		if (IsWall(host))
		{
			var pc = PathCurve.Of(host); // the wall's course
			var nrm = (pc.End - pc.Start).Normalized().Perp;
			up = new Vec3(nrm.X, nrm.Y, 0) * (LeftFace(m, host, s) ? -1 : 1);
		}
		var pieces = new List<Piece>();
		double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
		for (int i = 0; i < positions.Count; i++)
		{
			double t0 = positions[i];
			// A position is nudged just inside the covers so a bar on the edge is not lost where
			// the run grazes the outline.
			double vv = Math.Clamp(t0, v0 + 1e-7, Math.Max(v0 + 1e-7, v1 - 1e-7));
			var from = u * u0 + v * vv; var to = u * u1 + v * vv;
			// The run is read past the face each way; the pieces inside keep the cover at their ends.
			var spans = new List<(double A, double B)>();
			Polygon2.InsideIntervals(polys, from, to, 0, 1, spans);
			// The intersection fractions are turned back into distances along u, then each end is
			// pulled in by the cover. Spans left with no length are dropped.
			var ends = spans.Select(c => (A: u0 + (u1 - u0) * c.A + cover, B: u0 + (u1 - u0) * c.B - cover)).Where(c => c.B - c.A > 1e-9).ToList();
			// A region fences the bars to its own patch: each run is read against it, the ends cut to its outline.
			if (region != null)
			{
				var within = new List<(double A, double B)>();
				Polygon2.InsideIntervals([region], from, to, 0, 1, within);
				// Each run is clipped against every part of the region, so one run can split into
				// several where the region is concave.
				ends = [.. ends.SelectMany(rn => within.Select(w => (Math.Max(rn.A, u0 + (u1 - u0) * w.A), Math.Min(rn.B, u0 + (u1 - u0) * w.B))))
					.Where(c => c.Item2 - c.Item1 > 1e-9)];
			}
			// Runs shorter than MinBar get no bar, but the position is still kept in Positions.
			foreach (var (a0, a1) in ends.Where(c => c.B - c.A >= MinBar))
			{
				lo = Math.Min(lo, a0); hi = Math.Max(hi, a1);
				// A leg turns the bar off the face at the run's ends.
				double leg = Math.Max(0, s.Legs);
				foreach (var (A, B, LA, LB) in Splits(a0, a1, leg, s.Splice ? stock : double.PositiveInfinity, lap))
				{
					var start = Map(origin, x, y, u * A + v * t0);
					var end = Map(origin, x, y, u * B + v * t0);
					// A piece's length includes its legs, so a 3 m run with 0.3 m legs at both
					// ends measures 3.6 m.
					pieces.Add(new Piece(start, end, LA ? start + up * leg : null, LB ? end + up * leg : null, B - A + (LA ? leg : 0) + (LB ? leg : 0), i));
				}
			}
		}
		// No bar means no extent, so the infinite sentinels are replaced before they reach the
		// label placement.
		if (pieces.Count == 0) { lo = 0; hi = 0; } // a set without bars still lays, its extent empty
		return new Laid(s, origin, x, y, u, v, positions, pieces, stepText, lo, hi);
	}

	/// <summary>A point on the set's plane to the model.</summary>
	static Vec3 Map(Vec3 o, Vec3 x, Vec3 y, Vec2 p) => o + x * p.X + y * p.Y;

	/// <summary>Whether the set lies by the wall's left face: an interior set unless the wall's layer usage runs negative, an exterior set when it does.</summary>
	static bool LeftFace(IModelView m, Entity wall, Spec s)
	{
		bool negative = LayerSets.UsageOf(m, wall.Id) is { } l && Layers.ReadUsage(l) is { Negative: true };
		// Interior and exterior swap sides when the wall's layer usage runs negative.
		return s.Top ? !negative : negative;
	}

	static Vec2[] Box(IReadOnlyList<Vec2> pts) => [
		new(pts.Min(p => p.X), pts.Min(p => p.Y)), new(pts.Max(p => p.X), pts.Min(p => p.Y)),
		new(pts.Max(p => p.X), pts.Max(p => p.Y)), new(pts.Min(p => p.X), pts.Max(p => p.Y))];

	static IEnumerable<Entity> Openings(IModelView m, string hostId)
		=> m.OfClass("IfcOpeningElement").Where(o => m.RelatingOf(o.Id, "IfcRelVoidsElement")?.Id == hostId);

	/// <summary>The run cut into bars no longer than the stock, legs only at the run's two ends and a lap at every seam.</summary>
	public static List<(double A, double B, bool LA, bool LB)> Splits(double a, double b, double legs, double stock, double lap)
	{
		var outp = new List<(double, double, bool, bool)>();
		// A run that fits the stock with both legs stays one bar; so does any run when splicing is
		// off (infinite stock) or when stock less lap is under 0.5, since each cut would then
		// advance too little.
		if (double.IsInfinity(stock) || stock - lap < 0.5 || b - a + 2 * legs <= stock + 1e-9)
		{
			outp.Add((a, b, legs > 0, legs > 0)); // the whole run is one bar
			return outp;
		}
		double t0 = a;
		// Each cut advances by stock minus lap, so a 12 m run with 6 m stock and 0.5 m lap, no
		// legs, gives pieces 0–6, 5.5–11.5 and 11–12. The 1000 cap bounds the loop however the
		// inputs fall.
		for (int k = 0; k < 1000; k++)
		{
			bool first = outp.Count == 0;
			// Only the first piece carries the start leg, and it eats into that piece's stock
			// length.
			double la = first && legs > 0 ? legs : 0;
			// The last piece takes the end leg, so it must fit the remaining run plus that leg.
			if (b - t0 + la + (legs > 0 ? legs : 0) <= stock + 1e-9) { outp.Add((t0, b, first && legs > 0, legs > 0)); break; }
			double cut = t0 + stock - la;
			outp.Add((t0, cut, first && legs > 0, false)); // the seam end has no leg, the next piece starts a lap back
			t0 = cut - lap;
		}
		return outp;
	}

	/// <summary>The set's bars grouped by shape and length, longest first, as schedule specs.</summary>
	public static List<(RebarSpec S, int Count)> PieceSpecs(IModelView m, RebarSettings st, Entity e, Func<string, ElementGeometry?> geometry)
	{
		var l = Lay(m, geometry, e, st);
		if (l == null) return [];
		var s = l.Spec;
		// Lengths are rounded to the millimetre so bars that differ only by floating-point noise
		// share a schedule line.
		return l.Pieces.GroupBy(p => (p.Shape, Len: Math.Round(p.Length, 3))).OrderByDescending(g => g.Key.Len).Select(g =>
		{
			var p = g.First();
			// This is the straight part between A and B, without the legs.
			double leg = (p.B - p.A).Length;
			var rs = g.Key.Shape switch
			{
				"U" => new RebarSpec("U", new Dictionary<string, double> { ["a"] = leg, ["b"] = s.Legs }, null, s.Diameter, null),
				"L" => new RebarSpec("L", new Dictionary<string, double> { ["a"] = leg, ["b"] = s.Legs }, null, s.Diameter, null),
				_ => new RebarSpec("straight", new Dictionary<string, double> { ["length"] = leg }, null, s.Diameter, null)
			};
			return (rs, g.Count());
		}).ToList();
	}

	/// <summary>Every set's bars as schedule entries.</summary>
	public static IEnumerable<(Entity E, RebarSchedule.Entry R)> Owned(IModelView m, RebarSettings st, Func<string, ElementGeometry?> geometry)
	{
		foreach (var e in m.OfClass(Class))
		{
			// An excluded set produces no schedule entries at all.
			if (e.Bool("excludeSchedule")) continue; // a set kept out of the schedule: omitted, not counted anywhere
			foreach (var (rs, count) in PieceSpecs(m, st, e, geometry))
				yield return (e, new RebarSchedule.Entry(Rebars.Mark(e), rs.Diameter, RebarShapes.Def(rs.Shape).Label, count,
					RebarShapes.Length(rs), true, Rebars.Partition(e)) { MarkText = RebarMarks.TextOf(st, e) });
		}
	}

	/// <summary>The sets drawn in a view, each with its label; seen face on, only the bars the set's show setting picks.</summary>
	public static IEnumerable<ViewMark> Marks(ViewContext c, RebarSettings st, List<LabelRequest> labels, Func<Entity, bool> hidden)
	{
		var m = c.Model;
		if (!Rebar3D.Shows(c, out double limit, out bool plan)) yield break;
		string? storey = c.View.Str("storeyId");
		foreach (var e in m.OfClass(Class))
		{
			if (hidden(e)) continue;
			var host = m.Get(e.Str("host") ?? "");
			if (host == null || hidden(host)) continue; // a hidden host hides its sets
			// A plan view shows only the sets whose host is on the view's storey.
			if (plan && Spatial.StoreyOf(m, host.Id)?.Id != storey) continue;
			var laid = Lay(m, c.Geometry, e, st);
			if (laid == null || laid.Pieces.Count == 0) continue;
			var s = laid.Spec;
			var o = c.Map(laid.Origin);
			// How far the set's two axes stretch on the page.
			double aw = (c.Map(laid.Origin + laid.U3) - o).Length, ah = (c.Map(laid.Origin + laid.V3) - o).Length;
			// Face on, both axes show; edge on, the bars are seen end on or along.
			bool faceOn = aw > 0.5 && ah > 0.5;
			List<int>? view = null;
			if (faceOn)
			{
				var pos = laid.Pieces.Select(p => p.Position).Distinct().Order().ToList();
				view = s.Show switch
				{
					"all" => pos,
					"ends" => pos.Count <= 3 ? pos : [pos[0], pos[pos.Count / 2], pos[^1]],
					_ => [pos[pos.Count / 2]]
				};
			}
			// Face on, the bars are drawn straight from A to B without legs. Edge on, the full
			// chain shows the legs.
			var (outline, segs) = Rebar3D.Project(c, (view != null ? laid.Pieces.Where(p => view.Contains(p.Position)) : laid.Pieces).Select(p => faceOn ? new[] { p.A, p.B } : p.Chain), limit, plan);
			if (outline.Count == 0 && segs.Count == 0) continue;
			var r = new ViewMark(e.Id);
			string body = Rebar3D.Draw(r, c, st, outline, segs, s.Diameter, "Bare_Longitudinale");
			// The label: count, diameter, spacing and mark in the style the sets use.
			var mod = LabelStyle.Resolve("sets", st, null, RebarLabels.StyleOf(e));
			string text = mod.Text(new LabelFacts(laid.Lines.ToString(CultureInfo.InvariantCulture), s.Diameter, laid.StepText, null, RebarMarks.TextOf(st, e), e.Str("steel") ?? st.Steel, s.Layer), st.Notation);
			// The line the label runs along: across the bars face on, along the bars' extent edge on.
			LabelString? run = null;
			if (faceOn && laid.Positions.Count >= 2)
			{
				// The label line crosses the bars at a fraction of their extent, nearer the start
				// for a top layer, so top and bottom labels do not overlap.
				double v = laid.UMin + (laid.UMax - laid.UMin) * (s.Top ? 0.3 : 0.5);
				// Each piece is mapped to its position, so lapped pieces repeat a value. Only the
				// min and max are used.
				var bars = laid.Pieces.Select(p => laid.Positions[p.Position]).ToList(); // the bars' positions across the set
				// From the first bar to the last, at one point along them.
				var a = c.Map(laid.At(v, bars.Min())); var b2 = c.Map(laid.At(v, bars.Max()));
				if ((b2 - a).Length > 1e-6) run = new(new PathCurve(a, b2, 0), Array.Empty<double>(), 0, 0);
			}
			else if (!faceOn && outline.Count >= 2 && ah > 0.5)
			{
				// Along the set's across axis on the page, between the outline's outermost points.
				var dir = (c.Map(laid.Origin + laid.V3) - o).Normalized();
				// The outline points are sorted along the page direction of the across axis, and
				// the run spans the two extremes.
				var ends = outline.OrderBy(p => Vec2.Dot(p, dir)).ToList();
				if ((ends[^1] - ends[0]).Length > 1e-6) run = new(new PathCurve(ends[0], ends[^1], 0), Array.Empty<double>(), 0, 0);
			}
			// A label with a run line is placed along it, so the outline is passed only when there
			// is none.
			var label = new LabelRequest(r, e.Id, "set", mod, text, Rebars.Mark(e), body, segs, run == null ? outline : new(), RebarLabels.AlongOf(segs), RebarLabels.PlacedOn(c.View, e.Id, "set")) { MarkText = RebarMarks.TextOf(st, e), String = run };
			labels.Add(label);
			r.Data = new JsonObject { ["set"] = true, ["layer"] = s.Layer, ["bars"] = laid.Lines };
			yield return r;
		}
	}

	/// <summary>Every bar of the sets as a chain for the 3D bodies, picked by set or host id.</summary>
	public static IEnumerable<RebarBodies.Chain> Chains(IModelView m, Func<string, ElementGeometry?> geometry, RebarSettings st, ISet<string>? ids, Func<Entity, bool>? hides)
	{
		foreach (var e in m.OfClass(Class))
		{
			// A set is picked when either its own id or its host's id is listed.
			if (ids != null && !ids.Contains(e.Id) && !ids.Contains(e.Str("host") ?? "")) continue;
			if (hides?.Invoke(e) == true) continue;
			var h = m.Get(e.Str("host") ?? "");
			if (h != null && hides?.Invoke(h) == true) continue; // a hidden host hides its sets
			var laid = Lay(m, geometry, e, st);
			if (laid == null) continue;
			string col = st.ColorByDiameter ? RebarShapes.ColorOf(laid.Spec.Diameter) : "#000000";
			foreach (var pc in laid.Pieces)
				yield return new(pc.Chain, laid.Spec.Diameter, col, Rebars.Mark(e), e.Str("steel"), "MAIN", e.Str("host"), e.Id, "straight");
		}
	}

	static Entity HostOf(ICommandContext ctx, JsonObject a)
	{
		var host = (string?)a["host"];
		if (!string.IsNullOrEmpty(host))
		{
			var h = ctx.Model.Get(host);
			return h != null && HostClasses.Contains(h.Class) ? h
				: throw new CommandException("A set is laid in a slab, a footing or a wall.");
		}
		// Without a host id, the point is taken from "at" or the region's vertex average. Only
		// slabs and footings are searched then, never walls.
		var at = TryPoint(a["at"]) ?? (a["region"] is JsonArray ra && ra.Count >= 3
			? Centroid(ra.Select(Rebars.P).ToList()) : null);
		if (at == null) throw new CommandException("Say which slab, footing or wall the set is laid in.");
		var storey = Views.Find(ctx.Model, (string?)a["viewId"] ?? "")?.Str("storeyId");
		Entity? hit = null;
		foreach (var s in ctx.Model.OfClass("IfcSlab").Concat(ctx.Model.OfClass("IfcFooting")))
		{
			if (storey != null && Spatial.StoreyOf(ctx.Model, s.Id)?.Id != storey) continue;
			var pts = ArcOutline.BuiltOf(s, "contour", "arcs");
			// A slab is tested against its drawn contour if it has one, otherwise against the
			// convex hull of its geometry.
			if ((pts.Count >= 3 ? Polygon2.Contains(pts, at.Value)
				: ctx.Query.Geometry(s.Id) is { Parts.Count: > 0 } g &&
				  Polygon2.Contains(Polygon2.ConvexHull(g.Parts.SelectMany(p => p.Solid.Vertices).Select(p => p.Xy)), at.Value)))
			{ hit = s; break; }
		}
		return hit ?? throw new CommandException("There is no slab or footing there on this storey.");
	}

	static Vec2 Centroid(IReadOnlyList<Vec2> pts) => new(pts.Average(p => p.X), pts.Average(p => p.Y));

	static void Write(JsonObject attrs, JsonObject a, Entity host)
	{
		var layers = LayersOf(host);
		// Write changes only the keys present in the arguments, so updateSet can patch a single
		// field.
		if (a.ContainsKey("layer"))
		{
			var l = (string?)a["layer"] ?? layers[0];
			if (!layers.Contains(l)) throw new CommandException(IsWall(host)
				? "A wall's set lies by its exterior (E1, E2) or interior face (I1, I2)." : "A slab's set lies at its bottom (B1, B2) or top (T1, T2).");
			attrs["layer"] = l;
		}
		if (a.ContainsKey("direction") || a.ContainsKey("angle"))
		{
			double ang = (string?)a["direction"] switch
			{
				"x" or "horizontal" => 0,
				"y" or "vertical" => 90,
				null => Json.Number(a["angle"]) ?? 0,
				var d => throw new CommandException($"A set runs along x or y (horizontal or vertical in a wall), or at an angle, not „{d}”.")
			};
			// This check runs after "direction" is mapped, so "vertical" passes on a wall while 45
			// does not.
			if (IsWall(host) && ang != 0 && ang != 90)
				throw new CommandException("A wall's set runs horizontally or vertically.");
			// The angle is folded into [0, 180), since a set along 270° is the same set as one
			// along 90°. For example, -90 becomes 90.
			attrs["angle"] = Math.Round(((ang % 180) + 180) % 180, 6);
		}
		if (a.ContainsKey("diameter"))
		{
			if (Json.Number(a["diameter"]) is not { } d) throw new CommandException("The diameter is a length.");
			if (d is < 0.004 or > 0.05) throw new CommandException("A bar is between 4 and 50 mm thick.");
			attrs["diameter"] = Math.Round(d, 6);
		}
		if (a.ContainsKey("mode"))
		{
			var mo = (string?)a["mode"] ?? "spacing";
			if (!Modes.Contains(mo)) throw new CommandException("A set is laid at a spacing or as a count of bars.");
			attrs["mode"] = mo;
		}
		if (a.ContainsKey("step"))
		{
			if (Json.Number(a["step"]) is not { } st) throw new CommandException("The spacing is a length.");
			if (st is < 0.03 or > 2.0) throw new CommandException("The spacing is between 30 mm and 2 m.");
			attrs["step"] = Math.Round(st, 6);
		}
		if (a.ContainsKey("count"))
		{
			if (Json.Number(a["count"]) is not { } c) throw new CommandException("The count is a number.");
			if (c is < 1 or > MaxPositions) throw new CommandException($"A set has 1 to {MaxPositions} bars across.");
			attrs["count"] = Math.Round(c);
		}
		if (a.ContainsKey("cover"))
		{
			// An explicit null cover clears the set's own cover, so the settings' cover applies.
			if (a["cover"] == null) attrs.Remove("cover");
			else
			{
				if (Json.Number(a["cover"]) is not { } c) throw new CommandException("The cover is a length.");
				if (c is < 0 or > 0.2) throw new CommandException("The cover is between 0 and 200 mm.");
				attrs["cover"] = Math.Round(c, 6);
			}
		}
		if (a.ContainsKey("region"))
		{
			if (a["region"] is JsonArray ra && ra.Count > 0)
			{
				if (IsWall(host)) throw new CommandException("A wall's set covers its whole face (a region is drawn in a slab).");
				var pts = ra.Select(n => Point(n, "a corner of the region")).ToList();
				if (pts.Count < 3 || Math.Abs(Polygon2.SignedArea(pts)) < 1e-6)
					throw new CommandException("A region has three corners at least and encloses something.");
				attrs["region"] = new JsonArray(pts.Select(p => (JsonNode)Rebars.J(p)).ToArray());
			}
			else attrs.Remove("region");
		}
		if (a.ContainsKey("legs"))
		{
			double l = Json.Number(a["legs"]) ?? 0;
			if (l is < 0 or > 2) throw new CommandException("A leg is 0 to 2 m long.");
			// A zero leg removes the key rather than storing 0.
			if (l > 0) attrs["legs"] = Math.Round(l, 6);
			else attrs.Remove("legs");
		}
		if (a.ContainsKey("splice"))
		{
			// Only an explicit false is stored, because absence already reads as splicing on in
			// SpecOf.
			if (a["splice"] is JsonValue jv && jv.TryGetValue<bool>(out var ok) && !ok) attrs["splice"] = false;
			else attrs.Remove("splice");
		}
		if (a.ContainsKey("show"))
		{
			var sh = (string?)a["show"] ?? "one";
			if (!Rebars.Shows.Contains(sh)) throw new CommandException("A set shows all its bars, its ends, or one.");
			// "one" is the default in SpecOf, so it is stored as absence.
			if (sh == "one") attrs.Remove("show"); else attrs["show"] = sh;
		}
		if (a.ContainsKey("mark"))
		{
			if (Json.Number(a["mark"]) is not { } m) throw new CommandException("mark is a number.");
			if (m < 1) throw new CommandException("mark is 1 at least.");
			attrs["mark"] = Math.Round(m);
		}
		if (a.ContainsKey("markPrefix")) RebarModule.WritePrefix(attrs, a);
		if (a.ContainsKey("partition"))
		{
			string? p = ((string?)a["partition"])?.Trim();
			if (!string.IsNullOrEmpty(p)) attrs["partition"] = p; else attrs.Remove("partition");
		}
		if (a.ContainsKey("steel"))
		{
			var st = (string?)a["steel"];
			if (!string.IsNullOrEmpty(st)) attrs["steel"] = st; else attrs.Remove("steel");
		}
		if (a.ContainsKey("excludeSchedule"))
		{
			if (a["excludeSchedule"] is JsonValue v2 && v2.TryGetValue<bool>(out var ex) && ex) attrs["excludeSchedule"] = true;
			else attrs.Remove("excludeSchedule");
		}
		if (a.ContainsKey("label") && a["label"] is JsonObject lab && lab.ContainsKey("style"))
		{
			// A label object emptied of its style is removed entirely.
			var cur = attrs["label"] as JsonObject ?? (JsonObject)(attrs["label"] = new JsonObject());
			var merged = LabelStyle.Patch(cur["style"] as JsonObject, lab["style"]);
			if (merged != null) cur["style"] = merged; else cur.Remove("style");
			if (cur.Count == 0) attrs.Remove("label");
		}
		else if (a.ContainsKey("label") && a["label"] == null) attrs.Remove("label");
	}

	public static void Register(IModuleRegistry r)
	{
		r.Class(new ClassDescriptor(Class, "Rebar set",
			new[]
			{
				new FieldDescriptor("layer", "Layer", "choice", null, null, [.. SlabLayers, .. WallLayers]),
				new FieldDescriptor("angle", "Direction (°)", "angle"),
				new FieldDescriptor("diameter", "Diameter", "length", 0.004, 0.05),
				new FieldDescriptor("mode", "Laid by", "choice", null, null, Modes),
				new FieldDescriptor("step", "Spacing", "length", 0.03),
				new FieldDescriptor("count", "Bars", "number", 1),
				new FieldDescriptor("cover", "Cover", "length", 0.0),
				new FieldDescriptor("legs", "Legs", "length", 0.0),
				new FieldDescriptor("splice", "Lapped at the stock length", "bool"),
				new FieldDescriptor("show", "Shown", "choice", null, null, Rebars.Shows),
				new FieldDescriptor("mark", "Mark", "number", 1),
				new FieldDescriptor("markPrefix", "Mark prefix", "text"),
				new FieldDescriptor("steel", "Steel", "choice", null, null, RebarShapes.Steels),
				new FieldDescriptor("excludeSchedule", "Not in the schedule", "bool"),
				new FieldDescriptor("partition", "Partition", "text"),
			}, "#0e7490", "annotation"));

		r.Command("addSet", "Rebar set", (ctx, a) =>
		{
			var host = HostOf(ctx, a);
			if (IsWall(host) && PathCurve.Of(host).IsArc)
				throw new CommandException("A set is laid in a straight wall (a curved one is not done yet).");
			// Layer and angle are fixed before Complete and Write so the default direction follows
			// the layer: 0° for a first layer, 90° for a second.
			var layer0 = (string?)a["layer"] ?? LayersOf(host)[0];
			var attrs = new JsonObject { ["host"] = host.Id, ["layer"] = layer0, ["diameter"] = 0.012, ["step"] = 0.15 };
			var given = (JsonObject)a.DeepClone();
			// A first layer runs along x, a second along y, unless a direction is given.
			given["layer"] = layer0;
			// The wall checks in Write still apply, and 90° is allowed there.
			if (!given.ContainsKey("direction") && !given.ContainsKey("angle")) given["angle"] = layer0.EndsWith('2') ? 90 : 0;
			RebarRuleSection.Complete(ctx.Model, given, Json.Number(given["diameter"]) ?? 0.012, "straight");
			Write(attrs, given, host);
			// A temporary entity lets the partition be read from the new attributes before the set
			// has an id.
			var part = Rebars.Partition(new Entity("", Class, "", attrs));
			if (attrs["mark"] == null) attrs["mark"] = Rebars.NextMarkFor(ctx.Model, part, "straight", (string?)attrs["markPrefix"]);
			var set = new Entity(ctx.NewId(), Class, $"Rebar set {layer0}", attrs);
			ctx.Add(set);
			return new JsonObject { ["id"] = set.Id };
		});

		r.Command("updateSet", "Rebar set", (ctx, a) =>
		{
			var e = ctx.Model.Get((string?)a["id"] ?? "");
			if (e == null || e.Class != Class) throw new CommandException("Not a rebar set.");
			var host = ctx.Model.Get(e.Str("host") ?? "") ?? throw new CommandException("The set's host is gone.");
			var attrs = e.CloneAttrs();
			Write(attrs, a, host);
			// The name changes only when the layer does; null keeps the current name.
			ctx.Replace(e.With(a.ContainsKey("layer") ? $"Rebar set {attrs["layer"]}" : null, attrs));
			return null;
		});

		r.Query("describeSet", (q, a) =>
		{
			var e = q.Model.Get((string?)a["id"] ?? "");
			if (e == null || e.Class != Class) throw new CommandException("Not a rebar set.");
			var st = RebarSettings.Of(q.Model);
			var host = q.Model.Get(e.Str("host") ?? "");
			var set = new JsonObject
			{
				["layers"] = new JsonArray((host != null ? LayersOf(host) : SlabLayers).Select(l => (JsonNode)l).ToArray()),
				["wall"] = host != null && IsWall(host),
				["cover"] = SpecOf(e).Cover ?? st.Cover,
				["mark"] = RebarMarks.TextOf(st, e),
			};
			var laid = Lay(q.Model, q.Geometry, e, st);
			if (laid == null)
			{
				set["bars"] = 0;
				// A null lay result has two causes, a missing host or an unmeasurable one, and
				// this tells them apart.
				set["error"] = host == null ? "The set's host is gone." : "The host cannot be measured.";
				return set;
			}
			var ps = PieceSpecs(q.Model, st, e, q.Geometry);
			// The total and mass come from the grouped schedule lengths, legs included.
			double tot = ps.Sum(x => x.Count * RebarShapes.Length(x.S));
			set["bars"] = laid.Lines;
			set["pieces"] = laid.Pieces.Count;
			set["step"] = laid.StepText;
			set["lengths"] = new JsonArray(ps.Select(x => (JsonNode)new JsonObject
			{
				["shape"] = x.S.Shape, ["length"] = Math.Round(RebarShapes.Length(x.S), 3), ["count"] = x.Count
			}).ToArray());
			set["total"] = Math.Round(tot, 3);
			set["mass"] = Math.Round(tot * RebarShapes.MassPerMetre(laid.Spec.Diameter), 2);
			set["label"] = LabelStyle.Resolve("sets", st, null, RebarLabels.StyleOf(e)).Text(new LabelFacts(laid.Lines.ToString(CultureInfo.InvariantCulture), laid.Spec.Diameter, laid.StepText, null, RebarMarks.TextOf(st, e), e.Str("steel") ?? st.Steel, laid.Spec.Layer), st.Notation);
			return set;
		});
	}
}
