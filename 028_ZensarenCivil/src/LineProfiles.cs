using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Civil;

/// <summary>The profiles of lines: the long profile along a line and the cross sections across it. A profile drawing is a <c>ZensarenProfileView</c> in the model – a line, a kind, a scale – so it stays editable and regenerates from the line; the profile itself is computed here on demand and stored nowhere.</summary>
public static class LineProfiles
{
    /// <summary>On a section line: the line it crosses, its station there and the section's width.</summary>
    public const string CrossKey = "crossOf";
    public const string ViewClass = "ZensarenProfileView";
    /// <summary>The exaggerations the option offers.</summary>
    public static readonly int[] Exaggerations = [1, 2, 5, 10];

    /// <summary>A feature line, a section line, a hardscape's edge, a channel's, a path's, a wall's or ditch's axis?</summary>
    public static bool Has(Entity e) => FeatureLines.Is(e) || Hardscapes.Is(e) || Corridors.Is(e) || Channels.Is(e);

    /// <summary>One line's profile: its path in plan, its stations, its laid heights, its points and the terrain under it.</summary>
    public static Line Of(IModelView m, Entity e)
    {
        if (FeatureLines.Is(e)) return OfFeatureLine(m, e);
        if (Hardscapes.Is(e)) return OfHardscape(m, e);
        if (Corridors.Is(e)) return OfCorridor(m, e);
        if (Channels.Is(e)) return OfChannel(m, e);
        throw new CommandException("A profile is drawn along a feature line, a section line, a hardscape's edge, a channel, or a path's, wall's or ditch's axis.");
    }

    /// <summary>The stations of a line's corners along its flattened path: each corner takes the station where the path first passes it after the previous corner, or the path's end where it never does.</summary>
    public static double[] CornerStations(FeatureLines.Spec s)
    {
        var path = FeatureLines.Flat(s);
        var stations = FeatureLines.Stations(path, p => p);
        var own = new double[s.Corners.Count];
        var j = 0;
        for (int k = 0; k < s.Corners.Count; k++)
        {
            // The scan index j is never reset, so corners are matched in order along the path: a
            // corner that recurs later in the path (a closed line's first corner) takes its later
            // passing, not its first. A corner that is not found leaves j at the path's end, so
            // every corner after it takes the end station too.
            for (; j < path.Count && (path[j] - s.Corners[k]).Length > 1e-9; j++);
            // Example: a path with stations 0, 3, 7, 12 and corners at the first, third and fourth
            // path points gives 0, 7, 12.
            own[k] = j < path.Count ? stations[j] : stations[^1];
        }
        return own;
    }

    private static Line OfFeatureLine(IModelView m, Entity e)
    {
        var s = FeatureLines.SpecOf(e);
        var (output, ground, _) = FeatureLines.Resolve(m, e);
        var path = FeatureLines.Flat(s);
        var stations = FeatureLines.Stations(path, p => p);
        var own = CornerStations(s);
        var designed = FeatureLines.Designed(s);
        var points = new List<Point>();
        for (int k = 0; k < s.Corners.Count; k++)
            points.Add(new Point(own[k], ground[k] ?? double.NaN, designed[k], s.LockedAt(k), s.CurveAt(k), Movable(s, k), k < s.Segments ? s.Grades[k] : null));
        var lst = FeatureLines.Stations(output, p => p.Xy);
        var terrain = m.Get(e.Str("terrain") ?? "");
        return new Line("featureLine", e, path, stations, 0, [.. output.Select((p, i) => (lst[i], p.Z))], points, terrain is { } && Terrains.IsTerrain(terrain) ? terrain : null, s.Closed);
    }

    /// <summary>May corner <paramref name="k"/> slide along the line on the profile sheet? Not a locked corner, not an open line's end, not a corner of a closed line of three, not a corner beside an arc, and only where the line runs straight on through it.</summary>
    public static bool Movable(FeatureLines.Spec s, int k)
    {
        int n = s.Corners.Count;
        if (s.LockedAt(k) || !s.Closed && (k == 0 || k == n - 1)) return false;
        // A closed line of three corners would lose its shape in plan if a corner slid onto a
        // neighbour's run.
        if (s.Closed && n < 4) return false;
        var prev = s.Corners[(k - 1 + n) % n]; var here = s.Corners[k]; var next = s.Corners[(k + 1) % n];
        // Rises has one entry per run, Segments in all; the modulo wraps a closed line's first
        // corner to its last run. An open line's ends have already returned false above, so the
        // modulo never wraps for them.
        var prevArc = s.Rises[(k - 1 + s.Segments) % s.Segments]; var arc = s.Rises[k % s.Segments];
        if (Math.Abs(prevArc) > 1e-9 || Math.Abs(arc) > 1e-9) return false; //a corner beside an arc stays
        var a = here - prev; var b = next - here;
        // The two runs must both have length, be parallel (the sine of their angle below 1e-6) and
        // point the same way, so that a slide keeps the line's course in plan.
        return a.Length > 1e-9 && b.Length > 1e-9 && Math.Abs(Vec2.Cross(a, b)) / (a.Length * b.Length) < 1e-6 && Vec2.Dot(a, b) > 0;
    }

