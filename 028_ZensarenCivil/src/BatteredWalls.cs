using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>A battered retaining wall, built along its path's straight
/// segments. The stem's faces lean by their batters, and a segment may warp
/// them from one batter to another along its length. The stem stands on a
/// footing that reaches out by a toe and a heel, with an optional shear key
/// under it. Corners are mitred, and the free ends may lean and turn.</summary>
public static partial class BatteredWalls
{
    /// <summary>How far two pieces are told to overlap, where a join is meant
    /// to be solid rather than simply touching.</summary>
    private const double Overlap = 0.0001;

    /// <summary>How far past a corner's trimmed station the stem is also
    /// sampled.</summary>
    private const double JointPast = 0.005;

    /// <summary>Whether a retaining wall asks for this feature: a batter, a base
    /// thickness, a toe or a heel, a key, or any per-segment value.</summary>
    public static bool Is(Entity e)
    {
        // A batter of zero or less counts as none, so only a positive one asks for the feature.
        if (e.Num("frontBatter", 0) > 0 || e.Num("backBatter", 0) > 0) return true;
        foreach (string k in new[] { "baseThickness", "toe", "heel" })
            if (e.NumOrNull(k) is not null) return true;
        // A key needs both a width and a depth; either alone builds nothing, so it does not count.
        if (e.Num("keyDepth", 0) > 0 && e.Num("keyWidth", 0) > 0) return true;
        // A segments array of empty objects does not count; only one with at least one key does.
        return e.Attrs["segments"] is JsonArray a &&
               a.Any(x => x is JsonObject o && o.Count > 0);
    }

    /// <summary>The keys a segment of the wall may set.</summary>
    public static readonly string[] SegmentKeys =
    [
        "frontBatter", "backBatter", "frontBatterEnd", "backBatterEnd",
        "thickness", "baseThickness", "topStart", "topEnd", "footingLevel",
        "endBatter", "endTurn", "toe", "heel", "footingThickness",
    ];

    /// <summary>The per-segment keys a wall also stores negative: a lower top,
    /// a lower footing, a turn the other way.</summary>
    public static readonly string[] SignedSegmentKeys = ["topStart", "topEnd",
        "footingLevel", "endTurn"];

    /// <summary>The wall-wide keys of this feature.</summary>
    public static readonly string[] WallKeys =
        ["frontBatter", "backBatter", "baseThickness", "toe", "heel", "keyWidth", "keyDepth", "keyAt"];

    /// <summary>What the user may have set on one segment; null where the wall's
    /// own value holds. <paramref name="Name"/> names the segment's part.</summary>
    public sealed record SegmentSpec(
        double? FrontBatter, double? BackBatter,
        double? FrontBatterEnd, double? BackBatterEnd, bool Warp,
        double? Thickness, double? BaseThickness,
        double? TopStart, double? TopEnd, double? FootingLevel,
        bool TwistAll = false,
        double? EndBatter = null, double? EndTurn = null,
        string? Name = null, double? Toe = null, double? Heel = null,
        double? FootingThickness = null)
    {
        public static readonly SegmentSpec None = new(null, null, null, null, false, null, null, null, null, null);
    }

    /// <summary>
    /// A missing array, an index out of range or an entry that is not an object all read as
    /// SegmentSpec.None, so every value falls back to the wall's.
    /// </summary>
    public static SegmentSpec SegmentOf(Entity e, int i)
    {
        JsonArray? a = e.Attrs["segments"] as JsonArray;
        if (a is null || i < 0 || i >= a.Count || a[i] is not JsonObject o) return SegmentSpec.None;
        double? N(string k) => Json.Number(o[k]);
        // Warp holds only for a JSON true; a string or a number reads as false.
        bool warp = o["warp"] is JsonValue v && v.TryGetValue(out bool w) && w;
        return new SegmentSpec(N("frontBatter"), N("backBatter"),
            N("frontBatterEnd"), N("backBatterEnd"), warp,
            N("thickness"), N("baseThickness"), N("topStart"), N("topEnd"), N("footingLevel"),
            (string?)o["twist"] == "segment", N("endBatter"), N("endTurn"),
            (string?)o["name"] is { Length: > 0 } nm ? nm : null,
            N("toe"), N("heel"), N("footingThickness"));
    }

    /// <summary>The offset per metre of rise for a batter of 1 in n: none for an
    /// absent or non-positive one, and never steeper than 1 in 0.2.</summary>
    public static double Run(double? n) => n is > 0 ? 1 / Math.Max(0.2, n.Value) : 0;

