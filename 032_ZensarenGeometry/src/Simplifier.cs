namespace Zensaren.Geometry;

using System.Runtime.CompilerServices;

/// <summary>
/// Collapses triangle-mesh edges within a distance tolerance while keeping edges shared
/// by more than two triangles and open boundaries in place.
///
/// <para>
/// Each vertex gathers the quadric of the planes of its triangles and, along open edges,
/// of the planes standing on those edges. A candidate position is accepted only when it
/// lies within the tolerance of every plane both endpoints hold. Among the accepted
/// candidates, the one with the lowest quadric error is queued.
/// </para>
///
/// <list type="number">
/// <item>a vertex on an edge used by more than two triangles never moves,</item>
/// <item>a vertex on an open edge moves only along another open edge,</item>
/// <item>a collapse that would flip or degenerate a remaining triangle is refused.</item>
/// </list>
/// </summary>
public static class Simplifier
{
	/// <summary>
	/// A mesh this big is split at vertex-connected components and solved in parallel.
	/// Collapsing never joins components, so the result has the same guarantee as the
	/// sequential run. Below this size the task overhead is not worth it.
	/// </summary>
	const int SplitFrom = 20000;

	public static (Vec3[] Vertices, List<(int A, int B, int C)> Triangles) Simplify(
		IReadOnlyList<Vec3> vertices, IReadOnlyList<(int, int, int)> triangles, double tolerance )
	{
		if ( triangles.Count < SplitFrom )
			return SimplifyOne( vertices, triangles, tolerance );

		var pieces = Pieces( vertices.Count, triangles );
		// A single component gains nothing from splitting, so it runs sequentially even above
		// SplitFrom.
		if ( pieces.Count < 2 )
			return SimplifyOne( vertices, triangles, tolerance );

		// Every component is solved on its own and merged afterwards. They share nothing,
		// so no locking is needed and each one gets exactly the sequential run's result.
		var done = new (Vec3[], List<(int, int, int)>)[pieces.Count];
		System.Threading.Tasks.Parallel.For( 0, pieces.Count, i =>
		{
			var map = new Dictionary<int, int>();
			var pv = new List<Vec3>();

			int Index( int x )
			{
				if ( !map.TryGetValue( x, out var y ) )
				{
					// Local indices follow first use, so a piece holds only the vertices its
					// triangles reference.
					map[x] = y = pv.Count;
					pv.Add( vertices[x] );
				}
				return y;
			}

			var local = new List<(int, int, int)>( pieces[i].Count );
			foreach ( var k in pieces[i] )
			{
				var (a, b, c) = triangles[k];
				local.Add( (Index( a ), Index( b ), Index( c )) );
			}

			done[i] = SimplifyOne( pv, local, tolerance );
		} );

		var outV = new List<Vec3>();
		var outT = new List<(int, int, int)>();
		foreach ( var (v, t) in done )
		{
			// Each piece's local indices are shifted by the vertices already written. If the first
			// piece has 5 vertices, the second piece's vertex 0 becomes 5.
			var offset = outV.Count;
			outV.AddRange( v );
			foreach ( var (a, b, c) in t ) outT.Add( (a + offset, b + offset, c + offset) );
		}

		return (outV.ToArray(), outT);
	}

