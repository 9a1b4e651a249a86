using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Model.Json;

namespace Zensaren.RoofPanels;

/// <summary>Roof gutters and downpipes: the fittings of the whole, not of either half.</summary>
///
/// <para><see cref="Data"/> is the rule file parsed; <see cref="Result"/> the takeoff it implies,
/// and it names the one system to install.</para>
public static class Rainwater
{

    /// <summary>One sizing: the conditions it assumed and every count it implies, per system.</summary>
    ///
    /// <param name="Rain">l/s/m².</param>
    /// <param name="RoofArea">m², horizontal plan.</param>
    /// <param name="Recommended">The rule's last system where the roof area exceeds
    /// <c>largerAbove</c> or the rain exceeds the rule's, its first otherwise.</param>
    /// <param name="Selection">"auto", or the user's choice where the rule knows it.</param>
    /// <param name="Selected"><c>Recommended</c> when on auto, the user's choice otherwise.</param>
    /// <param name="Minimum">Fewest downpipes each system's rule needs, keyed by system Id.</param>
    /// <param name="Override">The user's downpipe count, or null.</param>
    /// <param name="Downpipes"><c>Override</c> when set, <c>Minimum[Selected]</c> otherwise.</param>
    /// <param name="BelowMinimum">Fewer than <c>Minimum[Selected]</c> downpipes. The takeoff is
    /// still produced, and a warning says so.</param>
    /// <param name="Differs">The selected system is not the recommended one.</param>
    /// <param name="Unrouted">m² of roof no gutter drains.</param>
    /// <param name="NoOutlet">Faces whose rain reaches no drained eave.</param>
    /// <param name="Runs">Per-run planned and model counts beside their minimums.</param>
    public sealed record Sizing(double Rain, double RoofArea, string Recommended, string Selection,
        string Selected, IReadOnlyDictionary<string, int> Minimum, int? Override, int Downpipes,
        bool BelowMinimum, bool Differs, double Unrouted, List<string> NoOutlet, List<Run> Runs);

    /// <summary>One face's gutter length, the downpipes planned along it and the model's.</summary>
    public sealed record Run(string Face, double Eave, double Area, double Flow,
        IReadOnlyDictionary<string, int> Minimum, int Planned, int Model);

    /// <summary>One gutter system: its gutter and pipe sizes (mm) and what one downpipe carries.</summary>
    public sealed record System(string Id, int Gutter, int Pipe, double Capacity);

    /// <summary>One bill item: what it is, how many, and where its unit comes from.</summary>
    public sealed record ItemDef(string Code, string Name, string Unit, string Rule,
        double Per, int Pack, string? MadeFrom, string Note);

