using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

public static partial class Drainage
{
    public const string DownpipeClass = "ZensarenDownpipe";

    /// <summary>One roof's gutters, solved: the resolved roof, its gutters, and its outlets, each a station along a gutter and, optionally, its downpipe element.</summary>
    public sealed record Drain(Roof.Resolved R, List<RoofParts.Gutter> Gutters, List<(int G, double Station, Entity? Element)> Outlets);

    /// <summary>
    /// Keyed by roof and model revision, so a roof's gutters and outlets are solved again only
    /// after the model changes.
    /// </summary>
    private static readonly RevisionCache<Drain> Drains = new();

    public const double DefaultDiameter = 0.10; // 100 mm

    /// <summary>
    /// Width is the gutter's full width in metres; Fall is stored per metre, so a gutterFall of 5
    /// (mm per metre) becomes 0.005.
    /// </summary>
    public sealed record Spec(bool Box, double Width, double Offset, double Drop, double Fall, bool Ends)
    {
        public double R => Width / 2;
        /// <summary>
        /// Width is held to 60–400 mm, defaulting to 125 mm; fall is held to 0–SmoothTurn mm per
        /// metre; ends are capped unless gutterEnds is exactly "False".
        /// </summary>
        public static Spec Of(Entity roof) => new(roof.Str("gutterProfile") == "box",
            Math.Clamp(roof.NumOrNull("gutterWidth") ?? 0.125, 0.06, 0.40),
            roof.NumOrNull("gutterOffset") ?? 0,
            roof.NumOrNull("gutterDrop") ?? 0,
            Math.Clamp(roof.NumOrNull("gutterFall") ?? 0, 0, SmoothTurn) / 1000,
            roof.Str("gutterEnds") != "False");
    }

    /// <summary>A segment of a downpipe's route: its length, unset to run down to the ground, and its angle in degrees from the vertical.</summary>
    public sealed record Leg(double? Length, double Angle);

    /// <summary>Where a gutter sits on its run: the run's length, the gutter's start along it, and the run's outlet stations.</summary>
    public sealed record RunPlace(double Length, double Start, List<double> Outlets);

    /// <summary>The largest turn, in degrees, between curved gutters that still join into one run; also the most a gutter falls, in mm per metre.</summary>
    public const double SmoothTurn = 20;

    /// <summary>A roof's downpipe diameter, 40–300 mm.</summary>
    public static double PipeDiameterOf(Entity roof) => Math.Clamp(roof.NumOrNull("downpipeDiameter") ?? DefaultDiameter, 0.04, 0.30);

    /// <summary>A downpipe's route as stored on it, empty if none.</summary>
    public static List<Leg> RouteOf(Entity pipe) =>
        (pipe.Attrs["route"] as JsonArray)?.OfType<JsonObject>().Select(o => new Leg(Json.Number(o["length"]), Json.Number(o["angle"]) ?? 0)).ToList()
        ?? new List<Leg>();

    /// <summary>
    /// Rounds angles to 3 decimals and lengths to 4; a leg with no length is written without a
    /// length key, so it still reads back as running to the ground.
    /// </summary>
    public static JsonArray RouteJson(IEnumerable<Leg> legs) => new(legs.Select(l =>
    {
        var o = new JsonObject { ["angle"] = Math.Round(l.Angle, 3) };
        if (l.Length is { } len) o["length"] = Math.Round(len, 4);
        return (JsonNode)o;
    }).ToArray());

    /// <summary>Straight down; or, for an outlet clear of the wall, a 45° leg back to it first.</summary>
    public static List<Leg> DefaultRoute(double outFromWall) => outFromWall > 0.05
        ? new List<Leg> { new(Math.Round(outFromWall * Math.Sqrt(2), 4), 45), new(null, 0) }
        : new List<Leg> { new(null, 0) };

