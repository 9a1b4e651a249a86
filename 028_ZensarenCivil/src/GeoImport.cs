namespace Zensaren.Civil;

using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Drawing.Import;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

/// <summary>
/// Imports of geo-referenced data onto the site: the survey points of a DWG/DXF plan, GeoJSON
/// features (points, lines, polygons, Z coordinates carried over) and CityJSON building models (each
/// building gets its highest-detail geometry). When the file's CRS is known, or can be guessed from its
/// coordinates, the coordinates are converted into the model's own CRS and mapped onto the plan. A model
/// that is not yet georeferenced is georeferenced from the first coordinate. Coordinates that do not look
/// like a map position are kept as they are.
/// </summary>
public static partial class GeoImport
{
    /// <summary>
    /// The placement of a file's coordinates on the plan, or identity when there are none. The file's
    /// CRS (a PRJ's name/EPSG, a GeoJSON crs block) is used as the source when it is one this build knows,
    /// otherwise one guessed from the coordinates or the model's own; the conversion target is the
    /// model's own CRS, and the model is georeferenced from the first coordinate when it has none. A file
    /// with no known CRS whose coordinates do not look like a map position is taken as local, untouched.
    /// </summary>
    public static Func<double, double, Vec2> Placer(ICommandContext ctx, string? fileCrs, IReadOnlyList<(double, double)> sample)
    {
        // An empty sample gives nothing to place by, so coordinates pass through as plan positions
        // and the model is left ungeoreferenced.
        if (sample.Count == 0)
            return (x, y) => new Vec2(x, y);
        var from = GeoRef.Get(fileCrs);
        // With no known file CRS, coordinates that do not look like a map position are taken as
        // local and never converted.
        if (from is null && !GeoRef.LooksLikeMap(sample))
            return (x, y) => new Vec2(x, y);
        // The source falls back from the file's CRS to one guessed from the sample, then to the
        // model's own, so a file without a CRS but with map-like coordinates is read in the
        // model's reference.
        string? source = from?.Id ?? Guess(sample) ?? Location.Crs(ctx.Model);
        var project = Location.Crs(ctx.Model) ?? source;
        // A geographic source is never used as the project's own CRS: degrees would make the
        // plan's metres meaningless, so a projected reference is set in its place.
        if (source is not null && GeoRef.Get(source)?.Geographic == true && project == source)
            project = "EPSG:3844";
        if (!GeoRef.Georeferenced(ctx.Model))
        {
            // Convert is a local function, so it can be called here before its declaration; it
            // reads source and project as they stand after the lines above.
            var (px, py) = Convert(sample[0].Item1, sample[0].Item2);
            // The origin is rounded to whole units, so a plan position differs from the first
            // sample point by under half a unit.
            Location.Georeference(ctx, project, Math.Round(px), Math.Round(py));
        }
        // The model is captured after any georeferencing above, so the returned placer maps onto
        // the new reference.
        var m = ctx.Model;
        (double, double) Convert(double x, double y)
            => source is not null && project is not null
               && GeoRef.Get(source) is not null && GeoRef.Get(project) is not null
               ? GeoRef.Convert(source, project, x, y) : (x, y);
        return (x, y) =>
        {
            var (cx, cy) = Convert(x, y);
            return GeoRef.ToPlan(m, cx, cy);
        };
    }

    /// <summary>The reference a file’s coordinates are most plausibly in, if it can be recognised.</summary>
    public static string? Guess(IReadOnlyList<(double, double)> pts) => GeoRef.Guess(pts);

    /// <summary>The surveyed ground points and break-line vertices of a plan - only entities on the given
    /// layers when any are named, the break lines only when <paramref name="contours" /> is set - as
    /// 3D points (points and blocks with their own Z or a numeric attribute, spots given the height of a
    /// nearby label, polyline vertices with a height), each plan position once.</summary>
    public static List<Vec3> DxfSurvey(DxfDocument doc, IReadOnlyCollection<string>? layers = null, bool contours = true)
        => DxfSurvey(doc.Entities.Where(e => (layers is null || layers.Count == 0) || layers.Contains(e.Layer)), contours);

    /// <summary>The layers of the plan’s survey, each with the number of points the import would take:
    /// what to offer when it runs.</summary>
    public static List<(string Layer, int Count)> DxfSurveyLayers(DxfDocument doc)
        => doc.Entities.GroupBy(e => e.Layer).OrderBy(g => g.Key)
            .Select(g => (g.Key, DxfSurvey(g, true).Count)).Where(x => x.Count > 0).ToList();

