using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// Feature lines: polylines over a terrain with an optional height per corner, arcs on their
/// segments and vertical curves at their corners.
/// </summary>
public static partial class FeatureLines
{
    public sealed record Spec(
        List<Vec2> Corners, List<double?> Z, double[] Rises, double?[] Grades, bool Closed,
        bool Drape, double? Elevation, double Tolerance)
    {
        /// <summary>Its segment count: one fewer than its corners, or as many when closed.</summary>
        public int Segments => Closed ? Corners.Count : Corners.Count - 1;
        /// <summary>The arc carried by segment <paramref name="k"/>, from its corner to the next.</summary>
        public PathCurve Edge(int k) => new(Corners[k], Corners[(k + 1) % Corners.Count], Rises[k]);
        /// <summary>Whether it carries a section whose reach is checked.</summary>
        public bool Section { get; init; }
        /// <summary>Its vertical curves, one per point (0 = a kink).</summary>
        public double[] Curves { get; init; } = [];
        /// <summary>Its locked curves, one per point.</summary>
        public bool[] Locked { get; init; } = [];
        /// <summary>The reach of its section, when set.</summary>
        public double? Reach { get; init; }
        /// <summary>The length of the vertical curve rounding point <paramref name="i"/> (0 = a kink).</summary>
        public double CurveAt(int i) => i < 0 || i >= Curves.Length ? 0 : Curves[i];
        /// <summary>Whether the curve at point <paramref name="i"/> is locked.</summary>
        public bool LockedAt(int i) => i >= 0 && i < Locked.Length && Locked[i];
    }

    public static Spec Check(JsonObject attrs, Entity terrain)
    {
        var f = SpecOf(attrs);
        if (f.Corners.Count < 2)
        {
            throw new CommandException("A feature line needs two corners at least.");
        }

        // The closed flag is read from the attributes as well, so a closed line with two corners
        // is refused before any terrain lookup.
        if (attrs["closed"] is JsonValue v && v.TryGetValue(out bool closed) && closed && f.Corners.Count < 3)
        {
            throw new CommandException("A closed feature line needs three corners at least.");
        }

        var gap = new List<string>();
        var basis = Terrains.Base(terrain);
        // Fills the gap list with messages for corners whose height cannot be found; only the
        // first one is reported.
        CornerZ(f, p => basis.ElevationAt(p.X, p.Y), gap);
        if (gap.Count > 0)
        {
            throw new CommandException(gap[0]);
        }

        // A curve must fit between the segments it joins: its half on each.
        for (var i = 0; i < f.Corners.Count; i++)
        {
            double len = f.CurveAt(i);
            if (len <= 0)
            {
                continue;
            }

            // Only the first corner is rejected on a closed line, because i - 1 would fall outside
            // the corners.
            if (i == 0 || (!f.Closed && i == f.Corners.Count - 1))
            {
                throw new CommandException("A vertical curve rounds a corner between two segments: an end has none.");
            }

            // The curve at corner i joins segment i - 1 to segment i; on a closed line the last
            // corner's outgoing segment wraps round to segment 0.
            double before = f.Edge(i - 1).Length, after = f.Edge(i % f.Segments).Length;
            // A neighbouring curve takes half of the shared segment too. With a 10 m segment and a
            // 6 m curve beyond it, this curve may be at most 14 m long.
            double b = f.CurveAt(i - 1) / 2, a = f.CurveAt((i + 1) % f.Corners.Count) / 2;
            if (len / 2 + b > before + 1e-9 || len / 2 + a > after + 1e-9)
            {
                throw new CommandException(
                    $"The vertical curve at point {i + 1} ({len.ToString("0.##", CultureInfo.InvariantCulture)} m) " +
                    "does not fit between its neighbours: shorten it.");
            }
        }

        // A reach the section change cannot take is reported here.
        if (f.Section && f.Reach is double reach &&
            SectionChange(f, basis) is var (_, changed, _) &&
            ReachProblem(reach, MaxChange(changed)) is string bad)
        {
            throw new CommandException(bad);
        }
        return f;
    }

    /// <summary>What a disagreement reports: where, both levels, and the pair of lines.</summary>
    public sealed record Clash(Vec2 At, double Held, double Other, int First, int Second);

    /// <summary>
    /// A grid index over lines: a query looks only at the segments registered in its cell, each
    /// widened by its reach.
    /// </summary>
    public sealed class Near
    {
        private readonly double _cell;
        private readonly Dictionary<(long cx, long cy), List<(Vec2 a, Vec2 b, double over)>> _cells = [];

