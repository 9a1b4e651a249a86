using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

public sealed partial class ShellElement
{
	/// <summary>The corners' positions the element was last prepared at; empty before.</summary>
	public IReadOnlyList<Vec3> Corners => _at ?? [];

	/// <summary>
	/// The strain rows at a point of the natural plane, over the membrane degrees of freedom
	/// (u, v, θz of each corner) and the bending ones (w, θx, θy): the membrane strains with the
	/// edge bubbles the drilling rotations drive (Allman), the drilling penalty row
	/// θz − ½(∂v/∂x − ∂u/∂y), the curvatures, and the transverse shears tied at the edges
	/// (MITC4, MITC3); <paramref name="det"/> is the Jacobian's determinant there.
	/// </summary>
	void Rows(double a, double b, double[,] bm, double[] tt, double[,] bb, double[,] v, out double det)
	{
		int count = Count;
		Span<double> n = stackalloc double[4];
		Span<double> na = stackalloc double[4];
		Span<double> nb = stackalloc double[4];
		Span<double> ma = stackalloc double[4];
		Span<double> mb = stackalloc double[4];
		Shape(a, b, n, na, nb);
		Bubbles(a, b, n, na, nb, ma, mb);
		var j = Jacobian(na, nb);
		det = j.Det;
		Array.Clear(bm);
		Array.Clear(tt);
		Array.Clear(bb);
		Array.Clear(v);
		for (int i = 0; i < count; i++)
		{
			double nx = j.I * na[i] + j.J * nb[i], ny = j.K * na[i] + j.L * nb[i];
			bm[0, 3 * i] = nx; bm[2, 3 * i] = ny;
			bm[1, 3 * i + 1] = ny; bm[2, 3 * i + 1] = nx;
			tt[3 * i] = 0.5 * ny; tt[3 * i + 1] = -0.5 * nx; tt[3 * i + 2] = n[i];
			bb[0, 3 * i + 2] = nx;
			bb[1, 3 * i + 1] = -ny;
			bb[2, 3 * i + 1] = -nx; bb[2, 3 * i + 2] = ny;
		}
		// Edge k runs from corner k to k + 1; its bubble moves it along its outward normal by
		// l/8 of the difference of its ends' drilling rotations.
		for (int k = 0; k < count; k++)
		{
			int e = (k + 1) % count;
			double du = (_y[e] - _y[k]) / 8, dv = -(_x[e] - _x[k]) / 8;
			double mx = j.I * ma[k] + j.J * mb[k], my = j.K * ma[k] + j.L * mb[k];
			foreach (var (c, s) in new[] { (k, -1.0), (e, 1.0) })
			{
				bm[0, 3 * c + 2] += s * du * mx;
				bm[1, 3 * c + 2] += s * dv * my;
				bm[2, 3 * c + 2] += s * (du * my + dv * mx);
				tt[3 * c + 2] -= 0.5 * s * (dv * mx - du * my);
			}
		}
		// The covariant shears at their tying points, then turned into x and y.
		int p = 3 * count;
		var ga = new double[p];
		var gb = new double[p];
		Span<double> r1 = stackalloc double[p];
		Span<double> r2 = stackalloc double[p];
		if (count == 4)
		{
			Covariant(0, -1, true, r1); Covariant(0, 1, true, r2);
			for (int q = 0; q < p; q++) ga[q] = 0.5 * (1 - b) * r1[q] + 0.5 * (1 + b) * r2[q];
			Covariant(-1, 0, false, r1); Covariant(1, 0, false, r2);
			for (int q = 0; q < p; q++) gb[q] = 0.5 * (1 - a) * r1[q] + 0.5 * (1 + a) * r2[q];
		}
		else
		{
			Span<double> r3 = stackalloc double[p];
			Span<double> r4 = stackalloc double[p];
			Covariant(0.5, 0, true, r1); Covariant(0, 0.5, false, r2);
			Covariant(0.5, 0.5, true, r3); Covariant(0.5, 0.5, false, r4);
			for (int q = 0; q < p; q++)
			{
				double c = (r3[q] - r1[q]) - (r4[q] - r2[q]);
				ga[q] = r1[q] + c * b;
				gb[q] = r2[q] - c * a;
			}
		}
		for (int q = 0; q < p; q++)
		{
			v[0, q] = j.I * ga[q] + j.J * gb[q];
			v[1, q] = j.K * ga[q] + j.L * gb[q];
		}
	}

	/// <summary>The stress resultants at a point of the natural plane, from the local
	/// displacements (six a corner: u, v, w, θx, θy, θz).</summary>
	ShellForces At(double a, double b, ReadOnlySpan<double> uLocal)
	{
		int count = Count, p = 3 * count;
		var bm = new double[3, p];
		var tt = new double[p];
		var bb = new double[3, p];
		var v = new double[2, p];
		Rows(a, b, bm, tt, bb, v, out _);
		Span<double> dm = stackalloc double[p];
		Span<double> db = stackalloc double[p];
		for (int i = 0; i < count; i++)
		{
			(dm[3 * i], dm[3 * i + 1], dm[3 * i + 2]) = (uLocal[6 * i], uLocal[6 * i + 1], uLocal[6 * i + 5]);
			(db[3 * i], db[3 * i + 1], db[3 * i + 2]) = (uLocal[6 * i + 2], uLocal[6 * i + 3], uLocal[6 * i + 4]);
		}
		Span<double> e = stackalloc double[3];
		Span<double> k = stackalloc double[3];
		double gx = 0, gy = 0;
		for (int q = 0; q < p; q++)
		{
			for (int r = 0; r < 3; r++) { e[r] += bm[r, q] * dm[q]; k[r] += bb[r, q] * db[q]; }
			gx += v[0, q] * db[q]; gy += v[1, q] * db[q];
		}
		double cb = E / (1.0 - Nu * Nu), t = Thickness, plate = t * t * t / 12, shear = ShearFactor * G * t;
		return new ShellForces(
			t * cb * (e[0] + Nu * e[1]), t * cb * (Nu * e[0] + e[1]), t * cb * (1 - Nu) / 2 * e[2],
			plate * cb * (k[0] + Nu * k[1]), plate * cb * (Nu * k[0] + k[1]), plate * cb * (1 - Nu) / 2 * k[2],
			shear * gx, shear * gy);
	}
}
