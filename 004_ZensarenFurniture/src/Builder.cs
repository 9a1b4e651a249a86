/*
 * Builds furniture in a local frame (x across, y deep, z up) and places it in the world by
 * mirroring x when asked, rotating about a plan origin and lifting by a base height. The solid
 * methods drop degenerate input, log an unmirrored local extent in Front, map points through Mx
 * and W, and extrude or assemble a solid that Add files under its role. The plan methods send 2D
 * points through Q into PlanItems. Snaps, Warnings, Units, Boards and Carcasses are never written
 * by the methods here.
 */
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Furniture;
public sealed class Builder
{
	Vec2 origin;
	double baseZ;
	bool mirror;
	/// <summary>
	/// Cosine and sine of the rotation, fixed in the constructor and shared by W and Q.
	/// </summary>
	readonly double c, s;
	public readonly Dictionary<string, List<Solid>> Solids = new();      // role → solids
	public readonly List<PlanItem> Plan = new();
	public readonly List<Vec2> Snaps = new();
	/// <summary>
	/// Holds local, unmirrored x span, z span and front y, so the front elevation does not depend
	/// on the mirror flag.
	/// </summary>
	public readonly List<(string Role, double From, double To, double Bottom, double Top, double y0)> Front = new();
	public readonly List<string> Warnings = new();
	public readonly List<KitchenUnitRow> Units = new();
	public readonly List<BoardRow> Boards = new();
	public readonly List<(int Index, double X0, double X1)> Carcasses = new();
	/// <summary>
	/// Mesh triangles kept in local, unmirrored coordinates, alongside Front.
	/// </summary>
	public readonly List<(string Role, Vec3 P0, Vec3 P1, Vec3 P2)> Elevation = new(); // local
	public Builder(Vec2 at, double z, double rotationDeg, bool mirror)
	{
		{ origin=at; baseZ=z; this.mirror=mirror; c = Math.Cos(rotationDeg * Math.PI / 180); s = Math.Sin(rotationDeg * Math.PI / 180); }
	}
	public bool Mirrored => mirror;
	double Mx(double x) => mirror ? -x : x;
	/// <summary>
	/// W rotates and lifts but never mirrors, so callers apply Mx first; with 90° (c=0, s=1), local
	/// (1,0,0) lands one unit along world +Y from origin at baseZ.
	/// </summary>
	Vec3 W(double x, double y, double zz)
	{
		{ var b = origin; return new Vec3(b.X + c * x - s * y, b.Y + s * x + c * y, baseZ + zz); }
	}
	/// <summary>
	/// Applies mirroring before the rotation, so plan items line up with the solids placed through
	/// W.
	/// </summary>
	public Vec2 Q(double x, double y)
	{
		x = Mx(x);
		{ var b = origin; return new Vec2(b.X + c * x - s * y, b.Y + s * x + c * y); }
	}
	void Add(string role, Solid? solid)
	{
		// A null result from extrusion is dropped and its role gets no entry.
		if (solid == null) return;
		if (!Solids.TryGetValue(role, out var list)) Solids[role] = list = new();
		list.Add(solid);
	}
	static List<(double, double)> Rect(double x0, double x1, double y0, double y1, double r, int steps = 3)
	{
		// Clamps the radius to just under half the shorter side so opposite arcs cannot meet; for
		// 0.6 by 0.4 with r=0.5 it becomes 0.2-1e-4.
		r = Math.Max(0, Math.Min(r, Math.Min(x1 - x0, y1 - y0) / 2 - 1e-4));
		// With no usable radius, returns the four corners counterclockwise from (x0,y0).
		if (r < 1e-4) return new() { (x0, y0), (x1, y0), (x1, y1), (x0, y1) };
		var pts = new List<(double, double)>();
		// Arc centres with start angles, running counterclockwise from the lower-right corner;
		// each arc adds steps+1 points, 16 in all by default.
		var corners = new[] { (x1 - r, y0 + r, -90.0), (x1 - r, y1 - r, 0.0), (x0 + r, y1 - r, 90.0), (x0 + r, y0 + r, 180.0) };
		foreach (var (cx, cy, a0) in corners) for (int i = 0; i <= steps; i++) { double a = (a0 + 90.0 * i / steps) * Math.PI / 180; pts.Add((cx + r * Math.Cos(a), cy + r * Math.Sin(a))); }
		return pts;
	}
	public void Block(string role, double x0, double x1, double y0, double y1, double z0, double z1, double r = 0)
	{
		// A zero or inverted extent yields nothing, not even a Front entry.
		if (x1 - x0 < 1e-4 || y1 - y0 < 1e-4 || z1 - z0 < 1e-4) return;
		Front.Add((role, x0, x1, z0, z1, y0));
		// Negating and swapping the bounds mirrors the box while keeping x0<x1, so Rect still
		// builds a counterclockwise loop.
		if (mirror) { (x0, x1) = (-x1, -x0); }
		var loop = Rect(x0, x1, y0, y1, r).Select(p => W(p.Item1, p.Item2, z0)).ToList();
		Add(role, Prism.Extrude(loop, null, new Vec3(0, 0, z1 - z0), "furniture"));
	}
	public void Cylinder(string role, double cx, double cy, double r, double z0, double z1, int sides = 12)
	{
		if (r < 1e-4 || z1 - z0 < 1e-4) return;
		// The elevation span is the bounding square of the circle, its front at cy-r.
		Front.Add((role, cx - r, cx + r, z0, z1, cy - r));
		cx = Mx(cx);
		var loop = Enumerable.Range(0, sides).Select(i => { double a = 2 * Math.PI * i / sides; return W(cx + r * Math.Cos(a), cy + r * Math.Sin(a), z0); }).ToList();
		Add(role, Prism.Extrude(loop, null, new Vec3(0, 0, z1 - z0), "furniture"));
	}
	public void PlanPrism(string role, IReadOnlyList<(double x, double y)> plan, double z0, double z1)
	{
		if (plan.Count < 3 || z1 - z0 < 1e-4) return;
		Front.Add((role, plan.Min(p => p.x), plan.Max(p => p.x), z0, z1, plan.Min(p => p.y)));
		var loop = plan.Select(p => W(Mx(p.x), p.y, z0)).ToList();
		Add(role, Prism.Extrude(loop, null, new Vec3(0, 0, z1 - z0), "furniture"));
	}
	public void PlanPrism(string role, IReadOnlyList<(double x, double y)> plan, IReadOnlyList<IReadOnlyList<(double x, double y)>> holes, double z0, double z1)
	{
		if (plan.Count < 3 || z1 - z0 < 1e-4) return;
		Front.Add((role, plan.Min(p => p.x), plan.Max(p => p.x), z0, z1, plan.Min(p => p.y)));
		var loop = plan.Select(p => W(Mx(p.x), p.y, z0)).ToList();
		// Holes with fewer than three points are left out.
		var hs = holes.Where(h => h.Count >= 3).Select(h => (IReadOnlyList<Vec3>)h.Select(p => W(Mx(p.x), p.y, z0)).ToList()).ToList();
		Add(role, Prism.Extrude(loop, hs, new Vec3(0, 0, z1 - z0), "furniture"));
	}
	public void Slab(string role, double x0, double x1, double y0, double y1, double z0, double z1, (double a0, double a1, double b0, double b1) hole)
	{
		if (x1 - x0 < 1e-4 || y1 - y0 < 1e-4 || z1 - z0 < 1e-4) return;
		Front.Add((role, x0, x1, z0, z1, y0));
		var loop = Box(x0, x1, y0, y1).Select(p => W(Mx(p.Item1), p.Item2, z0)).ToList();
		// The single hole uses the same local coordinates as the outer box.
		var hole2 = Box(hole.a0, hole.a1, hole.b0, hole.b1).Select(p => W(Mx(p.Item1), p.Item2, z0)).ToList();
		Add(role, Prism.Extrude(loop, new[] { (IReadOnlyList<Vec3>)hole2 }, new Vec3(0, 0, z1 - z0), "furniture"));
	}
	public void SweepX(string role, double x0, double x1, IReadOnlyList<(double y, double z)> section)
	{
		if (x1 - x0 < 1e-4 || section.Count < 3) return;
		Front.Add((role, x0, x1, section.Min(p => p.z), section.Max(p => p.z), section.Min(p => p.y)));
		double xx = Mx(x0);
		var loop = section.Select(p => W(xx, p.y, p.z)).ToList();
		// Extrusion vector is the world offset between the mirrored ends, so with mirroring on it
		// runs toward local -x.
		var dir = W(Mx(x1), 0, 0) - W(xx, 0, 0);
		Add(role, Prism.Extrude(loop, null, dir, "furniture"));
	}
	public void Frustum(string role, double cx, double cy, double bottom, double top, double z0, double z1)
	{
		if (z1 - z0 < 1e-4 || bottom < 1e-4 || top < 1e-4) return;
		// Elevation uses the larger of the two half-widths.
		double rr = Math.Max(bottom, top);
		Front.Add((role, cx - rr, cx + rr, z0, z1, cy - rr));
		cx = Mx(cx);
		// Square sections of half-width bottom at z0 and top at z1; vertices 0–3 sit at the
		// bottom, 4–7 at the top.
		var corners = new[] { (-1.0, -1.0), (1.0, -1.0), (1.0, 1.0), (-1.0, 1.0) };
		var v = new List<Vec3>();
		foreach (var (x, y) in corners) v.Add(W(cx + x * bottom, cy + y * bottom, z0));
		foreach (var (x, y) in corners) v.Add(W(cx + x * top, cy + y * top, z1));
		var mid = W(cx, cy, (z0 + z1) / 2);
		// Each face gets a hint from the solid's midpoint toward its centroid, pointing outward.
		FaceInput F(int[] loop)
		{
			var centroid = loop.Aggregate(new Vec3(0, 0, 0), (acc, i) => acc + v[i]) * (1.0 / loop.Length);
			return new FaceInput(loop, null, centroid - mid, null);
		}
		// The bottom loop is reversed against the top; the loop then adds one quad per side,
		// joining corner i and its successor to their top copies.
		var fs = new List<FaceInput> { F(new[] { 3, 2, 1, 0 }), F(new[] { 4, 5, 6, 7 }) };
		for (int i = 0; i < 4; i++) { int j = (i + 1) % 4; fs.Add(F(new[] { i, j, 4 + j, 4 + i })); }
		Add(role, SolidBuilder.Make(v, fs, "furniture", 1e-6));
	}
	public void Mesh(string role, IReadOnlyList<Vec3> local, IReadOnlyList<(int, int, int)> tris)
	{
		if (tris.Count == 0) return;
		foreach (var (a, b, c) in tris) Elevation.Add((role, local[a], local[b], local[c]));
		var v = local.Select(p => W(Mx(p.X), p.Y, p.Z)).ToList();
		// Negating x flips each triangle's winding, so swapping the last two indices restores it.
		var t = mirror ? (IReadOnlyList<(int, int, int)>)tris.Select(x => (x.Item1, x.Item3, x.Item2)).ToList() : tris;
		Add(role, FurnitureModels.MeshSolid(v, t));
	}
	public void Line(string kind, params (double x, double y)[] pts) => Plan.Add(new PlanItem(kind, false, pts.Select(p => Q(p.x, p.y)).ToList()));
	/// <summary>
	/// Like Line, but stores minDetail on the item.
	/// </summary>
	public void LineFrom(int minDetail, string kind, IEnumerable<(double x, double y)> pts) => Plan.Add(new PlanItem(kind, false, pts.Select(p => Q(p.x, p.y)).ToList(), minDetail));
	public void Loop(string kind, params (double x, double y)[] pts) => Loop(kind, (IEnumerable<(double x, double y)>)pts);
	public void Loop(string kind, IEnumerable<(double x, double y)> pts) => Plan.Add(new PlanItem(kind, true, pts.Select(p => Q(p.x, p.y)).ToList()));
	/// <summary>
	/// Reuses Rect so plan outlines round their corners exactly as Block does.
	/// </summary>
	public void PlanRect(string kind, double x0, double x1, double y0, double y1, double r = 0) => Loop(kind, Rect(x0, x1, y0, y1, r));
	public void Circle(string kind, double cx, double cy, double r, int sides = 24) => Loop(kind, Enumerable.Range(0, sides).Select(i => { double a = 2 * Math.PI * i / sides; return (cx + r * Math.Cos(a), cy + r * Math.Sin(a)); }));
	/// <summary>
	/// Angles are in degrees; steps+1 points include both ends.
	/// </summary>
	public void Arc(string kind, double cx, double cy, double r, double a0, double a1, int steps = 12)
		=> Line(kind, Enumerable.Range(0, steps + 1).Select(i => { double a = (a0 + (a1 - a0) * i / steps) * Math.PI / 180; return (cx + r * Math.Cos(a), cy + r * Math.Sin(a)); }).ToArray());
	/// <summary>
	/// Four corners counterclockwise when a0&lt;a1 and b0&lt;b1.
	/// </summary>
	static internal IEnumerable<(double, double)> Box(double a0, double a1, double b0, double b1) => new[] { (a0, b0), (a1, b0), (a1, b1), (a0, b1) };
}
