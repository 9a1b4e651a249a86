using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Rebar;

/// <summary>
/// Bar shapes — parametric profile catalogue and geometry.
/// Each shape draws its profile from its vertices; bends are rounded by the bend radius
/// (mandrel/2 + d/2), hooks are 12d/10d/5d by their angle.
/// </summary>
public static class RebarShapes
{
    /// <summary>Steel grade initially offered.</summary>
    public const string DefaultSteel = "SD40";

    /// <summary>Density of steel (kg/m³).</summary>
    public const double SteelDensity = 7850;

    /// <summary>Hook angle (175°) from which a hook is drawn as a half turn —
    /// an arc from the end and a straight leg — rather than as a straight bent piece.</summary>
    public const double HalfTurn = 175;

    /// <summary>Mandrel by the older convention: 4d up to 16 mm, then 7d.</summary>
    public static double Mandrel(double d) => d <= 0.016000001 ? 4 * d : 7 * d;

    /// <summary>Bend radius at the bar centreline: half of mandrel plus diameter.</summary>
    public static double BendRadius(double d) => (Mandrel(d) + d) / 2;
    public const string LongitudinalLayer = "Bare_Longitudinale";
    public const string StirrupLayer = "Etrieri";
    public const string AnnotationLayer = "Adnotatii";

    /// <summary>Mandrel of the bar, recovered from its centreline bend radius.</summary>
    public static double MandrelOf(RebarSpec s) =>
        System.Math.Max(0, 2 * RadiusOf(s) - s.Diameter);

    /// <summary>Hook length by its angle: up to 90° ⇒ 12d, up to 135° ⇒ 10d, above ⇒ 5d; at least 5 cm.</summary>
    public static double HookLength(double d, double angle) =>
        System.Math.Max(0.05, angle <= 90.000000001 ? 12 * d : (angle <= 135.000000001 ? 10 * d : 5 * d));

    // kg per metre (kg/m).
    public static double MassPerMetre(double d) =>
        System.Math.PI * (d * 1000) * (d * 1000) / 4 * 1e-6 * SteelDensity;

    // Display colour per diameter.
    public static string ColorOf(double d)
    {
        // Diameters are matched by whole millimetres, so 0.0119 m rounds to 12.
        int mm = (int)System.Math.Round(d * 1000);
        return mm switch
        {
            6  => "#7c3aed",              // violet
            8  => "#1d4ed8",              // blue (dark)
            10 => "#0369a1",              // blue
            12 => "#0f766e",              // aquamarine
            14 => "#15803d",              // green
            16 => "#ca8a04",              // yellow
            18 => "#c2410c",              // orange
            20 => "#b91c1c",              // red
            22 => "#be185d",              // pink
            25 => "#6d28d9",              // purple
            28 => "#0e7490",              // bright aqua
            32 => "#78350f",              // brown
            _  => "#000000",              // other diameters: black
        };
    }

    // Diameter ladder and steel grades offered.
    public static readonly double[] Diameters =
        { .006, .008, .009, .010, .012, .014, .015, .016, .018, .019, .020, .022, .025, .028, .032, .036, .040 };
    public static readonly string[] Steels =
        { "SD40", "SD30", "SD50", "SR24", "B500C", "B500B", "BST 500S", "PC52", "OB37" };

    static double P(IReadOnlyDictionary<string, double> p, string k, double d) =>
        p.TryGetValue(k, out var v) ? v : d;

    static readonly ShapeParam A = new("a", "a", 0.8, 0.05), B = new("b", "b", 0.4, 0.05);