    /// <summary>The outline edge a roof line runs along: parallel to it and out from it by about the edge's overhang; -1 if none.</summary>
    public static int EdgeOf(Roof.Resolved r, RoofLine l)
    {
        // Only plain edges (default rule kind) are candidates; an edge must be parallel to the
        // line within a cross product of 0.02, and the one whose distance from the line's midpoint
        // best matches its overhang wins.
        int n = r.Outline.Count;
        var dir = (l.B - l.A).Xy.Normalized();
        var mid = ((l.A + l.B) * 0.5).Xy;
        int best = -1;
        double bestOff = double.PositiveInfinity;
        for (int i = 0; i < n; i++)
        {
            if (r.Rules[i].Kind != default) continue;
            var a = r.Outline[i];
            var e = (r.Outline[(i + 1) % n] - a).Normalized();
            if (Math.Abs(Vec2.Cross(dir, e)) > 0.02) continue;
            double off = Math.Abs(Math.Abs(Vec2.Cross(e, mid - a)) - r.Rules[i].Overhang);
            if (off < bestOff)
            {
                bestOff = off;
                best = i;
            }
        }
        return best;
    }

    /// <summary>Whether an edge of the roof carries a gutter; yes unless its edge settings say no.</summary>
    public static bool HasGutter(Entity roof, int edge)
    {
        // A missing, out-of-range or non-boolean gutter setting counts as a gutter.
        if (roof.Attrs["edges"] is JsonArray edges && edge >= 0 && edge < edges.Count
            && edges[edge] is JsonObject o && o["gutter"] is JsonValue v && v.TryGetValue<bool>(out bool has))
            return has;
        return true;
    }

    public sealed record Placed(Entity Pipe, Entity Roof, RoofParts.Gutter Gutter, double Station, Vec3 Outlet, List<Vec3> Chain, double Diameter);

    /// <summary>`pipe`'s resolved path: its outlet on the gutter, then its route down towards the ground.</summary>
    public static Placed? Place(IModelView m, Entity pipe, IServices? services = null)
    {
        // A pipe with no roof, a roof of another class, or a roof whose drainage doesn't solve
        // gives null rather than an error.
        var roof = m.Get(pipe.Str("roofId") ?? "");
        if (roof == null || roof.Class != "IfcRoof" || DrainOf(roof, m) is not { } d) return null;
        var gutters = d.Gutters;
        // The pipe names its gutter by outline edge, not list index, so it follows the edge when
        // gutters are rebuilt.
        var g = gutters.FirstOrDefault(x => x.Edge == (int)pipe.Num("edge"));
        if (g == null) return null;
        var station = Math.Clamp(pipe.Num("station"), 0, g.Length);
        // The outlet height comes from the whole run's fall, so a pipe on a joined gutter matches
        // the gutter solid it sits in.
        var outlet = OutletAt(g, station, RunPlaces(gutters, d.R, d.Outlets.Select(x => (x.G, x.Station)))[gutters.IndexOf(g)], Spec.Of(roof!));
        var diameter = pipe.NumOrNull("diameter") ?? PipeDiameterOf(roof);
        var chain = Chain(outlet, g.Out, RouteOf(pipe),
            GroundAt(m, services), pipe.Str("shoe") != "False", diameter / 2);
        return new Placed(pipe, roof, g, station, outlet, chain, diameter);
    }

    /// <summary>A roof's gutters and outlets, solved once per model revision.</summary>
    public static Drain? DrainOf(Entity roof, IModelView m) => Drains.Get(roof, m, v =>
    {
        var r = Roof.Resolve(roof, v);
        if (r == null || RoofTop.ShapeOf(roof, v) is not { } shape) return null;
        var gutters = RoofParts.Gutters(r, shape);
        return new Drain(r, gutters, Outlets(v, r, gutters));
    });

