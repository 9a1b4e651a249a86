using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Drawing;
using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>
/// A model OBJECT's definition expressed in a local frame (origin, elevation, rotation, mirror)
/// whose x runs ALONG the object. Every <see cref="W"/> mirrors the abscissa for mirrored
/// instances BEFORE rotating (mirror-then-rotate, the mirrored-family rule). Solids are
/// collected per role, plan items in <see cref="Plan"/> and front-elevation outlines in
/// <see cref="Front"/>.
/// </summary>
public sealed class LocalBuilder
{
    private Vec2 cop; private double coq; private bool cor;
    private readonly double c, s;
    public readonly Dictionary<string, List<Solid>> Solids = [];
    public readonly List<PlanItem> Plan = [];
    public readonly List<(string Role, IReadOnlyList<(double X, double Z)> Outline, double Y)> Front = [];
    /// <summary>
    /// Hole outlines for <see cref="Front"/> entries that carry openings, keyed by the entry's
    /// index; entries without openings have none.
    /// </summary>
    public readonly Dictionary<int, IReadOnlyList<IReadOnlyList<(double X, double Z)>>> FrontHoles = [];

    public LocalBuilder(Vec2 at, double z, double rotationDeg, bool mirror = false)
    {
        cop = at; coq = z; cor = mirror; c = Math.Cos(rotationDeg * Math.PI / 180); s = Math.Sin(rotationDeg * Math.PI / 180);
    }

    /// <summary>The mirrored-family abscissa convention: reflect in the local origin FIRST.</summary>
    private double Mx(double x) => cor ? -x : x;

    /// <summary>
    /// Mirroring negates local x before the rotation is applied, so a mirrored instance reflects
    /// about its own origin, not about the site. Elevation z is only offset and never rotated.
    /// </summary>
    public Vec3 W(double x, double y, double zz) { x = Mx(x); return new(cop.X + c * x - s * y, cop.Y + s * x + c * y, coq + zz); }
    public Vec2 Q(double x, double y) { x = Mx(x); return new(cop.X + c * x - s * y, cop.Y + s * x + c * y); }
    /// <summary>
    /// Directions get the same mirror and rotation as points but no translation, so extrusion
    /// vectors stay relative.
    /// </summary>
    private Vec3 D(double dx, double dy, double dz) { dx = Mx(dx); return new(c * dx - s * dy, s * dx + c * dy, dz); }

    private void Add(string role, Solid? solid)
    {
        // A null solid from the geometry step is dropped silently, so the role key is never
        // created empty.
        if (solid is null) return;
        if (!Solids.TryGetValue(role, out var l)) Solids[role] = l = [];
        l.Add(solid);
    }

    /// <summary>General prism in the local frame; <paramref name="holes"/> are planar local rings the
    /// builder cuts as interior voids.</summary>
    public void Prism(string role, IReadOnlyList<(double X, double Y, double Z)> profile,
        (double X, double Y, double Z) dir, IReadOnlyList<IReadOnlyList<(double X, double Y, double Z)>>? holes = null)
    {
        // Profiles with fewer than three points cannot enclose an area, so nothing is added.
        if (profile.Count < 3) return;
        var hv = holes?.Select(x => x.Select(p => W(p.X, p.Y, p.Z)).ToList() as IReadOnlyList<Vec3>).ToList();
        Add(role, Zensaren.Geometry.Prism.Extrude(profile.Select(p => W(p.X, p.Y, p.Z)).ToList(), hv, D(dir.X, dir.Y, dir.Z)));
    }

