using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The hatch patterns and solid fills of the faces seen in elevation and section views, and the
/// floor hatching of plan views.</summary>
public static class SurfaceHatches
{
	/// <summary>The layer of the surface hatch pens.</summary>
	public const string Layer = "SURFACE-HATCH";
	/// <summary>The layer of the surface fill pens.</summary>
	public const string FillLayer = "SURFACE-FILL";
	/// <summary>The layer of the floor hatch pens.</summary>
	public const string FloorLayer = "FLOOR-HATCH";
	/// <summary>The most hatch segments one call draws.</summary>
	public const int MaxSegments = 300_000;

	/// <summary>Surface hatches ride elevation and section views under VG "Surface Hatch Pattern".</summary>
	public static bool Allowed(IModelView m, Entity view, ViewSpec spec)
		=> spec.Kind is "elevation" or "section" && ViewStyles.Of(m, view).SurfaceHatch;

	public sealed record Piece(ViewSpec Spec, double Station, Func<ViewFaces> Scene, int Index = 0);

	static readonly Dictionary<string, Zensaren.Geometry.ViewFaces.VisibilityCache> Caches = new();
	internal static Zensaren.Geometry.ViewFaces.VisibilityCache CacheOf(string viewId)
	{
		// Caches is shared across calls and threads, so every read and insert stays under this
		// lock.
		lock (Caches)
		{
			if (Caches.TryGetValue(viewId, out var c)) return c;
			// Past 64 views the whole cache is dropped rather than evicting one entry, so its size
			// stays bounded without tracking use.
			if (Caches.Count >= 64) Caches.Clear();
			return Caches[viewId] = new Zensaren.Geometry.ViewFaces.VisibilityCache();
		}
	}

	/// <summary>A material answer that draws: a membrane, or one with no hatch, fill or background, draws nothing.</summary>
	internal static ResolvedMaterial Hatchable(ResolvedMaterial r)
		=> r is null || r.Membrane || r.Hatch is null && r.Fill is null && r.Background is null
			? null : r;

	/// <summary>The floor hatch pens of a plan view: the finished floors' upward faces at or below the cut
	/// plane join the cut polygons as caps, and only the floors' own graphics are hatched.</summary>
	public static List<Pen> PlanPensOf(IModelView m, Entity view, ViewSpec spec,
		ViewDrawing drawing, IReadOnlyList<DrawPart> parts, Pens.Options options)
	{
		// Without a floor among the parts nothing is built, so no scene or cache is made.
		if (!FloorsAllowed(m, view, spec) || !parts.Any(p => IsFloor(m, p))) return new();
		var solids = new List<(Solid Solid, int Owner)>();
		for (var i = 0; i < parts.Count; i++)
			if (!Generator.SymbolicInPlan.Contains(parts[i].Class)) solids.Add((parts[i].Solid, i));
		var caps = drawing.Cuts.Select(c => c.Loops).ToList();
		var floorCut = new Dictionary<string, bool>();
		var cutZ = spec.Frame.Origin.Z; ViewFaces scene = null;
		// Whether an element has a finish is looked up once per element and remembered in
		// floorCut.
		foreach (var c in parts) if (floorCut.TryGetValue(c.Element, out var vf) ? vf
			: floorCut[c.Element] = m.Get(c.Element) is Entity en && ViewStyles.FinishElementSub(m, en) != null)
			foreach (var f in c.Solid.Faces)
			{
				if (f.Outer.Length < 3) continue;
				var n = (f.Normal).Normalized();
				// Faces tilted less than about 1.15 degrees from vertical, or facing down, are
				// skipped.
				if (n.Z < 0.02) continue;//not an upward face
				// A face with any vertex above the cut plane is not a cap; a face touching the
				// plane from below is.
				if (!f.Outer.Any(i => c.Solid.Vertices[i].Z > cutZ))//wholly at or below the cut plane
					caps.Add(new[] { f.Outer }.Concat(f.Holes).Where(h => h.Length >= 3)
						.Select(h => h.Select(i => spec.Frame.Map(c.Solid.Vertices[i])).ToArray()).ToList());
			}
		// The scene is built lazily and only once, on first use by Hatch.
		var piece = new Piece(spec, 0, () => scene ??= new ViewFaces(ViewFaces.FacesOf(solids), spec.Frame, true, spec.Below, caps));
		return PensOf(m, view, view.Id + "#floors", new[] { piece }, parts, options, new(), p => IsFloor(m, p));
	}