    // Catalogue of shapes: parameters, layer, default diameter, profile, grips and born hooks.
    public static readonly IReadOnlyList<ShapeDef> Catalogue =
    [
        new ShapeDef("straight", "Straight bar", new[] { new ShapeParam("length", "Length", 1, 0.05) },
            "Bare_Longitudinale",
            0.012,
            p => new[] { new Vec2(0, 0), new Vec2(P(p, "length", 1), 0) },
            p => new[] { new ShapeGrip("end", new Vec2(P(p, "length", 1), 0), "length", 'x') },
            null,
            false),

        new ShapeDef("L", "L bar", new[] { A, B },
            "Bare_Longitudinale",
            0.012,
            p => new[]
            {
                new Vec2(0, 0), new Vec2(P(p, "a", 0.8), 0), new Vec2(P(p, "a", 0.8), P(p, "b", 0.4))
            },
            p => new[]
            {
                new ShapeGrip("corner", new Vec2(P(p, "a", 0.8), 0), "a", 'x'),
                new ShapeGrip("tip", new Vec2(P(p, "a", 0.8), P(p, "b", 0.4)), "b", 'y')
            },
            null,
            false),

        new ShapeDef("U", "U bar", new[]
            {
                new ShapeParam("a", "a", 0.6, 0.05), new ShapeParam("b", "b", 0.5, 0.05),
            },
            "Bare_Longitudinale",
            0.012,
            p => new[]
            {
                new Vec2(0, P(p, "b", 0.5)), new Vec2(0, 0),
                new Vec2(P(p, "a", 0.6), 0), new Vec2(P(p, "a", 0.6), P(p, "b", 0.5))
            },
            p => new[]
            {
                new ShapeGrip("width", new Vec2(P(p, "a", 0.6), 0), "a", 'x'),
                new ShapeGrip("height", new Vec2(P(p, "a", 0.6), P(p, "b", 0.5)), "b", 'y')
            },
            null,
            false),

        new ShapeDef("stirrup", "Stirrup", new[]
            {
                new ShapeParam("a", "Width a", 0.4, 0.05), new ShapeParam("b", "Height b", 0.6, 0.05),
            },
            "Etrieri",
            0.008,
            p => new[]
            {
                new Vec2(0, P(p, "b", 0.6)), new Vec2(P(p, "a", 0.4), P(p, "b", 0.6)),
                new Vec2(P(p, "a", 0.4), 0), new Vec2(0, 0), new Vec2(0, P(p, "b", 0.6))
            },
            p => new[]
            {
                new ShapeGrip("width", new Vec2(P(p, "a", 0.4), P(p, "b", 0.6) / 2), "a", 'x'),
                new ShapeGrip("height", new Vec2(P(p, "a", 0.4) / 2, P(p, "b", 0.6)), "b", 'y')
            },
            d => (new Hook(135, HookLength(d, 135), true), new Hook(135, HookLength(d, 135), true)),
            false),

        new ShapeDef("tie", "Tie", new[] { new ShapeParam("height", "Height", 0.6, 0.05) },
            "Etrieri",
            0.008,
            p => new[] { new Vec2(0, 0), new Vec2(0, P(p, "height", 0.6)) },
            p => new[] { new ShapeGrip("end", new Vec2(0, P(p, "height", 0.6)), "height", 'y') },
            null,
            false),

        new ShapeDef("polyline", "Polyline bar", new[] { new ShapeParam("bendRadius", "Bend radius", 0.04, 0) },
            "Bare_Longitudinale",
            0.012,
            _ => new[] { new Vec2(0, 0), new Vec2(0.6, 0), new Vec2(0.6, 0.4), new Vec2(1, 0.4) },
            _ => [],
            null,
            true),

        new ShapeDef("dot", "Bar in section", new[] { new ShapeParam("length", "Bar length", 1, 0.05) },
            "Bare_Longitudinale",
            0.012,
            _ => [],
            _ => [],
            null,
            false),
    ];

    // Looks a shape up by its code, in the catalogue and then among the data-defined shapes.
    public static ShapeDef Def(string code) =>
        Catalogue.FirstOrDefault(s => s.Code == code)
        ?? RebarShapeData.Find(code)
        ?? throw new Platform.CommandException(
            $"„{code}” is not a bar shape ({string.Join(", ", Catalogue.Select(s => s.Code))}).");

    public static bool IsShape(string code) =>
        code is not null && (Catalogue.Any(s => s.Code == code) || RebarShapeData.Find(code) is not null);