    /// <summary>The reading the build, the quantities and the section share:
    /// one leg per segment of the path, with corners where one connects to the
    /// next, and any note it could not take that way.</summary>
    public static (List<Leg>, List<Corner>, List<string>) Resolve(IModelView m, Entity e)
    {
        List<string> notes = [];
        // The path is cleaned before legs are made, so leg i runs from path[i] to path[i + 1] and
        // chain stations match those points.
        List<Vec2> path = Chain.Clean(RetainingWalls.Path(e), null).Item1;
        CorridorSpec spec = CorridorSpec.Of(e);
        // Curves that are only corners are kept out of the note, since a corner is what the legs
        // already make.
        if (spec.Curves.Any(c => !c.IsCorner) || spec.Horizontal is not null)
            notes.Add("A battered retaining wall follows its path's straight segments; its curves are left out.");

        Chain chain = new(path, spec.StationStart);
        RetainingWalls.Spec rw = RetainingWalls.Of(e);
        // Where a footing's toe and heel fall: past the widest foot of the stem
        // along the segment, by the toe and heel asked for or by an even share of
        // the wall's footing width. Without samples, each face's foot is a
        // quadratic in the fraction along the segment, so its extreme is exact.
        void Foot(Leg leg, int? samples)
        {
            // With no footing the toe and heel sit at the stem's foot at the start, so the plan
            // outline and Width still have sides to use.
            if (!leg.Footing)
            {
                leg.Fa = leg.WF(0, leg.Zf);
                leg.Fb = leg.WB(0, leg.Zf);
                return;
            }
            double Ext(Func<double, double> f, bool min)
            {
                // The three samples fit the quadratic through f(0), f(0.5) and f(1). For a = 0, b
                // = 1, c = 0 this gives p = -4, q = 4 and a vertex at t = 0.5.
                double a = f(0), b = f(0.5), c = f(1);
                double p = 2 * (a + c - 2 * b), q = c - a - p;
                List<double> ex = [a, c];
                // The vertex counts only strictly inside (0, 1) and when the curve is not flat;
                // the ends are always candidates.
                if (Math.Abs(p) > 1e-15) { double t = -q / (2 * p); if (t > 0 && t < 1) ex.Add(f(t)); }
                return min ? ex.Min() : ex.Max();
            }
            // With samples given, the foot is read off the leg's current trimmed stretch through
            // WF, which follows the twist as corners trim it.
            double fa = samples is int n1
                ? Enumerable.Range(0, n1 + 1).Min(k => leg.WF(leg.L * k / n1, leg.Zf))
                : Ext(f => -leg.T / 2 - (leg.Z0 + (leg.Z1 - leg.Z0) * f - leg.Zf) * (leg.Kf0 + (leg.Kf1 - leg.Kf0) * f), true);
            double fb = samples is int n2
                ? Enumerable.Range(0, n2 + 1).Max(k => leg.WB(leg.L * k / n2, leg.Zf))
                : Ext(f => leg.T / 2 + (leg.Z0 + (leg.Z1 - leg.Z0) * f - leg.Zf) * (leg.Kb0 + (leg.Kb1 - leg.Kb0) * f), false);
            // Whatever the stem's foot leaves of the footing width is split evenly between toe and
            // heel, never under 0.05. For width 3 and foot 1.2 each side gets 0.9.
            double spare = Math.Max(0.05,
                (rw.FootingWidth - (fb - fa)) / 2);   // spread evenly over the two sides
            // A negative toe or heel counts as zero, so the footing never cuts into the stem's
            // foot.
            leg.Fa = fa - Math.Max(0, leg.Toe ?? spare);
            leg.Fb = fb + Math.Max(0, leg.Heel ?? spare);
            // The key sits under the footing, mid-way unless placed, and never
            // past either of its sides.
            double w = e.Num("keyWidth", 0), dth = e.Num("keyDepth", 0);
            if (w > 0 && dth > 0)
            {
                // Without keyAt the key is centred on the footing. For a footing 3 wide and a key
                // 0.5 wide it starts 1.25 from the toe.
                double ka = e.NumOrNull("keyAt") ?? (leg.Fb - leg.Fa - w) / 2;
                // The outer Max keeps the clamp range valid when the key is wider than the
                // footing, and the key then starts at the toe.
                double ra = Math.Clamp(leg.Fa + ka, leg.Fa, Math.Max(leg.Fa, leg.Fb - w));
                leg.KeyA = ra;
                // Clipping the far side keeps an over-wide key within the heel.
                leg.KeyB = Math.Min(leg.Fb, ra + w);
                leg.KeyBottom = leg.Bottom - dth;
            }
        }

        // The wall's levels and batters, segment by segment: a segment's own
        // value where it asked for one, the wall's otherwise.
        RetainingWalls.Built bw = RetainingWalls.Levels(m, e, chain);
        double fth = rw.FootingThickness;
        double? gF = e.NumOrNull("frontBatter"), gB = e.NumOrNull("backBatter");
        double? gT = e.NumOrNull("baseThickness");
        double? gTa = e.NumOrNull("toe"), gTb = e.NumOrNull("heel");
        var legs = new List<Leg>();
        for (int i = 0; i < chain.Segments; i++)
        {
            SegmentSpec r = SegmentOf(e, i);
            (Vec2 a, Vec2 b) = (path[i], path[i + 1]);
            var leg = new Leg { Index = i, A = a, B = b, D = (b - a).Normalized() };
            leg.L = (b - a).Length;
            leg.H = rw.HighOnLeft ? leg.D.Perp : -leg.D.Perp;
            // The crown is never thinner than 0.05, whatever the segment or wall asks for.
            leg.T = Math.Max(0.05, r.Thickness ?? rw.Thickness);
            leg.Bottom = r.FootingLevel ?? bw.Levels[i].Bottom;
            // A negative footing thickness counts as zero, which means no footing at all.
            double fHere = Math.Max(0, r.FootingThickness ?? fth);
            leg.Zf = leg.Bottom + fHere;   // the stem stands on it: top of the footing
            leg.Footing = fHere > 1e-6;
            leg.Toe = r.Toe ?? gTa;
            leg.Heel = r.Heel ?? gTb;
            double s0 = chain.StationOf(i), s1 = chain.StationOf(i + 1);
            // The crown stays at least 0.05 above the footing top, so the stem's height is
            // positive and the batter divisions below stay finite.
            leg.Z0 = Math.Max(r.TopStart ?? bw.Top(s0, i), leg.Zf + 0.05);
            leg.Z1 = Math.Max(r.TopEnd ?? bw.Top(s1, i), leg.Zf + 0.05);
            leg.Warp = r.Warp;
            leg.Kf0 = Run(r.FrontBatter ?? gF);
            // An end batter applies only to a warped segment; without warp both ends share the
            // start batter.
            leg.Kf1 = r.Warp && r.FrontBatterEnd is not null ? Run(r.FrontBatterEnd) : leg.Kf0;
            // A base thickness sets the back batter: at the higher end the
            // stem's foot is T + rise * (Kf + Kb) wide.
            double? bt = r.BaseThickness ?? (r.BackBatter is null ? gT : (double?)null);
            if (bt is { } tb)
            {
                bool startHigher = leg.Z0 >= leg.Z1;
                double zT = startHigher ? leg.Z0 : leg.Z1;
                double kf = startHigher ? leg.Kf0 : leg.Kf1;
                // The back batter is solved at the higher end so the foot there is exactly tb
                // wide. For tb 1.0, T 0.3, rise 3.5 and Kf 0.1 this gives Kb = 0.1. It is never
                // negative.
                leg.Kb0 = Math.Max(0, (tb - leg.T) / Math.Max(zT - leg.Zf, 1e-6) - kf);
            }
            else leg.Kb0 = Run(r.BackBatter ?? gB);
            leg.Kb1 = r.Warp && r.BackBatterEnd is not null ? Run(r.BackBatterEnd) : leg.Kb0;
            leg.TwistAll = r.Warp && r.TwistAll;
            leg.Name = r.Name;
            // Every leg starts untrimmed; Corners trims S0 and S1 afterwards.
            leg.S0 = 0; leg.S1 = leg.L;
            double lean = Run(r.EndBatter);
            // The turn is clamped to ±60 degrees and kept as its tangent: the plan offset per
            // metre across the wall.
            double turn = Math.Tan(Math.Clamp(r.EndTurn ?? 0, -60, 60) * Math.PI / 180);
            // Only the path's first and last legs get free-end shaping; the values asked for on
            // inner segments have no effect.
            if (i == 0) { leg.StartLean = lean; leg.StartTurn = turn; }
            if (i == chain.Segments - 1) { leg.EndLean = lean; leg.EndTurn = turn; }
            Foot(leg, null);
            legs.Add(leg);
        }
        var corners = Corners(legs, rw.HighOnLeft, notes);
        // A segment twisted over its whole length has feet that follow the
        // trimmed stretch, so its footing is sampled again once the corners have
        // trimmed it, and the corners are then found afresh.
        if (legs.Any(g => g.TwistAll && g.Footing))
        {
            // Only whole-length twists are sampled again: 200 steps over the trimmed stretch stand
            // in for the closed-form extreme.
            foreach (var g in legs.Where(g => g.TwistAll)) Foot(g, 200);
            // Trims are reset so the fresh corners are found from untrimmed legs; the notes from
            // this second pass are dropped, since the first pass already raised them.
            foreach (var g in legs) { g.S0 = 0; g.S1 = g.L; }
            corners = Corners(legs, rw.HighOnLeft, []);
        }
        return (legs, corners, notes);
    }

