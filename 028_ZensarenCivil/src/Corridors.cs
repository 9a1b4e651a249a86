using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Corridor ribbons (paths, retaining walls, ditches and registered kinds) swept along a chain: the shared stations, joints, runs, red line, cross-sections and long-section. Only what crosses the ribbon (<c>SectionAt</c>) differs per kind.</summary>
public static class Corridors
{
    /// <summary>
    /// A registered kind makes any class a corridor, so the class checks here are not the whole
    /// set; KindOf must stay in step with this test.
    /// </summary>
    public static bool Is(Entity e) => e.Class == "IfcPavement" || e.Class == "ZensarenRetainingWall" || Ditches.Is(e) || CorridorKinds.Of(e) != null;

    /// <summary>The reporting <c>kind</c> of a corridor entity: <c>path</c> | <c>retainingWall</c> | a registered kind's own name, else <c>ditch</c>.</summary>
    public static string KindOf(Entity e) =>
        e.Class == "IfcPavement" ? "path"
        : e.Class == "ZensarenRetainingWall" ? "retainingWall"
        : CorridorKinds.Of(e)?.Kind ?? "ditch";


    /// <summary>The corridor's chain: its polyline <c>path</c> with its curves, or the alignment's horizontal segments (<c>CorridorSpec.Of</c>), starting at the spec's start station.</summary>
    public static Chain ChainOf(Entity e)
    {
        var c = CorridorSpec.Of(e);
        // With horizontal segments the polyline path and its curves are ignored entirely; the
        // chain starts at the spec's start station either way.
        return c.Horizontal == null ? new Chain(Terrains.Contour(e, "path"), c.Curves, c.StationStart) : Chain.FromSegments(c.Horizontal, c.StationStart);
    }

    /// <summary>The terrain a corridor follows: the one it references (<c>terrain</c>), else one in its own storey, else any.</summary>
    public static Entity? TerrainEntity(IModelView m, Entity e)
    {
        var t = Terrains.TerrainOf(m, e.Id);
        if (t != null) return t;
        // Only terrains with predefined type TERRAIN count; a referenced terrain wins over the
        // storey match, and the storey match over the first one found.
        var all = m.OfClass("IfcGeographicElement").Where(x => x.PredefinedType == "TERRAIN").ToList();
        var storey = Spatial.StoreyOf(m, e.Id)?.Id;
        // When the corridor has no storey, storey is null and the first terrain also without a
        // storey matches.
        return all.FirstOrDefault(x => Spatial.StoreyOf(m, x.Id)?.Id == storey) ?? all.FirstOrDefault();
    }

    /// <summary>
    /// Returns a sampler of ground level at a plan point; "existing" reads the ground as it stood,
    /// any other value the current terrain. With no terrain every point is null.
    /// </summary>
    public static Func<Vec2, double?> GroundOf(IModelView m, Entity e, string which)
    {
        var terrain = TerrainEntity(m, e);
        if (terrain == null) return _ => null;
        var t = which == "existing" ? Terrains.Existing(terrain) : Terrains.Of(terrain);
        return p => t.ElevationAt(p.X, p.Y);
    }

    /// <summary>The corridor's own storey height, for where there is no terrain to meet.</summary>
    public static double Fallback(IModelView m, Entity e) => Spatial.Elevation(m, e);

