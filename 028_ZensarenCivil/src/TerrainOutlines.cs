using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// Terrains whose points follow a mark's outline: made on an outline, or with the outline's
/// vertexes added to their points. The flag records that the points came from here, so that
/// Follow keeps them in step when the boundary moves.
public static class TerrainOutlines
{
    public const string Flag = "outlinePoints";
    public const int MaxInterior = 20000;
    public const string OwnKey = "outlineOwn";

    public static bool Holds(Entity e) => Holds(e.Attrs);
    static bool Holds(JsonObject attrs) => (attrs[Flag] as JsonValue)?.TryGetValue(out bool v) == true && v;

    /// <summary>A point's key, its coordinates rounded to a micrometre.</summary>
    static (long x, long y) Key(Vec2 p) => ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6));

    /// <summary>A mark's outline as a terrain's boundary: each vertex, which of the mark's
    /// corners its edge starts at, and whether it is that corner.</summary>
    public static List<(Vec2 at, int from, bool corner)> Vertices(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises)
    {
        List<int> edgeOf = new();
        return ArcOutline.Points(corners, rises, edgeOf).Select((p, k) => (p, edgeOf[k], (p - corners[edgeOf[k]]).Length <= 1e-9)).ToList();
    }

    /// <summary>A height to every vertex: a corner's own, and between corners the two
    /// corners' heights by the distance run along the edge.</summary>
    public static List<double> AlongEdges(List<(Vec2 at, int from, bool corner)> verts, IReadOnlyList<double> cornerZ)
    {
        int m = cornerZ.Count;
        var zs = new double[verts.Count];
        for (int k = 0; k < verts.Count; k++)
        {
            int c = verts[k].from;
            if (verts[k].corner) zs[k] = cornerZ[c];
            else
            {
                // The run starts at the corner vertex of corner c, or at index 0 when the walk
                // reaches the start; the corner itself is included because the loop stops on it.
                int s = k; while (s > 0 && verts[s].from == c && !verts[s].corner) s--;
                int e = k; while (e + 1 < verts.Count && verts[e + 1].from == c) e++;
                // The end of the run is the vertex after the last one from c, wrapping to vertex 0
                // so the last edge closes on the first corner.
                var after = verts[(e + 1) % verts.Count].at;
                double total = 0, upto = 0;
                for (int r = s; r <= e; r++) { double step = ((r < e ? verts[r + 1].at : after) - verts[r].at).Length; if (r < k) upto += step; total += step; }
                // A run of zero length puts every vertex at the starting corner's height instead
                // of dividing by zero.
                double at = total > 1e-12 ? upto / total : 0;
                // Example: corners at heights 10 and 14, and a vertex a quarter of the way along
                // the run, gives 10 + 4 × 0.25 = 11. Rounding to nine places keeps repeated runs
                // from drifting in the last bits.
                zs[k] = Math.Round(cornerZ[c] + (cornerZ[(c + 1) % m] - cornerZ[c]) * at, 9);
            }
        }
        return zs.ToList();
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("addTerrainOnOutline", "Terrain on outline", (ctx, a) =>
        {
            var m = ctx.Model;

            var (corners, rises, cornerZ, storey, from) = OutlineOf(m, a);

            var storeyId = (string?)a["storeyId"] ?? storey
                          ?? Spatial.Storeys(m).FirstOrDefault()?.Id
                          ?? throw new CommandException("The project has no storey.");
            bool ground = (a["ground"] as JsonValue)?.TryGetValue(out bool g) == true && g;
            double elevation = Json.Number(a["elevation"]) ?? 0;

            var verts = Vertices(corners, rises);
            // A corner without a height stands on the ground under it, or at the given elevation.
            var zs = AlongEdges(verts, corners.Select((q, i) => cornerZ[i]
                    ?? (ground ? GroundUnder(m, q) ?? throw new CommandException(FeatureLines.Off(i, q)) : elevation)).ToList())
                .ToList();

            if (ground)
                for (int i = 0; i < verts.Count; i++)
                {
                    int c = verts[i].from;
                    if (verts[i].corner || cornerZ[c] is not null || cornerZ[(c + 1) % corners.Count] is not null) continue;
                    double? z = GroundUnder(m, verts[i].at);
                    // Only a vertex between two corners that both lacked a given height is reread
                    // from the ground; vertexes next to a corner with a height keep the fall along
                    // the edge.
                    if (z is not null) zs[i] = z.Value;
                }

            var outline = verts.Select((v, k) => new Vec3(v.at.X, v.at.Y, zs[k])).ToList();

            // The interior points take the ground's height where it is read, and elsewhere the
            // fall between the outline's heights.
            double? spacing = Json.Number(a["spacing"]);
            double datum = Json.Number(a["datum"]) ?? 0;
            var fill = Interior(verts.Select(v => v.at).ToList(), outline, spacing,
                ground ? (Func<Vec2, double?>)(p => GroundUnder(m, p)) : null);

            // "datum" is added to every point, the outline's and the interior's.
            var all = outline.Concat(fill).Select(p => p with { Z = p.Z + datum }).ToList();
            if (!Tin.Spans(all)) throw new CommandException("The terrain needs at least three points that are not in a line.");

            var t = Terrains.NewAttrs(ctx, all, datum,
                Json.Number(a["interval"]),
                Json.Number(a["majorEvery"]),
                Json.Number(a["depth"]));
            t["boundary"] = Terrains.ContourJson(corners);
            ArcOutline.Write(t, rises, "boundaryArcs");
            t[Flag] = true;

            var name = ((string?)a["name"])?.Trim();
            var te = new Entity(ctx.NewId(), "IfcGeographicElement", name is { Length: > 0 } ? name : "Terrain", t, "TERRAIN");
            ctx.Add(te);
            Spatial.Contain(ctx, storeyId, te.Id);

            return new JsonObject { ["id"] = te.Id, ["points"] = all.Count, ["outline"] = outline.Count, ["from"] = from };
        });

        r.Command("outlineToPoints", "Outline as points", (ctx, a) =>
        {
            var t = Terrains.Require(ctx.Model, (string?)a["id"]);
            var outline = ArcOutline.CornersOf(t, "boundary");
            if (outline.Count < 3) throw new CommandException("The terrain has no boundary: its outline runs through its points already.");
            // The points of a terrain kept as the file's own triangles are those triangles.
            if (Terrains.FacesOf(t).Count > 0) throw new CommandException("A terrain kept as its file's triangles (LandXML) keeps its outline as the file has it.");

            var before = Terrains.Of(t);
            // The ground read without the terrain's sculpts and existing points.
            var survey = SurveyGround(t);
            var pts = Terrains.Points(t);
            double datum = t.Num("datum", 0);
            var have = pts.Select(p => Key(p.Xy)).ToHashSet();

            var verts = Vertices(outline, ArcOutline.RisesOf(t, "boundary", "boundaryArcs"));
            // A vertex not among the points yet is added at the surveyed ground's height there,
            // or at the nearest point's height where there is no ground.
            int added = 0;
            foreach (var v in verts)
            {
                var p = v.at;
                // HashSet.Add returns false for a spot already present, which also skips a vertex
                // repeated within the boundary.
                if (!have.Add(Key(p))) continue;
                double? ground = survey.ElevationAt(p.X, p.Y);
                // Nearest returns a height that includes the datum, so the datum is taken off here
                // and added back on the next line. This keeps both branches on the same footing.
                double z = ground is not null ? ground.Value : Nearest(pts, p) - datum;
                pts.Add(new Vec3(p.X, p.Y, z + datum));
                added++;
            }

            var attrs = t.CloneAttrs();
            attrs["points"] = Terrains.PointsJson(pts);
            attrs[Flag] = true;
            var edited = t.With(null, attrs, null);
            ctx.Replace(edited);

            // How far the ground moved along the boundary, for the answer.
            var after = Terrains.Of(edited);
            // Both elevation lookups can miss; a point outside either surface counts as zero
            // movement. If the boundary outline is empty, Max throws.
            double moved = Terrains.BoundaryOutline(edited).Max(p => { var (a0, b0) = (before.ElevationAt(p.X, p.Y), after.ElevationAt(p.X, p.Y)); return a0 is { } x && b0 is { } y ? Math.Abs(y - x) : 0; });
            var ans = new JsonObject { ["id"] = t.Id, ["added"] = added, ["points"] = pts.Count };
            // A change under half a millimetre is left out of the answer.
            if (moved > 5e-4) ans["moved"] = Math.Round(moved, 4);
            return ans;
        });
    }

    /// <summary>The height of the point nearest to <paramref name="p"/>.</summary>
    static double Nearest(IReadOnlyList<Vec3> pts, Vec2 p) => pts.MinBy(q => (q.Xy - p).Length).Z;

    /// <summary>The ground's height at a point, off the terrain under it.</summary>
    static double? GroundUnder(IModelView m, Vec2 p)
    {
        var t = Terrains.Under(m, p);
        return t is null ? null : Terrains.Of(t).ElevationAt(p.X, p.Y);
    }

    /// <summary>The terrain without its sculpts and without its existing points and faces.</summary>
    static Terrain SurveyGround(Entity t)
    {
        var attrs = t.CloneAttrs();
        attrs.Remove("sculpts");
        attrs.Remove("existingPoints");
        attrs.Remove("existingFaces");
        return Terrains.Of(t.With(null, attrs, null));
    }

    /// <summary>The points a terrain's interior holds: a lattice over the outline's bounding
    /// box at <paramref name="spacing"/> (at least two metres, or an eighth of the smaller side
    /// for a large one), kept where a point is inside the outline and off the boundary itself,
    /// and given its height by <paramref name="ground"/> where there is one, otherwise by the
    /// triangulation of the outline.</summary>
    static List<Vec3> Interior(List<Vec2> ring, List<Vec3> outline, double? spacing, Func<Vec2, double?>? ground)
    {
        double x0 = ring.Min(p => p.X), x1 = ring.Max(p => p.X), y0 = ring.Min(p => p.Y), y1 = ring.Max(p => p.Y);
        // Example: a 40 by 24 box with no spacing given gives max(2, 24 / 8) = 3.
        double h = spacing ?? Math.Max(2.0, Math.Min(x1 - x0, y1 - y0) / 8);
        if (h <= 0) return new List<Vec3>();
        // A given spacing is raised to at least 0.1 so that a tiny positive value cannot make a
        // huge lattice.
        h = Math.Max(h, .1);
        // The lattice is coarsened until it holds no more than MaxInterior points.
        const int most = 20000;
        while ((x1 - x0) / h * ((y1 - y0) / h) > most) h *= 1.5;

        // The outline's own triangulation, constrained to its edges, gives the heights where
        // there is no ground.
        var outer = new Terrain(Tin.Delaunay(outline, Enumerable.Range(0, outline.Count).Select(i => (i, (i + 1) % outline.Count)).ToList(), ring));

        var pts = new List<Vec3>();
        // The lattice starts one spacing in from the box edge and stops short of the far edge, so
        // no point sits on the bounding box.
        for (double x = x0 + h; x < x1 - 1e-9; x += h)
            for (double y = y0 + h; y < y1 - 1e-9; y += h)
            {
                var p = new Vec2(x, y);
                if (!Polygon2.Contains(ring, p)) continue;
                // A point closer than a third of the spacing to the boundary is left out.
                if (Enumerable.Range(0, ring.Count).Min(i => Polyline2.SegmentDistance(p, ring[i], ring[(i + 1) % ring.Count])) < h / 3) continue;
                // The ground's own height here first, then the outline's.
                double? z = ground?.Invoke(p) ?? outer.ElevationAt(x, y);
                if (z is not null) pts.Add(new Vec3(x, y, Math.Round(z.Value, 9)));
            }
        return pts;
    }

    /// <summary>The outline to make a terrain on: a room's contour, a parcel's or an area's
    /// points, a terrain's parcel, a platform's contour, or a point list in the arguments. It
    /// answers the checked corners, their arcs, the corners' heights where known, the storey
    /// to put the terrain in, and a word for the answer.</summary>
    static (List<Vec2> corners, double[]? rises, List<double?> cornerZ, string? storey, string from) OutlineOf(Zensaren.Model.IModelView m, JsonObject a)
    {
        List<Vec2> corners;
        double[]? rises = null;
        List<double?> cornerZ = new();
        string? storey = null;
        string from = "outline";

        var from_ = (string?)a["fromId"];
        if (from_ is not null)
        {
            var src = m.Get(from_) ?? throw new CommandException("There is no such element.");
            storey = Spatial.StoreyOf(m, from_)?.Id;

            if (src.Class == "IfcSpace")
            {
                // An elliptical edge cannot be carried by a contour arc.
                if ((src.Attrs["ellipses"] as JsonArray)?.Count > 0) throw new CommandException("A room with elliptical edges: draw the terrain's outline instead.");
                corners = ArcOutline.CornersOf(src, "contour");
                rises = ArcOutline.RisesOf(src, "contour", "arcs");
                from = "room";
            }
            else if (src.Class == "ZensarenSiteFeature" && SiteFeatures.Kind(src) is "parcel" or "area")
            {
                var pts = SiteFeatures.Points(src);
                corners = pts.Select(p => p.Xy).ToList();
                // Heights are taken only when every stored point has three coordinates; otherwise
                // all corners are treated as having no height.
                if ((src.Attrs["pts"] as JsonArray) is { } pps && pps.All(x => x is JsonArray at && at.Count >= 3))
                    cornerZ = pts.Select(p => (double?)p.Z).ToList();
                from = SiteFeatures.Kind(src);
            }
            else if (Terrains.IsTerrain(src) && ArcOutline.CornersOf(src, "parcel") is { Count: >= 3 } lk)
            {
                corners = lk;
                rises = ArcOutline.RisesOf(src, "parcel", "parcelArcs");
                from = "parcel";
                storey = Spatial.StoreyOf(m, from_)?.Id;
            }
            else if (src.Class == "IfcEarthworksCut" && !Ditches.Is(src) && ArcOutline.CornersOf(src, "contour") is { Count: >= 3 } pl)
            {
                // A platform: its corners stand at its elevation, and the terrain goes in the
                // storey of the terrain the platform is on.
                corners = pl;
                rises = ArcOutline.RisesOf(src, "contour", "arcs");
                from = "platform";
                double? z = src.NumOrNull("elevation");
                cornerZ = pl.Select(_ => z).ToList();
                // If the platform is on no terrain, the storey of the platform itself is kept.
                storey = Terrains.TerrainOf(m, from_) is { } host ? Spatial.StoreyOf(m, host.Id)?.Id : storey;
            }
            else throw new CommandException("A terrain is made on a room, a parcel, an area, a terrain's parcel or a platform: that element has no outline to take.");
        }
        else
        {
            corners = Args.Points(a).ToList();
            rises = ArcOutline.RisesArg(a["arcs"], corners.Count);
            // Per-corner heights, where a point has a third coordinate.
            if (a["points"] is JsonArray pa)
                cornerZ = pa.Select(x => x is JsonArray at && at.Count >= 3 ? Json.Number(at[2]) : null).ToList();
        }
        while (cornerZ.Count < corners.Count) cornerZ.Add(null);
        var given = corners.Select((p, i) => (p, z: cornerZ[i])).ToList();

        // The outline is checked the way every terrain outline is, and each checked corner
        // keeps the height given at the same spot.
        var (verts, zs) = rises is not null
            ? ArcOutline.Check(corners, rises, "A terrain", null, true)
            : (Terrains.CheckOutline(corners, "A terrain").ToList(), null);
        // A checked corner takes the height of the given corner within a micrometre of it; a
        // corner the check moved or added gets null and is given its height later.
        var cz = verts.Select(c => given.FirstOrDefault(x => (x.p - c).Length <= 1e-6).z).ToList();
        if (cz.Any(z => z is not null && !double.IsFinite(z.Value))) throw new CommandException("A corner's height must be a number.");
        return (verts, zs, cz, storey, from);
    }

    /// <summary>Carries a terrain's outline points along after its boundary moved: vertexes
    /// the old boundary had and the new one has not are dropped when <paramref name="prune"/>
    /// is set, and the new boundary's vertexes are added at the heights the corners stand at
    /// (their old point, the old corner's height under <paramref name="byOrder"/>, the
    /// ground, or the nearest point).
    /// </summary>
    public static void Follow(JsonObject attrs, IReadOnlyList<Vec2> wasCorners, double[]? wasRises,
        Func<Vec2, double?> ground, bool prune, bool byOrder = false)
    {
        if (!Holds(attrs)) return;
        var corners = PointLists.Xy(attrs["boundary"]);
        // A terrain that has lost its boundary also loses the flag, so later edits no longer treat
        // its points as following an outline.
        if (corners.Count < 3) { attrs.Remove(Flag); return; }
        var rises = ArcOutline.Rises(attrs["boundaryArcs"], corners.Count);
        double datum = Json.Number(attrs["datum"]) ?? 0;
        var pts = PointLists.Xyz(attrs["points"], true);
        var verts = Vertices(corners, rises);
        var addr = new HashSet<(long, long)>(verts.Select(v => Key(v.at)));

        if (prune && wasCorners.Count >= 3)
        {
            var gone = Vertices(wasCorners, wasRises).Select(v => Key(v.at)).Where(k => !addr.Contains(k)).ToHashSet();
            // Only vertexes the new boundary lacks are dropped, so a vertex both boundaries share
            // keeps its point and height.
            if (gone.Count > 0) pts = pts.Where(p => !gone.Contains(Key(p.Xy))).ToList();
        }

        var was = new Dictionary<(long, long), double>();
        // TryAdd keeps the first point at a spot, matching Settle. Heights are stored without the
        // datum and added back when points are written. The stored points are read, pruned ones
        // too, so a moved corner still finds the height it stood at.
        foreach (var p in PointLists.Xyz(attrs["points"], true)) was.TryAdd(Key(p.Xy), p.Z - datum);
        // How many corners moved, when the boundary kept its number of corners.
        int gone_ = wasCorners.Count == corners.Count
            ? Enumerable.Range(0, corners.Count).Count(i => (wasCorners[i] - corners[i]).Length > 1e-6) : int.MaxValue;
        // Under byOrder, with at most two corners moved, a corner takes the height its
        // predecessor in the old boundary stood at.
        var wasZ = byOrder && gone_ <= 2
            ? wasCorners.Select(c => was.TryGetValue(Key(c), out var z) ? z : ground(c)).ToList()
            : null;
        // The order tried for a corner's height is its own old point, then the old corner at the
        // same index under byOrder, then the ground, then the nearest point. When there are no
        // points at all the height is zero above the datum.
        var cornerZ = corners.Select((c, i) => was.TryGetValue(Key(c), out var z) ? z :
            wasZ?[i] ?? ground(c) ?? (pts.Count > 0 ? Nearest(pts, c) - datum : 0)).ToList();
        var zs = AlongEdges(verts, cornerZ);

        bool grown = false;
        for (int i = 0; i < verts.Count; i++)
        {
            // A vertex that already has a point keeps it; only new spots are added, so a later
            // vertex at the same key is not added twice.
            if (was.ContainsKey(Key(verts[i].at))) continue;
            pts.Add(new Vec3(verts[i].at.X, verts[i].at.Y, zs[i] + datum));
            was[Key(verts[i].at)] = zs[i];
            grown = true;
        }
        // The points are rewritten only when something was added or pruning may have removed some.
        if (grown || prune) attrs["points"] = Terrains.PointsJson(pts);
        Cage.Prune(attrs, pts);
        // Settle runs last so that added vertexes between corners fall in line with their corners
        // and the own vertexes.
        Settle(attrs);
    }

    /// <summary>Lays the points on each run of the boundary between two corners along the
    /// straight fall between the points the run is held at: its two corners and the vertexes
    /// kept as the terrain's own (<see cref="OwnKey"/>, plus those at the indexes in
    /// <paramref name="set"/>). The own vertexes are written back to <see cref="OwnKey"/>.</summary>
    public static void Settle(JsonObject attrs, IEnumerable<int>? set = null)
    {
        if (!Holds(attrs)) return;
        var outline = PointLists.Xy(attrs["boundary"]);
        if (outline.Count < 3) return;
        var verts = Vertices(outline, ArcOutline.Rises(attrs["boundaryArcs"], outline.Count));
        var pts = PointLists.Xyz(attrs["points"], true);
        // The first point at a spot is the one that counts.
        var index = new Dictionary<(long, long), int>();
        for (int i = 0; i < pts.Count; i++) index.TryAdd(Key(pts[i].Xy), i);
        var between = verts.Where(v => !v.corner).Select(v => Key(v.at)).ToHashSet();
        // Own vertexes that no longer lie between two corners of the current boundary are dropped
        // here, and that drop is written back at the end.
        var own = PointLists.Xy(attrs[OwnKey]).Select(Key).Where(between.Contains).ToHashSet();
        foreach (var i in set ?? Enumerable.Empty<int>())
            if (i >= 0 && i < pts.Count && between.Contains(Key(pts[i].Xy))) own.Add(Key(pts[i].Xy));

        bool wrote = false;
        for (int s = 0; s < verts.Count; s++)
        {
            if (!verts[s].corner) continue;
            var run = new List<int> { s };
            int k = (s + 1) % verts.Count;
            // This walk ends because verts[s] is a corner, so at worst it wraps round to s.
            while (!verts[k].corner) { run.Add(k); k = (k + 1) % verts.Count; }
            // The run closes on the next corner, which is the vertex after the last one between
            // the corners.
            run.Add((run[^1] + 1) % verts.Count);
            // A run with no vertex between its corners has nothing to lay.
            if (run.Count <= 2) continue;

            double[] at = new double[run.Count];
            for (int t = 1; t < run.Count; t++) at[t] = at[t - 1] + (verts[run[t]].at - verts[run[t - 1]].at).Length;
            // The run is held at its two corners and at its own vertexes, where there is a point.
            var refined = Enumerable.Range(0, run.Count)
                .Where(t => (t == 0 || t == run.Count - 1 || own.Contains(Key(verts[run[t]].at)))
                    && index.TryGetValue(Key(verts[run[t]].at), out _)).ToList();
            // A run is laid only when both of its corners have a point; otherwise its points are
            // left as they are.
            if (refined.Count < 2 || refined[0] != 0 || refined[^1] != run.Count - 1) continue;
            for (int t = 0; t + 1 < refined.Count; t++)
            {
                int from = refined[t], to = refined[t + 1];
                double z0 = pts[index[Key(verts[run[from]].at)]].Z, z1 = pts[index[Key(verts[run[to]].at)]].Z;
                // Each point between the two, on the straight fall over the stretch they bound.
                for (int t2 = from + 1; t2 < to; t2++)
                {
                    if (!index.TryGetValue(Key(verts[run[t2]].at), out int i)) continue;
                    double u = at[to] - at[from] > 1e-12 ? (at[t2] - at[from]) / (at[to] - at[from]) : 0;
                    double z = Math.Round(z0 + (z1 - z0) * u, 9);
                    // Points are only rewritten when a height actually changes, so a terrain that
                    // is already settled is not rewritten.
                    if (Math.Abs(pts[i].Z - z) > 1e-12) { var p = pts[i]; pts[i] = p with { Z = z }; wrote = true; }
                }
            }
        }
        if (wrote) attrs["points"] = Terrains.PointsJson(pts);

        if (own.Count > 0)
            attrs[OwnKey] = Terrains.ContourJson(verts.Where(v => own.Contains(Key(v.at))).Select(v => v.at));
        else attrs.Remove(OwnKey);
    }

    /// <summary>Carries a terrain's outline points along after its boundary moved from the one
    /// <paramref name="was"/> has, with the heights off <paramref name="was"/>'s surveyed
    /// ground, or off the same terrain without its boundary where that ground has none.</summary>
    public static void Follow(JsonObject attrs, Entity was, bool prune, bool byOrder = false)
    {
        if (!Holds(attrs)) return;
        if (attrs["boundary"] is null) { attrs.Remove(Flag); return; }
        var ground = SurveyGround(was);
        var attrs0 = was.CloneAttrs();
        attrs0.Remove("sculpts"); attrs0.Remove("existingPoints"); attrs0.Remove("existingFaces");
        // With the boundary also removed, this surface answers where the surveyed ground clipped
        // to the old boundary gives no height.
        attrs0.Remove("boundary"); attrs0.Remove("boundaryArcs");
        var open = Terrains.Of(was.With(null, attrs0, null));
        Follow(attrs, ArcOutline.CornersOf(was, "boundary"), ArcOutline.RisesOf(was, "boundary", "boundaryArcs"),
            p => { var g = ground.ElevationAt(p.X, p.Y); return g is null ? open.ElevationAt(p.X, p.Y) : g; }, prune, byOrder);
    }
}
