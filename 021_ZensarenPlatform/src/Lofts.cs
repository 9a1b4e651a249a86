using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>
/// zensaren is the source of truth for shapes. IfcTessellatedFaceSet carries no
/// orientation (schema doc: "the orientation of the face triangles shall not be
/// relied upon"), so an importer could not tell which side of a face is solid.
/// That information is precise and must travel, not be reconstructed.
/// </summary>
public static class Lofts
{
	/// <summary>
	/// A solid bounded by planar rings: each ring is a freeform profile at some height,
	/// with equal vertex counts and corresponding order.  The ends are triangulated,
	/// the sides quads split into two - every face of a Morph or a Plan ramp.
	/// </summary>
	public static Solid Rings(IReadOnlyList<IReadOnlyList<Vec3>> rings, string tag)
	{
		// Fewer than two rings, a ring under three vertices, or unequal counts yields null.
		if (rings.Count < 2 || rings[0].Count < 3 || rings.Any(r => r.Count != rings[0].Count)) return null!;
		// If the first ring's normal points away from the second, reverse all rings so winding
		// follows the stack.
		if (Vec3.Dot(VecMath.NewellNormal(rings[0]), Centroid(rings[1]) - Centroid(rings[0])) < 0)
			rings = rings.Select(r => (IReadOnlyList<Vec3>)r.Reverse().ToList()).ToList();
		var v = new List<Vec3>();
		var t = new List<(int, int, int)>();
		List<int[]> idx = rings.Select(r =>
		{
			int[] i = new int[r.Count];
			for (int k = 0; k < r.Count; k++) { i[k] = v.Count; v.Add(r[k]); }
			return i;
		}).ToList();
		for (int k = 0; k + 1 < idx.Count; k++)
			for (int j = 0; j < idx[k].Length; j++)
			{
				// The modulo joins the last vertex back to vertex 0, closing each side band.
				int a = idx[k][j], b = idx[k][(j+1)%idx[k].Length], c = idx[k+1][(j+1)%idx[k].Length], d = idx[k+1][j];
				t.Add((a, b, c)); t.Add((a, c, d));
			}
		Zensaren.Geometry.Vec3 capUp = Centroid(rings[1]) - Centroid(rings[0]);
		Zensaren.Geometry.Vec3 capDown = Centroid(rings[^1]) - Centroid(rings[^2]);
		void cap(int[] ring, Zensaren.Geometry.Vec3 normal)
		{
			foreach (var (a, b, c) in Triangulator.Face(ring.Select(i => v[i]).ToList(), Enumerable.Range(0, ring.Length).ToArray(), null, normal))
				t.Add((ring[a], ring[b], ring[c]));
		}
		// Bottom cap faces against the stack, top cap along its last step.
		cap(idx[0], -NormalOf(rings[0], capUp));
		cap(idx[^1], NormalOf(rings[^1], capDown));
		double vol = 0;
		// Negative signed volume means inward faces, so every triangle is flipped.
		foreach (var (a, b, c) in t) vol += Vec3.Dot(v[a], Vec3.Cross(v[b], v[c])) / 6;
		var tri = vol < 0 ? t.Select(x => (x.Item1, x.Item3, x.Item2)).ToList() : t;
		return SolidFromMesh.Build(v, tri, tag);
	}
	static Vec3 Centroid(IReadOnlyList<Vec3> r) => new(r.Average(p => p.X), r.Average(p => p.Y), r.Average(p => p.Z));
	static Vec3 NormalOf(IReadOnlyList<Vec3> ring, Vec3 dir)
	{
		var n = VecMath.NewellNormal(ring);
		return Vec3.Dot(n, dir) < 0 ? -n : n;
	}
}