    /// <summary>The corners between consecutive legs: where their matching lines
    /// cross, and how far each leg's own stretch is trimmed back from the corner
    /// to clear them (never more than 45% of a leg).</summary>
    static List<Corner> Corners(List<Leg> legs, bool highOnLeft, List<string> notes)
    {
        var o = new List<Corner>();
        for (int i = 0; i + 1 < legs.Count; i++)
        {
            Leg a = legs[i], b = legs[i + 1];
            double cross = Vec2.Cross(a.D, b.D), dot = Vec2.Dot(a.D, b.D);
            // A turn under one degree that still runs forward counts as straight: nothing is
            // trimmed and no crossings are kept.
            bool straight = Math.Abs(cross) < Math.Sin(Math.PI / 180) && dot > 0;
            // Past 170 degrees of turn the legs nearly double back, and their crossings may fall
            // far off.
            if (dot < Math.Cos(170 * Math.PI / 180))
                notes.Add($"Segments {i + 1} and {i + 2} turn back on each other: the corner may not close.");
            // The front face is on the outside when the turn's sign and the high side agree.
            bool outerFront = cross > 0 == highOnLeft;
            var crossings = new Dictionary<string, Vec2>();
            if (!straight)
            {
                List<(string Key, double Wa, double Wb)> lines =
                [
                    ("crownF", -a.T / 2, -b.T / 2),
                    ("crownB", a.T / 2, b.T / 2),
                    ("baseF", -a.T / 2 - (a.Z1 - a.Zf) * a.Kf1, -b.T / 2 - (b.Z0 - b.Zf) * b.Kf0),
                    ("baseB", a.T / 2 + (a.Z1 - a.Zf) * a.Kb1, b.T / 2 + (b.Z0 - b.Zf) * b.Kb0),
                ];
                // Footing sides take part only when both legs have a footing.
                if (a.Footing && b.Footing)
                {
                    lines.Add(("footF", a.Fa, b.Fa));
                    lines.Add(("footB", a.Fb, b.Fb));
                }
                double back = 0, ahead = 0;
                foreach ((string key, double wa, double wb) in lines)
                    if (Cross(a.B + a.H * wa, a.D, b.A + b.H * wb, b.D) is Vec2 q)
                    {
                        crossings[key] = q;
                        // back is how far before a's end the crossing falls, ahead how far past
                        // b's start; the largest of each sets the trim.
                        back = Math.Max(back, -Vec2.Dot(q - a.B, a.D));
                        ahead = Math.Max(ahead, Vec2.Dot(q - b.A, b.D));
                    }
                // No more than 45% is trimmed from either end, so two corners on one leg still
                // leave at least 10% of it.
                a.S1 = a.L - Math.Min(back, 0.45 * a.L);
                b.S0 = Math.Min(ahead, 0.45 * b.L);
            }
            // A corner is flagged even when straight, so a free end's lean and turn never apply at
            // a joint.
            a.EndCorner = b.StartCorner = true;
            o.Add(new Corner(i, a.B, outerFront, straight, crossings));
        }
        return o;
    }

    /// <summary>Where two lines cross, or null for parallel ones.</summary>
    static Vec2? Cross(Vec2 p, Vec2 dp, Vec2 q, Vec2 dq)
    {
        double den = Vec2.Cross(dp, dq);
        if (Math.Abs(den) < 1e-12) return null;
        // This solves p + dp·t lying on q's line by the 2D cross product.
        return p + dp * (Vec2.Cross(q - p, dq) / den);
    }

    /// <summary>One segment of the path, offset to the high side and put through
    /// the wall's run of heights. What a segment asked for on itself wins over
    /// the wall's own intent.</summary>
    public sealed class Leg
    {
        public int Index;
        public Vec2 A, B, D, H;     // start, end, forward, the high side's way
        public double L;            // metres
        public double T;            // the crown's width
        public double Kf0, Kf1;     // the face batters: offset per metre of rise
        public double Kb0, Kb1;
        public double Z0, Z1;       // the crown's heights at the two ends
        public double Bottom;       // the footing's base
        public double Zf;           // where the stem stands: top of the footing
        public bool Warp;
        public bool Footing;        // a footing at all: off means none is built
        public double Fa, Fb;       // the toe and the heel, from the centre line
        public double? Toe, Heel;   // asked for, or an even share of the footing width
        public double? KeyA, KeyB;  // the key, where one was asked for
        public double KeyBottom;
        // The part of the leg the stem runs over on its own: it is trimmed back
        // from each corner.
        public double S0, S1;
        public bool StartCorner, EndCorner;
        public bool TwistAll;
        public double StartLean, StartTurn, EndLean, EndTurn;
        public string? Name;

        /// <summary>
        /// A stretch of zero length acts as a step: 0 up to S0, 1 past it.
        /// </summary>
        public double Fraction(double x)
            => S1 - S0 < 1e-9 ? (x <= S0 ? 0 : 1) : Math.Clamp((x - S0) / (S1 - S0), 0, 1);
        /// <summary>
        /// A whole-length twist changes the batter over the full leg, corners included; otherwise
        /// it changes only over the trimmed stretch.
        /// </summary>
        public double Twist(double x) => TwistAll ? (L < 1e-9 ? 0 : Math.Clamp(x / L, 0, 1)) : Fraction(x);
        public double Top(double x) => Z0 + (Z1 - Z0) * Fraction(x);
        public double Kf(double x) => Kf0 + (Kf1 - Kf0) * Twist(x);
        public double Kb(double x) => Kb0 + (Kb1 - Kb0) * Twist(x);
        /// <summary>Whether a free end leans or turns; an end at a corner never does.</summary>
        public bool Shaped(bool atEnd) =>
            atEnd ? (!EndCorner && (EndLean > 1e-9 || Math.Abs(EndTurn) > 1e-9))
                  : (!StartCorner && (StartLean > 1e-9 || Math.Abs(StartTurn) > 1e-9));

        /// <summary>
        /// Offsets across the wall are signed: front faces are negative and back faces positive,
        /// measured from the centre line along H.
        /// </summary>
        public double WF(double x, double z) => -T / 2 - (Top(x) - z) * Kf(x);
        public double WB(double x, double z) => T / 2 + (Top(x) - z) * Kb(x);
        public Vec3 P(double x, double w, double z)
        { Vec2 p = A + D * x + H * w; return new Vec3(p.X, p.Y, z); }
        public Vec2 P2(double x, double w) => A + D * x + H * w;
        public Vec3 D3 => new(D.X, D.Y, 0);
        public Vec3 H3 => new(H.X, H.Y, 0);
        /// <summary>Whether a face's batter changes along the segment.</summary>
        public bool FrontWarps => Warp && Math.Abs(Kf1 - Kf0) > 1e-12;
        public bool BackWarps => Warp && Math.Abs(Kb1 - Kb0) > 1e-12;
        /// <summary>The widest the profile gets: the footing, or the stem's foot
        /// at either end.</summary>
        public double Width => Math.Max(Fb - Fa, Math.Max(WB(0, Zf) - WF(0, Zf), WB(L, Zf) - WF(L, Zf)));
    }

