using System.Linq;
using Zensaren.Architecture;
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Coordination;

namespace Zensaren.Mep;

/// <summary>The openings that service runs need where they pass through walls, slabs and roofs. A round run that meets a wall square on cuts a round hole; anything else cuts a rectangle sized to the run's section on the slant, with the rule's clearance around it. The hole follows the run's own service and insulation.</summary>
internal sealed class MepProvisions : IProvisionOpenings
{
    /// <summary>A small length: the least lean of a run against a wall's face that still counts as crossing it, and how far past the host's faces the cutting body runs, so no shared plane is left and the boolean is clean.</summary>
    private const double Proud = 0.05;

    /// <summary>A round run this close to square to a wall's face cuts a round hole. Cosine, so it never divides by zero.</summary>
    private const double Square = 0.985;

    public IEnumerable<ProvisionOpening> Of(IModelView m, IServices services, Entity? host, double offset = 0)
    {
        // Only a wall, a slab or a roof is cut; any other host gets nothing.
        if (host is not null && host.Class is not ("IfcWall" or "IfcSlab" or "IfcRoof"))
            return [];

        var rule = CutOrder.Mep(m);
        var systems = Systems.All(m).ToList();

        // Nothing to do if nothing is cut at all and no system has opted in.
        if (!rule.Cut && !systems.Any(s => s.Attrs["cutHosts"] is System.Text.Json.Nodes.JsonNode n && n.GetValueKind() == System.Text.Json.JsonValueKind.True))
            return [];

        var raw = Provisions.Untracked(m);
        IEnumerable<Entity> runs = Runs.All(raw);
        if (host is not null)
        {
            // A run is kept only when its plan extent overlaps the host's. The extent is read off the untracked view, so the test
            // itself records no reads; only the area near the host is marked as read.
            if (PlanBox(m, host) is not { } box)
                return [];

            Provisions.ReadNear(m, (box.Min.At(0), box.Max.At(0)));
            // A whole-model pass reads the same untouched run extents for every host, so it keeps them; a host-scoped pass keeps none of them, where a separate map would only add a hash probe per run.
            var extents = Provisions.Building(m) ? ExtentsOf(raw) : null;
            // Both branches apply the same overlap test of run extent against host box. They
            // differ only in where the extent comes from. A run with no extent (null) never
            // matches.
            runs = runs.Where(r => extents is null ? Extent(raw, r) is (var q0, var q1)
                                       && q0.X <= box.Max.X && box.Min.X <= q1.X && q0.Y <= box.Max.Y && box.Min.Y <= q1.Y
                  : extents.GetOrAdd(r.Id, _ => Extent(raw, r)) is (var p0, var p1)
                                       && p0.X <= box.Max.X && box.Min.X <= p1.X && p0.Y <= box.Max.Y && box.Min.Y <= p1.Y);
        }
        // Runs are filtered on the untracked view but fetched again through m. That way only runs
        // near the host are read in a way that is recorded. Demolished runs are never cut.
        var qualifying = runs.Select(r => m.Get(r.Id)).OfType<Entity>().Where(r => r.Str("phaseDemolished") is null && Cuts(m, r, rule)).ToList();
        if (qualifying.Count == 0)
            return [];

        // The hosts to test: every wall, slab and roof, or only the host asked for.
        List<Entity> walls = host is null ? [.. m.OfClass("IfcWall")] : host.Class == "IfcWall" ? [host] : [];
        List<Entity> slabs = host is null ? [.. m.OfClass("IfcSlab")] : host.Class == "IfcSlab" ? [host] : [];
        var roofs = (host is null ? m.OfClass("IfcRoof") : host.Class == "IfcRoof" ? [host] : [])
            .Select(r => (r, bands: RoofBands(m, r)))
            .Where(x => x.bands.Count > 0).ToList();   // A roof with no surfaces to cut, a barrel among them, is skipped.
        var cutters = services.Get<ICutters>();
        var openings = new List<ProvisionOpening>();
        foreach (var run in qualifying)
        {
            var s = Runs.SettingOf(m, run);
            var line = Runs.Centreline(m, run, s, out _);
            if (line.Count < 2) continue;
            var (w, h, round) = Section(m, run, s);
            // Each pair path is shifted half the separation each way, so the two holes are one
            // full separation apart.
            var paths = s.Pair
                // A run with a return main gets two holes, one each side of the line, offset by the system's own pair separation. A single run gets one hole.
                ? new (string name, List<Vec3> at)[] { ("supply", Runs.Shift(line, s.Separation / 2)), ("return", Runs.Shift(line, -s.Separation / 2)) }
                : new[] { ("pipe", line) };
            foreach (var wall in walls)
                foreach (var (name, at) in paths)
                    openings.AddRange(InWall(m, run, wall, name, at, w, h, round, rule, offset));
            foreach (var slab in slabs)
                foreach (var (name, at) in paths)
                    openings.AddRange(InSlab(m, run, slab, name, at, w, h, round, rule, offset));
            foreach (var (roof, bands) in roofs)
                foreach (var (name, at) in paths)
                    openings.AddRange(InRoof(m, run, roof, bands, name, at, w, h, round, rule, offset));
        }
        // A run whose class does not outrank its host is held back, and so is one in a load-bearing host when the rule does not cut structure.
        return openings.Select(p =>
        {
            var host = m.Get(p.HostId);
            var run = m.Get(p.SourceId);
            // A tie holds the hole too: the run must strictly outrank its host. When no cutter
            // service or no priority is known, this check is skipped.
            if (cutters?.ClassPriority(run.Class, m) is { } mine && cutters.PriorityOf(host, m) is { } theirs && mine <= theirs)
                return p with { Held = "order" };

            // The order test runs first, so a hole failing both checks is marked "order".
            return rule.CutStructural || !Provisions.LoadBearing(m, host) ? p : p with { Held = "structural" };
        }).ToList();
    }

