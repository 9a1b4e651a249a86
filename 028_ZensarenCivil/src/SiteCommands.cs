/*
 * Registers the site's terrain and landscape commands, plus two read-only queries, on a module
 * registry. Most terrain handlers follow the same steps: resolve a terrain from the JSON
 * arguments, clone its attributes, edit the clone, and write it back with ctx.Replace. The
 * commands that create ditches, paths, retaining walls and plantings build new entities with
 * ctx.Add and link them to a storey or to the terrain they are set into. All terrain state lives
 * in attribute keys such as points, faces, boundary, parcel, sculpts, spots, slopes, subregions
 * and cage. Commands that move or remove points pass the touched indices to the cage and outline
 * helpers so that data stays in step. Split and merge are the deepest paths, because they also
 * move relations and feature lines between terrains.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Platform;
using Zensaren.Model;
namespace Zensaren.Civil;

/// The site's commands: terrains and what lies on them (spot levels, parcels,
/// boundaries, slope tags, subregions), and ditches, paths, retaining walls and plantings.
public static class SiteCommands
{
    /// <summary>
    /// Text added to the merge reply's problems array when MergedBoundary returns null. In that
    /// case the merged terrain is saved without a boundary.
    /// </summary>
    public const string MergedBoundaryProblem = "The terrains' boundaries do not make one outline (they lie apart or leave a gap between them): the merged terrain covers all its points. Draw its boundary again (Terrain boundary) to clip it.";

    /// <summary>
    /// Attribute keys whose entries sit at a plan position on the terrain. splitTerrain hands each
    /// entry to the piece its PlacedAt position falls on, and mergeTerrains concatenates them from
    /// all terrains in id order.
    /// </summary>
    private static readonly string[] PlacedKeys = { "spots", "slopes", "subregions" };

    /// <summary>
    /// Each handler gets the command context and its JSON arguments. It returns a reply object, or
    /// null when the caller needs nothing back, and signals bad input by throwing CommandException.
    /// </summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("addFlatTerrain", "Flat terrain", (ICommandContext ctx, JsonObject args) =>
        {
            // The storey is resolved before any validation, so a project without storeys fails
            // here even when the rectangle is valid.
            string storey = StoreyId(ctx.Model, args);
            Vec2 a = Args.Point(args, "x1", "y1"), b = Args.Point(args, "x2", "y2");
            // Both sides must span half a metre. For corners (0,0) and (10,0.3) the height is 0.3,
            // so the command is rejected even though the width is 10.
            if (Math.Abs(b.X - a.X) < 0.5 || Math.Abs(b.Y - a.Y) < 0.5)
                throw new CommandException("A flat terrain needs a rectangle of half a metre at least.");
            // A missing elevation puts the flat ground at 0.
            double elevation = Json.Number(args["elevation"]) ?? 0;
            double minX = Math.Min(a.X, b.X), maxX = Math.Max(a.X, b.X);
            double minY = Math.Min(a.Y, b.Y), maxY = Math.Max(a.Y, b.Y);
            var pts = new List<Vec3>();
            // The sample spacing is an eighth of the shorter side, but never below 2. A 40 by 20
            // rectangle gets 20/8 = 2.5, while a 10 by 10 one would get 1.25 and is raised to 2.
            double step = Math.Max(2, Math.Min(maxX - minX, maxY - minY) / 8);
            // The 1e-9 slack lets the last sample land on maxX or maxY despite rounding as x
            // accumulates. Math.Min clamps any sample that steps past the edge back onto it.
            for (double x = minX; x <= maxX + 1e-9; x += step)
                for (double y = minY; y <= maxY + 1e-9; y += step)
                    pts.Add(new Vec3(Math.Min(x, maxX), Math.Min(y, maxY), elevation));
            // The corners too, so the rectangle is covered to its edges.
            foreach (double x in new[] { minX, maxX })
                foreach (double y in new[] { minY, maxY }) pts.Add(new Vec3(x, y, elevation));
            // Interval and depth are optional and reach NewAttrs as null when they are absent.
            JsonObject attrs = Terrains.NewAttrs(ctx, pts, 0, Json.Number(args["interval"]), null,
                Json.Number(args["depth"]));
            // A name that is missing or only whitespace falls back to "Terrain".
            var entity = new Entity(ctx.NewId(), "IfcGeographicElement",
                (((string?)args["name"])?.Trim() is { Length: > 0 } n ? n : "Terrain"), attrs, "TERRAIN");
            ctx.Add(entity);
            // The new terrain is added to the model first and then contained in the resolved
            // storey.
            Spatial.Contain(ctx, storey, entity.Id);
            return new JsonObject { ["id"] = entity.Id };
        });

        // Sculpting is recorded as strokes, so it stays editable.
        r.Command("sculpt", "Sculpt terrain", (ctx, args) =>
        {
            // The terrain is chosen by terrainId when given, otherwise by what lies under this
            // point, otherwise the project's first terrain.
            Vec2 at = Args.Point(args, "x", "y");
            Entity terrain = TerrainAt(ctx.Model, args, at);
            // Unset stroke fields get defaults. For the level, that is the ground elevation under
            // the stroke centre, or 0 where the ground has no elevation there.
            var stroke = new JsonObject
            {
                ["kind"] = (string?)args["kind"] ?? "raise",
                ["x"] = Json.Number(args["x"]) ?? 0,
                ["y"] = Json.Number(args["y"]) ?? 0,
                ["radius"] = Json.Number(args["radius"]) ?? 3,
                ["amount"] = Json.Number(args["amount"]) ?? 0.5,
                ["level"] = Json.Number(args["level"])
                    ?? Terrains.Of(terrain).ElevationAt(Json.Number(args["x"]) ?? 0, Json.Number(args["y"]) ?? 0) ?? 0,
                ["strength"] = Json.Number(args["strength"]) ?? 0.5,
            };
            // The stroke is validated through SculptDab.From. The normalised dab.ToJson form is
            // what gets stored, not the raw argument object.
            SculptDab dab = SculptDab.From(stroke)
                ?? throw new CommandException("A stroke is raise, lower, flatten or smooth, with a radius.");
            JsonObject attrs = terrain.CloneAttrs();
            // Strokes are appended in order to any existing list. The reply gives the total stroke
            // count, not just the new one.
            var sculpts = attrs["sculpts"] as JsonArray ?? new JsonArray();
            sculpts.Add(dab.ToJson());
            attrs["sculpts"] = sculpts;
            ctx.Replace(terrain.With(attrs: attrs));
            return new JsonObject { ["strokes"] = sculpts.Count };
        });
        r.Command("clearSculpt", "Clear sculpting", (ctx, args) =>
        {
            // Takes the terrain from id and, without a last flag, drops the whole stroke list.
            Entity terrain = Terrain(ctx.Model, (string?)args["id"]);
            JsonObject attrs = terrain.CloneAttrs();
            // With last set to true and at least one stroke, only the newest stroke is removed.
            // Any other input, including last=true with no strokes, falls through and removes the
            // sculpts key entirely.
            if (args["last"] is JsonValue last && last.TryGetValue<bool>(out bool one) && one
                && attrs["sculpts"] is JsonArray all && all.Count > 0) all.RemoveAt(all.Count - 1);
            else attrs.Remove("sculpts");
            ctx.Replace(terrain.With(attrs: attrs));
            return null;
        });

        // A spot level is a point on the terrain that shows the level of the ground there.
        r.Command("addSpot", "Spot level", (ctx, args) =>
        {
            Vec2 at = Args.Point(args, "x", "y");
            Entity terrain = TerrainAt(ctx.Model, args, at);
            // Existing spots are read as (position, datum) pairs. The new spot stores only its
            // plan position and its datum mode.
            var spots = Terrains.SpotLevels(terrain).ToList();
            spots.Add((at, SpotDatum(args["datum"])));
            JsonObject attrs = terrain.CloneAttrs();
            attrs["spots"] = SpotsJson(spots);
            ctx.Replace(terrain.With(attrs: attrs));
            return new JsonObject { ["count"] = spots.Count };
        });
        // Removes every spot level, the one at an index, or the one nearest to x,y.
        r.Command("removeSpot", "Remove spot level", (ctx, args) =>
        {
            // The terrain comes from id here, not from the click position as in addSpot.
            Entity terrain = Terrain(ctx.Model, (string?)args["id"]);
            var spots = Terrains.SpotLevels(terrain).ToList();
            var attrs = terrain.CloneAttrs();
            // The first option given wins: all, then index, then x. If none matches, the list is
            // rewritten unchanged.
            if (args["all"] is JsonValue all && all.TryGetValue<bool>(out bool every) && every)
                spots.Clear();
            else if (Json.Number(args["index"]) is double index && index >= 0 && index < spots.Count)
                spots.RemoveAt((int)index);
            else if (args["x"] is not null && spots.Count > 0)
            {
                var at = Args.Point(args, "x", "y");
                // MinBy picks the spot closest to the given point, and Remove drops the first
                // tuple equal to it.
                spots.Remove(spots.MinBy(s => (s.Item1 - at).Length));
            }
            // An emptied list removes the spots key rather than storing an empty array.
            if (spots.Count > 0) attrs["spots"] = SpotsJson(spots);
            else attrs.Remove("spots");
            ctx.Replace(terrain.With(attrs: attrs));
            return null;
        });
        // Changes the datum mode of one spot level or of all of them; the positions stay.
        r.Command("setSpotDatum", "Spot level datum", (ctx, args) =>
        {
            Entity terrain = Terrain(ctx.Model, (string?)args["id"]);
            // The datum is parsed first, so an unknown mode fails before the terrain's spots are
            // inspected.
            string? datum = SpotDatum(args["datum"]);
            var spots = Terrains.SpotLevels(terrain).ToList();
            if (spots.Count == 0) throw new CommandException("The terrain has no spot level.");
            if (args["all"] is JsonValue all && all.TryGetValue<bool>(out bool every) && every)
                spots = spots.Select(s => (s.Item1, datum)).ToList();
            else if (Json.Number(args["index"]) is double index && index >= 0 && index < spots.Count
                && index == Math.Floor(index))
                spots[(int)index] = (spots[(int)index].Item1, datum);
            else throw new CommandException("Say which spot level (index) or all of them.");
            JsonObject attrs = terrain.CloneAttrs();
            attrs["spots"] = SpotsJson(spots);
            ctx.Replace(terrain.With(attrs: attrs));
            return null;
        });

        // A parcel is the property line as a closed outline on the terrain; without
        // points it is cleared.
        r.Command("setParcel", "Parcel", (ctx, args) =>
        {
            // The presence of the points key decides the case: with points a parcel is set, and
            // without them the existing parcel and its arcs are cleared.
            bool any = args["points"] is not null;
            IReadOnlyList<Vec2>? corners = any ? Args.Points(args) : null;
            // With at least one corner, the terrain is the one under the first corner unless
            // terrainId is given. Otherwise it comes from terrainId, or from id.
            Entity terrain = corners is { Count: > 0 } ? TerrainAt(ctx.Model, args, corners[0])
                : Terrain(ctx.Model, (string?)args["terrainId"] ?? (string?)args["id"]);
            (IReadOnlyList<Vec2> pts, double[]? risesLine)? parcel =
                any ? Terrains.OutlineArg(args, ArcOutline.RisesOf(terrain, "parcel", "parcelArcs"), "A parcel")
                    : null;
            var attrs = terrain.CloneAttrs();
            if (parcel is not null) attrs["parcel"] = Terrains.ContourJson(parcel.Value.pts);
            else attrs.Remove("parcel");
            // Write is called even when clearing, with null rises, so the parcelArcs key tracks
            // the parcel's state.
            ArcOutline.Write(attrs, parcel?.risesLine, "parcelArcs");
            ctx.Replace(terrain.With(attrs: attrs));
            return new JsonObject
            {
                ["id"] = terrain.Id,
                ["area"] = parcel is null ? 0
                    : Math.Round(Math.Abs(ArcOutline.SignedArea(parcel.Value.pts, parcel.Value.risesLine, null)), 2),
            };
        });

        // The terrain boundary is drawn, copied from the parcel, or cleared; the
        // outline's points are then brought along.
        r.Command("setBoundary", "Terrain boundary", (ctx, args) =>
        {
            // fromParcel takes precedence over any points passed in the same call.
            bool fromParcel = args["fromParcel"] is JsonValue p && p.TryGetValue<bool>(out bool fp) && fp;
            bool any = args["points"] is not null;
            IReadOnlyList<Vec2>? corners = any ? Args.Points(args) : null;
            // The terrain is picked the same way as in setParcel: by the first corner when points
            // are given, else by terrainId or id.
            Entity terrain = corners is { Count: > 0 } ? TerrainAt(ctx.Model, args, corners[0])
                : Terrain(ctx.Model, (string?)args["terrainId"] ?? (string?)args["id"]);
            JsonObject attrs = terrain.CloneAttrs();
            if (fromParcel)
            {
                // The parcel's corners and arc rises are copied as they stand, so the boundary
                // matches the parcel edge for edge.
                var copied = ArcOutline.CornersOf(terrain, "parcel");
                // A parcel with fewer than three corners counts as absent.
                if (copied.Count < 3) throw new CommandException("The terrain has no parcel to copy.");
                attrs["boundary"] = Terrains.ContourJson(copied);
                ArcOutline.Write(attrs, ArcOutline.RisesOf(terrain, "parcel", "parcelArcs"), "boundaryArcs");
            }
            else if (any)
            {
                (IReadOnlyList<Vec2> pts, double[]? risesLine) = Terrains.OutlineArg(args,
                    ArcOutline.RisesOf(terrain, "boundary", "boundaryArcs"), "A terrain boundary");
                attrs["boundary"] = Terrains.ContourJson(pts);
                ArcOutline.Write(attrs, risesLine, "boundaryArcs");
            }
            else { attrs.Remove("boundary"); attrs.Remove("boundaryArcs"); }
            // Runs after the boundary keys are final, so it works against the boundary just
            // written.
            TerrainOutlines.Follow(attrs, terrain, true, true);
            ctx.Replace(terrain.With(attrs: attrs));
            return new JsonObject { ["id"] = terrain.Id };
        });

        // A line across a terrain divides it in two: its boundary, its parcel, what is
        // placed on it and what stands on it each follow the piece they lie on.
        r.Command("splitTerrain", "Split terrain", (ctx, args) =>
        {
            Vec2 c, d;
            // True when the points key is present. The line then comes from its first two entries,
            // otherwise from x1,y1 and x2,y2.
            if (args["points"] is null == false)
            {
                var pts = Args.Points(args);
                if (pts is not { Count: >= 2 }) throw new CommandException("A split line needs two points.");
                c = pts[0]; d = pts[1];
            }
            else
            {
                c = Args.Point(args, "x1", "y1");
                d = Args.Point(args, "x2", "y2");
            }
            // Say which terrain; otherwise the one under the middle of the line. Its
            // boundary is cut, or the ground's own outline where it has none.
            Entity terrain = args["id"] is not null ? Terrain(ctx.Model, (string)args["id"]!)
                : TerrainAt(ctx.Model, args, (c + d) * 0.5);
            // Arc rises are read only for a drawn boundary. The fallback ground loop has straight
            // edges, so its rises stay null.
            List<Vec2> outline = ArcOutline.CornersOf(terrain, "boundary");
            double[]? rises = outline.Count >= 3 ? ArcOutline.RisesOf(terrain, "boundary", "boundaryArcs")
                : null;
            if (outline.Count < 3) outline = Terrains.BoundaryLoop(Terrains.Of(terrain));
            if (outline.Count < 3) throw new CommandException("The terrain has no boundary to split.");
            (OutlineCuts.Piece left, OutlineCuts.Piece right) = OutlineCuts.Split(outline, rises, c, d);
            (List<Vec2> lc, double[]? lr) = ArcOutline.Check(left.Corners, left.Rises, "A terrain boundary", null, true);
            (List<Vec2> rc, double[]? rr) = ArcOutline.Check(right.Corners, right.Rises, "A terrain boundary", null, true);
            // The larger piece stays with the terrain.
            if (Math.Abs(Polygon2.SignedArea(rc)) > Math.Abs(Polygon2.SignedArea(lc)))
            { (lc, rc) = (rc, lc); (lr, rr) = (rr, lr); }
            // The original parcel decides which piece keeps it.
            var parcel = ArcOutline.CornersOf(terrain, "parcel");
            // True only when the parcel's centroid is outside the kept piece and inside the new
            // one. A centroid inside both or neither leaves the parcel with the kept piece.
            bool parcelInOther = parcel.Count >= 3 && Polygon2.Contains(lc, Polygon2.Centroid(parcel)) is false
                && Polygon2.Contains(rc, Polygon2.Centroid(parcel));

            // Builds one piece's attributes from a fresh clone of the original terrain. The parcel
            // survives on exactly one piece, and on neither when it had fewer than three corners.
            JsonObject Half(IReadOnlyList<Vec2> bc, double[]? br, bool other)
            {
                var attrs = terrain.CloneAttrs();
                if (parcel.Count < 3 || parcelInOther != other) { attrs.Remove("parcel"); attrs.Remove("parcelArcs"); }
                attrs["boundary"] = Terrains.ContourJson(bc);
                ArcOutline.Write(attrs, br, "boundaryArcs");
                return attrs;
            }
            // Whether a placed item lies on the new piece.
            bool OnOther(JsonNode? item)
                => PlacedAt(item) is { } at && !Polygon2.Contains(lc, at) && Polygon2.Contains(rc, at);
            // Whether an element standing on the terrain lies on the new piece.
            bool MovesOver(string id)
                => ctx.Model.Get(id) is { } e && Anchor(e) is { } at
                    && !Polygon2.Contains(lc, at) && Polygon2.Contains(rc, at);
            // Items with no readable position give OnOther false, so they stay with the kept
            // piece.
            JsonArray SideOf(bool other, JsonArray all)
                => new JsonArray(all.Where(x => OnOther(x) == other).Select(x => x?.DeepClone()).ToArray());

            // a is the kept, larger piece and b the new one.
            JsonObject a = Half(lc, lr, false), b = Half(rc, rr, true);
            // Each piece keeps the ground that lies within its outline.
            var points = Terrains.Points(terrain);
            // Both pieces start from the same full point list and are pruned against their own
            // outline.
            Cage.Prune(a, points, lc); Cage.Prune(b, points, rc);
            // Each piece's outline points are updated against the original terrain's data.
            TerrainOutlines.Follow(a, terrain, true, false);
            TerrainOutlines.Follow(b, terrain, true, false);
            // Spot levels, slope tags and subregions follow the piece they lie on.
            foreach (string key in PlacedKeys)
            {
                // A key holding no array is skipped, so each piece keeps whatever its clone
                // already had under it.
                if (terrain.Attrs[key] is not JsonArray all) continue;
                foreach ((JsonObject half, bool other) in new[] { (a, false), (b, true) })
                {
                    // A side with no items for this key loses the key instead of getting an empty
                    // array.
                    if (SideOf(other, all) is { Count: > 0 } part) half[key] = part; else half.Remove(key);
                }
            }
            // The original entity keeps its id and becomes the kept piece.
            ctx.Replace(terrain.With(attrs: a));
            // The new piece is added as a copy of the original with b's attributes. It is then
            // renamed with a " 2" suffix.
            Entity second = PathEdits.AddLike(ctx, terrain, b);
            ctx.Replace(second.With(name: terrain.Name + " 2"));

            // A relationship moves to the new piece for what stands on it; one that
            // keeps elements on both pieces is divided.
            foreach (Relation rel in ctx.Model.RelationsOf(terrain.Id).Where(x => x.Relating == terrain.Id).ToList())
            {
                // An element moves when its Anchor lies outside the kept outline and inside the
                // new one.
                var moving = rel.Related.Where(MovesOver).ToList();
                if (moving.Count == 0) continue;
                var staying = rel.Related.Where(id => !moving.Contains(id)).ToList();
                // If every related element moves, the whole relation is repointed to the new
                // terrain. Otherwise the stayers keep the original relation and the movers get a
                // new relation of the same class.
                if (staying.Count == 0) ctx.ReplaceRelation(rel with { Relating = second.Id });
                else
                {
                    ctx.ReplaceRelation(rel with { Related = staying });
                    ctx.AddRelation(new Relation(ctx.NewId(), rel.Class, second.Id, moving));
                }
            }
            // Feature lines get both outlines and the cut line so they can be reassigned or
            // divided.
            FeatureLines.FollowSplit(ctx, terrain, second.Id, lc, rc, c, d);
            // The reply lists the kept terrain first and the new piece second.
            return new JsonObject { ["ids"] = new JsonArray { terrain.Id, second.Id } };
        });

        // Two terrains or more become one: the first survives and takes the points,
        // faces, breaklines, sculpting, controls and placed items of all of them;
        // the others are removed and what stood on them moves to the survivor.
        r.Command("mergeTerrains", "Merge terrains", (ctx, args) =>
        {
            // Non-string entries are dropped and duplicates removed while order is kept, so the
            // first listed terrain is the survivor.
            var ids = (args["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>()
                .Distinct().ToList() ?? new List<string>();
            if (ids.Count < 2) throw new CommandException("Select two terrains at least to merge.");
            // Every id must resolve to a terrain before anything is changed.
            var ts = ids.Select(id => Terrain(ctx.Model, id)).ToList();
            Entity survivor = ts[0];
            // Each terrain's levels are taken from its own datum to the survivor's.
            double datum = survivor.Num("datum", 0);
            // index maps a plan key to its position in merged. When two terrains share a point,
            // the first terrain's level is kept.
            var index = new Dictionary<(long, long), int>();
            var merged = new List<Vec3>();
            var seenExisting = new HashSet<(long, long)>();
            var existing = new List<Vec3>();
            var breaklines = new JsonArray();
            var sculpts = new JsonArray();
            var cage = new List<Vec2>();
            // Faces are kept only when every terrain has them.
            List<(int, int, int)>? triangles = ts.All(tr => Terrains.FacesOf(tr).Count > 0) ? new() : null;
            // Each terrain's faces, renumbered into the merged list.
            foreach (Entity tr in ts)
            {
                // Levels are rebased from this terrain's datum to the survivor's. With a terrain
                // datum of 2, a survivor datum of 5 and a stored Z of 3, the merged point gets 3 −
                // 2 + 5 = 6.
                double material = tr.Num("datum", 0);
                var mine = new List<int>();
                foreach (Vec3 p in Terrains.Points(tr))
                {
                    // TryAdd succeeds only for a new plan key, so a shared point is stored once.
                    if (index.TryAdd(PointKey(p), merged.Count))
                        merged.Add(new Vec3(p.X, p.Y, p.Z - material + datum));
                    // mine maps this terrain's local point indices to merged indices, so its faces
                    // can be renumbered.
                    mine.Add(index[PointKey(p)]);
                }
                // When any terrain has no faces, triangles is null and this is skipped for all of
                // them.
                triangles?.AddRange(Terrains.FacesOf(tr).Select(f => (mine[f.Item1], mine[f.Item2], mine[f.Item3])));
                foreach (Vec3 p in Terrains.ExistingPoints(tr))
                    if (seenExisting.Add(PointKey(p))) existing.Add(new Vec3(p.X, p.Y, p.Z - material + datum));
                // Breakline vertices get the same datum shift as the points.
                foreach (var line in Terrains.Breaklines(tr))
                    breaklines.Add(Terrains.PointsJson(line.Select(p =>
                        new Vec3(p.X, p.Y, p.Z - material + datum))));
                // Sculpt strokes are copied as they are, with no datum shift.
                foreach (SculptDab dab in Sculpt.Of(tr)) sculpts.Add(dab.ToJson());
                // Control points are gathered as plan positions and matched to merged indices
                // after the loop.
                cage.AddRange(Cage.Of(tr));
            }
            // A terrain needs three points that span the plane.
            if (!Zensaren.Geometry.Tin.Spans(merged))
                throw new CommandException("The merged points need three that are not in a line.");
            JsonObject attrs = survivor.CloneAttrs();
            // The survivor's points are replaced wholesale by the merged set.
            attrs["points"] = Terrains.PointsJson(merged);
            // The boundary is the union of the boundaries when they make one outline;
            // otherwise there is none, and the reply says so.
            var problems = new JsonArray();
            // The boundary is cleared first, so a failed union leaves the merged terrain without
            // one.
            attrs.Remove("boundary"); attrs.Remove("boundaryArcs");
            // The union is attempted only when at least one terrain has a drawn boundary.
            if (ts.Any(tr => ArcOutline.CornersOf(tr, "boundary").Count >= 3))
            {
                var merge = MergedBoundary(ts);
                if (merge is not null)
                {
                    attrs["boundary"] = Terrains.ContourJson(merge.Corners);
                    ArcOutline.Write(attrs, merge.Rises, "boundaryArcs");
                }
                else problems.Add(MergedBoundaryProblem);
            }
            // outlinePoints is set only when some terrain holds outline points and a merged
            // boundary was written.
            attrs.Remove("outlinePoints");
            if (ts.Any(TerrainOutlines.Holds) && attrs["boundary"] is not null)
            {
                attrs["outlinePoints"] = true;
                var grounds = ts.Select(tr => Terrains.Of(tr)).ToList();
                // Elevations for the outline come from the first terrain, in id order, whose
                // ground has a level at the point.
                TerrainOutlines.Follow(attrs, [], null, p => grounds.Select(g => g.ElevationAt(p.X, p.Y))
                    .FirstOrDefault(z => z is not null), false, false);
            }
            // Distinct drops only triples repeated in the same vertex order.
            if (triangles is { Count: > 0 })
                attrs["faces"] = Terrains.FacesJson(triangles.Distinct().ToList());
            else attrs.Remove("faces");
            // Existing faces always go, since the merged existing points no longer match any one
            // terrain's faces.
            attrs.Remove("existingFaces");
            // A terrain keeps one parcel: the first one among the merged terrains.
            var rings = ts.Where(tr => ArcOutline.CornersOf(tr, "parcel").Count >= 3).ToList();
            attrs.Remove("parcel"); attrs.Remove("parcelArcs");
            if (rings.Count > 0)
            {
                // The first parcel and its arcs are copied raw, since they are plan outlines with
                // no levels to rebase.
                attrs["parcel"] = rings[0].Attrs["parcel"]!.DeepClone();
                if (rings[0].Attrs["parcelArcs"] is { } ra) attrs["parcelArcs"] = ra.DeepClone();
                // The reply names the terrain whose parcel was kept.
                if (rings.Count > 1) problems.Add($"The terrains had {rings.Count} parcels and a terrain keeps one: "
                    + $"the merged terrain keeps {rings[0].Name}'s. Draw the parcel again (Parcel) if it is another.");
            }
            // Empty collections remove their keys rather than storing empty arrays.
            if (breaklines.Count > 0) attrs["breaklines"] = breaklines; else attrs.Remove("breaklines");
            if (sculpts.Count > 0) attrs["sculpts"] = sculpts; else attrs.Remove("sculpts");
            // The control points of all the terrains, found again among the merged points.
            Cage.Write(attrs, merged, Cage.IndicesOf(merged, cage));
            // Placed things keep where they stand.
            foreach (string key in PlacedKeys)
            {
                // Entries are deep-cloned and concatenated in id order.
                var placed = new JsonArray(ts.SelectMany(tr => tr.Attrs[key] as JsonArray
                    is { } a ? a.Select(x => x?.DeepClone()) : []).ToArray());
                if (placed.Count > 0) attrs[key] = placed; else attrs.Remove(key);
            }
            // The existing ground is kept when any terrain had one; only its faces reset.
            if (ts.Any(tr => tr.Attrs["existingPoints"] is JsonArray dp && dp.Count >= 3))
                attrs["existingPoints"] = Terrains.PointsJson(existing);
            else attrs.Remove("existingPoints");
            // The survivor is written before the others are removed, so repointed relations and
            // feature lines have a valid target.
            ctx.Replace(survivor.With(attrs: attrs));
            foreach (Entity tr in ts.Skip(1))
            {
                // Whatever stood on each terrain now stands on the survivor.
                foreach (Relation rel in ctx.Model.RelationsOf(tr.Id).Where(x => x.Relating == tr.Id).ToList())
                    ctx.ReplaceRelation(rel with { Relating = survivor.Id });
                // Feature lines move to the survivor.
                foreach (Entity line in FeatureLines.Of(ctx.Model, tr.Id).ToList())
                {
                    JsonObject a = line.CloneAttrs();
                    a["terrain"] = survivor.Id;
                    // The feature line's terrain attribute now names the survivor.
                    ctx.Replace(line.With(attrs: a));
                }
                // Each other terrain is removed only after its relations and feature lines have
                // moved.
                ctx.Remove(tr.Id);
            }
            // points reports the size of the merged point set after shared points were merged.
            var reply = new JsonObject { ["id"] = survivor.Id, ["points"] = merged.Count };
            if (problems.Count > 0) reply["problems"] = problems;
            return reply;
        });

        // A slope tag is a point, or a grade line between two points.
        r.Command("addSlope", "Slope tag", (ctx, args) =>
        {
            // Both x2 and y2 must be present for a grade line. Otherwise the tag is a single point
            // at x,y.
            bool two = args["x2"] is not null && args["y2"] is not null;
            Vec2 center = two ? Args.Point(args, "x1", "y1") : Args.Point(args, "x", "y");
            // The terrain is found under the tag's first point.
            Entity terrain = TerrainAt(ctx.Model, args, center);
            // Existing tags are deep-cloned, so the new array owns its nodes.
            var slopes = (terrain.Attrs["slopes"] as JsonArray)
                ?.Select(x => x!.DeepClone()).ToList() ?? new List<JsonNode?>();
            if (two)
            {
                Vec2 other = Args.Point(args, "x2", "y2");
                // The ends must be at least 5 cm apart.
                if ((other - center).Length < 0.05)
                    throw new CommandException("A grade line needs two distinct points.");
                // A grade line is stored as [x1, y1, x2, y2] and a point as [x, y]. PlacedAt reads
                // both shapes.
                slopes.Add(new JsonArray(center.X, center.Y, other.X, other.Y));
            }
            else slopes.Add(new JsonArray(center.X, center.Y));
            JsonObject attrs = terrain.CloneAttrs();
            attrs["slopes"] = new JsonArray(slopes.ToArray());
            ctx.Replace(terrain.With(attrs: attrs));
            return new JsonObject { ["count"] = slopes.Count };
        });
        r.Command("removeSlope", "Remove slope tag", (ctx, args) =>
        {
            Entity terrain = Terrain(ctx.Model, (string?)args["id"]);
            // Tags are read as arrays of numbers, so the nearest-tag search can work on plain
            // coordinates.
            var slopes = Terrains.SlopeTags(terrain).ToList<double[]>();
            var attrs = terrain.CloneAttrs();
            // The same precedence as removeSpot applies: all, then a truncated index, then the tag
            // nearest to x,y.
            if (args["all"] is JsonValue all && all.TryGetValue<bool>(out bool every) && every)
                slopes.Clear();
            else if (Json.Number(args["index"]) is double index && index >= 0 && index < slopes.Count)
                slopes.RemoveAt((int)index);
            else if (args["x"] is not null && slopes.Count > 0)
            {
                Vec2 at = Args.Point(args, "x", "y");
                // Distance is measured to a tag's first point, so a grade line is found by its
                // start, not its middle.
                slopes.Remove(slopes.MinBy(s => (new Vec2(s[0], s[1]) - at).Length)!);
            }
            if (slopes.Count > 0)
                attrs["slopes"] = new JsonArray(slopes.Select(s => (JsonNode?)new JsonArray(s.Select(v => (JsonNode?)v).ToArray())).ToArray());
            else attrs.Remove("slopes");
            ctx.Replace(terrain.With(attrs: attrs));
            return null;
        });

        // Keeps the present ground as the existing one, or clears it.
        r.Command("snapshotExisting", "Graded region snapshot", (ctx, args) =>
        {
            // Takes the terrain from id and either clears the stored existing ground or stores a
            // fresh copy.
            Entity terrain = Terrain(ctx.Model, (string?)args["id"]);
            JsonObject attrs = terrain.CloneAttrs();
            // reset set to true clears both existing keys; anything else takes a snapshot.
            if (args["reset"] is JsonValue reset && reset.TryGetValue<bool>(out bool one) && one)
            {
                attrs.Remove("existingPoints");
                attrs.Remove("existingFaces");
            }
            else
            {
                double datum = terrain.Num("datum", 0);
                var snapshot = Terrains.Of(terrain).Tin;
                // Snapshot levels are raised by the datum. A triangulated Z of 1.2 with a datum of
                // 100 is stored as 101.2.
                attrs["existingPoints"] = Terrains.PointsJson(snapshot.Points.Select(p =>
                    new Vec3(p.X, p.Y, p.Z + datum)));
                // The faces are stored with the points, so the snapshot keeps its own
                // triangulation.
                attrs["existingFaces"] = Terrains.FacesJson(snapshot.Triangles);
            }
            ctx.Replace(terrain.With(attrs: attrs));
            return null;
        });

        // Moves one terrain point and returns its new elevation relative to the datum.
        r.Command("moveTerrainPoint", "Move terrain point", (ctx, args) =>
        {
            Entity terrain = Terrain(ctx.Model, (string?)args["id"]);
            var points = Terrains.Points(terrain);
            // A missing index becomes −1 and is rejected. A fractional index is truncated.
            int index = Json.Number(args["index"]) is double n ? (int)n : -1;
            if (index < 0 || index >= points.Count)
                throw new CommandException("There is no such terrain point.");
            double datum = terrain.Num("datum", 0);
            Vec3 old = points[index];
            // x and y default to the point's current position, so a pure level change leaves it in
            // place.
            double x = Json.Number(args["x"]) ?? old.X, y = Json.Number(args["y"]) ?? old.Y;
            // An absolute z is taken above the datum and overrides dz. With a datum of 100, z = 2
            // gives 102; with no z, an old Z of 101 and dz = 0.5 give 101.5.
            double z = Json.Number(args["z"]) is double zz ? zz + datum
                : old.Z + (Json.Number(args["dz"]) ?? 0);
            // The control points carry the change of level to the ground around.
            bool hub = Cage.Indices(terrain).Contains(index);
            // Follow gets the level change and this index as the moved set, and runs before the
            // new point is written. Whatever it does to this index is then overwritten.
            Cage.Follow(terrain, points, new Dictionary<int, double> { [index] = z - old.Z }, new HashSet<int> { index });
            points[index] = new Vec3(x, y, z);
            var attrs = terrain.CloneAttrs();
            attrs["points"] = Terrains.PointsJson(points);
            // A control point moved sideways is written again at its new place.
            if (hub && (x != old.X || y != old.Y))
                Cage.Write(attrs, points, Cage.Indices(terrain).Where(i => i != index).Append(index));
            // The moved index is handed to Settle after the new points are in attrs.
            TerrainOutlines.Settle(attrs, [index]);
            ctx.Replace(terrain.With(attrs: attrs));
            // The reply gives the elevation above the datum, rounded to 4 decimals.
            return new JsonObject { ["index"] = index, ["elevation"] = Math.Round(z - datum, 4) };
        });

        // A batch of points moved at once. z is one level for all of them, above the
        // terrain's datum; otherwise each one rises by dz.
        r.Command("setTerrainPoints", "Set terrain points", (ctx, args) =>
        {
            // Moves a selection of points and returns how many were changed.
            Entity terrain = Terrain(ctx.Model, (string?)args["id"]);
            var pts = Terrains.Points(terrain);
            // Out-of-range or non-numeric indices are dropped silently and duplicates removed. If
            // nothing is left, the command fails.
            var indices = (args["indices"] as JsonArray)?.Select(x => Json.Number(x) is double d ? (int)d : -1)
                .Where(i => i >= 0 && i < pts.Count).Distinct().ToList() ?? new List<int>();
            if (indices.Count == 0) throw new CommandException("No terrain points selected.");
            double datum = terrain.Num("datum", 0);
            double? z = Json.Number(args["z"]);
            double dz = Json.Number(args["dz"]) ?? 0;
            // Each point's change of level, for the control points to carry along.
            var changes = new Dictionary<int, double>();
            foreach (int i in indices)
            {
                Vec3 old = pts[i];
                // With z, every selected point gets the same level, z plus the datum. Otherwise
                // each keeps its own level and rises by dz.
                pts[i] = old with { Z = z is double zz ? zz + datum : old.Z + dz };
                // The actual change is recorded per point, since with an absolute z it differs
                // from point to point.
                changes[i] = pts[i].Z - old.Z;
            }
            // Here Follow runs after the new levels are already in pts, with all selected indices
            // as the moved set.
            Cage.Follow(terrain, pts, changes, indices.ToHashSet());
            var attrs = terrain.CloneAttrs();
            attrs["points"] = Terrains.PointsJson(pts);
            TerrainOutlines.Settle(attrs, indices);
            ctx.Replace(terrain.With(attrs: attrs));
            return new JsonObject { ["count"] = indices.Count };
        });

        // A new terrain point: its level is given, or read off the ground where it lands.
        r.Command("addTerrainPoint", "Add terrain point", (ctx, args) =>
        {
            // Appends a point; existing faces are left untouched.
            Vec2 at = Args.Point(args, "x", "y");
            Entity terrain = TerrainAt(ctx.Model, args, at);
            var points = Terrains.Points(terrain);
            double datum = terrain.Num("datum", 0);
            // When no z is given, the lifted addition turns a missing ground elevation into null,
            // so ?? throws for a point off the ground.
            double z = Json.Number(args["z"]) is double zz ? zz + datum
                : Terrains.Of(terrain).ElevationAt(at.X, at.Y) + datum
                ?? throw new CommandException("The point is outside the terrain: give its elevation.");
            points.Add(new Vec3(at.X, at.Y, z));
            var attrs = terrain.CloneAttrs();
            attrs["points"] = Terrains.PointsJson(points);
            ctx.Replace(terrain.With(attrs: attrs));
            // The new point is always last, so its index is the old count.
            return new JsonObject { ["index"] = points.Count - 1, ["points"] = points.Count };
        });

        r.Command("removeTerrainPoint", "Remove terrain point", (ctx, args) =>
        {
            // Removes a point and renumbers the faces and controls around it.
            Entity terrain = Terrain(ctx.Model, (string?)args["id"]);
            var points = Terrains.Points(terrain);
            int idx = Json.Number(args["index"]) is double n ? (int)n : -1;
            if (idx < 0 || idx >= points.Count)
                throw new CommandException("There is no such terrain point.");
            points.RemoveAt(idx);
            // The check runs on the list without the point, so removing one of only three
            // non-collinear points fails.
            if (!Zensaren.Geometry.Tin.Spans(points))
                throw new CommandException("The terrain needs at least three points that are not in a line.");
            var attrs = terrain.CloneAttrs();
            attrs["points"] = Terrains.PointsJson(points);
            // Triangles that used the removed point go too; indices above it shift.
            var faces = Terrains.FacesOf(terrain);
            if (faces is { Count: > 0 })
            {
                // Every index above the removed one drops by one. With index 4 removed, face
                // (2,5,7) becomes (2,4,6), and any face using 4 is discarded.
                int Shift(int i) => i > idx ? i - 1 : i;
                var kept = faces.Where(f => f.Item1 != idx && f.Item2 != idx && f.Item3 != idx)
                    .Select(f => (Shift(f.Item1), Shift(f.Item2), Shift(f.Item3))).ToList();
                if (kept.Count > 0) attrs["faces"] = Terrains.FacesJson(kept); else attrs.Remove("faces");
            }
            // Control points are pruned against the shortened point list.
            Cage.Prune(attrs, points);
            ctx.Replace(terrain.With(attrs: attrs));
            return new JsonObject { ["points"] = points.Count };
        });

        // Replaces, edits or clears the terrain's control points and their reach.
        r.Command("setTerrainControls", "Terrain control points", (ctx, args) =>
        {
            Entity terrain = Terrain(ctx.Model, (string?)args["id"]);
            var points = Terrains.Points(terrain);
            // The current control indices serve as the base for add, remove and toggle.
            var now = Cage.Indices(terrain).ToHashSet();
            // chosen is null when no indices array is given. Invalid indices are dropped,
            // duplicates removed, and fractional values truncated.
            var chosen = (args["indices"] as JsonArray)?.Select(x => Json.Number(x) is double d ? (int)d : -1)
                .Where(i => i >= 0 && i < points.Count).Distinct().ToList();
            // Controls are cleared, laid on a grid, put on the rim, or set, added,
            // removed or toggled from a selection; with none of these they stay.
            List<int> wanted;
            // The first option given wins: clear, then spacing, then boundary, then indices with a
            // mode.
            if ((args["clear"] is JsonValue c && c.TryGetValue<bool>(out bool off) && off))
                wanted = new();
            else if (Json.Number(args["spacing"]) is double spacing)
            {
                if (spacing < 0.5) throw new CommandException("Controls on a grid need a spacing of half a metre at least.");
                wanted = Cage.Grid(points, spacing);
            }
            else if (args["boundary"] is JsonValue edge && edge.TryGetValue<bool>(out bool border) && border)
                wanted = Cage.Rim(terrain, points);
            else if (chosen is not null)
                wanted = ((string?)args["mode"] ?? "set") switch
                {
                    "set" => chosen,
                    "add" => now.Union(chosen).ToList(),
                    "remove" => now.Except(chosen).ToList(),
                    "toggle" => now.Except(chosen).Union(chosen.Where(i => !now.Contains(i))).ToList(),
                    _ => throw new CommandException("Controls are set, added, removed or toggled."),
                };
            else wanted = now.ToList();
            var attrs = terrain.CloneAttrs();
            // Write receives the full wanted list, which may be empty.
            Cage.Write(attrs, points, wanted);
            // How far a control point reaches; zero reverts to the default.
            if (Json.Number(args["reach"]) is double reach)
            {
                // Reach changes only when given. A reach of zero or less removes the stored value.
                if (reach > 0) attrs["cageReach"] = reach; else attrs.Remove("cageReach");
            }
            // An emptied cage takes its reach too.
            if (attrs["cage"] is null) attrs.Remove("cageReach");
            ctx.Replace(terrain.With(attrs: attrs));
            // The count is read back from what Write stored, not from wanted.
            return new JsonObject { ["count"] = PointLists.Xy(attrs["cage"]).Count };
        });

        // A subregion: a named patch of the terrain with its own outline and material.
        // An arc may round its outline.
        r.Command("addSubregion", "Terrain subregion", (ctx, args) =>
        {
            // Adds a named subregion with its own material to the terrain under its first corner.
            var corners = Args.Points(args);
            if (corners.Count < 3) throw new CommandException("A subregion needs three corners at least.");
            // The terrain is found under the first corner, unless terrainId is given.
            Entity terrain = TerrainAt(ctx.Model, args, corners[0]);
            (IReadOnlyList<Vec2> pts, double[]? risesLine) =
                Terrains.OutlineArg(args, null, "A subregion");
            // Existing subregions are deep-cloned so the rewritten array owns its nodes.
            var subs = (terrain.Attrs["subregions"] as JsonArray)?.Select(x => x!.DeepClone()).ToList()
                ?? new List<JsonNode?>();
            // Each subregion gets its own id from the context, returned with its terrain's id.
            string id = ctx.NewId();
            // The default name counts the existing subregions: with two already present it is
            // "Subregion 3".
            string name = ((string?)args["name"])?.Trim() is { Length: > 0 } n ? n : $"Subregion {subs.Count + 1}";
            // The material is looked up or created by name. The colour is passed along for the
            // case where it is new.
            Entity material = Materials.Ensure(ctx, (string?)args["material"] ?? "Gravel", "#9e9b8f");
            var sub = new JsonObject
            {
                ["id"] = id, ["name"] = name,
                ["contour"] = Terrains.ContourJson(pts),
                ["material"] = material.Id,
            };
            // Arc rises are stored only when the outline has them, rounded to 9 decimals.
            if (risesLine is not null) sub["arcs"] = new JsonArray(risesLine.Select(r => (JsonNode?)Math.Round(r, 9)).ToArray());
            subs.Add(sub);
            JsonObject attrs = terrain.CloneAttrs();
            attrs["subregions"] = new JsonArray(subs.ToArray());
            ctx.Replace(terrain.With(attrs: attrs));
            return new JsonObject { ["id"] = id, ["terrainId"] = terrain.Id };
        });
        // Removes all subregions, those with a given id, or the one at an index.
        r.Command("removeSubregion", "Remove subregion", (ctx, args) =>
        {
            Entity terrain = Terrain(ctx.Model, (string?)args["id"]);
            // Only object entries are carried over, so any other entries are dropped when the list
            // is rewritten.
            var subs = (terrain.Attrs["subregions"] as JsonArray)?.OfType<JsonObject>()
                .Select(x => x.DeepClone().AsObject()).ToList() ?? new List<JsonObject>();
            bool all = (args["all"] is JsonValue v && v.TryGetValue<bool>(out bool a) && a);
            string? subId = (string?)args["subregionId"];
            // all wins over subregionId, which removes every entry with that id; the index comes
            // last.
            if (all) subs.Clear();
            else if (subId is not null) subs.RemoveAll(x => (string?)x["id"] == subId);
            else if (Json.Number(args["index"]) is double index && index >= 0 && index < subs.Count)
                subs.RemoveAt((int)index);
            JsonObject attrs = terrain.CloneAttrs();
            // An emptied list removes the key.
            if (subs.Count > 0) attrs["subregions"] = new JsonArray(subs.Cast<JsonNode?>().ToArray());
            else attrs.Remove("subregions");
            ctx.Replace(terrain.With(attrs: attrs));
            return null;
        });

        // The terrain's analysis and its legend; `viewId` judges it against that view.
        r.Query("analysis", (q, args) =>
        {
            // Returns the chosen analysis layer's legend, or null when there is no layer.
            Entity terrain = Terrain(q.Model, (string?)args["id"]);
            // The kind comes from the arguments, then from the terrain's stored analysis
            // attribute, and finally "none".
            string kind = (string?)args["kind"] ?? terrain.Str("analysis") ?? "none";
            // A view is looked up only for a non-empty viewId.
            Entity? view = (string?)args["viewId"] is { Length: > 0 } vid ? Zensaren.Platform.Views.Find(q.Model, vid) : null;
            Analysis.Result? layer = Analysis.Of(q.Model, terrain, kind, view);
            return layer is null ? null : Analysis.Legend(layer);
        });

        // A LandXML document of the chosen terrains and alignments, or of all of them.
        r.Query("landXml", (q, args) =>
        {
            // Without ids, every terrain and alignment is exported. With ids, the same set filters
            // both kinds.
            var ids = (args["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet();
            var terrains = Terrains.All(q.Model).Where(t => ids is null || ids.Contains(t.Id)).ToList();
            // Each alignment source is a function over the model, and their results are
            // concatenated.
            var alignments = LandXml.AlignmentSources.SelectMany(s => s(q.Model))
                .Where(x => ids is null || ids.Contains(x.Id)).ToList();
            if (terrains.Count == 0 && alignments.Count == 0)
                throw new CommandException("The project has no terrain or alignment to export.");
            // Each surface is written from its name, its triangulation and its datum.
            string text = LandXml.Write(
                terrains.Select(t => (t.Name, Terrains.Of(t).Tin, t.Num("datum", 0))).ToList(), alignments);
            // The terrain's or the alignment's name when it is the only one exported.
            string stem = terrains.Count == 1 && alignments.Count == 0 ? terrains[0].Name
                : alignments.Count == 1 && terrains.Count == 0 ? alignments[0].Name
                : terrains.Count > 0 && alignments.Count == 0 ? "terrain" : "project";
            // The reply carries the file name, the document text and how many surfaces and
            // alignments went in.
            return new JsonObject
            {
                ["name"] = stem + ".xml", ["text"] = text,
                ["surfaces"] = terrains.Count, ["alignments"] = alignments.Count,
            };
        });

        // A ditch is an earthworks cut along a line, with a depth, a bottom width and a
        // side slope, set into the terrain under its first point.
        r.Command("addDitch", "Ditch", (ctx, args) =>
        {
            // The polyline is cleaned of repeated points and must keep two.
            IReadOnlyList<Vec2> points = Polyline(args);
            // The host is the terrain under the first point, unless terrainId is given.
            Entity host = TerrainAt(ctx.Model, args, points[0]);
            // The default name numbers ditches on this host only: with two already on it, "Ditch
            // 3".
            int count = Terrains.DitchesOf(ctx.Model, host.Id).Count() + 1;
            // Defaults are a depth of 0.5, a bottom width of 0.4 and a side slope of 1.
            var ditch = new Entity(ctx.NewId(), "IfcEarthworksCut",
                (((string?)args["name"])?.Trim() is { Length: > 0 } n ? n : $"Ditch {count}"),
                Ditches.Attrs(points, Json.Number(args["depth"]) ?? 0.5,
                    Json.Number(args["bottomWidth"]) ?? 0.4, Json.Number(args["slope"]) ?? 1), "TRENCH");
            ctx.Add(ditch);
            // The ditch voids the terrain it is cut into.
            ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", host.Id, new[] { ditch.Id }));
            return new JsonObject { ["id"] = ditch.Id };
        });
        r.Command("updateDitch", "Change ditch", (ctx, args) =>
        {
            // The id must name an entity that Ditches.Is accepts.
            Entity ditch = ctx.Model.Get((string?)args["id"] ?? "") is { } d && Ditches.Is(d)
                ? d : throw new CommandException("There is no such ditch.");
            JsonObject attrs = ditch.CloneAttrs();
            // The path changes only when points are given, and each numeric field only when a
            // number is passed.
            if (args["points"] is not null) attrs["path"] = Terrains.ContourJson(Polyline(args));
            foreach (string key in new[] { "depth", "bottomWidth", "slope" })
                if (Json.Number(args[key]) is double n) attrs[key] = n;
            ctx.Replace(ditch.With(attrs: attrs));
            return null;
        });

        // The same handler serves as the command; see AddPath below.
        r.Command("addPath", "Path", AddPath);
        r.Command("updatePath", "Change path", (ctx, args) =>
        {
            // The id must name an IfcPavement.
            Entity path = Spatial.Require(ctx.Model, (string?)args["id"], "IfcPavement");
            JsonObject attrs = path.CloneAttrs();
            // The path is replaced only when points are sent.
            if (args["points"] is not null) attrs["path"] = Terrains.ContourJson(Polyline(args));
            // `kerb` switches the kerb on or off.
            if (args["kerb"] is JsonValue kerbFlag && kerbFlag.TryGetValue<bool>(out bool lip))
                attrs["kerb"] = lip;
            // Numeric course and kerb sizes are overwritten only when given as numbers.
            foreach (string key in new[] { "width", "surfaceThickness", "baseThickness",
                "kerbHeight", "kerbWidth" })
                if (Json.Number(args[key]) is double n) attrs[key] = n;
            // Material names are resolved to material ids, creating the material without a colour
            // argument.
            foreach (string key in new[] { "surfaceMaterial", "baseMaterial" })
                if ((string?)args[key] is string name)
                    attrs[key] = Materials.Ensure(ctx, name).Id;
            CorridorCommands.WithTemplate(attrs, args);
            ctx.Replace(path.With(attrs: attrs));
            // Path types are applied after the updated path is stored.
            PathTypes.Apply(ctx, args, path.Id);
            return null;
        });

        // Creates a retaining wall along a polyline and contains it in the storey.
        r.Command("addRetainingWall", "Retaining wall", (ctx, args) =>
        {
            IReadOnlyList<Vec2> points = Polyline(args);
            string storey = StoreyId(ctx.Model, args);
            // Unset values get defaults. The high side is on the left unless side is exactly
            // "right", so a missing side means left.
            var spec = new RetainingWalls.Spec(
                Thickness: Json.Number(args["thickness"]) ?? 0.3,
                Height: Json.Number(args["height"]) ?? 1.0,
                TopElevation: Json.Number(args["topElevation"]),
                Embed: Json.Number(args["embed"]) ?? 0.3,
                FootingWidth: Json.Number(args["footingWidth"]) ?? 0.8,
                FootingThickness: Json.Number(args["footingThickness"]) ?? 0.3,
                HighOnLeft: (string?)args["side"] != "right");
            // The material is looked up or created, with a default name and colour when none is
            // given.
            Entity material = Materials.Ensure(ctx, (string?)args["material"] ?? "Reinforced concrete", "#a8a8a8");
            // The default name counts every retaining wall in the model.
            int count = ctx.Model.OfClass("ZensarenRetainingWall").Count() + 1;
            JsonObject attrs = RetainingWalls.Attrs(points, spec, material.Id);
            // Taper is never negative.
            foreach (string key in BatteredWalls.WallKeys)
                if (Json.Number(args[key]) is double t) attrs[key] = Math.Max(0, t);
            // A blank name falls back to the counted default, e.g. "Retaining wall 3".
            var wall = new Entity(ctx.NewId(), "ZensarenRetainingWall",
                (((string?)args["name"])?.Trim() is { Length: > 0 } n ? n : $"Retaining wall {count}"),
                attrs, "RETAININGWALL");
            ctx.Add(wall);
            Spatial.Contain(ctx, storey, wall.Id);
            return new JsonObject { ["id"] = wall.Id };
        });
        r.Command("updateRetainingWall", "Change retaining wall", (ctx, args) =>
        {
            // The id must name a ZensarenRetainingWall.
            Entity wall = Spatial.Require(ctx.Model, (string?)args["id"], "ZensarenRetainingWall");
            JsonObject attrs = wall.CloneAttrs();
            if (args["points"] is not null) attrs["path"] = Terrains.ContourJson(Polyline(args));
            // Numeric sizes are overwritten only when given as numbers.
            foreach (string key in new[] { "thickness", "height", "embed", "footingWidth", "footingThickness" })
                if (Json.Number(args[key]) is double n) attrs[key] = n;
            // A topElevation key with a non-number removes the stored value, while an absent key
            // leaves it alone.
            if (args.ContainsKey("topElevation"))
            {
                if (Json.Number(args["topElevation"]) is double top) attrs["topElevation"] = top;
                else attrs.Remove("topElevation");
            }
            // Any side other than "right" is stored as "left".
            if ((string?)args["side"] is string side)
                attrs["side"] = side == "right" ? "right" : "left";
            // A material name is resolved to a material id.
            if ((string?)args["material"] is string name)
                attrs["material"] = Materials.Ensure(ctx, name).Id;
            // A taper key given without a number clears it.
            foreach (string key in BatteredWalls.WallKeys)
                if (args.ContainsKey(key))
                    if (Json.Number(args[key]) is double t) attrs[key] = Math.Max(0, t);
                    else attrs.Remove(key);
            ctx.Replace(wall.With(attrs: attrs));
            return null;
        });
        r.Command("setRetainingWallSegment", "Change retaining wall segment", (ctx, args) =>
        {
            Entity wall = Spatial.Require(ctx.Model, (string?)args["id"], "ZensarenRetainingWall");
            // Segments are counted between the cleaned path's corners, so a path with 4 corners
            // has segments 0 to 2.
            var corners = Chain.Clean(RetainingWalls.Path(wall)).Item1.ToList();
            int i = (int)(Json.Number(args["index"]) ?? -1);
            // i must be at least 0 and below corners − 1.
            if (i < 0 || i >= corners.Count - 1)
                throw new CommandException("The wall has no such segment.");

            var attrs = wall.CloneAttrs();
            // The segments array is padded with empty objects up to the segment count, so index i
            // always exists.
            var segments = attrs["segments"] as JsonArray ?? new JsonArray();
            while (segments.Count < corners.Count - 1) segments.Add(new JsonObject());
            // A non-object slot is replaced by an empty override object.
            if (segments[i] is not JsonObject overrides) segments[i] = overrides = new JsonObject();

            // For each key that is present, signed keys keep their sign and the others are clamped
            // at zero. A present key without a number clears the override.
            foreach (string key in BatteredWalls.SegmentKeys)
                if (args.ContainsKey(key))
                    if (Json.Number(args[key]) is double t)
                        overrides[key] = BatteredWalls.SignedSegmentKeys.Contains(key) ? t : Math.Max(0, t);
                    else overrides.Remove(key);
            // Only a true warp stores the flag; any other value removes it.
            if (args.ContainsKey("warp"))
                if (args["warp"] is JsonValue v && v.TryGetValue<bool>(out bool warp) && warp)
                    overrides["warp"] = true;
                else overrides.Remove("warp");
            // Only the string "segment" sets twist; any other value removes it.
            if (args.ContainsKey("twist"))
                if ((string?)args["twist"] == "segment") overrides["twist"] = "segment";
                else overrides.Remove("twist");
            // A blank name removes the segment's name override.
            if (args.ContainsKey("name"))
                if (((string?)args["name"])?.Trim() is { Length: > 0 } name) overrides["name"] = name;
                else overrides.Remove("name");

            // Length and angle reshape the segment's leg.
            double? length = Json.Number(args["length"]), angle = Json.Number(args["angle"]);
            // The path is reshaped only when a length or an angle is given.
            if (length is not null || angle is not null)
            {
                // A given length must be at least 5 cm.
                if (length is { } len && len < 0.05) throw new CommandException("A segment is 5 cm long at least.");
                // The turn check applies only from the second segment on. An angle of ±179 or more
                // is rejected.
                if (angle is { } turn && i > 0 && Math.Abs(turn) >= 179)
                    throw new CommandException("A segment cannot turn back on the one before it.");
                // Either length or angle may be null when handed to WithSegment.
                attrs["path"] = Terrains.ContourJson(
                    RetainingWallPaths.WithSegment(corners, i, length, angle));
            }

            // Trailing empty or null overrides are trimmed. [{}, {"warp":true}, {}] keeps two
            // entries, and all-empty removes the key.
            while (segments.Count > 0 && segments[segments.Count - 1] is null or JsonObject { Count: 0 })
                segments.RemoveAt(segments.Count - 1);
            if (segments.Count == 0) attrs.Remove("segments");
            else attrs["segments"] = segments;
            ctx.Replace(wall.With(attrs: attrs));
            return null;
        });

        // Plantings are a zone with an outline or a single plant at a point.
        r.Command("addPlanting", "Planting", (ctx, args) =>
        {
            string storey = StoreyId(ctx.Model, args);
            // Unparseable species entries are dropped. An empty result becomes null, the same as
            // absent.
            List<Species>? species = (args["species"] as JsonArray)?
                .Select(Plantings.Parse).OfType<Species>().ToList();
            species = species is { Count: > 0 } ? species : null;
            // Without a seed, a random one from 1 to 99999 is stored so the layout repeats.
            var attrs = new JsonObject
            {
                ["seed"] = Json.Number(args["seed"]) ?? Random.Shared.Next(1, 100000),
                ["exportAs"] = "IfcGeographicElement",
            };
            if (species is not null) attrs["species"] = Plantings.SpeciesJson(species);
            string label;
            // Points make a zone with an outline and a density; otherwise the planting is a single
            // plant at x,y.
            if (args["points"] is not null)
            {
                IReadOnlyList<Vec2> outline = Terrains.CheckOutline(Args.Points(args), "A planting zone");
                attrs["contour"] = Terrains.ContourJson(outline);
                // The density defaults to 3 and is passed through Plantings.Density before
                // storing.
                attrs["density"] = Plantings.Density(Json.Number(args["density"]) ?? 3);
                // The default zone label counts only existing zones, e.g. "Planting 2".
                label = $"Planting {ctx.Model.OfClass("ZensarenPlanting").Count(Plantings.IsZone) + 1}";
            }
            else
            {
                Vec2 at = Args.Point(args, "x", "y");
                attrs["at"] = new JsonArray(at.X, at.Y);
                // A single plant defaults to the first species of the catalogue.
                if (species is null) attrs["species"] = Plantings.SpeciesJson(new[] { Plantings.Catalog[0] });
                // The label is the first given species' name, or the first catalogue entry's.
                label = (species ?? [Plantings.Catalog[0]])[0].Name;
            }
            var entity = new Entity(ctx.NewId(), "ZensarenPlanting",
                (((string?)args["name"])?.Trim() is { Length: > 0 } n ? n : label), attrs, "VEGETATION");
            ctx.Add(entity);
            Spatial.Contain(ctx, storey, entity.Id);
            return new JsonObject { ["id"] = entity.Id };
        });

        // Updates outline, position, density, seed or species, each only when given.
        r.Command("updatePlanting", "Change planting", (ctx, args) =>
        {
            // The id must name a ZensarenPlanting.
            Entity planting = Spatial.Require(ctx.Model, (string?)args["id"], "ZensarenPlanting");
            JsonObject attrs = planting.CloneAttrs();
            if (args["points"] is not null)
                attrs["contour"] = Terrains.ContourJson(Terrains.CheckOutline(Args.Points(args), "A planting zone"));
            // The position changes only when both x and y are present.
            if (args.ContainsKey("x") && args.ContainsKey("y"))
            {
                Vec2 at = Args.Point(args, "x", "y");
                attrs["at"] = new JsonArray(at.X, at.Y);
            }
            // The density goes through Plantings.Density, while the seed is stored as given.
            foreach (string key in new[] { "density", "seed" })
                if (Json.Number(args[key]) is double n)
                    attrs[key] = key == "density" ? Plantings.Density(n) : n;
            // The species list is replaced by what parses. Unlike addPlanting, an empty result is
            // stored as is.
            if (args["species"] is JsonArray list)
                attrs["species"] = Plantings.SpeciesJson(list.Select(Plantings.Parse).OfType<Species>());
            ctx.Replace(planting.With(attrs: attrs));
            return null;
        });
    }

    /// <summary>
    /// storeyId wins; otherwise the model's first storey is used.
    /// </summary>
    private static string StoreyId(IModelView m, JsonObject args) =>
        (string?)args["storeyId"] ?? Spatial.Storeys(m).FirstOrDefault()?.Id
        ?? throw new CommandException("The project has no storey.");

    // The union of the terrains' boundaries (or of their grounds' outlines where they
    // have none), when it makes a single valid outline.
    internal static OutlineUnion.Loop? MergedBoundary(IReadOnlyList<Entity> terrains)
    {
        // Each terrain adds its drawn boundary with arcs, or else its ground loop with straight
        // edges. A terrain with neither adds nothing.
        var loops = new List<OutlineUnion.Loop>();
        foreach (Entity t in terrains)
        {
            List<Vec2> corners = ArcOutline.CornersOf(t, "boundary");
            if (corners.Count >= 3)
                loops.Add(new OutlineUnion.Loop(corners, ArcOutline.RisesOf(t, "boundary", "boundaryArcs")));
            else if (Terrains.BoundaryLoop(Terrains.Of(t)) is { Count: >= 3 } ground)
                loops.Add(new OutlineUnion.Loop(ground, null));
        }
        // Null unless the union forms exactly one loop.
        if (OutlineUnion.Of(loops)?.Single is not { } single) return null;
        // A loop that fails the outline check gives null rather than an error, so the merge
        // reports a problem and continues.
        try
        {
            (List<Vec2> corners, double[]? rises) =
                ArcOutline.Check(single.Corners, single.Rises, "A terrain boundary", null, true);
            return new OutlineUnion.Loop(corners, rises);
        }
        catch (CommandException)
        {
            return null;
        }
    }

    // Where a placed item stands: a subregion's centroid, a slope line's middle, or a point.
    private static Vec2? PlacedAt(JsonNode? item)
    {
        // A subregion is placed at its contour's centroid, or nowhere when it has fewer than three
        // corners.
        if (item is JsonObject region)
            return PointLists.Xy(region["contour"]) is { Count: >= 3 } contour ? Polygon2.Centroid(contour) : null;
        // Anything other than an object or an array of at least two entries has no position.
        if (item is not JsonArray row || row.Count < 2) return null;
        // A third entry that is text is no coordinate.
        IEnumerable<JsonNode?> entries = row.Count == 3 && row[2] is JsonValue third && third.TryGetValue<string>(out _)
            ? row.Take(2) : row;
        // Non-numeric entries become NaN, so the finite check below rejects the whole item.
        double[] values = entries.Select(x => Json.Number(x) ?? double.NaN).ToArray();
        if (!values.All(double.IsFinite)) return null;
        // Four or more values give the midpoint of the first two pairs, so [0,0,4,2] gives (2,1).
        // Two or three give the first pair.
        return values.Length >= 4
            ? new Vec2((values[0] + values[2]) / 2, (values[1] + values[3]) / 2)
            : new Vec2(values[0], values[1]);
    }

    // Where an element stands: the centroid of its outline, or the middle of its path.
    private static Vec2? Anchor(Entity e)
    {
        // An outline with at least three corners gives its centroid.
        IReadOnlyList<Vec2> contour = Terrains.Contour(e, "contour");
        if (contour is { Count: >= 3 }) return Polygon2.Centroid(contour);
        IReadOnlyList<Vec2> path = Terrains.Contour(e, "path");
        // A one-point path gives that point; an empty path gives no anchor.
        if (path.Count < 2) return path.Count == 1 ? path[0] : null;
        // The path is walked to half its length. For (0,0),(4,0),(4,6) the length is 10 and rest
        // is 5, so after the first leg rest is 1 and the point is (4,1).
        double rest = Polyline2.Length(path) / 2;
        for (int i = 0; i + 1 < path.Count; i++)
        {
            Vec2 leg = path[i + 1] - path[i];
            double length = leg.Length;
            // Zero-length legs are skipped by the length check.
            if (rest <= length && length > 0) return path[i] + leg * (rest / length);
            rest -= length;
        }
        // Reached only when rounding leaves rest just past the last leg.
        return path[path.Count - 1];
    }

    /// <summary>
    /// Every terrain lookup by id in this class goes through Terrains.Require.
    /// </summary>
    private static Entity Terrain(IModelView m, string? id) => Terrains.Require(m, id);

    private static string? SpotDatum(JsonNode? node)
    {
        // A missing datum means the project datum, stored as null.
        if (node is null) return null;
        // A non-string value passes null to LevelDatum.ModeOf.
        string? mode = node is JsonValue v && v.TryGetValue(out string? s) ? s : null;
        // "project" is the same as no datum.
        if (mode == "project") return null;
        return LevelDatum.ModeOf(mode)
            ?? throw new CommandException("A spot level is written relative to ±0.00, as an altitude or both (or as the view's).");
    }

    /// <summary>
    /// Each spot is written by Terrains.SpotJson from its position and datum.
    /// </summary>
    private static JsonArray SpotsJson(IEnumerable<(Vec2, string?)> spots) =>
        new JsonArray(spots.Select(s => (JsonNode?)Terrains.SpotJson(s.Item1, s.Item2)).ToArray());

    /// <summary>
    /// The choice runs in this order: terrainId, then the terrain under the point, then the
    /// project's first terrain, and otherwise the command fails.
    /// </summary>
    private static Entity TerrainAt(IModelView m, JsonObject args, Vec2 at) =>
        (string?)args["terrainId"] is string id ? Terrain(m, id)
        : Terrains.Under(m, at) ?? Terrains.All(m).FirstOrDefault()
            ?? throw new CommandException("The project has no terrain.");

    private static IReadOnlyList<Vec2> Polyline(JsonObject args)
    {
        // Repeated points within 1e-6 are removed before the two-point check.
        List<Vec2> points = Polyline2.Dedupe(Args.Points(args), false, 1e-6);
        if (points.Count < 2) throw new CommandException("The path needs two points at least.");
        return points;
    }

    // A path is a pavement drawn along a line, with its surface and base courses and
    // an optional kerb, and the corridor template written with it. It is contained
    // where the terrain under its start is, and set into that terrain.
    internal static JsonNode? AddPath(ICommandContext ctx, JsonObject args)
    {
        // The polyline is cleaned and checked before anything is created.
        IReadOnlyList<Vec2> points = Polyline(args);
        string storey = StoreyId(ctx.Model, args);
        // Only the terrain under the first point is considered, and the path may have none.
        Entity? ground = Terrains.Under(ctx.Model, points[0]);
        // The defaults are a width of 1.5, a surface of 0.06, a base of 0.2 and a 0.1 by 0.1 kerb.
        // The kerb is off unless kerb is true.
        var courses = new Paths.Courses(
            Json.Number(args["width"]) ?? 1.5,
            Json.Number(args["surfaceThickness"]) ?? 0.06,
            Json.Number(args["baseThickness"]) ?? 0.2,
            args["kerb"] is JsonValue kerb && kerb.TryGetValue<bool>(out bool lip) && lip,
            Json.Number(args["kerbHeight"]) ?? 0.1,
            Json.Number(args["kerbWidth"]) ?? 0.1);
        // Both course materials are looked up or created with default names and colours.
        Entity surface = Materials.Ensure(ctx, (string?)args["surfaceMaterial"] ?? "Paving stone", "#b8ad9c");
        Entity bed = Materials.Ensure(ctx, (string?)args["baseMaterial"] ?? "Gravel", "#a39888");
        // The default name counts every pavement in the model.
        int count = ctx.Model.OfClass("IfcPavement").Count() + 1;
        var path = new Entity(ctx.NewId(), "IfcPavement",
            (((string?)args["name"])?.Trim() is { Length: > 0 } n ? n : $"Path {count}"),
            CorridorCommands.WithTemplate(Paths.Attrs(points, courses, surface.Id, bed.Id), args), "FLEXIBLE");
        ctx.Add(path);
        // A path on a terrain goes in that terrain's storey, falling back to the resolved storey.
        // A path off any terrain goes in the resolved storey.
        string container = ground is null ? storey : Spatial.StoreyOf(ctx.Model, ground.Id)?.Id ?? storey;
        Spatial.Contain(ctx, container, path.Id);
        // The void relation is added only when a terrain lies under the start.
        if (ground is not null)
            ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", ground.Id, new[] { path.Id }));
        // Path types are applied once the path and its relations exist.
        PathTypes.Apply(ctx, args, path.Id);
        return new JsonObject { ["id"] = path.Id };
    }

    // A point's plan position to the micrometre, for finding shared points.
    internal static (long, long) PointKey(Vec3 p) =>
        ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6));
}
