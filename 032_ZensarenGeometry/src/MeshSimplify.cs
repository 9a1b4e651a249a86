using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Geometry;

/// <summary>
/// Shrinking a mesh by collapsing its edges, so a view far from the model loads a
/// fraction of it rather than the whole thing.
///
/// Quadric error metrics (Garland and Heckbert, 1997): each vertex keeps a small
/// four-by-four which sums every face plane already folded into it, and the cost of a
/// collapse is how far the new position lies from all of those at once. Open edges and
/// edges where two faces meet at a sharp angle add planes of their own, so outlines and
/// creases are the last to go. It is vertices and faces in, and it stops when the next
/// collapse would cost more than it is allowed to.
/// </summary>
public static partial class MeshSimplify
{
	/// <summary>
	/// The smallest triangle count for which <see cref="Levels"/> builds coarser levels.
	/// </summary>
	public const int From = 256;

	/// <summary>
	/// A level is kept only once it is down to this share of the triangles of the last
	/// level kept.
	/// </summary>
	private const double Worth = 0.6;

	/// <summary>
	/// The angle between two faces' planes above which the seam between them is drawn as
	/// a crease line.
	/// </summary>
	private const double CreaseDeg = 40;

	/// <summary>
	/// The angle between two faces' planes above which the edge between them counts as a
	/// feature worth keeping.
	/// </summary>
	private const double FeatureDeg = 20;

	/// <summary>
	/// Successively coarser levels of a mesh, each allowed to stray by a growing share of
	/// the model's bounding diagonal. Null for meshes under <see cref="From"/> triangles,
	/// or when no level shrinks enough to be worth keeping.
	/// </summary>
	public static IReadOnlyList<Level>? Levels(TriMesh m)
	{
		// Meshes under From triangles get no levels. For example, 255 triangles gives 765 indices,
		// and 765 / 3 is under 256.
		if (m.Indices.Length / 3 < From) return null;

		var st = new State(Array.ConvertAll(m.Positions, v => (double)v), m.Indices);
		// A zero diagonal means no vertices, or all of them at one point. Shares of it would give
		// a zero budget.
		if (st.Diagonal <= 0) return null;

		var sixty = new List<Level>();
		var before = st.Alive;
		foreach (var share in Shares)
		{
			var limit = st.Diagonal * share;
			// Costs are squared distances, so the limit is squared. For example, a diagonal of 100
			// and a share of 0.01 give a limit of 1 and Run(1). Each share keeps collapsing the
			// same State, so each level starts from the one before.
			st.Run(limit * limit);
			// With 1000 triangles at the last kept level, a level is kept only at 600 or fewer. A
			// level left under 2 triangles is skipped as well.
			if (st.Alive > before * Worth || st.Alive < 2) continue;
			sixty.Add(new Level((float)st.Stray(), st.Mesh()));
			before = st.Alive;
		}
		return sixty.Count > 0 ? sixty : null;
	}

	/// <summary>
	/// Collapsing only, until the mesh cannot shrink any further without straying by more
	/// than <paramref name="maxError"/>. When the result measures further off than that,
	/// it is tried once more at half the budget. Null when nothing could be removed, or
	/// when no try stayed within the bound.
	/// </summary>
	public static Reduced? Reduce(double[] positions, int[] indices, double maxError)
	{
		if (!(maxError > 0) || indices.Length < 6) return null;
		// Margin takes 1, then 0.5, then stops, so there are at most two tries. Each try starts
		// from a fresh State.
		for (double margin = 1; margin >= 0.5; margin /= 2)
		{
			var st = new State(positions, indices, strict: true);
			var before = st.Alive;
			var budget = maxError * margin;
			st.Run(budget * budget);
			// When no face was removed, halving the budget can remove nothing either.
			if (st.Alive >= before) return null;

			var stray = st.Measure(maxError);
			var (pts, idx) = st.Indexed();
			if (stray <= maxError) return new Reduced(pts, idx, stray);
		}
		return null;
	}

	/// <summary>
	/// The error each level may reach, as shares of the model's bounding diagonal.
	/// </summary>
	private static readonly double[] Shares = { 0.0025, 0.01, 0.04 };

	/// <summary>
	/// One coarser level of a mesh.
	/// </summary>
	/// <param name="Error">
	/// How far this mesh is known to stray from the full one, in the full one's units.
	/// </param>
	/// <param name="Mesh">
	/// The level's triangles, with its open edges and creases as lines.
	/// </param>
	public sealed record Level(float Error, TriMesh Mesh);

	/// <summary>
	/// One mesh made smaller.
	/// </summary>
	/// <param name="Stray">
	/// How far the reduced surface strays from the original, in the mesh's units.
	/// </param>
	public sealed record Reduced(double[] Positions, int[] Indices, double Stray);

	private sealed partial class State
	{
		/// <summary>
		/// Current position of each welded vertex, x, y and z in turn.
		/// </summary>
		private readonly double[] _p;

		/// <summary>
		/// Position of each welded vertex before anything was collapsed.
		/// </summary>
		private readonly double[] _p0;