	/// <summary>A slab that is not a roof.</summary>
	static bool IsFloor(IModelView m, DrawPart p)
		=> p.Class == "IfcSlab" && m.Get(p.Element) is { } s && s.PredefinedType != "ROOF";

	/// <summary>The floor hatch gate: a plan looking down, not a site plan, under VG "Floor Hatch Patterns".</summary>
	public static bool FloorsAllowed(IModelView m, Entity view, ViewSpec spec)
		=> spec.Kind == "plan" && !spec.Up && view.Str("look") != "up"
			// the site plan carries no floor hatch
			&& SitePlans.Of(view) == null
			&& ViewStyles.Of(m, view).FloorHatch;

	/// <summary>The pens of the pieces' surface hatches; empty under VG "Surface Hatch Pattern = Hide".</summary>
	public static List<Pen> PensOf(IModelView m, Entity view, IReadOnlyList<Piece> pieces,
		IReadOnlyList<DrawPart> parts, Pens.Options options, Dictionary<string, string> seamKeys)
	{
		if (pieces.Count == 0 || !Allowed(m, view, pieces[0].Spec))
			return new List<Pen>();
		return PensOf(m, view, view.Id, pieces, parts, options, seamKeys, null);
	}

	static List<Pen> PensOf(IModelView m, Entity view, string cacheKey, IReadOnlyList<Piece> pieces,
		IReadOnlyList<DrawPart> parts, Pens.Options options, Dictionary<string, string> seamKeys,
		Func<DrawPart, bool> floors)
	{
		var resolved = new Dictionary<string, ResolvedMaterial>();
		var vg = VisibilityGraphics.Of(m, view);
		var viewMaterials = new ViewMaterialGraphics(m,
			"elevation", options.Scale, ViewStyles.Of(m, view),
			vg.HasFilterGraphics || vg.HasElementGraphics ? vg : null,
			true);
		// Each material is resolved once per distinct id.
		var graphics = parts.Select(p => floors?.Invoke(p) != false
			? SurfaceHatches.Hatchable(viewMaterials.Surface(p.Element, p.Class,
				p.Material == null ? null : resolved.TryGetValue(p.Material, out var a) ? a
				: resolved[p.Material] = viewMaterials.Material(p.Material)))
			: null).ToArray();
		// When no part has drawable graphics, no scene is built and no cache is touched.
		if (graphics.All(g => g == null)) return new List<Pen>();
		var joins = ViewStyles.Of(m, view).Joins;
		var pens = new Dictionary<string, Pen>();
		var left = MaxSegments;
		foreach (var piece in pieces)
		{
			if (left <= 0) break;
			// With several pieces each gets its own cache entry by index; a single piece uses the
			// bare key.
			Hatch(m, cacheKey + (pieces.Count > 1 ? "#" + piece.Index : ""),
				piece, parts, graphics, joins, options, seamKeys, pens, ref left,
				floors != null);
		}
		return pens
			.Where(kv => kv.Value.Loops.Count > 0 || kv.Value.Segments.Count > 0)
			//fills first, then solid backgrounds, solid patterns, hatch backgrounds and hatches; the
			//gather order stays the tiebreak.
			.OrderBy(kv => kv.Value.Layer == FillLayer ? 0 : kv.Key.StartsWith("solidbg:", StringComparison.Ordinal) ? .5
				: kv.Value.Fill != null ? 1 : kv.Key.StartsWith("hatchbg:", StringComparison.Ordinal) ? 1.5 : 2).Select(kv => kv.Value).ToList();
	}