    /// <summary>
    /// Whether a run cuts its host: the boolean override on its system, otherwise the
    /// rule's default.
    /// </summary>
    private static bool Cuts(IModelView m, Entity run, CutOrder.MepCut rule)
        => Runs.SystemOf(m, run)?.Attrs["cutHosts"] is System.Text.Json.Nodes.JsonValue j && j.TryGetValue<bool>(out var b)
           ? b
           : rule.Cut;

    /// <summary>The plan bounds kept for a view, one per run, started afresh once the view's revision has moved on.</summary>
    private static System.Collections.Concurrent.ConcurrentDictionary<string, (Vec2 Min, Vec2 Max)?> ExtentsOf(IModelView raw)
    {
        // The lock makes sure that passes reaching the same view together share one map, instead
        // of each replacing the others'.
        lock (Kept)
        {
            // A bound computed at an older revision may no longer match the model, so the whole
            // map is replaced rather than patched.
            if (Kept.TryGetValue(raw, out var kept) && kept.Revision == raw.Revision)
                return kept.Boxes;
            var fresh = new RunExtents(raw.Revision, new System.Collections.Concurrent.ConcurrentDictionary<string, (Vec2 Min, Vec2 Max)?>());
            Kept.AddOrUpdate(raw, fresh);
            return fresh.Boxes;
        }
    }

    /// <summary>The extent bound's cache, tied to the revision it was computed at so a write against the model makes it recompute rather than serve a stale bound.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IModelView, RunExtents> Kept = new();