	/// <summary>
	/// The connected components of the vertex graph. Components below 2000 triangles are
	/// packed together into groups of about that size; otherwise a shell with thousands of
	/// tiny parts would drown in task overhead.
	/// </summary>
	static List<List<int>> Pieces( int n, IReadOnlyList<(int, int, int)> triangles )
	{
		var parent = new int[n];
		for ( int i = 0; i < n; i++ ) parent[i] = i;

		int Find( int x )
		{
			while ( parent[x] != x )
			{
				// Path halving: every vertex on the walk is pointed at its grandparent, which
				// keeps later Find calls short.
				parent[x] = parent[parent[x]];
				x = parent[x];
			}

			return x;
		}

		void Join( int a, int b )
		{
			a = Find( a ); b = Find( b );
			if ( a != b ) parent[a] = b;
		}

		foreach ( var (a, b, c) in triangles )
		{
			Join( a, b ); Join( b, c );
		}

		var byRoot = new Dictionary<int, List<int>>();
		for ( int i = 0; i < triangles.Count; i++ )
		{
			// All three corners were joined, so any one of them gives the triangle's component.
			var root = Find( triangles[i].Item1 );
			if ( !byRoot.TryGetValue( root, out var l ) ) byRoot[root] = l = new List<int>();
			l.Add( i );
		}

		var pieces = new List<List<int>>();
		List<int>? small = null;
		foreach ( var tris in byRoot.Values )
		{
			if ( tris.Count >= 2000 )
				pieces.Add( tris );
			else
			{
				// A group is closed once it reaches 2000 triangles, so a group can end at up to
				// 3998 when the last component added had 1999.
				if ( small == null || small.Count >= 2000 ) pieces.Add( small = new List<int>() );
				small.AddRange( tris );
			}
		}

		return pieces;
	}

