using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// A flat shell of three or four corners with membrane, plate bending,
/// transverse shear and drilling stiffness.
/// </summary>
public sealed partial class ShellElement
{
	public const double ShearFactor = 5.0 / 6.0;

	public Vec3 Centre;
	public Vec3 Ex;
	public Vec3 Ey;
	public Vec3 Ez;
	public double Area;
	public double Warp;

	public required string Id { get; init; }

	/// <summary>The three or four corners, as node indices, in order around the face.</summary>
	public required int[] Nodes { get; init; }

	/// <summary>Young's modulus.</summary>
	public double E { get; init; }

	/// <summary>Poisson's ratio.</summary>
	public double Nu { get; init; }
	public double Thickness { get; init; }
	public Vec3? Axis { get; init; }

	/// <summary>
	/// The factor on the drilling stiffness, the rotation about the normal, as a
	/// multiple of the shear modulus times the thickness.
	/// </summary>
	public double Drilling { get; init; } = 1.0;

	public string? Group { get; init; }

	public string? SourceId { get; init; }
	public string? Name { get; init; }
	public string? Material { get; init; }

	/// <summary>This element at a Young's modulus a constant times as large.</summary>
	public ShellElement Scaled(double k) => new()
	{
		Id = Id, Nodes = Nodes, E = E * k, Nu = Nu,
		Thickness = Thickness, Axis = Axis, Drilling = Drilling,
		Group = Group, SourceId = SourceId, Name = Name,
		Material = Material,
	};

	/// <summary>The shear modulus implied by Young's modulus and Poisson's ratio.</summary>
	public double G => E / (2.0 * (1.0 + Nu));
	public int Count => Nodes.Length;
	public int Size => 6 * Nodes.Length;

	/// <summary>
	/// Sets up the element's frame and local stiffness for the given node
	/// positions; nothing is rebuilt if the corners have not moved.
	/// </summary>
	public void Prepare(IReadOnlyList<Vec3> nodes)
	{
		int count = Count;
		if (count is not (3 or 4))
			throw new InvalidOperationException($"Shell {Id}: {count} nodes; 3 or 4 are taken.");
		var p = Nodes.Select(i => nodes[i]).ToArray();
		lock (_prepare)
		{
			// Reuses the last build only when every corner matches the positions it was built
			// from; clearing _at first means a throw from Build leaves no stale match.
			if (_at != null && _at.Length == count
				&& Enumerable.Range(0, count).All(i => FrameElement.Same(_at[i], p[i])))
				return;
			_at = null;
			Build(p);
			_at = p;
		}
	}

	/// <summary>
	/// The centre, the frame (the normal by Newell's method, the first axis from
	/// <see cref="Axis"/> or a default), the corners in the plane, the warp, the
	/// area and the local stiffness.
	/// </summary>
	void Build(Vec3[] p)
	{
		int n = Count;
		Centre = p.Aggregate(Vec3.Zero, (a, b) => a + b) * (1.0 / n);
		var normal = VecMath.NewellNormal(p);
		Ez = normal.Normalized();
		// With no axis given, a steep face takes its first axis from Z crossed with the normal,
		// and a face near horizontal takes global X.
		var axis = Axis ?? (Math.Abs(Ez.Z) < 0.7 ? Vec3.Cross(Vec3.UnitZ, Ez) : new Vec3(1, 0, 0));
		var x = axis - Ez * Vec3.Dot(axis, Ez);
		// The axis was near parallel to the normal, so a global axis projected into the plane is
		// used instead.
		if (x.Length < 1e-6)
			x = Math.Abs(Ez.X) < 0.9 ? new Vec3(1, 0, 0) - Ez * Ez.X : new Vec3(0, 1, 0) - Ez * Ez.Y;
		Ex = x.Normalized();
		Ey = Vec3.Cross(Ez, Ex);
		_x = p.Select(q => Vec3.Dot(q - Centre, Ex)).ToArray();
		_y = p.Select(q => Vec3.Dot(q - Centre, Ey)).ToArray();
		Warp = p.Max(q => Math.Abs(Vec3.Dot(q - Centre, Ez)));
		Area = 0;
		for (int i = 0; i < n; i++)
			Area += _x[i] * _y[(i + 1) % n] - _x[(i + 1) % n] * _y[i];
		Area /= 2;
		// Written as not-greater so a NaN area from degenerate corners also throws; corners must
		// run anticlockwise about the computed normal, which Newell's method gives for any order.
		if (!(Area > 0))
			throw new InvalidOperationException("Shell " + Id + " has no area.");
		_k = LocalStiffness();
		// The cached global stiffness belongs to the old frame and is dropped.
		_global = null;
	}

