/*
 * Builds and edits free-standing railings, each stored as an entity holding a point list and one
 * arc rise per segment. The commands in Register check paths with CheckPath, store them with
 * Write, and can fold like railings on a storey into one run (JoinOn, CornerOf) or round and cut
 * their corners through Corner. Geometry draws a railing: arcs are cut into chords by Chorded,
 * with pieceOf mapping each chord back to its segment, and Solids adds the posts, balusters,
 * glass, cables or panel of the style on top of the bars from Bars. The plan outline, snap points
 * and length quantity are taken from the same points and rises. The placement and polyline
 * services rewrite those two lists, negating the rises when a move mirrors the railing.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// Railings: a free-standing guard along a polyline of points, straight or arced, and the
/// railing parts the stairs share.
public static class Railings
{
    /// <summary>
    /// The class string that Require, JoinOn, Placed and Pieces match on.
    /// </summary>
    public const string Class = "ZensarenRailing";

    /// How close two points lie to count as one.
    const double Coincident = 0.001;

    /// A point from its JSON form.
    static Vec2 P(JsonNode n) => Args.PointOf(n);

    /// One railing down a path: the handrail, the posts or balusters, and the glass, cables
    /// or panel of its style. `ground`, given a post's foot and half its section, gives the
    /// level to stand it on (null where there is none). `pieceOf` maps each chord back to
    /// the segment it came from, so an arc is posted as one run.
    public static (List<Solid> metal, List<Solid> glass) Solids(IReadOnlyList<Vec3> path,
        StairRailing rail, Func<Vec3, double, double?>? ground = null,
        IReadOnlyList<int>? pieceOf = null)
    {
        // Every style starts from the handrail bars, so even a panel railing carries a bar along
        // its top.
        var metal = Bars(path, rail);
        var glass = new List<Solid>();
        // Same 0.3 floor as Bars, so posts and balusters end at the bars' centreline.
        double height = Math.Max(0.3, rail.Height);
        for (var i = 0; i + 1 < path.Count; i++)
        {
            var a = path[i]; var b = path[i + 1];
            // The test is on the plan length: a segment that only rises or falls has no run to
            // post or fill, and is skipped.
            if ((b.Xy - a.Xy).Length < 1e-6) continue;
            var along = b - a;
            // A horizontal perpendicular to the chord, scaled to unit length below, with a tiny
            // floor so the division cannot be by zero.
            var normal = new Vec3(-along.Y, along.X, 0);          // across the run
            normal = normal * (1 / Math.Max(normal.Length, 1e-9));
            // The chords of one arc are posted once, from the first of them.
            var first = pieceOf == null || i == 0 || pieceOf[i] != pieceOf[i - 1];
            // The index of the last point of the piece this chord belongs to. With pieceOf
            // [0,1,1,1,2] and i = 1, upTo steps 2 → 3 → 4 and stops at pieceOf[4] = 2, so the run
            // is path[1..4], the whole arc. Without pieceOf, upTo is i + 1.
            var upTo = i + 1;
            if (pieceOf != null)
                while (upTo + 1 < path.Count && pieceOf[upTo] == pieceOf[i]) upTo++;
            Vec3 Up(Vec3 p, double up) => new(p.X, p.Y, p.Z + up);
            // A vertical quad between heights `from` and `to` over the chord, moved back half a
            // thickness along the normal and extruded by the full thickness, so the slab is
            // centred on the path.
            Solid? Panel(double from, double to, double thick, string tag)
            {
                var quad = new List<Vec3> { Up(a, from), Up(b, from), Up(b, to), Up(a, to) };
                var shift = normal * (-thick / 2);
                return Prism.Extrude(quad.Select(q => q + shift).ToList(), null, normal * thick, tag);
            }
            void Post(double spacing, double size, string tag, bool last)
            {
                // Only the first chord of a piece places posts; its later chords add only rails,
                // glass or cables.
                if (!first) return;
                // The points of the whole piece: just the chord ends on a straight path, or every
                // chord point of the arc.
                var run = pieceOf == null ? new List<Vec3> { a, b }
                    : path.Skip(i).Take(upTo - i + 1).ToList();
                // Posts at even stations along the path, each running from its floor base
                // up to the handrail.
                var lens = run.Zip(run.Skip(1), (p, q) => (q.Xy - p.Xy).Length).ToList();
                var total = lens.Sum();
                // The station count is rounded up, so the spacing used never exceeds the asked
                // one. For a 2.5 m run at 1.2 m spacing, n = ceil(2.08) = 3 and posts stand at 0,
                // 0.833, 1.667 and 2.5 m.
                int n = Math.Max(1, (int)Math.Ceiling(total / Math.Max(spacing, 0.05)));
                for (var j = 0; j <= n; j++)
                {
                    // The closing station is left to the next piece, whose first post stands on
                    // that same point; only the piece ending the path places it.
                    if (j == n && !last) continue;
                    var at = At(run, lens, total * j / n, total);
                    double top = at.Z + height;
                    // Without a ground level the post starts at the path's own height; the foot is
                    // held at least 5 cm below the top so every post keeps some height.
                    double bottom = Math.Min(ground?.Invoke(at, size / 2) ?? at.Z, top - 0.05);
                    var post = Prism.Box(new Vec3(at.X, at.Y, (bottom + top) / 2),
                        size, size, top - bottom, tag);
                    if (post != null) metal.Add(post);
                }
            }
            // True when the piece reaches the path's last point, so its closing post is placed.
            var pieceLast = upTo + 1 >= path.Count;
            switch (rail.Style)
            {
                case "balusters":
                    // Baluster spacing has a 5 cm floor and the section is 60% of the post size,
                    // never under 12 mm.
                    Post(Math.Max(rail.BalusterSpacing, 0.05), Math.Max(0.012, rail.PostSize * 0.6),
                        "baluster", pieceLast);
                    // A second, smaller bar 8 cm above the path, one per chord, which the
                    // balusters stand between with the handrail above.
                    var hand = Prism.SweepBox(Up(a, 0.08), Up(b, 0.08), 0.03, 0.03, "rail");
                    if (hand != null) metal.Add(hand);
                    break;
                case "glass":
                    Post(Math.Max(rail.PostSpacing, 0.3), rail.PostSize, "post", pieceLast);
                    // The glass runs from 8 cm above the path to 6 cm under the rail height, 12 mm
                    // thick, and goes to the glass list so it is drawn apart from the metal.
                    var panel = Panel(0.08, height - 0.06, 0.012, "glass");
                    if (panel != null) glass.Add(panel);
                    break;
                case "cable":
                    Post(Math.Max(rail.PostSpacing, 0.3), rail.PostSize, "post", pieceLast);
                    // Six cables at height·k/7.5: for a 1.0 m railing they lie at about 0.13,
                    // 0.27, 0.40, 0.53, 0.67 and 0.80 m.
                    for (var k = 1; k <= 6; k++)
                    {
                        var cable = Prism.SweepBox(Up(a, height * k / 7.5), Up(b, height * k / 7.5),
                            0.006, 0.006, "cable");
                        if (cable != null) metal.Add(cable);
                    }
                    break;
                case "panel":
                    // A solid full-height panel with no posts, at least 6 cm thick or twice the
                    // post size, counted as metal.
                    var fin = Panel(0, height, Math.Max(0.06, rail.PostSize * 2), "panel");
                    if (fin != null) metal.Add(fin);
                    break;
                default:
                    // Any other style name gets posts under the handrail only.
                    Post(Math.Max(rail.PostSpacing, 0.3), rail.PostSize, "post", pieceLast);
                    break;
            }
        }
        return (metal, glass);
    }

    /// <summary>
    /// The point at plan distance `s` along the run, with height interpolated too. With lens [1, 2]
    /// and s = 2.5, the first segment is passed (s becomes 1.5) and the result lies 0.75 of the way
    /// along the second. The last segment takes any overshoot, clamped to its end.
    /// </summary>
    static Vec3 At(IReadOnlyList<Vec3> run, IReadOnlyList<double> lens, double s, double total)
    {
        if (run.Count == 2)
            return run[0] + (run[1] - run[0]) * (total < 1e-12 ? 0 : s / total);
        for (var k = 0; k < lens.Count; k++)
        {
            if (s <= lens[k] + 1e-12 || k == lens.Count - 1)
                return run[k] + (run[k + 1] - run[k]) * (lens[k] < 1e-12 ? 0 : Math.Clamp(s / lens[k], 0, 1));
            s -= lens[k];
        }
        return run[run.Count - 1];
    }

    /// The rail alone: one round or square bar per segment at the rail's height, each
    /// lengthened by half its size at the inner corners so the bars overlap there.
    public static List<Solid> Bars(IReadOnlyList<Vec3> path, StairRailing rail)
    {
        var solids = new List<Solid>();
        // The same 0.3 floor on height as in Solids, so posts meet these bars.
        double h = Math.Max(0.3, rail.Height);
        Vec3 Up(Vec3 p, double up) => new(p.X, p.Y, p.Z + up);
        for (var i = 0; i + 1 < path.Count; i++)
        {
            var a = Up(path[i], h); var b = Up(path[i + 1], h);
            // The direction is taken in 3D, so a bar over a sloping path follows its pitch;
            // zero-length segments give no bar.
            var flat = b - a; if (flat.Length < 1e-6) continue;
            var fn = flat * (1 / flat.Length);
            double sz = rail.BarSize / 2;
            // Two statements: an inner start is pulled back and an inner end pushed on by half the
            // bar size, so neighbouring bars overlap at the corners, while the path's two outer
            // ends stay as given.
            if (i > 0) a -= fn * sz; if (i + 2 < path.Count) b += fn * sz;
            // Any profile other than "round" gets a square bar.
            var bar = rail.Profile == "round" ? StairBuilder.RoundBar(a, b, rail.BarSize, "rail")
                : Prism.SweepBox(a, b, rail.BarSize, rail.BarSize, "rail");
            if (bar != null) solids.Add(bar);
        }
        return solids;
    }

    /// A handrail along a wall: the bars over the path, with a bracket at every post
    /// station, reaching `outward` from the path.
    public static List<Solid> WallHandrail(IReadOnlyList<Vec3> path, StairRailing rail, double outward)
    {
        // The brackets are added to the same list as the bars, so the caller gets one list of
        // solids.
        var bars = Bars(path, rail);
        double h = Math.Max(0.3, rail.Height);
        // How far a bracket reaches: the inset with a 4 cm floor, plus half the bar so the plate
        // clears it.
        double reach = Math.Max(0.04, rail.Inset) + rail.BarSize / 2;
        for (var i = 0; i + 1 < path.Count; i++)
        {
            var a = path[i]; var b = path[i + 1];
            double total = (b.Xy - a.Xy).Length;
            if (total < 1e-6) continue;
            var dir = (b.Xy - a.Xy).Normalized();
            // The perpendicular scaled by `outward`; the bracket stub below is this times `reach`,
            // so the sign of `outward` picks the side.
            var off = dir.Perp * outward;
            // Stations at no more than the post spacing (0.3 m floor), rounded up as in Solids.
            int n = Math.Max(1, (int)Math.Ceiling(total / Math.Max(rail.PostSpacing, 0.3)));
            for (var k = 0; k <= n; k++)
            {
                if (k == n && i + 2 < path.Count) continue;   // the corner belongs to the next run
                // Clamping keeps brackets off a segment's very ends: with n = 1 the two brackets
                // sit at 8% and 92% of the segment instead of on its corners.
                double f = Math.Clamp((double)k / n, 0.08, 0.92);
                var on = a + (b - a) * f;
                double railZ = on.Z + h - rail.BarSize / 2;    // rides the pitch above the step
                var wallSide = new Vec3(on.X, on.Y, railZ - 0.05);
                var hand = new Vec3(off.X * reach, off.Y * reach, 0);
                // A short vertical leg below the rail, then a stub across to the side.
                var drop = Prism.SweepBox(new Vec3(on.X, on.Y, railZ), wallSide, 0.012, 0.012, "bracket");
                if (drop != null) bars.Add(drop);
                var stub = Prism.SweepBox(wallSide, wallSide + hand, 0.012, 0.012, "bracket");
                if (stub != null) bars.Add(stub);
                var tip = wallSide + hand;                     // the stub's end, where the plate sits
                // Which plan axis the stub mostly points along; the 7 cm plate is set thin across
                // that axis and moved 4 mm past the stub's end.
                var axis = Math.Abs(off.X) > Math.Abs(off.Y);
                var clip = Prism.Box(new Vec3(tip.X + off.X * 0.004, tip.Y + off.Y * 0.004, tip.Z),
                    axis ? 0.008 : 0.07, axis ? 0.07 : 0.008, 0.07, "bracket");
                if (clip != null) bars.Add(clip);
            }
        }
        return bars;
    }

    /// <summary>
    /// Reads the railing entity into a StairRailing with defaults for missing values; an unknown
    /// style falls back to balusters and any profile other than "square" is round.
    /// </summary>
    public static StairRailing Of(Entity e) => new(
        "both",                                             // guard both edges
        e.NumOrNull("height") ?? 1.0,
        e.NumOrNull("barSize") ?? 0.045,
        e.NumOrNull("postSize") ?? 0.04,
        e.NumOrNull("postSpacing") ?? 1.2,
        StairSpec.RailingStyles.Contains(e.Str("style") ?? "") ? e.Str("style")! : "balusters",
        e.Str("profile") == "square" ? "square" : "round",
        e.NumOrNull("balusterSpacing") ?? 0.11, 0, 0, e.Str("color"));

    /// The run's points.
    public static List<Vec2> Points(Entity e) =>
        (e.Attrs["points"] as JsonArray)?.Select(P).ToList() ?? new List<Vec2>();

    /// The rise on each segment of a Points polyline (zero where it has none).
    public static double[] Rises(Entity e, int count) =>
        Pad(ArcOutline.Rises(e.Attrs["arcs"], Math.Max(0, count - 1)), count);

    /// <summary>
    /// Copies the rises into an array of one per segment (count − 1), filling missing ones with
    /// zero and dropping extras, so later indexing by segment never runs short.
    /// </summary>
    static double[] Pad(IReadOnlyList<double>? rises, int count)
    {
        var r = new double[Math.Max(0, count - 1)];
        for (var i = 0; i < r.Length && rises != null && i < rises.Count; i++) r[i] = rises[i];
        return r;
    }

    /// <summary>
    /// A segment past the end of `rises` is taken as straight.
    /// </summary>
    public static PathCurve Segment(IReadOnlyList<Vec2> pts, IReadOnlyList<double> rises, int i) =>
        new(pts[i], pts[i + 1], i < rises.Count ? rises[i] : 0);

    /// The path with each arc cut into chords. `pieceOf` maps each chord back to the segment
    /// it came from, so the posts space out along the whole arc.
    public static (List<Vec2> pts, List<int> pieceOf) Chorded(IReadOnlyList<Vec2> pts, IReadOnlyList<double> rises)
    {
        // A straight segment adds only its start; an arc adds its start and a point at each inner
        // station. With points A, B, C and an arc on B→C cut at thirds, the result is A, B, P1,
        // P2, C with pieceOf [0, 1, 1, 1].
        var chorded = new List<Vec2>();
        var pieceOf = new List<int>();
        for (var i = 0; i + 1 < pts.Count; i++)
        {
            var seg = Segment(pts, rises, i);
            if (!seg.IsArc)
            {
                chorded.Add(pts[i]); pieceOf.Add(i); continue;
            }
            // The arc's stations from its start to its full length; the last is not added, since
            // the next segment's start or the closing point stands there.
            var st = seg.Stations(0, seg.Length);
            for (var j = 0; j + 1 < st.Count; j++)
            {
                chorded.Add(j == 0 ? pts[i] : seg.PointAt(st[j]));   // a point per chord, endpoints true
                pieceOf.Add(i);
            }
        }
        // The path's last point closes the list, so there is always one more point than pieceOf
        // entries.
        if (pts.Count > 0) chorded.Add(pts[^1]);
        return (chorded, pieceOf);
    }

    /// <summary>
    /// Arcs count at their curve length, not their chord.
    /// </summary>
    public static double Length(IReadOnlyList<Vec2> pts, IReadOnlyList<double> rises)
    {
        double sum = 0;
        for (var i = 0; i + 1 < pts.Count; i++) sum += Segment(pts, rises, i).Length;
        return sum;
    }

    /// <summary>
    /// Checks a path from command arguments: at least two distinct points, one finite rise per
    /// segment, each rise allowed for its chord length. Points within Coincident of the previous
    /// kept point are merged.
    /// </summary>
    static (List<Vec2>, double[]) CheckPath(JsonNode? n, JsonNode? arcs)
    {
        if (n is not JsonArray arr || arr.Select(P).ToList() is not { } all)
            throw new CommandException("A railing runs along two points at least.");
        // A missing arcs list or a non-number entry counts as straight.
        var raw = arcs is JsonArray rs ? rs.Select(x => Json.Number(x) ?? 0).ToList() : new List<double>();
        var pts = new List<Vec2>(); var rises = new List<double>();
        for (var i = 0; i < all.Count; i++)
        {
            double r = i < raw.Count ? raw[i] : 0;
            if (!double.IsFinite(r)) throw new CommandException("A segment's arc must be a number.");
            // With points A, A′, B where A′ lies within 1 mm of A, and arcs [0.2, 0.5, 0], A′ is
            // dropped and A takes 0.5, the rise given for A′→B.
            if (pts.Count > 0 && (all[i] - pts[^1]).Length <= Coincident)
            { rises[^1] = r; continue; }           // a doubled point keeps its rise
            pts.Add(all[i]); rises.Add(r);
        }
        // Rises were kept one per point; the last point's entry is dropped to leave one per
        // segment.
        var segs = rises.Take(Math.Max(0, pts.Count - 1)).ToList();
        // Checked after merging, so two points that coincide are refused too.
        if (pts.Count < 2) throw new CommandException("A railing runs along two points at least.");
        for (var i = 0; i < segs.Count; i++)
            segs[i] = PathCurve.CheckRise(segs[i], (pts[i + 1] - pts[i]).Length);
        return (pts, segs.ToArray());
    }

    /// <summary>
    /// Walking a segment the other way puts its bulge on the other hand, so rises are reversed in
    /// order and negated: [0.3, 0] becomes [0, −0.3].
    /// </summary>
    static (List<Vec2>, double[]) Reversed(IReadOnlyList<Vec2> pts, IReadOnlyList<double> rises)
    {
        var p = pts.Reverse().ToList();
        int n = rises.Count;
        return (p, Enumerable.Range(0, n).Select(j => -rises[n - 1 - j]).ToArray());
    }

    /// Two runs that share an end point, chained into one (the second turned round where
    /// needed); null when no ends meet.
    static (List<Vec2>, double[])? Joined(IReadOnlyList<Vec2> p1, IReadOnlyList<double> r1,
                                          IReadOnlyList<Vec2> p2, IReadOnlyList<double> r2)
    {
        // The four pairings are tried in order, end-to-start first, so the first railing keeps its
        // direction where it can.
        bool Same(Vec2 x, Vec2 y) => (x - y).Length <= Coincident;
        if (Same(p1[^1], p2[0])) return Chain(p1, r1, p2, r2);
        if (Same(p1[^1], p2[^1])) { var (r, s) = Reversed(p2, r2); return Chain(p1, r1, r, s); }
        if (Same(p1[0], p2[^1])) return Chain(p2, r2, p1, r1);
        if (Same(p1[0], p2[0])) { var (r, s) = Reversed(p2, r2); return Chain(r, s, p1, r1); }
        return null;

        // The second run's first point repeats the first run's last and is dropped, so the counts
        // stay matched: points na + nb − 1, rises (na − 1) + (nb − 1).
        static (List<Vec2>, double[]) Chain(IReadOnlyList<Vec2> a, IReadOnlyList<double> ra,
                                            IReadOnlyList<Vec2> b, IReadOnlyList<double> rb) =>
            (a.Concat(b.Skip(1)).ToList(), ra.Concat(rb).ToArray());
    }

    /// Rounds (fillet) or cuts (chamfer) the corner at point `i`.
    static (List<Vec2>, double[]) Corner(IReadOnlyList<Vec2> pts, IReadOnlyList<double> rises,
                                         int i, double size, bool chamfer)
    {
        // Only inner points are corners; the ends have a single segment.
        if (i <= 0 || i >= pts.Count - 1)
            throw new CommandException($"Which corner? The railing's corners are its points between two segments, 1 to {pts.Count - 2}.");
        // The rises list has one fewer entry than the points; the appended zero makes them equal
        // for the ArcOutline calls, and the last entry is cut from their results.
        var shared = rises.Append(0.0).ToList();   // a closing rise, dropped again after
        if (!chamfer)
        {
            var (p, r) = ArcOutline.Fillet(pts, shared, i, size);
            return (p, r[..^1].ToArray());
        }
        var (q, s) = ArcOutline.Chamfer(pts, shared, i, size);
        return (q, s[..^1].ToArray());
    }

    /// <summary>
    /// Railings count as alike when style, height (default 1) and base offset (default 0) match to
    /// 1e-6; profile, sizes and spacings are not compared.
    /// </summary>
    static bool SameDesign(Entity a, Entity b) =>
        a.Str("style") == b.Str("style") && Math.Abs(a.Num("height", 1) - b.Num("height", 1)) < 1e-6
        && Math.Abs(a.Num("baseOffset", 0) - b.Num("baseOffset", 0)) < 1e-6;

    /// <summary>
    /// Fails on a missing id (looked up as empty), an entity of another class, or one without
    /// points.
    /// </summary>
    static Entity Require(IModelView m, string? id)
    {
        var e = m.Get(id ?? "");
        if (e is null || e.Class != Class || e.Attrs["points"] is null)
            throw new CommandException("Not a railing drawn in Zensaren.");
        return e;
    }

    /// <summary>
    /// The attributes are cloned from the model's current copy of the entity rather than from `e`,
    /// then only points and arcs are replaced.
    /// </summary>
    static void Write(ICommandContext ctx, Entity e, IReadOnlyList<Vec2> pts, IReadOnlyList<double> rises)
    {
        var attrs = ctx.Model.Get(e.Id).CloneAttrs();
        attrs["points"] = SectionPaths.PointsJson(pts);
        ArcOutline.Write(attrs, rises);
        ctx.Replace(e.With(attrs: attrs));
    }

    /// <summary>
    /// The index of the segment nearest `p`, measured to the arc itself where the segment curves;
    /// ties go to the lower index.
    /// </summary>
    static int SegmentNear(IReadOnlyList<Vec2> pts, IReadOnlyList<double> rises, Vec2 p) =>
        Enumerable.Range(0, pts.Count - 1).MinBy(i => Segment(pts, rises, i).Distance(p));

    public static void Register(IModuleRegistry r)
    {
        // The editable attributes with their allowed ranges in metres.
        r.Class(new ClassDescriptor(Class, "Railing", [
            new("style", "Design", "choice", null, null, StairSpec.RailingStyles),
            new("height", "Height", "length", 0.3, 2.5),
            new("baseOffset", "Base offset", "length", -5, 50),
            new("profile", "Handrail", "choice", null, null, new[] { "round", "square" }),
            new("barSize", "Handrail size", "length", 0.02, 0.15),
            new("postSize", "Post size", "length", 0.01, 0.15),
            new("postSpacing", "Post spacing", "length", 0.3, 3),
            new("balusterSpacing", "Baluster spacing", "length", 0.05, 0.3),
        ], Color: "#4a4a4a"));
        // The geometry, quantities and two service hooks, all keyed to this class.
        r.Geometry(Class, (e, m, _) => Geometry(e, m));
        r.Quantities(Class, (e, _, m) => Quantities(e, m));
        r.Service<IElementPlacement>(new Placed());
        r.Service<IPolylinePieces>(new Pieces());
        r.Command("addRailing", "Railing", (ctx, a) =>
        {
            // The railing goes on the storey named in the arguments, else on the first storey of
            // the project.
            var storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
                ?? throw new CommandException("The project has no storey.");
            var (pts, rises) = CheckPath(a["points"], a["arcs"]);
            var attrs = new JsonObject
            {
                ["exportAs"] = "IfcRailing",
                ["points"] = SectionPaths.PointsJson(pts),
                ["style"] = (string?)a["style"] is { } s && StairSpec.RailingStyles.Contains(s)
                    ? s : "balusters",
                ["height"] = Json.Number(a["height"]) ?? 1.0,
            };
            // The base offset is stored only when one was given.
            if (Json.Number(a["baseOffset"]) is { } bo) attrs["baseOffset"] = bo;
            ArcOutline.Write(attrs, rises);
            // The entity is built before any join so JoinOn can compare its design with the
            // railings on the storey.
            int n = Numbering.Next(ctx.Model.OfClass(Class)); var e = new Entity(ctx.NewId(), Class, $"Railing {n}", attrs, "GUARDRAIL");
            // Join: where a like railing on the storey ends at one of its ends, the new run
            // is folded into that railing instead of standing on its own.
            if (a["join"] is JsonValue jv && jv.TryGetValue<bool>(out var joinIt) && joinIt
                && JoinOn(ctx, storeyId, e, pts, rises) is { } jid)
                return new JsonObject { ["id"] = jid };
            // Reached only when nothing was joined; after a join the new entity is never added and
            // the joined railing's id is returned.
            ctx.Add(e); Spatial.Contain(ctx, storeyId, e.Id);
            return new JsonObject { ["id"] = e.Id };
        });
        r.Command("updateRailing", "Change railing", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"]);
            var count = Points(e).Count;
            // With no arcs sent and the same point count, the railing's own rises are kept;
            // otherwise the sent arcs are used, and a changed count without arcs makes every
            // segment straight.
            var arcsUnchanged = a["arcs"] is null && a["points"] is JsonArray pa && pa.Count == count;
            var (pts, rises) = CheckPath(a["points"],
                arcsUnchanged ? ArcOutline.ToJson(Rises(e, count)) : a["arcs"]);
            Write(ctx, e, pts, rises);
            return null;
        });
        r.Command("setRailingArc", "Railing arc", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"]);
            var pts = Points(e);
            var rises = Rises(e, pts.Count);
            // The index must be a segment number, 0 to count − 1; a NaN fails the range test too.
            if (Json.Number(a["index"]) is not { } ix || !(ix >= 0 && ix < rises.Length))
                throw new CommandException($"Which segment? The railing has {rises.Length}, from 0.");
            int i = (int)ix;
            // A missing rise makes the segment straight.
            rises[i] = PathCurve.CheckRise(Json.Number(a["rise"]) ?? 0, (pts[i + 1] - pts[i]).Length);
            Write(ctx, e, pts, rises);
            return null;
        });
        r.Command("roundRailingCorner", "Fillet railing corner", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"]);
            var pts = Points(e);
            // A missing index becomes −1, which Corner refuses with a message listing the valid
            // corners.
            var (p, used) = Corner(pts, Rises(e, pts.Count), (int)(Json.Number(a["index"]) ?? -1),
                Json.Number(a["radius"]) ?? throw new CommandException("What radius? A length in metres."), chamfer: false);
            Write(ctx, e, p, used);
            return null;
        });
        r.Command("chamferRailingCorner", "Chamfer railing corner", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"]);
            var pts = Points(e);
            var (p, used) = Corner(pts, Rises(e, pts.Count), (int)(Json.Number(a["index"]) ?? -1),
                Json.Number(a["distance"]) ?? throw new CommandException("What distance? A length in metres."), chamfer: true);
            Write(ctx, e, p, used);
            return null;
        });
        // Both commands share CornerOf, differing only in fillet or chamfer.
        r.Command("filletRailings", "Fillet railings", (ctx, a) => CornerOf(ctx, a, false));
        r.Command("chamferRailings", "Chamfer railings", (ctx, a) => CornerOf(ctx, a, true));
    }

    /// Shapes a corner: between two segments of railing `a` (picked at `atA` and `atB`), or
    /// where railings `a` and `b` meet end to end, the second then folded into the first.
    static JsonObject CornerOf(ICommandContext ctx, JsonObject a, bool chamfer)
    {
        // Works on one railing's inner corner, or on two railings joined at a new corner; the
        // merged result is always written to the first.
        var m = ctx.Model;
        var one = Require(m, (string?)a["a"]);
        var bid = (string?)a["b"];
        // Naming the same railing twice is treated as one railing.
        Entity? other = bid != null && bid != one.Id ? Require(m, bid) : null;
        // A chamfer takes `distance`, else `d1`; a fillet takes `radius`; a missing size is zero.
        double d = chamfer ? Json.Number(a["distance"]) ?? Json.Number(a["d1"]) ?? 0
            : Json.Number(a["radius"]) ?? 0;
        if (!double.IsFinite(d) || d < 0) throw new CommandException(
            chamfer ? "A chamfer's distance is a length, 0 or more." : "A fillet's radius is a length, 0 or more.");
        Pins.Refuse(other is null ? new[] { one } : new[] { one, other });
        var p1 = Points(one);
        var r1 = Rises(one, p1.Count);
        int i;
        if (other is null)
        {
            // One railing: its corner picked by a point on each of the two segments.
            if (Args.TryPoint(a["atA"]) is not { } atA || Args.TryPoint(a["atB"]) is not { } atB)
                throw new CommandException("Pick the railing on the two segments that meet at the corner.");
            var na = SegmentNear(p1, r1, atA);
            int nb = SegmentNear(p1, r1, atB);
            // The two picks must fall on neighbouring segments; the larger index is their shared
            // point, so segments 2 and 3 give corner 3.
            if (Math.Abs(na - nb) != 1)
                throw new CommandException("Pick two segments of the railing that meet at a corner.");
            i = Math.Max(na, nb);
            // A zero size leaves the corner as it is.
            if (d <= 1e-9) return new JsonObject { ["id"] = one.Id };
        }
        else
        {
            // Railings are merged only on one storey.
            if (Spatial.StoreyOf(m, one.Id)?.Id != Spatial.StoreyOf(m, other.Id)?.Id)
                throw new CommandException("The railings stand on different storeys.");
            var matchFirst = a["matchFirst"] is JsonValue jv && jv.TryGetValue<bool>(out var mf) && mf;
            if (!matchFirst && !SameDesign(one, other))
                throw new CommandException("The railings differ (design, height or base): join them with the first railing's, or make them alike first.");
            var p2 = Points(other);
            var r2 = Rises(other, p2.Count);
            int n1 = 1, n2 = 0;
            // Tries all four pairings of the two railings' ends and keeps the closest; the 1e-9
            // margin leaves ties with the earlier pair.
            double best = double.MaxValue; var pd = new[] { (0, 0), (0, 1), (1, 0), (1, 1) };
            foreach (var (x, y) in pd)
            {
                var g = (x == 0 ? p1[0] : p1[^1]) - (y == 0 ? p2[0] : p2[^1]);
                double l = g.Length;
                if (l < best - 1e-9)
                {
                    n1 = x;
                    n2 = y;
                    best = l;
                }
            }
            // After these turns the meeting end is p1's last point and p2's first, whatever
            // pairing was closest.
            if (n1 == 0) (p1, r1) = Reversed(p1, r1);          // the shared point ends run one...
            if (n2 == 1) (p2, r2) = Reversed(p2, r2);          // ...and opens run two
            // The corner is made between straight end segments only.
            if (Math.Abs(r1[^1]) > 1e-6 || Math.Abs(r2[0]) > 1e-6)
                throw new CommandException("The railings end in arcs: a corner is between two straight ends.");
            // Where the ends don't touch, the two end segments are carried on to where their
            // lines cross.
            var u1 = (p1[^1] - p1[^2]).Normalized();
            var u2 = (p2[1] - p2[0]).Normalized();
            Vec2 cross;
            // Ends more than 1 mm apart are carried on along their last segments to where the
            // lines cross: cross = end₁ + u₁·t, with t = cross(start₂ − end₁, u₂)/cross(u₁, u₂).
            if (best > Coincident)
            {
                double den = Vec2.Cross(u1, u2);
                if (Math.Abs(den) < 1e-6)
                    throw new CommandException("The railings run parallel: their ends never meet.");
                cross = p1[^1] + u1 * (Vec2.Cross(p2[0] - p1[^1], u2) / den);
                // The crossing must lie ahead of run one's last segment start and before run two's
                // second point; if it lies behind either, the lines cross but the runs turn away
                // from each other.
                if (Vec2.Dot(cross - p1[^2], u1) < Coincident
                    || Vec2.Dot(p2[1] - cross, u2) < Coincident)
                    throw new CommandException("The railings' ends do not meet carried on: pick two railings that end towards each other.");
            }
            else cross = p1[^1];
            // The two meeting ends are replaced by the crossing point, which is also the corner to
            // shape.
            var pts = new List<Vec2>(p1.Take(p1.Count - 1)) { cross };      // the meeting point stands for both ends
            pts.AddRange(p2.Skip(1));
            p1 = pts;
            // One rise per segment is kept: p1 had p1.Count − 1 and p2 had p2.Count − 1, matching
            // the merged points.
            r1 = [.. r1, .. r2];
            // The crossing's index, p1.Count − 1 of the merged list.
            i = pts.Count - p2.Count;
            // The second railing is removed here, so even when no corner is shaped its run lives
            // on only in the first.
            ctx.Remove(other.Id);
            // Collinear runs or a zero size give a plain join with no corner to round or cut.
            if (Math.Abs(Vec2.Cross(u1, u2)) < 1e-6 || d <= 1e-9)          // carried on the same way: one run
            {
                Write(ctx, one, p1, r1);
                return new JsonObject { ["id"] = one.Id };
            }
        }
        // Both branches end here with an inner corner index `i` valid for Corner.
        var (q, s) = Corner(p1, r1, i, d, chamfer);
        Write(ctx, one, q, s);
        return new JsonObject { ["id"] = one.Id };
    }

    /// <summary>
    /// Folds a new run into like railings on the storey. The first railing it meets end to end
    /// becomes the target and takes the merged path; each further one that meets the growing path
    /// is merged and removed. A pass restarts after each join and the loop ends when a pass joins
    /// nothing.
    /// </summary>
    static string? JoinOn(ICommandContext ctx, string storeyId, Entity made, List<Vec2> pts, double[] rises)
    {
        var m = ctx.Model;
        Entity? into = null;
        var others = m.RelatedOf(storeyId, "IfcRelContainedInSpatialStructure")
            .Where(x => x.Class == Class && x.Attrs["points"] is not null && SameDesign(x, made)).ToList();
        bool joined = true;
        while (joined)
        {
            joined = false;
            // The target itself and railings already removed from the model are left out of each
            // pass.
            foreach (var o in others.Where(c => c.Id != into?.Id && m.Get(c.Id) is not null).ToList())
            {
                var op = Points(o);
                if (op.Count < 2) continue;                    // a one-point run's no run to join on
                if (Joined(pts, rises, op, Rises(o, op.Count)) is not { } j) continue;
                // Once the chain has a target, a join that would close the path into a ring is not
                // made.
                if ((j.Item1[0] - j.Item1[^1]).Length <= Coincident && into is not null)
                    continue;                                  // a closed ring stops the chain
                (pts, rises) = j;
                if (into is null) into = o;
                else ctx.Remove(o.Id);
                joined = true;
                break;
            }
        }
        // No like railing met the run, so the caller adds it as a railing of its own.
        if (into is null) return null;
        Write(ctx, into, pts, rises);
        return into.Id;
    }

    /// The level a railing stands on.
    static double BaseZ(Entity e, IModelView m) => Spatial.Base(m, e);

    // Geometry, quantities and placement.
    #region

    public static ElementGeometry Geometry(Entity e, IModelView m)
    {
        var pts = Points(e);
        // A railing of fewer than two points has no geometry.
        if (pts.Count < 2) return null!;
        var rises = Rises(e, pts.Count);
        var rail = Of(e);
        // Every path point is lifted to the railing's base level before the solids are built.
        double z = BaseZ(e, m);
        List<Solid> metal, glass;
        // Arcs go to the solids chorded, each chord mapped back to its segment.
        var path = pts;
        List<int>? pieceOf = null;
        // Only a railing with an arc is chorded; a straight one goes to Solids as drawn, with no
        // pieceOf.
        if (rises.Any(x => Math.Abs(x) > 1e-6)) (path, pieceOf) = Chorded(pts, rises);
        (metal, glass) = Solids(path.Select(p => p.At(z)).ToList(), rail,
            pieceOf: pieceOf);
        var parts = new List<GeometryPart>();
        // Metal takes the railing's colour or the class grey; glass has a fixed tint of its own.
        if (metal.Count > 0) parts.Add(new GeometryPart("Railing", rail.Color ?? "#4a4a4a",
            Openings.Combine(metal, "railing"), null, "railing"));
        if (glass.Count > 0) parts.Add(new GeometryPart("Railing glass", "#9cc8e8",
            Openings.Combine(glass, "glass"), null, "railing-glass"));
        if (parts.Count == 0) return null!;
        var plan = new List<PlanItem>();
        // Half the plan width: the bar, or the panel's thickness where that is wider.
        double r2 = Math.Max(rail.BarSize, rail.Style == "panel"
            ? Math.Max(0.06, rail.PostSize * 2) : rail.BarSize) / 2;
        var extra = new List<Vec2>(pts);     // the snap points: the corners, and each arc's middle
        for (var i = 0; i + 1 < pts.Count; i++)
        {
            var seg = Segment(pts, rises, i);
            if (seg.IsArc)   // an arc doesn't chord: ride both edges true
            {
                // An arc's plan outline is a band on the true curve, from −r2 to r2 about it,
                // rather than chords.
                plan.Add(new PlanItem("cut", true,
                    seg.Band(_ => 0, _ => seg.Length, -r2, r2), 0, 2));
                extra.Add(seg.PointAt(seg.Length / 2));
                continue;
            }
            var a = pts[i]; var b = pts[i + 1];
            // A straight segment's outline is a rectangle of width 2·r2 centred on it.
            var flat = (b - a).Normalized().Perp * r2;      // half the width to either side
            plan.Add(new PlanItem("cut", true, [a + flat, b + flat, b - flat, a - flat], 0, 2));
        }
        return new ElementGeometry(parts, plan, extra);
    }

    static IEnumerable<QuantitySet> Quantities(Entity e, IModelView m)
    {
        var path = Points(e);
        if (path.Count < 2) yield break;
        // The length sums the segments with arcs at their curve length, tagged with the style.
        yield return new QuantitySet("Qto_RailingBaseQuantities", [
            new Quantity("Length", Length(path, Rises(e, path.Count)), "LENGTH", $"Railing, {Of(e).Style}")]);
    }
    /// <summary>
    /// Moves and copies a railing by carrying its points through the placement.
    /// </summary>
    sealed class Placed : IElementPlacement
    {
        public bool Handles(Entity e) => e.Class == Class;
        /// <summary>
        /// Points go through the placement; a mirror also flips which side each arc bulges to, so
        /// rises are negated.
        /// </summary>
        static JsonObject Carried(Entity e, Placement2D t)
        {
            var attrs = Placement.Carry(e, t);
            attrs["points"] = SectionPaths.PointsJson(Railings.Points(e).Select(t.Point).ToList());
            if (t.Mirrored && e.Attrs["arcs"] is not null)
                ArcOutline.Write(attrs, Railings.Rises(e, Railings.Points(e).Count).Select(r => -r).ToList());
            return attrs;
        }
        public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
            => ctx.Replace(e.With(attrs: Carried(e, t)));
        public string Copy(ICommandContext ctx, Entity e, Placement2D t)
        {
            // The deep copy's attributes are then overwritten with the original's, carried through
            // the placement.
            var id = Placement.DeepCopy(ctx, e, t);
            ctx.Replace(ctx.Model.Get(id)!.With(attrs: Carried(e, t)));
            return id;
        }
    }
    /// <summary>
    /// Lets shared polyline tools read and split a railing by its points and rises.
    /// </summary>
    sealed class Pieces : IPolylinePieces
    {
        public bool Handles(Entity e) => e.Class == Class && e.Attrs["points"] is JsonArray;
        public (List<Vec2> points, double[] rises) Line(Entity e)
        {
            var pts = Railings.Points(e);
            return (pts, Railings.Rises(e, pts.Count));
        }
        /// <summary>
        /// A piece takes the slice's points and rises as its whole path.
        /// </summary>
        public void Piece(IModelView m, Entity e, JsonObject attrs, PolySlice slice, bool newStart, bool newEnd)
        {
            attrs["points"] = SectionPaths.PointsJson(slice.Points);
            ArcOutline.Write(attrs, slice.Rises);
        }
    }
    #endregion
}