    /// <summary>The rainwater catalog, as the rule file states it.</summary>
    public sealed record Data(double Rain, double MaxRun, double LargerAbove,
        IReadOnlyList<System> Systems, int GutterLength, int HookSpacing, int HookEnd,
        int PipeLength, int PipeDefault, int ClampSpacing, int ClampFirst,
        IReadOnlyList<ItemDef> Items, string Note, string Source)
    {
        public System? Find(string id) => Systems.FirstOrDefault(s => s.Id == id);

        /// <summary>A whole number from the rule file, or the fallback where it has none.</summary>
        static int I(JsonNode? n, int fallback) =>
            Number(n) is { } d ? (int)Math.Round(d) : fallback;

        public static Data Read(JsonObject o)
        {
            // The fallbacks apply per key: rain is 0.05 l/s/m², maxRun is 10 m and largerAbove is
            // 100 m² where the rule file omits them.
            var rain = Number(o["rain"]) ?? 0.05;
            var maxRun = Number(o["maxRun"]) ?? 10;
            var over = Number(o["largerAbove"]) ?? 100;
            var systems = new List<System>();
            systems.AddRange((o["systems"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(s => new System((string?)s["id"] ?? "", I(s["gutter"], 125), I(s["pipe"], 90), Number(s["capacity"]) ?? 1.5)));
            var items = new List<ItemDef>();
            items.AddRange((o["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(i => new ItemDef((string?)i["code"] ?? "", (string?)i["name"] ?? "", (string?)i["unit"] ?? "piece",
                    (string?)i["rule"] ?? "", Number(i["per"]) ?? 1, I(i["pack"], 1),
                    (string?)i["madeFrom"] is { Length: > 0 } made ? made : null, (string?)i["note"] ?? "")));
            return new Data(rain, maxRun, over, systems,
                I(o["gutterLength"], 4000), I(o["hookSpacing"], 600), I(o["hookEnd"], 200),
                I(o["pipeLength"], 3000), I(o["pipeDefault"], 3000),
                I(o["clampSpacing"], 2000), I(o["clampFirst"], 150),
                items, (string?)o["note"] ?? "", (string?)o["source"] ?? "");
        }
    }

    /// <summary>One gutter in plan, and the index of the roof edge it runs along.</summary>
    public sealed record Gutter(Vec2 A, Vec2 B, int Edge);

    /// <summary>One downpipe: where it stands, and its centreline's length.</summary>
    ///
    /// <para><see cref="At"/> is the outlet's plan point on its gutter; <see cref="Length"/> the
    /// length of the pipe's chain, as placed or as planned. <see cref="Element"/> is true where
    /// the model holds the downpipe as an element of its own.</para>
    public sealed record Pipe(int Gutter, Vec2 At, double Length, bool Element);

    /// <summary>What the roof's gutters and downpipes are, as the model holds them: the gutters,
    /// the downpipes, the gutter width and pipe diameter, the gutters' offset from the eave and
    /// the downpipe mode.</summary>
    public sealed record Native(List<Gutter> Gutters, List<Pipe> Pipes, double GutterWidth,
        double PipeDiameter, double Offset, string Mode)
    {
        /// <summary>Whether the roof has any gutter.</summary>
        public bool HasGutters => Gutters.Count > 0;

        /// <summary>
        /// The defaults are a 125 mm gutter, a 100 mm pipe and no offset, in metres, used where the
        /// roof has no drainage.
        /// </summary>
        public static readonly Native None = new([], [], 0.125, 0.1, 0, "auto");
    }

    /// <summary>The roof's gutters and downpipes as its model holds them. A downpipe the model
    /// holds as an element is measured where it is placed; any other is measured along the
    /// default route from its outlet to the ground.</summary>
    public static Native Read(Entity roof, IModelView m)
    {
        var drain = Drainage.DrainOf(roof, m);
        // With no drainage, the downpipe mode is still read from the roof, so the JSON reports it.
        if (drain is null) return Native.None with { Mode = roof.Str("downpipes") ?? "auto" };
        var spec = Drainage.Spec.Of(roof);
        var diameter = Drainage.PipeDiameterOf(roof);
        var gutters = drain.Gutters.Select(g => new Gutter(g.A.Xy, g.B.Xy, g.Edge)).ToList();
        var ground = Drainage.GroundAt(m, null);
        var pipes = new List<Pipe>();
        foreach (var (gi, at, element) in drain.Outlets)
        {
            var g = drain.Gutters[gi];
            // The foot is found by interpolating along the gutter by the outlet distance at. The
            // tiny floor keeps a zero-length gutter from dividing by zero.
            var foot = (g.A + (g.B - g.A) * (at / Math.Max(g.Length, 1e-12))).Xy;
            double len;
            if (element is not null)
                len = Drainage.Place(m, element, null) is { } placed ? Drainage.LengthOf(placed.Chain) : 0;
            else
            {
                // The outlet position depends on every outlet on the same gutter, so all of them
                // are passed, not just this one.
                var tip = Drainage.OutletAt(g, at, drain.Outlets.Where(y => y.Item1 == gi).Select(y => y.Item2).ToList(), spec);
                len = Drainage.LengthOf(Drainage.Chain(tip, g.Out, Drainage.DefaultRoute(Drainage.OutFromWall(drain.R, g, spec)),
                    ground, false, diameter / 2));
            }
            pipes.Add(new Pipe(gi, foot, len, element is not null));
        }
        return new Native(gutters, pipes, spec.Width, diameter, spec.Offset,
            roof.Str("downpipes") ?? "auto");
    }

    /// <summary>Index of the gutter this edge lies along, or <c>-1</c>.</summary>
    ///
    /// <para>Matched in the plan: the gutter must be parallel to the edge, the edge's midpoint
    /// within the gutter's span and no further from its line than the gutter's offset and 5 cm.</para>
    public static int GutterOf(RoofEdge e, Native n)
    {
        var A = e.A.Xy; var b = e.B.Xy;
        var d = b - A;
        // A degenerate edge has no direction to compare, so it matches no gutter.
        if (d.Length < 1e-9) return -1;
        var mid = (A + b) * 0.5;
        var u = d.Normalized();
        for (var i = 0; i < n.Gutters.Count; i++)
        {
            var g = n.Gutters[i];
            var gd = g.B - g.A;
            var gl = gd.Length;
            if (gl < 1e-9) continue;
            // The cross product of unit vectors is the sine of the angle between them, so 0.02
            // allows about 1.1°.
            if (Math.Abs(Vec2.Cross(u, gd * (1 / gl))) > 0.02) continue; // not parallel
            var t = Vec2.Dot(mid - g.A, gd) / (gl * gl);
            // The midpoint may lie up to 1% of the gutter's length past either end.
            if (t < -0.01 || t > 1.01) continue;
            // The distance of the midpoint from the gutter's line must be within the offset plus 5
            // cm.
            if (Math.Abs(Vec2.Cross(gd * (1 / gl), mid - g.A)) <= n.Offset + 0.05) return i;
        }
        return -1;
    }

    /// <summary>What the roof's gutters drain and what every face contributes, in plan.</summary>
    ///
    /// <para>Water runs from a higher face to the lower one across a break, split by the breaks'
    /// lengths; a face with no drained eave at a valley passes its water to the drained eaves
    /// that meet the valley's low end.</para>
    /// <param name="faces">Every face of the roof.</param>
    /// <param name="edges">Every edge, eaves included.</param>
    /// <param name="eaves">Each face's drained eave length; zero where no gutter drains it.</param>
    /// <returns>Each drained face's area; the area that reaches no drained face; and the faces
    /// whose area does not.</returns>
    public static (Dictionary<string, double> Areas, double Unrouted, List<string> NoOutlet) Route(
        IReadOnlyList<RoofFace> faces, IReadOnlyList<RoofEdge> edges,
        IReadOnlyDictionary<string, double> eaves)
    {
        var byId = faces.ToDictionary(f => f.Id);
        var paths = faces.ToDictionary(f => f.Id, _ => new List<(string To, double Length)>());
        foreach (var e in edges.Where(e => EdgeKinds.IsBreak(e.Kind) && e.Faces.Count == 2))
        {
            // The face whose inward height at the break is greater comes second and sends its
            // water to the lower one. Each break is stored once, with its length as the split
            // weight.
            var pair = e.Faces.OrderBy(k => RoofFaces.InwardHeight(byId[k], e.A, e.B)).ToList();
            paths[pair[1]].Add((pair[0], e.Length));
        }
        var drains = edges.Where(e => e.Kind == "eave" && eaves.GetValueOrDefault(e.Faces[0]) > 0).ToList();
        foreach (var e in edges.Where(e => e.Kind == "valley"))
        {
            var foot = e.A.Z < e.B.Z ? e.A : e.B;
            var ends = drains.Where(x => Meets(x.A, foot) || Meets(x.B, foot)).Select(x => x.Faces[0])
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
            // Valley paths are added only for faces with no drained eave and no break path, so a
            // face already routed across a break is not split again.
            foreach (var f in e.Faces)
                if (eaves.GetValueOrDefault(f) <= 0 && paths[f].Count == 0)
                    paths[f].AddRange(ends.Select(x => (x, e.Length)));
        }
        var areas = faces.Where(f => eaves.GetValueOrDefault(f.Id) > 0).ToDictionary(f => f.Id, _ => 0.0);
        double Pass(string face, double amount, HashSet<string> seen)
        {
            if (seen.Contains(face)) return amount;        // a cycle gives nothing back
            if (areas.ContainsKey(face)) { areas[face] += amount; return 0; }
            var path = paths[face];
            if (path.Count == 0) return amount;            // drains nowhere
            var total = path.Sum(x => x.Length);
            // Each branch gets its own copy of seen, so two sibling paths may both pass through
            // the same face. Only revisiting a face on the same chain counts as a cycle.
            return path.Sum(x => Pass(x.To, amount * x.Length / total, [.. seen, face]));
        }
        var unrouted = 0.0;
        var noOutlet = new List<string>();
        foreach (var f in faces)
        {
            // The area is the face polygon's plan area. Whatever Pass returns is water that
            // reached no drained face.
            var un = Pass(f.Id, Clip.Area(f.Poly), []);
            // Amounts of 0.01 m² or less are still added to unrouted but do not flag the face, so
            // small losses from splitting are not reported.
            if (un > 0.01) noOutlet.Add(f.Id);
            unrouted += un;
        }
        return (areas, unrouted, noOutlet);

        static bool Meets(Vec3 a, Vec3 b) => (a - b).Length < 1e-6;
    }

    /// <summary>The one system to install, and the downpipes every system needs.</summary>
    ///
    /// <para>The rule's last system is recommended where the roof area exceeds
    /// <c>largerAbove</c> or the rain exceeds the rule's, its first otherwise; a system the
    /// user names and the rule knows is selected instead. Each run needs at least one downpipe,
    /// one per <c>maxRun</c> of eave, and as many as its flow over a downpipe's capacity.</para>
    public static Sizing Size(Data d, IReadOnlyList<(string Face, double Eave, double Area, int Model)> runs,
        double rain, string system, int? downpipes, double unrouted, List<string> noOutlet)
    {
        var area = runs.Sum(r => r.Area);
        // Systems[0] and Systems[^1] throw where the rule file lists no system, so Data needs at
        // least one. With a single system, recommended and basic are the same.
        var basic = d.Systems[0];
        var big = d.Systems[^1];
        var recommended = area > d.LargerAbove || rain > d.Rain ? big.Id : basic.Id;
        var selected = d.Find(system)?.Id ?? recommended;
        var mins = runs.Select(r =>
        {
            var flow = r.Area * rain;
            // Each run's minimum is the largest of 1, one per maxRun of eave, and flow over
            // capacity. For example, a 12 m eave with maxRun 10 needs 2; 80 m² at 0.05 l/s/m² is 4
            // l/s, and over 1.5 l/s capacity that needs 3; the run's minimum is 3.
            var m = d.Systems.ToDictionary(s => s.Id, s => Math.Max(1, Math.Max((int)Math.Ceiling(r.Eave / d.MaxRun),
                (int)Math.Ceiling(flow / s.Capacity))));
            return (Run: r, Flow: flow, Minimum: m);
        }).ToList();
        var minimum = d.Systems.ToDictionary(s => s.Id, s => mins.Sum(x => x.Minimum[s.Id]));
        var n = downpipes ?? minimum[selected];
        // On auto, n is the sum of these same weights, so Share returns them unchanged. Only an
        // override is spread by largest remainder.
        var planned = Share(n, [.. mins.Select(x => x.Minimum[selected])], downpipes is null);
        var runRows = mins.Select((x, i) => new Run(x.Run.Face, x.Run.Eave, x.Run.Area, R(x.Flow),
            x.Minimum, planned[i], x.Run.Model)).ToList();
        // Selection falls back to "auto" whenever the named system is not in the rule, even if the
        // user named one.
        return new Sizing(rain, area, recommended, d.Find(system) is null ? "auto" : selected, selected,
            minimum, downpipes, n, n < minimum[selected], recommended != selected, unrouted, noOutlet, runRows);
    }

    /// <summary>Apportions a downpipe count over the runs by their weights.</summary>
    ///
    /// <para>Exact weights are returned as they are. Otherwise the largest-remainder method hands
    /// out whole downpipes, so the shares add up to the count; where the count covers every run,
    /// a run left with none takes one from the run with most, while that one keeps at least one.</para>
    public static int[] Share(int count, int[] weights, bool exact)
    {
        // Exact returns the weights themselves, not shares of count. The caller relies on them
        // already summing to count.
        if (exact || weights.Length == 0) return weights;
        var all = weights.Sum();
        var shares = new int[weights.Length];
        if (all <= 0) return shares;
        var shortfall = new List<(int Face, double Part)>();
        for (var i = 0; i < weights.Length; i++)
        {
            var share = count * (double)weights[i] / all;
            shares[i] = (int)Math.Floor(share);
            shortfall.Add((i, share - shares[i]));
        }
        // Leftover downpipes go to the largest fractional parts, with ties going to the lower
        // index. For count 3 and weights [5,1], the shares 2.5 and 0.5 floor to [2,0]; the tie
        // gives index 0 one more, making [3,0].
        foreach (var (face, _) in shortfall.OrderByDescending(x => x.Part).ThenBy(x => x.Face).Take(count - shares.Sum()))
            shares[face] += 1;
        // Continuing that example, count 3 covers both runs, so run 1 takes one from the largest
        // run, giving [2,1]. A donor left with one pipe is never robbed, so a run may keep zero
        // even here.
        if (count >= weights.Length)
            for (var i = 0; i < shares.Length; i++)
                while (shares[i] == 0)
                {
                    var donor = Array.IndexOf(shares, shares.Max());
                    if (shares[donor] <= 1) break;
                    shares[donor]--;
                    shares[i]++;
                }
        return shares;
    }

    /// <summary>The fittings counted along the drained eaves: gutter pieces and hooks per eave,
    /// and the corners, straight joins and ends where the eaves meet.</summary>
    public static Counts Count(Data d,
        IReadOnlyList<RoofEdge> eaves, IReadOnlyList<RoofEdge> edges)
    {
        var stock = d.GutterLength / 1000.0;
        var hookEnd = d.HookEnd / 1000.0;
        var hookStep = d.HookSpacing / 1000.0;

        // Exact rounds to 6 decimals, so a length like 8.0000000001 m on 4 m stock gives 2 pieces,
        // not 3. For example, 9 m gives 3 pieces.
        int Bars(RoofEdge e) => (int)Math.Ceiling(Exact(e.Length) / stock);
        // Hooks sit at hookEnd from one end and then every hookSpacing. For example, 9 m with 0.2
        // and 0.6 gives ceil(8.8 / 0.6) + 1 = 16.
        int Hooks(RoofEdge e) => (int)Math.Ceiling((Exact(e.Length) - hookEnd) / hookStep) + 1;

        var pieces = eaves.Sum(Bars);
        var hooks = eaves.Sum(Hooks);

        // Node = a point where eaves meet; its runs are the far ends of those eaves.
        var nodes = new List<(Vec3 At, List<Vec3> Runs)>();
        void Touch(Vec3 p, Vec3 q)
        {
            var i = nodes.FindIndex(n => Same(n.At, p));
            if (i < 0) nodes.Add((p, [q])); else nodes[i].Runs.Add(q);
        }
        // Both ends of every eave are touched, so a node's run count is the number of eaves
        // meeting there. One means a free end; three or more is neither joined nor an end.
        foreach (var e in eaves) { Touch(e.A, e.B); Touch(e.B, e.A); }

        // Where a valley comes down, a right-angled corner is an inner one; elsewhere an outer one.
        var interior = edges.Where(e => e.Kind == "valley")
            .Select(e => e.A.Z < e.B.Z ? e.A : e.B).ToList();
        // A corner counts as inner only where a valley's low end coincides with it, within 1e-6.
        bool Crossing(Vec3 p) => interior.Any(q => Same(q, p));

        // Angle at the touched point, in 0..180 (180° = straight through).
        var joined = new List<(Vec3 At, double Angle)>();
        foreach (var (p, runs) in nodes)
            if (runs.Count == 2)
            {
                var v1 = runs[0] - p; var v2 = runs[1] - p;
                var cos = Vec3.Dot(v1, v2) / (v1.Length * v2.Length);
                joined.Add((p, Math.Acos(Math.Clamp(cos, -1, 1)) * 180.0 / Math.PI));
            }
        // Angles within 1° of 90 are ordinary corners and within 1° of 180 are straight joins.
        // Every other two-eave node is a special corner and appears in angleList.
        var special = joined.Count(x => Math.Abs(x.Angle - 90) > 1 && Math.Abs(x.Angle - 180) > 1);
        var outer = joined.Count(x => !Crossing(x.At) && Math.Abs(x.Angle - 90) <= 1);
        var inner = joined.Count(x => Crossing(x.At) && Math.Abs(x.Angle - 90) <= 1);
        var straight = joined.Count(x => Math.Abs(x.Angle - 180) <= 1);
        // Corners includes special corners, because it is every joined node that is not straight.
        var corners = joined.Count - straight;
        var ends = nodes.Count(n => n.Runs.Count == 1);
        var angleList = joined.Where(x => Math.Abs(x.Angle - 90) > 1 && Math.Abs(x.Angle - 180) > 1)
            .Select(x => Math.Round(x.Angle, 1)).ToList();
        return new Counts(pieces, hooks, outer, inner, special, eaves.Count,
            corners, straight, ends, angleList, pieces - eaves.Count + 2 * corners + straight);

        static double Exact(double v) => Math.Round(v, 6);
        static bool Same(Vec3 a, Vec3 b) => (a - b).Length < 1e-6;
    }

    /// <summary>The takeoff: the sizing, the counts along the drained eaves, the bill items of
    /// the selected system and the warnings.</summary>
    public static Result Of(Data d, IReadOnlyList<RoofFace> faces, IReadOnlyList<RoofEdge> edges,
        Native native, IReadOnlyDictionary<string, double> stats, Takeoff.Options o)
    {
        // A rain of zero or less in the options falls back to the rule's own.
        var rain = o.Rain is { } given && given > 0 ? given : d.Rain;
        var eaves = edges.Where(e => e.Kind == "eave").ToList();
        var drained = eaves.Where(e => native.HasGutters && GutterOf(e, native) >= 0).ToList();
        var eaveLengths = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var f in faces)
        {
            var own = eaves.Where(e => e.Faces[0] == f.Id).ToList();
            var kept = drained.Where(e => e.Faces[0] == f.Id).ToList();
            // A face whose eaves are all drained keeps its own eave length, f.Eave. A face drained
            // on only some eaves counts the sum of those edges alone.
            eaveLengths[f.Id] = kept.Count == 0 ? 0 : kept.Count == own.Count ? f.Eave : kept.Sum(e => e.Length);
        }
        var (areas, unrouted, noOutlet) = Route(faces, edges, eaveLengths);
        var model = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var pipe in native.Pipes)
        {
            // Each model downpipe is credited to the face of the drained eave nearest in plan.
            // Pipes are dropped only when no eave is drained.
            var nearest = drained.MinBy(e => Distance(pipe.At, e.A.Xy, e.B.Xy));
            if (nearest is not null)
                model[nearest.Faces[0]] = model.GetValueOrDefault(nearest.Faces[0]) + 1;
        }
        var runs = faces.Where(f => areas.ContainsKey(f.Id))
            .Select(f => (Face: f.Id, Eave: Math.Round(eaveLengths[f.Id], 5), Area: Math.Round(areas[f.Id], 5),
                Model: model.GetValueOrDefault(f.Id)))
            .ToList();
        var sizing = Size(d, runs, rain, o.System, o.Downpipes, unrouted, noOutlet);
        // Selected always comes from Find or from a listed system's Id, so the lookup finds it.
        var system = d.Find(sizing.Selected)!;
        var counts = Count(d, drained, edges);
        // Pipes with zero length, such as element pipes that could not be placed, are kept out of
        // the average. Where none remain, the rule's pipeDefault is used.
        var measured = native.Pipes.Where(p => p.Length > 0).ToList();
        var average = measured.Count > 0 ? measured.Sum(p => p.Length) / measured.Count : d.PipeDefault / 1000.0;
        // Clamps start at clampFirst and then fall every clampSpacing, with at least 2 per pipe.
        // For example, 3 m with 0.15 and 2 m spacing gives ceil(2.85 / 2) + 1 = 3.
        var clamps = Math.Max(2, (int)Math.Ceiling(Math.Max(average - d.ClampFirst / 1000.0, 0) / (d.ClampSpacing / 1000.0)) + 1);
        var downpipes = sizing.Downpipes;
        var seals = stats.GetValueOrDefault("threeWay") + stats.GetValueOrDefault("valleyHeads")
            + stats.GetValueOrDefault("hipCaps") + counts.Special;

        var items = new List<Takeoff.Item>();
        foreach (var item in d.Items)
        {
            double? need = null;
            string? needUnit = null;
            double quantity = item.Rule switch
            {
                "gutters" => counts.Pieces,
                "hooks" => counts.Hooks,
                "outerCorners" => counts.Outer,
                "innerCorners" => counts.Inner,
                "specialCorners" => counts.Special,
                "joints" => counts.Joints,
                "ends" => counts.Ends,
                "downpipes" => downpipes * item.Per,
                "pipes" => Math.Ceiling(downpipes * average / (d.PipeLength / 1000.0)),
                "clamps" => Math.Ceiling((double)(clamps * downpipes) / item.Pack),
                "sealant" => Math.Ceiling(seals / item.Pack),
                _ => 0.0,
            };
            if (item.Rule == "gutters")
            {
                need = drained.Sum(e => Math.Round(e.Length, 6));
                needUnit = "m";
            }
            if (item.Rule == "pipes")
            {
                need = downpipes * average;
                needUnit = "m";
            }
            if (item.Rule == "clamps" && item.Pack > 1)
            {
                need = clamps * downpipes;
                needUnit = "pcs";
            }
            // Items whose quantity is zero or whose rule is unknown are left out of the bill.
            if (quantity > 0)
                items.Add(new Takeoff.Item(Fill(item.Code), Fill(item.Name), "rainwater", quantity, item.Unit,
                    need, needUnit, item.Note, item.MadeFrom));
        }

        var warnings = new List<string>();
        var inv = CultureInfo.InvariantCulture;
        if (!native.HasGutters)
            warnings.Add("The roof has no gutters: no outlet drains it and no gutter is counted.");
        if (sizing.BelowMinimum)
            warnings.Add(string.Create(inv,
                $"{sizing.Downpipes} downpipe(s) are fewer than the {sizing.Minimum[sizing.Selected]} the {sizing.Selected} system needs."));
        // Unrouted area is not reported when there are no gutters at all, because the first
        // warning already covers it.
        if (unrouted > 0.01 && native.HasGutters)
            warnings.Add(string.Create(inv,
                $"{unrouted:0.00} m² of roof ({string.Join(", ", noOutlet)}) drain to no gutter: size their outlets yourself."));
        // Gutter sizes within 0.5 mm of the system's size count as a match.
        if (native.HasGutters && Math.Abs(native.GutterWidth * 1000 - system.Gutter) > 0.5)
            warnings.Add(string.Create(inv,
                $"The roof's gutters are {native.GutterWidth * 1000:0} mm; the estimate counts the {system.Id} system."));
        if (native.HasGutters && native.Pipes.Count < downpipes)
            warnings.Add(string.Create(inv,
                $"The model has {native.Pipes.Count} downpipe(s); the estimate counts {downpipes}."));
        return new Result(sizing, counts, native, average, clamps, items, warnings, system);

        // The {g} and {p} placeholders in a code or name take the selected system's gutter and
        // pipe size in mm.
        string Fill(string s) => s
            .Replace("{g}", system.Gutter.ToString(CultureInfo.InvariantCulture))
            .Replace("{p}", system.Pipe.ToString(CultureInfo.InvariantCulture));

        static double Distance(Vec2 p, Vec2 a, Vec2 b)
        {
            var ab = b - a;
            var t = Math.Clamp(Vec2.Dot(p - a, ab) / Math.Max(1e-12, Vec2.Dot(ab, ab)), 0, 1);
            return (a + ab * t - p).Length;
        }
    }