	static void Hatch(IModelView m, string cacheKey, Piece piece, IReadOnlyList<DrawPart> parts,
		ResolvedMaterial[] graphics, bool joins, Pens.Options options,
		Dictionary<string, string> seamKeys, Dictionary<string, Pen> pens, ref int left, bool floors = false)
	{
		var layer = floors ? FloorLayer : Layer;
		// The budget is written back to left in a finally, so segments counted before a throw
		// still count against later pieces.
		var budget = left;
		try { Run(); }
		finally { left = budget; }

		void Run()
		{
			var spec = piece.Spec;
			var faces = piece.Scene();
			var vc = SurfaceHatches.CacheOf(cacheKey).For(faces);
			var live = faces.VisibleAll(s => graphics[s.Face.Owner] != null, vc); if (live.Count == 0) return;
			var win = SurfaceHatches.WindowOf(spec);
			var shift = new Vec2(piece.Station, 0);
			var groups = new Dictionary<string, (Vec2 Low, bool Hit)>();
			var keys = new string[live.Count];
			// layer-aligned faces share one origin per group: the lowest corner in the face's own axes
			for (var k0 = 0; k0 < live.Count; k0++)
			{
				var (s, cells) = live[k0];
				// Only layer-aligned faces with cells get a group key; keys stays null for the
				// rest.
				if (cells.Count == 0 || graphics[s.Face.Owner].HatchAlign != "layer") continue;
				var key = keys[k0] = GroupKey(s);
				var (u, v) = SurfaceHatches.Axes(s.Face.Normal, faces.Frame);
				// Faces of one group widen a shared lowest corner, so their patterns line up
				// across seams.
				var low = groups.TryGetValue(key, out var known) ? known.Low : new Vec2(double.MaxValue, double.MaxValue);
				foreach (var lp in s.Face.Loops)
					foreach (var i in lp)
						low = new Vec2(Math.Min(low.X, Vec3.Dot(i, u)), Math.Min(low.Y, Vec3.Dot(i, v)));
				groups[key] = (low, true);
			}
			Dictionary<string, Vec2> lowest = null;
			Vec2 Shift(Vec2 p) => p + shift;
			Vec2[] At(Vec2[] c) => c.Select(Shift).ToArray();
			Vec2 Lowest(string element)
			{
				// The per-element lowest corners are computed once, on the first anchored face
				// that needs them.
				if (lowest == null)
				{
					lowest = new Dictionary<string, Vec2>();
					foreach (var f in faces.Faces)
					{
						var id = parts[f.Owner].Element;
						var v = lowest.TryGetValue(id, out var w) ? w : new Vec2(double.MaxValue, double.MaxValue);
						foreach (var lp in f.Loops)
							foreach (var i in lp)
							{
								var p = faces.Frame.Map(i); v = new Vec2(Math.Min(v.X, p.X), Math.Min(v.Y, p.Y));
							}
						lowest[id] = v;
					}
				}
				// An element with no face in the scene gets the zero vector.
				return lowest.TryGetValue(element, out var g) ? g : default;
			}
			for (var k = 0; k < live.Count; k++)
			{
				var (s, cells) = live[k];
				if (win.HasValue) cells = cells
					.Select(c => SurfaceHatches.ClipBox(c, win.Value.Span, win.Value.Rise))
					.Where(c => c.Length >= 3).ToList();
				if (cells.Count == 0) continue;
				var part = parts[s.Face.Owner]; var g = graphics[s.Face.Owner];
				if (CategoryOf(part.Class)?.Hidden ?? false) continue;
				var loops = cells.Select(c => (IReadOnlyList<Vec2>)c).ToList();
				if (!floors)
				{
					var fillInk = MaterialGraphics.FillInk(g);
					if (fillInk != null)
						PenOf("fill:" + fillInk, () => new Pen(SurfaceHatches.FillLayer, null, 0, fillInk, null))
						.Loops.AddRange(cells.Select(At));
				}
				var category = CategoryOf(part.Class)?.LineColor ?? "#000000";
				string elementColor = options.ElementColors?.GetValueOrDefault(part.Element);
				// The background pattern first, then the material's own hatch.
				if (g.Background is { } bg && bg.Hatch != null
					&& HatchLibrary.Find(bg.Hatch, options.Patterns) is { } back)
					Emit(back, true,
						elementColor ?? ResolvedMaterial.Ink(bg.HatchColor ?? category, g.Halftone, g.HatchOpacity),
						bg.HatchWeight, null, bg.HatchScale ?? g.HatchScale, bg.HatchAngle ?? 0);
				if (g.Hatch != null && HatchLibrary.Find(g.Hatch, options.Patterns) is { } hatch)
				{
					// A filter-set hatch colour wins over the element colour; without one the
					// element colour wins over the material's.
					var color = (g.Filters != null && g.HatchColor != null ? null : elementColor)
						?? (g.Flex ? g.HatchInk(category) : category);
					var dash = g.HatchLineType is { } lineType
						&& Dashes.Of(lineType, options.LineTypes) is { Length: > 0 } dashes ? dashes : null;
					Emit(hatch, false, color, g.HatchWeight, dash, g.HatchScale, g.HatchAngle);
				}

				void Emit(HatchPattern pattern, bool background, string color, double? weight, double[] dash,
					double scale, double angle)
				{
					if (pattern.Solid)
					{
						// Plan floor hatching draws no solid patterns, only line hatches.
						if (floors) return;
						var solid = elementColor ?? SolidFill.Of(g, g.Fill, category, background);
						PenOf((background ? "solidbg:" : "solid:") + solid, () => new Pen(layer, null, 0, solid, null))
							.Loops.AddRange(cells.Select(At));
						return;
					}
					// Solid patterns above ignore the budget; only line hatches stop once it runs
					// out.
					if (budget <= 0) return;
					HatchUnits? units = background ? null : g.HatchUnits;
					var model = HatchScale.UnitsOf(pattern, units) == HatchUnits.Model;
					var factor = HatchScale.Factor(pattern, options.Scale, scale, units);
					// A batt pattern is exempt from the density limit; any other pattern too dense
					// at this scale draws nothing.
					if (!BattHatch.Is(pattern)
						&& HatchScale.TooDense(pattern, factor, options.Scale, options.MinHatchSpacing, units)) return;
					var element = m.Get(part.Element);
					var anchored = element != null && HatchOrigins.Of(element).HasValue;
					var width = weight ?? (!background && g.HatchPen is int penNo
						? LineStyles.PenWidth(options.Table ?? LineStyles.DefaultPenTable(), penNo, options.Scale)
						: Pens.Default.Item4);
					var target = PenOf(
						$"{(background ? "hatchbg" : "hatch")}:{color}:{width}:{(dash == null ? "" : string.Join(" ", dash))}",
						() => new Pen(layer, color, width, null, dash));
					if (BattHatch.Is(pattern))
					{
						var batts = BattHatch.Segments(s.View.Select(l => (IReadOnlyList<Vec2>)l).ToList(), 0, budget, null, 1, false)
							.Where(x => cells.Any(c => SurfaceHatches.InConvex(c, (x.A + x.B) * 0.5))).ToList();
						budget -= batts.Count;
						target.Segments.AddRange(batts.Select(x => (Shift(x.A), Shift(x.B))));
						return;
					}
					// a layer-aligned face is hatched in its own plane, from its group's origin
					var key = keys[k];
					// Only faces that got a group key are mapped into their own plane; an edge-on
					// plane gives no map and falls through to the plain view-space hatch.
					if (key != null && SurfaceHatches.Affine(s.Face.Normal, Vec3.Dot(s.Face.Loops[0][0], s.Face.Normal),
						faces.Frame) is { } map)
					{
						var local = loops.Select(l => (IReadOnlyList<Vec2>)l.Select(map.ToFace).ToArray()).ToList();
						// An element with its own hatch origin overrides the group's lowest
						// corner, mapped into the face's axes.
						var origin = anchored && HatchOrigins.InView(element, faces.Frame, Lowest(part.Element), model) is { } o
							? map.ToFace(o) : groups[key].Low;
						var aligned = HatchFill.Segments(local, pattern, new HatchOptions(factor, angle, origin, budget)).Item1;
						budget -= aligned.Count;
						target.Segments.AddRange(aligned.Select(x => (Shift(map.ToView(x.A)), Shift(map.ToView(x.B)))));
						return;
					}
					var at = HatchOrigins.InView(element, faces.Frame, Lowest(part.Element), model) is { } p
						? anchored ? Shift(p) : p : (Vec2?)null;
					var plain = HatchFill.Segments(loops.Select(l => (IReadOnlyList<Vec2>)l.Select(Shift).ToArray()).ToList(),
						pattern, new HatchOptions(factor, angle, at, budget)).Item1;
					budget -= plain.Count;
					// The plain segments were hatched from already shifted loops, so they are not
					// shifted again.
					target.Segments.AddRange(plain.Select(x => (x.A, x.B)));
				}
			}
		}

		Pen PenOf(string key, Func<Pen> make) => pens.TryGetValue(key, out var pen) ? pen : pens[key] = make();

		CategoryGraphics CategoryOf(string cls)
			=> LineStyles.CategoryOf(cls) is { } cat && options.Categories != null
				&& options.Categories.TryGetValue(cat, out var c) ? c : null;

		/// the seam group of a face: its seam key (or element), the element when joins are off, and its plane
		string GroupKey(ViewFaces.Seen s)
		{
			var part = parts[s.Face.Owner];
			// Without a seam key the element id, marked with a leading control character, is the
			// group.
			var key = Views.SeamKeyOf(m, part.Material, part.Class, seamKeys) ?? "\u0001" + part.Element;
			// With joins off each element keeps its own group even when seam keys match.
			if (!joins) key += "\0" + part.Element;
			var n = s.Face.Normal;
			var d = Vec3.Dot(s.Face.Loops[0][0], n);
			// Normal and offset are rounded to three places so nearly coplanar faces land in one
			// group.
			return FormattableString.Invariant(
				$"{key}|{Math.Round(n.X, 3)},{Math.Round(n.Y, 3)},{Math.Round(n.Z, 3)}|{Math.Round(d, 3)}");
		}
	}