    /// <summary>A run's plan bound: its centreline expanded by half the larger cross-section, half its pair separation and a half-metre margin. <c>null</c> when the run has no line or cannot be read.</summary>
    private static (Vec2 Min, Vec2 Max)? Extent(IModelView m, Entity run)
    {
        try
        {
            var s = Runs.SettingOf(m, run);
            var line = Runs.Centreline(m, run, s, out _);
            if (line.Count == 0) return null;

            var (w, h, _) = Section(m, run, s);
            // For example, a 0.3 × 0.2 duct in a pair with 0.4 separation pads by 0.15 + 0.2 + 0.5
            // = 0.85 on every side.
            var pad = Math.Max(w, h) / 2 + (s.Pair ? s.Separation / 2 : 0) + 0.5;
            return (new Vec2(line.Min(p => p.X) - pad, line.Min(p => p.Y) - pad), new Vec2(line.Max(p => p.X) + pad, line.Max(p => p.Y) + pad));
        }
        catch (Exception ex) when (ex is Model.ModelException or InvalidOperationException or ArgumentException) { return null; }
    }

    /// <summary>A host's extent in plan, or <c>null</c> when it has no footprint. A host-scoped pass reads this once and tests every run against it, rather than rebuilding the host's footprint for every run.</summary>
    private static (Vec2 Min, Vec2 Max)? PlanBox(IModelView m, Entity host)
    {
        IReadOnlyList<Vec2> loop;
        if (host.Class == "IfcWall")
        {
            var frame = Openings.FrameOf(m, host, 0);
            var path = PathCurve.Of(host);
            // The wall's plan footprint: its full length between the two faces.
            loop = path.Band(_ => 0, _ => path.Length, frame.YMin, frame.YMax);
        }
        else if (host.Class == "IfcRoof")   // A roof's extent is its eave outline.
        {
            var resolved = Roof.Resolve(host, m);
            loop = resolved is null ? Array.Empty<Vec2>() : Roof.EaveOutline(resolved);
        }
        else
        {
            loop = Slabs.Contour(host);
        }
        // An empty outline gives no box, and the caller then returns nothing for the host.
        return loop.Count == 0 ? null : (new Vec2(loop.Min(p => p.X), loop.Min(p => p.Y)), new Vec2(loop.Max(p => p.X), loop.Max(p => p.Y)));
    }

    /// <summary>The run's cross-section with its insulation, and whether it is round. An air run with a height is a rectangular duct; anything else is round, a fuel pipe with a fixed allowance instead of insulation.</summary>
    private static (double Width, double Height, bool Round) Section(IModelView m, Entity run, Runs.Setting s)
    {
        // A run with no system is treated as having no insulation.
        var insulation = Runs.SystemOf(m, run) is { } sys ? Systems.Of(sys).Insulation : 0;
        // A duct with a height is rectangular: its width and its height, each with the insulation on both sides.
        if (Services.IsAir(s.Service) && run.NumOrNull("height") is { } height)
            return (s.Size + 2 * insulation, height + 2 * insulation, false);

        // A fuel pipe carries a fixed 0.02 allowance, which is 0.01 each side, in place of its
        // insulation.
        var diameter = Services.IsFuel(s.Service) ? s.Size + 0.02 : s.Size + 2 * insulation;
        return (diameter, diameter, true);
    }