	static (Vec3[], List<(int, int, int)>) SimplifyOne( IReadOnlyList<Vec3> vertices, IReadOnlyList<(int, int, int)> triangles, double tolerance )
	{
		int n = vertices.Count;

		var v = new Vec3[n];
		for ( int i = 0; i < n; i++ ) v[i] = vertices[i];

		var t = new int[triangles.Count * 3];
		for ( int i = 0; i < triangles.Count; i++ )
		{
			t[3 * i] = triangles[i].Item1;
			t[3 * i + 1] = triangles[i].Item2;
			t[3 * i + 2] = triangles[i].Item3;
		}

		int T = triangles.Count;
		var deadT = new bool[T];

		var deadV = new bool[n];
		var locked = new bool[n]; // on an edge used by more than two triangles
		var open = new bool[n];   // has an incident edge used by one triangle only

		var stamp = new int[n];   // bumped when the cost around a vertex changes
		// Ten coefficients per vertex: the upper triangle of the symmetric 4x4 plane quadric.
		var q = new double[n * 10];
		var around = new List<int>[n];
		for ( int i = 0; i < n; i++ ) around[i] = new List<int>();

		// Every pair of vertices sharing an edge is a candidate. Stale entries are checked
		// lazily: a pair is re-queued whenever a vertex around it is touched.
		var heap = new PriorityQueue<(int, int, int, int, Vec3), double>();

		// One plane equation per distinct plane. Vertices only ever hold indices into this.
		var planeIds = new Dictionary<long, int>( EdgeKeys.Comparer );
		var pn = new List<Vec3>();
		var pd = new List<double>();
		var planes = new List<int>[n];
		for ( int i = 0; i < n; i++ ) planes[i] = new List<int>();
		int plane( Vec3 nrm, double d )
		{
			// The key rounds the normal and offset to 1e-8 and mixes them. Two planes can still
			// share a key, so a hit is accepted only if the normals and offsets really match.
			// Otherwise a new id is added and the key then points at that newer plane.
			var key = ((pr( nrm.X ) * 73856093L) ^ (pr( nrm.Y ) * 19349663L) ^ (pr( nrm.Z ) * 83492791L)) * 31L + pr( d );
			if ( planeIds.TryGetValue( key, out var id ) && Vec3.Dot( pn[id], nrm ) > 0.999999999999 && Math.Abs( pd[id] - d ) < 1e-9 )
				return id;

			pn.Add( nrm ); pd.Add( d ); planeIds[key] = pn.Count - 1;
			return pn.Count - 1;
		}

		void claim( int x, int plane )
		{
			var s = planes[x];
			// Each list stays sorted and free of duplicates. Union relies on that.
			var i = s.BinarySearch( plane );
			if ( i < 0 ) s.Insert( ~i, plane );
		}

		for ( int i = 0; i < T; i++ )
		{
			var a = t[3 * i]; var b = t[3 * i + 1]; var c = t[3 * i + 2];
			// A triangle that repeats an index has no area. It is marked dead and takes no part in
			// quadrics, edge counts or collapses.
			if ( a == b || b == c || a == c ) { deadT[i] = true; continue; }

			var cr = Vec3.Cross( v[b] - v[a], v[c] - v[a] );
			var area = cr.Length;
			// The cross product's length is twice the area. Below 1e-20 no normal can be formed.
			if ( area < 1e-20 ) { deadT[i] = true; continue; } // collinear corner

			var nrm = cr * (1.0 / area);
			var d = -Vec3.Dot( nrm, v[a] );
			var plan = plane( nrm, d );

			for ( int j = 0; j < 3; j++ )
			{
				var k = t[3 * i + j];
				AddPlane( q, k, nrm.X, nrm.Y, nrm.Z, d );
				claim( k, plan );
				around[k].Add( i );
			}
		}

		var uses = new Dictionary<long, int>( EdgeKeys.Comparer );
		for ( int i = 0; i < T; i++ )
		{
			if ( deadT[i] ) continue;
			for ( int j = 0; j < 3; j++ )
			{
				var key = EdgeKeys.Undirected( t[3 * i + j], t[3 * i + (j + 1) % 3] );
				uses[key] = uses.TryGetValue( key, out var k ) ? k + 1 : 1;
			}
		}

		foreach ( var (key, k) in uses )
		{
			var (a, b) = EdgeKeys.Ends( key );
			// Both endpoints of an edge used by more than two triangles are locked. A vertex can
			// be locked and open at once.
			if ( k > 2 ) { locked[a] = locked[b] = true; continue; }
			if ( k == 1 ) open[a] = open[b] = true;
		}

		// Every open edge adds a plane through itself, perpendicular to its triangle, to
		// both of its endpoints, so a boundary stays within the tolerance of where it was.
		for ( int i = 0; i < T; i++ )
		{
			if ( deadT[i] ) continue;
			var nrm = Vec3.Cross( v[t[3 * i + 1]] - v[t[3 * i]], v[t[3 * i + 2]] - v[t[3 * i]] ).Normalized();

			for ( int j = 0; j < 3; j++ )
			{
				var a = t[3 * i + j];
				var b = t[3 * i + (j + 1) % 3];
				// Every edge of a live triangle was counted above, so this lookup always finds the
				// key.
				if ( uses[EdgeKeys.Undirected( a, b )] != 1 ) continue;

				var along = Vec3.Cross( v[b] - v[a], nrm );
				// A zero-length open edge gives no direction, so no side plane is added for it.
				if ( along.Length < 1e-20 ) continue;

				var acrossPath = along.Normalized();
				var d = -Vec3.Dot( acrossPath, v[a] );
				AddPlane( q, a, acrossPath.X, acrossPath.Y, acrossPath.Z, d );
				AddPlane( q, b, acrossPath.X, acrossPath.Y, acrossPath.Z, d );

				var pb = plane( acrossPath, d );
				claim( a, pb ); claim( b, pb );
			}
		}

		// A vertex stays where it is when it is locked, or when it is open and the edge
		// it would move along is not.
		bool barrier( int x, bool edgeOpen ) => locked[x] || (open[x] && !edgeOpen);

		void enqueue( int a, int b )
		{
			// The edge counts as open when exactly one live triangle around a also uses b.
			var edgeOpen = Triangles( t, deadT, around[a], b ) == 1;
			if ( barrier( a, edgeOpen ) && barrier( b, edgeOpen ) ) return;

			// When exactly one end is a barrier, its position is the only candidate, so the other
			// end moves onto it.
			foreach ( var (e, at) in Candidates( q, v, barrier( a, edgeOpen ), barrier( b, edgeOpen ), a, b ) )
			{
				// Candidates come cheapest first. Only the first one within tolerance of every
				// plane of both ends is queued, one entry per pair.
				if ( Within( pn, pd, planes[a], at, tolerance ) && Within( pn, pd, planes[b], at, tolerance ) )
				{
					heap.Enqueue( (a, b, stamp[a], stamp[b], at), e );
					return;
				}
			}
		}

		foreach ( var (key, _) in uses )
		{
			var (a, b) = EdgeKeys.Ends( key );
			enqueue( a, b );
		}

		int tris = 0;
		for ( int i = 0; i < T; i++ ) if ( !deadT[i] ) tris++;

		var shared = new List<int>();
		var seen = new HashSet<int>();

		// The loop stops once four or fewer triangles remain, or when no candidate is left.
		while ( tris > 4 && heap.TryDequeue( out var item, out _ ) )
		{
			var (a, b, sa, sb, at) = item;
			if ( deadV[a] || deadV[b] ) continue;                          // queued before an endpoint was removed
			// The stamps recorded at enqueue time must still match. Any change around either end
			// makes the entry stale, and a fresh one was queued then.
			if ( stamp[a] != sa || stamp[b] != sb ) continue;              // something around either vertex moved
			if ( !CanCollapse( t, v, deadT, around, a, b, at, shared, seen ) ) continue;

			// --- collapse b into a ---
			foreach ( var k in around[b] )
			{
				if ( deadT[k] ) continue;
				// Triangles holding both a and b lose an edge and die. Those are the one or two
				// that CanCollapse counted.
				var at3 = t[3 * k] == a || t[3 * k + 1] == a || t[3 * k + 2] == a;
				if ( at3 ) { deadT[k] = true; tris--; continue; }
				// The remaining triangles of b are redirected to a and become part of a's fan.
				for ( int j = 0; j < 3; j++ ) if ( t[3 * k + j] == b ) t[3 * k + j] = a;
				around[a].Add( k );
			}

			around[b].Clear();
			// The dead triangles have to leave a's list, so later counts and fans see only live
			// ones.
			around[a].RemoveAll( k => deadT[k] );

			deadV[b] = true;
			v[a] = at;
			open[a] |= open[b];
			locked[a] |= locked[b];

			// The quadrics add up, so a keeps the plane error of everything b had gathered.
			for ( int k = 0; k < 10; k++ ) q[a * 10 + k] += q[b * 10 + k];

			// The merged vertex keeps the planes of both endpoints, each once.
			planes[a] = Union( planes[a], planes[b] ); planes[b] = new List<int>();

			stamp[a]++;
			seen.Clear();
			foreach ( var k in around[a] ) for ( int j = 0; j < 3; j++ )
				{
					var x = t[3 * k + j]; if ( x != a ) seen.Add( x );
				}

			// Bumping the neighbours' stamps drops every queued pair that touches them, including
			// pairs that don't involve a.
			foreach ( var x in seen ) stamp[x]++; // invalidate only entries around a or b

			foreach ( var x in seen )
			{
				enqueue( a, x );

				foreach ( var k in around[x] )
				{
					if ( deadT[k] ) continue;
					for ( int j = 0; j < 3; j++ )
					{
						var y = t[3 * k + j];
						// Edges among the neighbours are re-queued as well, since their stamps
						// just changed. Min and max keep one orientation per pair.
						if ( y != x && y != a ) enqueue( Math.Min( x, y ), Math.Max( x, y ) );
					}
				}
			}
		}

		// --- compact ---
		var map = new int[n];
		Array.Fill( map, -1 );
		var outV = new List<Vec3>();
		var outT = new List<(int, int, int)>( tris );
		for ( int i = 0; i < T; i++ )
		{
			if ( deadT[i] ) continue;
			// Surviving vertices are numbered in order of first use, and unused ones are dropped.
			int Index( int x ) { if ( map[x] < 0 ) { map[x] = outV.Count; outV.Add( v[x] ); } return map[x]; }
			outT.Add( (Index( t[3 * i] ), Index( t[3 * i + 1] ), Index( t[3 * i + 2] )) );
		}

		return (outV.ToArray(), outT);
	}