    /// <summary>A downpipe's points: just below the outlet, then each leg of the route, then the shoe kicking out at 45°.</summary>
    public static List<Vec3> Chain(Vec3 outlet, Vec2 outward, IReadOnlyList<Leg> legs, Func<Vec2, double> ground, bool shoe, double radius)
    {
        var start = outlet;
        // The chain starts 50 mm below the outlet, under the gutter's bottom.
        start.Z = outlet.Z - 0.05;
        var chain = new List<Vec3> { start };
        var at = chain[0];
        var inward = new Vec3(-outward.X, -outward.Y, 0);
        foreach (var leg in legs)
        {
            double angle = leg.Angle * Math.PI / 180;
            // A positive angle leans the leg in towards the wall (against the gutter's outward
            // direction), and a negative one leans it out.
            var dir = inward * Math.Sin(angle) + new Vec3(0, 0, -Math.Cos(angle));
            // An open leg runs to the ground, less the shoe's 0.25 × cos 45° ≈ 0.177 m drop, so
            // the shoe ends on the ground; a leg within 1e-6 of horizontal gets no length.
            double length = leg.Length ?? (Math.Cos(angle) > 1e-6
                ? Math.Max(0, (at.Z - ground(at.Xy) - (shoe ? 0.25 * Math.Cos(Math.PI / 4) : 0)) / Math.Cos(angle))
                : 0);
            // Legs shorter than 0.1 mm add no point, which would make a zero-length tube.
            if (length < 1e-4) continue;
            at += dir * length;
            chain.Add(at);
        }
        // The shoe is added only after at least one leg, kicking 0.25 m out from the wall at 45°.
        if (shoe && chain.Count > 1)
        {
            at += (new Vec3(outward.X, outward.Y, 0) * Math.Sin(Math.PI / 4) + new Vec3(0, 0, -Math.Cos(Math.PI / 4))) * 0.25;
            chain.Add(at);
        }
        return chain;
    }

    /// <summary>One tube per straight stretch of a chain.</summary>
    public static List<Solid> PipeSolids(IReadOnlyList<Vec3> chain, double radius, string tag)
    {
        var solids = new List<Solid>();
        for (int i = 0; i + 1 < chain.Count; i++)
            if (RoofParts.Tube(chain[i], chain[i + 1], radius, 0, tag) is { } tube)
                solids.Add(tube);
        return solids;
    }

    /// <summary>The ground floor's level: the highest storey at or below zero, else the lowest storey, else zero.</summary>
    public static double GroundFloor(IModelView m)
    {
        var levels = Spatial.Storeys(m).Select(s => s.Num("elevation")).ToList();
        if (levels.Count == 0) return 0;
        // The 1e-6 tolerance counts a storey at a rounding error above zero as at zero.
        var below = levels.Where(z => z <= 1e-6).ToList();
        return below.Count > 0 ? below.Max() : levels.Min();
    }

    /// <summary>The ground under a plan point: the terrain where there is one, else the ground floor.</summary>
    public static Func<Vec2, double> GroundAt(IModelView m, IServices? services)
    {
        double floor = GroundFloor(m);
        var terrain = services?.Get<IGround>();
        if (terrain != null)
            return p => terrain.ElevationAt(m, p.X, p.Y) ?? floor;
        return _ => floor;
    }

    public static double LengthOf(IReadOnlyList<Vec3> chain) => chain.Zip(chain.Skip(1), (a, b) => (b - a).Length).Sum();

    /// <summary>How far the default route's 45° leg brings the pipe back in towards the wall.</summary>
    public static double OutFromWall(Roof.Resolved r, RoofParts.Gutter g, Spec spec) => (g.Edge >= 0 ? r.Rules[g.Edge].Overhang : 0.5) + spec.Offset + spec.R - DefaultDiameter;

    /// <summary>Where an outlet sits in a gutter on its own, with the given outlets on it.</summary>
    public static Vec3 OutletAt(RoofParts.Gutter g, double station, IReadOnlyList<double> stationsOnIt, Spec spec) => OutletAt(g, station, new RunPlace(g.Length, 0, stationsOnIt.ToList()), spec);

    /// <summary>OutletAt from a run placement: the fall at Start + station along the whole run.</summary>
    public static Vec3 OutletAt(RoofParts.Gutter g, double station, RunPlace run, Spec spec) =>
        g.A + (g.B - g.A) * (1 / g.Length) * station + new Vec3(g.Out.X, g.Out.Y, 0) * spec.R
        - new Vec3(0, 0, FallOf(run.Length, run.Outlets, spec.Fall)(run.Start + station) + spec.R);

