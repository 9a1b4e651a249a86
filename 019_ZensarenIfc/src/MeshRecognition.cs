/*
 * Recognizes simple extruded shapes in an element's stored mesh geometry. Prepare loads the
 * geometry and its bounding box, and keeps only the full-height parts when the element is a wall.
 * It then asks PartShape for one prism per kept part. PartShape tries the library's prism
 * detection first, then hand-built outlines: a wall envelope with openings, a column footprint
 * taken from its bottom face, or a slab footprint taken from its top face. Hole records describe
 * wall openings, and helper methods trim them at undersides, merge them or test them against other
 * boxes. Join combines several vertical prisms into one when they either stack on the same plan or
 * fill a convex hull side by side.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class MeshRecognition
{
    public const string TypeNameKey = "fileTypeName";
    private static readonly HashSet<string> Fillers = ["IfcDoor", "IfcWindow"];

    /// <summary>
    /// Layers and Read run in parallel: Read[i] is the shape read from Layers[i], or null when none
    /// was recognized. Geometry and Box are null only when there are no parts.
    /// </summary>
    private sealed record Prepared(
        ElementGeometry? Geometry,
        (Vec3 Lo, Vec3 Hi)? Box,
        List<GeometryPart> Layers,
        List<(ShapePrism Prism, List<Hole> Holes)?> Read);

    /// <summary>
    /// Width is the larger plan extent of the opening, Height its vertical span, and Box runs from
    /// sill to head.
    /// </summary>
    private sealed record Hole(ShapePrism Prism, double Width, double Height, (Vec3 Lo, Vec3 Hi) Box);

    private static string ClassOf(Entity e) => e.Str("exportAs") ?? e.Class;

    private static global::System.Text.Json.Nodes.JsonObject Properties(Entity e)
    {
        var p = e.Attrs["properties"] as global::System.Text.Json.Nodes.JsonObject;
        // The clone lets callers edit the result without touching the entity's attributes; a
        // missing or non-object value yields a new empty object.
        return p is null ? new() : (global::System.Text.Json.Nodes.JsonObject)p.DeepClone();
    }

    /// <summary>
    /// Each part's indices are shifted by the vertex count of the parts before it, so all parts
    /// share one index space; with parts of 8 and 6 vertices, the second part's vertex 0 becomes
    /// index 8.
    /// </summary>
    private static List<(int A, int B, int C)> Triangles(
        IReadOnlyList<GeometryPart> parts)
    {
        var tris = new List<(int A, int B, int C)>();
        var off = 0;
        foreach (var p in parts)
        {
            tris.AddRange(Measure.Triangles(p.Solid)
                .Select(t => (t.Item1 + off, t.Item2 + off, t.Item3 + off)));
            off += p.Solid.Vertices.Length;
        }

        return tris;
    }

    private static Prepared Prepare(Entity e, IModelView m, IServices services)
    {
        var whole = StoredBodies.Geometry(e, m, services);
        if (whole is not { Parts.Count: > 0 })
            return new(null, null, [], []);
        var verts = whole.Parts.SelectMany(p => p.Solid.Vertices).ToList();
        var box = (
            new Vec3(verts.Min(p => p.X), verts.Min(p => p.Y), verts.Min(p => p.Z)),
            new Vec3(verts.Max(p => p.X), verts.Max(p => p.Y), verts.Max(p => p.Z)));
        var cls = ClassOf(e);
        var wallLike = cls is "IfcWall" or "IfcWallStandardCase";
        // On a wall, a part counts as full height when its lowest vertex is within 2e-3 of the
        // overall bottom and its highest is within 2e-3 of the overall top.
        var pz0 = whole.Parts.Min(p => p.Solid.Vertices.Min(q => q.Z));
        var pz1 = whole.Parts.Max(p => p.Solid.Vertices.Max(q => q.Z));
        // On a wall only the parts spanning the whole height are read.
        var layers = wallLike
            ? whole.Parts.Where(p => p.Solid.Vertices.Min(q => q.Z) < pz0 + 2e-3
                && p.Solid.Vertices.Max(q => q.Z) > pz1 - 2e-3).ToList()
            : whole.Parts.ToList();
        // The class picks the fallbacks: slabs may use the top outline and columns the standing
        // outline.
        var read = layers.Select(p =>
            PartShape(p.Solid, wallLike, flat: cls == "IfcSlab", standing: cls == "IfcColumn"))
            .ToList();
        return new(whole, box, layers, read);
    }

    /// <summary>
    /// True when the centre of the fill box lies inside the hole box grown by 0.15 on every axis;
    /// for a hole spanning X 1.0..2.0, a centre at X 2.1 still passes.
    /// </summary>
    private static bool Inside((Vec3 Lo, Vec3 Hi) fill, (Vec3 Lo, Vec3 Hi) hole)
    {
        var c = (fill.Lo + fill.Hi) * 0.5;
        return c.X >= hole.Lo.X - .15 && c.X <= hole.Hi.X + .15
            && c.Y >= hole.Lo.Y - .15 && c.Y <= hole.Hi.Y + .15
            && c.Z >= hole.Lo.Z - .15 && c.Z <= hole.Hi.Z + .15;
    }

    /// <summary>
    /// A vertical prism wins. Walls then go to Envelope and never fall back to a sloped prism.
    /// Columns try their footprint before a non-vertical prism, and slabs use the top outline only
    /// when no prism was found at all.
    /// </summary>
    private static (ShapePrism Prism, List<Hole> Holes)? PartShape(
        Solid s, bool wall, bool flat = false, bool standing = false)
    {
        var prisms = IfcModel.PrismsOfSolid(s);
        var vertical = prisms.FirstOrDefault(p => p.Vertical);
        if (vertical is not null) return (vertical, new List<Hole>());
        if (wall) return Envelope(s);
        if (standing && StandingOutline(s) is { } column) return (column, new List<Hole>());
        var first = prisms.FirstOrDefault();
        if (first is not null) return (first, new List<Hole>());
        if (flat && TopOutline(s) is { } top) return (top, new List<Hole>());
        return null;
    }

    /// <summary>
    /// Accepts a solid at least .01 tall that has one flat bottom face without holes and coplanar
    /// upward faces, so its top may be sloped. The prism is swept from the lowest to the highest
    /// vertex.
    /// </summary>
    private static ShapePrism? StandingOutline(Solid s)
    {
        var v = s.Vertices;
        var z0 = v.Min(p => p.Z);
        var z1 = v.Max(p => p.Z);
        if (z1 - z0 < .01) return null;
        List<Vec3> Loop(int[] idx) => idx.Select(i => v[i]).ToList();
        var bottoms = s.Faces.Where(f => f.Normal.Z < -.999
            && Loop(f.Outer).All(p => Math.Abs(p.Z - z0) < 2e-3)).ToList();
        if (bottoms.Count != 1 || bottoms[0].Holes.Length != 0) return null;
        // Any other downward-facing face means a step or overhang that the bottom footprint would
        // not describe.
        if (s.Faces.Any(f => f != bottoms[0] && f.Normal.Z < -1e-3)) return null;
        var tops = s.Faces.Where(f => f.Normal.Z > 1e-3).ToList();
        if (tops.Count == 0) return null;
        var n = tops[0].Normal;
        var o = v[tops[0].Outer[0]];
        if (tops.Any(f => f.Outer.Any(i => Math.Abs(Vec3.Dot(v[i] - o, n)) > 2e-3))) return null;
        var outline = Footprints.Plan(Loop(bottoms[0].Outer));
        // Every vertex must lie on an edge of the footprint in plan, not merely inside it, which
        // makes all side walls vertical.
        if (outline.Count < 3 || !v.All(p => OnOutline(outline, new(p.X, p.Y), 2e-3))) return null;
        return new([.. outline.Select(q => new Vec3(q.X, q.Y, z0))], [],
            new(0, 0, z1 - z0), false, "mesh");
    }

    /// <summary>
    /// Projects p onto each edge, including the closing edge from the last point to the first, with
    /// t clamped to 0..1. For edge (0,0)-(2,0) and p (1,0.001), t is 0.5 and the distance 0.001 is
    /// within 2e-3. The 1e-12 floor avoids dividing by zero on repeated points.
    /// </summary>
    private static bool OnOutline(IReadOnlyList<Vec2> poly, Vec2 p, double tol)
    {
        for (var i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var d = poly[(i + 1) % poly.Count] - a;
            var t = Math.Clamp(Vec2.Dot(p - a, d) / Math.Max(1e-12, Vec2.Dot(d, d)), 0, 1);
            if ((a + d * t - p).Length <= tol) return true;
        }

        return false;
    }

    /// <summary>
    /// Needs exactly one flat top face at the highest level and no horizontal face strictly between
    /// bottom and top. Every vertex must also fall inside the top outline in plan. The holes of the
    /// top face become the prism's holes, placed at the base.
    /// </summary>
    private static ShapePrism? TopOutline(Solid s)
    {
        var v = s.Vertices;
        var z0 = v.Min(p => p.Z);
        var z1 = v.Max(p => p.Z);
        if (z1 - z0 < .01) return null;
        List<Vec3> Loop(int[] idx) => idx.Select(i => v[i]).ToList();
        var tops = s.Faces.Where(f => f.Normal.Z > .999
            && Loop(f.Outer).All(p => Math.Abs(p.Z - z1) < 2e-3)).ToList();
        if (tops.Count != 1) return null;
        if (s.Faces.Any(f => Math.Abs(f.Normal.Z) > .999
                && Loop(f.Outer).All(p => p.Z > z0 + 2e-3 && p.Z < z1 - 2e-3)))
            return null;
        var outline = Footprints.Plan(Loop(tops[0].Outer));
        if (outline.Count < 3 || !v.All(p => InPolygon(outline, new(p.X, p.Y), 2e-3))) return null;
        IReadOnlyList<Vec3> HoleLoop(int[] h)
            => [.. Footprints.Plan(Loop(h)).Select(q => new Vec3(q.X, q.Y, z0))];
        var holes = tops[0].Holes.Select(HoleLoop).ToList();
        return new([.. outline.Select(q => new Vec3(q.X, q.Y, z0))], holes,
            new(0, 0, z1 - z0), false, "mesh");
    }

    /// <summary>
    /// Join compares this value for the hull against the sum over its pieces.
    /// </summary>
    private static double Area(IReadOnlyList<Vec3> loop)
        => Math.Abs(VecMath.NewellNormal(loop).Z);

    /// <summary>
    /// True when some underside lies at the hole's floor, judged by its first vertex within 2e-3,
    /// and overlaps the hole in plan by more than 1e-3 on both axes.
    /// </summary>
    private static bool Pocket(Hole h, List<List<Vec3>> undersides)
        => undersides.Any(u =>
        {
            if (Math.Abs(u[0].Z - h.Box.Lo.Z) > 2e-3) return false;
            var lo = new Vec2(u.Min(p => p.X), u.Min(p => p.Y));
            var hi = new Vec2(u.Max(p => p.X), u.Max(p => p.Y));
            return lo.X < h.Box.Hi.X - 1e-3 && hi.X > h.Box.Lo.X + 1e-3
                && lo.Y < h.Box.Hi.Y - 1e-3 && hi.Y > h.Box.Lo.Y + 1e-3;
        });

    /// <summary>
    /// Lowers the hole's head to the lowest overlapping underside strictly between its floor and
    /// head. A hole spanning 0..2.1 with such an underside at 1.0 becomes 1.0 tall. With no such
    /// underside, h is returned unchanged.
    /// </summary>
    private static Hole UnderPieces(Hole h, List<List<Vec3>> undersides)
    {
        var sill = h.Box.Hi.Z;
        foreach (var u in undersides)
        {
            var z = u[0].Z;
            if (z <= h.Box.Lo.Z + 1e-3 || z >= sill - 1e-3) continue;
            var lo = new Vec2(u.Min(p => p.X), u.Min(p => p.Y));
            var hi = new Vec2(u.Max(p => p.X), u.Max(p => p.Y));
            if (lo.X < h.Box.Hi.X - 1e-3 && hi.X > h.Box.Lo.X + 1e-3
                && lo.Y < h.Box.Hi.Y - 1e-3 && hi.Y > h.Box.Lo.Y + 1e-3)
                sill = z;
        }
        if (sill >= h.Box.Hi.Z - 1e-6) return h;
        var floor = h.Box.Lo.Z;
        var shape = h.Prism with { Sweep = new(0, 0, sill - floor) };
        return new(shape, h.Width, sill - floor,
            (h.Box.Lo, new(h.Box.Hi.X, h.Box.Hi.Y, sill)));
    }

    /// <summary>
    /// Greedy and order dependent: each hole merges into the first kept hole whose vertical overlap
    /// exceeds half the smaller height and that lies along the same stretch. The merged hole takes
    /// the convex hull of both plans, the shared vertical range and the smaller width. When no hull
    /// of at least three points can be formed, the incoming hole is dropped.
    /// </summary>
    private static List<Hole> JoinHoles(List<Hole> holes)
    {
        var outHoles = new List<Hole>();
        foreach (var h in holes)
        {
            var i = outHoles.FindIndex(x =>
                Math.Min(x.Box.Hi.Z, h.Box.Hi.Z) - Math.Max(x.Box.Lo.Z, h.Box.Lo.Z)
                    > 0.5 * Math.Min(x.Height, h.Height)
                && SameStretch(x.Box, h.Box));
            if (i < 0)
            {
                outHoles.Add(h);
                continue;
            }

            var a = outHoles[i];
            var hull = Polygon2.ConvexHull(
                Footprints.Plan(a.Prism.Outer).Concat(Footprints.Plan(h.Prism.Outer)));
            if (hull is null || hull.Length < 3) continue;
            var sill = Math.Max(a.Box.Lo.Z, h.Box.Lo.Z);
            var top = Math.Min(a.Box.Hi.Z, h.Box.Hi.Z);
            outHoles[i] = new(new(
                [.. hull.Select(q => new Vec3(q.X, q.Y, sill))], [], new(0, 0, top - sill),
                false, "mesh"),
                Math.Min(a.Width, h.Width), top - sill,
                (new(Math.Min(a.Box.Lo.X, h.Box.Lo.X), Math.Min(a.Box.Lo.Y, h.Box.Lo.Y), sill),
                 new(Math.Max(a.Box.Hi.X, h.Box.Hi.X), Math.Max(a.Box.Hi.Y, h.Box.Hi.Y), top)));
        }

        return outHoles;
    }

    /// <summary>
    /// Two cases merge. In the first, pieces share one plan and stack with gaps of at most 2e-3. In
    /// the second, pieces share base and top and exactly fill their convex hull: the hull area must
    /// match the summed areas within max(1e-3, 0.1%), which rules out gaps and overlaps. Anything
    /// else gives null.
    /// </summary>
    private static ShapePrism Join(List<ShapePrism> ps)
    {
        if (ps.Count == 1) return ps[0];
        if (!ps.All(p => p.Vertical && p.Holes.Count == 0)) return null!;
        var plans = ps.Select(p => Footprints.Plan(p.Outer)).ToList();
        var z0 = ps.Min(p => p.BaseZ);
        var z1 = ps.Max(p => p.TopZ);
        if (plans.Skip(1).All(pl => SamePlan(pl, plans[0])))
        {
            var rises = ps.Select(p => (p.BaseZ, p.TopZ)).OrderBy(r => r.BaseZ).ToList();
            for (var i = 1; i < rises.Count; i++)
                if (Math.Abs(rises[i].BaseZ - rises[i - 1].TopZ) > 2e-3) return null!;
            var outer = new List<Vec3>();
            outer.AddRange(plans[0].Select(q => new Vec3(q.X, q.Y, z0)));
            return new([..outer], [], new(0, 0, z1 - z0), false, "mesh");
        }
        if (ps.All(p => Math.Abs(p.BaseZ - z0) < 2e-3 && Math.Abs(p.TopZ - z1) < 2e-3))
        {
            var hull = Polygon2.ConvexHull(plans.SelectMany(pl => pl));
            if (hull is null || hull.Length < 3) return null!;
            var outer = new List<Vec3>(
                [.. hull.Select(q => new Vec3(q.X, q.Y, z0))]);
            if (Math.Abs(Area(outer) - ps.Sum(p => Area(p.Outer)))
                    > Math.Max(1e-3, Area(outer) * 1e-3))
                return null!;
            return new([.. outer], [], new(0, 0, z1 - z0), false, "mesh");
        }
        return null!;
    }

    /// <summary>
    /// The axis with the larger extent sets the run direction. Along that axis the overlap must
    /// exceed half the shorter length, and across it the gap must be under 1. For X spans 0..2 and
    /// 1.5..4, the overlap of 0.5 is not above 1, so the result is false.
    /// </summary>
    private static bool SameStretch((Vec3 Lo, Vec3 Hi) a, (Vec3 Lo, Vec3 Hi) b)
    {
        var alongX = Math.Max(a.Hi.X - a.Lo.X, b.Hi.X - b.Lo.X)
            >= Math.Max(a.Hi.Y - a.Lo.Y, b.Hi.Y - b.Lo.Y);
        double Lo(Vec3 v) => alongX ? v.X : v.Y;
        double Across(Vec3 v) => alongX ? v.Y : v.X;
        var span = Math.Min(Lo(a.Hi), Lo(b.Hi)) - Math.Max(Lo(a.Lo), Lo(b.Lo));
        var gap = Math.Max(Across(a.Lo), Across(b.Lo)) - Math.Min(Across(a.Hi), Across(b.Hi));
        return span > 0.5 * Math.Min(Lo(a.Hi) - Lo(a.Lo), Lo(b.Hi) - Lo(b.Lo)) && gap < 1;
    }

    /// <summary>
    /// The wall must be at least .1 tall, have one flat cap without holes, and keep all its
    /// vertices inside the cap in plan. Each downward face strictly inside the height marks the
    /// head of an opening.
    /// </summary>
    private static (ShapePrism Prism, List<Hole> Holes)? Envelope(Solid s)
    {
        var v = s.Vertices;
        var z0 = v.Min(p => p.Z);
        var z1 = v.Max(p => p.Z);
        if (z1 - z0 < .1) return null;
        List<Vec3> Loop(int[] idx) => idx.Select(i => v[i]).ToList();
        var tops = s.Faces.Where(f => f.Normal.Z > .999
            && Loop(f.Outer).All(p => Math.Abs(p.Z - z1) < 2e-3)).ToList();
        if (tops.Count != 1 || tops[0].Holes.Length != 0) return null;
        var cap = Footprints.Plan(Loop(tops[0].Outer));
        if (cap.Count < 3) return null;
        if (!v.All(p => InPolygon(cap, new(p.X, p.Y), 2e-3))) return null;
        var prism = new ShapePrism([.. cap.Select(p => new Vec3(p.X, p.Y, z0))], [],
            new(0, 0, z1 - z0), false, "mesh");
        var holes = new List<Hole>();
        var level = s.Faces.Where(f => Math.Abs(f.Normal.Z) > .999
            && Loop(f.Outer).All(p => p.Z > z0 + 2e-3 && p.Z < z1 - 2e-3)).ToList();
        foreach (var face in level.Where(f => f.Normal.Z < 0))
        {
            var loop = Loop(face.Outer);
            var zh = loop[0].Z;
            var lo = new Vec2(loop.Min(p => p.X), loop.Min(p => p.Y));
            var hi = new Vec2(loop.Max(p => p.X), loop.Max(p => p.Y));
            // The sill is the highest upward face below the head that overlaps it in plan; when
            // there is none, the wall base is used.
            var sill = level.Where(g => g.Normal.Z > 0)
                .Select(g => Loop(g.Outer))
                .Where(sp => sp[0].Z < zh - 2e-3 && Overlap(sp, lo, hi))
                .Select(sp => sp[0].Z)
                .DefaultIfEmpty(z0).Max();
            var hole = Loop(face.Outer).Select(p => new Vec3(p.X, p.Y, sill)).ToList();
            holes.Add(new(new(hole, [], new(0, 0, zh - sill), false, "mesh"),
                Math.Max(hi.X - lo.X, hi.Y - lo.Y), zh - sill,
                (new(lo.X, lo.Y, sill), new(hi.X, hi.Y, zh))));
        }
        return (prism, holes);
    }

    /// <summary>
    /// Overlap must exceed 1e-3, so boxes that merely touch do not count.
    /// </summary>
    private static bool Overlap(List<Vec3> f, Vec2 lo, Vec2 hi)
    {
        var f0 = new Vec2(f.Min(p => p.X), f.Min(p => p.Y));
        var f1 = new Vec2(f.Max(p => p.X), f.Max(p => p.Y));
        return f0.X < hi.X - 1e-3 && f1.X > lo.X + .001 && f0.Y < hi.Y - 1e-3 && f1.Y > lo.Y + .001;
    }

    private static bool InPolygon(IReadOnlyList<Vec2> poly, Vec2 p, double tol)
        => Polygon2.Contains(poly, p, tol);

    /// <summary>
    /// Lists the relations whose Related set contains id, as class and relating pairs.
    /// </summary>
    private static List<(string Class, string Relating)> Related(IModelView m, string id)
        => [..m.Relations.Where(x => x.Related.Contains(id))
            .Select(x => (x.Class, x.Relating))];

    /// <summary>
    /// Ignores point order: each point of a needs some point of b within 2e-3, and both lists must
    /// have equal counts.
    /// </summary>
    internal static bool SamePlan(List<Vec2> a, List<Vec2> b)
        => a.Count == b.Count && a.All(x => b.Any(y => (x - y).Length < 2e-3));
}