	/// <summary>
	/// Triangles of every face. Plain triangles are taken as they are, every other face
	/// goes through the triangulator. Faces below three vertices have no surface and are
	/// dropped.
	/// </summary>
	public static List<(int A, int B, int C)> Triangles( Solid s )
	{
		var list = new List<(int, int, int)>( s.Faces.Length );
		foreach ( var face in s.Faces )
		{
			if ( face.Outer.Length < 3 ) continue;
			if ( face.Outer.Length == 3 && face.Holes.Length == 0 )
				list.Add( (face.Outer[0], face.Outer[1], face.Outer[2]) );
			else
				list.AddRange( Triangulator.Face( s.Vertices, face.Outer, face.Holes, face.Normal, 1e-14 ) );
		}

		return list;
	}

	/// <summary>
	/// Decimate a solid and carry over its tag. If the decimated mesh does not build into
	/// a solid, or builds into one with more faces, the source is returned.
	/// </summary>
	public static Solid Simplify( Solid s, double tolerance )
	{
		var tris = Triangles( s );

		Vec3[] v;
		List<(int, int, int)> t;

		// The negated comparison also sends NaN here. The mesh is then only triangulated and
		// rebuilt, with no decimation.
		if ( !(tolerance > 0) )
		{
			v = s.Vertices; t = tris;
		}
		else
		{
			(v, t) = Simplify( s.Vertices, tris, tolerance );
		}

		Solid? built = null;
		try
		{
			built = SolidFromMesh.Build( v, t, s.Tag, 1e-6, 1e-7 );
		}
		catch ( InvalidOperationException )
		{
			// not watertight - keep what was there before
		}

		// "Got worse instead" would be a strange result from a simplification step, so
		// the source model is handed back then.
		if ( built is null || built.Faces.Length == 0 || built.Faces.Length > s.Faces.Length ) return s;

		return built;
	}