    /// <summary>The vertical red line: the alignment profile in design mode (<c>CorridorSpec.Pvis</c> a valid profile), otherwise the chosen ground sampled along the chain.</summary>
    public static Func<double, double> RedLine(IModelView m, Entity e, Chain c)
    {
        var spec = CorridorSpec.Of(e);
        // Design mode needs at least two PVIs and no reported profile problem; otherwise it falls
        // back to sampled ground silently.
        if (spec.Mode == "design" && spec.Pvis.Count >= 2 && Zensaren.Alignments.VerticalProfile.Problem(spec.Pvis) == null)
            return Zensaren.Alignments.VerticalProfile.Build(spec.Pvis).ElevationAt;
        var ground = GroundOf(m, e, spec.Ground);
        var fallback = Fallback(m, e);
        // The ground is sampled at 1 m steps, so the red line smooths anything shorter than that.
        var stations = c.StationsBetween(c.Start, c.End, 1.0);
        var z = new List<double>();
        double? last = null;
        foreach (var s in stations)
        {
            var g = ground(c.PointAt(s));
            // A gap in the ground holds the last level found; a gap at the very start takes the
            // storey height until ground appears.
            var v = g ?? last ?? fallback;
            last = v; z.Add(v);
        }
        // interpolate between the ground profile's samples; hold the ends beyond it
        return s =>
        {
            if (stations.Count == 0) return fallback;
            // Beyond the sampled range the end levels are held rather than extrapolated.
            if (s <= stations[0]) return z[0];
            if (s >= stations[^1]) return z[^1];
            // The stations are ascending, which BinarySearch needs; a miss gives the complement of
            // the insertion index, and i is at least 1 since s lies strictly inside.
            var i = stations.BinarySearch(s);
            if (i >= 0) return z[i];
            i = ~i;
            // For example s = 10.4 between stations 10 and 11 with levels 5.0 and 5.5 gives k =
            // 0.4 and 5.2.
            var k = (s - stations[i - 1]) / (stations[i] - stations[i - 1]);
            return z[i - 1] + (z[i] - z[i - 1]) * k;
        };
    }

    /// <summary>Joint stations along a chain - explicit ones inside it, then every <c>jointEvery</c>. A joint closer than a joint's width to either end is dropped.</summary>
    public static List<double> Joints(Chain c, CorridorSpec s)
    {
        // Explicit joints must lie strictly more than a joint width inside both ends.
        var joints = new List<double>(s.JointsAt.Where(j => j > c.Start + s.JointWidth && j < c.End - s.JointWidth));
        if (s.JointEvery > 0)
            for (var j = c.Start + s.JointEvery; j < c.End - s.JointWidth; j += s.JointEvery)
                joints.Add(j);
        // Duplicates only merge when exactly equal; an explicit joint that coincides with a
        // regular one is kept once.
        return joints.Distinct().Order().ToList();
    }

    /// <summary>The solid runs between joints: <c>(start, end)</c> stations, the joint's width cut out of the middle.</summary>
    public static List<(double Start, double End)> Runs(Chain c, CorridorSpec s)
    {
        var runs = new List<(double, double)>();
        var from = c.Start;
        foreach (var j in Joints(c, s))
        {
            // Runs shorter than 1e-6 are dropped, so joints closer together than their width leave
            // no solid between them.
            if (j - s.JointWidth / 2 > from + 1e-6) runs.Add((from, j - s.JointWidth / 2));
            from = j + s.JointWidth / 2;
        }
        if (c.End > from + 1e-6) runs.Add((from, c.End));
        return runs;
    }

    /// <summary>
    /// Stations at whole multiples of Interval from station zero, plus both chain ends; e.g. start
    /// 3, end 25, interval 10 gives 3, 10, 20, 25.
    /// </summary>
    public static List<double> Stations(Chain c, CorridorSpec s)
    {
        var st = new List<double> { c.Start };
        // The 1e-9 stops a start lying on a multiple from being floored one below and repeated;
        // the 1e-6 keeps a multiple at the end from doubling it.
        for (var n = Math.Floor(c.Start / s.Interval + 1e-9) + 1; n * s.Interval < c.End - 1e-6; n++) st.Add(n * s.Interval);
        st.Add(c.End);
        return st;
    }