		/// <summary>
		/// Triangles as vertex indexes, rewritten as vertices are collapsed.
		/// </summary>
		private readonly int[] _f;

		/// <summary>
		/// Triangles as vertex indexes, before anything was collapsed.
		/// </summary>
		private readonly int[] _f0;

		/// <summary>
		/// The vertex each vertex was collapsed into; itself while it still stands.
		/// </summary>
		private readonly int[] _into;

		/// <summary>
		/// Per vertex: the sum of its faces' plane quadrics, the upper triangle of each
		/// four-by-four in ten values.
		/// </summary>
		private readonly double[] _q;

		/// <summary>
		/// Per vertex: the face area summed into <see cref="_q"/>, to normalise it by.
		/// </summary>
		private readonly double[] _w;

		/// <summary>
		/// Per vertex: the quadric of the planes standing on its open and feature edges.
		/// </summary>
		private readonly double[] _e;

		/// <summary>
		/// Faces removed by a collapse.
		/// </summary>
		private readonly bool[] _dead;

		/// <summary>
		/// Faces a collapse has moved.
		/// </summary>
		private readonly bool[] _touched;

		/// <summary>
		/// Vertices collapsed into another.
		/// </summary>
		private readonly bool[] _gone;

		/// <summary>
		/// Per vertex: how often it has moved, so queued collapses can tell they are stale.
		/// </summary>
		private readonly int[] _stamp;

		/// <summary>
		/// Per vertex: the faces that use it.
		/// </summary>
		private readonly List<int>[] _faces;

		/// <summary>
		/// Candidate collapses, cheapest first, with both ends' stamps at queueing time.
		/// </summary>
		private readonly PriorityQueue<(int U, int V, int Su, int Sv), double> _heap = new();

		/// <summary>
		/// Length of the welded mesh's bounding box diagonal.
		/// </summary>
		public readonly double Diagonal;

		/// <summary>
		/// Unweighted face planes, and every collapse checked against the original vertices.
		/// </summary>
		private readonly bool _strict;

		private int[]? _mark;

		private int _token;

		/// <summary>
		/// Per vertex: the original vertices collapsed into it.
		/// </summary>
		private List<int>[]? _members;