	static void AddPlane( double[] q, int x, double a, double b, double c, double d )
	{
		var o = x * 10;
		q[o] += a * a; q[o + 1] += a * b; q[o + 2] += a * c; q[o + 3] += a * d;
		q[o + 4] += b * b; q[o + 5] += b * c; q[o + 6] += b * d;
		q[o + 7] += c * c; q[o + 8] += c * d;
		q[o + 9] += d * d;
	}

	/// <summary>
	/// Quadric error of <paramref name="p"/> against the planes of both endpoints, each
	/// endpoint's share clamped at zero.
	/// </summary>
	static double Error( double[] q, int a, int b, Vec3 p )
	{
		// This is pᵀQp with p = (x, y, z, 1): the sum of squared distances to the accumulated
		// planes.
		double E( int o ) => q[o] * p.X * p.X + 2 * q[o + 1] * p.X * p.Y + 2 * q[o + 2] * p.X * p.Z + 2 * q[o + 3] * p.X
						   + q[o + 4] * p.Y * p.Y + 2 * q[o + 5] * p.Y * p.Z + 2 * q[o + 6] * p.Y
						   + q[o + 7] * p.Z * p.Z + 2 * q[o + 8] * p.Z + q[o + 9];

		// Rounding can push a share slightly below zero. Clamping keeps the error non-negative.
		return Math.Max( 0, E( a * 10 ) ) + Math.Max( 0, E( b * 10 ) );
	}

	/// <summary>
	/// A fixed endpoint is the only candidate. Otherwise both endpoints and the edge
	/// midpoint, cheapest first.
	/// </summary>
	static List<(double, Vec3)> Candidates( double[] q, Vec3[] v, bool fixedA, bool fixedB, int a, int b )
	{
		if ( fixedA ) return new() { (Error( q, a, b, v[a] ), v[a]) };
		if ( fixedB ) return new() { (Error( q, a, b, v[b] ), v[b]) };

		// Where the cheapest position is not allowed, another candidate can still pass.
		var mid = (v[a] + v[b]) * 0.5;
		var c = new List<(double, Vec3)>
		{
			(Error( q, a, b, v[a] ), v[a]),
			(Error( q, a, b, v[b] ), v[b]),
			(Error( q, a, b, mid ), mid),
		};

		c.Sort( (x, y) => x.Item1.CompareTo( y.Item1 ) );
		return c;
	}

	/// <summary>
	/// Whether <paramref name="p"/> lies within <paramref name="tol"/> of every plane in
	/// <paramref name="ids"/>.
	/// </summary>
	static bool Within( List<Vec3> pn, List<double> pd, List<int> ids, Vec3 p, double tol )
	{
		foreach ( var b in ids )
			if ( Math.Abs( Vec3.Dot( pn[b], p ) + pd[b] ) > tol ) return false;

		return true;
	}