        public Near(IEnumerable<(IReadOnlyList<Vec3> corners, double over)> lines)
        {
            var all = new List<(Vec2 a, Vec2 b, double over)>();
            foreach ((var corners, double over) in lines)
            {
                for (var i = 0; i + 1 < corners.Count; i++)
                {
                    all.Add((corners[i].Xy, corners[i + 1].Xy, over));
                }
            }

            // A cell as wide as the average segment, or four times the widest reach, whichever is larger.
            _cell = Math.Max(all.Count > 0 ? all.Average(s => (s.b - s.a).Length) : 1,
                all.Count > 0 ? all.Max(s => s.over) * 4 : 1);
            // Keeps the cell above zero so C never divides by zero, for instance when every
            // segment is a point and no line has any reach.
            _cell = Math.Max(_cell, 0.001);
            foreach (var (a, b, over) in all)
            {
                // Each segment is registered in every cell its bounding box touches once widened
                // by its reach, so a query only needs the one cell holding its point.
                for (long cx = C(Math.Min(a.X, b.X) - over); cx <= C(Math.Max(a.X, b.X) + over); cx++)
                {
                    for (long cy = C(Math.Min(a.Y, b.Y) - over); cy <= C(Math.Max(a.Y, b.Y) + over); cy++)
                    {
                        if (!_cells.TryGetValue((cx, cy), out var bucket))
                        {
                            bucket = _cells[(cx, cy)] = [];
                        }

                        bucket.Add((a, b, over));
                    }
                }
            }
        }

        /// <summary>
        /// Floor, not truncation, so negative coordinates fall into their own cells instead of
        /// sharing cell 0 with positive ones.
        /// </summary>
        private long C(double v) => (long)Math.Floor(v / _cell);

        /// <summary>Whether <paramref name="p"/> falls within reach of one of its lines.</summary>
        public bool Within(Vec2 p) =>
            _cells.TryGetValue((C(p.X), C(p.Y)), out var bucket) &&
            bucket.Any(s => Polyline2.SegmentDistance(p, s.a, s.b) <= s.over);
    }

    /// <summary>
    /// Feature line properties: the height at each corner, which corners carry their own height,
    /// the segment lengths and the clashes with other lines on the same terrain.
    /// </summary>
    public sealed class Props : INodeProps
    {
        public void Add(Entity entity, IModelView model, JsonObject props)
        {
            if (!Is(entity))
            {
                return;
            }

            var f = SpecOf(entity);
            double?[] cornerZ = CornerZ(f, GroundOf(model, entity));
            props["cornerZ"] = new JsonArray(cornerZ.Select(v => (JsonNode?)(v is double z ? Math.Round(z, 6) : null)).ToArray());
            // A corner counts as carrying its own height only when the line is neither set to one
            // elevation nor draped and that corner has a Z.
            props["ownZ"] = new JsonArray(f.Corners.Select((_, i) => (JsonNode?)(!f.Elevation.HasValue && !f.Drape && f.Z[i].HasValue)).ToArray());

            var spans = new JsonArray();
            for (var i = 0; i < f.Segments; i++)
            {
                spans.Add(Math.Round(f.Edge(i).Length, 6));
            }
            props["segmentLengths"] = spans;

            // Its clashes with the other feature lines of its terrain.
            Entity? aln = model.Get(entity.Str(TerrainKey) ?? "");
            // A line whose terrain is missing or is not a terrain still gets its heights and
            // lengths; only the clashes are left out.
            if (aln == null || !Terrains.IsTerrain(aln))
            {
                return;
            }

            var clashes = new JsonArray();
            foreach (var (clash, first, with) in Clashes(aln))
            {
                // The clashes cover every line on the terrain, so only those involving this entity
                // are kept. "holds" tells whether this entity is the first of the pair.
                if (first == entity.Id || with == entity.Id)
                {
                    clashes.Add(new JsonObject
                    {
                        ["x"] = Math.Round(clash.At.X, 4), ["y"] = Math.Round(clash.At.Y, 4),
                        ["held"] = Math.Round(clash.Held, 4), ["other"] = Math.Round(clash.Other, 4),
                        ["holds"] = first == entity.Id, ["with"] = first == entity.Id ? with : first,
                    });
                }
            }

            if (clashes.Count > 0)
            {
                props["clashes"] = clashes;
            }
        }
    }

    /// <summary>
    /// Moving a feature line moves its corners, their heights kept. Mirroring moves them too, with
    /// the arcs leaning the other way.
    /// </summary>
    public sealed class Placement : IElementPlacement
    {
        public bool Handles(Entity e) => Is(e);

        public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
        {
            var f = SpecOf(e);
            var attrs = e.CloneAttrs();
            // The corners are moved in the plan while their Z values stay as they were.
            attrs["points"] = PointsJson(f.Corners.Select(t.Point).ToList(), f.Z);
            // A mirror reverses the direction of travel around each arc, so every rise changes
            // sign. Arcs are rewritten only when at least one rise differs from zero.
            if (t.Mirrored && f.Rises.Any(r => Math.Abs(r) > 1e-12))
            {
                attrs["arcs"] = new JsonArray(f.Rises.Select(r => (JsonNode?)(-r)).ToArray());
            }

            ctx.Replace(e.With(attrs: attrs));
        }
    }

    /// <summary>Rise handling for feature lines.</summary>
    public sealed partial class Rise : IElementRise
    {
        public bool Handles(Entity e) => Is(e);
    }
}