    /// <summary>Extruded block over a local (x,z) outline spanning thickness y0..y1. A <paramref name="holes"/>
    /// ring (another (x,z) outline) is cut as an interior VOID, carried on the solid's own <c>Holes</c>,
    /// and recorded in <see cref="FrontHoles"/> for the front outline.</summary>
    public void Slab(string role, IReadOnlyList<(double X, double Z)> outline, double y0, double y1, IReadOnlyList<IReadOnlyList<(double X, double Z)>>? holes = null)
    {
        // Thicknesses below 1e-5 are treated as zero and produce neither a front entry nor a
        // solid.
        if (outline.Count < 3 || Math.Abs(y1 - y0) < 1e-5) return;
        // The holes are keyed by the index the outline is about to take in Front, so this must
        // happen before Front.Add.
        if (holes is { Count: > 0 }) FrontHoles[Front.Count] = holes;
        // The smaller of y0 and y1 is stored, so the band depth does not depend on which direction
        // the thickness runs.
        Front.Add((role, outline, Math.Min(y0, y1)));   // FRONT band: the outline flat in x-z, AS DRAWN
        Prism(role, [.. outline.Select(p => (p.X, y0, p.Z))], (0, y1 - y0, 0),
            holes?.Select(hh => hh.Select(p => (p.X, y0, p.Z)).ToList() as IReadOnlyList<(double, double, double)>).ToList());
    }

    public void Box(string role, double x0, double x1, double y0, double y1, double z0, double z1)
    {
        // Degenerate or inverted extents are dropped, so callers must pass x0<x1, y0<y1 and z0<z1.
        // Unlike Slab, a reversed y range is rejected rather than accepted.
        if (x1 - x0 < 1e-5 || y1 - y0 < 1e-5 || z1 - z0 < 1e-5) return;
        Slab(role, [(x0, z0), (x1, z0), (x1, z1), (x0, z1)], y0, y1);
    }

    /// <summary>Regular n-gon ring at (ca, cb) radius r, CCW in (a, b) — the circular forms.</summary>
    private static IEnumerable<(double A, double B)> Ring(double ca, double cb, double r, int sides)
    {
        // When sides is zero or negative, the ring is handed to Chords for tessellation instead of
        // being built as a fixed n-gon.
        if (sides <= 0)
            return Chords.Ring(new Vec2(ca, cb), r).Select(p => (p.X, p.Y));
        return Enumerable.Range(0, sides).Select(i => { double a = 2 * Math.PI * i / sides; return (ca + r * Math.Cos(a), cb + r * Math.Sin(a)); });
    }

    /// <summary>Extruded n-gon on the direction-<b>y</b> axis — a column running in y (<paramref name="sides"/>
    /// 0 gives a chord-tessellated round), centred (cx, cz), thickness y0..y1.</summary>
    public void CylinderY(string role, double cx, double cz, double r, double y0, double y1, int sides = 16)
    {
        if (r < 1e-4 || Math.Abs(y1 - y0) < 1e-5) return;
        Slab(role, [.. Ring(cx, cz, r, sides)], y0, y1);
    }

    /// <summary>Extruded n-gon on the direction-<b>x</b> axis, centre (cy, cz) radius r, long x0..x1;
    /// its front outline is the bounding rectangle in x-z.</summary>
    public void CylinderX(string role, double cy, double cz, double r, double x0, double x1, int sides = 16)
    {
        if (r < 1e-4 || Math.Abs(x1 - x0) < 1e-5) return;
        // Only the bounding rectangle in x-z is recorded for the front, with depth cy - r at the
        // near face of the cylinder.
        Front.Add((role, [(x0, cz - r), (x1, cz - r), (x1, cz + r), (x0, cz + r)], cy - r));
        Prism(role, [.. Ring(cy, cz, r, sides).Select(p => (x0, p.A, p.B))], (x1 - x0, 0, 0));
    }

    /// <summary>Extruded n-gon vertical on the direction-<b>z</b> axis, centre (cx, cy) radius r, z0..z1;
    /// its front outline is the bounding rectangle in x-z.</summary>
    public void CylinderZ(string role, double cx, double cy, double r, double z0, double z1, int sides = 16)
    {
        // Here z1 must be above z0. A reversed range is skipped, while CylinderX and CylinderY
        // accept either order.
        if (r < 1e-4 || z1 - z0 < 1e-5) return;
        // The front gets the x-extent of the circle across its height, with depth at the near side
        // cy - r.
        Front.Add((role, [(cx - r, z0), (cx + r, z0), (cx + r, z1), (cx - r, z1)], cy - r));
        Prism(role, [.. Ring(cx, cy, r, sides).Select(p => (p.A, p.B, z0))], (0, 0, z1 - z0));
    }