	/// <summary>Merge of two sorted lists, each value once.</summary>
	static List<int> Union( List<int> a, List<int> b )
	{
		var c = new List<int>( a.Count + b.Count );
		int i = 0, j = 0;
		while ( i < a.Count || j < b.Count )
		{
			// The smaller head is taken next. When both heads are equal, both advance and the
			// value is written once.
			var x = j >= b.Count || (i < a.Count && a[i] <= b[j]) ? a[i] : b[j];
			if ( i < a.Count && a[i] == x ) i++;
			if ( j < b.Count && b[j] == x ) j++;
			c.Add( x );
		}

		return c;
	}

	/// <summary>
	/// Two vertices collapse only when one or two live triangles use their edge, they
	/// share exactly that many other neighbours, and no remaining triangle around either
	/// of them flips or degenerates at the new position.
	/// </summary>
	static bool CanCollapse( int[] t, Vec3[] v, bool[] deadT, List<int>[] around, int a, int b, Vec3 at, List<int> shared, HashSet<int> seen )
	{
		seen.Clear(); shared.Clear();
		int n = 0;
		foreach ( var k in around[a] )
		{
			if ( deadT[k] ) continue;
			if ( t[3 * k] == b || t[3 * k + 1] == b || t[3 * k + 2] == b ) n++;
			for ( int j = 0; j < 3; j++ )
			{
				var x = t[3 * k + j]; if ( x != a ) seen.Add( x );
			}
		}

		// An edge with no live triangle, or with more than two, is refused.
		if ( n is < 1 or > 2 ) return false;

		foreach ( var k in around[b] )
		{
			if ( deadT[k] ) continue;
			for ( int j = 0; j < 3; j++ )
			{
				var x = t[3 * k + j];
				if ( x != b && x != a && seen.Contains( x ) && !shared.Contains( x ) ) shared.Add( x );
			}
		}

		// The ends must share exactly as many neighbours as there are triangles on the edge.
		// Collapsing past any extra shared neighbour would fold the surface or join two sheets.
		if ( shared.Count != n ) return false;

		return Keeps( t, v, deadT, around[a], a, b, at ) && Keeps( t, v, deadT, around[b], b, a, at );
	}

	/// <summary>
	/// How many of the live triangles in <paramref name="tris"/> also use
	/// <paramref name="other"/>.
	/// </summary>
	static int Triangles( int[] t, bool[] deadT, List<int> tris, int other )
	{
		int n = 0;
		foreach ( var k in tris )
		{
			if ( deadT[k] ) continue;
			if ( t[3 * k] == other || t[3 * k + 1] == other || t[3 * k + 2] == other ) n++;
		}

		return n;
	}

	/// <summary>
	/// Whether the triangles around x that do not use <paramref name="other"/> keep a
	/// usable area and roughly their orientation when x moves to <paramref name="at"/>.
	/// </summary>
	static bool Keeps( int[] t, Vec3[] v, bool[] deadT, List<int> tris, int x, int other, Vec3 at )
	{
		Vec3 P( int l ) => l == x ? at : v[l];

		foreach ( var k in tris )
		{
			if ( deadT[k] ) continue;

			var o = t[3 * k]; var p = t[3 * k + 1]; var q = t[3 * k + 2];
			// The triangles holding both ends vanish in the collapse, so they are not tested.
			if ( o == other || p == other || q == other ) continue; // that triangle is what is collapsing

			var before = Vec3.Cross( v[p] - v[o], v[q] - v[o] );
			var after = Vec3.Cross( P( p ) - P( o ), P( q ) - P( o ) );

			var l0 = before.Length;
			var l1 = after.Length;
			// After the move, a triangle is refused if it shrinks below 1e-12 of its old cross
			// length (measured against at least 1), or if its normal turns past about 78 degrees,
			// where cos ≈ 0.2.
			if ( l1 < 1e-12 * Math.Max( 1, l0 ) || Vec3.Dot( before, after ) < 0.2 * l0 * l1 ) return false;
		}

		return true;
	}

	/// <summary>Rounds to 1e-8 for the plane lookup key.</summary>
	internal static long pr( double x ) => (long)Math.Round( x * 1e8 );
}