		public State(double[] positions, int[] indices, bool strict = false)
		{
			_strict = strict;

			// Weld vertices that share a position exactly.
			var map = new Dictionary<(double, double, double), int>();
			var into = new int[positions.Length / 3];
			var pts = new List<double>();
			for (var i = 0; i < into.Length; i++)
			{
				var key = (positions[3 * i], positions[3 * i + 1], positions[3 * i + 2]);
				if (!map.TryGetValue(key, out var n))
				{
					n = map.Count;
					map[key] = n;
					pts.Add(key.Item1);
					pts.Add(key.Item2);
					pts.Add(key.Item3);
				}
				into[i] = n;
			}
			_p = pts.ToArray();
			_p0 = pts.ToArray();
			var nv = map.Count;
			_into = new int[nv];
			for (var i = 0; i < nv; i++) _into[i] = i;

			// Triangles that welding folded into a line are dropped.
			var faces = new List<int>(indices.Length);
			for (var i = 0; i + 2 < indices.Length; i += 3)
			{
				var a = into[indices[i]];
				var b = into[indices[i + 1]];
				var c = into[indices[i + 2]];
				// The check is on welded indexes, so faces whose corners welded together are left
				// out.
				if (a != b && b != c && a != c)
				{
					faces.Add(a);
					faces.Add(b);
					faces.Add(c);
				}
			}
			_f = faces.ToArray();
			var nf = _f.Length / 3;
			Alive = nf;

			_dead = new bool[nf];
			_touched = new bool[nf];
			_gone = new bool[nv];
			_stamp = new int[nv];
			_q = new double[10 * nv];
			_e = new double[10 * nv];
			_w = new double[nv];
			_faces = new List<int>[nv];
			for (var i = 0; i < nv; i++) _faces[i] = new List<int>(6);

			var lo = double.MaxValue;
			double lox = lo, loy = lo, minX = lo;
			double hix = double.MinValue, hiy = double.MinValue, maxX = double.MinValue;
			for (var i = 0; i < nv; i++)
			{
				lox = Math.Min(lox, _p[3 * i]);
				loy = Math.Min(loy, _p[3 * i + 1]);
				minX = Math.Min(minX, _p[3 * i + 2]);
				hix = Math.Max(hix, _p[3 * i]);
				hiy = Math.Max(hiy, _p[3 * i + 1]);
				maxX = Math.Max(maxX, _p[3 * i + 2]);
			}
			// The bounding-box diagonal. It is zero when no vertex remains.
			Diagonal = nv == 0 ? 0 : Math.Sqrt((hix - lox) * (hix - lox) + (hiy - loy) * (hiy - loy) + (maxX - minX) * (maxX - minX));
			var count = new Dictionary<long, int>(EdgeKeys.Comparer);
			var first = new Dictionary<long, int>(EdgeKeys.Comparer);
			for (var t = 0; t < nf; t++)
			{
				for (var k = 0; k < 3; k++)
				{
					_faces[_f[3 * t + k]].Add(t);
					var e = EdgeKeys.Undirected(_f[3 * t + k], _f[3 * t + (k + 1) % 3]);
					count[e] = count.TryGetValue(e, out var c) ? c + 1 : 1;
					// The first face seen on each edge. Used below to find a two-face edge's other
					// face.
					first.TryAdd(e, t);
				}
				// Each face's plane goes into the quadric of its three corners, weighted by
				// its area unless strict.
				if (Normal(t) is { } n)
				{
					var (a, b, c) = n;
					var o = _f[3 * t];
					var d = -(a * _p[3 * o] + b * _p[3 * o + 1] + c * _p[3 * o + 2]);
					var w = Area(t);
					for (var k = 0; k < 3; k++)
					{
						AddPlane(_q, _f[3 * t + k], a, b, c, d, _strict ? 1 : w);
						_w[_f[3 * t + k]] += w;
					}
				}
			}

			_f0 = _f.ToArray();

			// Open edges, and edges whose two faces meet at more than FeatureDeg, add a plane
			// through the edge standing upright on the face.
			var cosMax = Math.Cos(20 * Math.PI / 180);
			for (var t = 0; t < nf; t++)
			{
				if (Normal(t) is not { } n) continue;
				var (a, b, c) = n;
				for (var k = 0; k < 3; k++)
				{
					var u = _f[3 * t + k];
					var v = _f[3 * t + (k + 1) % 3];
					// An edge shared by two faces is a feature only where they meet at an angle.
					if (count[EdgeKeys.Undirected(u, v)] == 2)
					{
						var other = first[EdgeKeys.Undirected(u, v)];
						// When t is itself the first face, the other face is looked up among u's
						// faces.
						if (other == t)
							foreach (var o in _faces[u])
								if (o != t && Has(o, v)) { other = o; break; }

						if (other == t) continue;
						if (Normal(other) is not { } n2) continue;
						// Faces whose normals agree within the angle are smooth. No edge plane is
						// added for them.
						if (a * n2.A + b * n2.B + c * n2.C >= cosMax) continue;
					}

					var dx = _p[3 * v] - _p[3 * u];
					var dy = _p[3 * v + 1] - _p[3 * u + 1];
					var dz = _p[3 * v + 2] - _p[3 * u + 2];
					var ea = dy * c - dz * b;
					var eb = dz * a - dx * c;
					var ec = dx * b - dy * a;
					var len = Math.Sqrt(ea * ea + eb * eb + ec * ec);
					// A zero-length cross product leaves no plane to add.
					if (len < 1e-18) continue;

					ea /= len; eb /= len; ec /= len;
					// The plane contains the edge and the face normal, so it stands upright on the
					// face. Moving across the outline or crease costs; moving along it does not.
					var d = -(ea * _p[3 * u] + eb * _p[3 * u + 1] + ec * _p[3 * u + 2]);
					AddPlane(_e, u, ea, eb, ec, d, 1);
					AddPlane(_e, v, ea, eb, ec, d, 1);
				}
			}

			// count holds each undirected edge once, so each edge is queued once.
			foreach (var e in count.Keys)
			{
				var (u, v) = EdgeKeys.Ends(e);
				Push(u, v);
			}
		}

		/// <summary>
		/// The most original vertices a strict collapse will check its result against.
		/// </summary>
		private const int MaxMembers = 256;
		private Grid _grid = null!;
		public int Alive;

		/// <summary>
		/// Adds the plane a x + b y + c z + d = 0, with weight w, to vertex v's quadric.
		/// </summary>
		private static void AddPlane(double[] into, int v, double a, double b, double c, double d, double w)
		{
			// Ten values per vertex: xx, xy, xz, xd, yy, yz, yd, zz, zd, dd.
			var q = into.AsSpan(10 * v, 10);
			q[0] += w * a * a; q[1] += w * a * b; q[2] += w * a * c; q[3] += w * a * d;
			q[4] += w * b * b; q[5] += w * b * c; q[6] += w * b * d;
			q[7] += w * c * c; q[8] += w * c * d;
			q[9] += w * d * d;
		}

		private double Area(int t)
		{
			var a = _f[3 * t];
			var b = _f[3 * t + 1];
			var c = _f[3 * t + 2];
			var ux = _p[3 * b] - _p[3 * a];
			var uy = _p[3 * b + 1] - _p[3 * a + 1];
			var uz = _p[3 * b + 2] - _p[3 * a + 2];
			var vx = _p[3 * c] - _p[3 * a];
			var vy = _p[3 * c + 1] - _p[3 * a + 1];
			var vz = _p[3 * c + 2] - _p[3 * a + 2];
			var nx = uy * vz - uz * vy;
			var ny = uz * vx - ux * vz;
			var nz = ux * vy - uy * vx;
			return Math.Sqrt(nx * nx + ny * ny + nz * nz) / 2;
		}