	/// <summary>The view spec's span and rise window, open where one is missing; null with neither.</summary>
	public static ((double, double) Span, (double, double) Rise)? WindowOf(ViewSpec spec)
	{
		var open = (double.NegativeInfinity, double.PositiveInfinity);
		// Either missing bound is open on both ends; with neither bound no clipping is done.
		if (!spec.Span.HasValue && !spec.Rise.HasValue) return null;
		return (spec.Span ?? open, spec.Rise ?? open);
	}

	static bool InConvex(Vec2[] c, Vec2 p)
	{
		var side = 0;
		for (var i = 0; i < c.Length; i++)
		{
			var a = c[i]; var b = c[(i + 1) % c.Length];
			var cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
			// Points on an edge's line do not decide the side, so a point on the boundary counts
			// as inside.
			if (Math.Abs(cross) < 1e-12) continue;
			var sign = Math.Sign(cross);
			if (side == 0) side = sign;
			else if (sign != side) return false;
		}
		// A polygon whose edges all pass near the point, or an empty one, counts as containing it.
		return true;
	}

	/// <summary>A face's in-plane axes: horizontal along the view's right, then up.</summary>
	static (Vec3 U, Vec3 V) Axes(Vec3 n, ViewFrame view)
	{
		var u = Vec3.Cross(Vec3.UnitZ, n);
		// For a horizontal face the up-cross is near zero, so the view's right projected into the
		// plane is used instead.
		if (u.Length < 1e-6) u = view.Right - n * Vec3.Dot(view.Right, n);
		u = u.Normalized();
		// The axes are flipped to run with the view's right and up, so patterns do not appear
		// mirrored.
		if (Vec3.Dot(u, view.Right) < 0) u = -u;
		var v = Vec3.Cross(n, u).Normalized();
		if (Vec3.Dot(v, view.Up) < 0) v = -v;
		return (u, v);
	}