    public static double RadiusOf(RebarSpec s) =>
        s.BendRadius ?? (s.Shape == "polyline" && s.Params.TryGetValue("bendRadius", out var r)
            ? r : BendRadius(s.Diameter));

    // Nominal points — the shape's vertices plus the straight end of each bent hook below a half turn.
    public static List<Vec2> Nominal(RebarSpec s)
    {
        var def = Def(s.Shape);
        // Free-vertex shapes use the bar's own vertices only when there are at least two;
        // otherwise they fall back to the catalogue default profile.
        var pts = new List<Vec2>(def.FreeVertices && s.Vertices is { Count: >= 2 } v
            ? v : def.Vertices(s.Params));
        if (pts.Count < 2) return pts;

        // Bent hook: straight piece at its angle, swept from the first/last segment.
        var (hs, he) = HooksOf(s);
        if (hs is { Angle: < HalfTurn } bs && bs.Length > 1e-9)
        {
            var t = (pts[1] - pts[0]).Normalized();
            pts.Insert(0, pts[0] + Rot(-t, (bs.Flip ? 1 : -1) * bs.Angle * System.Math.PI / 180) * bs.Length);
        }
        if (he is { Angle: < HalfTurn } e2 && e2.Length > 1e-9)
        {
            var t = (pts[^1] - pts[^2]).Normalized();
            pts.Add(pts[^1] + Rot(t, (e2.Flip ? -1 : 1) * e2.Angle * System.Math.PI / 180) * e2.Length);
        }
        return pts;
    }

    public static (Hook? local, Hook? general) HooksOf(RebarSpec s)
    {
        // A shape without born hooks yields (null, null), so only the bar's own hooks can apply.
        var born = Def(s.Shape).BornHooks?.Invoke(s.Diameter) ?? (null, null);
        // An own hook of 0° (or negative) means no hook; without an own hook the born one applies.
        static Hook? Pick(Hook? own, Hook? bornHook) => own is null ? bornHook : own.Angle <= 0 ? null : own;
        return (Pick(s.Start, born.Item1), Pick(s.End, born.Item2));
    }

    // Length along the nominal points (vertex arcs not deducted), plus the half-turn hooks.
    public static double Length(RebarSpec s)
    {
        // A dot is a bar in section: its axial length is in `length`, it has no points.
        if (s.Shape == "dot") return s["length"];
        var pts = Nominal(s);
        double total = 0;
        for (int i = 0; i + 1 < pts.Count; i++) total += (pts[i + 1] - pts[i]).Length;
        var (hs, he) = HooksOf(s);
        foreach (var hk in new[] { hs, he })
            if (hk is { Angle: >= HalfTurn }) total += System.Math.PI * RadiusOf(s) + hk.Length;
        return total;
    }

    // Segments of the profile, bends rounded, with the half-turn hook at each end.
    public static List<Seg> Segments(RebarSpec s)
    {
        // A stirrup ignores Nominal and Fillet entirely; its closed outline and hooks come from
        // Stirrup.
        if (s.Shape == "stirrup") return Stirrup(s);
        var pts = Nominal(s);
        double r = RadiusOf(s);
        if (pts.Count < 2) return new();
        var segs = Fillet(pts, r);
        var (hs, he) = HooksOf(s);
        if (he is { Angle: >= HalfTurn } hei)          // half turn: drawn from the end point
            segs.AddRange(HalfTurnHook(pts[^1], (pts[^1] - pts[^2]).Normalized(), r, hei));
        if (hs is { Angle: >= HalfTurn } hsi)
            segs.InsertRange(0, HalfTurnHook(pts[0], (pts[0] - pts[1]).Normalized(), r, hsi with { Flip = !hsi.Flip })
                .AsEnumerable().Reverse().Select(Reversed));
        return segs;
    }