    private static IEnumerable<ProvisionOpening> InWall(IModelView m, Entity run, Entity wall, string name, List<Vec3> line, double w, double h, bool round, CutOrder.MepCut rule, double offset)
    {
        var curve = PathCurve.Of(wall);
        if (Walls.Frame(wall, m) is null) yield break;
        var length = curve.Length;
        // A zero-length wall has no axis along which to place a hole.
        if (length < 1e-6) yield break;
        var straight = Openings.FrameOf(m, wall, 0);
        var thickness = straight.YMax - straight.YMin;
        var z0 = straight.Base;
        var z1 = z0 + Walls.HeightOf(m, wall);
        var openings = Openings.PlacedOn(m, wall.Id);
        // The wall's own storey, used to assign this provision to the level it cuts through.
        var storey = Spatial.StoreyOf(m, wall.Id)?.Id;

        for (var i = 1; i < line.Count; i++)
        {
            var a = line[i - 1].Xy;
            var b = line[i].Xy;
            var leg = b - a;
            var legLength = leg.Length;
            // A leg of zero plan length has no direction and cannot cross a wall.
            if (legLength < 1e-6) continue;
            var dir = leg * (1 / legLength);

            // Where this leg crosses the wall's axis, as a fraction along the leg and a distance along the wall. A straight wall has at most one crossing; an arc up to two, where the leg meets its circle on the arc itself.
            foreach (var (d, hit) in AxisHits(curve, straight, a, leg).Select((t, k) => (t, k)))
            {
                var p = a + leg * d;
                var u = curve.IsArc ? curve.Project(p) : Vec2.Dot(p - straight.Start, straight.Dir);
                // A small tolerance lets a crossing that falls right at either end of the wall
                // still count.
                if (u < -1e-6 || u > length + 1e-6) continue;

                var frame = curve.IsArc ? Openings.FrameOf(m, wall, u) : straight;
                var along = Vec2.Dot(dir, frame.Left);
                // A leg that runs along the wall, rather than through it, would need an infinitely
                // long hole.
                if (Math.Abs(along) < Proud) continue;       // parallel to the wall, or along it

                var zc = line[i - 1].Z + (line[i].Z - line[i - 1].Z) * d;
                if (zc < z0 || zc > z1) continue;            // below or above the wall
                // This must come before the test against existing openings, because their sills
                // are measured from the wall's base.
                zc -= frame.Base;                             // and measured from its base, where the body is built
                // A crossing falls inside an existing opening when it lies within that opening's
                // half-width along the wall and between its sill and head.
                if (openings.Any(op => Math.Abs(u - op.Along) <= op.Width / 2 && zc >= op.Sill && zc <= op.Sill + op.Height))
                    continue;                                 // through a window or a door, which is already open

                var across = Math.Abs(along);
                // The leg's lean against the wall, as a tangent: sqrt(1 − across²) / across. For
                // across = 0.8 that is 0.6 / 0.8 = 0.75. Because across is at least Proud here,
                // this never divides by zero.
                var tan = Math.Sqrt(Math.Max(0, 1 - across * across)) / across;
                // The run's climb per unit of distance through the wall, not per unit along the
                // leg, since it is divided by across as well. A leg rising 0.1 over 1.0 in plan at
                // across = 0.8 gives 0.125.
                var rise = (line[i].Z - line[i - 1].Z) / legLength / across;
                // For example, w = 0.2, across = 0.8 and a 0.3 wall give 0.25 + 0.3 × 0.75 =
                // 0.475.
                var headWidth = w / across + thickness * tan;   // a pipe seen nose-on is as wide as it is wide; on the slant it is wider by the wall's own depth
                // The height grows the same way with the climb. The section is stretched by sqrt(1
                // + rise²), and the wall's depth adds |rise| times its thickness. With h = 0.2,
                // rise = 0.125 and a 0.3 wall this gives about 0.2016 + 0.0375 ≈ 0.239.
                var power = h * Math.Sqrt(1 + rise * rise) + thickness * Math.Abs(rise);
                // A round hole is used only when a round run is both square to the wall in plan
                // and level. Otherwise the slant makes the hole an oblong.
                var nose = round && across >= Square && Math.Abs(rise) < Proud;
                var sideWidth = rule.Size(headWidth, rule.Clearance) + 2 * offset;
                var sideHeight = rule.Size(power, rule.Clearance) + 2 * offset;
                var width = sideWidth;
                var height = sideHeight;
                // A round hole takes the larger of the two sizes as its diameter, so the clearance
                // is never lost on either axis.
                if (nose) width = height = Math.Max(width, height);
                // Holes under 5 mm on either side are dropped.
                if (width < 0.005 || height < 0.005) continue;   // too small to cut

                // Ids are built from the run, host, path and leg. A second crossing of the same
                // leg on an arc gets a "b" suffix, so the two ids stay distinct.
                var id = $"{run.Id}#{wall.Id}#{name}#{i}" + (hit > 0 ? "b" : "");
                // On an arc the body is cut to the curve, so it is a real band of the ring rather than a chord of it running
                // through the masonry outside the radius; the nose-on hole stays a cylinder cut through the wall, as on a straight
                // wall.
                var body = curve.IsArc && !nose ? ArcBody(curve, frame, u, zc, width, height, frame.YMin, frame.YMax) : WallBody(frame, u, zc, width, height, nose, frame.YMin, frame.YMax);
                // The cutting body is the kept body widened by Proud past both faces. The kept
                // body spans exactly the wall's thickness.
                var cutting = curve.IsArc && !nose ? ArcBody(curve, frame, u, zc, width, height, frame.YMin - Proud, frame.YMax + Proud) : WallBody(frame, u, zc, width, height, nose, frame.YMin - Proud, frame.YMax + Proud);
                if (body is null || cutting is null) continue;
                yield return new ProvisionOpening(id, run.Id, wall.Id, "wall", nose ? "Round" : "Rectangle", width, height, thickness, body, cutting, storey) { Along = frame.Dir };
            }
        }
    }

