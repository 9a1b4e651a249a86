using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// The drainage channels of a site. A channel is a section swept along a chain of points
/// drawn over the terrain or taken from an element it runs along. Its invert runs at a grade
/// or at a depth under its top, gullies are set at its outlets (by default at its lowest
/// point), and its solids, its cut into the terrain, its plan, its quantities and its
/// schedule are all read off that one laid-out chain.
/// </summary>
public static class Channels
{
    public const string Class = "ZensarenChannel";
    public const string Label = "Drainage channel";
    public const string Predefined = "TRENCH";
    public const string Color = "#a8a59d";
    public const string GratingColor = "#4a4c50";

    /// <summary>How far the terrain cut reaches above the channel's top.</summary>
    public const double CutAbove = 0.30;

    /// <summary>The step between stations along a channel.</summary>
    public const double Step = 0.5;

    /// <summary>The least depth a channel is cut to.</summary>
    public const double MinDepth = 0.02;

    static readonly (string key, string label)[] PartNames =
    [
        ("body", "Drainage channel"),
        ("grating", "Grating"),
        ("outlet", "Gully"),
    ];

    public static readonly string[] Kinds = ["u", "v", "slot", "grated", "swale", "profile"];

    public static readonly string[] Inverts = ["grade", "depth"];

    /// <summary>What the top of a channel is taken as: the ground, or the heights of the line it follows.</summary>
    public static readonly string[] Tops = ["surface", "line"];

    // A gully's pot: how deep it is sunk under the invert, and the thickness of its floor.
    const double PotDepth = 0.45;
    const double PotWall = 0.06;

    public static bool Is(Entity e) => e.Class == Class;

    /// <summary>A slot or grated drain, as opposed to a channel cut into the ground.</summary>
    public static bool IsDrain(string kind) => kind is "slot" or "grated";

    /// <summary>The IFC class a channel carries: a cut in the earth or a chamber element of the drainage system.</summary>
    public static string ExportClass(string kind) =>
        IsDrain(kind) ? "IfcDistributionChamberElement" : "IfcEarthworksCut";

    /// <summary>The default sizes of each section, in metres.</summary>
    public static Size Defaults(string kind) => kind switch
    {
        "v" => new Size(0.6, 0.08, 0, 0.15, 0, 0, 0),
        "slot" => new Size(0.15, 0.05, 0.08, 0.25, 0, 0.015, 0.08),
        "grated" => new Size(0.15, 0.05, 0.08, 0.2, 0.025, 0, 0),
        "swale" => new Size(0.8, 0.12, 0, 0.08, 0, 0, 0),
        // The section is drawn, apart from a depth to make it a cut.
        "profile" => new Size(0, 0, 0, CutAbove, 0, 0, 0),
        _ => new Size(0.3, 0.1, 0.1, CutAbove, 0, 0, 0),
    };

    public static Spec SpecOf(Entity e)
    {
        double N(string key, double dflt, double min) => Math.Max(min, e.NumOrNull(key) ?? dflt);
        var k = e.Str("kind");
        var kind = k is not null && Kinds.Contains(k) ? k : "u";
        var d = Defaults(kind);
        var size = new Size(
            N("width", d.Width, MinDepth), N("wall", d.Wall, 0), N("base", d.Base, 0),
            N("depth", d.Depth, MinDepth), N("grating", d.Grating, 0),
            N("slot", d.Slot, 0.005), N("neck", d.Neck, 0));
        var invert = e.Str("invert") == "grade" ? "grade" : "depth";
        var grade = e.NumOrNull("grade") ?? 0;
        var start = e.NumOrNull("startZ");
        var t = e.Str("top");
        return new Spec(kind, size, invert, grade, start, t is not null && Tops.Contains(t) ? t : null);
    }

    /// <summary>
    /// The channel's path: taken from the element it runs along when it has `along`, from its
    /// own points otherwise, each point with its height when it has one, and the notes
    /// gathered on the way.
    /// </summary>
    public static (List<Vec2> points, List<double?> z, List<string> notes) PathOf(IModelView m, Entity e)
    {
        var notes = new List<string>();
        if (e.Attrs["along"] is JsonObject along)
        {
            var trace = SiteLines.Along(m, along, notes);
            if (trace is null)
                return ([], [], notes);
            var pts = trace.Plan.ToList();
            var z = trace.Z.ToList();
            if (trace.Closed && pts.Count > 2) { pts.Add(pts[0]); z.Add(z[0]); }
            return (pts, z, notes);
        }
        var s = FeatureLines.SpecOf(e.Attrs);
        if (s.Corners.Count < 2) return ([], [], ["A channel needs two points at least."]);
        var line = FeatureLines.Line(s, s.Z);
        return (line.Select(p => p.Xy).ToList(), line.Select(p => double.IsFinite(p.Z) ? (double?)p.Z : null).ToList(), notes);
    }

