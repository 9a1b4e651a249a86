using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>Subdivision modelling — solids shaped by a control cage (<c>subd</c>).
/// The cage is authored in the body's local frame and refined to a watertight
/// solid on read; the cage is stored, never the solid.</summary>
public sealed partial class StudioModule
{
    /// <summary>The circular arc through three points, running from the first
    /// to the last by way of the middle one, or <c>null</c> when they are collinear.</summary>
    public static Arc? ArcThrough(Vec2 a, Vec2 m, Vec2 b)
    {
        static double S(Vec2 q) => q.X * q.X + q.Y * q.Y;
        // Twice the signed area of the triangle a-m-b; near zero means the points are collinear
        // and no circle passes through them.
        var d = 2 * (a.X * (m.Y - b.Y) + m.X * (b.Y - a.Y) + b.X * (a.Y - m.Y));
        if (Math.Abs(d) < 1e-12)
            return null;
        // The circumcentre, the point equidistant from all three.
        var c = new Vec2((S(a) * (m.Y - b.Y) + S(m) * (b.Y - a.Y) + S(b) * (a.Y - m.Y)) / d,
            (S(a) * (b.X - m.X) + S(m) * (a.X - b.X) + S(b) * (m.X - a.X)) / d);
        double Ang(Vec2 q) => Math.Atan2(q.Y - c.Y, q.X - c.X);
        var start = Ang(a);
        var mid = Ang(m);
        var end = Ang(b);
        // If the middle angle lies between start and end the arc runs a→b; otherwise it is swapped
        // so the stored sweep still passes through m.
        return Geo.AngleInArc(mid, start, end)
            ? new Arc(c, (a - c).Length, start, end)
            : new Arc(c, (a - c).Length, end, start);
    }

    /// <summary>A readable name for the side a face normal points to — top,
    /// underside, or a compass direction as a face or a slope.</summary>
    public static string SideOf(Vec3 n)
    {
        // 0.999 leaves room for rounding in a normal that is meant to be vertical.
        if (n.Z > 0.999)
            return "top face";
        if (n.Z < -0.999)
            return "underside";
        // Shifted by 360 and taken mod 360 so Atan2's −180..180 lands in 0..360.
        var degrees = (Math.Atan2(n.Y, n.X) * 180 / Math.PI + 360) % 360;
        var compass = new[] { "east", "north-east", "north", "north-west", "west", "south-west", "south", "south-east" }
            // Each compass word covers a 45° sector centred on its direction; rounding 337.5° and
            // up gives 8, which the mod folds back to east.
            [(int)Math.Round(degrees / 45) % 8];
        // A normal tilted even slightly off the horizontal (|Z| above 0.02) is named a slope
        // rather than a face.
        return Math.Abs(n.Z) > 0.02 ? compass + " slope" : compass + " face";
    }

    /// <summary>The first void cutter of <paramref name="host"/> whose solid
    /// has a face at <paramref name="p"/> facing along <paramref name="n"/>.</summary>
    private static (Entity Cutter, BrepFace Face)? CutFaceAt(ICommandContext ctx, Entity host, Vec3 p, Vec3 n)
    {
        var model = ((IEdit)ctx).Model;
        foreach (var rel in model.RelationsOf(host.Id, "IfcRelInterferesElements").Where(x => x.Relating == host.Id))
            foreach (var id in rel.Related)
            {
                var cutter = model.Get(id);
                // Only void cutters carrying an operation are considered; the rest are skipped.
                if (cutter is null || !IsVoid(cutter) || cutter.Str("operation") is null)
                    continue;
                var solids = Geometry(cutter, model, ctx.Services)?.Parts.Select(x => x.Solid).ToList()
                    ?? new List<Solid>();
                if (solids.Count == 0)
                    continue;
                // The pick ray is cast against the reversed normal, so it finds the cutter face
                // lying opposite the host face at p.
                if (BrepPick.Face(solids, p, -n, Past, false) is { } face)
                    return (cutter, face);
            }

        return null;
    }

