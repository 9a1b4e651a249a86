using System.Runtime.CompilerServices;

namespace Zensaren.Geometry;

/// <summary>Faces of solids as seen in a view, plus how to settle which of them cover which.</summary>
public sealed class ViewFaces
{
	/// <summary>The view's coordinate frame.</summary>
	public ViewFrame Frame { get; }
	/// <summary>Whether parts of the model in front of the viewing plane are removed (crossing with it).</summary>
	public bool Cut { get; }
	/// <summary>How far past that plane depth is kept; unlimited means all of it.</summary>
	public double Depth { get; }
	/// <summary>Every face given, seen or not.</summary>
	public IReadOnlyList<Face> Faces { get; }
	/// <summary>A face of a solid: its loops (outer first, holes after), unit normal, owner, solid and index in it.</summary>
	public sealed record Face(List<Vec3[]> Loops, Vec3 Normal, int Owner, Solid? Solid, int Index);
	/// <summary>A face whose depth range reaches into view, with its kept loops, view region, view box and depth range.</summary>
	public sealed record Seen(Face Face, List<Vec3[]> Loops, List<Vec2[]> View,
		(Vec2 min, Vec2 max) Box, double MinDepth, double MaxDepth, Vec3 P0);
	/// <summary>Faces whose depth range reaches into view, each with its view region.</summary>
	public IReadOnlyList<Seen> SeenFaces { get; }
	/// <summary><paramref name="caps"/> are closed view regions added as faces facing the viewer,
	/// so whatever is behind them is covered.</summary>
	public ViewFaces(IReadOnlyList<(Solid solid, int owner)> solids, ViewFrame view, bool cut = false,
		double depth = double.PositiveInfinity, IEnumerable<IReadOnlyList<Vec2[]>>? caps = null)
		: this(FacesOf(solids), view, cut, depth, caps) { }
	/// <summary>Same, for faces already gathered (see <see cref="FacesOf(IReadOnlyList{ValueTuple{Solid,int}})"/>).</summary>
	public ViewFaces(IReadOnlyList<Face> faces, ViewFrame view, bool cut = false,
		double depth = double.PositiveInfinity, IEnumerable<IReadOnlyList<Vec2[]>>? caps = null,
		(double right, double left)? span = null)
	{
		Frame = view;
		Cut = cut;
		Depth = depth;
		var back = -view.Dir;
		Faces = faces;
		var seen = new List<Seen>();
		foreach (var f in faces)
		{
			// Faces turned away from the viewer, or within about 1.1 degrees of edge-on, are
			// dropped, because a dot product below 0.02 leaves almost no projected area.
			if (Vec3.Dot(f.Normal, back) < 0.02) continue;
			if (span is { } s && Outside(f.Loops, view, s)) continue;
			// Clip to the plane when cut, and drop faces lying wholly beyond the depth limit.
			var loops = f.Loops.Select(Beyond).Where(l => l.Length >= 3).ToList();
			if (loops.Count == 0 || loops.All(l => l.Min(view.Depth) > depth)) continue;
			seen.Add(Make(f, loops));
		}
		// Caps are added as faces facing the viewer, so they cover what lies behind them like any other face.
		if (caps is not null)
			foreach (var loops0 in caps)
			{
				var loops = loops0.Where(l => l.Length >= 3)
					.Select(l => l.Select(p => view.Origin + view.Right * p.X + view.Up * p.Y).ToArray())
					.ToList();
				var id = new HashCode();
				// The Index of a cap comes from its own coordinates rounded to 4 places, so the
				// same cap given again gets the same Index.
				foreach (var loop in loops0) foreach (var p in loop) { id.Add(Math.Round(p.X, 4)); id.Add(Math.Round(p.Y, 4)); }
				// Owner -1 marks a cap. VisibleAll never picks one, but caps still take part in
				// covering other faces.
				if (loops.Count > 0) seen.Add(Make(new Face(loops, back, -1, null, id.ToHashCode()), loops));
			}
		SeenFaces = seen;
	}
	/// <summary>Every face of the solids with a proper outline: outer loop first, holes after.</summary>
	public static List<Face> FacesOf(IReadOnlyList<(Solid solid, int owner)> solids)
	{
		var faces = new List<Face>();
		foreach (var (s, owner) in solids)
			for (var fi = 0; fi < s.Faces.Length; fi++)
			{
				var f = s.Faces[fi];
				if (f.Outer.Length < 3 || f.Normal == Vec3.Zero) continue;
				var loops = new List<Vec3[]> { f.Outer.Select(i => s.Vertices[i]).ToArray() };
				foreach (var loop in f.Holes)
					if (loop.Length >= 3) loops.Add(loop.Select(i => s.Vertices[i]).ToArray());
				faces.Add(new Face(loops, f.Normal.Normalized(), owner, s, fi));
			}
		return faces;
	}
	/// <summary>Whether a face is refused for the span: it is kept only when its outer loop reaches
	/// both past x = right and below x = left along the view's right axis.</summary>
	static bool Outside(List<Vec3[]> loops, ViewFrame view, (double right, double left) span)
	{
		// The names say "any", but each flag is true only while every point checked so far lies on
		// that side. The face is kept, returning false, once the outer loop has points both past
		// right and below left.
		var anyRight = true;   // every point so far lies at x ≤ right
		var anyLeft = true;    // every point so far lies at x ≥ left
		foreach (var p in loops[0])
		{
			var x = Vec3.Dot(p - view.Origin, view.Right);
			anyRight &= x <= span.right;
			anyLeft &= x >= span.left;
			if (!anyRight && !anyLeft) return false;
		}
		return true;
	}
	/// <summary>The part of a loop on the far side of the viewing plane when cut — all of it when uncut.</summary>
	public Vec3[] Beyond(Vec3[] loop) => Cut ? ClipPlane(loop, Frame.Origin, Frame.Dir) : loop;
	Seen Make(Face f, List<Vec3[]> loops)
	{
		var all = loops.SelectMany(l => l);
		return new(f, loops, loops.Select(l => l.Select(Frame.Map).ToArray()).ToList(),
			Box2(all.Select(Frame.Map)), all.Min(Frame.Depth), all.Max(Frame.Depth), loops[0][0]);
	}
	/// <summary>How far a face declared by normal and point reaches at a view point.</summary>
	public double DepthOn(Vec3 normal, Vec3 point, Vec2 at)
	{
		var eye = Frame.Origin + Frame.Right * at.X + Frame.Up * at.Y;
		var denominator = Vec3.Dot(Frame.Dir, normal);
		// When the face is edge-on to the view direction, the depth is infinite, so that face is
		// never treated as nearer.
		return Math.Abs(denominator) < 1e-9 ? double.PositiveInfinity : Vec3.Dot(point - eye, normal) / denominator;
	}
	/// <summary>Other seen faces that may lie in front of a face and whose boxes overlap a given view region.</summary>
	public List<Seen> Over(Seen r, (Vec2 min, Vec2 max) zone) =>
		SeenFaces.Where(h => !ReferenceEquals(h, r) && h.MinDepth < r.MaxDepth - 1e-6
			&& !(h.Box.max.X <= zone.min.X || h.Box.min.X >= zone.max.X || h.Box.max.Y <= zone.min.Y || h.Box.min.Y >= zone.max.Y)).ToList();