    /// <summary>
    /// The chain laid out: its stations, the top and the invert at each, its outlets and its
    /// low points, and the notes on what could not be laid as asked.
    /// </summary>
    public static Laid LaidOf(IModelView m, Entity e)
    {
        var s = SpecOf(e);
        var (pts, zs, notes) = PathOf(m, e);
        var chain = new List<Vec2>();
        var kept = new List<double?>();
        for (var i = 0; i < pts.Count; i++)
        {
            // Points closer than 1e-9 m to the last kept one are dropped with their heights, so
            // chain and kept stay the same length and no segment has zero length.
            if (chain.Count != 0 && (pts[i] - chain[^1]).Length <= 1e-9) continue;
            chain.Add(pts[i]);
            kept.Add(zs[i]);
        }
        var c = new Chain(chain);
        if (c.Segments == 0)
            return new Laid(c, [], [], [], [], [], notes.Count > 0 ? notes : ["A channel needs two points at least."]);

        // The stations along every segment, without repeats where segments meet.
        var stations = new List<double>();
        for (var i = 0; i < c.Segments; i++)
            foreach (var st in c.StationsBetween(c.StationOf(i), c.StationOf(i + 1), Step))
                if (stations.Count == 0 || st - stations[^1] > 1e-9) stations.Add(st);

        // The top: the heights of the line where it has them all, the ground otherwise.
        var depth = s.Size.Depth;
        double[] vertexAt = [.. Enumerable.Range(0, chain.Count).Select(c.StationOf)];
        // Reads kept[i]!.Value, so it must only be called when every kept height is non-null; the
        // surface flag guards this.
        double AtTerrain(double st) // Interpolated between the heights of the planned points.
        {
            for (var i = 1; i < vertexAt.Length; i++)
                if (st <= vertexAt[i] + 1e-12)
                {
                    var span = vertexAt[i] - vertexAt[i - 1];
                    // A zero-length span returns the later point's height rather than dividing by
                    // zero.
                    return span < 1e-12 ? kept[i]!.Value
                        : kept[i - 1]!.Value + (kept[i]!.Value - kept[i - 1]!.Value) * (st - vertexAt[i - 1]) / span;
                }
            return kept[^1]!.Value;
        }
        // The line's own heights are used only when every kept point has one and Top is not
        // "surface"; Top null with all heights present also uses them, so a missing Top does not
        // mean the ground.
        var surface = s.Top != "surface" && kept.All(z => z is not null);
        if (s.Top == "line" && !surface)
            notes.Add("The line it follows has no heights everywhere: its top lies on the ground.");
        var top = new List<double>();
        double? last = null;
        var held = false;
        foreach (var st in stations)
        {
            double? z = surface ? AtTerrain(st) : SiteLines.Surface(m, c.PointAt(st));
            if (z is null) held = true;
            // A station with no ground under it takes the last height found, then startZ, then 0,
            // so the first station falls back to startZ when no ground precedes it.
            var at = z ?? last ?? e.NumOrNull("startZ") ?? 0;
            top.Add(at);
            last = at;
        }
        if (held) notes.Add("Part of it has no ground under it: its top there is taken from its neighbours.");

        // The invert: a grade from the start, or the top's slope held at a fixed depth.
        var z0 = s.StartZ ?? top[0] - depth;
        double start = stations[0];
        // Under a grade the invert falls Grade per metre from the first station, e.g. 0.005 over
        // 40 m drops 0.20 m; a negative grade makes it rise.
        double InvertAt(double st, int i) =>
            s.Invert == "grade" ? z0 - s.Grade * (st - start) : top[i] - depth;
        var invert = Enumerable.Select(stations, InvertAt).ToList();
        // Finds the first station whose invert lies within MinDepth of its top; only that one is
        // noted, while SectionAt and EnvelopeAt clamp every such station.
        var cut = Enumerable.FirstOrDefault(Enumerable.Range(0, invert.Count),
            i => invert[i] > top[i] - MinDepth + 1e-9, -1);
        if (cut >= 0)
            notes.Add($"Its invert reaches its top at {stations[cut]:0.00} m: " +
                      $"the channel is cut down to {MinDepth * 100:0} cm deep there; lower its start or its grade.");

        // The low points of the run.
        var lows = new List<double>();
        var runs = new List<(int from, int to)>();
        // Stations of equal invert (within 1e-9) are merged into runs, so a flat bed counts once
        // and its low point sits at the run's middle.
        for (var i = 0; i < invert.Count; i++)
            if (runs.Count > 0 && Math.Abs(invert[i] - invert[runs[^1].to]) < 1e-9) runs[^1] = (runs[^1].from, i);
            else runs.Add((i, i));
        // A single run means a level channel with no low point; ends count as low when their one
        // neighbour lies higher.
        for (var r = 0; r < runs.Count && runs.Count > 1; r++)
        {
            var bed = invert[runs[r].from];
            var ok = (r == 0 || invert[runs[r - 1].from] > bed) && (r == runs.Count - 1 || invert[runs[r + 1].from] > bed);
            if (ok) lows.Add((stations[runs[r].from] + stations[runs[r].to]) / 2);
        }

        // Stated outlets must lie on the chain within 1e-9 and are clamped onto it; non-numbers
        // are dropped.
        var outlets = e.Attrs["outlets"] is JsonArray arr
            ? arr.Select(Json.Number).OfType<double>().Where(x => x >= -1e-9 && x <= c.Length + 1e-9)
                .Select(x => Math.Clamp(x, 0, c.Length)).ToList()
            : [];
        // Only when no outlets array is stored does a gully go at the lowest invert (the first
        // such station); an empty stored array means no gullies at all.
        if (outlets.Count == 0 && stations.Count > 0 && e.Attrs["outlets"] is not JsonArray)
            outlets.Add(stations[invert.IndexOf(invert.Min())]);
        return new Laid(c, stations, top, invert, outlets, lows, notes);
    }