    /// <summary>A hardscape's outline: its top's ring in plan with the solved heights, closed, its points the top's corners.</summary>
    private static Line OfHardscape(IModelView m, Entity e)
    {
        if (Hardscapes.Corners(e).Count < 3) throw new CommandException("A hardscape needs an outline of three corners at least.");
        var top = Hardscapes.Top(e);
        var ring = top.Ring;
        var output = ring.Select(p => p.Xy).Append(ring[0].Xy).ToList(); //closed
        var stations = FeatureLines.Stations(output, p => p);
        var points = top.CornerIndex.Select(i => new Point(stations[i], top.Z[i], true, false, 0, false, null)).ToList();
        // The ring's first point is repeated so the profile closes; stations index the closed
        // list.
        var laid = ring.Append(ring[0]).Select((p, i) => (stations[i], p.Z)).ToList();
        var ground = Hardscapes.TerrainOf(m, e) ?? Terrains.Under(m, output[0]);
        return new Line("hardscape", e, output, stations, 0, [.. laid], points, ground, true);
    }

    /// <summary>A channel's axis: its stations, its invert along them, its ends and outlets as points, and the terrain it lies on.</summary>
    private static Line OfChannel(IModelView m, Entity e)
    {
        var laid = Channels.LaidOf(m, e);
        if (laid.Stations.Count < 2) throw new CommandException(laid.Notes.FirstOrDefault() ?? "A channel needs two points at least.");
        var output = laid.Stations.Select(laid.Chain.PointAt).ToList();
        var stations = FeatureLines.Stations(output, p => p);
        var points = laid.Stations.Select((s, i) => (s, laid.Invert[i])).ToList();
        var top = m.Get(e.Str("terrain") ?? "");
        var terrain = top is not null && Terrains.IsTerrain(top) ? top : Terrains.Under(m, output[0]);
        // The SortedSet drops an outlet that lies at either end or that repeats another.
        return new Line("channel", e, output, stations, 0, [.. points], [.. new SortedSet<double>([0, laid.Length, .. laid.Outlets]).Select(s => new Point(s, laid.InvertAt(s), true, true, 0, false, null))], terrain, false);
    }

    /// <summary>A path's, a wall's or a ditch's axis: sampled along its chain with its red line's heights – at each vertical curve's sixteenths too – and, where it is designed, its PVIs as points.</summary>
    private static Line OfCorridor(IModelView m, Entity e)
    {
        var chain = Corridors.ChainOf(e);
        if (chain.Segments == 0) throw new CommandException("The element needs two points at least.");
        // Samples every 0.25 m, or every 1/400 of the length on longer chains, so at most about
        // 400 samples.
        var sampleInterval = Math.Max(0.25, chain.Length / 400);
        var stations = chain.StationsBetween(chain.Start, chain.End, sampleInterval);
        var output = stations.Select(chain.PointAt).ToList();
        var os = FeatureLines.Stations(output, p => p);
        var red = Corridors.RedLine(m, e, chain);
        var spec = CorridorSpec.Of(e);
        var changes = spec.Mode == "design" && spec.Pvis.Count >= 2;
        var cross = new SortedSet<double>(stations);
        if (changes) foreach (var p in spec.Pvis.Where(p => p.Length > 0))
            for (int j = 0; j <= 16; j++) cross.Add(Math.Clamp(p.Station - p.Length / 2 + p.Length * j / 16, chain.Start, chain.End));
        // These are the red line's design heights, sampled at every station relative to the
        // chain's start.
        var terrain = cross.Select(s => (s: s - chain.Start, z: red(s))).ToList();
        var points = changes ? spec.Pvis.Select((p, i) => new Point(p.Station - chain.Start, p.Elevation, true, false, p.Length, i > 0 && i < spec.Pvis.Count - 1, null)).ToList() : [];
        return new Line("corridor", e, output, os, chain.Start, terrain, points, Corridors.TerrainEntity(m, e), false);
    }

    /// <summary>A terrain's heights along a path, at each of its crossings.</summary>
    public static List<(double s, double? z)> Sample(Terrain ground, IReadOnlyList<Vec2> path)
    {
        var stations = FeatureLines.Stations(path, p => p);
        var result = new List<(double, double?)>();
        foreach (var s in FeatureLines.Crossings(ground, path))
        {
            var p = FeatureLines.PointAt(path, stations, s);
            result.Add((s, ground.ElevationAt(p.X, p.Y)));
        }
        return result;
    }

    private static JsonArray Pairs(IEnumerable<(double s, double? z)> xs, double start = 0) =>
        new([.. xs.Select(x => (JsonNode)new JsonArray((JsonNode)Math.Round(x.s + start, 9), x.z is { } z ? Math.Round(z, 9) : null))]);