	/// <summary>The coordinates of a corner in the plane, relative to the centre.</summary>
	public (double X, double Y) Local(int i) => (_x[i], _y[i]);

	/// <summary>
	/// The shape functions of the corners and their first derivatives with
	/// respect to the two natural coordinates: bilinear on a quadrilateral,
	/// linear area coordinates on a triangle.
	/// </summary>
	void Shape(double a, double b, Span<double> n, Span<double> na, Span<double> nb)
	{
		if (Count == 4)
			for (int i = 0; i < 4; i++)
			{
				n[i] = 0.25 * (1 + Xi[i] * a) * (1 + Eta[i] * b);
				na[i] = 0.25 * Xi[i] * (1 + Eta[i] * b);
				nb[i] = 0.25 * Eta[i] * (1 + Xi[i] * a);
			}
		else
		{
			n[0] = 1 - a - b; n[1] = a; n[2] = b;
			na[0] = -1; na[1] = 1; na[2] = 0;
			nb[0] = -1; nb[1] = 0; nb[2] = 1;
		}
	}

	/// <summary>
	/// The derivatives, with respect to the two natural coordinates, of the
	/// mid-side bubble of each edge: on a quadrilateral of ½(1 − a²)(1 − b) and
	/// its turns, on a triangle of four times the product of the edge's two
	/// shapes.
	/// </summary>
	void Bubbles(double a, double b,
		ReadOnlySpan<double> n, ReadOnlySpan<double> na, ReadOnlySpan<double> nb,
		Span<double> ma, Span<double> mb)
	{
		if (Count == 4)
		{
			ma[0] = -a * (1 - b); mb[0] = -0.5 * (1 - a * a);
			ma[1] = 0.5 * (1 - b * b); mb[1] = -(1 + a) * b;
			ma[2] = -a * (1 + b); mb[2] = 0.5 * (1 - a * a);
			ma[3] = -0.5 * (1 - b * b); mb[3] = -(1 - a) * b;
		}
		else
		{
			for (int i = 0; i < 3; i++)
			{
				int j = (i + 1) % 3;
				ma[i] = 4 * (na[i] * n[j] + n[i] * na[j]);
				mb[i] = 4 * (nb[i] * n[j] + n[i] * nb[j]);
			}
		}
	}

	/// <summary>The Jacobian of the map from the natural square to the plane.</summary>
	(double A, double B, double C, double D, double Det, double I, double J, double K, double L)
		Jacobian(ReadOnlySpan<double> na, ReadOnlySpan<double> nb)
	{
		double a = 0, b = 0, c = 0, d = 0;
		for (int i = 0; i < Count; i++)
		{
			a += na[i] * _x[i]; b += na[i] * _y[i];
			c += nb[i] * _x[i]; d += nb[i] * _y[i];
		}
		double det = a * d - b * c;
		return (a, b, c, d, det, d / det, -b / det, -c / det, a / det);
	}

	/// <summary>
	/// The covariant transverse shear strain along one natural direction at a
	/// point, as a row over each corner's deflection and two in-plane rotations.
	/// </summary>
	void Covariant(double a, double b, bool alongA, Span<double> row)
	{
		Span<double> n = stackalloc double[4];
		Span<double> na = stackalloc double[4];
		Span<double> nb = stackalloc double[4];
		Shape(a, b, n, na, nb);
		var j = Jacobian(na, nb);
		double gab, gbb;
		if (alongA)
		{
			gab = j.B; gbb = j.A;
		}
		else
		{
			gab = j.D; gbb = j.C;
		}
		row.Clear();
		for (int i = 0; i < Count; i++)
		{
			row[3 * i] = alongA ? na[i] : nb[i];
			// The rotation terms take the Jacobian column along the chosen direction, so γ along a
			// is ∂w/∂a plus the tangent's components times the rotations.
			row[3 * i + 1] = -gab * n[i];
			row[3 * i + 2] = gbb * n[i];
		}
	}

	/// <summary>The integration rule for the element's shape.</summary>
	(double A, double B, double W)[] Points => Count != 4 ? TriPoints : QuadPoints;