    /// <summary>Where one segment meets the next: the corner point, which face is
    /// on the outside, whether the two run straight on, and where each pair of
    /// matching lines - crown, base and footing sides - cross.</summary>
    public sealed record Corner(int Before, Vec2 V, bool OuterFront, bool Straight,
        IReadOnlyDictionary<string, Vec2> Crossings);

    /// <summary>One warped face: its patch over a stretch of a leg, with the
    /// leg's direction along it.</summary>
    public sealed record Warp(int Leg, bool Front, BSplineSurface Patch, Vec3 Along, double X0, double X1);

    /// <summary>A plane a face of the wall may lie on, with what such a face is.</summary>
    public sealed record LabelledPlane(Vec3 N, double D, string Label);

    /// <summary>The wall's pieces before they are joined, with the planes and
    /// warped patches their faces are labelled by.</summary>
    public sealed class Pieces
    {
        public List<Solid> Stem = [], Footing = [];
        /// <summary>Each warped stem piece with its exact volume and its leg.</summary>
        public List<(Solid S, double AsMeasured, int Leg)> Warped = [];
        // By reference: two pieces may be equal face for face.
        public Dictionary<Solid, int> LegOf = new(ReferenceEqualityComparer.Instance);
        public List<LabelledPlane> Planes = [];
        public List<Warp> Warps = [];
    }

    /// <summary>One solid the wall is split into, by what it stands for.
    /// <see cref="Holds"/> tells whether a point belongs to this part's
    /// region.</summary>
    public sealed record Part(int Leg, string Key, string Name, Solid Solid)
    {
        /// <summary>
        /// By default a part holds every point.
        /// </summary>
        public Func<Vec3, bool> Holds { get; init; } = _ => true;
    }

    /// <summary>The wall as built: its legs and corners, its pieces, the joined
    /// body and, where asked for, its parts.</summary>
    public sealed class Built
    {
        public required List<Leg> Legs;
        public required List<Corner> Corners;
        public required Pieces Pieces;
        public Solid? Solid;      // the whole body
        public ISolidBooleans? Booleans;
        // The stem's volume, measured once.
        double? _stem;
        public double StemVolume()
        {
            // Cached after the first call: the boolean union is costly and the legs do not change
            // afterwards.
            if (_stem is { } v) return v;
            List<Solid> cutters = EndCutters(Legs);
            // Without booleans, or with a single piece and nothing to cut, the volume is summed
            // piece by piece. Overlaps and shaped ends are then counted as built.
            Solid? u = Booleans is not null && (Pieces.Stem.Count > 1 || cutters.Count > 0)
                ? Booleans.UnionLess(Pieces.Stem, cutters, "stem")
                : null;
            double volume = u is not null ? Measure.Volume(u) : Pieces.Stem.Sum(s => Measure.Volume(s));
            // The warped pieces' meshes are corrected to their exact volume.
            _stem = volume + Correction;
            return _stem.Value;
        }

        /// <summary>How far the warped pieces' exact volume is from their meshes'.</summary>
        public double Correction
            => Pieces.Warped.Sum(w => w.AsMeasured - Measure.Volume(w.S));

        /// <summary>The same, for the warped pieces whose centre one part holds.</summary>
        public double CorrectionOf(Part part)
            => Pieces.Warped.Where(w => part.Holds(w.S.Vertices.Aggregate(Vec3.Zero, (a, p) => a + p)
                        * (1.0 / w.S.Vertices.Length))).Sum(w => w.AsMeasured - Measure.Volume(w.S));
        public List<string> Notes = [];
        public List<Part> Parts = [];
    }

    /// <summary>A warped face over a stretch, as one quadratic-by-linear patch:
    /// its foot on the footing's top, its head on the crown edge. The middle
    /// control row is placed so the patch passes through the face's foot at
    /// mid-stretch.</summary>
    public static BSplineSurface Patch(Leg g, bool front) => Patch(g, front, g.S0, g.S1);

    public static BSplineSurface Patch(Leg g, bool front, double x0, double x1)
    {
        double W(double x, double z) => front ? g.WF(x, z) : g.WB(x, z);
        var net = new Vec3[3, 2];
        double crown = front ? -g.T / 2 : g.T / 2;
        double a = W(x0, g.Zf), mid = W((x0 + x1) / 2, g.Zf), b = W(x1, g.Zf);
        // The middle control row is set so the quadratic passes through mid at u = 0.5: B(0.5) =
        // (a + 2w1 + b) / 4 = mid.
        double[] w = [a, 2 * mid - (a + b) / 2, b];
        double[] x = [x0, (x0 + x1) / 2, x1];
        // The crown edge is a straight line, so its middle control point is the plain average.
        double[] top = [g.Top(x0), (g.Top(x0) + g.Top(x1)) / 2, g.Top(x1)];
        for (int k = 0; k < 3; k++)
        {
            net[k, 0] = g.P(x[k], w[k], g.Zf);
            net[k, 1] = g.P(x[k], crown, top[k]);
        }
        // Degree 2 across the length and 1 up the height, each with clamped knots on [0, 1].
        return new BSplineSurface(2, 1, [0, 0, 0, 1, 1, 1], [0, 0, 1, 1], net, null);
    }

    /// <summary>The stem's cross-section at a station: the back face up from the
    /// footing at the given fractions of its height, then the front face down.</summary>
    static List<(double W, double Z)> StemRing(Leg g, double x, IReadOnlyList<double> rows)
    {
        double top = g.Top(x);
        var ring = new List<(double W, double Z)>();
        foreach (double r in rows)
        {
            double z = g.Zf + r * (top - g.Zf);
            ring.Add((g.WB(x, z), z));
        }
        for (int k = rows.Count - 1; k >= 0; k--)
        {
            double z = g.Zf + rows[k] * (top - g.Zf);
            ring.Add((g.WF(x, z), z));
        }
        // The last point, the front face at the footing, is moved to the start, so the ring begins
        // at the front foot and goes round to the back.
        var last = ring[^1];
        ring.RemoveAt(ring.Count - 1);
        ring.Insert(0, last);
        return ring;
    }

    static List<(double W, double Z)> Box(double w0, double w1, double z0, double z1)
        => [(w0, z0), (w1, z0), (w1, z1), (w0, z1)];