    /// <summary>Lofts the named cross-section along the chain <b>jointed</b>: a quad strip between consecutive sample lines <i>within one segment</i> - it never spans the bend between two segments. A section part is matched to the next line by its key and its order among parts of that key, not its position.</summary>
    public static Dictionary<string, List<Solid>> Sweep(Chain c, IReadOnlyList<(double Start, double End)> runs,
        Func<double, int, IReadOnlyList<SectionPart>> sectionAt, double step,
        Func<double, double, List<double>>? stationsBetween = null)
    {
        var parts = new Dictionary<string, List<Solid>>();
        if (c.Segments == 0) return parts;
        // Each run is cut at segment boundaries, so no quad strip crosses a bend and each piece
        // uses its own segment's across direction.
        foreach (var (runFrom, runTo) in runs)
        for (var i = 0; i < c.Segments; i++)
        {
            var lo = Math.Max(runFrom, c.StationOf(i));
            var hi = Math.Min(runTo, c.StationOf(i + 1));
            if (hi - lo < 1e-6) continue;
            var lines = new List<IReadOnlyList<SectionPart>>();
            // the caller's own station set when it has one
            var stations = stationsBetween?.Invoke(lo, hi) ?? c.StationsBetween(lo, hi, step);
            // A piece yielding fewer than two stations makes no solid.
            if (stations.Count < 2) continue;
            foreach (var s in stations) lines.Add(sectionAt(s, i));
            for (var k = 0; k + 1 < stations.Count; k++)
            {
                var (a0, b0) = (c.PointAt(stations[k]), c.PointAt(stations[k + 1]));
                var (ah, bh) = (c.Across(stations[k], i), c.Across(stations[k + 1], i));
                // a part present in one line but not the next is skipped, not forced - no vertex is ever invented
                var seen = new Dictionary<string, int>();
                foreach (var part in lines[k])
                {
                    // n counts how many parts of this key came before, so the nth part of a key
                    // pairs with the nth of that key in the next line.
                    var n = seen[part.Key] = seen.GetValueOrDefault(part.Key, -1) + 1;
                    var next = lines[k + 1].Where(x => x.Key == part.Key).ElementAtOrDefault(n);
                    // Parts whose vertex counts differ cannot be paired vertex by vertex and are
                    // skipped.
                    if (next == null || next.Polygon.Count != part.Polygon.Count) continue;
                    // Across offset X moves along the segment's across vector, and Y becomes the
                    // level.
                    var a = part.Polygon.Select(v => (a0 + ah * v.X).At(v.Y)).ToList();
                    var b = next.Polygon.Select(v => (b0 + bh * v.X).At(v.Y)).ToList();
                    if (SiteGeometry.Loft(a, b, part.Key) is { } z)
                    {
                        if (!parts.TryGetValue(part.Key, out var list)) parts[part.Key] = list = new List<Solid>();
                        list.Add(z);
                    }
                }
            }
        }
        return parts;
    }

    /// <summary>A ribbon's plan footprint between offsets <c>left</c> and <c>right</c> of a chain: the left offset edge, then the right one reversed. Empty for a chain with no segment.</summary>
    public static List<Vec2> Outline(Chain c, double left, double right)
    {
        if (c.Segments == 0) return new List<Vec2>();
        // Left and right are signed offsets in the +left, -right convention; the two edges joined
        // make one closed ring.
        var edge = c.Offset(left, 0.01);
        var back = c.Offset(right, 0.01);
        back.Reverse();

        return [.. edge, .. back];
    }

    /// <summary>The line across a chain at a station, in the sections' convention (+left, -right): from the <c>right</c> offset to the <c>left</c> one.</summary>
    public static (Vec2 From, Vec2 To) LineAcross(Chain c, double station, double left, double right)
    {
        var p = c.PointAt(station);
        var perp = c.DirectionAt(station).Perp;
        return (p + perp * right, p + perp * left);
    }