    // Stirrup geometry: closed a×b rectangle at the bar centreline (x right, y up),
    // corners rounded by r ≤ min(a,b)/2; both hooks at the top-left corner,
    // their straight legs along the 45° diagonal into the body.
    public static List<Seg> Stirrup(RebarSpec s)
    {
        double a = s["a"], b = s["b"];
        // The radius is capped just under half the shorter side so that the opposite corner arcs
        // never meet or overlap; the 1e-6 keeps the straight wings from collapsing to zero length.
        double r = System.Math.Min(RadiusOf(s), System.Math.Min(a, b) / 2 - 1e-6);
        var (hs, he) = HooksOf(s);
        var segs = new List<Seg>();
        var c = new Vec2(r, b - r);                          // top-left corner centre
        var diag = new Vec2(1, -1) * (1 / System.Math.Sqrt(2));
        bool hooked = hs is not null || he is not null;
        // When only one hook is present, its length is used for both legs, so a hooked stirrup
        // always has two legs.
        double la = hs?.Length ?? he?.Length ?? 0, lb = he?.Length ?? hs?.Length ?? 0;
        double half = System.Math.PI / 4;                    // 45°
        if (hooked)
        {
            // The first hook leg runs in along the diagonal, then the arc turns down to the left wing.
            var p0 = c + new Vec2(System.Math.Cos(half), System.Math.Sin(half)) * r;
            segs.Add(new SegLine(p0 + diag * la, p0));       // straight diagonal
            segs.Add(new SegArc(c, r, half, 3 * half));      // 135° arc to the left wing
        }
        else segs.Add(new SegArc(c, r, System.Math.PI / 2, System.Math.PI / 2));

        segs.Add(new SegLine(new Vec2(0, b - r), new Vec2(0, r)));                  // left wing
        segs.Add(new SegArc(new Vec2(r, r), r, System.Math.PI, System.Math.PI / 2));
        segs.Add(new SegLine(new Vec2(r, 0), new Vec2(a - r, 0)));
        segs.Add(new SegArc(new Vec2(a - r, r), r, 3 * System.Math.PI / 2, System.Math.PI / 2));
        segs.Add(new SegLine(new Vec2(a, r), new Vec2(a, b - r)));                  // right wing
        segs.Add(new SegArc(new Vec2(a - r, b - r), r, 0, System.Math.PI / 2));
        segs.Add(new SegLine(new Vec2(a - r, b), new Vec2(r, b)));                  // top panel
        if (hooked)
        {
            segs.Add(new SegArc(c, r, System.Math.PI / 2, 3 * half));           // 135° arc round the corner
            // 5·45° = 225° is where the closing arc ends; the leg starts there and runs along the
            // same diagonal as the opening leg, into the body.
            var p5 = c + new Vec2(System.Math.Cos(5 * half), System.Math.Sin(5 * half)) * r;
            segs.Add(new SegLine(p5, p5 + diag * lb));       // closing hook leg along the diagonal
        }
        return segs;
    }

    // Half-turn end hook: a 180° arc of radius r from the end `e` (outward direction `u`),
    // then a straight leg of the hook's length running back along the bar.
    static List<Seg> HalfTurnHook(Vec2 e, Vec2 u, double r, Hook h)
    {
        // The arc centre lies one radius to the side of the end point; the leg starts on the far
        // side of the 180° arc, 2r away, and runs back opposite to u.
        var perp = h.Flip ? -u.Perp : u.Perp;
        var c = e + perp * r;
        double a0 = System.Math.Atan2(e.Y - c.Y, e.X - c.X);
        var end = e + perp * (2 * r);
        return new List<Seg>
        {
            new SegArc(c, r, a0, h.Flip ? -System.Math.PI : System.Math.PI),
            new SegLine(end, end - u * h.Length)
        };
    }

    // The same segment traversed from its end back to its start.
    static Seg Reversed(Seg seg)
    {
        if (seg is SegLine l) return new SegLine(l.B, l.A);
        if (seg is not SegArc a) return seg;
        var e = a.At(1);
        return new SegArc(a.C, a.R, System.Math.Atan2(e.Y - a.C.Y, e.X - a.C.X), -a.Sweep);
    }

    // Geometric length along the actual centreline, hooks included (drawing units).
    public static double TrueLength(RebarSpec s) =>
        s.Shape == "dot" ? s["length"] : Segments(s).Sum(x => x.Length);