    /// <summary>Where a wall leg's line crosses the wall's axis, as a fraction along the leg. A straight wall has at most one such crossing; an arc up to two, where the leg's line cuts its circle at a point on the arc within the leg's span.</summary>
    private static List<double> AxisHits(PathCurve c, Openings.WallFrame f, Vec2 a, Vec2 leg)
    {
        var hits = new List<double>();
        if (!c.IsArc)
        {
            var den = Vec2.Dot(leg, f.Left);
            if (Math.Abs(den) < 1e-12) return hits;
            // The leg fraction where it meets the wall's axis line: the distance to the axis
            // across the wall, divided by the leg's own step across it.
            var t = Vec2.Dot(f.Start - a, f.Left) / den;
            if (t >= 0 && t <= 1) hits.Add(t);
            return hits;
        }
        // The leg's line meets the circle twice at most; a root counts only within the leg and on the arc itself.
        var d = a - c.Centre;
        var aa = Vec2.Dot(leg, leg);
        var bb = 2 * Vec2.Dot(d, leg);
        var cc = Vec2.Dot(d, d) - c.Radius * c.Radius;
        var disc = bb * bb - 4 * aa * cc;
        if (aa < 1e-12 || disc < 0) return hits;
        var root = Math.Sqrt(disc);
        // The two roots of |a + t × leg − centre|² = r². A root counts only when it lies on the
        // leg, lies on the arc itself rather than the rest of its circle, and is not a repeat of
        // the tangent root.
        foreach (var t in new[] { (-bb - root) / (2 * aa), (-bb + root) / (2 * aa) })
            if (t >= 0 && t <= 1 && c.Distance(a + leg * t) < 1e-4 && !hits.Any(x => Math.Abs(x - t) < 1e-9))
                hits.Add(t);
        return hits;
    }

    /// <summary>A hole's body in an arc wall: the band of the curve half the hole's width either side of its centre, between the two offsets, over the hole's height.</summary>
    private static Solid? ArcBody(PathCurve c, Openings.WallFrame f, double u, double zc, double w, double h, double y0, double y1)
        => Prism.ExtrudeFootprint(c.Band(_ => u - w / 2, _ => u + w / 2, y0, y1), f.Base + zc - h / 2, h, "provision");

    /// <summary>A hole's body in a straight wall: a rectangle in plan over the hole's height, or with <paramref name="nose"/> a cylinder whose round face lies in the wall's own plane, so the hole is through the wall's thickness and not its length.</summary>
    private static Solid? WallBody(Openings.WallFrame f, double u, double zc, double w, double h, bool nose, double y0, double y1)
    {
        if (nose)
        {
            var points = Chords.Ring(new Vec2(u, zc), w / 2, true)
                .Select(p => f.At(p.X, y0, p.Y)).ToList();   // a ring in the wall's face, run through its thickness
            return Prism.Extrude(points, (IReadOnlyList<IReadOnlyList<Vec3>>?)null, f.At(0, y1, 0) - f.At(0, y0, 0), "provision");
        }
        var a = u - w / 2;
        var b = u + w / 2;
        return Prism.ExtrudeFootprint([f.Start + f.Dir * a + f.Left * y0, f.Start + f.Dir * b + f.Left * y0, f.Start + f.Dir * b + f.Left * y1, f.Start + f.Dir * a + f.Left * y1], f.Base + zc - h / 2, h, "provision");
    }

