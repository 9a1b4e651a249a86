using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Walls whose thickness diminishes towards the top: the
/// height and plan stay, one layer of the type's stack (the Taper
/// layer) changes its thickness over the height, and one face of the
/// wall stays plumb. Sections, envelope and openings follow it.</summary>
public static class WallTaper
{
    /// <summary>Thickness at the wall's top (m) — the wall's own
    /// key, or the type's.</summary>
    public const string Key = "thicknessTop";

    /// <summary>Which of the wall's faces stays plumb while the
    /// taper runs: first or last.</summary>
    public const string FaceKey = "plumbFace";

    /// <summary>The layer that tapers, its index in the stack; the
    /// core tapers when none is named or the index is missing.</summary>
    public const string LayerKey = "taperLayer";

    public const string First = "first";
    public const string Last = "last";

    /// <summary>The smallest thickness at the top, and the smallest
    /// the tapering layer may come to.</summary>
    public const double MinLayer = 0.01;

    /// <summary>The thickness at the top: the wall's own key, else the
    /// type's.</summary>
    public static double? TopOf(IModelView m, Entity wall)
        => wall.NumOrNull(Key) ?? Walls.TypeOf(m, wall.Id)?.NumOrNull(Key);

    /// <summary>The face that stays plumb: the wall's own if valid,
    /// else the type's, else the first.</summary>
    public static string FaceOf(IModelView m, Entity wall)
    {
        var own = wall.Str(FaceKey);
        // An unknown face name falls through to the type's face, and then to First.
        if (own is not null && Faces.Contains(own)) return own;
        var type = Walls.TypeOf(m, wall.Id)?.Str(FaceKey);
        return type is not null && Faces.Contains(type) ? type : First;
    }

    /// <summary>The tapering layer as the wall or its type names it;
    /// null when neither does.</summary>
    public static int? LayerOf(IModelView m, Entity wall)
        => wall.NumOrNull(LayerKey) is { } own ? (int)Math.Round(own)
            : Walls.TypeOf(m, wall.Id)?.NumOrNull(LayerKey) is { } t
                ? (int)Math.Round(t)
                : null;

    /// <summary>Whether the wall tapers: it is a wall, has a top
    /// thickness, and that thickness differs from its section's.</summary>
    public static bool Wanted(IModelView m, Entity wall)
    {
        if (wall.Class != "IfcWall" || TopOf(m, wall) is not { } top)
            return false;
        var bands = Walls.SectionPlumb(m, wall);
        if (bands.Count == 0) return false;
        // The section's own thickness runs from its lowest edge to its highest; a top thickness
        // equal to it within 1e-9 means there is no taper.
        return Math.Abs(top - (bands.Max(b => b.To) - bands.Min(b => b.From)))
            > 1e-9;
    }

    /// <summary>The wall's taper: null when it keeps its thickness, is
    /// refused, or a layer comes to too little. Cached per wall.</summary>
    public static Taper? Of(IModelView m, Entity wall)
    {
        if (!Wanted(m, wall)) return null;
        // The cached value may be null, so a wall that was refused is not built again.
        if (WallLean.Cached(wall.Id, out Taper? cached)) return cached;
        // The refusal and the build both run with WallLean's levelling switched off.
        var result = WallLean.Unleveled(() =>
            Refusal(m, wall, null) is not null ? null : Build(m, wall, out _)!);
        WallLean.Remember(wall.Id, result);
        return result;
    }

    /// <summary>The reason a taper that is asked is not carried, else
    /// null.</summary>
    public static string? Problem(IModelView m, Entity wall, IServices services)
    {
        if (!Wanted(m, wall)) return null;
        if (Refusal(m, wall, services) is { } r) return r;
        // The build runs here only to collect its problem; the taper it returns is not used.
        _ = Build(m, wall, out string? problem);
        return problem;
    }

    /// <summary>The refusal the lean rules give for the wall, else
    /// null.</summary>
    public static string? Refusal(IModelView m, Entity wall, IServices? services)
        => WallLean.Refusal(m, wall, services, true);