    public static List<Seg> Fillet(IReadOnlyList<Vec2> pts, double r)
    {
        var segs = new List<Seg>();
        var cur = pts[0];
        for (int i = 1; i + 1 < pts.Count; i++)
        {
            var p = pts[i];
            var d1 = (p - cur).Normalized();
            var d2 = (pts[i + 1] - p).Normalized();
            double cross = Vec2.Cross(d1, d2);
            // Atan2 of |cross| and dot gives the unsigned turn angle; the sign of cross only
            // chooses the arc's side and sweep direction.
            double ang = System.Math.Atan2(System.Math.Abs(cross), Vec2.Dot(d1, d2));   // turn ∈ [0, π]
            double t = r * System.Math.Tan(ang / 2);
            // A turn of nearly 180° would need an infinite tangent length (tan 90°), so a reversal
            // is drawn as a sharp point instead of an arc.
            bool back = System.Math.PI - ang < 1e-6;            // reversal point: straight until the end, no arc needed
            // Also skipped when the tangent length t exceeds either neighbouring segment: the arc
            // would overrun the vertex beyond it. Example: r = 0.04 and a 90° turn give t = 0.04,
            // so both legs must be at least 4 cm long.
            if (r <= 1e-9 || ang < 1e-6 || back || t > (p - cur).Length + 1e-9 || t > (pts[i + 1] - p).Length + 1e-9)
            { segs.Add(new SegLine(cur, p)); cur = p; continue; }
            var tin = p - d1 * t;
            if ((tin - cur).Length > 1e-9) segs.Add(new SegLine(cur, tin));
            var perp = cross > 0 ? d1.Perp : -d1.Perp;
            var ctr = tin + perp * r;
            double a0 = System.Math.Atan2(tin.Y - ctr.Y, tin.X - ctr.X);
            segs.Add(new SegArc(ctr, r, a0, cross > 0 ? ang : -ang));
            // The next segment starts at the exit tangent point, so the following straight piece
            // is shortened by t on this side as well.
            cur = p + d2 * t;
        }
        if ((pts[^1] - cur).Length > 1e-9) segs.Add(new SegLine(cur, pts[^1]));
        return segs;
    }

    // Placement: rotation and mirroring of local points and segments about the insertion point.

    public static Vec2 Place(RebarSpec s, Vec2 at, Vec2 p) =>
        at + Rot(new Vec2(s.MirrorX ? -p.X : p.X, s.MirrorY ? -p.Y : p.Y), s.Rotation * System.Math.PI / 180);

    public static Vec2 Local(RebarSpec s, Vec2 at, Vec2 p)
    {
        // Inverse of Place: first undo the rotation, then the mirroring, the reverse of the order
        // Place applies them. Mirroring is its own inverse.
        var q = Rot(p - at, -s.Rotation * System.Math.PI / 180);
        return new Vec2(s.MirrorX ? -q.X : q.X, s.MirrorY ? -q.Y : q.Y);
    }

    public static Seg Place(RebarSpec s, Vec2 at, Seg seg)
    {
        if (seg is SegLine l) return new SegLine(Place(s, at, l.A), Place(s, at, l.B));
        if (seg is not SegArc a) return seg;
        var c = Place(s, at, a.C); var a0 = Place(s, at, a.At(0));
        // A single mirror reverses orientation, so the arc's sweep changes sign; two mirrors
        // amount to a rotation and keep it. The start angle is taken from the placed start point
        // rather than rotated, which already accounts for mirroring.
        bool flip = s.MirrorX ^ s.MirrorY;
        return new SegArc(c, a.R, System.Math.Atan2(a0.Y - c.Y, a0.X - c.X), flip ? -a.Sweep : a.Sweep);
    }

    // Chain: segments flattened to a polyline, arcs sampled in steps of at most 7.5°.