    /// <summary>Half the channel's outer width.</summary>
    public static double OuterHalf(Spec s, IReadOnlyList<Vec2>? profile = null) => s.Kind switch
    {
        "v" or "swale" => s.Size.Width / 2 + s.Size.Wall,
        "profile" when profile is { Count: > 0 } => Math.Max(
            Math.Abs(profile.Min(q => q.X)), Math.Abs(profile.Max(q => q.X))),
        "profile" => 0.15,
        _ => s.Size.Width / 2 + s.Size.Wall,
    };

    /// <summary>
    /// The cross-section of a channel at a station, given the heights of its top and its
    /// invert there: the body, and the grating over a grated one.
    /// </summary>
    public static List<SectionPart> SectionAt(Spec s, double t, double i, IReadOnlyList<Vec2>? profile = null)
    {
        // Clamping here keeps every section at least MinDepth deep even where the laid invert does
        // not.
        i = Math.Min(i, t - MinDepth); // The trench can never come through its top.
        var size = s.Size;
        var b = size.Width / 2;
        var w = size.Wall;
        var body = new List<Vec2>();
        switch (s.Kind)
        {
            case "v":
                body.AddRange([new(0, i - w), new(b + w, t), new(b, t), new(0, i), new(-b, t), new(-b - w, t)]);
                break;
            case "swale": // A parabola over nine points, and its lining under it.
                var surface = Enumerable.Range(0, 9)
                    .Select(q => { var x = -b + 2 * b * q / 8; return new Vec2(x, i + (t - i) * (x / b) * (x / b)); })
                    .ToList();
                var wearing = surface.Select(q => new Vec2(q.X, q.Y - w)).ToList();
                body.AddRange(surface);
                // The lining's points are added in reverse so the ring runs round the outline
                // without crossing itself.
                body.AddRange(Enumerable.Reverse(Enumerable.Range(0, 9)).Select(q => wearing[q]));
                break;
            case "slot": // A body with a narrow slot at its centreline opening into the channel below.
                var slot = Math.Max(size.Slot / 2, 0.0025);
                // The neck is held between zero and the depth less MinDepth, so the slot's
                // underside never reaches the invert.
                var neck = Math.Clamp(size.Neck, 0, Math.Max(0, t - i - MinDepth));
                var nk = t - neck;
                body.AddRange([
                    new(-b - w, i - size.Base), new(b + w, i - size.Base), new(b + w, t), new(slot, t),
                    new(slot, nk), new(b, nk), new(b, i), new(-b, i), new(-b, nk), new(-slot, nk),
                    new(-slot, t), new(-b - w, t)]);
                break;
            // A drawn profile with fewer than three points falls to the default box section.
            case "profile" when profile is { Count: >= 3 }:
                body.AddRange(profile.Select(q => new Vec2(q.X, i + q.Y)));
                break;
            default:
                body.AddRange([new(-b - w, i - size.Base), new(b + w, i - size.Base),
                               new(b + w, t), new(b, t), new(b, i), new(-b, i), new(-b, t), new(-b - w, t)]);
                break;
        }
        var parts = new List<SectionPart> { new("body", body) };
        if (s.Kind == "grated" && size.Grating > 0)
            parts.Add(new SectionPart("grating", [
                new Vec2(-b, t - size.Grating), new Vec2(b, t - size.Grating), new Vec2(b, t), new Vec2(-b, t)]));
        return parts;
    }

    /// <summary>
    /// The section of the cut the channel makes in the terrain: its outer shape, reaching
    /// <paramref name="above"/> over its top.
    /// </summary>
    public static List<Vec2> EnvelopeAt(Spec s, double t, double i, double above,
        IReadOnlyList<Vec2>? profile = null)
    {
        i = Math.Min(i, t - MinDepth);
        var size = s.Size;
        var b = OuterHalf(s, profile);
        var top = t + above;
        switch (s.Kind)
        {
            case "v":
                return [new(0, i - size.Wall), new(b, t), new(b, top), new(-b, top), new(-b, t)];
            case "swale":
                var b2 = size.Width / 2;
                var surface = Enumerable.Range(0, 9)
                    .Select(q => { var x = -b2 + 2 * b2 * q / 8; return new Vec2(x, i + (t - i) * (x / b2) * (x / b2) - size.Wall); })
                    .ToList(); // The underside of the lining.
                var env = new List<Vec2>(2 + surface.Count);
                env.AddRange(surface);
                env.Add(new Vec2(b2, top));
                env.Add(new Vec2(-b2, top));
                return env;
            case "profile" when profile is { Count: >= 3 }: // A box from the profile's lowest point up.
                // The profile's Y values are taken relative to the invert, so the box starts at
                // its lowest point under it.
                return [new(-b, i + profile.Min(q => q.Y)), new(b, i + profile.Min(q => q.Y)), new(b, top), new(-b, top)];
            default:
                return [new(-b, i - size.Base), new(b, i - size.Base), new(b, top), new(-b, top)];
        }
    }

    /// <summary>The outline of the drawn profile a profiled channel uses; null for any other kind.</summary>
    public static List<Vec2>? Profile(IModelView m, Entity e, Spec s) =>
        s.Kind == "profile" && Profiles.Of(m, e) is { } shape
            && shape.Outline() is { Count: >= 3 } outline
                ? [.. outline]
                : null;