	/// <summary>The parts of a face's view region that no nearer face overlapping <paramref name="zone"/>
	/// (its own box by default) covers, as cells.</summary>
	public List<Vec2[]> Visible(Seen r, List<List<Vec2[]>>? within = null, (Vec2 min, Vec2 max)? zone = null) =>
		Visible(r, Over(r, zone ?? r.Box), within, zone ?? r.Box);
	/// <summary>Same, with the things in question already known.</summary>
	List<Vec2[]> Visible(Seen r, List<Seen> over, List<List<Vec2[]>>? within, (Vec2 min, Vec2 max) zone)
	{
		var n = r.Face.Normal;
		var p0 = r.P0;
		return Cells(r.View, within, over.Select(h => h.View).ToList(),
			(k, at) => DepthOn(over[k].Face.Normal, over[k].P0, at) < DepthOn(n, p0, at) - 0.0001, zone).ToList();
	}
	/// <summary>A face's visible parts, kept per solid and face in <paramref name="cache"/> and reused
	/// while the faces over it stay the same.</summary>
	public List<Vec2[]> Visible(Seen r, VisibilityCache cache)
	{
		var over = Over(r, r.Box);
		if (r.Face.Solid is null) return Visible(r, over, null, r.Box);
		// Stamp of the faces over this one.
		var stamp = 17L;
		// The stamp is a sum, so the order of the faces over this one does not change it. The
		// count is stored beside it, which makes a chance match between different sets less
		// likely.
		foreach (var h in over) stamp += Mix(h.Face.Solid is { } s ? RuntimeHelpers.GetHashCode(s) : 0, h.Face.Index);
		var slots = cache.FacesOf(r.Face.Solid);
		// The lock is released while computing, so two threads may work out the same face at once.
		// Both get the same result, and the last write is kept.
		lock (slots)
			if (slots.TryGetValue(r.Face.Index, out var kept) && kept.stamp == stamp && kept.over == over.Count)
				return kept.view;
		var v = Visible(r, over, null, r.Box);
		lock (slots) slots[r.Face.Index] = (stamp, over.Count, v);
		return v;
	}

