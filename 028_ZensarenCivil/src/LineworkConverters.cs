/*
 * Turns chosen plan linework into civil model steps: one terrain through many shapes, a terrain
 * inside an outline, a platform, a parcel, and road, path or breakline features along joined
 * lines. Each converter has a per-shape delegate that validates the shape and throws
 * CommandException on bad input. Terrain and the Along converters also set Together, which handles
 * the chosen shapes at once and returns LineworkGroups of TableSteps, so their per-shape delegates
 * return nothing. Heights is shared by Terrain's check and its Together, so both read a shape's
 * heights the same way.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

public static class LineworkConverters
{
    /// <summary>
    /// The same single-entry array is passed to every converter below.
    /// </summary>
    static readonly string[] Plan = ["plan"];

    public static readonly LineworkConverter Terrain = new(
        "terrain", "Terrain", "civil", "any", Plan,
        [new LineworkOption("elevation", "Height of shapes that bring none", "length")],
        (q, view, s, o) => {
            LineworkConversion.PlanStorey(q.Model, view);
            // The per-shape check fails when Heights finds no finite heights matching the points
            // and no elevation was given. Nothing is returned here because the terrain is built in
            // Together from all shapes.
            if (Heights(s, LineworkConversion.Num(o, "elevation")) is null)
                throw new CommandException("It has no heights: a DXF's contours bring theirs; give a height for those drawn without.");
            return [];
        },
        "One terrain through the points of every shape chosen (contours, surveyed lines), at their heights.")
    {
        // Every chosen shape feeds one terrain, so this returns a single group.
        Together = (q, view, shapes, o) => {
            var storey = LineworkConversion.PlanStorey(q.Model, view);
            double? given = LineworkConversion.Num(o, "elevation");
            // Every point at its height.
            var points = new List<Vec3>();
            foreach (var s in shapes)
            {
                // The ! assumes a height list exists for each shape; the per-shape check throws
                // for any shape where Heights would give null.
                var hs = Heights(s, given)!;
                for (int i = 0; i < s.Points.Count; i++) points.Add(new Vec3(s.Points[i].X, s.Points[i].Y, hs[i]));
            }
            // A vertex shared by two shapes once.
            var seen = new HashSet<(long, long)>();
            // Points are keyed by X and Y rounded to thousandths, and the first occurrence keeps
            // its height. For example, (1.0004, 2) and (1.0001, 2) both key to (1000, 2000), so
            // the second is dropped.
            points = points.Where(p => seen.Add(((long)Math.Round(p.X * 1000), (long)Math.Round(p.Y * 1000)))).ToList();
            // Both the count and the Tin.Spans test use the deduplicated points.
            if (points.Count < 3 || !Tin.Spans(points))
                throw new CommandException("A terrain needs three points at least that are not in a line.");
            var node = new JsonObject
            {
                ["storeyId"] = storey.Id,
                ["points"] = new JsonArray(points.Select(p =>
                    (JsonNode)new JsonArray((JsonNode)Math.Round(p.X, 9), Math.Round(p.Y, 9), Math.Round(p.Z, 9))).ToArray()),
            };
            // The group claims every chosen shape's id, even a shape whose points were all dropped
            // as duplicates.
            return [new LineworkGroup(
                [..shapes.Select(s => s.Id)],
                [new TableStep("civil.addTerrain", node, $"A terrain of {points.Count} points from {shapes.Count} shapes")])];
        }
    };

    public static readonly LineworkConverter Platforms = new(
        "platform", "Platform", "civil", "closed", Plan,
        [new LineworkOption("elevation", "Elevation (empty: the ground's at its middle)", "length")],
        (q, view, s, o) => {
            LineworkConversion.PlanStorey(q.Model, view);
            LineworkConversion.Straight(s, "A platform's outline");
            var mid = s.Middle;
            // Prefers the first terrain with an elevation at the outline's middle, then any
            // terrain at all, and throws only when the model has none.
            var terrain = q.Model.OfClass("IfcGeographicElement")
                    .FirstOrDefault(t => t.PredefinedType == "TERRAIN" && Terrains.Of(t).ElevationAt(mid.X, mid.Y) is not null)
                ?? q.Model.OfClass("IfcGeographicElement").FirstOrDefault(t => t.PredefinedType == "TERRAIN")
                ?? throw new CommandException("No terrain: a platform is levelled into one, so make the terrain first.");
            var node = new JsonObject
            {
                ["terrainId"] = terrain.Id,
                ["points"] = LineworkConversion.Points(s.Points),
            };
            // The key is left out when no number was given.
            if (LineworkConversion.Num(o, "elevation") is double e) node["elevation"] = e;
            return [new TableStep("civil.addPlatform", node, $"A platform of {s.Points.Count} corners in {terrain.Name}")];
        },
    "A platform levelled into the terrain on each closed outline.");

    public static readonly LineworkConverter Parcel = new(
        "parcel", "Parcel", "civil", "closed", Plan, [],
        (q, view, s, _) => {
            var storey = LineworkConversion.PlanStorey(q.Model, view);
            // Ellipses are rejected before Outline is called.
            if (s.Kind == "ellipse") throw new CommandException("A parcel's edges are straight or arcs: the ellipse is not converted (draw it as a polyline or with arcs).");
            var terrains = q.Model.OfClass("IfcGeographicElement").Where(t => t.PredefinedType == "TERRAIN").ToList();
            var (corners, arcs) = s.Outline();
            // The terrain is picked by the first corner, with the same fallback order as for
            // platforms.
            var terrain = terrains.FirstOrDefault(t => Terrains.Of(t).ElevationAt(corners[0].X, corners[0].Y) is not null)
                ?? terrains.FirstOrDefault()
                ?? throw new CommandException("No terrain: a parcel is the boundary of one, so make the terrain first.");
            var node = new JsonObject
            {
                ["terrainId"] = terrain.Id,
                ["points"] = LineworkConversion.Points(corners),
            };
            // With no arcs, a zero-filled array of one entry per corner is sent, so arcs always
            // line up with points.
            node["arcs"] = new JsonArray((arcs ?? new double[corners.Count]).Select(r => (JsonNode)Math.Round(r, 9)).ToArray());
            // This only changes the step's description; the same setParcel step is produced either
            // way.
            var replaces = terrain.Attrs["parcel"] is JsonArray existing && existing.Count > 0 ? ", in place of its parcel" : "";
            return [new TableStep("civil.setParcel", node, $"The parcel of {terrain.Name}, {corners.Count} corners{replaces}")];
        },
        "The parcel (the property's boundary) of the terrain under each closed outline, its arcs kept."
    );

    public static readonly LineworkConverter TerrainOnOutline = new(
        "terrainOutline", "Terrain inside", "civil", "closed", Plan,
        [new LineworkOption("elevation", "Height (empty: the ground under it)", "length")],
        (q, view, s, o) => {
            var storey = LineworkConversion.PlanStorey(q.Model, view);
            if (s.Kind == "ellipse") throw new CommandException("A terrain's outline has straight edges or arcs: the ellipse is not converted (draw it as a polyline or with arcs).");
            var (corners, arcs) = s.Outline();
            double? given = LineworkConversion.Num(o, "elevation");
            // Every vertex is a point: at the drawing's heights where it has them all, else
            // at the given height (or the ground's).
            var own = s.Kind != "circle" && s.Heights is { Count: var n } hs && n == s.Points.Count && hs.All(double.IsFinite) ? hs : null;
            var node = new JsonObject
            {
                ["storeyId"] = storey.Id,
                ["points"] = new JsonArray(corners.Select((c, i) => (JsonNode)(own is null
                    ? new JsonArray((JsonNode)Math.Round(c.X, 9), Math.Round(c.Y, 9))
                    : new JsonArray((JsonNode)Math.Round(c.X, 9), Math.Round(c.Y, 9), Math.Round(own[i], 9)))).ToArray()),
                ["arcs"] = new JsonArray((arcs ?? new double[corners.Count]).Select(r => (JsonNode)Math.Round(r, 9)).ToArray()),
            };
            // Exactly one of elevation or ground is set.
            if (given is double gv) { node["elevation"] = gv; } else { node["ground"] = true; }
            return [new TableStep("civil.addTerrainOnOutline", node, $"A terrain inside {corners.Count} corners")];
        },
        "A terrain inside each closed outline, every vertex of it a point with a grip."
    );

    // Roads, paths, breaklines: one feature along lines meeting end to end.
    public static readonly LineworkConverter Roads = Along("road", "Road",
        "A road (two lanes, kerbs and sidewalks) along lines meeting end to end; their heights give its profile.");

    public static readonly LineworkConverter Paths = Along("path", "Path",
        "A path along lines meeting end to end.");

    public static readonly LineworkConverter Breaklines = Along("breakline", "Breakline",
        "A breakline of the terrain along lines meeting end to end, at their heights (the ground's where they have none).");

    /// <summary>
    /// Builds an open-line converter. Only "path" gets a different converter id, "civilPath"; the
    /// step still carries the plain kind under "as".
    /// </summary>
    public static LineworkConverter Along(string kind, string label, string description) => new(
        kind == "path" ? "civilPath" : kind, label, "civil", "open", Plan,
        [],
        (q, view, s, _) => {
            LineworkConversion.PlanStorey(q.Model, view);
            // The check needs the shape to exist in the model and to have points from
            // LineworkElements.Points.
            if (q.Model.Get(s.Id) is not { } shape || LineworkElements.Points(shape) is null)
                throw new CommandException($"{label} follows lines and open polylines.");
            // A breakline is refused while the model has no terrain.
            if (kind == "breakline" && !q.Model.OfClass("IfcGeographicElement").Any(t => t.PredefinedType == "TERRAIN"))
                throw new CommandException("No terrain: a breakline is the terrain's, so make the terrain first.");
            return [];
        },
        description
    )
    {
        Together = delegate(IQueryContext q, Entity view, IReadOnlyList<LineworkShape> shapes, JsonObject o)
        {
            var storey = LineworkConversion.PlanStorey(q.Model, view);
            var done = new List<LineworkGroup>();
            var used = new HashSet<string>();
            foreach (var s in shapes)
            {
                // A shape already absorbed into an earlier chain is skipped, so several picked
                // pieces of one chain still give one group.
                if (used.Contains(s.Id)) continue;
                // The pieces the chain is joined from: its own layer across the whole
                // view, not just what was picked.
                var shape = q.Model.Get(s.Id)!;
                var viewId = shape.Str("viewId");
                var layer = shape.Str("layer");
                var pieces = q.Model.OfClass("IfcAnnotation")
                    .Where(x => x.Str("viewId") == viewId && x.Str("layer") == layer)
                    .Select(x => (E: x, P: LineworkElements.Points(x)!))
                    .Where(x => x.P is not null).ToList();
                // at is the picked shape's index among pieces. Chains joins ends within 0.001, and
                // First takes the chain holding that index.
                var at = pieces.FindIndex(p => p.E.Id == s.Id);
                var chain = LineworkElements.Chains(
                    [..pieces.Select(p => p.P)], 0.001).First(c => c.Members.Contains(at));
                var members = chain.Members.Select(i => pieces[i].E.Id).ToHashSet();
                // Chain members that were not picked belong to the chain but not to this group's
                // ids.
                var shapesOf = shapes.Where(x => members.Contains(x.Id)).Select(x => x.Id).ToList();
                used.UnionWith(shapesOf);
                // The step names only the first picked shape of the chain, its kind and the
                // storey.
                var node = new JsonObject { ["id"] = s.Id, ["as"] = kind, ["storeyId"] = storey.Id };
                done.Add(new LineworkGroup([..shapesOf], [new TableStep("civil.fromLinework", node,
                    $"{label} along {chain.Members.Count} line{(chain.Members.Count == 1 ? "" : "s")} joined end to end")]));
            }
            return done;
        }
    };

    public static void Register(IModuleRegistry r)
    {
        foreach (var c in new[]
        {
            Terrain, TerrainOnOutline, Platforms, Parcel,
            Roads, Paths, Breaklines,
        }) r.Service(c);
    }

    /// <summary>
    /// Returns one height per point, or null when the shape brings no usable heights and none was
    /// given. For points 3 and heights [NaN, 5, 7], given null gives [5, 5, 7], while given 2 gives
    /// [2, 5, 7]. When the height count differs from the point count, or no height is finite, the
    /// given value is repeated for every point.
    /// </summary>
    public static List<double>? Heights(LineworkShape s, double? given)
    {
        // The drawing's own heights (a DXF's contours bring theirs), a height that is
        // not a number read as the given or the first finite one; the given where it
        // brings none.
        if (s.Heights is { Count: var n } hs && n == s.Points.Count
            && hs.Any(double.IsFinite))
            return [..hs.Select(h => double.IsFinite(h) ? h : given ?? hs.First(double.IsFinite))];
        return given is not { } g ? null : [..s.Points.Select(_ => g)];
    }
}
