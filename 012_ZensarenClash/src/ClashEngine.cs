/*
 * Finds clashing bodies, either among all pairs of one set or between set A and set B. Run marks
 * set membership and Pairs prunes candidates with a sweep along the axis where box centres spread
 * most. A parallel loop then runs TestPair on each candidate, using a Scratch per thread and one
 * shared Context that builds each body's triangles, and a tree for large bodies, only once.
 * TestPair gathers each body's triangles near the boxes' overlap, shifted so the overlap centre is
 * the origin, then tests for penetration or clearance, with a containment check as fallback. Hits
 * are sorted by index pair and cut to the job's limit.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Zensaren.Geometry;

namespace Zensaren.Clash;

public static class ClashEngine
{
	public const double HardTolerance = 0.005;
	public const double ClearanceDistance = 0.05;
	public const double MaxTolerance = 2;
	public const int MaxClashesPerTest = 10000;
	const int TreeMin = 384;
	const int MaxInsideCorners = 512;
	const int MaxCrossingPoints = 4096;
	
	public static ClashRun Run(ClashJob job, CancellationToken cancel = default)
	{
		var total = Stopwatch.StartNew();
		var items = job.Items;
		var self = job.SetB is null;
		var tolerance = Math.Max(0, job.Tolerance);
		// Bit 1 marks set A and bit 2 marks set B. In self mode set A sets both bits, so it is
		// paired against itself.
		var member = new byte[items.Count];
		int selfCount = 0, setBCount = 0;
		
		foreach (var index in job.SetA)
		{
			// Out-of-range indices are ignored, and a duplicate is counted once because the bit is
			// tested before it is set.
			if (index >= 0 && index < items.Count && (member[index] & 1) == 0)
			{
				member[index] |= (byte)(self ? 3 : 1);
				selfCount++;
			}
		}
		
		if (self)
			setBCount = selfCount;
		else
			foreach (var index in job.SetB!)
			{
				if (index >= 0 && index < items.Count && (member[index] & 2) == 0)
				{
					member[index] |= 2;
					setBCount++;
				}
			}
		
		// In clearance mode each box is padded by half the distance, so two boxes exactly that far
		// apart still meet. Hard tests use a tiny pad so that touching boxes are kept.
		var pairs = Pairs(job, member, self, job.Clearance ? tolerance * 0.5 : 0.0001);
		var context = new Context(items);
		var found = new ConcurrentBag<ClashHit>();
		int hits = 0;
		var truncated = false;
		// Zero or negative Threads means one less than the processor count, but at least one.
		var threads = job.Threads > 0 ? job.Threads : Math.Max(1, Environment.ProcessorCount - 1);
		
		Parallel.For(0, pairs.Count, new ParallelOptions { MaxDegreeOfParallelism = threads },
			() => new Scratch(),
			(index, state, s) =>
		{
			// The counter is read without a lock, so a few hits past the limit may still be added;
			// the trim after the loop removes them.
			if (cancel.IsCancellationRequested || Volatile.Read(in hits) > job.MaxClashes)
			{
				state.Stop();
				return s;
			}
			
			var (a, b) = pairs[index];
			// Only these three exception types are caught; they drop this pair with no hit. Any
			// other exception escapes Parallel.For and ends the run.
			try
			{
				if (TestPair(context, s, a, b, job.Clearance, tolerance, job.Contained, out var hit))
				{
					found.Add(hit);
					Interlocked.Increment(ref hits);
				}
			}
			catch (Exception e) when (e is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
			{
			}
			
			return s;
		}, _ => {});
		
		var results = found.ToList();
		// Bag order depends on thread timing, so sorting by (A, B) makes the output order
		// repeatable.
		results.Sort((x, y) => x.A == y.A ? x.B.CompareTo(y.B) : x.A.CompareTo(y.A));
		if (results.Count > job.MaxClashes)
		{
			results.RemoveRange(job.MaxClashes, results.Count - job.MaxClashes);
			truncated = true;
		}
		return new ClashRun(results, truncated, pairs.Count, selfCount, setBCount, total.Elapsed.TotalSeconds);
	}
	
	/// <summary>
	/// Sweep and prune: items are visited in order of padded start along one axis. A stack keeps
	/// those whose padded end still reaches the current start, and each stacked item is box-tested
	/// against the current one.
	/// </summary>
	static List<(int A, int B)> Pairs(ClashJob job, byte[] member, bool self, double grow)
	{
		var items = job.Items;
		var pairs = new List<(int, int)>();
		var activeList = new List<int>();
		var centreMin = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
		var centreMax = -centreMin;
		
		for (var i = 0; i < items.Count; i++)
			if (member[i] != 0)
			{
				activeList.Add(i);
				var centre = (items[i].Min + items[i].Max) * 0.5;
				centreMin = Collisions.Min(centreMin, centre);
				centreMax = Collisions.Max(centreMax, centre);
			}
		
		if (activeList.Count < 2)
			return pairs;
		
		var extents = centreMax - centreMin;
		// Ties prefer X, then Y; a wider spread leaves fewer boxes overlapping on the sweep axis.
		var axis = extents.X >= extents.Y && extents.X >= extents.Z ? 0 : extents.Y >= extents.Z ? 1 : 2;
		var active = activeList.ToArray();
		Array.Sort(active.Select(i => Along(items[i].Min, axis) - grow).ToArray(), active);
		var stack = new List<int>();
		
		foreach (var current in active)
		{
			var position = Along(items[current].Min, axis) - grow;
			// Walking backward means the swap-removal moves only an already-checked element into
			// slot k.
			for (var k = stack.Count - 1; k >= 0; k--)
				if (Along(items[stack[k]].Max, axis) + grow < position)
				{
					stack[k] = stack[stack.Count - 1];
					stack.RemoveAt(stack.Count - 1);
				}
			
			foreach (var other in stack)
			{
				// The stack only proves overlap on the sweep axis, so the full 3D box test is
				// still needed.
				if (!Collisions.Overlap(items[current].Min, items[current].Max, items[other].Min, items[other].Max, grow * 2))
					continue;
				if (!Wanted(member, self, current, other, out var a, out var b))
					continue;
				// Skip receives the pair already ordered as it will be reported.
				if (job.Skip?.Invoke(a, b) == true)
					continue;
				pairs.Add((a, b));
			}
			
			stack.Add(current);
		}
		
		pairs.Sort((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : x.Item2.CompareTo(y.Item2));
		return pairs;
	}
	
	/// <summary>
	/// In self mode, or when both items are in both sets, the pair is ordered by index. Otherwise
	/// the set A member comes first: p=7 only in A and q=3 only in B gives (7, 3).
	/// </summary>
	static bool Wanted(byte[] member, bool self, int p, int q, out int a, out int b)
	{
		a = Math.Min(p, q);
		b = Math.Max(p, q);
		if (self)
			return true;
		
		var an = (member[p] & 1) != 0;
		var aw = (member[p] & 2) != 0;
		var bn = (member[q] & 1) != 0;
		var bw = (member[q] & 2) != 0;
		if (an && bw && bn && aw)
			return true;
		if (an && bw)
		{
			a = p;
			b = q;
			return true;
		}
		if (bn && aw)
		{
			a = q;
			b = p;
			return true;
		}
		
		return false;
	}
	
	static (Vec3 Min, Vec3 Max) Grow(Vec3 min, Vec3 max, double by)
		=> (min - new Vec3(by, by, by), max + new Vec3(by, by, by));
	
	static (Vec3 Min, Vec3 Max) Intersect((Vec3 Min, Vec3 Max) a, (Vec3 Min, Vec3 Max) b)
		=> (Collisions.Max(a.Min, b.Min), Collisions.Min(a.Max, b.Max));
	
	static bool Valid((Vec3 Min, Vec3 Max) b) => b.Min.X <= b.Max.X && b.Min.Y <= b.Max.Y && b.Min.Z <= b.Max.Z;
	
	static bool TestPair(Context context, Scratch s, int a, int b,
		bool clearance, double tolerance, bool contained, out ClashHit hit)
	{
		hit = default;
		var left = context.Items[a];
		var right = context.Items[b];
		var margin = (clearance ? tolerance : 0) + 0.0001;
		// The part of left's box inside right's padded box. If it is empty on any axis the bodies
		// cannot touch or contain each other.
		var first = Intersect((left.Min, left.Max), Grow(right.Min, right.Max, margin));
		var second = Intersect((right.Min, right.Max), Grow(left.Min, left.Max, margin));
		if (!Valid(first) || !Valid(second))
			return false;
		// This becomes the origin of every gathered triangle, so the narrow-phase math works on
		// coordinates near zero.
		var centre = ((first.Min + first.Max) * 0.5 + (second.Min + second.Max) * 0.5) * 0.5;
		// Hard tests widen the search by the tolerance; clearance boxes were already padded by it
		// through margin.
		var furtherA = clearance ? first : Grow(first.Min, first.Max, tolerance);
		context.Gather(a, furtherA, centre, s.A);
		var furtherB = clearance ? second : Grow(second.Min, second.Max, tolerance);
		if (s.A.Count > 0)
			context.Gather(b, furtherB, centre, s.B);
		var inside = clearance ? 0 : tolerance;
		// With no triangles on one side the surfaces cannot meet there, so only containment can
		// still be reported.
		if (s.A.Count == 0 || s.B.Count == 0)
			return contained && Inside(context, a, b, inside, out hit);
		if (clearance ? TestClearance(s, a, b, tolerance, centre, out hit) : TestHard(context, s, a, b, tolerance, centre, out hit))
			return true;
		return contained && Inside(context, a, b, inside, out hit);
	}
	
	/// <summary>
	/// Reports one body lying entirely inside the other. The depth is the inner box's smallest
	/// dimension, and the test uses only the first vertex of the inner body's first triangle.
	/// </summary>
	static bool Inside(Context context, int a, int b, double tolerance, out ClashHit hit)
	{
		hit = default;
		var left = context.Items[a];
		var right = context.Items[b];
		bool Within(ClashBody inner, ClashBody outer) =>
			inner.Min.X >= outer.Min.X && inner.Min.Y >= outer.Min.Y && inner.Min.Z >= outer.Min.Z
			&& inner.Max.X <= outer.Max.X && inner.Max.Y <= outer.Max.Y && inner.Max.Z <= outer.Max.Z;
		int from, to;
		if (Within(left, right)) { from = a; to = b; }
		else if (Within(right, left)) { from = b; to = a; }
		else return false;
		
		var item = context.Items[from];
		var size = item.Max - item.Min;
		var dimension = Math.Min(size.X, Math.Min(size.Y, size.Z));
		if (dimension <= tolerance)
			return false;
		var tris = context.All(from);
		if (tris.Count == 0 || !context.Inside(to, tris[0].A))
			return false;
		hit = new ClashHit(a, b, (item.Min + item.Max) * 0.5, dimension, true);
		return true;
	}
	
	/// <summary>
	/// Collects the segment endpoints where triangles cross. The depth is the narrowest width of
	/// that point cloud over the three axes plus up to twelve distinct triangle normals.
	/// </summary>
	static bool TestHard(Context context, Scratch s, int a, int b, double tolerance, Vec3 centre, out ClashHit hit)
	{
		hit = default;
		s.Points.Clear();
		s.Directions.Clear();
		s.Directions.Add(new Vec3(1, 0, 0));
		s.Directions.Add(new Vec3(0, 1, 0));
		s.Directions.Add(new Vec3(0, 0, 1));
		Sweep(s, 0, (t, u) =>
		{
			if (!Collisions.Crosses(ref t, ref u, out var a1, out var b1))
				return true;
			// Points are added in pairs only while fewer than 4095 are held, so the list never
			// exceeds 4096.
			if (s.Points.Count < MaxCrossingPoints - 1)
			{
				s.Points.Add(a1);
				s.Points.Add(b1);
			}
			AddDirection(s.Directions, t.Normal);
			AddDirection(s.Directions, u.Normal);
			return true;
		});
		
		if (s.Points.Count == 0)
			return false;
		var extent = double.MaxValue;
		// Example: points spread 0.3 along X but only 0.002 along a shared normal give an extent
		// of 0.002.
		foreach (var direction in s.Directions)
		{
			var min = double.MaxValue;
			var max = double.MinValue;
			foreach (var p in s.Points)
			{
				var d = Vec3.Dot(p, direction);
				if (d < min) min = d;
				if (d > max) max = d;
			}
			extent = Math.Min(extent, max - min);
		}
		
		// A thin crossing can still mean one body is buried in the other, so the deepest enclosed
		// vertex is measured as well.
		if (extent <= tolerance)
			extent = Math.Max(extent, Math.Max(Buried(context, s.A, b, s.B, tolerance, centre),
				Buried(context, s.B, a, s.A, tolerance, centre)));
		if (extent <= tolerance)
			return false;
		
		var sum = Vec3.Zero;
		foreach (var p in s.Points)
			sum += p;
		// The mean crossing point is shifted back from the pair's local frame into world
		// coordinates.
		hit = new ClashHit(a, b, sum * (1d / s.Points.Count) + centre, extent, true);
		return true;
	}
	
	/// <summary>
	/// Reports the smallest gap between the gathered triangles if it is below the distance, or any
	/// crossing. A through-crossing stops the sweep at once with a gap of 0.
	/// </summary>
	static bool TestClearance(Scratch s, int a, int b, double distance, Vec3 centre, out ClashHit hit)
	{
		hit = default;
		var best = double.MaxValue;
		var crossing = false;
		var bestA = Vec3.Zero;
		var bestB = Vec3.Zero;
		Sweep(s, distance, (t, u) =>
		{
			if (Collisions.Crosses(ref t, ref u, out var a1, out var b1, out var through))
			{
				best = 0;
				bestA = bestB = (a1 + b1) * 0.5;
				// A crossing that is not through pins best at 0 and keeps searching, since a
				// through-crossing may still follow.
				if (!through)
					return true;
				crossing = true;
				return false;
			}
			var d = Collisions.Distance(ref t, ref u, out var pa, out var pb);
			if (d < best)
			{
				best = d;
				bestA = pa;
				bestB = pb;
			}
			return true;
		});
		if (!crossing && best >= distance)
			return false;
		hit = new ClashHit(a, b, (bestA + bestB) * 0.5 + centre, best, crossing);
		return true;
	}
	
	/// <summary>
	/// Calls test for each triangle pair whose padded boxes overlap, sorting both lists by Min.X
	/// first. A false return from test ends the whole sweep.
	/// </summary>
	static void Sweep(Scratch s, double grow, Func<Tri, Tri, bool> test)
	{
		var a = s.A;
		var b = s.B;
		a.Sort((x, y) => x.Min.X.CompareTo(y.Min.X));
		b.Sort((x, y) => x.Min.X.CompareTo(y.Min.X));
		var start = 0;
		foreach (var first in a)
		{
			// Since first.Min.X only grows, a b triangle left behind once stays behind, so start
			// never moves back.
			while (start < b.Count && b[start].Max.X + grow < first.Min.X)
				start++;
			for (var k = start; k < b.Count; k++)
			{
				var second = b[k];
				// b is sorted by Min.X, so every later triangle also starts past first.
				if (second.Min.X - grow > first.Max.X)
					break;
				if (second.Max.X + grow < first.Min.X
					|| first.Min.Y > second.Max.Y + grow || first.Max.Y + grow < second.Min.Y
					|| first.Min.Z > second.Max.Z + grow || first.Max.Z + grow < second.Min.Z)
					continue;
				if (!test(first, second))
					return;
			}
		}
	}
	
	/// <summary>
	/// Returns the largest distance from a corner vertex to the near triangles, counting only
	/// vertices inside body other. Vertices within the tolerance of a surface are ignored, and at
	/// most 512 vertices are examined.
	/// </summary>
	static double Buried(Context context, List<Tri> corners, int other, List<Tri> near, double tolerance, Vec3 centre)
	{
		var deepest = 0.0;
		var examined = 0;
		foreach (var tri in corners)
		{
			foreach (var p in new[] { tri.A, tri.B, tri.C })
			{
				if (examined++ >= MaxInsideCorners)
					return deepest;
				var distance = double.MaxValue;
				foreach (var n in near)
				{
					var n0 = n;
					// Triangles whose box lies farther away than the best distance so far cannot
					// be closer.
					if (p.X < n0.Min.X - distance || p.X > n0.Max.X + distance ||
					    p.Y < n0.Min.Y - distance || p.Y > n0.Max.Y + distance ||
					    p.Z < n0.Min.Z - distance || p.Z > n0.Max.Z + distance)
						continue;
					var d = (p - Collisions.ClosestOnTriangle(p, ref n0)).Length;
					if (d < distance)
						distance = d;
					if (distance <= tolerance)
						break;
				}
				
				// Context.Inside comes last, so it runs only for vertices that would raise
				// deepest.
				if (distance <= tolerance || distance <= deepest || !context.Inside(other, p + centre))
					continue;
				// When no triangle distance was found, depth to the nearest face of the other
				// body's box is used.
				if (distance == double.MaxValue)
					distance = DepthInBox(context.Items[other], p + centre);
				deepest = Math.Max(deepest, distance);
			}
		}
		return deepest;
	}
	
	/// <summary>
	/// Example: a box spanning 0 to 10 on each axis with p=(2,5,9) gives 1, the distance to the
	/// Z=10 face. Points outside the box give 0.
	/// </summary>
	static double DepthInBox(ClashBody b, Vec3 p)
	{
		var a = p - b.Min;
		var c = b.Max - p;
		return Math.Max(0, Math.Min(Math.Min(Math.Min(a.X, a.Y), a.Z), Math.Min(Math.Min(c.X, c.Y), c.Z)));
	}
	
	/// <summary>
	/// Zero normals are skipped, as are those nearly parallel or anti-parallel to a kept direction.
	/// The list stops growing at 15.
	/// </summary>
	static void AddDirection(List<Vec3> directions, Vec3 normal)
	{
		if (normal == Vec3.Zero || directions.Count >= 15)
			return;
		foreach (var axis in directions)
			if (Math.Abs(Vec3.Dot(axis, normal)) > 0.995)
				return;
		directions.Add(normal);
	}
	
	internal static double Along(Vec3 v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;
	
	/// <summary>
	/// Parallel.For gives each worker its own instance, and its lists are reused across that
	/// worker's pairs.
	/// </summary>
	sealed class Scratch
	{
		public readonly List<Tri> A = new(256);
		public readonly List<Tri> B = new(256);
		public readonly List<Vec3> Points = new(256);
		public readonly List<Vec3> Directions = new(16);
	}
	
	/// <summary>
	/// Shared by all workers. Each body's triangles are built on first request and reused
	/// afterwards.
	/// </summary>
	sealed class Context
	{
		public readonly IReadOnlyList<ClashBody> Items;
		/// <summary>
		/// The Lazy makes the build run once, even if several threads ask for the same body at the
		/// same time.
		/// </summary>
		readonly ConcurrentDictionary<int, Lazy<(IReadOnlyList<Tri> All, TriangleTree? Tree)>> _bodies = new();
		
		public Context(IReadOnlyList<ClashBody> items) => Items = items;
		
		(IReadOnlyList<Tri> All, TriangleTree? Tree) Body(int i) => _bodies.GetOrAdd(i, _ => new Lazy<(IReadOnlyList<Tri>, TriangleTree?)>(() =>
			{
				var all = Items[i].Triangles();
				// Bodies with fewer than TreeMin triangles are searched by brute force.
				return (all, all.Count >= TreeMin ? new TriangleTree(all) : null);
			})).Value;
		
		public IReadOnlyList<Tri> All(int i) => Body(i).All;
		
		/// <summary>
		/// box is in world coordinates, and each output triangle is shifted by minus centre.
		/// </summary>
		public void Gather(int i, (Vec3 Min, Vec3 Max) box, Vec3 centre, List<Tri> output)
		{
			output.Clear();
			var (all, tree) = Body(i);
			if (tree is not null)
			{
				tree.Query(box.Min, box.Max, -centre, output);
				return;
			}
			foreach (var tri in all)
				if (Collisions.Overlap(tri.Min, tri.Max, box.Min, box.Max))
					output.Add(tri.Shifted(-centre));
		}
		
		public bool Inside(int i, Vec3 p)
		{
			var body = Items[i];
			// A cheap bounding-box reject comes before the exact point-in-body test.
			if (p.X < body.Min.X || p.X > body.Max.X || p.Y < body.Min.Y || p.Y > body.Max.Y || p.Z < body.Min.Z || p.Z > body.Max.Z)
				return false;
			var (all, tree) = Body(i);
			return tree?.Inside(p) ?? Collisions.Inside(p, all as Tri[] ?? all.ToArray());
		}
	}
}