	/// <summary>Mixes two ints into one well-spread 64-bit value.</summary>
	static long Mix(int a, int b)
	{
		// This is the SplitMix64 finalizer. The two ints are packed as the high and low halves
		// before mixing, so swapping them gives a different value.
		ulong z = ((ulong)(uint)a << 32 | (uint)b) + 0x9E3779B97F4A7C15ul;
		z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ul;
		z = (z ^ (z >> 27)) * 0x94D049BB133111EBul;
		return (long)(z ^ (z >> 31));
	}

	/// <summary>Visible parts of faces kept per solid for one view frame, cut and depth; a change of
	/// any of these clears it.</summary>
	public sealed class VisibilityCache
	{
		public VisibilityCache For(ViewFaces faces)
		{
			lock (this)
			{
				var key = (faces.Frame, faces.Cut, faces.Depth);
				// Frame, cut and depth are all compared. A change to any one of them invalidates
				// every kept view.
				if (_key != key)
				{
					_faces.Clear();
					_key = key;
				}
			}
			return this;
		}
		(ViewFrame frame, bool cut, double depth)? _key;
		// One dictionary per solid, locked on itself while read or written.
		readonly ConditionalWeakTable<Solid, Dictionary<int, (long stamp, int over, List<Vec2[]> view)>> _faces = new();
		internal Dictionary<int, (long stamp, int over, List<Vec2[]> view)> FacesOf(Solid s) =>
			_faces.GetValue(s, _ => new());
	}

	/// <summary>Every picked face's visible parts, settled in parallel; with a cache, earlier answers
	/// are reused where the faces over them are unchanged.</summary>
	public List<(Seen face, List<Vec2[]> view)> VisibleAll(Func<Seen, bool> which, VisibilityCache? cache = null)
	{
		var picked = SeenFaces.Where(s => s.Face.Owner >= 0 && which(s)).ToList();
		var views = new List<Vec2[]>[picked.Count];
		System.Threading.Tasks.Parallel.For(0, picked.Count, k =>
			views[k] = cache is not null ? Visible(picked[k], cache) : Visible(picked[k]));
		return picked.Select((s, k) => (s, views[k])).ToList();
	}
	/// <summary>Share of a loop in or on one side of a plane.</summary>
	public static Vec3[] ClipPlane(Vec3[] loop, Vec3 p0, Vec3 n)
	{
		var o = new List<Vec3>(loop.Length + 2);
		for (var i = 0; i < loop.Length; i++)
		{
			var a = loop[i];
			var b = loop[(i + 1) % loop.Length];
			var da = Vec3.Dot(a - p0, n);
			var db = Vec3.Dot(b - p0, n);
			if (da >= 0) o.Add(a);
			// t = da/(da - db) lies between 0 and 1 because the signs differ. For example, da = 2
			// and db = -2 give t = 0.5, the midpoint. Points with da = 0 count as kept.
			if ((da >= 0) != (db >= 0)) o.Add(a + (b - a) * (da / (da - db)));
		}
		return o.ToArray();
	}
	public static (Vec2 min, Vec2 max) Box2(IEnumerable<Vec2> pts)
	{
		double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
		foreach (var p in pts)
		{
			x0 = Math.Min(x0, p.X);
			y0 = Math.Min(y0, p.Y);
			x1 = Math.Max(x1, p.X);
			y1 = Math.Max(y1, p.Y);
		}
		return (new(x0, y0), new(x1, y1));
	}

