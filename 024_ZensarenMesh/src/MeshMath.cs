using System.Globalization;
using Zensaren.Geometry;

namespace Zensaren.Mesh;

/// <summary>Shared plumbing under the exporters: invariant numbers, welded
/// vertices and the Y-up transform.</summary>
internal static class MeshMath {
	public const int WeldDigits = 5;
	public const int PlaneDigits = 4;

	/// <summary>
	/// Adding 0 to a negative zero is avoided by the ternary: -0 compares equal to 0 and becomes
	/// +0, so "R" never prints "-0".
	/// </summary>
	public static string F(float v) => (v == 0 ? 0 : v).ToString("R", CultureInfo.InvariantCulture);
	public static string F(double v) => (v == 0 ? 0 : v).ToString("R", CultureInfo.InvariantCulture);

	/// <summary>
	/// Rounding can yield -0 for tiny negatives; folding it to +0 keeps weld keys equal, since -0.0
	/// and 0.0 hash differently.
	/// </summary>
	public static double Round(double v, int digits) { double r = Math.Round(v, digits); return r == 0 ? 0 : r; }

	public static (float[] Min, float[] Max) Bounds(float[] xyz) {
		var min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
		var max = new[] { float.MinValue, float.MinValue, float.MinValue };
		// A trailing partial triple is ignored. With an empty array Min stays float.MaxValue and
		// Max float.MinValue.
		for (int i = 0; i + 2 < xyz.Length; i += 3) for (int a = 0; a < 3; a++) {
			min[a] = Math.Min(min[a], xyz[i + a]);
			max[a] = Math.Max(max[a], xyz[i + a]);
		}
		return (min, max);
	}

	/// <summary>Zensaren's Z-up to the Y-up every viewer expects. A proper rotation:
	/// left-handed mirrored the geometry (negative surface areas).</summary>
	public static (double X, double Y, double Z) ToYUp(double x, double y, double z) => (x, z, y == 0 ? 0 : -y);
	/// <summary>
	/// Exact inverse of ToYUp: (1,2,3) goes to (1,3,-2) and back to (1,2,3).
	/// </summary>
	public static Vec3 FromYUp(double x, double y, double z) => new(x, z == 0 ? 0 : -z, y);

	/// <summary>Hands out indices into one welded vertex stream: points that agree
	/// to 5 digits share one index.</summary>
	public sealed class Welder(List<Vec3> vertices) {
		private readonly Dictionary<(double X, double Y, double Z), int> _index = [];
		public int Add(Vec3 p) {
			// Points within rounding of each other share a key, e.g. 1.000004 and 0.999996 both
			// round to 1.00000; the first point's exact coordinates are kept.
			var key = (Round(p.X, WeldDigits), Round(p.Y, WeldDigits), Round(p.Z, WeldDigits));
			if (!_index.TryGetValue(key, out int i)) { i = vertices.Count; vertices.Add(p); _index[key] = i; }
			return i;
		}
	}
}