    static List<Vec3> DxfSurvey(IEnumerable<DxfEntity> entities, bool contours)
    {
        var points = new List<Vec3>();
        var spots = new List<Vec2>();
        var labels = new List<(Vec2 At, double Z, double Height)>();
        foreach (var entity in entities)
        {
            switch (entity)
            {
                case DxfPoint point:
                    // A point with a Z of effectively zero counts as unheighted and becomes a spot
                    // waiting for a label's height.
                    if (Math.Abs(point.P.Z) > 1e-9)
                        points.Add(point.P); else spots.Add(point.P.Xy);
                    break;
                // This case must precede the plain DxfInsert case, or every block would fall
                // through to the attribute and spot handling.
                case DxfInsert { Z: double z } insert when Math.Abs(z) > 1e-9:
                    points.Add(new(insert.At.X, insert.At.Y, z)); break;
                case DxfInsert insert:
                    // A block without its own Z takes the first attribute that reads as a number;
                    // failing that, it is a spot that takes the height of a nearby label.
                    if (insert.Attribs.Select(t => ParseNumber(t.Value)).FirstOrDefault(h => h is not null) is { } height)
                        points.Add(new(insert.At.X, insert.At.Y, height));
                    else spots.Add(insert.At); break;
                case DxfText text when ParseNumber(text.Value) is double value:
                    // Only labels with a decimal separator count as heights, so integer text such
                    // as point numbers or counts is not taken as a level.
                    if (text.Value.Contains('.') || text.Value.Contains(','))
                        labels.Add((text.At, value, Math.Max(text.Height, 0.1))); break;
                // Break lines are taken only when contours is set and they carry a nonzero
                // elevation or per-vertex Zs.
                case DxfPolyline { } line when contours && ((line.Elevation is double lz && Math.Abs(lz) > 1e-9) || line.Zs is not null):
                    for (var i = 0; i < line.Vertices.Count; i++)
                        if ((line.Zs is { } zs && i < zs.Count ? zs[i] : line.Elevation ?? 0) is double z
                            && Math.Abs(z) > 1e-9)
                            points.Add(new(line.Vertices[i].Location.X, line.Vertices[i].Location.Y, z));
                    break;
            }
        }
        // Each label gives its height to the nearest spot not yet taken, within four times the label's
        // text height; each spot is used once. A plan with no spots at all keeps the labels themselves
        // as the points.
        var taken = new HashSet<int>();
        // The grid cell is four times the median label height, so a typical label's search radius
        // spans about one cell; e.g. heights 0.2, 0.25 and 0.5 give a median of 0.25 and a cell of
        // 1.0. The 0.001 floor keeps division by the cell finite.
        var cell = labels.Count > 0 ? Math.Max(4 * labels.Select(t => t.Height).Order().ElementAt(labels.Count / 2), 0.001) : 1.0;
        var grid = new Dictionary<(long, long), List<int>>();
        for (var i = 0; i < spots.Count; i++)
        {
            var key = CellOf(spots[i]);
            if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = [];
            bucket.Add(i);
        }
        foreach (var (at, z, height) in labels)
        {
            const double gap = 4;
            var max = gap * height;
            int best = -1;
            double bestDistance = double.PositiveInfinity;
            var (cx, cy) = CellOf(at);
            // The span is capped at 100 000 cells so a very tall label cannot make the box walk
            // run without bound.
            var span = (long)Math.Min(Math.Ceiling(max / cell), 100_000);
            // When the box of cells around the label is no larger than the number of occupied cells,
            // the box is walked; otherwise the occupied cells are filtered by their distance in cells.
            var keys = (2 * span + 1) * (2 * span + 1) <= grid.Count
                ? Around(cx, cy, span)
                : grid.Where(c => Math.Abs(c.Key.Item1 - cx) <= span && Math.Abs(c.Key.Item2 - cy) <= span)
                      .Select(c => c.Value);
            foreach (var cell_ in keys)
                foreach (var i in cell_)
                {
                    if (taken.Contains(i)) continue;
                    var distance = (spots[i] - at).Length;
                    // On equal distances the lower spot index wins, so the match does not depend
                    // on bucket order.
                    if (distance < bestDistance || (distance == bestDistance && i < best)) { best = i; bestDistance = distance; }
                }
            // Labels are matched in file order, so an earlier label can take the spot a later one
            // sits nearer to.
            if (best >= 0 && bestDistance <= max) { taken.Add(best); points.Add(new(spots[best].X, spots[best].Y, z)); }
            else if (spots.Count == 0) points.Add(new(at.X, at.Y, z));
        }
        // A survey drawing often carries the same point in several layers (trees, benches and the rest
        // over the ground levels): the site stores each survey point once.
        var kept = new List<Vec3>();
        var seen = new HashSet<(long, long)>();
        foreach (var p in points)
            if (seen.Add(((long)Math.Round(p.X * 1000), (long)Math.Round(p.Y * 1000))))
                kept.Add(p);
        return kept;

        (long, long) CellOf(Vec2 p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell));