    /// <summary>One cross-section of a corridor at a station over its chain, in across-coordinates: the parts, and its extent either side of the chain. A path's template, a profiled, battered or plain wall, a registered kind's section, or a ditch's trapezoid.</summary>
    public static (IReadOnlyList<SectionPart> Parts, double ExtentLeft, double ExtentRight) Section(IModelView m, Entity e, double station)
    {
        var c = ChainOf(e);
        var segment = c.SegmentAt(station);
        if (e.Class == "IfcPavement")
        {
            var tpl = Paths.TemplateOf(e, m);
            var red = RedLine(m, e, c);
            return (Paths.SectionAt(tpl, red(station)), tpl.Left, -tpl.Right);
        }
        if (e.Class == "ZensarenRetainingWall" && RetainingWalls.ProfileOf(m, e) is { } profile)
        {
            var parts = RetainingWalls.ProfileSectionAt(m, e, profile, station, segment);
            var x = parts.SelectMany(p => p.Polygon).Select(p => p.X).ToList();
            // The extent is read from the profile's own vertices; a profile section with no parts
            // would fail on Max.
            return (parts, x.Max(), x.Min());
        }
        if (e.Class == "ZensarenRetainingWall" && BatteredWalls.Is(e)) return BatteredWalls.SectionAt(m, e, station);
        if (e.Class == "ZensarenRetainingWall")
        {
            var spec = RetainingWalls.Of(e);
            var built = RetainingWalls.Levels(m, e, c);
            return (RetainingWalls.SectionAt(spec, built, station, segment), spec.FootingWidth / 2, -spec.FootingWidth / 2);
        }
        if (CorridorKinds.Of(e) is { } kind) return kind.Section(m, e, c, station);
        var parts2 = Ditches.SectionAt(m, e, c, station);
        // Only the first part's widest vertex sets the extent, symmetric about the axis.
        var widest = parts2.Count > 0 ? parts2[0].Polygon.Max(p => Math.Abs(p.X)) : 0;
        return (parts2, widest, -widest);
    }

    /// <summary>The ground across a chain at a station: <c>(offset, level)</c> points from <c>right</c> to <c>left</c> at about every <paramref name="step"/> metres, where the ground exists.</summary>
    public static List<Vec2> GroundAcross(Chain c, Func<Vec2, double?> ground, double station, double left, double right, double step = 0.25)
    {
        var o = c.PointAt(station);
        var perp = c.DirectionAt(station).Perp;
        var pts = new List<Vec2>();
        // At least two steps, so both edges and the middle are always sampled; e.g. width 3 at
        // step 0.25 gives 12 steps of exactly 0.25.
        var steps = Math.Max(2, (int)Math.Ceiling((left - right) / step));
        for (var i = 0; i <= steps; i++)
        {
            var dz = right + (left - right) * i / steps;
            // Offsets without ground are left out, so the points may have gaps.
            if (ground(o + perp * dz) is { } g) pts.Add(new Vec2(dz, g));
        }

        return pts;
    }

    /// <summary>A corridor's long-section along its whole chain at <paramref name="step"/> metres: the ground as it stood, the ground as laid down, and the red line (<c>RedLine</c>).</summary>
    public static (List<Vec2> Existing, List<Vec2> Proposed, List<Vec2> Red) LongSection(IModelView m, Entity e, double step)
    {
        var c = ChainOf(e);
        var red = RedLine(m, e, c);
        var existing = Corridors.GroundOf(m, e, "existing"); var proposed = Corridors.GroundOf(m, e, "proposed");

        var redLine = new List<Vec2>();
        var existingPts = new List<Vec2>();
        var proposedPts = new List<Vec2>();
        foreach (var station in c.StationsBetween(c.Start, c.End, step))
        {
            var p = c.PointAt(station);
            // Ground points are only added where a level exists, while the red line has a point at
            // every station, so the lists can differ in length.
            if (existing(p) is { } z) existingPts.Add(new Vec2(station, z));
            if (proposed(p) is { } q) proposedPts.Add(new Vec2(station, q));
            redLine.Add(new Vec2(station, red(station)));
        }

        return (existingPts, proposedPts, redLine);
    }
}