    /// <summary>The profile as JSON for the sheets: its path, its laid heights, its points, the terrain's existing and design heights along it, and what its kind adds. Stations are offset by the line's start.</summary>
    public static JsonObject ToJson(IModelView m, Line l)
    {
        var o = new JsonObject { ["kind"] = l.Kind, ["id"] = l.Entity.Id, ["name"] = l.Entity.Name, ["start"] = Math.Round(l.Start, 6), ["length"] = Math.Round(l.Length, 6), ["closed"] = l.Closed, //the path: x, y and station
         ["path"] = new JsonArray([.. l.Path.Select((p, i) => (JsonNode)new JsonArray((JsonNode)Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(l.Stations[i] + l.Start, 6)))]),
         ["line"] = Pairs(l.Laid.Select(x => (x.Item1, (double?)x.Item2)), l.Start),
         ["points"] = new JsonArray([.. l.Points.Select(p =>
         {
             var q = new JsonObject { ["station"] = Math.Round(p.Station + l.Start, 6), ["z"] = double.IsFinite(p.Z) ? Math.Round(p.Z, 6) : null, ["designed"] = p.Designed, ["locked"] = p.Locked, ["curve"] = Math.Round(p.Curve, 6), ["movable"] = p.Movable };
             q["grade"] = p.Grade is { } g ? Math.Round(g, 9) : null;
             return (JsonNode)q;
         })])
        };
        if (l.Terrain is { } t) { o["terrainId"] = t.Id; o["existing"] = Pairs(Sample(Terrains.Existing(t), l.Path), l.Start); o["design"] = Pairs(Sample(Terrains.Of(t), l.Path), l.Start); }
        if (l.Kind == "featureLine")
        {
            var spec = FeatureLines.SpecOf(l.Entity);
            o["section"] = spec.Section;
            o["drape"] = spec.Drape;
            o["contour"] = spec.Elevation.HasValue;
            if (spec.Reach is { } reach) o["reach"] = reach;
            if (spec.Section && l.Terrain is { } src && FeatureLines.SectionChange(spec, Terrains.Base(src)) is { } change) //measured against the terrain's base
            { o["reachUsed"] = Math.Round(change.Item3, 4); o["change"] = Math.Round(FeatureLines.MaxChange(change.Item2), 6); }
            if (l.Entity.Attrs[CrossKey] is JsonObject cross) o[CrossKey] = cross.DeepClone();
        }
        if (l.Kind == "corridor") o["mode"] = CorridorSpec.Of(l.Entity).Mode;
        if (l.Kind == "channel") { var lv = Channels.LaidOf(m, l.Entity); o["top"] = Pairs(lv.Stations.Select((s, i) => (s, (double?)lv.Top[i])), 0); }
        return o;
    }

    /// <summary>Every section line of the model that crosses this one, by its station on it.</summary>
    public static IEnumerable<(Entity line, double station)> CrossLines(IModelView m, string axisId) =>
        m.OfClass("ZensarenFeatureLine").Select(e => (e, cross: e.Attrs[CrossKey] as JsonObject))
         .Where(x => x.cross is not null && x.cross["id"]?.GetValue<string>() == axisId)
         .Select(x => (x.e, Json.Number(x.cross!["station"]).Value));

    /// <summary>A cross section's ends at a station, <paramref name="width"/> to either side of the line, and the line's point there.</summary>
    public static (Vec2 left, Vec2 right, Vec2 at) Across(Line l, double station, double width)
    {
        var at = l.At(station);
        var along = l.Direction(station);
        // Turning the direction a quarter to the left gives the normal, so "left" is at +width.
        var across = new Vec2(-along.Y, along.X);
        return (at + across * width, at - across * width, at);
    }

    /// <summary>The cross section at a station: its ends, the line's height there, the terrain's existing and design heights across it, and the section line drawn there, if any.</summary>
    public static JsonObject Cross(IModelView m, Line l, double station, double width)
    {
        station = Math.Clamp(station, l.Start, l.Start + l.Length);
        var (left, right, at) = Across(l, station, width);
        var path = new List<Vec2> { left, right };
        var o = new JsonObject { ["station"] = Math.Round(station, 6), ["label"] = Chain.Label(station), ["width"] = width, ["at"] = new JsonArray(Math.Round(at.X, 6), Math.Round(at.Y, 6)), ["from"] = new JsonArray(Math.Round(left.X, 6), Math.Round(left.Y, 6)), ["to"] = new JsonArray(Math.Round(right.X, 6), Math.Round(right.Y, 6)), ["z"] = l.ZAt(station - l.Start) is { } lz ? Math.Round(lz, 6) : null };
        if (l.Terrain is { } t) { o["existing"] = Pairs(Sample(Terrains.Existing(t), path), -width); o["design"] = Pairs(Sample(Terrains.Of(t), path), -width); }
        // A section line counts as being at this station within 1 mm.
        if (CrossLines(m, l.Entity.Id).Where(x => Math.Abs(x.station - station) < .001).Select(x => x.line).FirstOrDefault() is { } other)
        {
            //the section line drawn here: its points and laid heights by their offset across the line
            var drawn = OfFeatureLine(m, other);
            var shape = ToJson(m, drawn);
            o["crossId"] = other.Id;
            // Offsets are measured from the section's centre: a station of 0 on the section line
            // is −width.
            o["points"] = new JsonArray([.. drawn.Points.Select(p => (JsonNode)new JsonObject { ["offset"] = Math.Round(p.Station - width, 6), ["z"] = double.IsFinite(p.Z) ? Math.Round(p.Z, 6) : null, ["designed"] = p.Designed, ["locked"] = p.Locked, ["movable"] = p.Movable })]);
            o["line"] = Pairs(drawn.Laid.Select(x => (x.Item1, (double?)x.Item2)), -width);
            if (shape["reachUsed"] is { } used) o["reachUsed"] = used.DeepClone();
        }
        return o;
    }