		/// <summary>
		/// The cost of moving u and v together to (x, y, z): their face quadrics, normalised
		/// by area unless strict, plus their feature edge quadrics.
		/// </summary>
		private double Cost(int u, int v, double x, double y, double z)
		{
			double Q(double[] q, int a, int b, double x, double y, double z)
			{
				static double At(double[] q, int a, int b, int k) => q[10 * a + k] + q[10 * b + k];
				// pᵀQp over (x, y, z, 1). Off-diagonal terms are doubled because only the upper
				// triangle is stored.
				return At(q, a, b, 0) * x * x + 2 * At(q, a, b, 1) * x * y + 2 * At(q, a, b, 2) * x * z + 2 * At(q, a, b, 3) * x
						+ At(q, a, b, 4) * y * y + 2 * At(q, a, b, 5) * y * z + 2 * At(q, a, b, 6) * y
						+ At(q, a, b, 7) * z * z + 2 * At(q, a, b, 8) * z
						+ At(q, a, b, 9);
			}
			// An area-weighted sum divided by total area is a squared distance. It stays in the
			// same units as the squared limit, whatever the face sizes.
			return (_strict ? Q(_q, u, v, x, y, z) : Q(_q, u, v, x, y, z) / Math.Max(_w[u] + _w[v], 1e-18))
				+ Q(_e, u, v, x, y, z);
		}

		/// <summary>
		/// The cheapest of u's position, v's position and their midpoint, with its cost.
		/// </summary>
		private (double X, double Y, double Z, double Cost) Target(int u, int v)
		{
			var ux = _p[3 * u];
			var uy = _p[3 * u + 1];
			var uz = _p[3 * u + 2];
			var vx = _p[3 * v];
			var vy = _p[3 * v + 1];
			var vz = _p[3 * v + 2];
			// On ties the earlier candidate wins: u, then v, then the midpoint.
			var best = (ux, uy, uz, Cost(u, v, ux, uy, uz));
			var b = Cost(u, v, vx, vy, vz);
			if (b < best.Item4) best = (vx, vy, vz, b);
			var m = ((ux + vx) / 2, (uy + vy) / 2, (uz + vz) / 2);
			var c = Cost(u, v, m.Item1, m.Item2, m.Item3);
			if (c < best.Item4) best = (m.Item1, m.Item2, m.Item3, c);
			return best;
		}

		/// <summary>
		/// Queues the collapse of the edge u–v, stamped so that a later move of either end
		/// makes it stale.
		/// </summary>
		private void Push(int u, int v)
		{
			// Rounding can leave a quadric sum slightly below zero. The clamp keeps such entries
			// ordered at zero.
			_heap.Enqueue((u, v, _stamp[u], _stamp[v]), Math.Max(0, Target(u, v).Cost));
		}

		/// <summary>
		/// Unit normal of triangle t, with the corners <paramref name="moved"/> and
		/// <paramref name="also"/> standing at (x, y, z); null when it has no area.
		/// </summary>
		private (double A, double B, double C)? Normal(
			int t, int moved = -1, double x = 0, double y = 0, double z = 0, int also = -1)
		{
			Span<double> c = stackalloc double[9];
			for (var k = 0; k < 3; k++)
			{
				var g = _f[3 * t + k];
				if (g == moved || g == also) { c[3*k] = x; c[3*k+1] = y; c[3*k+2] = z; }
				else { c[3*k] = _p[3*g]; c[3*k+1] = _p[3*g+1]; c[3*k+2] = _p[3*g+2]; }
			}
			var ux = c[3] - c[0];
			var uy = c[4] - c[1];
			var uz = c[5] - c[2];
			var vx = c[6] - c[0];
			var vy = c[7] - c[1];
			var vz = c[8] - c[2];
			var nx = uy * vz - uz * vy;
			var ny = uz * vx - ux * vz;
			var nz = ux * vy - uy * vx;
			var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
			// Below this length the face counts as having no area. Callers then treat it as
			// degenerate.
			return len < 1e-14 ? null : (nx / len, ny / len, nz / len);
		}

		/// <summary>
		/// Whether triangle t uses vertex v.
		/// </summary>
		private bool Has(int t, int v) => _f[3 * t] == v || _f[3 * t + 1] == v || _f[3 * t + 2] == v;

		/// <summary>
		/// Drops dead faces from v's face list.
		/// </summary>
		private void Compact(int v)
		{
			var list = _faces[v];
			var n = 0;
			for (var k = 0; k < list.Count; k++)
				if (!_dead[list[k]]) list[n++] = list[k];
			if (n < list.Count) list.RemoveRange(n, list.Count - n);
		}