    /// <summary>A run's depth below its rim along its length: deepest at each outlet, rising by the fall to the crests midway between outlets and to the run's ends.</summary>
    public static Func<double, double> FallOf(double length, IReadOnlyList<double> outlets, double fall)
    {
        // With no fall or no outlets the bottom is level, at depth zero.
        if (fall <= 0 || outlets.Count == 0) return _ => 0;
        var os = outlets.OrderBy(x => x).ToList();
        double Lo(int i) => i == 0 ? 0 : (os[i - 1] + os[i]) / 2;
        double Hi(int i) => i == os.Count - 1 ? length : (os[i] + os[i + 1]) / 2;
        // Each outlet's depth is the fall times its longer side, so the higher of its two crests
        // sits at depth zero. Example: length 10, one outlet at 9.7, fall 0.005: depth 0.0485,
        // rising to 0 at station 0 and to 0.047 at station 10.
        var depth = os.Select((s, i) => fall * Math.Max(s - Lo(i), Hi(i) - s)).ToList();
        var pts = new List<(double S, double D)>();
        for (int i = 0; i < os.Count; i++)
        {
            double lo = Lo(i);
            // The first point is the run's start, at depth zero or above the outlet's depth by the
            // fall.
            if (i == 0) pts.Add((lo, depth[0] - fall * (os[0] - lo)));
            pts.Add((os[i], depth[i]));
            double hi = Hi(i);
            double atHi = i == os.Count - 1
                ? depth[i] - fall * (hi - os[i])
                : Math.Max(depth[i] - fall * (hi - os[i]), depth[i + 1] - fall * (os[i + 1] - hi));
            pts.Add((hi, atHi));
        }
        return s =>
        {
            // Stations beyond either end keep the end's depth.
            if (s <= pts[0].S) return pts[0].D;
            for (int i = 0; i + 1 < pts.Count; i++)
                if (s <= pts[i + 1].S)
                {
                    var (s0, d0) = pts[i];
                    var (s1, d1) = pts[i + 1];
                    return s1 - s0 < 1e-9 ? d1 : d0 + (d1 - d0) * (s - s0) / (s1 - s0);
                }
            return pts[^1].D;
        };
    }

    /// <summary>Adds a station along the run as a cut in this gutter, when it falls inside it.</summary>
    private static void CutAt(RunPlace run, RoofParts.Gutter g, double s, SortedSet<double> stations)
    {
        double d = s - run.Start;
        // Stations at either end are left out, as the ends are always cut already.
        if (d > 0 && d < g.Length)
            stations.Add(d);
    }

    /// <summary>One gutter on its own, its outlets at the given stations.</summary>
    public static List<Solid> Gutter(RoofParts.Gutter g, Spec spec, IReadOnlyList<double> outlets, string tag) =>
        Gutter(g, spec, new RunPlace(g.Length, 0, outlets.ToList()), tag);

    /// <summary>One gutter of a run: its fall is the run's, its bottom falling to each outlet from the crests between them.</summary>
    public static List<Solid> Gutter(RoofParts.Gutter g, Spec spec, RunPlace run, string tag)
    {
        var solids = new List<Solid>();
        Func<double, double> runDepth = FallOf(run.Length, run.Outlets, spec.Fall);
        double Depth(double s) => runDepth(run.Start + s);
        var dir = (g.B - g.A) * (1 / g.Length);
        // Cuts fall at the ends, at outlets and at crests, where the bottom changes slope; between
        // them each stretch is a straight slope.
        var stations = new SortedSet<double> { 0, g.Length };
        // Cut at each outlet on this gutter and at the crests midway between outlets.
        if (spec.Fall > 0)
            foreach (double o in run.Outlets)
                CutAt(run, g, o, stations);
        if (spec.Fall > 0 && run.Outlets.Count > 0)
        {
            var os = run.Outlets.OrderBy(x => x).ToList();
            for (int i = 0; i + 1 < os.Count; i++)
                CutAt(run, g, (os[i] + os[i + 1]) / 2, stations);
        }

        // Each stretch between cuts is a channel sloped by the fall.
        var list = stations.ToList();
        for (int i = 0; i + 1 < list.Count; i++)
        {
            double s0 = list[i], s1 = list[i + 1];
            // Cuts closer than 0.1 mm make no channel.
            if (s1 - s0 < 1e-4) continue;
            var a = g.A + dir * s0 - new Vec3(0, 0, Depth(s0));
            var b = g.A + dir * s1 - new Vec3(0, 0, Depth(s1));
            // Only the gutter's true ends keep their mitres; inner cuts are square so the pieces
            // butt flush.
            var part = RoofParts.Channel(g with { A = a, B = b, StartMiter = s0 < 1e-4 ? g.StartMiter : 0, EndMiter = g.Length - s1 < 1e-4 ? g.EndMiter : 0 }, spec.Box, tag, spec.R);
            if (part != null) solids.Add(part);
        }
        // Caps on the open ends, each at its end's depth.
        if (spec.Ends)
        {
            if (g.CapStart)
            {
                // A cap is built on a one-metre stub along the gutter from the end, lowered to
                // that end's depth.
                var a = g.A - new Vec3(0, 0, Depth(0));
                var cap = RoofParts.Cap(g with { A = a, B = a + dir }, spec.Box, spec.R, tag);
                if (cap != null) solids.Add(cap);
            }
            if (g.CapEnd)
            {
                var a = g.B - new Vec3(0, 0, Depth(g.Length));
                var cap = RoofParts.Cap(g with { A = a, B = a - dir }, spec.Box, spec.R, tag);
                if (cap != null) solids.Add(cap);
            }
        }
        return solids;
    }