    private static IEnumerable<ProvisionOpening> InSlab(IModelView m, Entity run, Entity slab, string name, List<Vec3> line, double w, double h, bool round, CutOrder.MepCut rule, double offset)
    {
        var contour = Slabs.Contour(slab);
        var section = Slabs.Section(m, slab);
        if (contour.Count < 3 || section.Count == 0) yield break;
        var baseZ = Slabs.Top(m, slab);
        var bottom = baseZ + section.Min(x => x.Item1);
        var top = baseZ + section.Max(x => x.Item2);
        var rings = new[] { Polygon2.EnsureCcw(contour).ToArray() };
        var holes = Slabs.Holes(m, slab.Id).Select(x => new[] { Polygon2.EnsureCcw(x.Item2).ToArray() }).ToList();
        var storey = Spatial.StoreyOf(m, slab.Id)?.Id;

        for (var i = 1; i < line.Count; i++)
        {
            // A leg that climbs through the slab's depth is cut where it crosses it, if that point lies on the slab and not in one of its holes.
            var dz = line[i].Z - line[i - 1].Z;
            if (Math.Abs(dz) < 1e-6) continue;
            // A leg that stays wholly below the slab's underside or above its top misses the slab.
            // The 1e-6 keeps a leg that only touches a face from counting.
            if (Math.Max(line[i - 1].Z, line[i].Z) <= bottom + 1e-6 || Math.Min(line[i - 1].Z, line[i].Z) >= top - 1e-6) continue;
            // The crossing point at a given height, clamped to the leg, so a leg that ends inside
            // the slab is cut only up to its end.
            Vec3 At(double z) => line[i - 1] + (line[i] - line[i - 1]) * Math.Clamp((z - line[i - 1].Z) / dz, 0, 1);
            var a = At(bottom);
            var b = At(top);
            var mid = ((a + b) * 0.5).Xy;
            if (!Polygon2.Inside(rings, mid) || holes.Any(hole => Polygon2.Inside(hole, mid))) continue;

            // The leg's length in plan and its direction; a riser, straight up, takes the x axis, and a round one gets a round hole.
            var leg = b.Xy - a.Xy;
            // Below 0.1 mm of plan travel the leg counts as a riser. Its direction is then fixed
            // to the x axis so the footprint has a defined orientation.
            var vertical = leg.Length < 1e-4;
            if (vertical) leg = new Vec2(0, 0);
            var dir = vertical ? new Vec2(1, 0) : leg.Normalized();
            var normal = new Vec2(-dir.Y, dir.X);
            var nose = round && vertical;
            // A sloped leg needs a slot as long as its plan run through the slab plus its own
            // width. For example, 0.3 in plan with w = 0.1 gives 0.4 before the clearance.
            var sideWidth = rule.Size(leg.Length + w, rule.Clearance) + 2 * offset;
            var sideHeight = rule.Size(h, rule.Clearance) + 2 * offset;
            var width = sideWidth;
            var height = sideHeight;
            // A rectangular riser is sized by its own section, since its plan run through the slab
            // is nil.
            if (vertical && !round)
            {
                width = rule.Size(w, rule.Clearance) + 2 * offset;
                height = rule.Size(h, rule.Clearance) + 2 * offset;
            }
            if (nose) width = height = Math.Max(width, height);
            if (width < 0.005 || height < 0.005) continue;
            var foot = !nose
                ? new[] { mid - dir * (width / 2) - normal * (height / 2), mid + dir * (width / 2) - normal * (height / 2), mid + dir * (width / 2) + normal * (height / 2), mid - dir * (width / 2) + normal * (height / 2) }
                : (IReadOnlyList<Vec2>)Chords.Ring(mid, width / 2, true);
            var body = Prism.ExtrudeFootprint(foot, bottom, top - bottom, "provision");
            if (body is null) continue;
            // The same footprint run a little past both faces of the slab, so the cut leaves no shared face.
            var cutting = Prism.ExtrudeFootprint(foot, bottom - Proud, top - bottom + Proud * 2, "provision");
            if (cutting is null) continue;
            yield return new ProvisionOpening($"{run.Id}#{slab.Id}#{name}#{i}", run.Id, slab.Id, "slab", nose ? "Round" : "Rectangle", width, height, top - bottom, body, cutting, storey);
        }
    }