		/// <summary>
		/// Whether every original vertex folded into u or v still lies within d of the faces
		/// around them once both stand at (x, y, z).
		/// </summary>
		private bool Near(int u, int v, double x, double y, double z, double d)
		{
			if (_members == null)
			{
				_members = new List<int>[_gone.Length];
				for (var i = 0; i < _members.Length; i++) _members[i] = new List<int> { i };
			}
			// Pairs holding more than MaxMembers originals are refused rather than checked. This
			// keeps each check bounded.
			if (_members[u].Count + _members[v].Count > MaxMembers) return false;

			// The faces around the pair as they would stand after the collapse, the edge's
			// own faces left out.
			Span<double> c = stackalloc double[9];
			var f = new List<double>(48);

			foreach (var list in new[] { _faces[u], _faces[v] })
				foreach (var t in list)
				{
					if (_dead[t]) continue;
					// Faces with both u and v vanish in the collapse, so they are not tested
					// against.
					if (Has(t, u) && Has(t, v)) continue;
					for (var k = 0; k < 3; k++)
					{
						var g = _f[3 * t + k];
						if (g == u || g == v) { c[3*k] = x; c[3*k+1] = y; c[3*k+2] = z; }
						else { c[3*k] = _p[3*g]; c[3*k+1] = _p[3*g+1]; c[3*k+2] = _p[3*g+2]; }
						f.Add(c[3*k]); f.Add(c[3*k+1]); f.Add(c[3*k+2]);
					}
				}
			// With no faces left around the pair there is nothing to measure against, so the
			// collapse is refused.
			if (f.Count == 0) return false;

			var pts = f.ToArray();
			var idx = new int[pts.Length / 3];
			for (var i = 0; i < idx.Length; i++) idx[i] = i;

			foreach (var list in new[] { _members[u], _members[v] })
				foreach (var t in list)
				{
					var best = double.MaxValue;
					// The scan stops as soon as one face is within d.
					for (var i = 0; i < idx.Length / 3 && best > d; i++)
						best = Math.Min(best, PointTriangle(_p0[3 * t], _p0[3 * t + 1], _p0[3 * t + 2], i, idx, pts));
					if (best > d) return false;
				}
			return true;
		}