    /// <summary>Each gutter's place on its run: the run's length, the gutter's start along it, and all the run's outlet stations. Indexed by gutter.</summary>
    public static RunPlace[] RunPlaces(IReadOnlyList<RoofParts.Gutter> gutters, Roof.Resolved r, IEnumerable<(int G, double Station)> outlets)
    {
        var place = new RunPlace[gutters.Count];
        // Outlets are grouped by gutter index and shifted onto the run's stations, so every gutter
        // on a run sees the same outlet list.
        var perGutter = outlets.ToLookup(x => x.G, x => x.Station);
        foreach (var run in Runs(gutters, r))
        {
            double length = run.Sum(gi => gutters[gi].Length);
            var all = new List<double>();
            double start = 0;
            var starts = new Dictionary<int, double>();
            foreach (int gi in run)
            {
                starts[gi] = start;
                all.AddRange(perGutter[gi].Select(s => start + s));
                start += gutters[gi].Length;
            }
            foreach (int gi in run)
                place[gi] = new RunPlace(length, starts[gi], all);
        }
        return place;
    }

    /// <summary>Gutters joined end to end into runs: a gutter continues into one starting where it ends when either of them is curved and they turn less than SmoothTurn.</summary>
    public static List<List<int>> Runs(IReadOnlyList<RoofParts.Gutter> gutters, Roof.Resolved r)
    {
        int n = gutters.Count;

        bool Curved(RoofParts.Gutter l) => IsCurved(r, l);
        var next = Enumerable.Repeat(-1, n).ToArray();
        var prev = Enumerable.Repeat(-1, n).ToArray();
        for (int i = 0; i < n; i++)
        {
            // A capped end or zero-length gutter never continues into another.
            if (gutters[i].CapEnd || gutters[i].Length < 1e-9) continue;
            var u = (gutters[i].B - gutters[i].A).Xy.Normalized();
            for (int j = 0; j < n; j++)
            {
                // A gutter that already has a predecessor, or a capped start, takes no other; the
                // first match wins, so runs never branch.
                if (j == i || prev[j] >= 0 || gutters[j].CapStart) continue;
                if ((gutters[j].A - gutters[i].B).Length > 1e-3) continue;
                // Two straight gutters never join, even when they meet in line.
                if (!Curved(gutters[i]) && !Curved(gutters[j])) continue;
                if (Vec2.Dot(u, (gutters[j].B - gutters[j].A).Xy.Normalized()) < Math.Cos(SmoothTurn * Math.PI / 180)) continue;
                next[i] = j;
                prev[j] = i;
                break;
            }
        }
        var runs = new List<List<int>>();
        var seen = new bool[n];
        for (int i = 0; i < n; i++)
            if (prev[i] < 0)
                Walk(i);
        // Closed loops have every gutter with a predecessor, so the first pass misses them; the
        // seen flags stop each walk before it goes round again.
        for (int i = 0; i < n; i++) // what's left lies on closed loops: walk each from any gutter on it
            if (!seen[i])
                Walk(i);
        return runs;

        void Walk(int start)
        {
            var run = new List<int>();
            int i = start;
            while (i >= 0 && !seen[i])
            {
                seen[i] = true;
                run.Add(i);
                i = next[i];
            }
            runs.Add(run);
        }
    }