    /// <summary>
    /// The sections lofted along each segment of the chain into solids, by part key. A part
    /// whose outline changes its number of points starts a new loft.
    /// </summary>
    static Dictionary<string, List<Solid>> Tubes(Laid l, Func<int, IReadOnlyList<SectionPart>> at)
    {
        var solids = new Dictionary<string, List<Solid>>();
        var c = l.Chain;
        for (var i = 0; i < c.Segments; i++)
        {
            var (a, b) = (c.StationOf(i), c.StationOf(i + 1));
            var stations = Enumerable.Range(0, l.Stations.Count);
            var sweep = stations.Where(k => l.Stations[k] >= a - 1e-9 && l.Stations[k] <= b + 1e-9).ToList();
            if (sweep.Count < 2) continue;
            var open = new Dictionary<(string key, int part), List<IReadOnlyList<Vec3>>>();
            void Close((string key, int part) key)
            {
                if (!open.Remove(key, out var rings)) return;
                var tube = SiteGeometry.LoftMany(rings, key.key);
                if (tube is not null) solids.Put(key.key, tube);
            }
            foreach (var k in sweep)
            {
                var st = l.Stations[k];
                var xy = c.PointAt(st);
                var across = c.Across(st, i);
                var counts = new Dictionary<string, int>();
                foreach (var part in at(k))
                {
                    // Parts with the same key are told apart by their order within a section: the
                    // first is 0, the next 1.
                    var key = (part.Key, counts[part.Key] = counts.GetValueOrDefault(part.Key, -1) + 1);
                    var ring = part.Polygon.Select(p => (xy + across * p.X).At(p.Y)).ToList();
                    // A loft needs rings of equal point count; when a count changes the open loft
                    // is closed and a new one starts.
                    if (open.TryGetValue(key, out var chain) && chain[^1].Count != ring.Count) Close(key);
                    if (!open.TryGetValue(key, out var mine)) mine = open[key] = [];
                    mine.Add(ring);
                }
            }
            foreach (var key in open.Keys.ToList()) Close(key);
        }
        return solids;
    }

    /// <summary>
    /// The square footprint of a gully at a station: as wide as the channel plus 0.1 m and
    /// never under 0.4 m, turned along the chain. Also returns that width.
    /// </summary>
    static (List<Vec2> footprint, double width) Pot(Laid l, Spec s, double station, IReadOnlyList<Vec2>? profile)
    {
        // E.g. an outer half of 0.23 m gives 0.56 m; a narrow 0.10 m half still gives 0.4 m.
        var width = Math.Max(0.4, 2 * OuterHalf(s, profile) + 0.1);
        var p = l.Chain.PointAt(station);
        var dir = l.Chain.DirectionAt(station);          // Along the chain here...
        var side = dir.Perp;                             // ...and across it.
        var half = width / 2;
        List<Vec2> footprint = [p - dir * half - side * half, p + dir * half - side * half,
                           p + dir * half + side * half, p - dir * half + side * half];
        return (footprint, width);
    }

    public static Dictionary<string, List<Solid>> Solids(IModelView m, Entity e)
    {
        var l = LaidOf(m, e);
        var s = SpecOf(e);
        if (l.Stations.Count < 2)
            return new();
        var profile = Profile(m, e, s);
        var solids = Tubes(l, k => SectionAt(s, l.Top[k], l.Invert[k], profile));
        foreach (var outlet in l.Outlets)
        {
            var (footprint, width) = Pot(l, s, outlet, profile);
            var topHere = l.TopAt(outlet);
            // The invert at the station, kept under the top by the least depth.
            var under = Math.Min(l.InvertAt(outlet), l.TopAt(outlet) - MinDepth);
            var top = topHere;
            List<Vec2> lip = Polyline2.Offset(footprint, -PotWall); // A 6 cm wall.
            var set = Prism.ExtrudeFootprint(Polygon2.EnsureCcw(footprint),
                [Polygon2.EnsureCcw(lip)], under - PotDepth, top - (under - PotDepth), "outlet");
            if (set is not null) solids.Put("outlet", set);
            // The floor fills the inset under the ring, PotWall thick.
            var wall = Prism.ExtrudeFootprint(Polygon2.EnsureCcw(lip), under - PotDepth - PotWall, PotWall, "outlet");
            if (wall is not null) solids.Put("outlet", wall);
            if (IsDrain(s.Kind)) // The pot's grating, at its top.
            {
                var gr = Math.Max(MinDepth, s.Size.Grating);
                var grate = Prism.ExtrudeFootprint(Polygon2.EnsureCcw(lip), top - gr, gr, "grating");
                if (grate is not null) solids.Put("grating", grate);
            }
        }
        return solids;
    }

    static void Put(this Dictionary<string, List<Solid>> o, string key, Solid s) =>
        (o.TryGetValue(key, out var l) ? l : o[key] = []).Add(s);

    public static List<Solid> Cutters(IModelView m, Entity e, double above = CutAbove)
    {
        var l = LaidOf(m, e);
        var s = SpecOf(e);
        if (l.Stations.Count < 2)
            return [];
        var profile = Profile(m, e, s);
        var solids = Tubes(l, k =>
            [new SectionPart("cut", EnvelopeAt(s, l.Top[k], l.Invert[k], above, profile))]).Values.SelectMany(x => x).ToList();
        foreach (var outlet in l.Outlets)
        {
            var footprint = Pot(l, s, outlet, profile).footprint;
            var top = l.TopAt(outlet) + above;
            // The gully's cut reaches down to the underside of the pot's floor, the same depth the
            // solids use.
            var under = Math.Min(l.InvertAt(outlet), l.TopAt(outlet) - MinDepth) - PotDepth - PotWall;
            var cut = Prism.ExtrudeFootprint(Polygon2.EnsureCcw(footprint), under, top - under, "cut");
            if (cut is not null)
                solids.Add(cut);
        }
        return solids;
    }