    /// <summary>A roof's surfaces as bands to cut: a flat roof is one band over its eave outline; a pitched roof gives one per solved plane, its depth measured vertically. None for a barrel, a roof that does not resolve, or planes too steep to cut.</summary>
    private static List<RoofBand> RoofBands(IModelView m, Entity roof)
    {
        var bands = new List<RoofBand>();
        try
        {
            var resolved = Roof.Resolve(roof, m);
            if (resolved is null || resolved.Barrel)
                return bands;
            if (resolved.Flat)
            {
                bands.Add(new RoofBand(Polygon2.EnsureCcw(Roof.EaveOutline(resolved)).ToArray(), resolved.BaseZ, new Vec2(0, 0), resolved.Thickness, resolved.Thickness));
                return bands;
            }
            var shape = Roof.Solve(resolved).Item1;
            if (shape is null)
                return bands;
            foreach (var plane in shape.Planes)
            {
                if (plane.Points.Count < 3) continue;
                var z = RoofSolver.PlaneZ(plane.Points);
                var origin = plane.Points[0].Xy;
                // The plane's rise per unit step in x and in y. Because the surface is a plane,
                // these two differences give its exact gradient.
                var gradient = new Vec2(z(origin + new Vec2(1, 0)) - z(origin), z(origin + new Vec2(0, 1)) - z(origin));
                var cos = Math.Cos(plane.Pitch * Math.PI / 180);
                // Near a vertical pitch, thickness / cos would grow without bound, so such planes
                // are left uncut.
                if (cos < Proud) continue;   // close to vertical
                // Z0 is the plane's height at the plan origin, so Z(p) = Z0 + G·p reproduces z at
                // every point of the surface. The depth is vertical: a 0.2 thickness at a 30°
                // pitch gives 0.2 / 0.866 ≈ 0.231.
                bands.Add(new RoofBand(Polygon2.EnsureCcw(plane.Points.Select(q => q.Xy).ToList()).ToArray(), z(origin) - Vec2.Dot(gradient, origin), gradient, resolved.Thickness / cos, resolved.Thickness));
            }
        }
        catch (Exception ex) when (ex is Model.ModelException or InvalidOperationException or ArgumentException) { }
        return bands;
    }