    /// <summary>A profile's cross section stations: every interval from the line's start, 200 at most, and the picked ones within the line, rounded and sorted.</summary>
    public static List<double> CrossStations(Line l, double? interval, IEnumerable<double> picked)
    {
        var xs = new SortedSet<double>();
        var (start, end) = (l.Start, l.Start + l.Length);
        // The first station is the first multiple of the interval at or after the start; 1e-9
        // keeps rounding error from skipping it. Example: a start of 13 and an interval of 5 give
        // 15, 20, 25 and so on.
        if (interval is > 0 and var iv) for (double s = Math.Ceiling(start / iv - 1e-9) * iv; s <= end + 1e-9; s += iv) xs.Add(Math.Round(s, 6));
        // The cap applies only to interval stations; stations that are picked are added after it
        // and are not capped.
        if (xs.Count > 200) xs = new SortedSet<double>(xs.Take(200)); //the option's range is 200 sections
        foreach (var s in picked) if (s >= start - 1e-9 && s <= end + 1e-9) xs.Add(Math.Round(s, 6));
        return [.. xs];
    }

    // === commands ==========================================================

    private static FeatureLines.Spec Spec(Entity e) => FeatureLines.SpecOf(e);

    /// <summary>The argument's point index, range-checked.</summary>
    private static int Index(JsonObject a, FeatureLines.Spec s)
    {
        var i = Json.Number(a["index"]);
        // Rejects a fraction and a negative number; null is rejected too.
        if (i is null or < 0 || i >= s.Corners.Count || i != Math.Floor(i!.Value))
            throw new CommandException($"Which point? The line has {s.Corners.Count}, from 0.");
        return (int)i.Value;
    }

    /// <summary>The terrain the line drapes.</summary>
    private static Entity TerrainOf(IModelView m, Entity line) =>
        m.Get(line.Str("terrain") ?? "") is { } t && Terrains.IsTerrain(t) ? t : throw new CommandException("The feature line's terrain is gone.");

    private static double R(double v) => Math.Round(v, 9);

    /// <summary>The heights corners own outright, as stored.</summary>
    private static List<double?> Own(FeatureLines.Spec s) =>
        s.Elevation is { } level ? [.. s.Corners.Select(_ => (double?)level)]
        : s.Drape ? [.. s.Corners.Select(_ => (double?)null)]
        : [.. s.Z];

    /// <summary>A line's attrs with new corners, heights, arcs, grades, curves and locks; unless its kind is kept, it stops being a contour or draped.</summary>
    private static JsonObject Rewrite(Entity e, FeatureLines.Spec was, List<Vec2> corners, List<double?> z, double[] rises, double?[] grades, double[] curves, bool[] locked, bool keepKind)
    {
        var a = e.CloneAttrs();
        if (!keepKind) { a.Remove("elevation"); a.Remove("drape"); }
        a["points"] = FeatureLines.PointsJson(corners, z);
        if (rises.Any(r => Math.Abs(r) > 1e-12)) a["arcs"] = new JsonArray([.. rises.Select(r => (JsonNode)R(r))]); else a.Remove("arcs");
        if (grades.Any(g => g.HasValue)) a["grades"] = new JsonArray([.. grades.Select(g => g is { } v ? (JsonNode)R(v) : null)]); else a.Remove("grades");
        FeatureLines.WriteCurves(a, curves);
        FeatureLines.WriteLocked(a, locked);
        return a;
    }

    /// <summary>The rises of an edge's two parts when it is split at fraction <paramref name="f"/> of its length; a straight edge has none.</summary>
    public static (double near, double far) SplitRise(PathCurve c, double f)
    {
        if (!c.IsArc) return (0, 0);
        var (r, sweep) = (c.Radius, c.Sweep);
        // Rise is the sagitta of the part's sweep: r·(1 − cos(θ/2)). Example: r = 10 and a sweep
        // of π split at f = 0.5 gives each half 10·(1 − cos(π/4)) ≈ 2.93. The sign follows the
        // whole arc's side.
        double Rise(double part) => Math.Sign(c.Rise) * r * (1 - Math.Cos(sweep * part / 2));
        return (Rise(f), Rise(1 - f));
    }