    public static IEnumerable<Entity> Of(IModelView m, string terrainId) =>
        m.OfClass(Class).Where(e => e.Str("terrain") == terrainId);

    /// <summary>The channels whose extent, widened by their half width and a margin, meets the outline's bounding box.</summary>
    public static IEnumerable<Entity> Over(IModelView m, IReadOnlyList<Vec2> outline)
    {
        if (outline.Count < 3) yield break;
        var minX = outline.Min(p => p.X); var minY = outline.Min(p => p.Y);
        var maxX = outline.Max(p => p.X); var maxY = outline.Max(p => p.Y);
        foreach (var e in m.OfClass(Class))
        {
            var l = LaidOf(m, e);
            if (l.Stations.Count < 2) continue;
            // The margin is 0.5 m past the half width; the section's drawn profile is not used
            // here, so a profiled channel takes the 0.15 m fallback.
            var reach = OuterHalf(SpecOf(e)) + 0.5; // Its half width, plus a margin.
            var pts = l.Chain.Path;
            if (pts.Max(p => p.X) + reach < minX || pts.Min(p => p.X) - reach > maxX ||
                pts.Max(p => p.Y) + reach < minY || pts.Min(p => p.Y) - reach > maxY) continue;
            yield return e;
        }
    }

    public static ElementGeometry Geometry(Entity e, IModelView m, IServices a)
    {
        var l = LaidOf(m, e);
        if (l.Stations.Count < 2)
            return new(Array.Empty<GeometryPart>(), null, null, l.Notes.Count > 0 ? l.Notes : ["A channel needs two points at least."]);
        var s = SpecOf(e);
        var solids = Solids(m, e);
        var mat = e.Str("material");
        var gratingMat = e.Str("gratingMaterial");
        var parts = new List<GeometryPart>();
        foreach (var (key, name) in PartNames)
            if (solids.TryGetValue(key, out var ss) && ss.Count > 0)
            {
                var mid = key == "grating" ? gratingMat : mat; // The gully wears the channel's material.
                var material = mid is null ? key == "grating" ? GratingColor : Color : Materials.ColorOf(m, mid);
                parts.Add(new GeometryPart(name, material, Paths.Combine(ss, key), mid, key));
            }
        var points = new List<Vec2> { l.Chain.Path[0], l.Chain.Path[^1] };
        return new ElementGeometry(parts, Plan(m, e, l, s), points, l.Notes.Count > 0 ? l.Notes : null);
    }