		/// <summary>
		/// Whether every face around v, bar those on the edge u–w, keeps its area and turns
		/// only so far that its normal's dot with the old one stays at 0.3 or more, once u
		/// and w stand at (x, y, z).
		/// </summary>
		private bool Keeps(int v, int u, int w, double x, double y, double z)
		{
			foreach (var t in _faces[v])
			{
				if (Has(t, u) && Has(t, w)) continue;
				var a = Normal(t);
				var b = Normal(t, moved: u, x, y, z, also: w);
				if (a is null || b is null) return false;
				// A dot of 0.3 allows turns up to about 72 degrees. Beyond that, and at zero area,
				// the face counts as folded.
				if (a.Value.A * b.Value.A + a.Value.B * b.Value.B + a.Value.C * b.Value.C < 0.3)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Collapses edges, cheapest first, while their cost stays within <paramref name="limit"/>.
		/// </summary>
		/// <param name="limit">the <i>square</i> of the error allowed.</param>
		public void Run(double limit)
		{
			// Created on the first Run and kept, so marks carry over between runs.
			_mark ??= new int[_gone.Length];

			while (_heap.TryPeek(out var item, out var cost) && cost <= limit)
			{
				_heap.Dequeue();
				var (u, v, su, sv) = item;
				if (_gone[u] || _gone[v]) continue;
				// Stale: an end has moved since this was queued.
				if (_stamp[u] != su || _stamp[v] != sv) continue;
				Compact(u);
				Compact(v);

				// The edge must still have a face on it.
				var shared = 0;
				foreach (var t in _faces[u]) if (Has(t, v)) shared++;
				// The faces on the edge have died, so the edge no longer exists.
				if (shared == 0) continue;

				// The pair may have no neighbours in common other than the far corners of
				// the faces on the edge.
				if (++_token == int.MaxValue) { Array.Clear(_mark); _token = 1; }
				foreach (var t in _faces[u])
					for (var k = 0; k < 3; k++)
					{
						var w = _f[3 * t + k];
						if (w != u && w != v) _mark[w] = _token;
					}

				var unique = 0;
				if (++_token == int.MaxValue) { Array.Clear(_mark); _token = 1; }
				var wd = _token;
				foreach (var t in _faces[v])
					for (var k = 0; k < 3; k++)
					{
						var w = _f[3 * t + k];
						// Marked with wd - 1 means seen around u. Each common neighbour is counted
						// once.
						if (w != u && w != v && _mark[w] == wd - 1) { _mark[w] = wd; unique++; }
					}
				// An open edge must have exactly one common neighbour, and an inner edge exactly
				// two. Any more would pinch the surface into a non-manifold junction.
				if (unique != shared) continue;

				var (x, y, z, c) = Target(u, v);
				// The target is worked out again from the quadrics as they stand now.
				if (c > limit) continue;

				if (!Keeps(u, u, v, x, y, z)) continue;
				if (!Keeps(v, u, v, x, y, z)) continue;

				// limit is squared, while Near compares plain distances.
				if (_strict && !Near(u, v, x, y, z, Math.Sqrt(limit))) continue;

				// Move u to the target and fold v's quadrics and faces into it.
				_p[3 * u] = x; _p[3 * u + 1] = y; _p[3 * u + 2] = z;

				// Quadrics are additive, so u's sum now holds every plane v carried.
				for (var k = 0; k < 10; k++) { _q[10 * u + k] += _q[10 * v + k]; _e[10 * u + k] += _e[10 * v + k]; }
				_w[u] += _w[v];
				foreach (var t in _faces[v])
				{
					// The faces on the edge lose a corner and die. The rest are rewired from v to
					// u.
					if (Has(t, u)) { _dead[t] = true; Alive--; }
					else
					{
						for (var k = 0; k < 3; k++) if (_f[3 * t + k] == v) _f[3 * t + k] = u;
						_faces[u].Add(t);
					}
				}

				_faces[v].Clear();
				if (_members != null)
				{
					_members[u].AddRange(_members[v]);
					_members[v].Clear();
				}

				_gone[v] = true;
				_into[v] = u;
				// Makes every queued entry for u stale. Its edges are pushed again below at fresh
				// cost.
				_stamp[u]++;
				foreach (var t in _faces[u]) _touched[t] = true;
				Compact(u);

				// Every edge around u is queued again at its new cost.
				if (++_token == int.MaxValue) { Array.Clear(_mark); _token = 1; }
				foreach (var t in _faces[u])
					for (var k = 0; k < 3; k++)
					{
						var w = _f[3 * t + k];
						// Each neighbour is pushed once, even when several faces share it.
						if (w != u && _mark[w] != _token)
						{
							_mark[w] = _token;
							Push(u, w);
						}
					}
			}
		}

		/// <summary>
		/// The vertex v was finally collapsed into, shortening the path on the way.
		/// </summary>
		private int Root(int v)
		{
			var r = v;
			while (_into[r] != r) r = _into[r];
			// Points every vertex on the path straight at the root, so later lookups are short.
			while (_into[v] != r) { var u = _into[v]; _into[v] = r; v = u; }
			return r;
		}

		/// <summary>
		/// The live triangles as an indexed mesh, only the vertices they use kept.
		/// </summary>
		public (double[] Positions, int[] Indices) Indexed()
		{
			var remap = new int[_gone.Length];
			Array.Fill(remap, -1);
			var pts = new List<double>();
			var faces = new List<int>(Alive * 3);
			for (var t = 0; t < _dead.Length; t++)
			{
				if (_dead[t]) continue;
				for (var k = 0; k < 3; k++)
				{
					var v = _f[3 * t + k];
					if (remap[v] < 0)
					{
						remap[v] = pts.Count / 3;
						pts.Add(_p[3 * v]);
						pts.Add(_p[3 * v + 1]);
						pts.Add(_p[3 * v + 2]);
					}
					faces.Add(remap[v]);
				}
			}
			return (pts.ToArray(), faces.ToArray());
		}

		/// <summary>
		/// The largest distance found between the simplified and the original surface, both
		/// ways: from the simplified faces to the original, and from each original vertex
		/// to the faces around the vertex it was collapsed into.
		/// </summary>
		public double Stray()
		{
			var worst = Back();
			for (var i = 0; i < _into.Length; i++)
			{
				var r = Root(i);
				var e = double.MaxValue;
				foreach (var t in _faces[r])
				{
					if (_dead[t]) continue;
					e = Math.Min(e, PointTriangle(_p0[3 * i], _p0[3 * i + 1], _p0[3 * i + 2], t));
					// Once a face is within worst, this vertex can no longer raise the maximum.
					if (e <= worst) break;
				}
				// Vertices whose root has no live faces add nothing.
				if (e < double.MaxValue) worst = Math.Max(worst, e);
			}
			return worst;
		}

		/// <summary>
		/// The two-way distance between the simplified and the original surface: from the
		/// simplified faces to the original (<see cref="Back"/>), and from each original vertex
		/// to the nearest live face anywhere. It stops once past <paramref name="bound"/>,
		/// since the caller then drops the result.
		/// </summary>
		public double Measure(double bound)
		{
			var worst = Back();
			if (worst > bound) return worst;
			var live = new List<int>(Alive * 3);
			for (var t = 0; t < _dead.Length; t++)
				if (!_dead[t]) { live.Add(_f[3 * t]); live.Add(_f[3 * t + 1]); live.Add(_f[3 * t + 2]); }
			var grid = new Grid(live.ToArray(), _p);
			for (var i = 0; i < _into.Length && worst <= bound; i++)
				worst = Math.Max(worst, grid.Distance(_p0[3 * i], _p0[3 * i + 1], _p0[3 * i + 2], worst));
			return worst;
		}

		/// <summary>
		/// The largest distance from the corners, edge midpoints and centre of each live
		/// face to the original surface.
		/// </summary>
		private double Back()
		{
			_grid ??= new Grid(_f0, _p0);
			var e = 0.0;

			Span<double> sp = stackalloc double[21];
			for (var t = 0; t < _dead.Length; t++)
			{
				if (_dead[t]) continue;
				int tri_i = _f[3 * t], tri_j = _f[3 * t + 1], tri_k = _f[3 * t + 2];
				for (var k = 0; k < 3; k++)
				{
					var a = _p[3 * tri_i + k];
					var b = _p[3 * tri_j + k];
					var c = _p[3 * tri_k + k];
					sp[k] = a; sp[3 + k] = b; sp[6 + k] = c;
					sp[9 + k] = (a + b) / 2; sp[12 + k] = (b + c) / 2; sp[15 + k] = (c + a) / 2;
					sp[18 + k] = (a + b + c) / 3;
				}
				for (var g = 0; g < 7; g++)
					e = Math.Max(e, _grid.Distance(sp[3 * g], sp[3 * g + 1], sp[3 * g + 2], e));
			}
			return e;
		}

		/// <summary>
		/// Distance from a point to triangle t of the current mesh.
		/// </summary>
		private double PointTriangle(double px, double py, double pz, int t)
		{
			return PointTriangle(px, py, pz, t, _f, _p);
		}

		/// <summary>
		/// Distance from a point to triangle t, by the region of the triangle its closest
		/// point falls in.
		/// </summary>
		private static double PointTriangle(double px, double py, double pz, int t, int[] f, double[] pts)
		{
			var a = new Vec3(pts[3*f[3*t]],pts[3*f[3*t]+1],pts[3*f[3*t]+2]);
			var b = new Vec3(pts[3*f[3*t+1]],pts[3*f[3*t+1]+1],pts[3*f[3*t+1]+2]);
			var c = new Vec3(pts[3*f[3*t+2]],pts[3*f[3*t+2]+1],pts[3*f[3*t+2]+2]);
			var p = new Vec3(px,py,pz);
			var ab = b - a;
			var ac = c - a;

			var ap = p - a;
			var d1 = Vec3.Dot(ab, ap);
			var d2 = Vec3.Dot(ac, ap);
			if (d1 <= 0 && d2 <= 0) return (p - a).Length;

			var bp = p - b;
			var d3 = Vec3.Dot(ab, bp);
			var d4 = Vec3.Dot(ac, bp);
			if (d3 >= 0 && d4 <= d3) return (p - b).Length;

			var vc = d1 * d4 - d3 * d2;
			if (vc <= 0 && d1 >= 0 && d3 <= 0) return (p - (a + ab * (d1 / (d1 - d3)))).Length;

			var cp = p - c;
			var d5 = Vec3.Dot(ab, cp);
			var d6 = Vec3.Dot(ac, cp);
			if (d6 >= 0 && d5 <= d6) return (p - c).Length;

			var vb = d5 * d2 - d1 * d6;
			if (vb <= 0 && d2 >= 0 && d6 <= 0) return (p - (a + ac * (d2 / (d2 - d6)))).Length;

			var va = d3 * d6 - d5 * d4;
			if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
				return (p - (b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6))))).Length;