    /// <summary>A solid swept along a leg through the cross-sections at the given
    /// stations, closed by the first and the last.</summary>
    static Solid? Loft(Leg g, IReadOnlyList<double> xs, Func<double, List<(double W, double Z)>> ringAt)
    {
        if (xs.Count < 2) return null;
        List<List<Vec3>> rings = xs.Select(x => ringAt(x).Select(q => g.P(x, q.W, q.Z)).ToList()).ToList();
        int n = rings[0].Count;
        var verts = new List<Vec3>();
        var faces = new List<FaceInput>();
        List<int[]> idx = rings.Select(r => r.Select(p => { verts.Add(p); return verts.Count - 1; }).ToArray()).ToList();
        List<(double W, double Z)> profile = ringAt(xs[0]);
        // Each quad between two rings keeps the normal of the profile edge at the first station.
        // It points outward for the back-to-front order StemRing uses.
        for (int h = 0; h + 1 < rings.Count; h++)
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                int a = idx[h][i], b = idx[h][j], c = idx[h + 1][j], d = idx[h + 1][i];
                double dw = profile[j].W - profile[i].W, dz = profile[j].Z - profile[i].Z;
                Vec3 normal = g.H3 * dz + Vec3.UnitZ * -dw;
                // A warped band is not planar, so it is split into two triangles.
                if (Planar(verts[a], verts[b], verts[c], verts[d]))
                    faces.Add(new FaceInput([a, b, c, d], null, normal, null));
                else
                {
                    faces.Add(new FaceInput([a, b, c], null, normal, null));
                    faces.Add(new FaceInput([a, c, d], null, normal, null));
                }
            }
        // The first and last rings close the ends of the loft and face back and ahead along the
        // leg.
        faces.Add(new FaceInput(idx[0], null, -g.D3, null));
        faces.Add(new FaceInput(idx[^1], null, g.D3, null));
        return SolidBuilder.Make(verts, faces, "retaining", 1e-6);
    }

    static bool Planar(Vec3 a, Vec3 b, Vec3 c, Vec3 d)
    {
        Vec3 n = Vec3.Cross(b - a, c - a);
        double len = n.Length;
        // A degenerate triangle counts as planar, so the quad stays whole.
        if (len < 1e-15) return true;
        return Math.Abs(Vec3.Dot(d - a, n * (1 / len))) < 1e-9;
    }

    /// <summary>The area of a patch, by 10-point Gauss-Legendre quadrature in
    /// each direction.</summary>
    public static double TrueArea(BSplineSurface s)
    {
        double a = 0;
        for (int i = 0; i < G10.Length; i++)
            for (int j = 0; j < G10.Length; j++)
            {
                // The nodes map from [-1, 1] onto [0, 1], and each weight is scaled by 1/2 in each
                // direction, hence the /4.
                double u = (G10[i].T + 1) / 2, v = (G10[j].T + 1) / 2;
                Vec3[,] d = s.Derivatives(u, v, 1);
                a += G10[i].W * G10[j].W / 4 * Vec3.Cross(d[1, 0], d[0, 1]).Length;
            }
        return a;
    }

    private static readonly (double T, double W)[] G10 =
    [
        (-0.1488743389816312, 0.2955242247147529), (0.1488743389816312, 0.2955242247147529),
        (-0.4333953941292472, 0.2692667193099963), (0.4333953941292472, 0.2692667193099963),
        (-0.6794095682990244, 0.2190863625159820), (0.6794095682990244, 0.2190863625159820),
        (-0.8650633666889845, 0.1494513791305938), (0.8650633666889845, 0.1494513791305938),
        (-0.9739065285171717, 0.0666713443086881), (0.9739065285171717, 0.0666713443086881),
    ];

    /// <summary>Five-point Gauss-Legendre quadrature of f over [a, b].</summary>
    private static double Gauss(double a, double b, Func<double, double> f)
    {
        double[] x = [0, -0.5384693101056831, 0.5384693101056831, -0.9061798459386640, 0.9061798459386640];
        double[] w = [0.5688888888888889, 0.4786286704993665, 0.4786286704993665, 0.2369268850561891, 0.2369268850561891];
        double s = 0;
        for (int i = 0; i < 5; i++) s += w[i] * f((a + b) / 2 + (b - a) / 2 * x[i]);
        return s * (b - a) / 2;
    }

    /// <summary>The built wall of each solid this feature made.</summary>
    private static readonly ConditionalWeakTable<Solid, Built> Made = new();

    /// <summary>A solid cut by a plane, keeping the side where n·p is at most d
    /// and closing it with a face on the plane; null where nothing is left.</summary>
    public static Solid? Clip(Solid? s, Vec3 n, double d)
    {
        if (s is null) return null;
        // Everything on the kept side returns the same solid; everything beyond returns null.
        if (s.Vertices.All(p => Vec3.Dot(n, p) - d <= 1e-9)) return s;
        if (s.Vertices.All(p => Vec3.Dot(n, p) - d >= -1e-9)) return null;
        var faces = new List<(List<Vec3> Pts, Vec3 N)>();
        var onPlane = new List<Vec3>();
        foreach (Face f in s.Faces)
        {
            var v = f.Outer.Select(i => s.Vertices[i]).ToList();
            var cut = new List<Vec3>();
            for (int i = 0; i < v.Count; i++)
            {
                Vec3 a = v[i], b = v[(i + 1) % v.Count];
                double da = Vec3.Dot(n, a) - d, db = Vec3.Dot(n, b) - d;
                // A point within the tolerance of the plane is kept and also joins the closing
                // face.
                if (da <= 1e-9) cut.Add(a);
                if (Math.Abs(da) <= 1e-9) onPlane.Add(a);
                // A crossing is added only when the two ends lie strictly on opposite sides, so a
                // point on the plane is never counted twice.
                if (da < -1e-9 && db > 1e-9 || da > 1e-9 && db < -1e-9)
                { Vec3 m = a + (b - a) * (da / (da - db)); cut.Add(m); onPlane.Add(m); }
            }
            if (cut.Count >= 3) faces.Add((cut, f.Normal));
        }
        // The face on the plane, its points ordered around their centre.
        var seen = new List<Vec3>();
        // Duplicates within 1e-9 are merged before sorting by angle, which works because a plane
        // cut of a convex piece gives a convex polygon.
        foreach (Vec3 p in onPlane) if (!seen.Any(q => (q - p).Length < 1e-9)) seen.Add(p);
        if (seen.Count >= 3)
        {
            Vec3 mid = seen.Aggregate(Vec3.Zero, (a, p) => a + p) * (1.0 / seen.Count);
            var (u, v) = VecMath.PlaneBasis(n);
            seen.Sort((a, b) => Math.Atan2(Vec3.Dot(a - mid, v), Vec3.Dot(a - mid, u))
                .CompareTo(Math.Atan2(Vec3.Dot(b - mid, v), Vec3.Dot(b - mid, u))));
            faces.Add((seen, n));
        }
        // Fewer than four faces cannot close a solid.
        if (faces.Count < 4) return null;

        var verts = new List<Vec3>();
        var fin = new List<FaceInput>();
        foreach (var (pts, nn) in faces)
        {
            var idx = new int[pts.Count];
            for (int k = 0; k < pts.Count; k++) { verts.Add(pts[k]); idx[k] = verts.Count - 1; }
            fin.Add(new FaceInput(idx, null, nn, null));
        }
        Solid made = SolidBuilder.Make(verts, fin, s.Tag, 1e-6);
        return made.Faces.Length >= 4 && Measure.Volume(made) > 1e-12 ? made : null;
    }

    /// <summary>The outward plane of a leg's outer stem face at one of its ends.</summary>
    static (Vec3 N, double D) OuterStem(Leg g, bool atEnd, bool outerFront)
    {
        double x = atEnd ? g.L : 0;
        double top = atEnd ? g.Z1 : g.Z0;
        double k = outerFront ? (atEnd ? g.Kf1 : g.Kf0) : (atEnd ? g.Kb1 : g.Kb0);
        int sign = outerFront ? -1 : 1;
        double W(double z) => sign * (g.T / 2 + (top - z) * k);
        Vec3 foot = g.P(x, W(g.Zf), g.Zf), head = g.P(x, W(top), top);
        Vec3 n = Vec3.Cross(g.D3, head - foot).Normalized();
        // The normal is turned to face away from the wall, on the outer face's side.
        if (Vec3.Dot(n, g.H3 * sign) < 0) n = -n;
        return (n, Vec3.Dot(n, foot));
    }

    /// <summary>The outward plane of a leg's outer footing side.</summary>
    static (Vec3 N, double D) OuterFoot(Leg g, bool outerFront)
    {
        Vec3 n = outerFront ? -g.H3 : g.H3;
        // The footing side is vertical, so a point at height zero sets its plane.
        return (n, Vec3.Dot(n, g.P(0, outerFront ? g.Fa : g.Fb, 0)));
    }

    /// <summary>The stations and height fractions the stem is sampled at over a
    /// stretch: the ends alone where nothing warps there, else each warped
    /// patch's own grid, refined where the patch bends.</summary>
    static (List<double> S, List<double> Rows) Samples(Leg g, List<Warp> warps) => Samples(g, warps, g.S0, g.S1);
    static (List<double> S, List<double> Rows) Samples(Leg g, List<Warp> warps, double x0, double x1)
    {
        // Patches are matched only by leg and an exact stretch; any other stretch is sampled at
        // its ends alone.
        var mine = warps.Where(w => w.Leg == g.Index && Math.Abs(w.X0 - x0) < 1e-9 && Math.Abs(w.X1 - x1) < 1e-9).ToList();
        if (mine.Count == 0) return ([x0, x1], [0, 1]);
        var s = new SortedSet<double> { 0, 1 }; var rows = new SortedSet<double> { 0, 1 };
        foreach (Warp w in mine)
        {
            (List<double> ws, List<double> cs) = w.Patch.Grid();
            foreach (double v in ws) s.Add(v);
            foreach (double v in cs) rows.Add(v);
            // Extra samples grow as the square root of the largest twist divided by 0.004. A twist
            // of 0.1 gives 5 divisions.
            int n = (int)Math.Ceiling(Math.Sqrt(Enumerable.Range(0, 9)
                .Max(k => w.Patch.Derivatives(k / 8.0, 0.5, 2)[1, 1].Length) / 0.004));
            for (int k = 1; k < n; k++) { s.Add((double)k / n); rows.Add((double)k / n); }
        }
        // The grid values run from 0 to 1 along the patch, so they are scaled onto the stretch's
        // stations.
        return (s.Select(u => x0 + (x1 - x0) * u).ToList(), rows.ToList());
    }

    /// <summary>The union of all of a leg's warped stretches' stations.</summary>
    static List<double> AllSamples(Leg g, List<Warp> warps)
    {
        var s = new SortedSet<double>(Samples(g, warps).S);
        foreach (Warp w in warps.Where(w => w.Leg == g.Index))
            foreach (double v in Samples(g, warps, w.X0, w.X1).S) s.Add(v);
        return s.ToList();
    }

    /// <summary>The stretches of a leg whose faces warp: its own stretch, and for
    /// a whole-length twist also the parts of the leg inside its corners.</summary>
    static List<(double x0, double x1)> WarpedStretches(Leg g)
    {
        var w = new List<(double, double)>();
        if (!g.FrontWarps && !g.BackWarps) return w;
        // A twisted leg warps inside its corners too, so those trimmed-off ends are patched as
        // well.
        if (g.TwistAll && g.StartCorner && g.S0 > 1e-6) w.Add((0, g.S0));
        if (g.S1 - g.S0 > 1e-6) w.Add((g.S0, g.S1));
        if (g.TwistAll && g.EndCorner && g.L - g.S1 > 1e-6) w.Add((g.S1, g.L));
        return w;
    }

    public static Pieces Make(List<Leg> legs, List<Corner> corners)
    {
        var o = new Pieces();
        if (legs.Count == 0) return o;

        // Each warped face of each warped stretch is one patch.
        foreach (Leg g in legs)
            foreach ((double x0, double x1) in WarpedStretches(g))
            {
                if (g.FrontWarps) o.Warps.Add(new Warp(g.Index, true, Patch(g, true, x0, x1), g.D3, x0, x1));
                if (g.BackWarps) o.Warps.Add(new Warp(g.Index, false, Patch(g, false, x0, x1), g.D3, x0, x1));
            }
        // Corner pieces are extended by several times the widest profile, so they reach past the
        // neighbour's face before being clipped.
        double big = legs.Max(g => g.Width);
        foreach (Leg g in legs)
        {
            Corner? cA = g.StartCorner ? corners[g.Index - 1] : null, cB = g.EndCorner ? corners[g.Index] : null;
            Leg? pl = cA is not null ? legs[g.Index - 1] : null, nl = cB is not null ? legs[g.Index + 1] : null;
            double ext = 4 * big + g.L + 1;

            void AddStem(Solid? piece)
            {
                if (piece is null) return;
                o.Stem.Add(piece); o.LegOf[piece] = g.Index;
            }
            void AddFooting(Solid? piece)
            {
                if (piece is null) return;
                o.Footing.Add(piece); o.LegOf[piece] = g.Index;
            }
            // A piece reaching back into the corner before this leg: cut by the
            // previous leg's outer face and where that leg's own stretch ends.
            Solid? Before(List<(double W, double Z)> ring, (Vec3 N, double D) outer, double at)
                => Clip(Clip(Loft(g, [at - ext, at], _ => ring), outer.N, outer.D),
                    -pl!.D3, -(Vec3.Dot(pl.D3, pl.A.At(0)) + pl.S1));
            // The same, reaching on into the corner after it.
            Solid? After(List<(double W, double Z)> ring, (Vec3 N, double D) outer, double at)
                => Clip(Clip(Loft(g, [at, at + ext], _ => ring), outer.N, outer.D),
                    nl!.D3, Vec3.Dot(nl.D3, nl.A.At(0)) + nl.S0);

            // The stem over the leg's own stretch, sampled where its faces warp.
            List<(double x0, double x1)> stretches = WarpedStretches(g);
            if (stretches.Count == 0 && g.S1 - g.S0 > 1e-6) stretches.Add((g.S0, g.S1));
            if (stretches.Count > 0)
            {
                double x0 = stretches[0].x0, x1 = stretches[^1].x1;
                var xs = new SortedSet<double>();
                var rowSet = new SortedSet<double>();
                foreach ((double from, double to) in stretches)
                {
                    (List<double> s, List<double> r) = Samples(g, o.Warps, from, to);
                    foreach (double v in s) xs.Add(v);
                    foreach (double v in r) rowSet.Add(v);
                }
                List<double> rows = [.. rowSet];
                // Samples just inside each corner's trim help the join line up with the corner
                // piece.
                if (cA is not null && g.S0 + JointPast < x1) xs.Add(g.S0 + JointPast);
                if (cB is not null && g.S1 - JointPast > x0) xs.Add(g.S1 - JointPast);
                // An overlap is added only where the stem meets another piece, at a corner or
                // against an untrimmed end stretch. A bare free end stays flush.
                double a0 = x0 > 1e-9 || cA is not null ? Overlap : 0;
                double a1 = x1 < g.L - 1e-9 || cB is not null ? Overlap : 0;
                List<double> cuts = [.. (a0 > 0 ? new[] { x0 - a0 } : Array.Empty<double>()), .. xs,
                    .. (a1 > 0 ? new[] { x1 + a1 } : Array.Empty<double>())];
                // Stations outside the stretch reuse the ring at its edge, so the overlap ends are
                // prisms.
                Solid? stem = Loft(g, cuts, x => StemRing(g, Math.Clamp(x, x0, x1), rows));
                if (stem is not null)
                {
                    AddStem(stem);
                    // A warped stem's exact volume, overlaps included.
                    if (o.Warps.Any(w => w.Leg == g.Index))
                        o.Warped.Add((stem, stretches.Sum(st => ExactVolume(g, st.x0, st.x1))
                            + a0 * RingArea(StemRing(g, x0, rows)) + a1 * RingArea(StemRing(g, x1, rows)), g.Index));
                }
            }

            // The stem inside each corner, and past each shaped free end.
            double s0 = stretches.Count > 0 ? stretches[0].x0 : g.S0;
            double s1 = stretches.Count > 0 ? stretches[^1].x1 : g.S1;
            if (cA is not null) AddStem(Before(StemRing(g, s0, [0, 1]), OuterStem(pl!, true, cA.OuterFront), s0));
            if (cB is not null) AddStem(After(StemRing(g, s1, [0, 1]), OuterStem(nl!, false, cB.OuterFront), s1));
            double reachA = EndReach(g, false), reachB = EndReach(g, true);
            // The piece past a shaped end is a plain prism, cut later by the end cutters.
            if (reachA > 0) AddStem(Loft(g, [-reachA, Overlap], _ => StemRing(g, 0, [0, 1])));
            if (reachB > 0) AddStem(Loft(g, [g.L - Overlap, g.L + reachB], _ => StemRing(g, g.L, [0, 1])));

            // The footing, likewise, and its key.
            if (g.Footing)
            {
                var ring = Box(g.Fa, g.Fb, g.Bottom, g.Zf);
                if (g.S1 - g.S0 > 1e-6)
                    AddFooting(Loft(g, [g.S0 - (cA is not null ? Overlap : 0), g.S1 + (cB is not null ? Overlap : 0)], _ => ring));
                if (cA is not null) AddFooting(Before(ring, OuterFoot(pl!, cA.OuterFront), g.S0));
                if (cB is not null) AddFooting(After(ring, OuterFoot(nl!, cB.OuterFront), g.S1));
                // A leaning end's footing reaches further, by the spare past the stem's foot.
                if (reachA > 0) AddFooting(Loft(g, [-reachA - FootSpare(g, false), Overlap], _ => ring));
                if (reachB > 0) AddFooting(Loft(g, [g.L - Overlap, g.L + reachB + FootSpare(g, true)], _ => ring));

                // The key runs the leg's length, cut at each corner's bisector or
                // square at a free end.
                if (g.KeyA is { } ka && g.KeyB is { } kb)
                {
                    Solid? key = Loft(g, [-ext, g.L + ext], _ => Box(ka, kb, g.KeyBottom, g.Bottom));
                    if (pl is not null)
                    {
                        // The key is cut at the bisector of the two legs, so the neighbouring
                        // legs' keys meet without overlap or gap.
                        Vec3 nq = -(pl.D3 + g.D3).Normalized();
                        key = Clip(key, nq, Vec3.Dot(nq, g.A.At(0)));
                    }
                    else key = Clip(key, -g.D3, -Vec3.Dot(g.D3, g.A.At(0)));
                    if (nl is not null)
                    {
                        Vec3 nq = (g.D3 + nl.D3).Normalized();
                        key = Clip(key, nq, Vec3.Dot(nq, g.B.At(0)));
                    }
                    else key = Clip(key, g.D3, Vec3.Dot(g.D3, g.B.At(0)));
                    AddFooting(key);
                }
            }
            Label(o, g, legs, corners);
        }
        return o;
    }

    static double RingArea(List<(double W, double Z)> ring)
    {
        double a = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            var p = ring[i];
            var q = ring[(i + 1) % ring.Count];
            a += p.W * q.Z - q.W * p.Z;
        }
        return Math.Abs(a) / 2;
    }

    /// <summary>How far past a shaped free end its lean and turn can reach.</summary>
    static double EndReach(Leg g, bool atEnd)
    {
        if (!g.Shaped(atEnd)) return 0;
        (double lean, double turn) = atEnd ? (g.EndLean, g.EndTurn) : (g.StartLean, g.StartTurn);
        double top = atEnd ? g.Z1 : g.Z0;
        double half = Math.Max(Math.Abs(g.Fa), Math.Abs(g.Fb));
        // The 0.1 margin makes the cutters reach fully past the end.
        return (top - g.Zf) * lean + half * Math.Abs(turn) + 0.1;
    }

    /// <summary>How far a leaning end's footing reaches past the stem's foot.</summary>
    static double FootSpare(Leg g, bool atEnd)
    {
        if ((atEnd ? g.EndLean : g.StartLean) <= 1e-9 || !g.Footing) return 0;
        // The spare is how far the toe lies beyond the front foot, never under 0.05.
        return Math.Max(0.05, g.WF(atEnd ? g.L : 0, g.Zf) - g.Fa);
    }

    /// <summary>A free end's outward plane: the stem's, leaning and turning from
    /// the crown, or the footing's, upright and set out past the stem's foot.</summary>
    public static (Vec3 N, double D) EndPlane(Leg g, bool atEnd, bool footing)
    {
        double s = atEnd ? 1 : -1;
        (double lean, double turn) = atEnd ? (g.EndLean, g.EndTurn) : (g.StartLean, g.StartTurn);
        (double x, double z) = atEnd ? (g.L, g.Z1) : (0, g.Z0);
        // The turn bends the end plane's direction across the wall; s makes the normal face
        // outward at either end.
        Vec2 dir = g.D * s - g.H * turn;
        if (footing)
        {
            var n3 = new Vec3(dir.X, dir.Y, 0);
            // The footing's plane is vertical and set out by the stem's lean over its full height
            // plus the spare.
            double d = Vec2.Dot(dir, g.A) + s * x + (z - g.Zf) * lean + FootSpare(g, atEnd);
            double m = n3.Length;
            return (n3 * (1 / m), d / m);
        }
        // The stem's plane leans with z; at the crown height z it passes through the end station.
        var n = new Vec3(dir.X, dir.Y, lean);
        double dd = Vec2.Dot(dir, g.A) + s * x + z * lean;
        double mm = n.Length;
        return (n * (1 / mm), dd / mm);
    }

    /// <summary>The solids that cut the wall's shaped free ends: everything
    /// outside each end plane, the stem's above the footing and the footing's
    /// below where a leaning end has a footing.</summary>
    static List<Solid> EndCutters(List<Leg> legs)
    {
        var o = new List<Solid>();
        if (legs.Count == 0) return o;
        double big = legs.Sum(g => g.L) + legs.Max(g => g.Width) * 4 + 50;
        double zLow = legs.Min(g => g.KeyA is not null ? g.KeyBottom : g.Bottom) - 5;
        double zHigh = legs.Max(g => Math.Max(g.Z0, g.Z1)) + 5;

        foreach ((Leg g, bool atEnd) in new[] { (legs[0], false), (legs[^1], true) })
        {
            if (!g.Shaped(atEnd)) continue;
            double lean = atEnd ? g.EndLean : g.StartLean;
            double xe = atEnd ? g.L : 0;
            void End((Vec3 N, double D) plane, double z0, double z1)
            {
                // Keeping the far side of the end plane makes a cutter holding everything past the
                // end.
                if (Clip(Loft(g, [xe - big, xe + big], _ => Box(-big, big, z0, z1)), -plane.N, -plane.D) is { } q)
                    o.Add(q);
            }
            // A lean with a footing uses two cutters, the stem's plane above the footing top and
            // the footing's below, so the footing sticks out past the leaning stem.
            if (lean <= 1e-9 || !g.Footing)
                End(EndPlane(g, atEnd, false), zLow, zHigh);
            else
            {
                End(EndPlane(g, atEnd, false), g.Zf, zHigh);
                End(EndPlane(g, atEnd, true), zLow, g.Zf);
            }
        }
        return o;
    }

    /// <summary>The planes this leg's faces lie on, each both ways round, with
    /// what such a face is: front, back, crown, footing top and sides, bottom,
    /// key, end and step.</summary>
    static void Label(Pieces o, Leg g, List<Leg> legs, List<Corner> corners)
    {
        void Plane(Vec3 a, Vec3 b, Vec3 c, string label)
        {
            Vec3 n = Vec3.Cross(b - a, c - a);
            if (n.Length < 1e-12) return;
            n = n.Normalized();
            o.Planes.Add(new LabelledPlane(n, Vec3.Dot(n, a), label));
            // Each plane is stored both ways round, so a face matches whichever way its normal
            // points.
            o.Planes.Add(new LabelledPlane(-n, -Vec3.Dot(n, a), label));
        }
        foreach (double x in new[] { 0, g.S0, g.S1, g.L }.Distinct())
            foreach (bool front in new[] { true, false })
            {
                double W(double xx, double z) => front ? g.WF(xx, z) : g.WB(xx, z);
                string label = front ? "front" : "back";
                // The face's plane at each station is given by its foot, its head and a step along
                // the leg.
                Plane(g.P(x, W(x, g.Zf), g.Zf), g.P(x, W(x, g.Top(x)), g.Top(x)), g.P(x, W(x, g.Zf), g.Zf) + g.D3, label);
                if (!(front ? g.FrontWarps : g.BackWarps) && g.S1 - g.S0 > 1e-6)
                    Plane(g.P(g.S0, W(g.S0, g.Zf), g.Zf), g.P(g.S1, W(g.S1, g.Zf), g.Zf),
                        g.P(g.S0, W(g.S0, g.Top(g.S0)), g.Top(g.S0)), label);
            }
        Plane(g.P(0, 0, g.Z0), g.P(0, 1, g.Z0), g.P(1, 0, g.Z0), "crown");
        Plane(g.P(0, 0, g.Z1), g.P(0, 1, g.Z1), g.P(1, 0, g.Z1), "crown");
        if (g.S1 - g.S0 > 1e-6)
            Plane(g.P(g.S0, 0, g.Z0), g.P(g.S0, 1, g.Z0), g.P(g.S1, 0, g.Z1), "crown");
        Plane(g.P(0, 0, g.Zf), g.P(0, 1, g.Zf), g.P(1, 0, g.Zf), "footingTop");
        Plane(g.P(0, 0, g.Bottom), g.P(0, 1, g.Bottom), g.P(1, 0, g.Bottom), "bottom");
        if (g.Footing)
            foreach (double w in new[] { g.Fa, g.Fb })
                Plane(g.P(0, w, 0), g.P(1, w, 0), g.P(0, w, 1), "footing");
        if (g.KeyA is { } ka && g.KeyB is { } kb)
        {
            foreach (double w in new[] { ka, kb })
                Plane(g.P(0, w, 0), g.P(1, w, 0), g.P(0, w, 1), "key");
            Plane(g.P(0, 0, g.KeyBottom), g.P(0, 1, g.KeyBottom), g.P(1, 0, g.KeyBottom), "bottom");
        }
        if (!g.StartCorner) Plane(g.P(0, 0, 0), g.P(0, 1, 0), g.P(0, 0, 1), "end");
        if (!g.EndCorner) Plane(g.P(g.L, 0, 0), g.P(g.L, 1, 0), g.P(g.L, 0, 1), "end");
        foreach (bool atEnd in new[] { false, true })
            if (g.Shaped(atEnd))
                foreach (bool footing in new[] { false, true })
                {
                    (Vec3 n, double d) = EndPlane(g, atEnd, footing);
                    o.Planes.Add(new LabelledPlane(n, d, "end"));
                    o.Planes.Add(new LabelledPlane(-n, -d, "end"));
                }
        // Vertical planes at the trim stations label the faces where corner and stretch pieces
        // meet.
        foreach (double x in new[] { g.S0, g.S1 })
            Plane(g.P(x, 0, 0), g.P(x, 1, 0), g.P(x, 0, 1), "step");
    }

    /// <summary>The stem's exact volume over a stretch: its cross-section's area,
    /// T h + (Kf + Kb) h² / 2, integrated along it.</summary>
    public static double ExactVolume(Leg g) => ExactVolume(g, g.S0, g.S1);

    public static double ExactVolume(Leg g, double x0, double x1) => Gauss(x0, x1, x =>
    {
        double h = g.Top(x) - g.Zf;
        // The cross-section is a trapezoid. For T 0.3, h 3 and Kf + Kb 0.2: 0.9 + 0.9 = 1.8 m².
        return g.T * h + (g.Kf(x) + g.Kb(x)) * h * h / 2;
    });
}