    /// <summary>Where one roof's outlets sit: none; the downpipe elements' own stations; or, automatically, spread along each run.</summary>
    public static List<(int Gutter, double Station, Entity? Element)> Outlets(
        IModelView m, Roof.Resolved r, IReadOnlyList<RoofParts.Gutter> gutters)
    {
        var none = new List<(int Gutter, double Station, Entity? Element)>();
        // Any mode other than "none" or "elements", or none set, is automatic.
        string mode = r.Roof.Str("downpipes") ?? "auto";
        if (mode == "none") return none;

        if (mode == "elements")
        {
            var byId = new List<(int Gutter, double Station, Entity? Element)>();
            foreach (var p in m.OfClass(DownpipeClass).Where(p => p.Str("roofId") == r.Roof.Id))
            {
                // Pipes whose edge has no gutter are skipped, not reported.
                int gi = gutters.ToList().FindIndex(g => g.Edge == (int)p.Num("edge"));
                if (gi >= 0) byId.Add((gi, Math.Clamp(p.Num("station"), 0, gutters[gi].Length), p));
            }

            return byId;
        }

        // One outlet per ten metres of run, at least one; a single one 0.3 m short of the run's end, more spread from 0.3 m off each end.
        var placed = new List<(int G, double S, bool Clear, int Run)>();
        var runs = Runs(gutters, r);
        for (int ri = 0; ri < runs.Count; ri++)
        {
            var run = runs[ri];
            // Clear marks outlets on joined or curved runs, which may be dropped below; plain
            // single gutters always keep theirs.
            bool any = run.Count > 1 || IsCurved(r, gutters[run[0]]);
            double length = run.Sum(gi => gutters[gi].Length);
            int count = Math.Max(1, (int)Math.Ceiling(length / 10));
            for (int i = 0; i < count; i++)
            {
                // Example: a 25 m run gets 3 outlets, at 24.7, 12.5 and 0.3 m, listed from the far
                // end; a 7 m run gets one at 6.7 m.
                double s = count == 1 ? length - 0.3 : 0.3 + (length - 0.6) * (count - 1 - i) / (count - 1);
                var (gi, st) = OnRun(gutters, run, s);
                placed.Add((gi, st, any, ri));
            }
        }
        // An outlet on a joined or curved run is dropped when one already kept on another run lies within a metre of it.
        var outlets = new List<(int Gutter, double Station, Entity? Element)>();
        var kept = new HashSet<(int, double, bool, int)>();
        // Plain runs' outlets go first, so joined and curved runs give way to them.
        foreach (var x in placed.OrderBy(x => x.Clear))
            if (!x.Clear || !kept.Any(y => y.Item4 != x.Run && (Pos(gutters, r, y) - Pos(gutters, r, x)).Length < 1))
                kept.Add(x);

        foreach (var x in placed)
            if (kept.Contains(x))
                outlets.Add((x.G, x.S, null));
        return outlets;
    }

    private static bool IsCurved(Roof.Resolved r, RoofParts.Gutter g)
    {
        if (r.EdgeOf != null)
        {
            var rises = Slabs.Rises(r.Roof);
            if (rises != null)
            {
                int k = r.LogicalEdge(g.Edge);
                // A gutter counts as curved only where the roof's slab rise on its logical edge is
                // not zero.
                if (k >= 0 && k < rises.Length) return Math.Abs(rises[k]) > 1e-6;
            }
        }
        return false;
    }

    private static Vec2 Pos(IReadOnlyList<RoofParts.Gutter> gutters, Roof.Resolved r, (int G, double S, bool Clear, int Run) x)
    {
        var g = gutters[x.G];
        return (g.A + (g.B - g.A) * (x.S / Math.Max(g.Length, 1e-12))).Xy;
    }

    /// <summary>The gutter and station at a distance along a run.</summary>
    private static (int J, double S) OnRun(IReadOnlyList<RoofParts.Gutter> gutters, IReadOnlyList<int> run, double s)
    {
        s = Math.Max(0, s);
        foreach (int gi in run)
        {
            double len = gutters[gi].Length;
            // A distance past the end lands on the run's last gutter, clamped to its end.
            if (s <= len + 1e-9 || gi == run[^1])
                return (gi, Math.Clamp(s, 0, len));
            s -= len;
        }
        return (run[^1], gutters[run[^1]].Length);
    }
}