    private static void RegisterSubD(IModuleRegistry r)
    {
        r.Command("subdCreate", "SubD solid", SubDCreate);
        r.Command("subdEdit", "Edit SubD cage", SubDEdit);
        r.Command("subdOp", "Shape SubD cage", SubDOp);
        r.Command("subdSet", "SubD settings", SubDSet);

        // Read-only cage for the 3D editor to screen-edit, its points
        // mapped into world space.
        r.Query("studio.subdCage", (IQueryContext q, JsonObject a) =>
        {
            var e = q.Model.Get(a["id"]?.GetValue<string>() ?? "");
            // The cage is read in the local frame; every point below is mapped to world with the
            // same frame.
            if (e is null || e.Str("operation") != SubDOperation || CageOf(e.Attrs["cage"]) is not { } cage)
                return null;
            var (at, rot) = Frame(e);
            var built = SubDBuilt(e);
            var symmetry = SymmetryOf(e);

            // The border edges — those that only one face uses.
            var borders = new JsonArray();
            var count = new Dictionary<(int, int), int>();
            foreach (var f in cage.Faces)
                for (var i = 0; i < f.Length; i++)
                {
                    var va = f[i];
                    var vb = f[(i + 1) % f.Length];
                    // Ordering the pair makes an edge walked 2→5 in one face and 5→2 in its
                    // neighbour count as the same edge.
                    var key = (Math.Min(va, vb), Math.Max(va, vb));
                    count[key] = count.GetValueOrDefault(key) + 1;
                }

            // An edge seen once lies on a border; a closed cage gives an empty list.
            foreach (var ((va, vb), n) in count)
                if (n == 1) borders.Add(new JsonArray(va, vb));

            return new JsonObject
            {
                ["id"] = e.Id,
                ["points"] = new JsonArray(cage.Points.Select(p => (JsonNode?)Features.J(World(p, at, rot))).ToArray()),
                ["faces"] = new JsonArray(cage.Faces.Select(f =>
                    (JsonNode?)new JsonArray(f.Select(k => (JsonNode?)k).ToArray())).ToArray()),
                ["edges"] = new JsonArray(cage.Edges().Select(x =>
                    (JsonNode?)new JsonArray(x.Item1, x.Item2)).ToArray()),
                ["creases"] = new JsonArray(cage.Creases.Select(c =>
                    (JsonNode?)new JsonArray(c.A, c.B, c.Sharpness)).ToArray()),
                ["borders"] = borders,
                ["closed"] = cage.IsClosed,
                // The mirror axis in world space and the cage's
                // self-symmetric partner vertices.
                ["symmetry"] = symmetry is { } sym
                    ? new JsonObject { ["point"] = Features.J(World(sym.Point, at, rot)),
                                       ["normal"] = Features.J(Turn(sym.Normal, rot)) }
                    : null,
                ["partners"] = symmetry is { } pair
                    ? new JsonArray(SubD.Partners(cage, pair.Point, pair.Normal, 1e-6).Select(k =>
                        (JsonNode?)k).ToArray())
                    : null,
                ["level"] = built.Result?.Level,
                ["deviation"] = built.Result is { } br && double.IsFinite(br.Deviation)
                    ? Math.Round(br.Deviation, 9) : null,
                ["levels"] = e.NumOrNull("levels"),
                ["thickness"] = e.Num("thickness", 0),
                ["side"] = e.Str("side") ?? "out",
                ["problem"] = built.Problem
            };
        });
    }

    /// <summary>The refined body, cached per attrs object — a write replaces
    /// the attrs, so a changed cage or setting is refined afresh.</summary>
    private static Built SubDBuilt(Entity e)
    {
        if (_subd.TryGetValue(e.Attrs, out var hit))
            return hit;
        Built built;
        if (CageOf(e.Attrs["cage"]) is not { } cage)
            built = new Built(null, null, "The SubD solid's cage is missing.");
        else
        {
            // The build goes out under the "studio" tag; WriteCage's trial build passes null
            // instead, so only this one feeds the cache.
            var r = SubD.Build(cage, OptionsOf(e), "studio");
            if (r.Solid is null)
                built = new Built(null, r, r.Problem ?? "The cage could not be subdivided.");
            else
            {
                var (at, rot) = Frame(e);
                built = new Built(SolidBuilder.Transform(r.Solid, p => World(p, at, rot)), r, null);
            }
        }

        // Keyed on the attrs object itself, so failures are cached too and are not retried until a
        // write replaces the attrs.
        _subd.AddOrUpdate(e.Attrs, built);
        return built;
    }

    /// <summary>The refined solid and its failure message — the query and the
    /// renderer's particulars both read through the cached <see cref="Built"/>.</summary>
    private static (Solid? Solid, string? Problem) SubDBody(Entity e)
    {
        var built = SubDBuilt(e);
        return (built.Solid, built.Problem);
    }

    /// <summary>Whether the entity is a SubD surface — an open cage with no thickness.</summary>
    public static bool IsOpenSurface(Entity e) =>
        e.Str("operation") == SubDOperation && !(e.Num("thickness", 0) > 0)
        && CageOf(e.Attrs["cage"]) is { IsClosed: false };

    /// <summary>The refiner's dials from the entity. An older or a
    /// corrupt solid falls back to the defaults — four levels, no thickness, out.</summary>
    private static SubDOptions OptionsOf(Entity e) =>
        new(e.NumOrNull("levels") is { } l ? Math.Clamp((int)Math.Round(l), 1, 6) : 4,
            Past,
            200000,
            Math.Max(0, e.Num("thickness", 0)),
            SideOf(e.Str("side")));

    /// <summary>The outside dial's wire value to the refiner's.</summary>
    private static SubDSide SideOf(string? s) => s switch
    {
        "in" => SubDSide.In,
        "centre" or "center" => SubDSide.Centre,
        _ => SubDSide.Out
    };

