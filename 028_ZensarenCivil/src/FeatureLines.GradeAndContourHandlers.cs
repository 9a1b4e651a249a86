/*
 * Handles three feature-line commands: setting one segment's grade, dragging a contour across a
 * terrain, and finding the contour nearest a point. Each reads its arguments from a JSON object
 * and reads the line's spec through SpecOf. Each writes fresh attributes and commits them with
 * ctx.Replace or ctx.Add. DragContour uses a drawn contour if one exists at that elevation, or
 * builds one from the surface's chained contours. It then shifts that line and raises or lowers
 * the terrain points inside the reach to match. The small classes at the end hold per-call state
 * for station spans, draping and corner offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;
using JsonObject = System.Text.Json.Nodes.JsonObject;
using JsonArray = System.Text.Json.Nodes.JsonArray;

namespace Zensaren.Civil;

public static partial class FeatureLines
{
    private sealed partial class Handlers
    {
        /// <summary>
        /// The segment index must be a whole number from 0 to Segments − 1. Lines with an elevation
        /// are rejected, and so is the closing segment of a closed line. With no "grade" argument
        /// the segment's grade is cleared and no heights change. Otherwise one end keeps its height
        /// and the other is freed. keep "end" pins corner s+1 and frees s; anything else pins s and
        /// frees s+1. The freed corner must not be locked.
        /// </summary>
        internal JsonNode SetSegmentGrade(ICommandContext ctx, JsonObject a)
        {
            var line = Require(ctx.Model, (string)a["id"]!);
            var d = SpecOf(line);
            var n = d.Corners.Count;
            if (Zensaren.Model.Json.Number(a["segment"]) is not { } seg
                || seg < 0 || seg >= d.Segments || seg != Math.Floor(seg))
                throw new Zensaren.Platform.CommandException($"Which segment? The line has {d.Segments}, from 0.");
            var s = (int)seg;
            if (d.Elevation is not null) throw new CommandException("A contour is level: it has no grade. Clear its elevation to give it one.");
            if (d.Closed && s == n - 1) throw new CommandException("The closing segment's grade follows from its two ends: type it on another segment.");
            var grades = d.Grades.ToArray();
            // A draped line starts with no stored corner heights; otherwise the stored Z values
            // are copied so they can be edited.
            var zok = d.Drape ? d.Corners.Select(_ => (double?)null).ToList() : d.Z.ToList();
            var keep = (string?)a["keep"] == "end";
            var raw = a["grade"] is not null;
            double? value = raw ? Grade(a["grade"]) ?? throw new CommandException("A grade is a number (0.02), a percent (2 %) or one in N (1:50).") : null;
            if (raw)
            {
                // A typed grade pins one end of the segment at its height
                // and frees the other end to follow the grade.
                var ground = GroundOf(ctx.Model, line);
                var cz = CornerZ(d, ground);
                var (from, to) = keep ? (s + 1, s) : (s, s + 1);
                if (d.LockedAt(to % n)) throw new CommandException(LockedMessage(to % n));
                // The pinned end uses its stored height, or else the height CornerZ derives over
                // the ground; with neither, the command fails.
                var moved = zok[from] switch
                {
                    { } z => z,
                    _ => cz[from] is { } stay ? stay : throw new CommandException(Off(from, d.Corners[from]))
                };
                zok[from] = moved;
                zok[to] = null;
                // Segment s−1 also ends at the freed corner s, so its grade is cleared.
                if (keep && s > 0) grades[s - 1] = null;
            }
            grades[s] = value;
            var entity = line.CloneAttrs();
            // Dropping "drape" means the line is written back with the explicit heights in zok.
            entity.Remove("drape");
            entity["points"] = PointsJson(d.Corners, zok);
            WriteGrades(entity, grades);
            Check(entity, TerrainOf(ctx.Model, line));
            ctx.Replace(line.With(null, entity));
            var after = CornerZ(SpecOf(entity), GroundOf(ctx.Model, line));
            // Heights are recomputed from the written entity and rounded to six decimals, with
            // null for corners that have none.
            return new JsonObject { ["z"] = new JsonArray(after.Select(v => (JsonNode?)(v is { } z ? Math.Round(z, 6) : null)).ToArray()) };
        }

        /// <summary>
        /// Moves a contour by the vector from "from" to "to" and reshapes the terrain within
        /// "reach" of the grab point.
        /// </summary>
        internal JsonNode DragContour(ICommandContext ctx, JsonObject a)
        {
            var from = Vec(a["from"]) ?? throw new CommandException("Where is the contour grabbed? from: [x, y].");
            var to = Vec(a["to"]) ?? throw new CommandException("Where to? to: [x, y].");
            var drag = to - from;
            if (drag.Length < 1e-6) throw new CommandException("The contour was not moved.");
            // With no positive reach given, it defaults to max(2, 3 × drag). A drag of 1.5 m gives
            // 4.5 m; a drag of 0.5 m gives 2 m.
            var reach = Zensaren.Model.Json.Number(a["reach"]) is double r && r > 0 ? r : Math.Max(2, 3 * drag.Length);
            if (reach < 2 * drag.Length) throw new CommandException($"The reach ({reach:0.##} m) must be twice the drag ({drag.Length:0.##} m) at least, or the ground would fold over itself.");
            var model = ctx.Model;
            var lineId = (string?)a["lineId"];
            var curve = lineId is not null ? Require(model, lineId) : null;
            // The terrain comes from the given line, else from "id", then "terrainId", then the
            // terrain under the grab point.
            var land = curve is not null
                ? TerrainOf(model, curve)
                : Terrains.Require(model, (string?)a["id"] ?? (string?)a["terrainId"] ?? Terrains.Under(model, from)?.Id);
            var surface = Terrains.Of(land);

            if (curve is null)
            {
                var z = Zensaren.Model.Json.Number(a["elevation"])
                    ?? throw new CommandException("Which contour? Give its elevation.");
                // A drawn line matches only if its elevation equals the requested one to within
                // 1e-9.
                curve = Of(model, land.Id).FirstOrDefault(l =>
                    l.Num("elevation") is { } v && !double.IsNaN(v) && Math.Abs(v - z) <= 1e-9);
                if (curve is null)
                {
                    // Pad outlines with fewer than three vertices are dropped before they reach
                    // ChainedContours.
                    var pads = Terrains.Pads(model, land.Id)
                        .Select(p => (ArcOutline.BuiltOf(p, "contour", "arcs"), (IReadOnlyList<IReadOnlyList<Vec2>>)OutlineHoles.Built(p)))
                        .Where(p => p.Item1.Count >= 3);
                    // The ring closest to the grab point is taken; it must also lie within the
                    // reach.
                    var nearest = Terrains.ChainedContours(surface, z, pads)
                        .Select(ring => (ring, dist: PolyDistance(ring, from)))
                        .OrderBy(x => x.dist).FirstOrDefault();
                    if (nearest.ring is null || nearest.dist > reach)
                        throw new CommandException($"There is no contour at {z:0.00} near the point grabbed.");
                    // Only the part of the ring within the reach is kept. The returned flag says
                    // whether that part is still a closed ring.
                    var (kept, closed) = Within(nearest.ring, from, reach);
                    if (kept.Count < 2) throw new CommandException("The contour grabbed has too little within the reach.");
                    // The new contour is placed forward by the drag onto where the ground ends up,
                    // the same way an existing line is shifted.
                    var pts = kept.Select(q => q + drag).ToList();
                    var attrs = new JsonObject
                    {
                        [TerrainKey] = land.Id,
                        ["points"] = PointsJson(pts, pts.Select((Func<Vec2, double?>)(_ => null)).ToList()),
                        ["elevation"] = R(z),
                    };
                    if (closed) attrs["closed"] = true;
                    // The name uses invariant formatting, so elevation 12.5 gives "Contour 12.50"
                    // whatever the culture.
                    var created = new Entity(ctx.NewId(), Class, "Contour " + z.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), attrs);
                    ctx.Add(created);
                    if (Spatial.StoreyOf(model, land.Id) is { } sp) Spatial.Contain(ctx, sp.Id, created.Id);
                    lineId = created.Id;
                }
                else lineId = curve.Id;
            }
            else lineId = curve.Id;

            var current = model.Get(lineId);
            // This runs only for a line that already existed; a contour just created has curve
            // null and is already placed forward.
            if (current is not null && ReferenceEquals(current, curve))
            {
                // The spec is densified around the grab point, then every corner it returns moves
                // by the full drag.
                var spec = Densified(SpecOf(curve), from, reach);
                var attrs = curve.CloneAttrs();
                attrs["points"] = PointsJson([.. spec.Corners.Select(v => v + drag)], spec.Z);
                // Arcs are written only if some rise differs from zero; otherwise the key is
                // removed.
                if (spec.Rises.Any(r => Math.Abs(r) > 1e-12)) attrs["arcs"] = new JsonArray([.. spec.Rises.Select(r => (JsonNode?)r)]);
                else attrs.Remove("arcs");
                WriteGrades(attrs, spec.Grades);
                WriteCurves(attrs, spec.Curves);
                WriteLocked(attrs, spec.Locked);
                ctx.Replace(curve.With(null, attrs));
            }
            var z2 = Terrains.Points(land);
            var entity = land.CloneAttrs();
            // The existing-ground snapshot is made only once. Its heights have the terrain's datum
            // (default 0) added.
            if (entity["existingPoints"] is not JsonArray { Count: >= 3 })
            {
                // Existing ground has no copy of its own: its source only
                // becomes one when it changes, and this is the change.
                var src = Terrains.Base(land).Tin;
                var datum0 = land.Num("datum", 0);
                entity["existingPoints"] = Terrains.PointsJson(src.Points.Select(p => new Vec3(p.X, p.Y, p.Z + datum0)));
                entity["existingFaces"] = Terrains.FacesJson(src.Triangles);
            }
            var moved = 0;
            for (var i = 0; i < z2.Count; i++)
            {
                var q = z2[i].Xy;
                // signed is how far the point lies inside the reach circle. Points on or beyond
                // the edge, and points with no surface height, are skipped.
                var signed = reach - (q - from).Length;
                if (signed <= 0 || surface.ElevationAt(q.X, q.Y) is not { } onRidge) continue;
                // The ground here takes the height found upstream along the drag, scaled by how
                // far inside the reach it lies: a point 1 m from the grab with reach 6 m and drag
                // (2, 0) reads the surface five sixths of 2 m back, one at the edge reads its own
                // height and does not move.
                var upstream = q - drag * (signed / reach);
                if (surface.ElevationAt(upstream.X, upstream.Y) is not { } wasThere) continue;
                // The change is rounded to nine decimals; changes below 1e-12 are ignored and not
                // counted in moved.
                var dz = Math.Round(wasThere - onRidge, 9);
                if (Math.Abs(dz) < 1e-12) continue;
                z2[i] = z2[i] with { Z = z2[i].Z + dz };
                moved++;
            }
            if (moved > 0) entity["points"] = Terrains.PointsJson(z2);
            // The terrain is replaced only if its attributes actually changed as JSON text.
            if (entity.ToJsonString() != land.Attrs.ToJsonString()) ctx.Replace(land.With(null, entity));
            return new JsonObject { ["id"] = lineId, ["moved"] = moved, ["reach"] = Math.Round(reach, 4) };
        }

        /// <summary>
        /// Builds the same outline-and-holes pair that DragContour builds inline for pads.
        /// </summary>
        internal (IReadOnlyList<Vec2> built, IReadOnlyList<IReadOnlyList<Vec2>> holes) PadOutline(Entity p)
            => (ArcOutline.BuiltOf(p, "contour", "arcs"), OutlineHoles.Built(p));

        /// <summary>
        /// An outline needs at least three vertices to be used.
        /// </summary>
        internal bool HasOutline((IReadOnlyList<Vec2> built, IReadOnlyList<IReadOnlyList<Vec2>> holes) p) => p.built.Count >= 3;

        internal double DistanceOf((List<Vec2> v, double dist) x) => x.dist;

        internal double? NoHeight(Vec2 a) => (double?)null;

        internal bool IsArc(double r) => Math.Abs(r) > 1e-12;

        internal JsonNode RiseJson(double r) => (JsonNode)r;

        /// <summary>
        /// Finds the contour nearest (x, y), each defaulting to 0, within "within" metres (default
        /// 2). Drawn lines with an elevation are checked on each terrain, or on the one given by
        /// "id". Then contours generated at the drawn-interval levels just below and above the
        /// ground height are checked. Returns null if nothing is close enough.
        /// </summary>
        internal JsonNode? NearestContour(IQueryContext q, JsonObject a)
        {
            var at = new Vec2(Zensaren.Model.Json.Number(a["x"]) ?? 0, Zensaren.Model.Json.Number(a["y"]) ?? 0);
            var within = Zensaren.Model.Json.Number(a["within"]) ?? 2;
            (double dist, double z, List<Vec2> pts, string lineId, string? curveId)? best = null;
            var lands = (string?)a["id"] is { } id ? [Terrains.Require(q.Model, id)] : Terrains.All(q.Model).ToList();
            foreach (var land in lands)
            {
                foreach (var line in Of(q.Model, land.Id))
                {
                    if (SpecOf(line) is not { } s || s.Elevation is not { } z) continue;
                    var dist = Distance(s, at);
                    if (dist <= within && (best is null || dist < best.Value.dist)) best = (dist, z, Flat(s), land.Id, line.Id);
                }
                var surface = Terrains.Of(land);
                var step = Terrains.DrawnInterval(land, surface);
                // Without a positive interval no contours are generated, but drawn lines on this
                // terrain were already checked.
                if (step <= 0) continue;
                if (surface.ElevationAt(at.X, at.Y) is not { } here) continue;
                // Ground at 12.3 with step 0.5 checks 12.0 and 12.5. Ground at exactly 12.0 gives
                // one level, because Distinct merges the two equal values.
                foreach (var zc in new[] { Math.Floor(here / step) * step, Math.Ceiling(here / step) * step}.Distinct())
                foreach (var ring in Terrains.ChainedContours(surface, zc, []))
                {
                    // Every ring at each edge of the two bracketing levels,
                    // so a closed hole answers alongside the outer ring
                    var dist = PolyDistance(ring, at);
                    // A generated ring must be closer by more than 1e-9 to win, so a drawn line at
                    // the same distance is kept.
                    if (dist <= within && (best is null || dist < best.Value.dist - 1e-9)) best = (dist, zc, ring, land.Id, null);
                }
            }
            if (best is not { } b) return null;
            var result = new JsonObject
            {
                ["id"] = b.lineId,
                ["elevation"] = Math.Round(b.z, 6),
                ["distance"] = Math.Round(b.dist, 4),
                ["points"] = new JsonArray([.. b.pts.Select(v => (JsonNode)new JsonArray((JsonNode)Math.Round(v.X, 6), (JsonNode)Math.Round(v.Y, 6)))]),
            };
            // lineId appears only when the answer is a drawn line; generated contours have none.
            if (b.curveId is not null) result["lineId"] = b.curveId;
            return result;
        }
    }

    private sealed class StationSpan
    {
        public double[] st;
        /// <summary>
        /// Both ends are excluded with a 1e-9 margin, so a station equal to the first or last
        /// counts as outside.
        /// </summary>
        internal bool IsInside(double x)
            => x > st[0] + 1e-9 && x < st[st.Length - 1] - 1e-9;
    }

    private sealed partial class DrapeContext
    {
        public double datum;
        public Terrain ground;
        public List<IReadOnlyList<Vec2>> covered;
        public Func<Vec3, JsonNode?> pointJson;
        public Func<Vec2, double?> groundAt;
        public Func<List<Vec3>, IEnumerable<List<Vec3>>> splitRuns;
        public Func<Vec3, JsonNode?> offsetJson;
    }

    private sealed class CornerOffsets
    {
        public double[] st;
        public int[] at;
        public bool[] designed;
        public int n;
        public Terrain ground;
        public IReadOnlyList<double?> cornerZ;
        public Spec s;

        /// <summary>
        /// at maps a corner index to its position in the station array.
        /// </summary>
        internal double StationOf(int i) => st[at[i]];

        /// <summary>
        /// A segment is designed only if both its end corners are. The modulo makes the last
        /// segment of a closed line end at corner 0.
        /// </summary>
        internal bool SegmentDesigned(int k) => designed[k] && designed[(k + 1) % n];

        /// <summary>
        /// Where the terrain has no height this gives NaN rather than null.
        /// </summary>
        internal double GroundAt(Vec2 p) => ground.ElevationAt(p.X, p.Y) ?? double.NaN;

        /// <summary>
        /// Height above ground for a designed corner with a height: a corner at 105.2 over ground
        /// at 103.0 gives 2.2. Other corners give 0.
        /// </summary>
        internal double OffsetAt(int i)
            => designed[i] && cornerZ[i] is { } v ? v - GroundAt(s.Corners[i]) : 0;

        /// <summary>
        /// Z becomes height above ground, rounded to nine decimals, or 0 where the ground has no
        /// height.
        /// </summary>
        internal Vec3 AboveGround(Vec3 p)
            => new(p.X, p.Y, double.IsFinite(GroundAt(p.Xy)) ? Math.Round(p.Z - GroundAt(p.Xy), 9) : 0);
    }
}