	/// <summary>
	/// The stiffness in the element's own axes, six degrees of freedom per
	/// corner: membrane and drilling on the two in-plane translations and the
	/// normal rotation, plate bending and transverse shear on the deflection and
	/// the two in-plane rotations.
	/// </summary>
	double[] LocalStiffness()
	{
		int n = Count;
		int p = 3 * n;
		int size = 6 * n;
		var k = new double[size * size];
		double t = Thickness;
		// Plane stress material matrix; Nu must stay below one, and at 0.3 cb is about 1.0989 E.
		double cb = E / (1.0 - Nu * Nu);
		var d = new double[,]
		{
			{ cb, cb * Nu, 0 }, { cb * Nu, cb, 0 }, { 0, 0, cb * (1 - Nu) / 2 }
		};
		// Bending rigidity per unit modulus; multiplied by d inside the loop, giving E
		// t³/12(1−ν²).
		double db = t * t * t / 12;
		// With ShearFactor 5/6, ν 0.3 and t 2, ds is 5/6 × E/2.6 × 2, about 0.641 E.
		double ds = ShearFactor * G * t;
		double dd = Drilling * G * t;
		var bm = new double[3, p];
		var bb = new double[3, p];
		var tt = new double[p];
		var v = new double[2, p];
		var km = new double[p, p];
		var kb = new double[p, p];
		foreach (var (a, b, w) in Points)
		{
			Rows(a, b, bm, tt, bb, v, out double det);
			// Triangle weights of 1/6 sum to the reference area ½, and quadrilateral weights of 1
			// sum to 4, so c integrates over the true area.
			double c = w * det;
			for (int i = 0; i < p; i++)
				for (int j = 0; j < p; j++)
				{
					double membrane = 0, bending = 0;
					for (int r = 0; r < 3; r++)
						for (int s = 0; s < 3; s++)
						{
							membrane += bm[r, i] * d[r, s] * bm[s, j];
							bending += bb[r, i] * d[r, s] * bb[s, j];
						}
					// Membrane stiffness is scaled by t; the drilling term is a penalty on the
					// rows in tt with weight Drilling G t.
					km[i, j] += c * (t * membrane + dd * tt[i] * tt[j]);
					kb[i, j] += c * (db * bending + ds * (v[0, i] * v[0, j] + v[1, i] * v[1, j]));
				}
		}
		// Local membrane rows (u, v, drilling) go to slots 0, 1, 5 of each corner's six; bending
		// rows (w, θx, θy) go to slots 2, 3, 4.
		int[] u = [0, 1, 5], w2 = [2, 3, 4];
		for (int i = 0; i < p; i++)
			for (int j = 0; j < p; j++)
			{
				int ri = 6 * (i / 3) + u[i % 3], rj = 6 * (j / 3) + u[j % 3];
				int wi = 6 * (i / 3) + w2[i % 3], wj = 6 * (j / 3) + w2[j % 3];
				k[ri * size + rj] += km[i, j];
				k[wi * size + wj] += kb[i, j];
			}
		return k;
	}

	/// <summary>The global stiffness, built once per preparation and reused.</summary>
	internal double[] Global()
	{
		// Built lazily under the same lock as Prepare, so a rebuild and a read do not interleave.
		lock (_prepare) return _global ??= GlobalStiffness();
	}

	/// <summary>
	/// The stiffness in the global axes: the local stiffness turned, three
	/// degrees of freedom at a time, by the element's frame.
	/// </summary>
	public double[] GlobalStiffness()
	{
		int n = Size;
		var basis = new[] { Ex.X, Ex.Y, Ex.Z, Ey.X, Ey.Y, Ey.Z, Ez.X, Ez.Y, Ez.Z };
		var ke = _k;
		var t = new double[n * n];
		// First pass forms K times the block-diagonal frame rotation, three columns at a time.
		for (int r = 0; r < n; r++)
			for (int c = 0; c < n; c += 3)
				for (int j = 0; j < 3; j++)
					t[r * n + c + j] = (from i in Enumerable.Range(0, 3) select ke[r * n + c + i] * basis[i * 3 + j]).Sum();
		var k = new double[n * n];
		// Second pass applies the transposed rotation from the left, completing Rᵀ K R.
		for (int c = 0; c < n; c += 3)
			for (int j = 0; j < 3; j++)
				for (int r = 0; r < n; r++)
					k[(c + j) * n + r] = (from i in Enumerable.Range(0, 3) select basis[i * 3 + j] * t[(c + i) * n + r]).Sum();
		return k;
	}

