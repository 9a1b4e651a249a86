using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Rebar;

/// <summary>
/// Bars as 3-D tubes for the <c>bodies</c> gallery: one closed six-sided tube per bar centreline,
/// gathered into one mesh per colour under a triangle budget.
///
/// Inputs are the resolved 3-D centrelines (<see cref="Rebar3D.Bars"/>), the catalogue flag
/// <see cref="RebarSettings.ColorByDiameter"/> and, optionally, a view's graphic overrides, evaluated
/// once and handed in as a predicate. Copies of a rebar set are skipped here; sets are drawn through
/// <see cref="RebarSets.Chains"/>. A bar the view hides, or whose host it hides, is left out.
/// Colour is by diameter (<see cref="RebarShapes.ColorOf"/>) when the catalogue asks for it, otherwise black.
/// </summary>
public static class RebarBodies
{
    /// <summary>Triangle budget of one gallery product.</summary>
    public const int MaxTriangles = 2_000_000;
    /// <summary>
    /// TrianglesOf's constants 12 and 8 assume 6 sides (6·2 per segment and 4 per cap fan). Change
    /// them together.
    /// </summary>
    public const int Sides = 6;
    /// <summary>Default arc sample pitch, in degrees.</summary>
    public const double ArcStepDeg = 30.0;