	/// <summary>The parts of a face's view region (inside <paramref name="within"/> too, when given)
	/// that no nearer loop of <paramref name="over"/> covers, limited to the vertical range of
	/// <paramref name="zone"/>. A sweep cuts the plane into rows between the levels where edges start,
	/// end or cross; each row is split into cells between neighbouring edges, each tested at its middle,
	/// and <paramref name="nearer"/>(k, point) says whether over[k] is in front there. A cell bounded by
	/// the same two edges in consecutive rows is joined into one.</summary>
	internal static IEnumerable<Vec2[]> Cells(List<Vec2[]> face, List<List<Vec2[]>>? within, List<List<Vec2[]>> over, Func<int, Vec2, bool> nearer, (Vec2 min, Vec2 max) zone)
	{
		var segs = new List<Seg>();
		void Add(List<Vec2[]> loops, int set, int index)
		{
			foreach (var loop in loops)
				for (var i = 0; i < loop.Length; i++)
				{
					var a = loop[i];
					var b = loop[(i + 1) % loop.Length];
					// Horizontal edges are skipped. Rows lie strictly between cut levels, so such
					// an edge never lies across a row's middle.
					if (Math.Abs(a.Y - b.Y) < 1e-12)
						continue;
					segs.Add(new (a, b, set, index, segs.Count));
				}
		}
		Add(face, 0, 0);
		if (within is not null) for (var k = 0; k < within.Count; k++) Add(within[k], 1, k);
		for (var k = 0; k < over.Count; k++) Add(over[k], 2, k);

		// Row boundaries: the zone's limits, every edge end and every crossing, kept within the zone.
		var lo = zone.min.Y - 1e-9;
		var hi = zone.max.Y + 1e-9;
		bool Between(double y) => y >= lo && y <= hi;
		var cuts = new List<double> { zone.min.Y, zone.max.Y };
		foreach (var s in segs) { cuts.Add(s.A.Y); cuts.Add(s.B.Y); }
		var byMin = segs.OrderBy(s => Math.Min(s.A.Y, s.B.Y)).ToList();
		var live = new List<Seg>();  // those a later line may still cut
		foreach (var s in byMin)
		{
			var lo0 = Math.Min(s.A.Y, s.B.Y);
			// This relies on byMin being ordered by lowest y. Edges that end below this one's
			// start can never meet it or any later edge.
			live.RemoveAll(t => Math.Max(t.A.Y, t.B.Y) < lo0);
			var s0 = Math.Min(s.A.X, s.B.X);
			var s1 = Math.Max(s.A.X, s.B.X);
			foreach (var t in live)
				if (Math.Max(t.A.X, t.B.X) >= s0 && Math.Min(t.A.X, t.B.X) <= s1)
					if (Cross(s, t) is { } y)
						cuts.Add(y);
			live.Add(s);
		}
		// Levels outside the zone, widened by 1e-9, are dropped. Only rows inside the zone are
		// swept.
		cuts = cuts.Where(Between).Order().ToList();

		var runs = new Dictionary<(int, int), (Vec2 a0, Vec2 a1, Vec2 b0, Vec2 b1)>();
		var next = new Dictionary<(int, int), (Vec2 a0, Vec2 a1, Vec2 b0, Vec2 b1)>();
		var cells = new List<Vec2[]>();
		var whole = new bool[within?.Count ?? 0]; // inside each within region at the current point
		var adding = new bool[over.Count]; // inside each over region at the current point
		var adds = new List<int>();
		var draws = new List<int>();
		var k2 = 0;
		var xs = new double[segs.Count];
		var order = new int[segs.Count];
		// This buffer is reused across rows, with at least 16 slots, and doubles when a row needs
		// more.
		var pair = new (double x, int id)[Math.Max(16, segs.Count)];
		for (var r = 0; r + 1 < cuts.Count; r++)
		{
			var y0 = cuts[r];
			var y1 = cuts[r + 1];
			// Rows thinner than 1e-9 are skipped. k2 does not advance for them, so their edges
			// join at the next row.
			if (y1 - y0 < 1e-9) continue;
			// Edges starting at or below this row join; those ending below its top leave.
			for (; k2 < byMin.Count && Math.Min(byMin[k2].A.Y, byMin[k2].B.Y) <= y0 + 1e-12; k2++)
				draws.Add(byMin[k2].Id);
			// An edge leaves once its top is below this row's top, so every edge in draws spans
			// the whole row.
			draws.RemoveAll(id => Math.Max(segs[id].A.Y, segs[id].B.Y) < y1 - 1e-12);

			// Edges across this row, ordered by x at its middle.
			var my = (y0 + y1) / 2;
			var n = draws.Count;
			if (pair.Length < n)
				pair = new (double, int)[Math.Max(n, pair.Length * 2)];
			for (var i = 0; i < n; i++) pair[i] = (XAt(segs[draws[i]], my), draws[i]);
			Array.Sort(pair, 0, n, ByX);
			for (var i = 0; i < n; i++) { order[i] = pair[i].id; xs[i] = pair[i].x; }
			var inOver = false;
			var parts = 0; // within regions the current point is inside
			next.Clear();
			for (var i = 0; i < n; i++)
			{
				var s = segs[order[i]];
				switch (s.Set)
				{
					// Each edge crossed flips inside/outside by the even–odd rule. A flip for the
					// face's own edges toggles inOver, which here means inside the face region.
					case 0: inOver = !inOver; break;
					case 1:
						whole[s.Index] = !whole[s.Index];
						parts += whole[s.Index] ? 1 : -1;
						break;
					default: adding[s.Index] = !adding[s.Index]; if (adding[s.Index]) adds.Add(s.Index); else adds.Remove(s.Index); break;
				}
				// Flags are flipped before any skip. Zero-width gaps and cells outside the face
				// must still update which regions the sweep is inside.
				if (i + 1 >= n) break;
				if (xs[i + 1] - xs[i] < 1e-9) continue;
				// When within is given, a cell must also lie inside at least one within region.
				if (!inOver || within is not null && parts == 0) continue;
				var xm = (xs[i] + xs[i + 1]) / 2;
				var point = new Vec2(xm, my);
				var any = false;
				foreach (var k in adds)
					if (nearer(k, point)) { any = true; break; }
				// A nearer over region covers this cell's middle, so the whole cell counts as
				// hidden, since no edge crosses inside a row.
				if (any) continue;
				// A cell between the same two edges as one in the row below extends it.
				var left = segs[order[i]];
				var right = segs[order[i + 1]];
				var key = (left.Id, right.Id);
				// Edge Ids stay the same from row to row, so the same pair of edges means the same
				// strip. Its top is moved up, and its bottom corners from the first row are kept.
				next[key] = runs.TryGetValue(key, out var prior)
					? (prior.a0, prior.a1, new Vec2(XAt(left, y1), y1), new Vec2(XAt(right, y1), y1))
					: (new Vec2(XAt(left, y0), y0), new Vec2(XAt(right, y0), y0), new Vec2(XAt(left, y1), y1), new Vec2(XAt(right, y1), y1));
			}
			// Runs not continued in this row are closed into quadrilaterals: bottom-left,
			// bottom-right, top-right, top-left.
			foreach (var (key, run) in runs)
				if (!next.ContainsKey(key))
					cells.Add([run.a0, run.a1, run.b1, run.b0]);
			(runs, next) = (next, runs);
		}
		// Runs still open after the last row are closed here.
		foreach (var run in runs.Values)
			cells.Add([run.a0, run.a1, run.b1, run.b0]);
		return cells;
	}