    /// <summary>The layer edges and their slopes over the height: null
    /// when the geometry is missing or a layer comes to too little,
    /// with the problem it stood down on.</summary>
    private static Taper? Build(IModelView m, Entity wall, out string? problem)
    {
        problem = null;
        var bands = Walls.SectionPlumb(m, wall);
        if (bands.Count == 0 || Walls.HeightOf(m, wall) <= 1e-9
            || TopOf(m, wall) is not { } top) return null;
        double yMin = bands.Min(b => b.From), yMax = bands.Max(b => b.To);
        double run = yMax - yMin;
        // The plumb face sits at the low edge when the named face and the stack's direction agree:
        // first with bands running upwards, or last with them running downwards.
        bool plumbAtMin = FaceOf(m, wall) == First
            == (bands[0].From <= bands[^1].From + 1e-12);
        // A named index that matches no band gives -1, and the core is used in its place.
        int asked = LayerOf(m, wall) is { } l
            ? bands.ToList().FindIndex(b => b.Index == l) : -1;
        if (asked < 0)
        {
            if (LayerOf(m, wall) is { } named)
                problem = $"The wall has no layer {named + 1} to taper: its core tapers.";
            // When no band is core, the first band tapers.
            asked = Math.Max(0, bands.ToList().FindIndex(b => b.Core));
        }
        double height = Walls.HeightOf(m, wall);
        // drop is the change of thickness over the height; cos is the cosine of the lean, e.g.
        // height 3 and drop -0.1 give cos = 3 / sqrt(9.01) ≈ 0.99945.
        double drop = top - run, cos = height / Math.Sqrt(height * height + drop * drop);
        double Across(double y) => plumbAtMin ? y - yMin : yMax - y;
        double At(double u) => plumbAtMin ? yMin + u : yMax - u;
        // Layers ordered from the plumb face outwards.
        var order = Enumerable.Range(0, bands.Count)
            .OrderBy(i => Across(plumbAtMin ? bands[i].From : bands[i].To)).ToList();
        int from = order.IndexOf(asked);
        // Each band's edges are stored as offsets from the plumb face, as (low edge, its slope,
        // high edge, its slope).
        var base0 = new (double a0, double a2, double b0, double b2)[bands.Count];
        // The tapering layer and every layer between it and the plumb face stay vertical, so their
        // slopes are zero.
        for (int k = 0; k <= from; k++)
        {
            var (A, B) = (bands[order[k]].From, bands[order[k]].To);
            double lo = Across(plumbAtMin ? A : B),
                   hi = Across(plumbAtMin ? B : A);
            base0[order[k]] = (lo, 0, hi, 0);
        }
        // From the far face inwards: the layers beyond the tapering one
        // lean with the slope and keep their width across the slope.
        double a = run;
        // c is the slope of every leaning edge per metre of height; a thinning wall has a negative
        // drop, so these edges move towards the plumb face going up.
        double c = drop / height;
        for (int k = bands.Count - 1; k > from; k--)
        {
            var (A, B) = (bands[order[k]].From, bands[order[k]].To);
            // A leaning layer keeps its width measured square to its slope, so across the plan it
            // is wider by 1/cos.
            double w = (B - A) / cos;
            base0[order[k]] = (a - w, c, a, c);
            a -= w;
        }
        // The tapering layer keeps its plumb-side edge and takes the leaning layers' inner edge as
        // its far edge, so it alone absorbs the drop.
        base0[asked] = (base0[asked].a0, 0, a, c);
        double taper = base0[asked].b0 - base0[asked].a0;
        // The layer's width at the top, where its far edge has moved by c times the height; both
        // base and top widths must reach MinLayer.
        double atTop = base0[asked].b0 + c * height - base0[asked].a0;
        // The threshold sits just under MinLayer so that a layer of exactly 0.01 m survives
        // rounding.
        if (taper < 0.009999999 || atTop < 0.009999999)
        {
            problem = $"A thickness at the top of {top:0.###} m leaves its "
                + $"tapering layer ({bands[asked].Name}) less than "
                + $"{MinLayer * 1000:0} mm: the wall keeps its thickness.";
            return null;
        }
        var taperOut = new (double, double, double, double)[bands.Count];
        for (int i = 0; i < bands.Count; i++)
        {
            var (p, q, r0, r2) = base0[i];
            // Offsets measured from the plumb face are turned back into section coordinates; when
            // the plumb face is at the high edge, the low and high edges swap and their slopes
            // change sign.
            taperOut[i] = plumbAtMin ? (At(p), q, At(r0), r2) : (At(r0), -r2, At(p), -q);
        }
        return new Taper(taperOut, asked, plumbAtMin, cos, run, top, height);
    }

    /// <summary>An opening's geometry moved across the wall to the
    /// tapered wall's centre at the opening's mid height.</summary>
    internal static ElementGeometry Follow(IModelView m, Entity wall,
        Openings.Placed p, ElementGeometry g)
    {
        if (Of(m, wall) is not { } taper) return g;
        var axis = (Walls.End(wall) - Walls.Start(wall)).Normalized();
        var (lo, hi) = taper.Envelope;
        // The shift is the distance from the envelope's middle to the tapered centre at the
        // opening's mid height, taken square to the wall's axis.
        var across = axis.Perp * (taper.Centre(p.FillSill + p.Height / 2) - (lo + hi) / 2);
        // A shift too small to see leaves the geometry unchanged.
        if (across.Length < 1e-12) return g;
        return g with
        {
            Parts = [.. g.Parts.Select(x => x with
            {
                Solid = SolidBuilder.Transform(x.Solid, q =>
                    new Vec3(q.X + across.X, q.Y + across.Y, q.Z))
            })],
            Plan = g.Plan is null ? null
                : [.. g.Plan.Select(x => x with
                {
                    Points = [.. x.Points.Select(q => q + across)]
                })],
            Snaps = g.Snaps is null ? null : [.. g.Snaps.Select(q => q + across)],
        };
    }