			var denom = 1 / (va + vb + vc);
			return (p - (a + ab * (vb * denom) + ac * (vc * denom))).Length;
		}

		/// <summary>
		/// The live triangles with area as an unindexed mesh, with the open edges and the
		/// seams sharper than <see cref="CreaseDeg"/> as lines.
		/// </summary>
		public TriMesh Mesh()
		{
			var pos = new List<float>(Alive * 9);
			var edges = new Dictionary<long, (int First, int Second)>(EdgeKeys.Comparer);
			var normals = new Dictionary<int, (double A, double B, double C)>();
			for (var t = 0; t < _dead.Length; t++)
			{
				if (_dead[t]) continue;
				if (Normal(t) is not { } n) continue;
				normals[t] = n;
				for (var k = 0; k < 3; k++)
				{
					var v = _f[3 * t + k];
					pos.Add((float)_p[3 * v]); pos.Add((float)_p[3 * v + 1]); pos.Add((float)_p[3 * v + 2]);
					var key = EdgeKeys.Undirected(v, _f[3 * t + (k + 1) % 3]);
					// Keeps the first two faces seen on each edge. Any third face is ignored.
					edges[key] = edges.TryGetValue(key, out var seen) ? (seen.First, seen.Second < 0 ? t : seen.Second) : (t, -1);
				}
			}

			var cosMax = Math.Cos(CreaseDeg * Math.PI / 180);
			var lines = new List<float>();
			foreach (var (key, (first, second)) in edges)
			{
				// Open edges are always drawn. Shared edges are drawn only when sharper than
				// CreaseDeg.
				if (second >= 0)
				{
					var a = normals[first];
					var b = normals[second];
					if (a.A * b.A + a.B * b.B + a.C * b.C >= cosMax) continue;
				}
				var (u, w) = EdgeKeys.Ends(key);
				lines.Add((float)_p[3 * u]); lines.Add((float)_p[3 * u + 1]); lines.Add((float)_p[3 * u + 2]);
				lines.Add((float)_p[3 * w]); lines.Add((float)_p[3 * w + 1]); lines.Add((float)_p[3 * w + 2]);
			}
			// The triangles are unindexed, nine floats each, so the index array is empty.
			return new TriMesh(pos.ToArray(), Array.Empty<float>(), Array.Empty<int>(), lines.ToArray());
		}

		private sealed class Grid
		{
			private readonly double[] _p;
			private readonly Dictionary<long, List<int>> _cells = new();
			private readonly int[] _f;
			private readonly double _x0, _y0, _z0, _h;
			private readonly int _nx, _ny, _nz;
			// Token-stamped visited marks, so no array has to be cleared for each query.
			private readonly int[] _seen;
			private int _token;

