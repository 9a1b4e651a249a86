using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

public static class Terrains
{
    public const string Predefined = "TERRAIN";
    public const string Color = "#7a9a5a";
    public const string BoundaryKey = "boundary";
    public const string BoundaryArcs = "boundaryArcs";

    // Built surfaces per entity; the content table lets an entity whose
    // inputs did not change reuse the surface already built for them.
    private static readonly ConditionalWeakTable<Entity, Terrain> Cache = [];
    private static readonly ConditionalWeakTable<Entity, Terrain> ExistingCache = [];
    private static readonly ConditionalWeakTable<Entity, Terrain> BaseCache = [];

    // The attributes that shape the proposed surface.
    private static readonly string[] SurfaceKeys =
        ["points", "faces", "breaklines", "sculpts", "datum", "boundary",
            "boundaryArcs", "featureLines"];

    // The attributes that shape the existing ground.
    private static readonly string[] ExistingKeys =
        ["points", "faces", "existingPoints", "existingFaces", "breaklines", "datum", "boundary",
            "boundaryArcs"];

    private static readonly Dictionary<string, Terrain> ByContent = [];

    /// <summary>
    /// A terrain's surface, shared by every entity whose shaping attributes
    /// hash alike, so equal inputs are triangulated once.
    /// </summary>
    private static Terrain Built(Entity x, bool sculpted, bool features = true)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each key is hashed with its JSON text and a newline, so a missing attribute hashes as
        // "key=" and differs from any present value.
        foreach (var key in sculpted ? SurfaceKeys : ExistingKeys)
            if (features || key != "featureLines")
                hash.AppendData(Encoding.UTF8.GetBytes(key + "=" + x.Attrs[key]?.ToJsonString() + "\n"));
        // The prefix keeps the three surface kinds apart: with features off, "b" and "s" hash the
        // same keys but build different surfaces, and the existing surface hashes another key set.
        var seed = (sculpted ? features ? "s" : "b" : "e") + Convert.ToHexString(hash.GetHashAndReset());
        // The lookup and the store take the lock separately, so two threads may both build the
        // same surface; the later store wins and both results are equal.
        lock (ByContent)
            if (ByContent.TryGetValue(seed, out var kept)) return kept;
        var terrain = BuildTerrain(x, sculpted, features);
        lock (ByContent)
        {
            // A crude bound on memory: past 32 surfaces the whole table is dropped rather than
            // evicting one, so every entry is rebuilt on next use.
            if (ByContent.Count >= 32) ByContent.Clear();
            ByContent[seed] = terrain;
        }
        return terrain;
    }

    /// <summary>
    /// Validated index lists of a triangle array, null when absent (old
    /// documents carry none) or not a list of valid index triples. A single
    /// bad or non-integral index falls back to Delaunay, so well-formed data
    /// is trusted as is.
    /// </summary>
    private static List<int>? Faces(JsonNode? node, int count)
    {
        if (node is not JsonArray faces || faces.Count == 0) return null;
        var flat = new List<int>(faces.Count * 3);
        foreach (var triangle in faces)
        {
            // A triangle that is not exactly three entries long rejects the whole list.
            if (triangle is not JsonArray three || three.Count != 3) return null;
            foreach (var corner in three)
            {
                var number = Json.Number(corner);
                // An index must be a whole number within [0, count); one outside it rejects the
                // whole list, so the caller triangulates afresh.
                if (number is null || number < 0 || number >= count || number != Math.Floor(number.Value)) return null;
                flat.Add((int)number.Value);
            }
        }
        return flat;
    }

    public static JsonArray FacesJson(IEnumerable<(int, int, int)> faces) => new(
        faces.Select(f => (JsonNode)new JsonArray(f.Item1, f.Item2, f.Item3)).ToArray());

    public static List<(int A, int B, int C)> FacesOf(Entity e) =>
        Faces(e.Attrs["faces"], Points(e).Count) is { } flat
            ? [.. Enumerable.Range(0, flat.Count / 3).Select(i => (flat[i * 3], flat[i * 3 + 1], flat[i * 3 + 2]))]
            : [];

    private static Tin FromFaces(IReadOnlyList<Vec3> pts, List<int> faces, double datum)
    {
        // Heights are stored relative to the datum: a point at 105.2 over a datum of 100 becomes
        // 5.2.
        var flat = pts.SelectMany(p => new[] { p.X, p.Y, p.Z - datum }).ToList();
        return Tin.FromMesh(flat, faces);
    }

    /// <summary>
    /// The asked contour interval, metres, never finer than
    /// <see cref="MinInterval"/>; null when none was asked.
    /// </summary>
    public const double MinInterval = 0.05;
    public const string ParcelArcs = "parcelArcs";
    public const int MaxContourLevels = 2000;
    public const int MaxGridPoints = 2500;

    /// <summary>
    /// For example, an asked 0.01 becomes 0.05; 0.5 stays 0.5.
    /// </summary>
    public static double? Interval(double? asked) => asked is { } a ? Math.Max(MinInterval, a) : null;

    public static bool IsTerrain(Entity e) =>
        e.Class == "IfcGeographicElement" && e.PredefinedType == Predefined;

    public static List<Vec3> Points(Entity e) => PointLists.Xyz(e.Attrs["points"], true);

    /// <summary>What the ground was before the sculpt: the survey, field heights included.</summary>
    public static List<Vec3> ExistingPoints(Entity e) =>
        e.Attrs["existingPoints"] is JsonArray a && a.Count >= 3 ? PointLists.Xyz(a, true) : Points(e);

    public static JsonArray PointsJson(IEnumerable<Vec3> pts) => new(
        pts.Select(p => (JsonNode)new JsonArray(p.X, p.Y, p.Z)).ToArray());

    public static IReadOnlyList<Vec2> BoundaryOutline(Entity e) =>
        ArcOutline.BuiltOf(e, BoundaryKey, BoundaryArcs);

    public static JsonObject NewAttrs(ICommandContext ctx, IEnumerable<Vec3> points, double datum,
        double? interval = null, double? majorEvery = null, double? depth = null)
    {
        var mat = Materials.Ensure(ctx, "Earth", Color);
        return new JsonObject
        {
            ["points"] = PointsJson(points), ["datum"] = datum,
            ["interval"] = Interval(interval) ?? Defaults.Interval,
            ["majorEvery"] = majorEvery ?? Defaults.MajorEvery,
            ["depth"] = depth ?? Defaults.Depth,
            ["material"] = mat.Id
        };
    }

    public static Entity Require(IModelView m, string? id)
    {
        var e = m.Get(id ?? "");
        if (e is null || !IsTerrain(e)) throw new CommandException("There is no such terrain.");
        return e;
    }

    public static IEnumerable<Entity> All(IModelView m) =>
        m.OfClass("IfcGeographicElement").Where(IsTerrain);

    /// <summary>
    /// The terrain whose surface is under a point, for the tools that play on
    /// it; null when the point is over none.
    /// </summary>
    public static Entity? Under(IModelView m, Vec2 p) =>
        All(m).FirstOrDefault(t => Of(t).ElevationAt(p.X, p.Y) is not null);

    /// <summary>
    /// Puts the project's ±0.00 at a terrain's datum while the project base
    /// still sits at elevation zero, and says so; null when the datum is zero
    /// or not finite, the base already has an elevation, or there is no project.
    /// </summary>
    public static string? AdoptAltitude(ICommandContext ctx, double datum)
    {
        // Elevations within 1e-12 of zero count as unset, so a base at 0.0 can still take the
        // datum.
        if (Math.Abs(datum) < 1e-9 || !double.IsFinite(datum) ||
            Math.Abs(Location.Base(ctx.Model).Elevation) > 1e-12) return null;
        var project = Spatial.Project(ctx.Model);
        if (project is null) return null;
        var attrs = project.CloneAttrs();
        // The location is deep-cloned before editing so the project's own attributes are not
        // changed before Replace.
        JsonObject location = attrs["location"] is JsonObject l ? (JsonObject)l.DeepClone() : [];
        JsonObject placement = location["base"] is JsonObject p ? p : [];
        placement["elevation"] = datum;
        // The placement is cloned again because a node already held by one JSON parent cannot be
        // added to another.
        location["base"] = placement.DeepClone();
        attrs["location"] = location;
        ctx.Replace(project.With(attrs: attrs));
        return "The project's ±0.00 is now at the terrain's datum, altitude " +
               datum.ToString("0.00", CultureInfo.InvariantCulture) + " (Manage → Location).";
    }

    public static Terrain Of(Entity e) => Cache.GetValue(e, x => Built(x, true, true));

    /// <summary>The survey alone, and so what the ground was before the sculpt.</summary>
    public static Terrain Existing(Entity e) => ExistingCache.GetValue(e, x => Built(x, false, true));

    /// <summary>The proposed surface without its feature lines, gradings and shifts.</summary>
    public static Terrain Base(Entity e) =>
        e.Attrs["featureLines"] is not null
            ? BaseCache.GetValue(e, x => Built(x, true, false))
            : Of(e);

    public static List<double[]> SlopeTags(Entity e) =>
        e.Attrs["slopes"] is JsonArray a
            ? [.. a.OfType<JsonArray>().Select(r => r.Select(v => Json.Number(v) ?? double.NaN).ToArray()).Where(r => (r.Length == 2 || r.Length == 4) && r.All(double.IsFinite))]
            : [];

    /// <summary>
    /// A subregion a terrain carries: its outline, arcs and material; drawn
    /// in plan and bodied in 3D over the terrain's surface.
    /// </summary>
    public sealed record Subregion(string Id, string Name, IReadOnlyList<Vec2> Contour, double[] Arcs, string Material);

    public static List<Subregion> SubregionsOf(Entity e)
    {
        if (e.Attrs["subregions"] is not JsonArray raw) return [];
        var result = new List<Subregion>();
        foreach (var r in raw.OfType<JsonObject>())
        {
            var contour = PointLists.Xy(r["contour"]);
            if (contour.Count < 3) continue;
            result.Add(new Subregion(
                r["id"]?.GetValue<string>() ?? $"sr{result.Count + 1}",
                r["name"]?.GetValue<string>() ?? $"Subregion {result.Count + 1}",
                contour,
                ArcOutline.Rises(r["arcs"], contour.Count),
                r["material"]?.GetValue<string>() ?? ""));
        }
        return result;
    }

    /// <summary>Where the spot levels stand.</summary>
    public static IReadOnlyList<Vec2> Spots(Entity e) => Contour(e, "spots");

    public static IReadOnlyList<(Vec2 At, string? Datum)> SpotLevels(Entity e) =>
        [.. (e.Attrs["spots"] as JsonArray)?.OfType<JsonArray>()
            .Select(a => (At: Args.TryPoint(a), Datum: a.Count > 2 && a[2] is JsonValue v && v.TryGetValue<string>(out var d) ? LevelDatum.ModeOf(d) : null))
            .Where(x => x.At is not null).Select(x => (x.At!.Value, x.Datum))
        ?? []];

    public static JsonArray SpotJson(Vec2 at, string? datum)
    {
        var mode = LevelDatum.ModeOf(datum);
        return mode is null ? new JsonArray(at.X, at.Y) : new JsonArray(at.X, at.Y, mode);
    }

    /// <summary>The breaklines the surface passes through, each of two points or more.</summary>
    public static List<IReadOnlyList<Vec3>> Breaklines(Entity e) =>
        e.Attrs["breaklines"] is JsonArray a
            ? [.. a.OfType<JsonArray>().Select(l => PointLists.Xyz(l, true)).Where(l => l.Count >= 2)]
            : [];

    // -------- earthworks ----------------------------------------------------

    /// <summary>
    /// The platforms cut into a terrain; ditches are earthworks cuts too, but
    /// not pads.
    /// </summary>
    public static IEnumerable<Entity> Pads(IModelView m, string terrainId) =>
        m.RelatedOf(terrainId, "IfcRelVoidsElement").Where(o => o.Class == "IfcEarthworksCut" && !Ditches.Is(o));

    public static IEnumerable<Entity> DitchesOf(IModelView m, string terrainId) =>
        m.RelatedOf(terrainId, "IfcRelVoidsElement").Where(Ditches.Is);

    public static IEnumerable<Entity> PathsOf(IModelView m, string terrainId) =>
        m.RelatedOf(terrainId, "IfcRelVoidsElement").Where(o => o.Class == "IfcPavement");

    public static Entity? TerrainOf(IModelView m, string padId) =>
        m.RelatingOf(padId, "IfcRelVoidsElement");

    public static IReadOnlyList<Vec2> Contour(Entity e, string key = "contour") => PointLists.Xy(e.Attrs[key]);

    public static JsonArray ContourJson(IEnumerable<Vec2> pts) => new(
        pts.Select(p => (JsonNode)new JsonArray(p.X, p.Y)).ToArray());

    /// <summary>
    /// An outline argument with its arcs, checked: straight outlines by
    /// <see cref="CheckOutline"/>, arced ones by the arc outline rules.
    /// </summary>
    public static (IReadOnlyList<Vec2>, double[]?) OutlineArg(JsonObject a, double[]? was, string what = "A platform")
    {
        var pts = Args.Points(a);
        var arcs = ArcOutline.RisesArg(a["arcs"], pts.Count, was);
        if (arcs is null) return (CheckOutline(pts, what), null);
        var (outline, rises) = ArcOutline.Check(pts, arcs, what, null, true);
        return (outline, rises);
    }

    /// <summary>
    /// An outline without repeated points or a closing duplicate, enclosing
    /// an area without crossing itself, counter-clockwise.
    /// </summary>
    public static IReadOnlyList<Vec2> CheckOutline(IReadOnlyList<Vec2> pts, string what = "A platform")
    {
        var ring = new List<Vec2>();
        foreach (var p in pts)
        {
            // A point within 1e-6 of the last kept one is dropped; the negated comparison also
            // drops a point whose distance is NaN.
            if (ring.Count != 0 && !((p - ring[^1]).Length > 1e-6)) continue;
            ring.Add(p);
        }
        // A closing point repeating the first is removed, so a ring given closed and one given
        // open check alike.
        if (ring.Count > 1 && (ring[0] - ring[^1]).Length <= 1e-6) ring.RemoveAt(ring.Count - 1);
        // Fewer than three distinct points, or an area under 1e-6, is rejected as enclosing
        // nothing.
        if (ring.Count < 3 || Math.Abs(Polygon2.SignedArea(ring)) < 1e-6)
            throw new CommandException(what + " needs an outline that encloses an area.");
        if (!ArcOutline.Simple(ring))
            throw new CommandException(ArcOutline.Crossing(what));
        return Polygon2.EnsureCcw(ring).ToList();
    }

    /// <summary>
    /// A uniform grid over breakline edges, for finding which edge a survey point lies on without
    /// scanning them all.
    /// </summary>
    private sealed class LineIndex
    {
        private readonly Dictionary<(long, long), List<(int Seq, Vec3 A, Vec3 B)>> _cells = [];
        private readonly double _cell;

        private LineIndex(List<IReadOnlyList<Vec3>> lines)
        {
            var edges = new List<(Vec3 A, Vec3 B)>();
            foreach (var l in lines)
                for (int i = 0; i + 1 < l.Count; i++) edges.Add((l[i], l[i + 1]));
            // The cell is the mean plan edge length, at least 1e-3, so most edges span a few cells
            // and a zero-length set still gives a usable size.
            _cell = Math.Max(edges.Count > 0 ? edges.Average(e => (e.B.Xy - e.A.Xy).Length) : 1, 1e-3);
            for (int seq = 0; seq < edges.Count; seq++)
            {
                var (a, b) = edges[seq];
                // Each edge is entered in every cell its bounding box, widened by 1e-3, touches,
                // so a point near a cell border still finds it.
                for (long cx = C(Math.Min(a.X, b.X) - 1e-3); cx <= C(Math.Max(a.X, b.X) + 1e-3); cx++)
                    for (long cy = C(Math.Min(a.Y, b.Y) - 1e-3); cy <= C(Math.Max(a.Y, b.Y) + 1e-3); cy++)
                        (_cells.TryGetValue((cx, cy), out var cell) ? cell : _cells[(cx, cy)] = []).Add((seq, a, b));
            }
        }

        public static LineIndex? Of(List<IReadOnlyList<Vec3>> lines) => lines.Count > 0 ? new LineIndex(lines) : null;

        /// <summary>The height a vertex is pinned to where it lies on a breakline; null where none does.</summary>
        public double? HeightAt(Vec3 p)
        {
            if (!_cells.TryGetValue((C(p.X), C(p.Y)), out var candidates)) return null;
            // Candidates are tried in breakline order, so where two breaklines pass through a
            // point the earlier one sets its height.
            foreach (var (_, a, b) in candidates.OrderBy(x => x.Seq))
            {
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                if (len2 < 1e-12) continue;
                double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
                // Only the segment counts, not its extension beyond either end.
                if (t is < 0 or > 1) continue;
                double ex = a.X + dx * t - p.X, ey = a.Y + dy * t - p.Y;
                // The point must lie within 1 mm (squared distance 1e-6) of the line in plan; its
                // height is then interpolated along the edge.
                if (ex * ex + ey * ey <= 1e-6) return a.Z + (b.Z - a.Z) * t;
            }
            return null;
        }
        private long C(double v) => (long)Math.Floor(v / _cell);
    }

    private static Terrain BuildTerrain(Entity x, bool sculpted, bool features = true)
    {
        double datum = x.Num("datum");
        var pts = Points(x);
        // "Plain" means the points attribute is the ground to triangulate: always for a proposed
        // surface, and for the existing one when no separate survey of at least three points is
        // stored.
        bool plain = sculpted || !(x.Attrs["existingPoints"] is JsonArray ep && ep.Count >= 3);
        if (!plain)
        {
            // The cast holds because plain is false only when existingPoints is an array of three
            // or more.
            var faces = Faces(x.Attrs["existingFaces"], ((JsonArray)x.Attrs["existingPoints"]!).Count);
            if (faces is not null)
                return new Terrain(FromFaces(ExistingPoints(x), faces, datum));
        }
        var stored = Faces(x.Attrs["faces"], pts.Count);
        var shown = stored is null ? null : FromFaces(pts, stored, datum);
        var lines = Breaklines(x);
        var onTerrain = sculpted && features ? FeatureLines.OnTerrain(x) : [];
        var sculpts = sculpted ? Sculpt.Of(x) : [];
        var boundary = BoundaryOutline(x);
        // The stored faces are used as they are only when nothing reshapes the surface and every
        // point is used by some face; otherwise the triangulation is rebuilt.
        if (shown is not null && lines.Count == 0 && onTerrain.Count == 0 && sculpts.Count == 0 &&
            plain && stored!.Distinct().Count() == pts.Count)
        {
            // With a boundary the stored surface is clipped to it; a boundary that leaves nothing
            // falls back to the whole stored surface.
            var exact = boundary.Count >= 3 ? SubregionSurface(new Terrain(shown), boundary) : null;
            return new Terrain(exact ?? shown);
        }
        {
            // Breaklines come first, each run of stations tied by
            // constraint edges the triangulation keeps.
            var seed = new List<Vec3>();
            var tinSeed = new List<(int, int)>();
            foreach (var l in lines)
                for (int i = 0; i < l.Count; i++)
                {
                    // Each consecutive pair of stations becomes a constraint edge; the index pair
                    // refers to the seed list as it grows, so order of adds must match.
                    if (i > 0) tinSeed.Add((seed.Count - 1, seed.Count));
                    seed.Add(l[i]);
                }
            // Indices below this are breakline stations; from here to featureEnd lie the
            // feature-line stations.
            int survey = seed.Count;
            // Feature lines on the terrain follow, split where they meet,
            // and keep the survey points within their tolerance out.
            FeatureLines.Near? nearLine = null;
            if (onTerrain.Count > 0)
            {
                foreach (var line in FeatureLines.Split([.. onTerrain.Select(f => f.Item1)], out int _))
                    for (int i = 0; i < line.Count; i++)
                    {
                        if (i > 0) tinSeed.Add((seed.Count - 1, seed.Count));
                        seed.Add(line[i]);
                    }
                nearLine = new FeatureLines.Near(onTerrain.Select(f => (f.Item1, f.Item2)));
            }
            int featureEnd = seed.Count;
            // Survey points under a covering or inside a grading are left out.
            var areas = sculpted && features ? FeatureLines.Areas(x) : [];
            var existing = plain ? pts : ExistingPoints(x);
            var onLineIndex = LineIndex.Of(lines);
            var shifts = sculpted && features ? FeatureLines.Shifts(x) : [];
            var near = existing
                .Where(p => nearLine?.Within(p.Xy) != true && !FeatureLines.InAreas(areas, p.Xy))
                .ToList();
            seed.AddRange(near.Select(p =>
            {
                var height = onLineIndex?.HeightAt(p);
                // A survey point on a breakline takes the breakline's height; shifts are not
                // applied to it.
                if (height is not null) return p with { Z = height.Value };
                return shifts.Count > 0 ? p with { Z = p.Z + FeatureLines.ShiftAt(shifts, p.Xy) } : p;
            }));
            // The datum is taken off only here, after breakline heights and shifts are applied in
            // absolute terms.
            var final = seed.Select(p => p with { Z = p.Z - datum }).ToList();
            if (sculpts.Count > 0)
            {
                // The feature lines keep their heights through the sculpt.
                var surveyPinned = final.GetRange(survey, featureEnd - survey);
                final = Sculpt.Apply(final, tinSeed, sculpts);
                for (int i = 0; i < surveyPinned.Count; i++)
                    final[survey + i] = surveyPinned[i];
                // The sculpt may bring points near a feature line again, so the filter is rerun on
                // everything after the feature stations.
                if (nearLine is not null) final = [.. final.Where((p, i) => i < featureEnd || !nearLine.Within(p.Xy) && !FeatureLines.InAreas(areas, p.Xy))];
            }
            // The band comes from the base surface, which is built without feature lines, so this
            // does not recurse into the same build.
            if (shifts.Count > 0) final.AddRange(FeatureLines.Band(shifts, Base(x),
                near, p => (nearLine?.Within(p) ?? false) || FeatureLines.InAreas(areas, p)));
            var tin = Tin.Delaunay(final, tinSeed, boundary.Count >= 3 ? boundary : null);
            if (shown is not null && tin.Triangles.Count > 0)
            {
                // Only the triangles whose centroid lies over the stored
                // surface are kept, when any are.
                var within = new Terrain(shown);
                var example = tin;
                // Triangles whose centroid falls outside the stored surface are dropped; if all
                // would be, the full triangulation stays.
                var keep = example.Triangles.Where(tr =>
                {
                    var a = example.Points[tr.Item1]; var b = example.Points[tr.Item2]; var c = example.Points[tr.Item3];
                    return within.ElevationAt((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3) is not null;
                }).ToList();
                if (keep.Count > 0) tin = Tin.Compact(example.Points, keep);
            }
            return new Terrain(tin);
        }
    }

    /// <summary>The terrain's outer edge as one ring of plan points, walked along its boundary edges.</summary>
    public static List<Vec2> BoundaryLoop(Terrain t)
    {
        var boundary = t.Boundary();
        if (boundary.Count == 0) return [];
        // Each boundary vertex maps to the first edge leaving it; where a vertex starts several
        // edges, the others are ignored.
        var next = boundary.GroupBy(e => e.Item1).ToDictionary(g => g.Key, g => g.First().Item2);
        var ring = new List<Vec2>(); var start = boundary[0].Item1; int cur = start;
        // The walk stops at the start, at a dead end, or once it has taken more steps than there
        // are edges, so a broken boundary cannot loop forever.
        do { ring.Add(t.Tin.Points[cur].Xy); cur = next.GetValueOrDefault(cur, -1); } while (cur >= 0 && cur != start && ring.Count <= boundary.Count);
        return ring;
    }

    /// <summary>
    /// The terrain as a closed solid: its surface over a flat bottom at
    /// <paramref name="baseZ"/>, walled along its boundary edges.
    /// </summary>
    public static Solid? Body(Terrain t, double baseZ)
    {
        var tin = t.Tin;
        if (tin.Triangles.Count == 0) return null;
        var remap = new Dictionary<int, int>();
        var top = new List<Vec3>();
        // Only vertices used by a triangle are kept, renumbered in first-use order, so unused TIN
        // points add no stray vertices.
        int V(int idx) { if (!remap.TryGetValue(idx, out int v)) { v = top.Count; remap[idx] = v; top.Add(tin.Points[idx]); } return v; }
        var faces = tin.Triangles.Select(tr => (V(tr.Item1), V(tr.Item2), V(tr.Item3))).ToList();
        int off = top.Count;
        var pts = new List<Vec3>(off * 2);
        pts.AddRange(top);
        foreach (var p in top) pts.Add(new Vec3(p.X, p.Y, baseZ));
        var tris = new List<(int A, int B, int C)>(faces.Count * 2 + off * 2);
        tris.AddRange(faces);
        // The bottom copies reverse the winding so they face down.
        foreach (var (a, b, c) in faces) tris.Add((off + a, off + c, off + b));
        foreach (var (a, b) in t.Boundary())
        {
            var ia = remap[a]; var ib = remap[b];
            // Each boundary edge becomes two wall triangles between its top and bottom copies.
            tris.Add((ia, off + ia, ib)); tris.Add((ib, off + ia, off + ib));
        }
        return SolidFromMesh.Build(pts, tris, "terrain");
    }

    /// <summary>The ground parts of an element's rebuilt list, for the report's earthworks section.</summary>
    public static IReadOnlyList<Earthwork> EarthworksOf(ElementGeometry g) =>
        Works.TryGetValue(g, out var list) ? list : [];

    /// <summary>One terrain's grading earthwork, cut and fill.</summary>
    public static (double Cut, double Fill) SculptEarthworkOf(ElementGeometry g) =>
        SculptWorks.TryGetValue(g, out var v) ? (v.Cut, v.Fill) : (0, 0);

    /// <summary>
    /// A grading's cut and fill between the existing and the proposed ground:
    /// by solid booleans where the library is there, else summed over a grid
    /// of cells across the proposed surface. Nothing where the terrain has no
    /// sculpts, no separate existing survey and no feature lines.
    /// </summary>
    private static (double Cut, double Fill) ComputeSculptEarthwork(Entity e, Terrain existing, Terrain proposed, double baseZ, IServices? services)
    {
        // Nothing to measure unless the ground was sculpted, a separate existing survey exists, or
        // feature lines change it.
        if (Sculpt.Of(e).Count <= 0 && !(e.Attrs["existingPoints"] is JsonArray ep && ep.Count >= 3) &&
            e.Attrs["featureLines"] is null) return (0, 0);

        var booleans = services?.Get<ISolidBooleans>();
        if (booleans is not null)
        {
            var eSolid = Body(existing, baseZ);
            if (eSolid is not null)
            {
                var pSolid = Body(proposed, baseZ);
                if (pSolid is not null)
                {
                    try
                    {
                        // Cut is the existing body minus the proposed one, fill the reverse; both
                        // bodies share the same base so the bottoms cancel.
                        var cutSolid = booleans.Difference(eSolid, [pSolid], "cut");
                        double cutVol = cutSolid is not null ? Measure.Volume(cutSolid) : 0;
                        var fillSolid = booleans.Difference(pSolid, [eSolid], "fill");
                        double fillVol = fillSolid is not null ? Measure.Volume(fillSolid) : 0;
                        return (cutVol, fillVol);
                    }
                    catch (InvalidOperationException) { }
                }
            }
        }

        var (min, max) = proposed.Bounds;
        // About 80 cells across the longer side, at least 0.25 m: a 200 m site gives 2.5 m cells
        // of 6.25 m².
        double cell = Math.Max(Math.Max(max.X - min.X, max.Y - min.Y) / 80.0, 0.25);
        double cut = 0, fill = 0;
        double area = cell * cell;
        foreach (var (_, far) in Analysis.Cells(proposed, cell))
        {
            if (proposed.ElevationAt(far.X, far.Y) is not { } pz) continue;
            if (existing.ElevationAt(far.X, far.Y) is not { } ez) continue;
            double diff = pz - ez;
            // Proposed above existing is fill, below is cut; each cell counts its difference times
            // the full cell area.
            if (diff > 0) fill += diff * area; else cut += -diff * area;
        }
        return (cut, fill);
    }

    /// <summary>
    /// The bottom of a terrain's body: its depth (2 m unless set, never less
    /// than 0.1 m) below the lowest point of the proposed or existing ground.
    /// </summary>
    public static double BaseZ(Entity e)
    {
        var proposed = Of(e);
        var existing = Existing(e);
        double lowest = existing.Tin.Triangles.Count <= 0
            ? proposed.Bounds.Item1.Z
            : Math.Min(proposed.Bounds.Item1.Z, existing.Bounds.Item1.Z);
        // The depth is at least 0.1 m; with no depth set, a lowest point of 4.3 gives a base of
        // 2.3.
        return lowest - Math.Max(e.NumOrNull("depth") ?? 2, 0.1);
    }

    /// <summary>
    /// The pads of a terrain with the shapes they level it to: the platform,
    /// the heights its cut and fill reach and their slope rings; a pad whose
    /// slope would cross itself carries the problem instead.
    /// </summary>
    public static List<PadShape> PadShapes(IModelView m, Entity e, Terrain t, double baseZ) =>
        [.. Pads(m, e.Id).Select(p => Shape(p, t, baseZ)).OfType<PadShape>()];

    private static PadShape? Shape(Entity pad, Terrain t, double baseZ)
    {
        var outline = ArcOutline.BuiltOf(pad, "contour", "arcs");
        if (outline.Count < 3) return null;
        var holes = OutlineHoles.Built(pad);
        double z = pad.Num("elevation");
        // A pad with holes gets no slopes; its cut and fill stand vertical.
        double cutSlope = holes.Count == 0 ? Math.Max(0, pad.Num("cutSlope")) : 0;
        double fillSlope = holes.Count == 0 ? Math.Max(0, pad.Num("fillSlope")) : 0;
        // One metre above the highest ground reached, so the cut body clears the surface.
        double top = (Reached(t, outline, z, cutSlope, true) ?? z) + 1;
        // One metre below the lowest ground reached, but never below the terrain's base.
        double bottom = Math.Max(baseZ, (Reached(t, outline, z, fillSlope, false) ?? z) - 1);
        // The ring moves out from the outline by rise times slope: a 3 m rise at 1:2 gives 6 m.
        var cutRing = cutSlope > 0 && z < top ? Polyline2.Offset(outline, -(top - z) * cutSlope) : null;
        var fillRing = fillSlope > 0 && z > bottom ? Polyline2.Offset(outline, -(z - bottom) * fillSlope) : null;
        string? problem = null;
        if (cutRing is not null && Folded(outline, cutRing))
            problem = BatterProblem(pad, "cut", cutSlope, (top - z) * cutSlope);
        else if (fillRing is not null && Folded(outline, fillRing))
            problem = BatterProblem(pad, "fill", fillSlope, (z - bottom) * fillSlope);
        return new(pad, outline, z, holes, top, cutRing, bottom, fillRing, problem);
    }

    /// <summary>
    /// The highest (or lowest) ground a pad's slope may reach: over the
    /// triangles under the outline, and those around it with a corner on the
    /// outline or beyond the slope's reach from it.
    /// </summary>
    private static double? Reached(Terrain t, IReadOnlyList<Vec2> outline, double z, double slope, bool up)
    {
        var (low, high) = t.Bounds;
        // How far out the slope can reach at most: the rise to the terrain's highest (or from its
        // lowest) point times the slope.
        double slack = slope * Math.Max(0, up ? high.Z - z : z - low.Z);
        var lo = new Vec2(outline.Min(p => p.X) - slack, outline.Min(p => p.Y) - slack);
        var hi = new Vec2(outline.Max(p => p.X) + slack, outline.Max(p => p.Y) + slack);
        var tin = t.Tin;
        var taken = new Dictionary<int, bool>();
        bool Contributes(int v)
        {
            if (taken.TryGetValue(v, out bool kept)) return kept;
            var p = tin.Points[v];
            double d = Polygon2.Contains(outline, p.Xy)
                ? 0
                : Enumerable.Range(0, outline.Count).Min(
                    i => Polyline2.SegmentDistance(p.Xy, outline[i], outline[(i + 1) % outline.Count]));
            // A vertex counts when it lies on or in the outline, or stands high (low) enough that
            // the slope from the platform reaches it, with a metre of slack.
            bool wins = d <= 1e-9 || slope > 0 && (up ? p.Z > z + d / slope - 1 : p.Z < z - d / slope + 1);
            return taken[v] = wins;
        }
        var inside = t.TrianglesIn(new Vec2(outline.Min(p => p.X), outline.Min(p => p.Y)),
            new Vec2(outline.Max(p => p.X), outline.Max(p => p.Y))).ToHashSet();
        double? extreme = null;
        foreach (var i in t.TrianglesIn(lo, hi))
        {
            var (a, b, f) = tin.Triangles[i];
            if (!inside.Contains(i) && !Contributes(a) && !Contributes(b) && !Contributes(f)) continue;
            foreach (var v in new[] { a, b, f })
                extreme = extreme is not { } e ? tin.Points[v].Z : up ? Math.Max(e, tin.Points[v].Z) : Math.Min(e, tin.Points[v].Z);
        }
        return extreme;
    }

    private static bool Folded(IReadOnlyList<Vec2> outline, IReadOnlyList<Vec2> ring)
    {
        for (int i = 0; i < outline.Count; i++)
        {
            int j = (i + 1) % outline.Count;
            // An offset edge turned back against its outline edge means the offset folded over
            // that edge.
            if (Vec2.Dot(ring[j] - ring[i], outline[j] - outline[i]) <= 1e-12) return true;
        }
        return !ArcOutline.Simple(ring);
    }

    private static string BatterProblem(Entity pad, string which, double slope, double reach) =>
        $"{pad.Name}: its {which} slope (1:{slope:0.##}) runs {reach:0.##} m out, too far for its outline's inner corners: " +
        "the slope would cross itself, so the platform is not levelled. Give it a steeper slope (a smaller N) or a simpler outline.";

    public sealed record PadShape(Entity Pad, IReadOnlyList<Vec2> Outline, double Z, IReadOnlyList<IReadOnlyList<Vec2>> Holes, double Top,
        IReadOnlyList<Vec2>? CutRing, double Bottom, IReadOnlyList<Vec2>? FillRing, string? Problem)
    {
        public bool Inside(Vec2 p) => Polygon2.Contains(Outline, p) && !Holes.Any(h => Polygon2.Contains(h, p));

        /// <summary>
        /// The pad's designed height at a plan point over ground at
        /// <paramref name="g"/>: its platform inside it, the cut or fill
        /// slope outside where the ground is beyond it; null elsewhere and
        /// where the pad has a problem.
        /// </summary>
        public double? DesignedAt(Vec2 p, double g)
        {
            if (Problem is not null) return null;
            if (Inside(p)) return Z;
            // The cut slope applies only where the ground stands above the sloped face at that
            // point.
            if (g > Z && CutRing is not null && Side(CutRing, Top, p) is { } cAt && g > cAt) return cAt;
            if (g < Z && FillRing is not null && Side(FillRing, Bottom, p) is { } fAt && g < fAt) return fAt;
            return null;
        }

        private double? Side(IReadOnlyList<Vec2> ring, double zRing, Vec2 p)
        {
            int n = Outline.Count;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Each side band is split into two triangles, platform edge below and ring edge
                // above, and the first one containing the point gives its height.
                if (Planar(Outline[i], Z, Outline[j], Z, ring[j], zRing, p) is { } below) return below;
                if (Planar(Outline[i], Z, ring[j], zRing, ring[i], zRing, p) is { } above) return above;
            }
            return null;
        }

        private static double? Planar(Vec2 a, double za, Vec2 b, double zb, Vec2 c, double zc, Vec2 p)
        {
            double den = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
            if (Math.Abs(den) < 1e-12) return null;
            double w1 = ((b.Y - c.Y) * (p.X - c.X) + (c.X - b.X) * (p.Y - c.Y)) / den;
            double w2 = ((c.Y - a.Y) * (p.X - c.X) + (a.X - c.X) * (p.Y - c.Y)) / den;
            double w3 = 1 - w1 - w2;
            // Barycentric weights, accepted when all are non-negative within 1e-9, so points on a
            // shared edge still count.
            return w1 >= -1e-9 && w2 >= -1e-9 && w3 >= -1e-9 ? w1 * za + w2 * zb + w3 * zc : null;
        }
    }

    /// <summary>
    /// The contour interval drawn: the asked one (0.5 m unless set), coarsened
    /// to a multiple of it where more than <see cref="MaxContourLevels"/>
    /// levels would be needed over the terrain's height; zero where none is.
    /// </summary>
    public static double DrawnInterval(Entity e, Terrain t)
    {
        double asked = e.NumOrNull("interval") ?? Defaults.Interval;
        if (!(asked > 0) || t.Tin.Triangles.Count == 0) return 0;
        var (min, max) = t.Bounds;
        double levels = (max.Z - min.Z) / asked;
        // Coarsened by a whole factor: a 100 m rise at 0.01 needs 10000 levels, so the interval
        // becomes 0.05.
        return levels <= MaxContourLevels ? asked : asked * Math.Ceiling(levels / MaxContourLevels);
    }

    /// <summary>
    /// The cut/fill grid spacing written: the asked one, coarsened to a
    /// multiple of it until at most <see cref="MaxGridPoints"/> values are
    /// written; null where none is asked or it is under 0.5 m.
    /// </summary>
    public static double? DrawnGrid(Entity e, Terrain t)
    {
        if (e.NumOrNull("cutFillGrid") is not { } asked || asked < 0.5 || t.Tin.Triangles.Count == 0) return null;
        var (min, max) = t.Bounds;
        double Count(double g) =>
            (Math.Floor(max.X / g + 1e-9) - Math.Ceiling(min.X / g - 1e-9) + 1) *
            (Math.Floor(max.Y / g + 1e-9) - Math.Ceiling(min.Y / g - 1e-9) + 1);
        // The square root gives a first guess, since the count scales with the square of the
        // spacing; the loop then steps up until the count fits.
        int factor = Math.Max(1, (int)Math.Floor(Math.Sqrt(Count(asked) / MaxGridPoints)));
        while (Count(asked * factor) > MaxGridPoints) factor++;
        return asked * factor;
    }

    private static IEnumerable<string> DrawnNotes(Entity e, Terrain t)
    {
        double asked = e.NumOrNull("interval") ?? Defaults.Interval;
        double drawn = DrawnInterval(e, t);
        // The small factor keeps rounding from reporting an unchanged interval as coarsened.
        if (drawn > asked * 1.000000001)
            yield return $"Contours every {asked:0.###} m would be more than {MaxContourLevels} lines over this terrain's height: they are drawn every {drawn:0.###} m.";
        if (e.NumOrNull("cutFillGrid") is { } grid && DrawnGrid(e, t) is { } written && written > grid * 1.000000001)
            yield return $"A cut/fill grid every {grid:0.###} m would write more than {MaxGridPoints} values: it is written every {written:0.###} m.";
    }

    /// <summary>
    /// A terrain's body, its pads levelled and its ditches, paths, hardscapes,
    /// channels and kerbs cut into it, with its subregions and analysis
    /// overlay as parts, its plan, its problems and its earthworks.
    /// </summary>
    public static ElementGeometry Geometry(Entity e, IModelView m, IServices? services)
    {
        var t = Of(e);
        if (t.Tin.Triangles.Count == 0)
            return new([], null, null, ["The terrain needs at least three points that are not in a line."]);
        var existing = Existing(e);
        var baseZ = BaseZ(e);
        var base_ = Body(t, baseZ);
        if (base_ is null)
            return new([], null, null, ["The terrain's surface could not be closed into a solid."]);
        var (cutVol, fillVol) = existing.Tin.Triangles.Count > 0
            ? ComputeSculptEarthwork(e, existing, t, baseZ, services)
            : (0.0, 0.0);
        var problems = new List<string>(DrawnNotes(e, t));
        if (e.Attrs["featureLines"] is not null)
        {
            if (FeatureLines.Covered(e) is var hidden and > 0)
                problems.Add($"{hidden} survey point(s) lie under a hardscape: they are left out of the triangulation, the ground there is its top.");
            if (FeatureLines.Graded(e) is var graded and > 0)
                problems.Add($"{graded} survey point(s) lie inside a grading: they are left out of the triangulation, the ground there is the grading's.");
            if (FeatureLines.Dropped(e) is var dropped and > 0)
                problems.Add($"{dropped} survey point(s) lie within a feature line's tolerance of it: they are left out of the triangulation, the line holds there.");
            foreach (var (at, a, b) in FeatureLines.Clashes(e).Take(10))
                problems.Add($"Feature lines cross at ({at.At.X:0.00}, {at.At.Y:0.00}) at different heights: " +
                     $"{m.Get(a)?.Name ?? "one"} holds {at.Held:0.000}, {m.Get(b)?.Name ?? "the other"} would be {at.Other:0.000} and bends to it.");
        }
        var works = new List<Earthwork>();
        // Each pad cuts the ground down to its platform and fills up to it.
        var pads = PadShapes(m, e, t, baseZ);
        if (pads.Count > 0)
        {
            if (services?.Get<ISolidBooleans>() is { } csg)
            {
                foreach (var pad in pads)
                {
                    if (pad.Problem is { } answer)
                    {
                        problems.Add(answer);
                        continue;
                    }
                    double z = pad.Z, top = pad.Top, bottom = pad.Bottom;
                    var outline = pad.Outline;
                    var holes = pad.Holes;
                    try
                    {
                        var cutFace = z < top
                            ? pad.CutRing is { } cut ? SlopedPrism(outline, z, cut, top, "cut") : Prism.ExtrudeFootprint(outline, holes, z, top - z, "cut")
                            : null;
                        var fillFace = z > bottom
                            ? pad.FillRing is { } fill ? SlopedPrism(fill, bottom, outline, z, "fill") : Prism.ExtrudeFootprint(outline, holes, bottom, z - bottom, "fill")
                            : null;
                        // Cut volume is measured before the body is changed, so it counts only
                        // ground the pad removes.
                        double cutReal = cutFace is not null && csg.Intersection(base_, cutFace) is { } cutSolid ? Measure.Volume(cutSolid) : 0;
                        double fillReal = 0;
                        if (fillFace is not null)
                        {
                            double fillInGround = csg.Intersection(base_, fillFace) is { } fillSolid ? Measure.Volume(fillSolid) : 0;
                            // Fill is the part of the fill body not already inside the ground.
                            fillReal = Math.Max(0, Measure.Volume(fillFace) - fillInGround);
                        }
                        if (cutFace is not null)
                            base_ = csg.Difference(base_, [cutFace], "terrain") ?? base_;
                        // A fill that adds nothing is not unioned, which spares a boolean on each
                        // pad.
                        if (fillFace is not null && fillReal > 1e-9)
                            base_ = csg.Union([base_, fillFace], "terrain") ?? base_;
                        works.Add(new(pad.Pad.Id, cutReal, fillReal));
                    }
                    catch (InvalidOperationException solve)
                    {
                        problems.Add($"{pad.Pad.Name}: could not be levelled ({solve.Message}).");
                    }
                }
            }
            else
                problems.Add("Platforms need the boolean library (manifold), missing here.");
        }
        // Ditches, paths, hardscapes, channels and kerbs cut this terrain too.
        var cutters = Enumerable.Concat(
            Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(
                DitchesOf(m, e.Id).Select(d => (d, Ditches.Cutters(d, t, m))),
                PathsOf(m, e.Id).Select(p => (p, Paths.GroundCutters(m, p)))),
                Hardscapes.Of(m, e.Id).Select(h => (h, Hardscapes.GroundCutters(m, h)))),
                Channels.Of(m, e.Id).Select(ch => (ch, Channels.Cutters(m, ch, 0.3)))),
                KerbLines.Of(m, e.Id).Select(k => (k, KerbLines.Solids(m, k).Select(x => x.Item2).ToList())))
            .Where(x => x.Item2.Count > 0).ToList();
        if (cutters.Count > 0)
        {
            if (services?.Get<ISolidBooleans>() is { } csg)
            {
                foreach (var (owner, inputs) in cutters)
                {
                    // Each feature's own volume in the ground, then one subtraction.
                    try
                    {
                        double sum = 0;
                        foreach (var o in inputs)
                            if (csg.Intersection(base_, o) is { } o3) sum += Measure.Volume(o3);
                        // Several inputs are unioned into one cutter; if the union fails the
                        // inputs are subtracted one by one.
                        var single = inputs.Count <= 1 ? inputs[0] : csg.Union(inputs, "cutter") ?? inputs[0];
                        base_ = csg.Difference(base_, inputs.Count <= 1 || single == inputs[0] ? inputs : [single], "terrain") ?? base_;
                        works.Add(new(owner.Id, sum, 0));
                    }
                    catch (InvalidOperationException solve)
                    {
                        problems.Add($"{owner.Name}: could not be cut into the ground ({solve.Message}).");
                    }
                }
            }
            else
                problems.Add("Ditches, paths and hardscapes need the boolean library (manifold), missing here.");
        }
        var material = e.Str("material");
        var parts = new List<GeometryPart>
        {
            new("Ground", Materials.ColorOf(m, material) == "#c9ced6" ? Color : Materials.ColorOf(m, material), base_, material, "ground") { LodKeepsEdges = true }
        };
        // Each subregion is its own thin body over the surface.
        foreach (var sr in SubregionsOf(e))
            if (SubregionPart(t, sr, m) is { } srPart) parts.Add(srPart);
        var analysis = e.Str("analysis");
        if (analysis is not null and not "none" && Analysis.Of(m, e, analysis) is { } result)
            parts.AddRange(Analysis.Overlay(result));
        var g = new ElementGeometry(parts,
            Plan(e, t, [.. pads.Select(p => (p.Outline, p.Z, p.Holes))], [.. DitchesOf(m, e.Id)],
                FeatureLines.CoveringAreas(e)),
            null, problems.Count > 0 ? problems : null);
        // Keyed by the geometry object, so the figures live as long as that geometry does and are
        // found again by the quantities.
        Works.AddOrUpdate(g, works);
        SculptWorks.AddOrUpdate(g, new(cutVol, fillVol));
        return g;
    }

    /// <summary>
    /// A terrain's contours as plan lines at the drawn interval, every
    /// majorEvery-th level (5 unless set) a major one, cut where they pass
    /// over the given areas and shifted so the altitude falls on a level.
    /// </summary>
    public static IEnumerable<PlanItem> ContourItems(Entity e, Terrain t,
        IReadOnlyList<(IReadOnlyList<Vec2> Parcel, IReadOnlyList<IReadOnlyList<Vec2>> Holes)> padAreas, double altitude = 0)
    {
        double interval = DrawnInterval(e, t);
        int major = Math.Max(1, (int)Math.Round(e.NumOrNull("majorEvery") ?? Defaults.MajorEvery));
        if (!(interval > 0)) yield break;
        double shift = ContourShift(altitude, interval);
        foreach (var z in shift == 0 ? t.Levels(interval) : t.Levels(interval, shift))
        {
            // Levels count from the altitude, so majors fall on true multiples of interval ×
            // majorEvery, not on multiples of the shifted local height.
            double level = (altitude == 0 ? z : z + altitude) / interval / major;
            var kind = Math.Abs(level - Math.Round(level)) < 1e-6 ? "contourMajor" : "contour";
            foreach (var chain in ChainedContours(t, z, padAreas))
                yield return new(kind, false, chain);
        }
    }

    /// <summary>
    /// How far the contour levels are shifted so the given altitude falls on
    /// one, in [0, step); zero where it already does, or where the step or
    /// the altitude is not usable.
    /// </summary>
    public static double ContourShift(double altitude, double step)
    {
        if (!(step > 0) || !double.IsFinite(altitude)) return 0;
        // The remainder of the altitude over the step: altitude 102.3 at step 0.5 gives a shift of
        // 0.3.
        double r = altitude - Math.Floor(altitude / step) * step;
        // Remainders within 1e-9 of zero or of the step count as on a level.
        return r < 1e-9 || step - r < 1e-9 ? 0 : r;
    }

    /// <summary>
    /// The terrain's contour at a level, cut where it passes over the given
    /// areas (holes excepted) and joined into runs by shared endpoints.
    /// </summary>
    public static List<List<Vec2>> ChainedContours(Terrain t, double z, IEnumerable<(IReadOnlyList<Vec2> Parcel, IReadOnlyList<IReadOnlyList<Vec2>> Holes)> pads) =>
        Chain([.. t.Contour(z).SelectMany(s => Outside(s.Item1, s.Item2, pads))]);

    private static List<PlanItem> Plan(Entity e, Terrain t, List<(IReadOnlyList<Vec2> Parcel, double Z, IReadOnlyList<IReadOnlyList<Vec2>> Holes)> pads, List<Entity> ditches,
        List<List<Vec2>>? covered = null)
    {
        List<(IReadOnlyList<Vec2> Parcel, IReadOnlyList<IReadOnlyList<Vec2>> Holes)> padAreas =
            [.. pads.Select(x => (x.Parcel, x.Holes)), .. (covered ?? []).Select(a => ((IReadOnlyList<Vec2>)a, (IReadOnlyList<IReadOnlyList<Vec2>>)[]))];
        var items = ContourItems(e, t, padAreas, 0).ToList();
        foreach (var (a, b) in t.Boundary())
            items.Add(new("terrainEdge", false, [new(t.Tin.Points[a].X, t.Tin.Points[a].Y), new(t.Tin.Points[b].X, t.Tin.Points[b].Y)]));
        // Pads: heavy lines on their outlines and holes alike.
        foreach (var (parcel, _, holes) in pads)
        {
            items.Add(new("heavy", true, parcel));
            items.AddRange(holes.Select(h => new PlanItem("heavy", true, h)));
        }
        foreach (var sr in SubregionsOf(e))
            items.Add(new("symbol", true, ArcOutline.Points(sr.Contour, sr.Arcs)));
        foreach (var d in ditches)
            items.AddRange(Ditches.Plan(d));
        return items;
    }

    private static Solid? SlopedPrism(IReadOnlyList<Vec2> bottomRing, double z0, IReadOnlyList<Vec2> topRing, double z1, string tag)
    {
        int n = bottomRing.Count;
        if (n < 3 || topRing.Count != n || z1 <= z0 + 1e-9) return null;
        var pts = new List<Vec3>(n * 2);
        foreach (var p in bottomRing) pts.Add(new(p.X, p.Y, z0));
        foreach (var p in topRing) pts.Add(new(p.X, p.Y, z1));
        int[] bottom = [.. Enumerable.Range(0, n)];
        int[] top = [.. Enumerable.Range(n, n)];
        var tris = new List<(int A, int B, int C)>();
        tris.AddRange(Triangulator.Face(pts, bottom, null, new(0, 0, -1), 1e-14));
        tris.AddRange(Triangulator.Face(pts, top, null, new(0, 0, 1), 1e-14));
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            tris.Add((i, j, n + j));
            tris.Add((i, n + j, n + i));
        }
        return SolidFromMesh.Build(pts, tris, tag);
    }

    /// <summary>
    /// The part of a terrain's surface inside a polygon: its triangles wholly
    /// inside kept, those the polygon crosses or lies in clipped to it and
    /// retriangulated on their planes. Null when nothing remains.
    /// </summary>
    public static Tin? SubregionSurface(Terrain t, IReadOnlyList<Vec2> poly)
    {
        var tin = t.Tin;
        if (poly.Count < 3 || tin.Triangles.Count == 0) return null;
        var ring = Polygon2.EnsureCcw(poly).ToList();
        double minX = ring.Min(p => p.X), maxX = ring.Max(p => p.X);
        double minY = ring.Min(p => p.Y), maxY = ring.Max(p => p.Y);

        static bool Crosses(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
        {
            double c1 = Vec2.Cross(b - a, c - a);
            double c2 = Vec2.Cross(b - a, d - a);
            double c3 = Vec2.Cross(d - c, a - c);
            double c4 = Vec2.Cross(d - c, b - c);
            // Touching or collinear contact counts as crossing, so an edge that only grazes the
            // polygon is still clipped.
            return (c1 > 0 != c2 > 0 || Math.Abs(c1) < 1e-12 || Math.Abs(c2) < 1e-12) &&
                   (c3 > 0 != c4 > 0 || Math.Abs(c3) < 1e-12 || Math.Abs(c4) < 1e-12);
        }

        // Keyed by rounded XY so shared vertices merge.
        var at = new Dictionary<(long, long), int>();
        var points = new List<Vec3>();
        int Add(Vec3 p)
        {
            // Merged to 0.01 mm, so points produced for neighbouring triangles at the same spot
            // share one index.
            var key = ((long)Math.Round(p.X * 1e5), (long)Math.Round(p.Y * 1e5));
            if (!at.TryGetValue(key, out var i)) { i = points.Count; at[key] = i; points.Add(p); }
            return i;
        }

        var triangles = new List<(int, int, int)>();
        foreach (var ti in t.TrianglesIn(new Vec2(minX, minY), new Vec2(maxX, maxY)).Order())
        {
            var (ia, ib, ic) = tin.Triangles[ti];
            var a = tin.Points[ia];
            var b = tin.Points[ib];
            var c = tin.Points[ic];
            Vec2[] tri = [a.Xy, b.Xy, c.Xy];
            int inside = tri.Count(q => Polygon2.Contains(ring, q));
            bool crossed = false;
            for (int i = 0; i < ring.Count && !crossed; i++)
                for (int k = 0; k < 3 && !crossed; k++)
                    crossed = Crosses(ring[i], ring[(i + 1) % ring.Count], tri[k], tri[(k + 1) % 3]);
            // A polygon lying wholly within one triangle crosses none of its edges, so it is
            // caught here.
            bool covers = !crossed && ring.Any(q => Polygon2.Contains(tri, q));
            if (!crossed && !covers)
            {
                // A triangle neither crossed nor covering is kept whole only when all three
                // corners lie inside.
                if (inside == 3) triangles.Add((Add(a), Add(b), Add(c)));
                continue;
            }
            // The polygon clipped to the triangle, one triangle edge at a time.
            var clipped = ring;
            for (int k = 0; k < 3 && clipped.Count >= 3; k++)
            {
                Vec2 from = tri[k], to = tri[(k + 1) % 3];
                var next = new List<Vec2>(clipped.Count + 2);
                for (int i = 0; i < clipped.Count; i++)
                {
                    var p = clipped[i];
                    var q = clipped[(i + 1) % clipped.Count];
                    double sp = Vec2.Cross(to - from, p - from);
                    double sq = Vec2.Cross(to - from, q - from);
                    // One Sutherland–Hodgman pass: keep points on the left of the edge, add the
                    // crossing where a segment changes side; the triangle must wind
                    // counter-clockwise.
                    if (sp >= 0) next.Add(p);
                    if (sp >= 0 != sq >= 0) next.Add(p + (q - p) * (sp / (sp - sq)));
                }
                clipped = next;
            }
            if (clipped.Count < 3 || Math.Abs(Polygon2.SignedArea(clipped)) < 1e-9) continue;
            double den = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
            var lifted = clipped.Select(p =>
            {
                foreach (var corner in new[] { a, b, c })
                    if ((corner.Xy - p).Length < 1e-6) return corner;
                double u = ((b.Y - c.Y) * (p.X - c.X) + (c.X - b.X) * (p.Y - c.Y)) / den;
                double v = ((c.Y - a.Y) * (p.X - c.X) + (a.X - c.X) * (p.Y - c.Y)) / den;
                return new Vec3(p.X, p.Y, u * a.Z + v * b.Z + (1 - u - v) * c.Z);
            }).ToList();
            foreach (var (i, j, k) in Triangulator.Face(lifted, [.. Enumerable.Range(0, lifted.Count)], null, new Vec3(0, 0, 1), 1e-14))
            {
                Vec3 p = lifted[i], q = lifted[j], r = lifted[k];
                // Slivers under 1e-10 of doubled area are dropped, and so are triangles whose
                // corners merged in Add.
                if (Math.Abs((q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X)) < 1e-10) continue;
                int ip = Add(p), iq = Add(q), ir = Add(r);
                if (ip != iq && iq != ir && ip != ir) triangles.Add((ip, iq, ir));
            }
        }

        return triangles.Count != 0 ? new Tin(points, triangles) : null;
    }

    private static GeometryPart? SubregionPart(Terrain t, Subregion sr, IModelView m)
    {
        var outline = ArcOutline.Points(sr.Contour, sr.Arcs);
        if (outline.Count < 3 || SubregionSurface(t, outline) is not { } surface) return null;
        return Skin(surface, sr.Name, Materials.ColorOf(m, sr.Material), sr.Material, "subregion:" + sr.Id);
    }

    /// <summary>
    /// A thin body over a surface patch, 15 mm above it and 5 mm below,
    /// walled along its edge; null where it cannot be closed.
    /// </summary>
    public static GeometryPart? Skin(Tin subTin, string name, string color, string material, string key)
    {
        int n = subTin.Points.Count;
        var pts = new List<Vec3>(n * 2);
        // 15 mm above and 5 mm below, so the patch shows over the ground without sinking into it.
        foreach (var p in subTin.Points) pts.Add(new Vec3(p.X, p.Y, p.Z + 0.015));
        foreach (var p in subTin.Points) pts.Add(new Vec3(p.X, p.Y, p.Z - 0.005));
        var tris = new List<(int A, int B, int C)>(subTin.Triangles.Count * 2 + n * 2);
        tris.AddRange(subTin.Triangles);
        // The lower copy is reversed so it faces down; walls close the boundary.
        foreach (var (a, b, c) in subTin.Triangles) tris.Add((n + a, n + c, n + b));
        foreach (var (a, b) in new Terrain(subTin).Boundary())
        {
            tris.Add((a, n + a, b));
            tris.Add((b, n + a, n + b));
        }
        var solid = SolidFromMesh.Build(pts, tris, key.StartsWith("subregion:", StringComparison.Ordinal) ? "subregion" : key);
        return solid is null ? null : new GeometryPart(name, color, solid, material, key) { LodKeepsEdges = true };
    }

    /// <summary>
    /// Segments joined by shared endpoints into the longest chains, so a
    /// contour is one polyline rather than one per crossed triangle.
    /// </summary>
    public static List<List<Vec2>> Chain(IReadOnlyList<(Vec2 A, Vec2 B)> segs)
    {
        var at = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < segs.Count; i++)
            foreach (var p in new[] { segs[i].A, segs[i].B })
                (at.TryGetValue(PointKey(p), out var cell) ? cell : at[PointKey(p)] = []).Add(i);
        var used = new bool[segs.Count];
        int? Next(Vec2 p) => !at.TryGetValue(PointKey(p), out var cell) ? null
            : cell.FirstOrDefault(i => !used[i], -1) is var j and >= 0 ? j : null;
        var chains = new List<List<Vec2>>();
        for (int i = 0; i < segs.Count; i++)
        {
            if (used[i]) continue;
            used[i] = true;
            var chain = new List<Vec2> { segs[i].A, segs[i].B };
            // A chain is grown from its B end, then reversed and grown from its A end; the second
            // reversal restores the start's orientation.
            for (int dir = 0; dir < 2; dir++, chain.Reverse())
                while (Next(chain[^1]) is { } hit)
                {
                    used[hit] = true;
                    var (a, b) = segs[hit];
                    // The new segment is appended by its far end, whichever end matched the
                    // chain's tip.
                    chain.Add(PointKey(a) == PointKey(chain[^1]) ? b : a);
                }
            chains.Add(chain);
        }
        return chains;
    }

    /// <summary>
    /// Endpoints match to a micrometre; contour pieces meeting at one vertex must round to the same
    /// key.
    /// </summary>
    internal static (long, long) PointKey(Vec2 p) => ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6));

    /// <summary>
    /// The parts of a contour segment that fall outside every footprint,
    /// attached material and interior holes alike (a court's island is drawn
    /// material over the green, so the court's contour must end at it), each
    /// as its own endpoints.
    /// </summary>
    private static IEnumerable<(Vec2 A, Vec2 B)> Outside(Vec2 a, Vec2 b, IEnumerable<(IReadOnlyList<Vec2> Poly, IReadOnlyList<IReadOnlyList<Vec2>>)> pads)
    {
        var areas = pads.ToList();
        var footprints = areas.SelectMany(x => new[] { x.Poly }.Concat(x.Item2)).ToList();
        if (footprints.Count == 0) { yield return (a, b); yield break; }
        var ts = new List<double> { 0, 1 };
        var d = b - a;
        foreach (var pl in footprints)
            for (int i = 0; i < pl.Count; i++)
            {
                var p = pl[i];
                var q = pl[(i + 1) % pl.Count];
                var e = q - p;
                double cross = Vec2.Cross(d, e);
                // Parallel edges are skipped; a segment running along a footprint edge gets no
                // split there.
                if (Math.Abs(cross) < 1e-15) continue;
                double t = Vec2.Cross(p - a, e) / cross;
                double u = Vec2.Cross(p - a, d) / cross;
                // Only crossings strictly inside the segment split it; the ends are already in the
                // list.
                if (t > 0 && t < 1 && u >= 0 && u <= 1) ts.Add(t);
            }
        ts.Sort();
        for (int i = 0; i + 1 < ts.Count; i++)
        {
            if (ts[i + 1] - ts[i] < 1e-12) continue;
            var mid = a + d * ((ts[i] + ts[i + 1]) / 2);
            // Each piece is kept or dropped by its midpoint, so a piece inside a footprint but
            // within one of its holes is kept.
            if (!areas.Any(x => Polygon2.Contains(x.Poly, mid) && !x.Item2.Any(h => Polygon2.Contains(h, mid))))
                yield return (a + d * ts[i], a + d * ts[i + 1]);
        }
    }

    /// <summary>The plan area of a surface: its triangles' areas projected on the horizontal.</summary>
    public static double PlanArea(Tin tin) =>
        tin.Triangles.Sum(tr => Math.Abs((tin.Points[tr.Item2].X - tin.Points[tr.Item1].X) * (tin.Points[tr.Item3].Y - tin.Points[tr.Item1].Y) -
                                         (tin.Points[tr.Item2].Y - tin.Points[tr.Item1].Y) * (tin.Points[tr.Item3].X - tin.Points[tr.Item1].X)) / 2);

    public sealed record Earthwork(string Pad, double Cut, double Fill);

    public sealed record SculptVolume(double Cut, double Fill);

    private static readonly ConditionalWeakTable<ElementGeometry, List<Earthwork>> Works = [];
    private static readonly ConditionalWeakTable<ElementGeometry, SculptVolume> SculptWorks = [];

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        if (g is null or { Parts.Count: 0 }) yield break;
        var t = Of(e);
        var tin = t.Tin;
        double plan = PlanArea(tin);
        double surface = 0;
        foreach (var (ia, ib, ic) in tin.Triangles)
        {
            var a = tin.Points[ia];
            var b = tin.Points[ib];
            var c = tin.Points[ic];
            surface += Vec3.Cross(b - a, c - a).Length / 2;
        }
        var works = EarthworksOf(g);
        var (sculptCut, sculptFill) = SculptEarthworkOf(g);
        // Totals add the grading earthwork to each pad's and cutter's figures.
        double cut = sculptCut + works.Sum(w => w.Cut);
        double fill = sculptFill + works.Sum(w => w.Fill);
        yield return new("Zensaren_TerrainQuantities", [
            new("PlanArea", plan, "AREA", "Plan area"),
            new("SurfaceArea", surface, "AREA", "Surface area"),
            new("MinElevation", t.Bounds.Item1.Z, "LENGTH", "Lowest point"),
            new("MaxElevation", t.Bounds.Item2.Z, "LENGTH", "Highest point"),
            new("CutVolume", cut, "VOLUME", "Cut"),
            new("FillVolume", fill, "VOLUME", "Fill"),
            new("NetVolume", cut - fill, "VOLUME", "Net cut − fill"),
            ..(sculptCut > 0 || sculptFill > 0 ? new Quantity[] { new Quantity("SculptCut", sculptCut, "VOLUME", "Grading cut"),
                new Quantity("SculptFill", sculptFill, "VOLUME", "Grading fill") } : []),
            ..(Contour(e, "parcel") is { Count: >= 3 }
                ? new Quantity[] { new Quantity("ParcelArea", ArcOutline.AreaOf(e, "parcel", ParcelArcs), "AREA", "Parcel"),
                new Quantity("ParcelPerimeter", ArcOutline.PerimeterOf(e, "parcel", ParcelArcs), "LENGTH", "Parcel boundary") }
                : [])
        ]);
        foreach (var w in works)
            yield return new("Zensaren_EarthworkQuantities", [
                new("CutVolume", w.Cut, "VOLUME", "Cut"),
                new("FillVolume", w.Fill, "VOLUME", "Fill")
            ], "pad:" + w.Pad, m.Get(w.Pad)?.Name ?? "Earthwork", null);
        foreach (var sr in SubregionsOf(e))
        {
            // A subregion's figure is the plan area of the surface it carries.
            double area = SubregionSurface(t, ArcOutline.Points(sr.Contour, sr.Arcs)) is { } st ? PlanArea(st) : 0;
            yield return new("Zensaren_SubregionQuantities", [new Quantity("PlanArea", area, "AREA", "Plan area")], "subregion:" + sr.Id, sr.Name, sr.Material);
        }
    }

    public static class Defaults
    {
        public const double Interval = 0.5;
        public const int MajorEvery = 5;
        public const double Depth = 2.0;
        public const string Material = "Earth";
    }
}