	/// <summary>A vector in the global degrees of freedom turned into the element's axes, three components at a time.</summary>
	public double[] ToLocal(ReadOnlySpan<double> global)
	{
		// global must hold at least Size values; both translations and rotations turn by the same
		// frame.
		var r = new double[Size];
		for (int i = 0; i < Size; i += 3)
		{
			var v = new Vec3(global[i], global[i + 1], global[i + 2]);
			r[i] = Vec3.Dot(v, Ex); r[i + 1] = Vec3.Dot(v, Ey); r[i + 2] = Vec3.Dot(v, Ez);
		}
		return r;
	}

	/// <summary>
	/// The share of the element's area that falls to each corner: the shape
	/// functions integrated over the plane.
	/// </summary>
	public double[] Shares()
	{
		var r = new double[Count];
		Span<double> n = stackalloc double[4];
		Span<double> na = stackalloc double[4];
		Span<double> nb = stackalloc double[4];
		foreach (var (a, b, w) in Points)
		{
			Shape(a, b, n, na, nb);
			double det = Jacobian(na, nb).Det;
			// The shares sum to the area: for a square of side 2 each corner gets 1.
			for (int k = 0; k < Count; k++)
				r[k] += n[k] * w * det;
		}
		return r;
	}

	/// <summary>A uniform load per unit area divided among the corners' translations.</summary>
	public double[] Equivalent(Vec3 q)
	{
		// Only translations are loaded; rotation slots stay zero.
		var f = new double[Size];
		var share = Shares();
		for (int k = 0; k < Count; k++)
		(f[6 * k], f[6 * k + 1], f[6 * k + 2]) = (
			q.X * share[k], q.Y * share[k], q.Z * share[k]);
		return f;
	}

	/// <summary>
	/// The stress resultants at the centre and at the corners. A triangle is
	/// evaluated there directly; a quadrilateral at its four integration points,
	/// extrapolated to the corners by the shape functions and averaged for the
	/// centre.
	/// </summary>
	public (ShellForces Centre, ShellForces[] Corners)
		Resultants(ReadOnlySpan<double> uLocal)
	{
		// Triangle corners in natural coordinates are (0,0), (1,0) and (0,1), matching Shape.
		if (Count == 3)
			return (At(1.0 / 3, 1.0 / 3, uLocal),
				new[] { At(0, 0, uLocal), At(1, 0, uLocal), At(0, 1, uLocal) });
		var at = new ShellForces[4];
		for (int i = 0; i < 4; i++)
			at[i] = At(QuadPoints[i].A, QuadPoints[i].B, uLocal);

		var corners = new ShellForces[4];
		double s = Math.Sqrt(3);
		for (int i = 0; i < 4; i++)
		{
			// Gauss points sit at ±1/√3, so a corner at ±1 is at ±√3 in coordinates scaled to the
			// points; the bilinear functions then extrapolate.
			double a = Xi[i] * s, b = Eta[i] * s;
			var acc = default(ShellForces);
			for (int j = 0; j < 4; j++)
				acc += at[j] * (0.25 * (1 + Xi[j] * a) * (1 + Eta[j] * b));
			corners[i] = acc;
		}
		// The mean of the four Gauss values equals the bilinear fit at the centre.
		var centre = (at[0] + at[1] + at[2] + at[3]) * 0.25;
		return (centre, corners);
	}

	double[] _x = [];
	double[] _y = [];
	double[] _k = [];
	double[]? _global;
	Vec3[]? _at;

	readonly object _prepare = new();

	/// <summary>
	/// Two-point Gauss abscissa, about 0.577.
	/// </summary>
	static readonly double G2 = 1.0 / Math.Sqrt(3);

	static readonly (double A, double B, double W)[] QuadPoints =
	[
		(-G2, -G2, 1), (G2, -G2, 1), (G2, G2, 1), (-G2, G2, 1),
	];

	static readonly (double A, double B, double W)[] TriPoints =
	[
		(1.0 / 6, 1.0 / 6, 1.0 / 6), (2.0 / 3, 1.0 / 6, 1.0 / 6), (1.0 / 6, 2.0 / 3, 1.0 / 6),
	];

	/// <summary>
	/// Natural corner signs run anticlockwise from (−1, −1), matching the corner order in Nodes.
	/// </summary>
	static readonly double[] Xi = [-1, 1, 1, -1];
	static readonly double[] Eta = [-1, -1, 1, 1];
}