    /// <summary>Registers the profile drawing class, its sheet, the profile queries and the profile commands.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(ViewClass, "Profile drawing", [
            new FieldDescriptor("exaggeration", "Vertical exaggeration", "number", 1, 20),
            new FieldDescriptor("scale", "Scale 1:", "number", 1, 5000)], "#b5541c", "element"));
        r.Service<ISheetContent>(new ProfileSheet());
        r.Query("profile", (q, a) => { var e = q.Model.Get((string)a["id"] ?? "") ?? throw new CommandException("There is no such element."); return ToJson(q.Model, Of(q.Model, e)); });
        r.Query("crossProfile", (q, a) =>
        {
            var e = q.Model.Get((string)a["id"] ?? "") ?? throw new CommandException("There is no such element.");
            var l = Of(q.Model, e);
            var width = Math.Clamp(Json.Number(a["width"]) ?? 10, .5, 500);
            if (a["stations"] is JsonArray || Json.Number(a["interval"]) is not null)
                return new JsonArray([.. CrossStations(l, Json.Number(a["interval"]), (a["stations"] as JsonArray)?.Select(x => Json.Number(x)).OfType<double>() ?? [])
                    .Select(s => (JsonNode)Cross(q.Model, l, s, width))]);
            return Cross(q.Model, l, Json.Number(a["station"]) ?? l.Start, width);
        });
        r.Command("insertProfilePoint", "Profile point", (ctx, a) => new JsonObject { ["index"] = Insert(ctx, a) });
        r.Command("deleteProfilePoint", "Delete profile point", (ctx, a) =>
        {
            var e = FeatureLines.Require(ctx.Model, (string)a["id"]!);
            var s = Spec(e);
            var k = Index(a, s);
            var n = s.Corners.Count;
            if (s.LockedAt(k)) throw new CommandException(FeatureLines.LockedMessage(k));
            if (n <= (s.Closed ? 3 : 2)) throw new CommandException(s.Closed ? "A closed line keeps three points at least." : "A line keeps its two ends.");
            var z = Own(s);
            var corners = s.Corners.ToList();
            var rises = s.Rises.ToList();
            var grades = s.Grades.ToList();
            var curves = Enumerable.Range(0, n).Select(s.CurveAt).ToList();
            var locked = Enumerable.Range(0, n).Select(s.LockedAt).ToList();
            corners.RemoveAt(k); z.RemoveAt(k); curves.RemoveAt(k); locked.RemoveAt(k);
            // An open end takes its run with it, and the corner that becomes the new end loses its
            // vertical curve.
            if (!s.Closed && k == 0) { rises.RemoveAt(0); grades.RemoveAt(0); curves[0] = 0; } //the end's arc and its run's slope leave with it
            else if (!s.Closed && k == n - 1) { rises.RemoveAt(n - 2); grades.RemoveAt(n - 2); curves[^1] = 0; }
            else
            {
                // Run m ends at corner k and run k % Segments starts there; on a closed line with
                // k = 0, m wraps to the last run.
                var m = (k - 1 + s.Segments) % s.Segments;
                // The merged run keeps a grade only where both runs had the same one, within
                // 1e-12.
                double? g = s.Grades[m] is { } a2 && s.Grades[k % s.Segments] is { } b2 && Math.Abs(a2 - b2) < 1e-12 ? a2 : null;
                //the merged run keeps an arc only where both runs lay on one and the same arc
                var before = s.Edge(m); var after = s.Edge(k % s.Segments);
                double d = 0;
                if (before.IsArc && after.IsArc && Math.Abs(before.Radius - after.Radius) < 1e-6 && (before.Centre - after.Centre).Length < 1e-6 && Math.Sign(before.Rise) == Math.Sign(after.Rise))
                    d = PathCurve.RiseThrough(corners[(k - 1 + corners.Count) % corners.Count], corners[k % corners.Count], s.Corners[k]);
                rises[m] = d;
                grades[m] = g;
                // The later run is removed after it has been merged into run m. On a closed line
                // with k = 0, m is the last run, so removing index 0 still leaves the merged run
                // last.
                rises.RemoveAt(k % s.Segments); grades.RemoveAt(k % s.Segments);
            }
            // A contour or draped line keeps its kind and writes no heights of its own.
            var body = Rewrite(e, s, corners, s.Elevation is not null || s.Drape ? Enumerable.Range(0, corners.Count).Select(_ => (double?)null).ToList() : z, [.. rises], [.. grades], [.. curves], [.. locked], true);
            FeatureLines.Check(body, TerrainOf(ctx.Model, e));
            ctx.Replace(e.With(attrs: body));
            return null;
        });
        r.Command("moveProfilePoint", "Move profile point", (ctx, a) => { Move(ctx, a); return null; });
        r.Command("lockProfilePoint", "Lock profile point", (ctx, a) => //locks the point unless told locked: false
        {
            var e = FeatureLines.Require(ctx.Model, (string)a["id"]!);
            var s = Spec(e);
            var k = Index(a, s);
            var locked = Enumerable.Range(0, s.Corners.Count).Select(s.LockedAt).ToArray();
            // A missing value, or one that is not a boolean, means locked.
            locked[k] = a["locked"] is not JsonValue v || !v.TryGetValue<bool>(out var on) || on;
            var body = e.CloneAttrs();
            FeatureLines.WriteLocked(body, locked);
            ctx.Replace(e.With(attrs: body));
            return null;
        });
        r.Command("setProfileCurve", "Vertical curve", (ctx, a) =>
        {
            var e = FeatureLines.Require(ctx.Model, (string)a["id"]!);
            var s = Spec(e);
            var k = Index(a, s);
            if (s.LockedAt(k)) throw new CommandException(FeatureLines.LockedMessage(k));
            if (Json.Number(a["length"]) is not { } lc) throw new CommandException("How long is the curve? length: metres.");
            // The negated test also rejects NaN.
            if (!(lc >= 0)) throw new CommandException("A vertical curve's length is 0 or more.");
            var curves = Enumerable.Range(0, s.Corners.Count).Select(s.CurveAt).ToArray();
            curves[k] = lc;
            var body = e.CloneAttrs();
            FeatureLines.WriteCurves(body, curves);
            FeatureLines.Check(body, TerrainOf(ctx.Model, e));
            ctx.Replace(e.With(attrs: body));
            return null;
        });
        r.Command("addSectionLine", "Section line", (ctx, a) =>
        {
            //a section line has no heights of its own: no drape, no contour, no grades
            var parsed = FeatureLines.ReadPoints(a["points"]).Item1;
            var line = (JsonObject)a.DeepClone();
            line["section"] = true; line.Remove("drape"); line.Remove("elevation"); line.Remove("grades");
            line["points"] = FeatureLines.PointsJson(parsed, [.. parsed.Select(_ => (double?)null)]);
            return FeatureLines.Add(ctx, line);
        });
        r.Command("setCrossPoint", "Cross section point", (ctx, a) =>
        {
            var m = ctx.Model;
            var e = m.Get((string)a["id"] ?? "") ?? throw new CommandException("There is no such element.");
            var l = Of(m, e);
            if (Json.Number(a["station"]) is not { } at0) throw new CommandException("At which station?");
            var station = Math.Clamp(at0, l.Start, l.Start + l.Length);
            var width = Math.Clamp(Json.Number(a["width"]) ?? 10, .5, 500);
            if (Json.Number(a["offset"]) is not { } off) throw new CommandException("Where across? offset: metres, − left, + right.");
            if (Json.Number(a["z"]) is not { } addedZ) throw new CommandException("At what height? z.");
            var cross = CrossLines(m, e.Id).Where(x => Math.Abs(x.station - station) < .001).Select(x => x.line).FirstOrDefault();
            if (cross is null)
            {
                //no section line here yet: one is made across the line, on the line's terrain or the one under it
                if (Math.Abs(off) >= width - .001) throw new CommandException("The point lies at the cross section's end or beyond: widen it.");
                var (left, right, _) = Across(l, station, width);
                var t = l.Terrain ?? Terrains.Under(m, l.At(station)) ?? throw new CommandException("There is no terrain under the cross section.");
                var added = FeatureLines.Add(ctx, new JsonObject { ["points"] = new JsonArray(new JsonArray(left.X, left.Y), new JsonArray(right.X, right.Y)), ["section"] = true, ["terrainId"] = t.Id, ["name"] = "Cross section " + Chain.Label(station) + " · " + e.Name });
                cross = m.Get((string)added["id"]!)!;
                var attrs = cross.CloneAttrs();
                attrs[CrossKey] = new JsonObject { ["id"] = l.Entity.Id, ["station"] = Math.Round(station, 6), ["width"] = width }; //the line it crosses, where, and the width it reads over
                ctx.Replace(cross.With(attrs: attrs));
                // The entity is read again after each Replace, so that later steps see the new
                // attrs.
                cross = m.Get(cross.Id)!;
            }
            if (a.ContainsKey("reach"))
            {
                var attrs = cross.CloneAttrs();
                if (Json.Number(a["reach"]) is { } rv && rv > 0) attrs["reach"] = R(rv); else attrs.Remove("reach"); //a reach of 0 or less drops it
                ctx.Replace(cross.With(attrs: attrs));
                cross = m.Get(cross.Id)!;
            }
            // The width stored on the section line wins over the requested one, so that offsets
            // map onto the line as it was drawn.
            var width1 = cross.Attrs[CrossKey] is JsonObject c1 && Json.Number(c1["width"]) is { } w1 ? w1 : width;
            var along = off + width1; //the offset as a station along the section line
            // Cross-section offsets run from −width to +width, but a section line's stations run
            // from 0 to 2·width; adding width maps one onto the other. Example: width 10 and
            // offset −3 give station 7.
            var an = OfFeatureLine(m, cross).Points.FindIndex(p => Math.Abs(p.Station - along) < .01);
            if (an < 0) an = Insert(ctx, new JsonObject { ["id"] = cross.Id, ["station"] = along, ["z"] = addedZ });
            else Move(ctx, new JsonObject { ["id"] = cross.Id, ["index"] = an, ["z"] = addedZ });
            return new JsonObject { ["id"] = cross.Id, ["index"] = an };
        });
        r.Command("addProfileView", "Profile drawing", (ctx, a) =>
        {
            var line = ctx.Model.Get((string)a["lineId"] ?? "") ?? throw new CommandException("Which line? lineId.");
            var profile = Of(ctx.Model, line); //throws where no profile is drawn along it
            var kind = (string)a["kind"]! == "cross" ? "cross" : "long";
            var attrs = new JsonObject { ["line"] = line.Id, ["kind"] = kind };
            WriteView(attrs, a, kind);
            var name = ((string)a["name"])?.Trim();
            if (name is null or "") name = kind == "cross" ? "Cross sections · " + line.Name : "Long profile · " + line.Name;
            var view = new Entity(ctx.NewId(), ViewClass, name, attrs);
            ctx.Add(view);
            //the stations a cross view draws
            return new JsonObject { ["id"] = view.Id, ["stations"] = kind == "cross" ? new JsonArray([.. ViewStations(profile, attrs).Select(s => (JsonNode)s)]) : null };
        });
        r.Command("updateProfileView", "Change profile drawing", (ctx, a) =>
        {
            var old = ctx.Model.Get((string)a["id"] ?? "");
            if (old is null || old.Class != ViewClass) throw new CommandException("There is no such profile drawing.");
            var attrs = old.CloneAttrs();
            WriteView(attrs, a, old.Str("kind") ?? "long");
            var name = ((string)a["name"])?.Trim();
            ctx.Replace(old.With(name: name is null or "" ? null : name, attrs: attrs));
            return null;
        });
    }

    /// <summary>Inserts a point on the line at a station between its ends; returns its index.</summary>
    public static int Insert(ICommandContext ctx, JsonObject a)
    {
        var e = FeatureLines.Require(ctx.Model, (string)a["id"]!);
        var s = Spec(e);
        if (Json.Number(a["station"]) is not { } added) throw new CommandException("Where? station: metres along the line.");
        var cs = CornerStations(s);
        var end = s.Closed ? FeatureLines.Stations(FeatureLines.Flat(s), p => p)[^1] : cs[^1];
        if (added <= 1e-6 || added >= end - 1e-6) throw new CommandException("A point goes between the line's ends.");
        // Last, not First, so that a station exactly on a corner falls in the run that starts
        // there. Example: corner stations 0, 5, 10 and station 7 give run 1, from 5 to 10.
        var k = Enumerable.Range(0, s.Segments).Last(q => cs[q] <= added + 1e-9); //the run it falls in
        // The last run of a closed line ends at the path's end, since there is no corner after it
        // to give a station.
        var kStation = k + 1 < s.Corners.Count ? cs[k + 1] : end;
        if (Math.Abs(added - cs[k]) < .001 || Math.Abs(added - kStation) < .001) throw new CommandException("There is a point there already.");
        // Example: a run from 5 to 10 with a point added at 7 gives f = 0.4, so the arc is split
        // into 0.4 and 0.6 of its sweep.
        var f = (added - cs[k]) / (kStation - cs[k]);
        var arc = s.Edge(k);
        var pos = arc.PointAt(arc.Length * f); //the new point on the run's own course, its arc split in two
        var (a1, a2) = SplitRise(arc, f);
        var lineData = OfFeatureLine(ctx.Model, e);
        var designed = FeatureLines.Designed(s);
        var corners = s.Corners.Count;
        //the height given, else none on a graded run, else the profile's own height where the run is designed or has heights of its own
        var onDesign = designed[k] && designed[(k + 1) % corners];
        // Order matters: a given height wins; a graded run gets none, so the grade goes on setting
        // the height; only after that is the profile's own height used.
        double? zGiven = Json.Number(a["z"]) is { } g ? g
            : s.Grades[k] is not null ? null
            : onDesign || !s.Section && !s.Drape && s.Elevation is null && (s.Z[k] ?? s.Z[(k + 1) % corners]) is not null ? lineData.ZAt(added)
            : null;
        var z = zGiven;
        var corners2 = s.Corners.ToList();
        corners2.Insert(k + 1, pos);
        var zz = Own(s);
        zz.Insert(k + 1, z is { } nz ? R(nz) : null);
        var rises = s.Rises.ToList();
        rises[k] = a1; rises.Insert(k + 1, a2);
        var grades = s.Grades.ToList();
        // The inserted run copies the old run's grade, so both halves keep one slope; the next
        // line clears it on both when a height is given.
        grades.Insert(k + 1, s.Grades[k]); //both halves keep the run's grade unless a height is given
        // The check on a["z"] keeps a height that was only read off the profile from clearing the
        // grades.
        if (z.HasValue && a["z"] is not null) { grades[k] = null; grades[k + 1] = null; }
        var curves = Enumerable.Range(0, corners).Select(s.CurveAt).ToList();
        curves.Insert(k + 1, 0);
        var locked = Enumerable.Range(0, corners).Select(s.LockedAt).ToList();
        locked.Insert(k + 1, false);
        // A contour or draped line stays one only when no height was set; otherwise its heights
        // become the line's own and it stops being one.
        var keepKind = z is null && (s.Elevation is not null || s.Drape);
        var body = Rewrite(e, s, corners2, keepKind ? [.. corners2.Select(_ => (double?)null)] : zz, [.. rises], [.. grades], [.. curves], [.. locked], keepKind);
        FeatureLines.Check(body, TerrainOf(ctx.Model, e));
        ctx.Replace(e.With(attrs: body));
        return k + 1;
    }

    /// <summary>Moves a point to a height, a station along the line, or both. A station slides it between its neighbours, where the corner is movable; a height clears the grades of the runs it ends.</summary>
    public static void Move(ICommandContext ctx, JsonObject a)
    {
        var e = FeatureLines.Require(ctx.Model, (string)a["id"]!);
        var s = Spec(e);
        var k = Index(a, s);
        var n = s.Corners.Count;
        if (s.LockedAt(k)) throw new CommandException(FeatureLines.LockedMessage(k));
        var z = Json.Number(a["z"]);
        var station = Json.Number(a["station"]);
        if (z is null && station is null) throw new CommandException("Give the point's height (z), its station, or both.");
        var corners = s.Corners.ToList();
        var cs = CornerStations(s);
        if (station is { } st && Math.Abs(st - cs[k]) > 1e-9)
        {
            //the point slides along the straight line through it, between its neighbours
            if (!Movable(s, k))
                throw new CommandException(k == 0 || (!s.Closed && k == n - 1) ? "A line's ends stay where they are along it: move them in plan." : "A corner where the line bends in plan stays at its station: move it in plan, or insert a point on a straight run.");
            var at0 = k == 0 ? 0 : cs[k - 1];
            var at1 = k + 1 < n ? cs[k + 1] : FeatureLines.Stations(FeatureLines.Flat(s), p => p)[^1];
            // The 0.001 margin keeps a slid corner from landing on a neighbour.
            if (st <= at0 + .001 || st >= at1 - .001) throw new CommandException("A point moves between its neighbours along the line.");
            var (from, to) = (corners[(k - 1 + n) % n], corners[(k + 1) % n]);
            // The corner is placed by linear interpolation between its neighbours in plan. This
            // holds only because Movable requires both runs to be straight and collinear.
            var o0 = k == 0 ? cs[n - 1] - FeatureLines.Stations(FeatureLines.Flat(s), p => p)[^1] : at0;
            corners[k] = from + (to - from) * ((st - o0) / (at1 - o0));
        }
        var zz = Own(s);
        var gr = s.Grades.ToArray();
        bool draped = z is null;
        if (z is { } nz)
        {
            zz[k] = R(nz);
            if (k > 0) gr[k - 1] = null;
            if (s.Closed && k == 0) gr[s.Segments - 1] = null;
            // The height the grade gave the far corner is read before the grade is cleared, so
            // that corner keeps the height it showed.
            if (k < s.Segments && gr[k] is not null) //the run's grade gives way; its far end keeps the height the grade gave it where it has none of its own
            {
                var zsec = FeatureLines.CornerZ(s, FeatureLines.GroundOf(ctx.Model, e), null);
                var kk = (k + 1) % n;
                // ??= keeps a height the far corner already owns.
                zz[kk] ??= zsec[kk] is { } sz ? R(sz) : null;
                gr[k] = null;
            }
        }
        // A height makes the heights the line's own and clears its contour or drape. A move in
        // station alone keeps the kind and writes no heights.
        var body = Rewrite(e, s, corners, z is null && (s.Elevation is not null || s.Drape) ? [.. corners.Select(_ => (double?)null)] : zz, s.Rises, gr, [.. Enumerable.Range(0, n).Select(s.CurveAt)], [.. Enumerable.Range(0, n).Select(s.LockedAt)], draped);
        FeatureLines.Check(body, TerrainOf(ctx.Model, e));
        ctx.Replace(e.With(attrs: body));
    }

    /// <summary>A profile drawing's options from the arguments, clamped, with the kind's defaults where none is set.</summary>
    private static void WriteView(JsonObject attrs, JsonObject a, string kind)
    {
        if (Json.Number(a["exaggeration"]) is { } ex) attrs["exaggeration"] = Math.Clamp(ex, 1, 20);
        if (Json.Number(a["scale"]) is { } sc) attrs["scale"] = Math.Clamp(Math.Round(sc), 1, 5000);
        if (a.ContainsKey("interval"))
        {
            // Any positive interval is raised to at least 0.5; zero or less removes it.
            if (Json.Number(a["interval"]) is { } iv && iv > 0) attrs["interval"] = Math.Max(0.5, iv);
            else attrs.Remove("interval");
        }
        if (a["stations"] is JsonArray picked)
            attrs["stations"] = new JsonArray([.. picked.Select(x => Json.Number(x)).OfType<double>().Where(double.IsFinite).Distinct().Order().Select(x => (JsonNode)x)]);
        if (Json.Number(a["width"]) is { } w) attrs["width"] = Math.Clamp(w, .5, 500);
        attrs["exaggeration"] ??= kind == "cross" ? 1 : 5;
        attrs["scale"] ??= kind == "cross" ? 100 : 500;
        if (kind == "cross")
        {
            attrs["width"] ??= 10;
            // A cross view with neither an interval nor picked stations gets a default 20 m
            // interval, so it draws something.
            if (attrs["interval"] is null && attrs["stations"] is not JsonArray { Count: > 0 }) attrs["interval"] = 20;
        }
    }

    /// <summary>The cross section stations a profile drawing draws.</summary>
    public static List<double> ViewStations(Line l, JsonObject attrs) =>
        CrossStations(l, Json.Number(attrs["interval"]), (attrs["stations"] as JsonArray)?.Select(x => Json.Number(x)).OfType<double>() ?? []);

    /// <summary>A line's profile: its path in plan and the stations along it, the station its stationing starts at, its laid heights, its points and the terrain under it.</summary>
    public sealed record Line(string Kind, Entity Entity, List<Vec2> Path, double[] Stations, double Start, List<(double, double)> Laid, List<Point> Points, Entity? Terrain, bool Closed)
    {
        public double Length => Stations.Length != 0 ? Stations[^1] : 0;

        /// <summary>The point at a station of the line's stationing.</summary>
        public Vec2 At(double s) => FeatureLines.PointAt(Path, Stations, s - Start);

        /// <summary>The unit direction of the path at a station.</summary>
        public Vec2 Direction(double s)
        {
            // The station is clamped to the path, so a station off its ends takes the end run's
            // direction.
            var at = Math.Clamp(s - Start, 0, Length);
            for (int i = 1; i < Path.Count; i++)
                if (at <= Stations[i] + 1e-9 || i == Path.Count - 1)
                {
                    var d = Path[i] - Path[i - 1];
                    // A zero-length run is skipped for the next run; where every run is zero
                    // length, the direction falls back to +x.
                    if (d.Length > 1e-12) return d * (1 / d.Length);
                }
            return new Vec2(1, 0);
        }

        /// <summary>The laid height at a station along the path, interpolated, held at the ends.</summary>
        public double? ZAt(double s)
        {
            if (Laid.Count == 0) return null;
            // Heights are held at both ends rather than extrapolated.
            if (s <= Laid[0].Item1) return Laid[0].Item2;
            for (int i = 1; i < Laid.Count; i++)
                if (s <= Laid[i].Item1)
                {
                    var (s0, z0) = Laid[i - 1];
                    var (s1, z1) = Laid[i];
                    // A zero-width step takes the later height, so a jump in height is kept.
                    return s1 - s0 < 1e-12 ? z1 : z0 + (z1 - z0) * (s - s0) / (s1 - s0);
                }
            return Laid[^1].Item2;
        }
    }

    /// <summary>A profile point: its station, its height, and what the sheet may do with it.</summary>
    public sealed record Point(double Station, double Z, bool Designed, bool Locked, double Curve, bool Movable, double? Grade);
}