			public Grid(int[] faces, double[] pts)
			{
				_f = faces; _p = pts;
				var nf = faces.Length / 3;
				_seen = new int[nf];

				var lo_x = double.MaxValue; var lo_y = lo_x; var lo_z = lo_x;
				var hi_x = double.MinValue; var hi_y = hi_x; var hi_z = hi_x;
				for (var i = 0; i < pts.Length; i += 3)
				{
					lo_x = Math.Min(lo_x, pts[i]); lo_y = Math.Min(lo_y, pts[i + 1]); lo_z = Math.Min(lo_z, pts[i + 2]);
					hi_x = Math.Max(hi_x, pts[i]); hi_y = Math.Max(hi_y, pts[i + 1]); hi_z = Math.Max(hi_z, pts[i + 2]);
				}
				(_x0, _y0, _z0) = (lo_x, lo_y, lo_z);

				// Cells along the longest side grow with the cube root of the face count,
				// at most 256.
				var extent = Math.Max(Math.Max(hi_x - lo_x, hi_y - lo_y), Math.Max(hi_z - lo_z, 1e-9));
				// For example, 1000 faces give a cube root of 10, times 2 is 20 cells along the
				// longest side.
				var cells = Math.Clamp(Math.Ceiling(Math.Pow(nf, 1.0 / 3) * 2), 1, 256);
				_h = extent / cells;
				// Counts include the top edge, so a point at the maximum falls in a real cell.
				_nx = Cell(hi_x, lo_x) + 1; _ny = Cell(hi_y, lo_y) + 1; _nz = Cell(hi_z, lo_z) + 1;

				for (var t = 0; t < nf; t++)
				{
					var i = 3 * faces[3 * t]; var j = 3 * faces[3 * t + 1]; var k = 3 * faces[3 * t + 2];
					int ix0 = Cell(Math.Min(pts[i], Math.Min(pts[j], pts[k])), lo_x), ix1 = Cell(Math.Max(pts[i], Math.Max(pts[j], pts[k])), lo_x);
					int iy0 = Cell(Math.Min(pts[i + 1], Math.Min(pts[j + 1], pts[k + 1])), lo_y), iy1 = Cell(Math.Max(pts[i + 1], Math.Max(pts[j + 1], pts[k + 1])), lo_y);
					int iz0 = Cell(Math.Min(pts[i + 2], Math.Min(pts[j + 2], pts[k + 2])), lo_z), iz1 = Cell(Math.Max(pts[i + 2], Math.Max(pts[j + 2], pts[k + 2])), lo_z);
					for (var x = ix0; x <= ix1; x++)
						for (var y = iy0; y <= iy1; y++)
							for (var z = iz0; z <= iz1; z++)
							{
								var key = Key(x, y, z);
								if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<int>();
								list.Add(t);
							}
				}
			}

			private int Cell(double v, double lo) => (int)Math.Floor((v - lo) / _h);
			/// <summary>
			/// Keys stay distinct while the cell indexes are far below 1000003. This also holds for
			/// the negative indexes reached by outer rings.
			/// </summary>
			private static long Key(int i, int j, int k) => ((long)i * 1000003 + j) * 1000003 + k;

			/// <summary>Distance from (x,y,z) to the nearest triangle surface, searched in
			/// growing shells of cells around the point. The search stops once the distance
			/// found is within <paramref name="enough"/>, or within the shell's reach.</summary>
			public double Distance(double x, double y, double z, double enough)
			{
				unchecked { _token++; }
				// Same wrap rule as _mark. Clearing only happens at the overflow point.
				if (_token == int.MaxValue) { Array.Clear(_seen); _token = 1; }
				var cx = Cell(x, _x0); var cy = Cell(y, _y0); var cz = Cell(z, _z0);
				// Points outside the box start from the nearest cell inside it.
				var ix = Math.Clamp(cx, 0, _nx - 1);
				var iy = Math.Clamp(cy, 0, _ny - 1);
				var iz = Math.Clamp(cz, 0, _nz - 1);

				var dist = double.MaxValue;
				var maxRing = Math.Max(_nx, Math.Max(_ny, _nz));
				for (var ring = 0; ring <= maxRing; ring++)
				{
					for (var i = ix - ring; i <= ix + ring; i++)
						for (var j = iy - ring; j <= iy + ring; j++)
							for (var k = iz - ring; k <= iz + ring; k++)
							{
								// Only the shell at this ring is visited. Inner rings were already
								// searched.
								if (Math.Max(Math.Abs(i - ix), Math.Max(Math.Abs(j - iy), Math.Abs(k - iz))) != ring) continue;
								if (!_cells.TryGetValue(Key(i, j, k), out var list)) continue;
								foreach (var t in list)
								{
									if (_seen[t] == _token) continue;
									_seen[t] = _token;
									dist = Math.Min(dist, PointTriangle(x, y, z, t, _f, _p));
								}
							}

					if (dist <= enough) break;
					// Any face nearer than the distance found would lie within the rings already
					// searched. The search stops here.
					if (dist <= ring * _h) break;
				}
				return dist;
			}
		}
	}
}