        IEnumerable<List<int>> Around(long x0, long y0, long sp)
        {
            for (var gx = x0 - sp; gx <= x0 + sp; gx++)
                for (var gy = y0 - sp; gy <= y0 + sp; gy++)
                    if (grid.TryGetValue((gx, gy), out var found))
                        yield return found;
        }
    }

    /// <summary>The features of a GeoJSON file in its own coordinates: points, lines and areas, each
    /// with whether its coordinates carry a Z. The file’s CRS, when its crs block names an EPSG code, is
    /// returned as declared; without one, a file whose coordinates all fit longitude/latitude is taken as
    /// WGS84 (the RFC 7946 default).</summary>
    public static (List<Feature> Features, string? Crs) GeoJson(string text)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException exception) { throw new CommandException("The file is not GeoJSON: " + exception.Message); }
        // Only a trailing four- or five-digit code is read, e.g. "urn:ogc:def:crs:EPSG::3844"
        // gives "EPSG:3844".
        var crs = ((string?)root?["crs"]?["properties"]?["name"]) is { } u
            && Regex.Match(u, @"(\d{4,5})\s*$") is { Success: true } m ? "EPSG:" + m.Groups[1].Value : null;
        var features = new List<Feature>();
        List<JsonObject> items = (string?)root?["type"] switch
        {
            "FeatureCollection" => (root!["features"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [],
            "Feature" => [(JsonObject)root!],
            _ when root is JsonObject { } single && (single["coordinates"] is not null || single["geometries"] is JsonArray)
                => [new JsonObject { ["type"] = "Feature", ["geometry"] = single.DeepClone() }],
            _ => [],
        };
        foreach (var f in items)
        {
            var props = (f["properties"] as JsonObject) ?? new JsonObject();
            // An unnamed feature is named by its 1-based position among the features already
            // produced.
            var name = FeatureName(props) ?? $"{features.Count + 1}";
            // Properties are cloned per feature because a JsonNode can belong to only one parent.
            if (f["geometry"] is JsonObject geometry) Geometry(geometry, name, (JsonObject)props.DeepClone(), features);
        }
        // Without a stated CRS, a file whose coordinates all sit inside the whole world’s longitude and
        // latitude is in WGS84 (a GeoJSON with no crs block is RFC 7946 by definition).
        crs ??= features.SelectMany(f => f.Rings.SelectMany(r => r)).All(p => Math.Abs(p.X) <= 180 && Math.Abs(p.Y) <= 90)
            ? "EPSG:4326" : null;
        return (features, crs);
    }

    static string? FeatureName(JsonObject props)
    {
        foreach (var key in new[] { "name", "Name", "NAME", "nr_cad", "NR_CAD", "nrcad", "cadastral", "id", "ID", "label" })
            if (props[key] is JsonValue v && v.ToString() is { Length: > 0 } s) return s;
        return null;
    }

    static void Geometry(JsonObject g, string name, JsonObject props, List<Feature> into)
    {
        var c = g["coordinates"];
        switch ((string?)g["type"])
        {
            case "Point":
                // A Point's single position is wrapped in an array so it can be read as a
                // one-vertex ring.
                var point = Ring(new JsonArray(c?.DeepClone()), out var zp);
                if (point.Count == 1) into.Add(new("point", name, [point], zp, props));
                break;
            case "MultiPoint":
                foreach (var p in Ring(c!, out var zm)) into.Add(new("point", name, [[p]], zm, props));
                break;
            case "LineString" when Ring(c!, out var zl) is { Count: >= 2 } line:
                into.Add(new("line", name, [line], zl, props)); break;
            case "MultiLineString":
                foreach (var ring in (c as JsonArray ?? []))
                    if (Ring(ring!, out var zr) is { Count: >= 2 } line) into.Add(new("line", name, [line], zr, props));
                break;
            case "Polygon": Polygon(c!, name, props, into); break;
            case "MultiPolygon":
                foreach (var poly in (c as JsonArray ?? [])) Polygon(poly!, name, props, into); break;
            case "GeometryCollection":
                foreach (var sub in (g["geometries"] as JsonArray)?.OfType<JsonObject>() ?? [])
                    Geometry(sub, name, props, into);
                break;
        }
    }

    /// <summary>GeoJSON positions as points; hasZ when any position carries a height. A position
    /// with fewer than two numbers is skipped.</summary>
    static List<Vec3> Ring(JsonNode c, out bool hasZ)
    {
        hasZ = false;
        var points = new List<Vec3>();
        foreach (var p in (c as JsonArray ?? []).OfType<JsonArray>())
        {
            if (p.Count < 2 || Json.Number(p[0]) is not double x || Json.Number(p[1]) is not double y) continue;
            var z = p.Count > 2 ? Json.Number(p[2]) : null;
            hasZ |= z is not null;
            points.Add(new Vec3(x, y, z ?? 0));
        }
        return points;
    }

    static void Polygon(JsonNode c, string name, JsonObject props, List<Feature> into)
    {
        var rings = new List<List<Vec3>>();
        bool hasZ = false;
        foreach (var ring in (c as JsonArray ?? []))
        {
            var r = Ring(ring!, out var z);
            // A GeoJSON ring closes on its first position: the repeat is dropped.
            if (r.Count > 3 && r[0] == r[^1]) r.RemoveAt(r.Count - 1);
            hasZ |= z;
            // Rings under three vertices are dropped, so a dropped outer ring makes the first hole
            // read as the boundary.
            if (r.Count >= 3) rings.Add(r);           // first is the outer boundary; any holes follow
        }
        if (rings.Count > 0) into.Add(new("area", name, rings, hasZ, props));
    }

    /// <summary>The buildings and building parts of a CityJSON model: each gets its highest-detail
    /// (highest lod) geometry as polygon surfaces - outer ring first, interior rings (courtyards) after -
    /// in the file's coordinates after its scale/translate transform. A building is named by its
    /// “name” attribute, or else by its id. The file's CRS is returned when its reference system
    /// names an EPSG code.</summary>
    public static (List<CityBuilding> Buildings, string? Crs) CityJson(string text)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException exception) { throw new CommandException("The file is not CityJSON: " + exception.Message); }
        if ((string?)root?["type"] != "CityJSON") throw new CommandException("The file is not CityJSON.");
        var scale = new double[] { 1, 1, 1 };
        var translate = new double[] { 0, 0, 0 };
        if (root?["transform"] is JsonObject transform)
        {
            // A short scale or translate array would make the vertex indexing below throw.
            scale = (transform["scale"] as JsonArray)?.Select(x => Json.Number(x) ?? 1.0).ToArray() ?? scale;
            translate = (transform["translate"] as JsonArray)?.Select(x => Json.Number(x) ?? 0.0).ToArray() ?? translate;
        }
        var verts = (root?["vertices"] as JsonArray)?.OfType<JsonArray>()
            .Select(v => new Vec3((Json.Number(v[0]) ?? 0) * scale[0] + translate[0],
                                  (Json.Number(v[1]) ?? 0) * scale[1] + translate[1],
                                  (Json.Number(v[2]) ?? 0) * scale[2] + translate[2])).ToList()
           ?? [];
        // Vertex indices that are missing or fall outside the vertex list are skipped.
        bool ok(int? i) => i is >= 0 && i < verts.Count;
        Vec3 VertexOf(int? i) => verts[i!.Value];
        List<Vec3> RingOf(JsonArray r)
            => r.Select(i => Json.Number(i) is double n ? (int?)(int)n : null).Where(ok).Select(VertexOf).ToList();
        string? crs = null;
        var buildings = new List<CityBuilding>();
        foreach (var (id, o) in (root?["CityObjects"] as JsonObject) ?? new JsonObject())
        {
            if (o is not JsonObject obj
                || (string?)obj["type"] is not ("Building" or "BuildingPart")) continue;
            var geoms = (obj["geometry"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            if (geoms.Count == 0) continue;
            // A lod that does not parse counts as 0; of equal lods the first listed geometry is
            // kept, as the sort is stable.
            var best = geoms.OrderByDescending(g => double.TryParse(g["lod"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0).First();
            var surfaces = new List<(List<Vec3> Shell, List<List<Vec3>> Rings)>();
            // A surface's first ring is its outer boundary, the rest its holes; a surface without an
            // outer ring of at least three vertices is left out.
            void Add(JsonNode? s)
            {
                var each = (s as JsonArray)?.OfType<JsonArray>().Select(RingOf).ToList() ?? [];
                if (each.Count > 0 && each[0].Count >= 3) surfaces.Add((each[0], each.Skip(1).Where(r => r.Count >= 3).ToList()));
            }
            var boundaries = best["boundaries"];
            switch ((string?)best["type"])
            {
                case "MultiSurface" or "CompositeSurface":
                    foreach (var s in (boundaries as JsonArray ?? [])) Add(s);
                    break;
                case "Solid":
                    var shell = boundaries as JsonArray;
                    // Only a solid's first shell, its exterior, is used; interior shells are
                    // ignored.
                    foreach (var s in (((shell?.FirstOrDefault()) as JsonArray) ?? [])) Add(s);
                    break;
                case "MultiSolid" or "CompositeSolid":
                    foreach (var solid in (boundaries as JsonArray ?? []))
                        foreach (var s in (((solid as JsonArray)?.FirstOrDefault()) as JsonArray ?? [])) Add(s);
                    break;
            }
            if (surfaces.Count == 0) continue;
            var attrs = (obj["attributes"] as JsonObject) ?? new JsonObject();
            var nm = attrs["name"]?.ToString();
            // The attributes are cloned so the record does not share nodes with the parsed
            // document.
            buildings.Add(new(id, nm is { Length: > 0 } ? nm : id, surfaces, (JsonObject)attrs.DeepClone()));
        }
        if ((string?)root?["metadata"]?["referenceSystem"] is { } srs && Regex.Match(srs, @"(\d{4,5})\s*$") is { } m && m.Success)
            crs = "EPSG:" + m.Groups[1].Value;
        return (buildings, crs);
    }

    /// <summary>One building’s body: its surfaces (outer rings, then interior rings per surface), each
    /// vertex placed into the site’s plan frame by <paramref name="place" />, with <paramref name="datum" />
    /// taken off its height, and triangulated with its holes; no body when no surface gives a face.</summary>
    public static JsonObject? Body(CityBuilding b, Func<double, double, Vec2> place, double datum)
    {
        var verts = new List<Vec3>();
        var faces = new List<(int A, int B, int C)>();
        foreach (var (shell, innerRings) in b.Surfaces)
        {
            // Shell and hole vertices go into one list, so hole indices start after the shell's,
            // as the ranges below build them.
            var ring = shell.Concat(innerRings.SelectMany(r => r))
                .Select(p => { var q = place(p.X, p.Y); return new Vec3(q.X, q.Y, p.Z - datum); }).ToList();
            // The normal comes from the outer shell alone; a degenerate shell with near-zero area
            // gives no face and is skipped.
            var n = Newell(ring.Take(shell.Count).ToList());
            if (n.Length < 1e-12) continue;
            var outer = Enumerable.Range(0, shell.Count).ToArray();
            var holes = new List<int[]>(); int k = shell.Count;
            foreach (var h in innerRings) { holes.Add(Enumerable.Range(k, h.Count).ToArray()); k += h.Count; }
            // Triangle indices are relative to this surface's ring, so they are offset by the
            // vertices already stored.
            var baseIdx = verts.Count;
            verts.AddRange(ring);
            foreach (var (ia, ib, ic) in Triangulator.Face(ring, outer, holes.ToArray(), n.Normalized()))
                faces.Add((baseIdx + ia, baseIdx + ib, baseIdx + ic));
        }
        return faces.Count == 0 ? null : StoredBodies.Write([
            (b.Name, SiteFeatures.Color("building"), verts, faces)]);
    }

    /// <summary>
    /// Newell's method sums over each edge with wraparound, which gives a usable normal for
    /// non-planar or concave rings; its length is twice the projected area.
    /// </summary>
    static Vec3 Newell(IReadOnlyList<Vec3> p)
    {
        double nx = 0, ny = 0, nz = 0;
        for (var i = 0; i < p.Count; i++)
        {
            var a = p[i]; var b = p[(i + 1) % p.Count];
            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
        }
        return new(nx, ny, nz);
    }

    internal static double? ParseNumber(string s)
        => double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : null;

    /// <summary>One feature’s geometry: one or more rings of vertices (an area’s first ring is its outer
    /// boundary, the rest its holes), whether they carry Z, and the feature’s properties.</summary>
    public sealed record Feature(string Kind, string Name, List<List<Vec3>> Rings, bool HasZ, JsonObject Properties);

    /// <summary>One CityJSON building: its surfaces, each an exterior shell followed by its interior
    /// (hole) rings, plus its attributes.</summary>
    public sealed record CityBuilding(string Id, string Name, List<(List<Vec3> Shell, List<List<Vec3>> Rings)> Surfaces, JsonObject Attributes);
}