    /// <summary>Which system a roof's takeoff selects, or null where the roof has no faces.</summary>
    public static System? SystemFor(Entity roof, IModelView m, PanelProfile profile, Takeoff.Options o)
    {
        var planes = RoofPanels.Planes(roof, m).Item1;
        if (planes is null) return null;
        var (faces, edges) = RoofFaces.Read(planes.Planes, profile.ValleyGap / 1000.0, planes.Junctions,
            planes.PlaneOf, planes.Walls, planes.Abutments, planes.Lift, planes.Holes);
        if (faces.Count == 0) return null;
        var data = PanelProfiles.Rain;
        // An empty stats map means sealant counts only special corners, which is enough to choose
        // the system.
        return data.Find(Of(data, faces, edges, Read(roof, m), new Dictionary<string, double>(), o).Sizing.Selected);
    }

    /// <summary>A takeoff: the sizing, the counts, the model's gutters and downpipes, and the bill.</summary>
    ///
    /// <param name="AveragePipe">A downpipe's length in metres: the model's average where it has
    /// measured pipes, the rule's default otherwise. The <c>pipes</c> and <c>clamps</c> rules
    /// read it.</param>
    /// <param name="Clamps">Clamps on one downpipe.</param>
    /// <param name="System">The selected system.</param>
    public sealed record Result(Sizing Sizing, Counts Counts, Native Native, double AveragePipe,
        int Clamps, List<Takeoff.Item> Items, List<string> Warnings, System? System);

