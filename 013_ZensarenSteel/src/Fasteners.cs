using Zensaren.Geometry;
using static System.Math;

namespace Zensaren.Steel;

/// <summary>Bolts and anchors as solids, each a stack of rings along its axis: a hexagon bolt with its head,
/// washer and nut, and an anchor with its nut and washer above the plate, running down straight or ending in a hook.</summary>
public static class Fasteners
{
	/// <summary>The points on each of a fastener's rings.</summary>
	public const int Sides = 12;

	private static readonly double Head = 0.65, Nut = 0.8, WasherT = 0.15, WasherD = 1.85, Protrude = 0.3, AcrossFlats = 1.5;

	/// <summary>A bolt's length: the grip plus a diameter and a quarter, rounded up to a step of 1/200.</summary>
	public static double Length(double d, double grip) => Ceiling((grip + d * 1.25) * 200 - 1e-9) / 200;

	/// <summary>
	/// For a hexagon, the radius grows towards the corners: 0.5 × size at a flat (30° offset) and
	/// 0.5 / cos 30° ≈ 0.577 × size at a corner, giving size across flats.
	/// </summary>
	private static double Radius(bool hex, double size, double deg) => !hex
		? size / 2
		: size / 2 / Cos(((deg % 60 + 60) % 60 - 30) * PI / 180);

	private static Vec3[] Ring(Vec3 c, Vec3 e1, Vec3 e2, bool hex, double size)
	{
		var r = new Vec3[Sides];

		// Twelve points put one on every hexagon corner and one mid-flat, so a hex ring keeps its
		// true outline.
		for(int i = 0; i < Sides; i++)
		{
			double deg = 360.0 * i / Sides;

			r[i] = c + e1 * (Radius(hex, size, deg) * Cos(deg * PI / 180)) + e2 * (Radius(hex, size, deg) * Sin(deg * PI / 180));
		}

		return r;
	}

	/// <summary>Two unit vectors across the direction given — one each way of the round section's cross-section.</summary>
	public static (Vec3 E1, Vec3 E2) Across(Vec3 dir)
	{
		var    a = dir.Normalized();
		// Crossing with Z fails for a near-vertical axis, so X is used once the axis is within
		// about 26° of vertical.
		Vec3   e = Abs(a.Z) < 0.9 ? Vec3.Cross(new Vec3(0, 0, 1), a).Normalized() : Vec3.Cross(new Vec3(1, 0, 0), a).Normalized();

		return (e, Vec3.Cross(a, e));
	}

	/// <summary>The solid the rings cross along — the ends capped.</summary>
	public static Solid? Stack(IReadOnlyList<Vec3[]> rings, string tag)
	{
		// One ring encloses no volume.
		if(rings.Count < 2)
			return null;

		int                n = rings[0].Length;
		var                verts = new List<Vec3>();
		var                tops = new List<int[]>();

		foreach(Vec3[] ring in rings)
			tops.Add(ring.Select(p => { verts.Add(p); return verts.Count - 1; }).ToArray());

		var faces = new List<FaceInput>
		{
			new(tops[0].Reverse().ToArray(), Tag: "start"),
			new(tops[^1], Tag: "end"),
		};

		for(int i = 0; i + 1 < rings.Count; i++)
			for(int j = 0; j < n; j++)
				faces.Add(new FaceInput(new[] { tops[i][j], tops[i][(j + 1) % n], tops[i + 1][(j + 1) % n], tops[i + 1][j] }, Tag: "side"));

		return SolidBuilder.Make(verts, faces, tag);
	}

	/// <summary>A hexagon bolt: head, shank, washer, nut — one solid, repeated for every bolt in a set.
	/// The head's face is given; the shaft runs in the direction given from there.</summary>
	public static Solid Bolt(Vec3 headFace, Vec3 dir, double d, double grip)
	{
		Vec3   u = dir.Normalized();
		var    (e1, e2) = Across(u);
		// With d = 20 and grip = 30, the nut sits 30 + 3 = 33 from the head face, its flats are 30
		// across and the washer is 37 across.
		double m = AcrossFlats * d, b = WasherD * d, washer = grip + WasherT * d;
		var    rings = new List<Vec3[]>
		{
			R(-Head * d, true, m),
			R(0, true, m),
			R(0, false, d),
			R(grip, false, d),
			R(grip, false, b),
			R(washer, false, b),
			R(washer, true, m),
			R(washer + Nut * d, true, m),
			R(washer + Nut * d, false, d),
			R(Max(Length(d, grip), washer + Nut * d + 0.002), false, d),
		};

		return Stack(rings, "bolt");

		Vec3[] R(double t, bool hex, double size) => Ring(headFace + u * t, e1, e2, hex, size);
	}

	/// <summary>An anchor of the diameter and the bottom given, its nut and washer above the plate's top, running
	/// straight down or ending in a hook turned the way given. Returns the solid and its length from its top.</summary>
	public static (Solid Solid, double Protrude) Anchor(Vec2 at, double plateTop, double bottom, double d, double hook, Vec2 hookDir)
	{
		Vec3               down = new(0, 0, -1);
		var                (e1, e2) = Across(down);
		double             headZ = plateTop + d * 1.25, mAcross = AcrossFlats * d, b = WasherD * d, m = mAcross, washer = plateTop + WasherT * d;
		var                rings = new List<Vec3[]> { P(headZ, false, d), P(washer + Nut * d, false, d), P(washer + Nut * d, true, m), P(washer, true, m), P(washer, false, b), P(plateTop, false, b), P(plateTop, false, d) };
		double             protrude = headZ - bottom;

		if(hook > 0 && hookDir.Length > 1e-9)
		{
			var h    = new Vec3(hookDir.X, hookDir.Y, 0).Normalized();
			var corner = new Vec3(at.X, at.Y, bottom + d / 2);
			var bis  = (down + h).Normalized();
			// The foot ring is projected onto the plane bisecting the bend, so the straight part
			// and the hook meet in a mitred elbow.
			var foot = P(corner.Z, false, d).Select(p => p + down * (-Vec3.Dot(bis, p - corner) / Vec3.Dot(bis, down))).ToArray();
			var tip  = corner + h * hook;

			rings.Add(foot);
			// Each point is pushed along the hook to the plane through the tip, so the hook ends
			// square.
			rings.Add(foot.Select(p => p + h * Vec3.Dot(h, tip - p)).ToArray());
			// With a hook, the length is measured to the bend's centre plus the hook, not to the
			// bottom.
			protrude = headZ - corner.Z + hook;
		}
		else
			rings.Add(P(bottom, false, d));

		return (Stack(rings, "anchor"), protrude);

		Vec3[] P(double z, bool hex, double size) => Ring(new Vec3(at.X, at.Y, z), e1, e2, hex, size);
	}
}