	/// <summary>The maps between view coordinates and a face plane's own axes; null where the plane is edge-on.</summary>
	static (Func<Vec2, Vec2> ToFace, Func<Vec2, Vec2> ToView)? Affine(Vec3 n, double offset, ViewFrame view)
	{
		var (u, v) = Axes(n, view);
		var a = Vec3.Dot(u, view.Right); var b = Vec3.Dot(v, view.Right);
		var c = Vec3.Dot(u, view.Up); var d = Vec3.Dot(v, view.Up);
		var det = a * d - b * c;
		// A determinant near zero means the plane is seen edge-on and cannot be mapped.
		if (Math.Abs(det) < 1e-6) return null;
		var o = view.Map(n * offset);
		return ((Vec2 p) =>
			{
				var x = p.X - o.X; var y = p.Y - o.Y;
				// This is the inverse of the 2x2 map [a b; c d], e.g. a=d=1, b=c=0 gives back x
				// and y.
				return new Vec2((d * x - b * y) / det, (a * y - c * x) / det);
			},
			(Vec2 q) => new Vec2(o.X + a * q.X + b * q.Y, o.Y + c * q.X + d * q.Y));
	}

	public static Vec2[] ClipBox(Vec2[] poly, (double, double) xs, (double, double) ys)
		=> Polygon2.ClipBox(poly, xs.Item1, ys.Item1, xs.Item2, ys.Item2, 0).ToArray();
}