    /// <summary>The fittings counted along the drained eaves.</summary>
    public sealed record Counts(int Pieces, int Hooks, int Outer, int Inner, int Special,
        int Eaves, int Corners, int Straight, int Ends, List<double> Angles, int Joints);

    static double R(double v, int d = 4) => Math.Round(v, d);

    /// <summary>The result as JSON: lengths and areas in metres, gutter and pipe sizes in mm.</summary>
    public static JsonObject ToJson(Result r, Data d)
    {
        var s = r.Sizing;
        var o = new JsonObject
        {
            ["rain"] = s.Rain,
            ["defaultRain"] = d.Rain,
            ["roofArea"] = R(s.RoofArea),
            ["recommended"] = s.Recommended,
            ["selection"] = s.Selection,
            ["selected"] = s.Selected,
            ["systems"] = new JsonArray(d.Systems.Select(x => (JsonNode)new JsonObject
            {
                ["id"] = x.Id, ["gutter"] = x.Gutter, ["pipe"] = x.Pipe, ["capacity"] = x.Capacity,
            }).ToArray()),
            ["minimum"] = new JsonObject(s.Minimum.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
            ["override"] = s.Override,
            ["downpipes"] = s.Downpipes,
            ["belowMinimum"] = s.BelowMinimum,
            ["differs"] = s.Differs,
            ["unrouted"] = R(s.Unrouted),
            ["noOutlet"] = new JsonArray(s.NoOutlet.Select(x => (JsonNode)x).ToArray()),
            ["runs"] = new JsonArray(s.Runs.Select(x => (JsonNode)new JsonObject
            {
                ["face"] = x.Face,
                ["eave"] = R(x.Eave, 5),
                ["area"] = R(x.Area, 5),
                ["flow"] = R(x.Flow),
                ["planned"] = x.Planned,
                ["model"] = x.Model,
                ["minimum"] = new JsonObject(x.Minimum.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
            }).ToArray()),
            ["model"] = new JsonObject
            {
                ["gutters"] = r.Native.HasGutters,
                ["gutterWidth"] = R(r.Native.GutterWidth * 1000, 1),
                ["pipeDiameter"] = R(r.Native.PipeDiameter * 1000, 1),
                ["downpipes"] = r.Native.Pipes.Count,
                ["mode"] = r.Native.Mode,
            },
            ["averagePipe"] = R(r.AveragePipe),
            ["clamps"] = r.Clamps,
            ["counts"] = new JsonObject
            {
                ["pieces"] = r.Counts.Pieces, ["hooks"] = r.Counts.Hooks, ["outer"] = r.Counts.Outer,
                ["inner"] = r.Counts.Inner, ["special"] = r.Counts.Special, ["eaves"] = r.Counts.Eaves,
                ["ends"] = r.Counts.Ends, ["joints"] = r.Counts.Joints,
                ["angles"] = new JsonArray(r.Counts.Angles.Select(a => (JsonNode)a).ToArray()),
            },
            ["items"] = new JsonArray(r.Items.Select(i => (JsonNode)new JsonObject
            {
                ["code"] = i.Code, ["name"] = i.Name, ["group"] = i.Group,
                ["quantity"] = i.Quantity, ["unit"] = i.Unit,
                ["need"] = i.Need is { } need ? R(need, 2) : null,
                ["needUnit"] = i.NeedUnit, ["note"] = i.Note, ["madeFrom"] = i.MadeFrom,
            }).ToArray()),
            ["warnings"] = new JsonArray(r.Warnings.Select(w => (JsonNode)w).ToArray()),
            ["source"] = d.Source,
        };
        return o;
    }
}