    /// <summary>The cage out of its attrs form — <c>{points, faces}</c> — or
    /// <c>null</c> when it is not one.</summary>
    public static SubDCage? CageOf(JsonNode? n)
    {
        if (n is not JsonObject o || o["points"] is not JsonArray pts || o["faces"] is not JsonArray fs)
            return null;
        var points = new List<Vec3>(pts.Count);
        foreach (var p in pts)
        {
            // Any unreadable point or face index rejects the whole cage, unlike the tolerant
            // crease read below.
            if (Features.P(p) is not { } v) return null;
            points.Add(v);
        }

        var faces = new List<int[]>(fs.Count);
        foreach (var f in fs)
        {
            if (f is not JsonArray a) return null;
            var r = new int[a.Count];
            for (var k = 0; k < a.Count; k++)
            {
                if (Zensaren.Model.Json.Number(a[k]) is not { } v) return null;
                // Indices are truncated to int here; their range against the points is left to the
                // refiner's checks.
                r[k] = (int)v;
            }

            faces.Add(r);
        }

        var creases = new List<SubDCrease>();
        // An absent creases list reads as no creases, so cages written without one still load.
        if (o["creases"] is not JsonArray cs)
            cs = new();
        foreach (var c in cs)
        {
            // Tolerant — a half-written record skips rather than failing the read.
            if (c is not JsonArray a || a.Count < 3)
                continue;
            if (Zensaren.Model.Json.Number(a[0]) is not { } pa
                || Zensaren.Model.Json.Number(a[1]) is not { } pb
                || Zensaren.Model.Json.Number(a[2]) is not { } s)
                continue;
            creases.Add(new((int)pa, (int)pb, s));
        }

        return new SubDCage(points, faces, creases);
    }

    /// <summary>The attrs form of a cage — <c>{points, faces, creases}</c>;
    /// a crease's sharpness is capped at 10 and rounded to 9 dp.</summary>
    public static JsonObject CageJson(SubDCage c) => new()
    {
        ["points"] = new JsonArray(c.Points.Select(p => (JsonNode?)Features.J(p)).ToArray()),
        ["faces"] = new JsonArray(c.Faces.Select(f =>
            (JsonNode?)new JsonArray(f.Select(k => (JsonNode?)k).ToArray())).ToArray()),
        ["creases"] = new JsonArray(c.Creases.Select(x =>
            (JsonNode?)new JsonArray(
                x.A, x.B,
                Math.Round(Math.Min(x.Sharpness, 10), 9))).ToArray())
    };

    /// <summary>A refined body's own frame out of its entity — the cage's
    /// zero points land at <c>at</c>, rotated about +Z.</summary>
    private static (Vec3 At, double Rot) Frame(Entity e) =>
        (Features.P(e.Attrs["at"]) ?? Vec3.Zero, e.Num("rotation", 0) * Math.PI / 180);

    /// <summary>Rotate about +Z — the body's yaw.</summary>
    private static Vec3 Turn(Vec3 p, double rot)
    {
        var cos = Math.Cos(rot);
        var sin = Math.Sin(rot);
        return new(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos, p.Z);
    }

    /// <summary>A local cage point into world space.</summary>
    private static Vec3 World(Vec3 p, Vec3 at, double rot) => at + Turn(p, rot);

    /// <summary>A world point back into the body's local frame.</summary>
    private static Vec3 Local(Vec3 p, Vec3 at, double rot) => Turn(p - at, -rot);

    /// <summary>The per-body mirror axis out of its attrs form —
    /// <c>{"symmetry":{"point","normal"}}</c> — in the body's local frame,
    /// or <c>null</c> when absent or degenerate.</summary>
    private static (Vec3 Point, Vec3 Normal)? SymmetryOf(Entity e)
    {
        if (e.Attrs["symmetry"] is not JsonObject o
            || Features.P(o["point"]) is not { } p
            || Features.P(o["normal"]) is not { } n || !(n.Length > 1e-12))
            return null;
        return (p, n.Normalized());
    }

    /// <summary>The SubD solid with the given id, or a command error when
    /// the id names none.</summary>
    private static Entity SubDSolid(IModelView m, string? id)
    {
        var e = m.Get(id ?? "");
        if (e is null || e.Str("operation") != SubDOperation)
            throw new CommandException("Not a SubD solid.");
        return e;
    }

    /// <summary>Replace a SubD solid's cage once the cage is sound and refines
    /// under the solid's settings; <paramref name="more"/> may set further attrs.</summary>
    private static void WriteCage(ICommandContext ctx, Entity e, SubDCage cage, Action<JsonObject>? more = null)
    {
        // Structural cage faults are reported before any attrs are touched.
        if (SubD.Problem(cage) is { } problem)
            throw new CommandException(problem);
        // Cloning matters: the cache is keyed on the old attrs object, and a fresh one is what
        // makes the next read refine afresh.
        var attrs = e.CloneAttrs();
        attrs["cage"] = CageJson(cage);
        more?.Invoke(attrs);
        var next = new Entity(e.Id, e.Class, e.Name, attrs, e.PredefinedType);
        // The trial refine runs on a throwaway entity carrying the new attrs, so a cage that is
        // sound in shape but fails under this solid's levels, thickness or side is refused before
        // anything is written.
        if (SubD.Build(cage, OptionsOf(next), null).Problem is { } failure)
            throw new CommandException(failure);
        ((IEdit)ctx).Replace(e.With(null, attrs, null));
    }
}