    /// <summary>Holes where a run passes through a roof's surfaces: each leg is cut between where it meets a surface's top and its underside, if that lies over the surface in plan.</summary>
    private static IEnumerable<ProvisionOpening> InRoof(IModelView m, Entity run, Entity roof, List<RoofBand> bands, string name, List<Vec3> line, double w, double h, bool round, CutOrder.MepCut rule, double offset)
    {
        var storey = Spatial.StoreyOf(m, roof.Id)?.Id;
        foreach (var band in bands.Select((b, i) => (b, i)))
        {
            var (b, index) = band;
            for (var i = 1; i < line.Count; i++)
            {
                var a = line[i - 1];
                var leg = line[i] - a;
                var d0 = a.Z - b.Z(a.Xy);
                // Along the leg, the height of the run above the surface's plane is d0 + f × d1.
                // Here d1 is the leg's rise less the plane's own rise over the same plan step. If
                // d1 is near zero, the leg runs parallel to the surface and never passes through
                // it.
                var d1 = leg.Z - Vec2.Dot(b.G, leg.Xy);
                if (Math.Abs(d1) < 1e-9) continue;

                // f0 is where that height reaches zero, and f1 is where it reaches the band's
                // depth. They are fractions along the leg and can fall outside 0..1, or come in
                // either order when the leg runs downhill.
                var f0 = -d0 / d1;
                var f1 = (b.Depth - d0) / d1;
                // The crossing is kept only when the span between f0 and f1 overlaps the leg. The
                // ends are then clamped, so a leg that stops inside the roof is cut only as far as
                // it reaches.
                if (Math.Max(f0, f1) <= 1e-6 || Math.Min(f0, f1) >= 1 - 1e-6) continue;   // outside the leg's own reach of the surface

                Vec3 At(double s) => a + leg * Math.Clamp(s, 0, 1);
                var p0 = At(f0);
                var p1 = At(f1);
                var mid = ((p0 + p1) * 0.5).Xy;
                if (!Polygon2.Contains(b.Outline, mid)) continue;   // not over the surface in plan

                // The width runs along the pipe's extent on the surface plus its own width; across it is the run's height.
                var extent = p1.Xy - p0.Xy;
                // As in a slab, a crossing with almost no plan extent counts as straight through,
                // and a round run then gets a round hole.
                var home = extent.Length < 1e-4;
                if (home) extent = new Vec2(0, 0);
                var dir = home ? new Vec2(1, 0) : extent.Normalized();
                var normal = new Vec2(-dir.Y, dir.X);
                var nose = round && home;
                var sideWidth = rule.Size(extent.Length + w, rule.Clearance) + 2 * offset;
                var sideHeight = rule.Size(h, rule.Clearance) + 2 * offset;
                var width = sideWidth;
                var height = sideHeight;
                if (home && !round)
                {
                    width = rule.Size(w, rule.Clearance) + 2 * offset;
                    height = rule.Size(h, rule.Clearance) + 2 * offset;
                }
                if (nose) width = height = Math.Max(width, height);
                if (width < 0.005 || height < 0.005) continue;

                Solid? Body(double lift, double depth)
                {
                    var points = (IReadOnlyList<Vec2>)(nose
                        ? Chords.Ring(mid, width / 2, true)
                        : [mid - dir * (width / 2) - normal * (height / 2), mid + dir * (width / 2) - normal * (height / 2), mid + dir * (width / 2) + normal * (height / 2), mid - dir * (width / 2) + normal * (height / 2)]);
                    return Prism.Extrude([.. points.Select(q => q.At(b.Z(q) + lift))], (IReadOnlyList<IReadOnlyList<Vec3>>?)null, new Vec3(0, 0, depth), "provision");
                }
                // Both the kept body and the cutting body are needed. If either fails to build,
                // this surface gets no hole at all.
                if (Body(0, b.Depth) is not { } body || Body(-Proud, b.Depth + Proud * 2) is not { } cutting) continue;
                // The band index is part of the id, so a leg that crosses two planes of one roof
                // gets two distinct holes.
                yield return new ProvisionOpening($"{run.Id}#{roof.Id}#{name}#{i}#{index}", run.Id, roof.Id, "roof", nose ? "Round" : "Rectangle", width, height, b.Thickness, body, cutting, storey);
            }
        }
    }

    /// <summary>One of a roof's surfaces: its outline in plan, anticlockwise; its top as a plane of height <see cref="Z0"/> at the origin rising along the gradient <see cref="G"/>; its vertical depth; and its thickness.</summary>
    private sealed record RoofBand(Vec2[] Outline, double Z0, Vec2 G, double Depth, double Thickness)
    {
        /// <summary>The surface's top at a plan point.</summary>
        public double Z(Vec2 p) => Z0 + Vec2.Dot(G, p);
    }

    private sealed record RunExtents(long Revision, System.Collections.Concurrent.ConcurrentDictionary<string, (Vec2 Min, Vec2 Max)?> Boxes);
}