    /// <summary>A BOX FRUSTUM along direction-z: base rectangle x0..x1, y0..y1 at z0, the TOP
    /// rectangle inset by <paramref name="shrink"/> (kept safely inside the base face) at z1 —
    /// narrowing toward +z. Quad faces only; the winding mirrors for a mirrored instance so every
    /// face keeps its outward orientation.</summary>
    public void Frustum(string role, double x0, double x1, double y0, double y1, double z0, double z1, double shrink)
    {
        if (x1 - x0 < 1e-5 || y1 - y0 < 1e-5 || z1 - z0 < 1e-5) return;
        // The inset is capped just under half the narrower base side, so the top rectangle keeps a
        // positive size. For example, a 0.4 by 1.0 base with shrink 0.5 gives sh = 0.199. A
        // negative shrink is not capped, so the top would widen.
        double sh = Math.Min(shrink, Math.Min(x1 - x0, y1 - y0) / 2 - 1e-3);
        var v = new[] { W(x0, y0, z0), W(x1, y0, z0), W(x1, y1, z0), W(x0, y1, z0),
            W(x0 + sh, y0 + sh, z1), W(x1 - sh, y0 + sh, z1), W(x1 - sh, y1 - sh, z1), W(x0 + sh, y1 - sh, z1) };
        var faces = new[] { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
        // Mirroring turns the vertex order around, so each face's index order is reversed to keep
        // its normal pointing outward.
        if (cor) faces = [.. faces.Select(f => f.Reverse().ToArray())];   // mirrored-solid convention
        // the drawn elevation: the frustum's x-z trapezoid
        Front.Add((role, [(x0, z0), (x1, z0), (x1 - sh, z1), (x0 + sh, z1)], y0));
        Add(role, SolidBuilder.Make(v, [.. faces.Select(f => new FaceInput(f, Tag: "body"))]));
    }

    public void Line(string kind, params (double x, double y)[] pts)
        => Plan.Add(new(kind, false, pts.Select(p => Q(p.x, p.y)).ToArray()));

    public void Loop(string kind, IEnumerable<(double x, double y)> pts)
        => Plan.Add(new(kind, true, pts.Select(p => Q(p.x, p.y)).ToArray()));

    public void Rect(string kind, double x0, double x1, double y0, double y1)
        => Loop(kind, [(x0, y0), (x1, y0), (x1, y1), (x0, y1)]);

    public void Circle(string kind, double cx, double cy, double r, int sides = 0)
        => Loop(kind, Ring(cx, cy, r, sides));

    /// <summary>
    /// The angles are in degrees. With explicit steps, steps + 1 points are produced so both ends
    /// are included. For example, steps = 4 gives 5 points.
    /// </summary>
    public void Arc(string kind, double cx, double cy, double r, double a0, double a1, int steps = 0)
        => Line(kind, (steps <= 0 ? Chords.Arc(new Vec2(cx, cy), r, a0 * Math.PI / 180, (a1 - a0) * Math.PI / 180).ToArray()
            : Enumerable.Range(0, steps + 1).Select(i => { double a = (a0 + (a1 - a0) * i / steps) * Math.PI / 180; return new Vec2(cx + r * Math.Cos(a), cy + r * Math.Sin(a)); }).ToArray())
            .Select(p => (p.X, p.Y)).ToArray());

    /// <summary>Merges same-role solids into one — concatenated aggregation, AGGREGATED not fused.</summary>
    public static Solid Combine(IReadOnlyList<Solid> solids, string tag)
    {
        // A single solid is returned as it is, with its own tag, and the tag argument is ignored.
        // An empty list gives a solid with no vertices.
        if (solids.Count == 1) return solids[0];
        var verts = new List<Vec3>(); var faces = new List<Face>();
        foreach (var s in solids)
        {
            // Each solid's face indices are shifted by the count of vertices already gathered, so
            // they still point at that solid's own vertices. Shared points are not welded.
            int o = verts.Count; verts.AddRange(s.Vertices);
            faces.AddRange(s.Faces.Select(f => f with { Outer = [.. f.Outer.Select(i => i + o)], Holes = [.. f.Holes.Select(h => h.Select(i => i + o).ToArray())] }));
        }
        return new Solid(verts.ToArray(), faces.ToArray(), tag);
    }
}
