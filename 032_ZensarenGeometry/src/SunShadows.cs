using System.Linq;
namespace Zensaren.Geometry;

/// <summary>
/// Sun shading: for each visible face, the part of it in the shadow of other faces.  Each casting face is
/// pushed along the sun onto the face's own plane before it is mapped into the view.
/// </summary>
public static class SunShadows
{
    /// <summary>One face's shaded part: its outline in the view, and the owner of the face.</summary>
    public sealed record Area(Vec2[] Outline, int Owner);

    public static List<Area> Draw(IReadOnlyList<(Solid s, int owner)> solids, ViewFrame view, Vec3 sun,
        bool cut = false, double depth = double.PositiveInfinity, bool cutCasters = true, int maxAreas = 200_000) =>
        Draw(new ViewFaces(solids, view, cut, depth), sun, cutCasters, maxAreas);

    public static List<Area> Draw(ViewFaces scene, Vec3 sun, bool cutCasters = true, int maxAreas = 200_000)
    {
        // The sun vector is normalized once here so that the dot products below compare cosines
        // and the offsets along it are true lengths.
        sun = sun.Normalized();
        ViewFrame view = scene.Frame;
        // Every face turned to the sun can cast a shadow; each is kept with its loops and its bounding box.
        var casters = new List<(ViewFaces.Face f, List<Vec3[]> loops, Vec3 min, Vec3 max)>();
        foreach (var c in scene.Faces)
        {
            // A caster needs a cosine above 0.02 toward the sun, so faces that are grazing or
            // edge-on to the light are dropped before any clipping.
            if (Vec3.Dot(c.Normal, sun) <= 0.02) { continue; }            // not facing the sun
            // With cutCasters, each loop is trimmed by scene.Beyond, and pieces with fewer than
            // three corners are thrown away. A face left with no loops casts nothing.
            var parts = cutCasters ? c.Loops.Select(scene.Beyond).Where(l => l.Length >= 3).ToList() : c.Loops;
            if (parts.Count == 0) { continue; }
            var all = parts.SelectMany(l => l).ToList();
            casters.Add((c, parts,
                new Vec3(all.Min(p => p.X), all.Min(p => p.Y), all.Min(p => p.Z)),
                new Vec3(all.Max(p => p.X), all.Max(p => p.Y), all.Max(p => p.Z))));
        }
        // Only faces with an owner of zero or more get shading. Faces with a negative owner can
        // still cast a shadow.
        var seen = scene.SeenFaces.Where(s => s.Face.Owner >= 0).ToList();
        var results = new List<Vec2[]>[seen.Count];
        // Each slot is written by its own index, so the results come back in the order of seen no
        // matter which thread finished first.
        Parallel.For(0, seen.Count, k => results[k] = Of(seen[k]));
        var areas = new List<Area>();
        // The cap is applied in face order, so the areas kept are the outlines of the earliest
        // faces. No face's share is reduced in proportion.
        for (int k = 0; k < seen.Count && areas.Count < maxAreas; k++)
            foreach (var o in results[k]) { areas.Add(new Area(o, seen[k].Face.Owner)); if (areas.Count >= maxAreas) { break; } }
        return areas;

        // The shaded part of one visible face, as loops in the view.  Each caster is clipped to the face's near
        // side and moved along the sun onto the face's plane before it is mapped.
        List<Vec2[]> Of(ViewFaces.Seen rs)
        {
            ViewFaces.Face f = rs.Face;
            Vec3 p0 = rs.P0, n = f.Normal;
            (Vec2 min, Vec2 max) box = rs.Box;
            List<List<Vec2[]>>? x = null;
            // Here x stays null, so the whole visible part of the face is treated as blocked and
            // goes on to the flush test below.
            if (Vec3.Dot(n, sun) > 1e-6)              // a face turned away from the sun is shaded as a whole
            {
                double toDot = Vec3.Dot(sun, n);
                foreach (var (c, loops, min, max) in casters)
                {
                    // A caster whose box lies entirely on or behind the face's plane can never
                    // reach it.
                    if (c == f || MaxSigned(min, max, p0, n) <= 1e-6) { continue; }
                    if (!Nearby(min, max, p0, n, toDot, box)) { continue; }
                    var a = new List<Vec2[]>();
                    foreach (var l in loops)
                    {
                        var on = ViewFaces.ClipPlane(l, p0, n);                    // what hangs out past the face doesn't cast
                        // Each corner moves along the sun by its height over the plane divided by
                        // cos. For example, a height of 2 with cos 0.5 moves it 4 units, which
                        // lands it on the plane.
                        if (on.Length >= 3) { a.Add(on.Select(v => view.Map(v - sun * (Vec3.Dot(v - p0, n) / toDot))).ToArray()); }
                    }
                    if (a.Count == 0) { continue; }
                    var (lo, hi) = ViewFaces.Box2(a.SelectMany(l => l));
                    // Casters whose image misses the face's box are skipped. So are casters whose
                    // first loop has almost no area, for example one seen edge-on along the sun.
                    if (hi.X <= box.min.X || lo.X >= box.max.X || hi.Y <= box.min.Y || lo.Y >= box.max.Y ||
                        Math.Abs(Polygon2.SignedArea(a[0])) < 1e-10) { continue; }
                    (x ??= new()).Add(a);
                }
                // When the face is lit and nothing casts onto it, there is no shade.
                if (x == null || x.Count == 0) { return new(); }
            }
            (Vec2 min, Vec2 max) bb = box;
            if (x != null)
            {
                var (lo, hi) = ViewFaces.Box2(x.SelectMany(l => l).SelectMany(l => l));        // the blocked part lives in the casters' box
                bb = (new(Math.Max(box.min.X, lo.X), Math.Max(box.min.Y, lo.Y)),
                      new(Math.Min(box.max.X, hi.X), Math.Min(box.max.Y, hi.Y)));
                // An empty overlap between the face and the casters means no shadow can land on
                // the face.
                if (bb.min.X >= bb.max.X || bb.min.Y >= bb.max.Y) { return new(); }
            }
            // Flush faces lie on the same plane as this one and overlap its box.  Between them, depth alone would
            // decide on rounding, so their depths are compared in bins and a tie goes to the face listed first.
            var flush = new List<(ViewFaces.Seen Seen, int Idx)>();
            int mine = -1;
            for (int k = 0; k < scene.SeenFaces.Count; k++)
            {
                ViewFaces.Seen h = scene.SeenFaces[k];
                if (h == rs) { mine = k; continue; }
                // A dot product above 1 - 1e-9 means the normals are the same direction, so only
                // faces that are parallel and face the same way count as flush.
                if (h.Face.Owner < 0 || Vec3.Dot(h.Face.Normal, n) <= 1 - 1e-9) { continue; }
                var (lo, hi) = h.Box;
                if (hi.X > bb.min.X && lo.X < bb.max.X && hi.Y > bb.min.Y && lo.Y < bb.max.Y) { flush.Add((h, k)); }
            }
            if (flush.Count == 0) { return scene.Visible(rs, x, bb); }
            // Flush faces are removed here and added back after the others. The index k < others
            // tells the two groups apart in the test below.
            var over = scene.Over(rs, bb).Where(h => !flush.Any(f => f.Seen == h)).ToList();
            int others = over.Count;
            over.AddRange(flush.Select(g => g.Seen));
            // The other faces hide this one where they are nearer; the flush faces come after them and decide by
            // binned depth.
            return ViewFaces.Cells(rs.View, x, over.Select(h => h.View).ToList(), (k, at) =>
            {
                double od = scene.DepthOn(over[k].Face.Normal, over[k].P0, at),
                       rd = scene.DepthOn(n, p0, at);
                // Ordinary faces cover this one only when they are nearer by more than 1e-4.
                if (k < others) { return od < rd - 1e-4; }
                if (double.IsInfinity(od) || double.IsInfinity(rd)) { return false; }
                // Depths in bins of 1e-7: for example 0.30000004 and 0.30000009 both fall in bin
                // 3000000, so the tie goes to the lower SeenFaces index.
                double ob = Math.Floor(od / 1e-7), rb = Math.Floor(rd / 1e-7);
                return ob < rb || (ob == rb && flush[k - others].Idx < mine);
            }, bb).ToList();
        }

        // Whether this caster's screen box, where the sun offset has placed its far side, overlaps the face's box.
        bool Nearby(Vec3 min, Vec3 max, Vec3 p0, Vec3 n, double dn, (Vec2 min, Vec2 max) box)
        {
            double lx = double.MaxValue, ly = double.MaxValue, hx = double.MinValue, hy = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                // The three bits of i pick min or max on each axis, which gives all 8 corners of
                // the box.
                Vec3 v = new Vec3((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
                double d = Vec3.Dot(v - p0, n);
                // Only corners above the plane are moved along the sun. Corners below it stay
                // where they are, so the screen box covers both where the caster is and where its
                // shadow falls.
                Vec2 p = view.Map(d > 0 ? v - sun * (d / dn) : v);
                lx = Math.Min(lx, p.X); ly = Math.Min(ly, p.Y); hx = Math.Max(hx, p.X); hy = Math.Max(hy, p.Y);
            }
            return !(hx <= box.min.X || lx >= box.max.X || hy <= box.min.Y || ly >= box.max.Y);
        }
    }

    /// <summary>
    /// The highest signed height of any box corner over the plane. It is negative infinity never,
    /// since all 8 corners are checked.
    /// </summary>
    static double MaxSigned(Vec3 min, Vec3 max, Vec3 p0, Vec3 n)
    {
        double best = double.NegativeInfinity;
        for (int i = 0; i < 8; i++)
        {
            Vec3 v = new Vec3((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
            best = Math.Max(best, Vec3.Dot(v - p0, n));
        }
        return best;
    }

    /// <summary>Part of a convex loop on the near side of a plane (the plane's normal points to the kept side).</summary>
    public static Vec3[] ClipPlane(Vec3[] loop, Vec3 p0, Vec3 n) => ViewFaces.ClipPlane(loop, p0, n);
}