    /// <summary>
    /// The channel in plan: its two outer edges, the lines of its section (the slot, the axis
    /// of a swale or the inner edges), ticks across a grated one, and each gully as a closed
    /// square with its diagonals.
    /// </summary>
    static List<PlanItem> Plan(IModelView m, Entity e, Laid l, Spec s)
    {
        var c = l.Chain;
        var profile = Profile(m, e, s);
        var half = OuterHalf(s, profile);
        List<PlanItem> plan =
        [
            new PlanItem("heavy", false, c.Offset(half, 0.01), 0, 2, null, null, null),
            new PlanItem("heavy", false, c.Offset(-half, 0.01), 0, 2, null, null, null),
        ];
        switch (s.Kind)
        {
            case "slot":
                var slot = Math.Max(s.Size.Slot / 2, 0.0025);
                plan.Add(new PlanItem("symbol", false, c.Offset(slot, 0.01), 0, 2, null, null, null));
                plan.Add(new PlanItem("symbol", false, c.Offset(-slot, 0.01), 0, 2, null, null, null));
                break;
            case "swale":
                plan.Add(new PlanItem("symbol", false, c.Axis(0.01), 0, 2, null, null, null));
                break;
            case "profile":
                break;
            default:
                var width = s.Size.Width / 2;
                plan.Add(new PlanItem("symbol", false, c.Offset(width, 0.01), 0, 2, null, null, null));
                plan.Add(new PlanItem("symbol", false, c.Offset(-width, 0.01), 0, 2, null, null, null));
                if (s.Kind == "grated")
                {
                    // Ticks at least 0.1 m apart, and never more than about 2000 along the
                    // channel, e.g. a 300 m channel gets them every 0.15 m.
                    var spacing = Math.Max(0.1, c.Length / 2000);
                    for (var st = spacing / 2; st < c.Length; st += spacing)
                    {
                        var at = c.PointAt(st);
                        var cross = c.DirectionAt(st).Perp;
                        plan.Add(new PlanItem("symbol", false, [at + cross * width, at - cross * width], 0, 2, null, null, null));
                    }
                }
                break;
        }
        foreach (var outlet in l.Outlets)
        {
            var pot = Pot(l, s, outlet, profile).footprint;
            plan.Add(new PlanItem("heavy", true, pot, 0, 2, null, null, null)); // The pot, closed.
            plan.Add(new PlanItem("symbol", false, [pot[0], pot[2]], 0, 2, null, null, null)); // And its diagonals.
            plan.Add(new PlanItem("symbol", false, [pot[1], pot[3]], 0, 2, null, null, null));
        }
        return plan;
    }

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        if (g is null) yield break;
        var l = LaidOf(m, e);
        if (l.Stations.Count < 2) yield break;
        var s = SpecOf(e);
        var depths = l.Stations.Select((_, i) => l.Top[i] - l.Invert[i]).ToList();
        // above: 0 measures the earth down from the top only; the usual cutter reaches CutAbove
        // over it.
        var excavation = Cutters(m, e, above: 0).Sum(Measure.Volume); // The cut up to the channel's top, nothing above it.
        var bodyVolume = g.Parts.Where(p => p.Key == "body").Sum(p => Measure.Volume(p.Solid));
        yield return new("Zensaren_ChannelQuantities",
        [
            new Quantity("Length", l.Length, "LENGTH", "Length"),
            new Quantity("Volume", bodyVolume, "VOLUME", "Volume"),
            new Quantity("ExcavationVolume", excavation, "VOLUME", "Excavation"),
            new Quantity("GratingLength", s.Kind == "grated" ? l.Length : 0, "LENGTH", "Grating"),
            new Quantity("StartInvert", l.Invert[0], "LENGTH", "Invert at start"),
            new Quantity("EndInvert", l.Invert[^1], "LENGTH", "Invert at end"),
            new Quantity("Fall", l.Invert[0] - l.Invert[^1], "LENGTH", "Fall"),
            new Quantity("MinDepth", depths.Min(), "LENGTH", "Least depth"),
            new Quantity("MaxDepth", depths.Max(), "LENGTH", "Greatest depth"),
            new Quantity("Outlets", l.Outlets.Count, "COUNT", "Gullies"),
        ]);
    }

    /// <summary>A value rounded to nine decimals, as stored.</summary>
    static double Rounded(double v) => Math.Round(v, 9);

    static void Apply(ICommandContext ctx, JsonObject attrs, JsonObject a)
    {
        var m = ctx.Model;
        if (a["kind"] is { } kindNode)
        {
            var kind = (string?)kindNode;
            if (kind is null || !Kinds.Contains(kind))
                throw new CommandException("A channel is " + string.Join(", ", Kinds) + ".");
            // Sizes stored for another kind are dropped so the new kind starts from its defaults;
            // the same kind keeps them.
            if (attrs["kind"]?.ToString() != kind) // A new section takes its own default sizes.
                foreach (var key in new[] { "width", "wall", "base", "depth", "grating", "slot", "neck" })
                    attrs.Remove(key);
            attrs["kind"] = kind;
        }
        foreach (var key in new[] { "width", "wall", "base", "depth", "grating", "slot", "neck" })
            if (a[key] is not null)
            {
                // Sizes run 0 to 5 m here, while SpecOf further raises width and depth to at least
                // MinDepth and slot to 0.005.
                if (Json.Number(a[key]) is not { } n || n < 0 || n > 5)
                    throw new CommandException($"A channel's {key} is between 0 and 5 m.");
                attrs[key] = Rounded(n);
            }
        var invert = (string?)a["invert"];
        if (invert is not null)
        {
            if (!Inverts.Contains(invert))
                throw new CommandException("A channel's invert runs at a grade or at a depth under its top.");
            attrs["invert"] = invert;
        }
        if (a["grade"] is { } gradeNode)
        {
            var gradeVal = TopSurface.Grade(gradeNode);
            if (gradeVal is null)
                throw new CommandException("A grade is a fraction (0.005), a percentage (0.5 %) or one in n (1:200).");
            const double maxGrade = 0.5;
            if (Math.Abs(gradeVal.Value) > maxGrade)
                throw new CommandException("A channel's grade is at most 50 %.");
            attrs["grade"] = Rounded(gradeVal.Value);
            // A grade given without an invert switches the channel to run at that grade.
            if ((string?)a["invert"] is null) attrs["invert"] = "grade";
        }
        if (a.ContainsKey("startZ"))
        {
            if (Json.Number(a["startZ"]) is { } z)
                attrs["startZ"] = Rounded(z); // Its height at the start; taken from its top if none is stated.
            else attrs.Remove("startZ");
        }
        if (a.ContainsKey("top"))
        {
            var t = (string?)a["top"];
            if (t is not null && Tops.Contains(t))
                attrs["top"] = t;
            else attrs.Remove("top");
        }
        if (a.ContainsKey("outlets"))
        {
            if (a["outlets"] is JsonArray o)
                attrs["outlets"] = new JsonArray([.. o.Select(Json.Number).OfType<double>().Where(x => x >= 0).Select(x => (JsonNode)Rounded(x))]);
            else attrs.Remove("outlets"); // An outlet at the lowest point.
        }
        if (a["along"] is { } along)
        {
            // The channel runs along an element instead of its own points.
            attrs["along"] = SiteLines.AlongArg(m, along);
            attrs.Remove("points");
            attrs.Remove("arcs");
        }
        else if (a["points"] is not null)
        {
            var (pts, zs) = FeatureLines.ReadPoints(a["points"]); // Each point with its own height, if it has one.
            if (pts.Count < 2)
                throw new CommandException("A channel needs two points at least.");
            attrs["points"] = FeatureLines.PointsJson(pts, zs);
            if (a["arcs"] is JsonArray arcs) attrs["arcs"] = arcs.DeepClone();
            else attrs.Remove("arcs");
            attrs.Remove("along");
        }
        if (a.ContainsKey("profileId"))
        {
            var profileId = (string?)a["profileId"];
            if (profileId is not null && profileId.Length > 0)
            {
                var shape = Spatial.Require(m, profileId, "ZensarenProfile");
                Profiles.Assign(attrs, Profiles.Read(shape) ?? throw new CommandException($"„{shape.Name}” has no outline."), shape.Id);
                // Assigning a profile forces the kind to "profile"; clearing it sends a profiled
                // channel back to "u".
                attrs["kind"] = "profile";
            }
            else
            {
                attrs.Remove("profileId");
                attrs.Remove("profile");
                if (attrs["kind"]?.ToString() == "profile") attrs["kind"] = "u";
            }
        }
        var kindNow = (string?)attrs["kind"] ?? "u";
        if (kindNow == "profile" && attrs["profile"] is null)
            throw new CommandException("A channel of a drawn profile needs the profile: give its profileId.");
        var mat = (string?)a["material"];
        if (mat is { Length: > 0 })
        {
            attrs["material"] = Materials.Ensure(ctx, mat, "#a5a29b").Id;
            attrs.Remove("materialAuto");
        }
        else if (attrs["material"] is null || attrs["materialAuto"] is JsonValue)
        {
            attrs["material"] = DefaultMaterial(ctx, kindNow).Id;
            attrs["materialAuto"] = true;
        }
        var gratingMat = (string?)a["gratingMaterial"];
        if (gratingMat is { Length: > 0 })
            attrs["gratingMaterial"] = Materials.Ensure(ctx, gratingMat, GratingColor).Id;
        else if (attrs["gratingMaterial"] is null && IsDrain(kindNow))
            attrs["gratingMaterial"] = Materials.Ensure(ctx, "Cast iron grating", GratingColor).Id;
        attrs["exportAs"] = ExportClass(kindNow); // What the BIM file says: a cut in the earth, or an object in the system.
    }

    /// <summary>The material a channel of a kind gets when none is given.</summary>
    static Entity DefaultMaterial(ICommandContext ctx, string kind) => kind switch
    {
        "slot" or "grated" => Materials.Ensure(ctx, "Polymer concrete", "#8f8c86"),
        "swale" => Materials.Ensure(ctx, "Cobbles", "#9b938a"),
        _ => Materials.Ensure(ctx, "Concrete channel", "#a5a29b"),
    };

    public static JsonObject Add(ICommandContext ctx, JsonObject a)
    {
        if (a["points"] is null && a["along"] is null)
            throw new CommandException("A channel runs along points drawn or along an element: give points or along.");

        var attrs = new JsonObject { ["kind"] = "u" };
        Apply(ctx, attrs, a);

        var n = ctx.Model.OfClass(Class).Count() + 1;
        // The probe has the stored attributes but is never added, only used to check the path
        // resolves before an id is taken.
        var probe = new Entity("probe", Class, ((string?)a["name"])?.Trim() is { Length: > 0 } nm ? nm : $"Drainage channel {n}",
            (JsonObject)attrs.DeepClone(), Predefined);
        var (pts, _, notes) = PathOf(ctx.Model, probe);
        if (pts.Count < 2)
            throw new CommandException(notes.FirstOrDefault() ?? "A channel needs two points at least.");

        // A standalone channel has no terrain; otherwise the one named, or the one under its points.
        Entity? terrain = a["standalone"] is JsonValue sv && sv.TryGetValue<bool>(out var standalone) && standalone
            ? null
            : (string?)a["terrainId"] is { Length: > 0 } tid ? Terrains.Require(ctx.Model, tid) : SiteLines.TerrainUnder(ctx.Model, pts);
        if (terrain is not null) attrs["terrain"] = terrain.Id;
        var channel = new Entity(ctx.NewId(), Class, probe.Name, attrs, Predefined);
        ctx.Add(channel);
        var storeyId = (string?)a["storeyId"]
            ?? (terrain is not null ? Spatial.StoreyOf(ctx.Model, terrain.Id)?.Id : null)
            ?? (Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id) ?? throw new CommandException("The project has no storey.");
        Spatial.Contain(ctx, storeyId, channel.Id);

        var outp = new JsonObject { ["id"] = channel.Id };
        if (terrain is not null) outp["terrainId"] = terrain.Id;
        // The channel is read back from the model so notes come from what was stored, including
        // its terrain.
        var laid = LaidOf(ctx.Model, ctx.Model.Get(channel.Id)).Notes;
        if (laid.Count > 0) outp["notes"] = new JsonArray([.. laid.Select(x => (JsonNode)x)]);
        return outp;
    }

    // The channel's laid-out values for the properties pane.
    sealed class Props : INodeProps
    {
        public void Add(Entity e, IModelView m, JsonObject props)
        {
            if (!Is(e)) return;
            var l = LaidOf(m, e);
            if (l.Stations.Count < 2) return;
            props["length"] = Math.Round(l.Length, 6);
            props["startInvert"] = Math.Round(l.Invert[0], 6);
            props["endInvert"] = Math.Round(l.Invert[^1], 6);
            props["startTop"] = Math.Round(l.Top[0], 6);
            props["endTop"] = Math.Round(l.Top[^1], 6);
            var depths = l.Stations.Select((_, i) => l.Top[i] - l.Invert[i]).ToList();
            props["minDepth"] = Math.Round(depths.Min(), 6);
            props["maxDepth"] = Math.Round(depths.Max(), 6);
            props["outletStations"] = new JsonArray([.. l.Outlets.Select(x => (JsonNode)Math.Round(x, 6))]);
            props["lowStations"] = new JsonArray([.. l.Lows.Select(x => (JsonNode)Math.Round(x, 6))]);
            if (l.Notes.Count > 0) props["notes"] = new JsonArray([.. l.Notes.Select(x => (JsonNode)x)]);
            if (e.Str("terrain") is { } t) props["terrainId"] = t;
        }

    }

    /// <summary>Registers the channel class, its geometry, quantities, services, catalogue and commands.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, Label,
        [
            new("kind", "Section", "choice", null, null, Kinds),
            new("width", "Width", "length", MinDepth, 5),
            new("depth", "Depth", "length", MinDepth, 5),
            new("invert", "Invert", "choice", null, null, Inverts),
        ], Color));
        r.Geometry(Class, Geometry);
        r.Quantities(Class, Quantities);
        Generator.SymbolicInPlan.Add(Class);
        SitePlans.SiteClasses.Add(Class);
        r.Service<INodeProps>(new Props());
        r.Service<IElementPlacement>(new LinePlacement(Class));
        r.Service<IElementRise>(new Rise());
        r.Service<IScheduleSource>(new Schedule());
        // The default sizes of each kind of section.
        r.Catalog("channelKinds", new JsonArray([.. Kinds.Select(k =>
        {
            var d = Defaults(k);
            return (JsonNode)new JsonObject
            {
                ["key"] = k, ["width"] = d.Width, ["wall"] = d.Wall, ["base"] = d.Base, ["depth"] = d.Depth,
                ["grating"] = d.Grating, ["slot"] = d.Slot, ["drain"] = IsDrain(k),
            };
        })]));
        r.Command("addChannel", Label, Add);
        r.Command("updateChannel", "Change drainage channel", (ctx, args) =>
        {
            var m = ctx.Model;
            var e = Spatial.Require(m, (string?)args["id"], Class);
            var attrs = e.CloneAttrs();
            Apply(ctx, attrs, args);
            // Standalone drops the channel's terrain; otherwise a terrainId given replaces it.
            if (args["standalone"] is JsonValue sv && sv.TryGetValue<bool>(out var standalone) && standalone) attrs.Remove("terrain");
            else if ((string?)args["terrainId"] is { Length: > 0 } tid) attrs["terrain"] = Terrains.Require(m, tid).Id;
            var snapshot = ((string?)args["name"])?.Trim() is { Length: > 0 } name ? name : null;
            ctx.Replace(e.With(snapshot, attrs));
            return null;
        });
    }

    sealed class Rise : IElementRise
    {
        public bool Handles(Entity e) => Is(e);
        // A channel on a grade is lifted by lifting where it starts.
        // A channel held at a depth under its top has nothing to lift.
        public bool Lift(ICommandContext ctx, Entity e, double dz)
        {
            if (SpecOf(e).Invert != "grade") return false;
            var attrs = e.CloneAttrs();
            // With no startZ the current first invert is lifted instead, so the stored start then
            // holds the new height.
            attrs["startZ"] = Rounded((SpecOf(e).StartZ ?? LaidOf(ctx.Model, e).Invert.FirstOrDefault()) + dz);
            ctx.Replace(e.With(null, attrs));
            return true;
        }
    }

    /// <summary>One row to the channel: its section, length, grade or depth, inverts, volumes and grating.</summary>
    sealed class Schedule : IScheduleSource
    {
        public string Kind => "channel";
        public string Label => "Drainage channel schedule";
        public ScheduleGrid Grid(IQueryContext q)
        {
            var m = q.Model;
            var rows = new List<IReadOnlyList<string>>();
            foreach (var e in m.OfClass(Class))
            {
                var l = LaidOf(m, e);
                if (l.Stations.Count < 2) continue;
                var s = SpecOf(e);
                var set = q.Quantities(e.Id).FirstOrDefault(x => x.Name == "Zensaren_ChannelQuantities");
                double Arg(string name) => set?.Quantities.FirstOrDefault(x => x.Name == name)?.Value ?? 0;
                var depth = s.Invert == "grade" ? $"{Fmt(s.Grade * 100, "0.0#")} %" : $"{Fmt(s.Size.Depth * 100, "0.#")} cm deep";
                rows.Add([e.Name, s.Kind, Fmt(l.Length), depth, Fmt(l.Invert[0], "0.000"),
                          Fmt(l.Invert[^1], "0.000"), Fmt(Arg("Volume"), "0.000"),
                          Fmt(Arg("ExcavationVolume"), "0.000"), s.Kind == "grated" ? Fmt(l.Length) : ""]);
            }
            return new(Label, ["Name", "Section", "Length (m)", "Grade", "Start invert", "End invert",
                               "Volume (m³)", "Excavation (m³)", "Grating (m)"], rows);
        }

        static string Fmt(double v, string f = "0.00") => v.ToString(f, CultureInfo.InvariantCulture);
    }

    public sealed record Size(double Width, double Wall, double Base, double Depth, double Grating, double Slot, double Neck);

    public sealed record Spec(string Kind, Size Size, string Invert, double Grade, double? StartZ, string? Top);

    public sealed record Laid(Chain Chain, List<double> Stations, List<double> Top, List<double> Invert,
        List<double> Outlets, List<double> Lows, List<string> Notes)
    {
        public double Length => Chain.Length;

        public double TopAt(double s) => Lerp(Top, s);

        public double InvertAt(double s) => Lerp(Invert, s);

        double Lerp(List<double> v, double s)
        {
            if (Stations.Count == 0) return 0;
            if (s <= Stations[0]) return v[0];
            for (var i = 1; i < Stations.Count; i++)
                if (s <= Stations[i] + 1e-12)
                {
                    var span = Stations[i] - Stations[i - 1];
                    return span < 1e-12 ? v[i] : v[i - 1] + (v[i] - v[i - 1]) * (s - Stations[i - 1]) / span;
                }
            return v[^1];
        }
    }
}