    /// <summary>The tapered stack as one loft from its outline at the
    /// base to its outline at the top.</summary>
    internal static Solid Envelope(Taper taper, Vec2 start, Vec2 end, double z)
    {
        var axis = (end - start).Normalized();
        var left = axis.Perp;
        IReadOnlyList<Vec2> At(double h)
        {
            // At each level the outline is made from the outermost edges of all layers, so the
            // loft's faces are plane only while those edges are linear in h.
            double lo = taper.Edges.Min(e => e.A0 + e.A2 * h);
            double hi = taper.Edges.Max(e => e.B0 + e.B2 * h);
            return [start + left * lo, end + left * lo, end + left * hi, start + left * hi];
        }
        return WallLean.Loft(At(0), z, At(taper.Height), z + taper.Height, "wall");
    }

    public static void Set(JsonObject attrs, JsonObject a)
    {
        if (a.ContainsKey(Key))
        {
            // A null value removes the key, so the wall falls back to its type's setting.
            if (a[Key] is null) attrs.Remove(Key);
            else
            {
                double top = Zensaren.Model.Json.Number(a[Key])
                    ?? throw new CommandException("Thickness at top is a length in metres.");
                // NaN and infinite values are refused, and the top thickness must lie between
                // MinLayer and 10 m.
                if (!double.IsFinite(top) || top < MinLayer || top > 10)
                    throw new CommandException(
                        $"Thickness at top is between {MinLayer} m and 10 m.");
                attrs[Key] = top;
            }
        }
        if (a.ContainsKey(FaceKey))
        {
            if (a[FaceKey] is null) attrs.Remove(FaceKey);
            else if (a[FaceKey] is JsonValue v && v.TryGetValue(out string? f)
                    && Faces.Contains(f)) attrs[FaceKey] = f;
            else throw new CommandException(
                $"Face that stays plumb is one of {string.Join(", ", Faces)}.");
        }
        if (a.ContainsKey(LayerKey))
        {
            if (a[LayerKey] is null) attrs.Remove(LayerKey);
            else if (Zensaren.Model.Json.Number(a[LayerKey]) is { } idx && idx >= 0
                    && Math.Abs(idx - Math.Round(idx)) < 1e-9 && idx < 100)
                attrs[LayerKey] = (int)Math.Round(idx);
            else throw new CommandException(
                "Layer that tapers is a layer's index from the first (0).");
        }
    }

    /// <summary>Whether the arguments carry any of the taper's
    /// keys.</summary>
    public static bool Given(JsonObject a)
        => a.ContainsKey(Key) || a.ContainsKey(FaceKey) || a.ContainsKey(LayerKey);

    /// <summary>The faces that may stay plumb.</summary>
    public static readonly string[] Faces = ["first", "last"];

    /// <summary>The layer edges at the base (A0, B0) and their slopes
    /// over the height (A2, B2).</summary>
    public sealed record Taper(IReadOnlyList<(double A0, double A2, double B0, double B2)> Edges,
        int Layer, bool LeansAtMax, double Cos, double Bottom, double Top, double Height)
    {
        /// <summary>The sections at one level.</summary>
        public IReadOnlyList<Walls.Band> At(IReadOnlyList<Walls.Band> bands, double h)
            => [.. bands.Select((b, i) => i < Edges.Count
                ? b with { From = Edges[i].A0 + Edges[i].A2 * h,
                           To = Edges[i].B0 + Edges[i].B2 * h }
                : b)];

        /// <summary>The two outermost edges over the whole height.</summary>
        public (double Lo, double Hi) Envelope
            => (Edges.Min(e => Math.Min(e.A0, e.A0 + e.A2 * Height)),
                Edges.Max(e => Math.Max(e.B0, e.B0 + e.B2 * Height)));

        /// <summary>The wall's centreline at a level: the midpoint of
        /// its outermost edges there.</summary>
        public double Centre(double h)
            => (Edges.Min(e => e.A0 + e.A2 * h) + Edges.Max(e => e.B0 + e.B2 * h)) / 2;

        /// <summary>A layer's width: the tapering layer's at mid height,
        /// a leaning layer's measured across its slope.</summary>
        public double Width(int i)
            => i == Layer ? Edges[i].B0 - Edges[i].A0 + (Edges[i].B2 - Edges[i].A2) * Height / 2
                : (Edges[i].B0 - Edges[i].A0) * (Edges[i].B2 != 0 ? Cos : 1);

        /// <summary>The mean of the thicknesses at base and top.</summary>
        public double MeanThickness => (Bottom + Top) / 2;
    }
}