    /// <summary>Registers the <c>bodies</c> query.</summary>
    public static void Register(IModuleRegistry r) => r.Query("bodies", (q, a) =>
    {
        // Non-string entries are dropped. A missing "ids" leaves null, which means no filter, not
        // an empty filter.
        var ids = (a["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet();
        Func<Entity, bool>? hides = null;
        RebarVisibility? vis = null;
        if ((string?)a["view"] is { } viewId)
        {
            // The named view's graphic overrides, evaluated once and passed in as a predicate.
            // "3d" resolves the platform's 3-D view; any other id must name a view. A view that
            // hides rebar as a category yields the empty gallery, flagged hidden.
            Entity view = viewId == "3d" ? GraphicsSets.As3dView(q.Model)
                : q.Model.Get(viewId) is { Class: "ZensarenView" } v ? v
                : throw new CommandException("Not a view.");
            // The probe entity has an empty id and no host, so only a category-wide rule for bars
            // can hide it.
            if (VisibilityGraphics.Of(q.Model, view).Hides(new Entity("", "ZensarenRebar", "Bar", new JsonObject(), null)))
            {
                // A category-hidden view returns zero triangles, not truncated, with "hidden" set
                // so the caller can tell it from an empty model.
                var empty = new Result([], 0, false).ToJson();
                empty["hidden"] = true;
                return empty;
            }
            vis = RebarVisibility.Of(q.Model, view);
            hides = vis.Hides;
        }
        return RebarBodies.Build(Chains(q.Model, q.Services, q.Geometry, RebarSettings.Of(q.Model),
            ids, hides, vis, ArcStepDeg), MaxTriangles).ToJson();
    });

    /// <summary>One chain: polyline points, tube diameter, colour and schedule metadata
    /// (mark, steel, role, host, source element and shape).</summary>
    public sealed record Chain(IReadOnlyList<Vec3> Points, double Diameter, string Color,
        int? Mark = null, string? Steel = null, string Role = "MAIN", string? Host = null, string? Source = null, string? Shape = null);

    /// <summary>
    /// The chains of one model: the rebar elements in model order, then per column its stirrups
    /// and longitudinal bars, then the rebar sets.
    /// </summary>
    /// <param name="geometry">element id → element geometry</param>
    /// <param name="st">source of the catalogue colour flag</param>
    /// <param name="ids">optional filter on element ids</param>
    /// <param name="hides">the view's graphic overrides; <c>null</c> shows everything</param>
    /// <param name="vis">the view's rebar visibility switches; <c>null</c> shows everything</param>
    /// <param name="arcStepDeg">arc sample pitch forwarded to <see cref="Rebar3D.Bars"/></param>
    public static IEnumerable<Chain> Chains(IModelView m, IServices? services, Func<string, ElementGeometry?> geometry, RebarSettings st,
        ISet<string>? ids = null, Func<Entity, bool>? hides = null, RebarVisibility? vis = null, double arcStepDeg = ArcStepDeg)
    {
        // Colour by diameter when the catalogue asks for it, otherwise black.
        string colorOf(double d) => !st.ColorByDiameter ? "#000000"
            : RebarShapes.ColorOf(d);
        foreach (var e in m.OfClass("ZensarenRebar"))
        {
            // && binds tighter than ||, so copies are always skipped and the id filter applies to
            // the rest.
            if (Rebar3D.IsCopy(e) || ids is not null && !ids.Contains(e.Id)) continue; // a set's copies are skipped
            // A host id that does not resolve to an element does not hide the bar.
            if (hides?.Invoke(e) is true
                || hides is not null && m.Get(e.Str("host") ?? "") is { } host && hides(host)) continue;  // the bar itself, then its host
            var spec = Rebars.SpecOf(e);
            foreach (var pts in Rebar3D.Bars(m, services, geometry, e, st, s => Sample(s, arcStepDeg), true))
                yield return new Chain(pts, spec.Diameter, colorOf(spec.Diameter), Rebars.Mark(e), e.Str("steel"),
                    (spec.Shape is "stirrup" or "tie") ? "LIGATURE" : "MAIN", e.Str("host"), e.Id, spec.Shape);
        }
        // Built once outside the column loop and shared by every ColumnBars.Of call.
        var bases = new ColumnBars.Bases(m);  // the column corners, resolved once
        foreach (var e in TypeStirrups.Members(m))
        {
            if (ids is not null && !ids.Contains(e.Id)) continue;
            if (hides?.Invoke(e) is true) continue;
            // Stirrups: every station of the column, each loop one closed polygon.
            if (vis is not { Stirrups: true } && TypeStirrups.Of(m, e, services) is { } ls)
            {
                double dd = ls.Spec.Diameter;
                // An empty parameter map, because Stirrup fills in a and b per loop.
                var spec = new RebarSpec("stirrup", new System.Collections.Generic.Dictionary<string, double>(), null, dd);
                // One chain per loop per station, so a column gives stations × loops stirrup
                // tubes.
                foreach (double h in ls.Stations) foreach (var loop in ls.LoopsAt(h))
                    yield return new Chain(Stirrup(loop, spec, arcStepDeg), dd, colorOf(dd), null, null, "LIGATURE", e.Id, e.Id, "stirrup");
            }
            // Longitudinal bars: straight between their corners, bar by bar.
            if (vis is not { Longitudinal: true } && ColumnBars.Of(m, e, bases, services) is { } bs)
                foreach (var pts in bs.Bars)
                    yield return new Chain(pts, bs.Spec.Diameter, colorOf(bs.Spec.Diameter), null, null, "MAIN", e.Id, e.Id, "straight");
        }
        // Rebar sets: the main and every copy.
        if (vis is not { Sets: true })
            foreach (var c in RebarSets.Chains(m, geometry, st, ids, hides)) yield return c;
    }

    /// <summary>All legs of one stirrup loop as one polygon: the shape's outline for the loop's a × b,
    /// mapped to <c>P(x,y) = corner0 + x·U + y·V</c>.</summary>
    /// <param name="loop">the stirrup's a×b polygon at that station (<see cref="TypeStirrups.Loop"/>)</param>
    public static Vec3[] Stirrup(TypeStirrups.Loop loop, RebarSpec spec, double arcStepDeg = ArcStepDeg)
    {
        // A unit axis along each side of the loop.
        var c0 = loop.Corners[0];
        // U and V are unit vectors only if A and B are the side lengths from corner 0 to corners 1
        // and 3.
        var u = (loop.Corners[1] - c0) * (1 / loop.A);
        var v = (loop.Corners[3] - c0) * (1 / loop.B);
        // The shape is drawn in its own a × b frame, then mapped onto the loop's corners by the
        // Select.
        return Sample(RebarShapes.Segments(spec with { Params = new System.Collections.Generic.Dictionary<string, double> { ["a"] = loop.A, ["b"] = loop.B } }), arcStepDeg)
            .Select(p => c0 + u * p.X + v * p.Y).ToArray();
    }

    /// <summary>Polyline points from segments at the default arc pitch.</summary>
    public static List<Vec2> Sample(IReadOnlyList<Seg> segs) => Sample(segs, ArcStepDeg);

    /// <summary>Polyline points from segments: a straight segment gives its two endpoints, an arc is
    /// sampled in steps of about <paramref name="arcStepDeg"/>; adjacent duplicate points are dropped.</summary>
    public static List<Vec2> Sample(IReadOnlyList<Seg> segs, double arcStepDeg)
    {
        var o = new List<Vec2>();
        // Tolerance 1e-9, the same one Distinct uses for 3-D points.
        void push(Vec2 p) { if (o.Count == 0 || (o[^1] - p).Length > 1e-9) o.Add(p); }
        foreach (var s in segs)
        {
            if (s is SegLine l) { push(l.A); push(l.B); continue; }
            if (s is not SegArc a) continue;
            // Never below 3 steps.
            int steps = System.Math.Max(3, (int)System.Math.Ceiling(System.Math.Abs(a.Sweep) / (arcStepDeg * System.Math.PI / 180)));
            // j runs through steps inclusive, so both arc ends are emitted. push drops the one
            // that repeats the previous segment's end.
            for (int j = 0; j <= steps; j++) push(a.At((double)j / steps));
        }
        return o;
    }

    /// <summary>One mesh per colour, as flat vertex positions and triangle indices.</summary>
    public sealed record Group(string Color, float[] Positions, int[] Indices)
    { public int Triangles => Indices.Length / 3; }

    /// <summary>The gallery product: per-colour meshes, the triangle count and whether the budget cut it short.</summary>
    public sealed record Result(IReadOnlyList<Group> Groups, int Triangles, bool Truncated)
    {
        public JsonObject ToJson() => new()
        {
            ["groups"] = new JsonArray(Groups.Select(g => (JsonNode?)new JsonObject
            {
                ["color"] = g.Color,
                ["positions"] = JsonValue.Create(g.Positions, RebarJson.Default.SingleArray),
                ["indices"] = JsonValue.Create(g.Indices, RebarJson.Default.Int32Array),
            }).ToArray()),
            ["triangles"] = Triangles,
            ["truncated"] = Truncated,
        };
    }

    /// <summary>Per-colour meshes over the given chains, in first-seen colour order. The first chain whose
    /// tube would exceed the triangle budget stops the build and sets <c>Truncated</c>.</summary>
    public static Result Build(IEnumerable<Chain> chains, int cap = MaxTriangles)
    {
        // Dictionary enumeration order is not relied upon. order records the first-seen colour
        // sequence used for the output groups.
        var groups = new Dictionary<string, (List<float> pos, List<int> ind)>();
        var order = new List<string>();
        int budget = 0; bool truncated = false;
        foreach (var c in chains)
        {
            // Zero-length steps are dropped first. Tube normalises each step direction, and a
            // repeated point would give a degenerate direction there.
            var pts = Distinct(c.Points);
            if (pts.Count < 2) continue;
            // Counted from the deduplicated points, so the budget matches exactly what Tube emits.
            // For example, 3 points give 12·2 + 8 = 32 triangles.
            int need = TrianglesOf(pts.Count);
            // Break, not continue: the result is always a prefix of the chain order, and a later
            // small chain never fills the space a big one was refused.
            if (budget + need > cap) { truncated = true; break; }
            if (!groups.TryGetValue(c.Color, out var g)) { g = groups[c.Color] = (new List<float>(), new List<int>()); order.Add(c.Color); }
            Tube(pts, c.Diameter / 2, g.pos, g.ind);
            budget += need;
        }
        var gs = order.Select(c => new Group(c, groups[c].pos.ToArray(), groups[c].ind.ToArray())).ToList();
        // Triangles reports what was built, never the refused chain's count.
        return new Result(gs, budget, truncated);
    }

    /// <summary>Triangle count of the tube over <paramref name="points"/> ≥ 2: 12 per segment (6 sides × 2) + 4 per cap.</summary>
    public static int TrianglesOf(int points) => 12 * (points - 1) + 8;

    static List<Vec3> Distinct(IReadOnlyList<Vec3> pts)
    {
        var o = new List<Vec3>(pts.Count);
        foreach (var p in pts) if (o.Count == 0 || (o[^1] - p).Length > 1e-9) o.Add(p);
        return o;
    }

    /// <summary>A closed, 6-sided tube over the polyline: one ring of vertices per point, each end capped by a fan over its ring.</summary>
    public static void Tube(IReadOnlyList<Vec3> pts, double radius, List<float> positions, List<int> indices)
    {
        int n = pts.Count;
        if (n < 2) return;
        var dir = new Vec3[n - 1];
        for (int i = 0; i < n - 1; i++) dir[i] = (pts[i + 1] - pts[i]).Normalized();
        // Parallel-transport the ring normal so there is no twist along the run; seed it away
        // from the first tangent so the cross product cannot be degenerate.
        Vec3 seed = System.Math.Abs(dir[0].Z) > 0.9 ? new Vec3(1, 0, 0) : Vec3.UnitZ;
        var n0 = Vec3.Cross(dir[0], seed).Normalized();
        // Vertex indices are offset by what the colour group already holds, because many tubes
        // share one positions and indices list.
        int baseIdx = positions.Count / 3;
        const int Sides = RebarBodies.Sides;
        for (int i = 0; i < n; i++)
        {
            // At an interior point the tangent is the sum of the incoming and outgoing directions,
            // so the ring bisects the bend.
            var t = i == 0 ? dir[0] : i == n - 1 ? dir[n - 2] : (dir[i - 1] + dir[i]);
            // A full reversal makes that sum vanish; the outgoing direction is used instead.
            if (t.Length < 1e-9) t = dir[i];
            t = t.Normalized();
            // Projects the previous ring's normal onto the plane across the new tangent. Carrying
            // it forward this way keeps consecutive rings from twisting.
            var u = n0 - t * Vec3.Dot(n0, t);
            // The projection collapses when the tangent is parallel to the carried normal. A fresh
            // normal is then built from a fixed axis, as for the seed.
            u = u.Length > 1e-9 ? u.Normalized() : Vec3.Cross(t, Math.Abs(t.Z) > 0.9 ? new Vec3(1, 0, 0) : Vec3.UnitZ).Normalized();
            n0 = u;
            var v = Vec3.Cross(t, u);
            for (int s = 0; s < Sides; s++)
            {
                var a = Math.PI * 2 * s / Sides;
                var p = pts[i] + u * (radius * Math.Cos(a)) + v * (radius * Math.Sin(a));
                positions.Add((float)p.X); positions.Add((float)p.Y); positions.Add((float)p.Z);
            }
        }
        // sides
        for (int i = 0; i < n - 1; i++)
        {
            for (int s = 0; s < Sides; s++)
            {
                // Ring i holds vertices i·Sides … i·Sides+Sides−1. b wraps to 0 after the last
                // side so the ring closes. c and d are the matching vertices on ring i+1.
                int a = baseIdx + i * Sides + s, b = baseIdx + i * Sides + ((s + 1) % Sides);
                int c = a + Sides, d = b + Sides;
                indices.Add(a); indices.Add(b); indices.Add(d); indices.Add(a); indices.Add(d); indices.Add(c);
            }
        }
        // end caps, triangle fans over the first and the last ring
        for (int s = 1; s < Sides - 1; s++) { indices.Add(baseIdx); indices.Add(baseIdx + s + 1); indices.Add(baseIdx + s); }
        int eb = baseIdx + (n - 1) * Sides;
        // Same fan as the start cap but with reversed winding. The two caps look down the tube
        // from opposite ends.
        for (int s = 1; s < Sides - 1; s++) { indices.Add(eb); indices.Add(eb + s); indices.Add(eb + s + 1); }
    }
}