    public static List<Vec2> Chain(IReadOnlyList<Seg> segs)
    {
        var pts = new List<Vec2>();
        // Points closer than 1e-9 to the previous one are dropped, so shared segment ends appear
        // once.
        void Add(Vec2 p) { if (pts.Count == 0 || (pts[^1] - p).Length > 1e-9) pts.Add(p); }
        foreach (var e in segs)
        {
            if (e is SegLine l) { Add(l.A); Add(l.B); continue; }
            if (e is not SegArc a) continue;        // other segment kinds are skipped
            // The step count is the sweep divided by 7.5° in radians, rounded up and never below
            // 2. Example: a 90° arc gives 12 steps and 13 points.
            int steps = System.Math.Max(2, (int)System.Math.Ceiling(System.Math.Abs(a.Sweep) / 0.1308996938995747));   // 7.5°
            for (int i = 0; i <= steps; i++) Add(a.At((double)i / steps));
        }
        return pts;
    }

    // Bounding box of the nominal points; a bar without points gets a square of its diameter.

    public static (Vec2 min, Vec2 max) Extent(RebarSpec s)
    {
        var pts = Nominal(s);
        // A bar with no points, such as a dot, gets a box one diameter across, centred on the
        // origin.
        if (pts.Count == 0) { double h = s.Diameter / 2; return (new(-h, -h), new(h, h)); }
        return (new(pts.Min(p => p.X), pts.Min(p => p.Y)), new(pts.Max(p => p.X), pts.Max(p => p.Y)));
    }

    // Grips — grip points of a shape (selected bar) and inverse transform of a dragged position back to the parameter:
    // the shape supplies the grips and their parameter; the inversion of its rotation/mirroring belongs to the manipulation machinery.
    public static List<ShapeGrip> Grips(RebarSpec s)
    {
        var def = Def(s.Shape);
        return def.FreeVertices
            ? (s.Vertices ?? def.Vertices(s.Params)).Select((p, i) => new ShapeGrip($"v{i}", p, "", 'f')).ToList()
            : [.. def.Grips(s.Params)];
    }

    /// <summary>Applies a grip's displaced local position to the bar's parameters, returning the updated spec.</summary>
    public static RebarSpec Apply(RebarSpec s, string key, Vec2 local)
    {
        var def = Def(s.Shape);
        if (def.FreeVertices)                              // vertex grip "v<i>"
        {
            var verts = new List<Vec2>(s.Vertices ?? def.Vertices(s.Params));
            // Keys that are malformed or out of range leave the vertices unchanged, yet the spec
            // still comes back with explicit Vertices set.
            if (key.Length > 1 && key[0] == 'v' && int.TryParse(key.AsSpan(1), out var i) && i >= 0 && i < verts.Count)
                verts[i] = local;
            return s with { Vertices = verts };
        }
        var grip = def.Grips(s.Params).FirstOrDefault(g => g.Key == key)
                   ?? throw new Platform.CommandException($"The bar has no grip „{key}”.");
        // The dragged coordinate is clamped to the parameter's minimum and rounded to 4 decimals,
        // i.e. 0.1 mm in metres.
        double dragged = System.Math.Max(def.Params.First(p => p.Key == grip.Param).Min,
            grip.Axis == 'x' ? local.X : local.Y);
        return s with { Params = new Dictionary<string, double>(s.Params) { [grip.Param] = System.Math.Round(dragged, 4) } };
    }

    /// <summary>2D rotation by <paramref name="a"/> radians.</summary>
    public static Vec2 Rot(Vec2 v, double a)
    {
        double c = System.Math.Cos(a), si = System.Math.Sin(a);
        return new Vec2(v.X * c - v.Y * si, v.X * si + v.Y * c);
    }

    /// <summary>Length in millimetres, for display.</summary>
    public static string Mm(double m) => Model.Numbers.Mm(m);

    /// <summary>Bar diameter, „Ø14”.</summary>
    public static string Dia(double d) => "Ø" + Model.Numbers.Mm(d);

    /// <summary>Bar diameter; a notation other than the default may reword it.</summary>
    public static string Dia(double d, Platform.Notation? n) =>
        n is not null && !ReferenceEquals(n, RebarNotation.Default)
            ? n.Format("diameter", k => k == "d" ? Model.Numbers.Mm(d) : null)
            : Dia(d);
}