	static readonly Comparer<(double x, int id)> ByX =
		Comparer<(double, int)>.Create((a, b) => Math.Abs(a.Item1 - b.Item1) < 1e-9 ? a.Item2.CompareTo(b.Item2) : a.Item1.CompareTo(b.Item1));
	/// <summary>
	/// The slope guard only matters for near-horizontal edges. Edges that are exactly horizontal
	/// were never added.
	/// </summary>
	static double XAt(Seg s, double y) => Math.Abs(s.B.Y - s.A.Y) < 1e-15 ? s.A.X : s.A.X + (s.B.X - s.A.X) * (y - s.A.Y) / (s.B.Y - s.A.Y);
	static double? Cross(Seg p, Seg q)
	{
		var a = p.B - p.A;
		var b = q.B - q.A;
		var d = a.X * b.Y - a.Y * b.X;
		if (Math.Abs(d) < 1e-15) return null;
		var w = q.A - p.A;
		var u = (w.X * b.Y - w.Y * b.X) / d;
		var v = (w.X * a.Y - w.Y * a.X) / d;
		// Crossings at either endpoint, within 1e-9 of the segment parameter, are not counted.
		// Only interior crossings add a level.
		return u > 1e-9 && u < 1 - 1e-9 && v > 1e-9 && v < 1 - 1e-9 ? p.A.Y + a.Y * u : null;
	}
	readonly record struct Seg(Vec2 A, Vec2 B, int Set, int Index, int Id);
}
