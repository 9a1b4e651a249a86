/*
 * Turns drawn linework into steps that run architecture commands. Each LineworkConverter gives an
 * id, a label, the shape kinds and views it takes, its options, and a lambda that takes one shape.
 * The lambda reads the plan's storey, checks the shape, and builds the JSON arguments of a
 * TableStep. The double-line walls converter and the CAD windows converter return nothing for a
 * single shape; their Together lambdas pair or group all the detected shapes at once and return
 * LineworkGroups. FindHost looks for the straight wall that a drawn opening sits in. DoorsFromCad
 * and WindowsFromCad use it to check a shape, then emit architecture.fillAt steps that carry the
 * raw points, and FillAt runs the same search again to place the fill.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture;

/// <summary>The converters from drawn lines to architectural elements.</summary>
public static class LineworkConverters
{
    /// <summary>the wall a drawn opening of the width the line measures sits in on the storey</summary>
    private static (Entity Wall, Vec2 Mid, double Width, double Offset) FindHost(IModelView m, string storeyId, Vec2 a, Vec2 b, string what)
    {
        // The drawn segment from a to b is the opening's width, so a door leaf 0.9 m long gives a
        // 0.9 m wide door.
        var (dx, dy) = (b.X - a.X, b.Y - a.Y);
        var width = Math.Sqrt(dx * dx + dy * dy);
        // Widths outside the range fail with the width in millimetres, so a 5 m line reports "5000
        // mm wide".
        if (width is < 0.3 or > 4.0)
            throw new CommandException($"This {what} is {Math.Round(width * 1000)} mm wide: only 0.3 to 4 m is made.");
        // The wall is matched against the segment's midpoint, not against either end.
        var mid = new Vec2((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        // A null sentinel that stays null when no wall passes every test; the return checks it.
        Entity best = null!;
        var bestGap = double.MaxValue;
        foreach (var wall in m.OfClass("IfcWall"))
        {
            // Walls on another storey are skipped, and so are walls with no storey, because the
            // null Id never equals storeyId.
            if (Spatial.StoreyOf(m, wall.Id)?.Id != storeyId) continue;
            // Arc walls are skipped because the distance below treats a wall as the straight
            // segment from its Start to its End.
            if (PathCurve.Of(wall).IsArc) continue;
            var s = Zensaren.Architecture.Walls.Start(wall);
            var e = Zensaren.Architecture.Walls.End(wall);
            var (ax, ay) = (e.X - s.X, e.Y - s.Y);
            var wallLength = Math.Sqrt(ax * ax + ay * ay);
            // Zero-length walls are skipped before the division. The cross product over both
            // lengths is the sine of the angle between the drawn line and the wall axis: a
            // parallel line gives 0, a perpendicular one gives 1, and anything above 0.1736 is
            // skipped.
            if (wallLength < 1e-6 || Math.Abs(dx * ay - dy * ax) / (width * wallLength) > 0.1736) continue;
            // u is the midpoint's projection on the wall as a fraction of its length. It is
            // clamped to 0..1 so a point past the end measures to the nearer end: for a wall from
            // (0,0) to (4,0) and mid (5,0.1), u is 1.25, clamped to 1, and the gap is about 1.005.
            var u = Math.Clamp(((mid.X - s.X) * ax + (mid.Y - s.Y) * ay) / (wallLength * wallLength), 0, 1);
            var gap = Math.Sqrt(Math.Pow(mid.X - (s.X + u * ax), 2) + Math.Pow(mid.Y - (s.Y + u * ay), 2));
            // A wall more than 0.35 m from the midpoint is too far. The strict >= keeps the first
            // wall met when two are equally near.
            if (gap > 0.35 || gap >= bestGap) continue;
            (best, bestGap) = (wall, gap);
        }
        // Mid and Width are those of the drawn segment, not of the wall. The gap goes out as
        // Offset so callers can rank several candidate segments.
        return best is null ? throw new CommandException($"No wall at this {what}: convert the walls first (a {what} sits in a wall, parallel to it).")
            : (best, mid, width, bestGap);
    }

    /// <summary>
    /// Writes a point as a two-element JSON array [x, y]; the steps below use it for every point
    /// they pass.
    /// </summary>
    private static JsonArray Pt(Vec2 p) => [p.X, p.Y];

    /// <summary>A door or a window where a CAD symbol stands: the wall at the gap, the size the drawing says.</summary>
    private static JsonNode FillAt(ICommandContext ctx, JsonObject args)
    {
        // A step without storeyId fails at once with this message.
        var storey = (string?)args["storeyId"] ?? throw new CommandException("Which storey?");
        // Any kind other than "window" becomes a door, including a missing kind.
        var kind = (string?)args["kind"] == "window" ? "window" : "door";
        // "a" is the fixed end of the opening: a door's hinge or a window line's first point.
        var center = Args.PointOf(args["a"]);
        // "ends" may be missing, which gives an empty list. Only the items that read as a Vec2 are
        // kept.
        var ends = (args["ends"] as JsonArray ?? []).Select(Args.PointOf).OfType<Vec2>();
        (Entity Wall, Vec2 Mid, double Width, double Offset)? best = null;
        // Keeps the first FindHost failure so that, if no end works, the error reported explains
        // the first attempt.
        CommandException? tried = null;
        // Each end is tried as the far end of a segment from the centre. For a swing arc the two
        // ends give the two leaf positions, and the one nearest a wall wins.
        foreach (var end in ends)
        {
            try
            {
                var hit = FindHost(ctx.Model, storey, center, end, kind);
                // The smaller Offset wins; on a tie the earlier end is kept.
                if (best is null || hit.Offset < best.Value.Offset) best = hit;
            }
            catch (CommandException e) { tried ??= e; }
        }
        // With no host, this rethrows the first FindHost error. If there were no usable ends at
        // all, there is none to rethrow, so the generic message is thrown.
        var (wall, _, width, _) = best ?? throw tried ?? new CommandException($"No wall at this {kind}.");
        var type = Openings.EnsureType(ctx, kind);
        // The fill goes at the chosen segment's midpoint along the wall, with the drawn width and
        // the project's default sill.
        var fill = Openings.AddFill(ctx, wall, type, Openings.AlongOf(wall, best.Value.Mid), null, width, null, OpeningSills.ProjectDefault(ctx.Model));
        // Only the new fill's id is returned to the caller.
        return new JsonObject { ["id"] = fill.Id };
    }

    /// <summary>
    /// Makes the fillAt command and all fourteen converters available. A converter left out of the
    /// array below is never offered, even though its field exists.
    /// </summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("fillAt", "Door or window from a CAD symbol", FillAt);
        // The array order sets the order in which the services are registered.
        foreach (var c in new LineworkConverter[] { Walls, WallsFromDoubleLines, DoorsFromCad, WindowsFromCad, Floors, FloorOpenings,
            Ceilings, Rooms, RoofsFromOutlines, Balconies, StairsAlong, Railings, SkirtingsAlong, WallOpenings }) r.Service(c);
    }

    /// <summary>
    /// Declared above every converter that uses it: static readonly fields are set in textual
    /// order, and a converter placed above this line would get null as its view list.
    /// </summary>
    private static readonly string[] Plan = ["plan"];
    public static readonly LineworkConverter Walls = new("walls", "Walls", "architecture", "any", Plan,
        [new("typeId", "Wall type", "type", null, null, "IfcWallType"),
         new("height", "Height", "length", (JsonValue)3.0),
         new("justify", "The line is the wall's", "choice", (JsonValue)"centre", ["centre", "left", "right", "inside", "outside"]),
         new("bottom", "A floor at the bottom of a closed shape", "bool", (JsonValue)false),
         new("top", "A floor at the top of a closed shape", "bool", (JsonValue)false)],
        (q, view, s, o) =>
        {
            // The plan view's storey; every wall from this shape goes on it.
            var storey = Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view);
            // The shape is deep-cloned because a JsonNode can have only one parent, so attaching
            // s.Shape itself would fail while it still belongs to another object.
            var args = new JsonObject { ["shape"] = s.Shape.DeepClone(), ["storeyId"] = storey.Id, ["justify"] = (string?)o["justify"] ?? "centre" };
            // An empty or missing typeId leaves the argument out, so the command's own default
            // type applies.
            if ((string?)o["typeId"] is { Length: > 0 } tid) args["typeId"] = tid;
            if (Zensaren.Platform.LineworkConversion.Num(o, "height") is { } height) args["height"] = height;
            // A circle counts as closed even when its Closed flag is false.
            var closed = s.Closed || s.Kind == "circle";
            // The bottom and top floors are asked for only on closed shapes. On an open line the
            // two options are ignored, whatever they are set to.
            if (closed && Zensaren.Platform.LineworkConversion.Flag(o, "bottom", false)) args["bottom"] = true;
            if (closed && Zensaren.Platform.LineworkConversion.Flag(o, "top", false)) args["top"] = true;
            // One step per shape, so each drawn shape gives its own set of joined walls.
            return [new TableStep("architecture.wallsAlong", args, $"Walls along the {s.Kind} on {storey.Name}")];
        }, "Walls along lines, polylines, arcs and circles, joined at their corners.");

    public static readonly LineworkConverter Floors = new("floor", "Floor", "architecture", "closed", Plan,
        [new("typeId", "Floor type", "type", null, null, "IfcSlabType"),
         new("offset", "Offset from the level", "length", (JsonValue)0.0)],
        (q, view, s, o) =>
        {
            var storey = Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view);
            // Outline gives the corner points and, when present, per-edge arc values. The arcs are
            // rounded to nine decimals so float noise does not reach the command's arguments.
            var (pts, arcs) = s.Outline();
            var args = new JsonObject { ["storeyId"] = storey.Id, ["points"] = Zensaren.Platform.LineworkConversion.Points(pts) };
            if (arcs is not null) args["arcs"] = new JsonArray([.. arcs.Select(r => (JsonNode)Math.Round(r, 9))]);
            var ellipses = s.Ellipses();
            // Ellipses are passed on as the shape gives them, next to the points.
            if (ellipses is not null) args["ellipses"] = ellipses;
            if ((string?)o["typeId"] is { Length: > 0 } tid) args["typeId"] = tid;
            if (Zensaren.Platform.LineworkConversion.Num(o, "offset") is { } offset) args["offset"] = offset;
            // The step's label depends on the shape kind; the arguments are built the same way for
            // every kind.
            return [new TableStep("architecture.addSlab", args,
                s.Kind is "circle" or "ellipse" ? $"A round floor on {storey.Name}" : $"A floor of {pts.Count} corners on {storey.Name}")];
        }, "A floor on each closed outline; a circle makes a round one.");

    /// <summary>The ceiling above each closed outline of the plan, typed and risen to the height it is given.</summary>
    public static readonly LineworkConverter Ceilings = new("ceiling", "Ceiling", "architecture", "closed", Plan,
        [new("typeId", "Ceiling type", "type", null, null, "ZensarenCeilingType"),
         new("height", "Height above the level", "length", (JsonValue)2.7)],
        (q, view, s, o) =>
        {
            // Built like the floor converter's arguments, but the step is addCeiling and the
            // option read is height.
            var storey = Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view);
            var (pts, arcs) = s.Outline();
            var args = new JsonObject { ["storeyId"] = storey.Id, ["points"] = Zensaren.Platform.LineworkConversion.Points(pts) };
            if (arcs is not null) args["arcs"] = new JsonArray([.. arcs.Select(r => (JsonNode)Math.Round(r, 9))]);
            var ellipses = s.Ellipses();
            if (ellipses is not null) args["ellipses"] = ellipses;
            if ((string?)o["typeId"] is { Length: > 0 } tid) args["typeId"] = tid;
            // The height is sent only when the option reads as a number; otherwise the command's
            // own default applies.
            if (Zensaren.Platform.LineworkConversion.Num(o, "height") is { } height) args["height"] = height;
            return [new TableStep("architecture.addCeiling", args,
                s.Kind is "circle" or "ellipse" ? $"A round ceiling on {storey.Name}" : $"A ceiling of {pts.Count} corners on {storey.Name}")];
        }, "A ceiling on each closed outline; a circle makes a round one.");

    /// <summary>The styles the roof converter offers, ids and names in one fixed order.</summary>
    private static readonly string[] RoofStyleIds = [.. Roofs.RoofCatalog.Styles.Select(x => x.Id)];
    /// <summary>
    /// Both arrays sit above RoofsFromOutlines because its option reads RoofStyleIds[0] when it is
    /// built; the ids and labels share the catalogue's order, so each index pairs an id with its
    /// label.
    /// </summary>
    private static readonly string[] RoofStyleNames = [.. Roofs.RoofCatalog.Styles.Select(x => x.Label)];

    /// <summary>A roof over each closed outline of the plan, in the style chosen: its eaves are the outline's own edges.</summary>
    public static readonly LineworkConverter RoofsFromOutlines = new("roof", "Roof", "architecture", "closed", Plan,
        [new("style", "Roof style", "choice", (JsonValue)RoofStyleIds[0], RoofStyleIds, null, RoofStyleNames)],
        (q, view, s, o) =>
        {
            var storey = Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view);
            // The shape goes through Straight before its raw Points are used. Unlike the floor, no
            // arcs or ellipses are passed, so each point is an eave corner.
            Zensaren.Platform.LineworkConversion.Straight(s, "A roof's outline");
            var points = Zensaren.Platform.LineworkConversion.Points(s.Points);
            var args = new JsonObject { ["storeyId"] = storey.Id, ["points"] = points };
            // An empty style is left out, so the command picks its own default.
            if ((string?)o["style"] is { Length: > 0 } style) args["style"] = style;
            return [new TableStep("architecture.addRoof", args, $"A roof of {s.Points.Count} eaves on {storey.Name}")];
        }, "A roof in the style chosen on each closed outline, its eaves the outline's edges.");

    /// <summary>A balcony where a closed outline is drawn: its slab, with the railing and supports of the style</summary>
    public static readonly LineworkConverter Balconies = new("balcony", "Balcony", "architecture", "closed", Plan,
        [new("typeId", "Balcony style", "type", null, null, "ZensarenBalconyType")],
        (q, view, s, o) =>
        {
            var storey = Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view);
            Zensaren.Platform.LineworkConversion.Straight(s, "A balcony's outline");
            // The balcony command takes its corners under "contour", not "points".
            var args = new JsonObject { ["storeyId"] = storey.Id, ["contour"] = Zensaren.Platform.LineworkConversion.Points(s.Points) };
            if ((string?)o["typeId"] is { Length: > 0 } tid) args["typeId"] = tid;
            return [new TableStep("architecture.addBalcony", args, $"A balcony of {s.Points.Count} corners on {storey.Name}")];
        }, "A balcony slab on each closed outline, with its railing and supports from the style.");

    /// <summary>A through opening where a closed outline is drawn on a wall of the view looked at: the outline read on the
    /// view's plane, its points telling the opening's profile along the wall and up</summary>
    public static readonly LineworkConverter WallOpenings = new("wallOpening", "Wall opening", "architecture", "closed",
        ["elevation", "section"],
        [],
        (q, view, s, o) =>
        {
            // Works on an elevation or section, so it reads no plan storey; the wall found below
            // fixes where the opening goes.
            var (pts, arcs) = s.Outline();
            var plane = Platform.Views.PlaneOf(q.Model, q.Services, view, s.Middle.X)
                ?? throw new CommandException("The view has no plane to read the shape on.");
            // The outline's 2D points are lifted into world coordinates through the view's plane.
            var world = pts.Select(plane.World).ToList();
            // The average of the world points stands for the whole shape when the wall is searched
            // for.
            var mid = new Vec3(world.Average(p => p.X), world.Average(p => p.Y), world.Average(p => p.Z));
            // The plane's right direction, flattened to the plan; walls are compared with it.
            var viewAxis = new Vec2(plane.Right.X, plane.Right.Y); // across the view
            Entity? wall = null;
            var bestRead = double.PositiveInfinity;
            foreach (var w in q.Model.OfClass("IfcWall"))
            {
                // Arc walls and walls with a stored body are skipped.
                if (PathCurve.Of(w).IsArc || StoredBodies.Has(w)) continue;
                var s0 = Zensaren.Architecture.Walls.Start(w);
                var e0 = Zensaren.Architecture.Walls.End(w);
                var axis = (e0 - s0).Normalized();
                // A wall passes only if its axis lies along the view's right direction, the sine
                // between them being at most 1e-3.
                if (Math.Abs(Vec2.Cross(axis, viewAxis.Normalized())) > 1e-3) continue; // seen square on only
                var x = Vec2.Dot(new Vec2(mid.X, mid.Y) - s0, axis);
                // The shape's centre must project onto the wall between its start and its end.
                if (x < 0 || x > (e0 - s0).Length) continue;
                // The plan distance from the centre to the wall's line; the nearest wall wins.
                var depth = Math.Abs(Vec2.Cross(axis, new Vec2(mid.X, mid.Y) - s0));
                if (depth < bestRead) (wall, bestRead) = (w, depth);
            }
            if (wall is null) throw new CommandException("No straight wall faces the view behind the shape: draw it over a wall seen square on.");
            var frame = Openings.FrameOf(q.Model, wall);
            // Each point becomes (distance along the wall from frame.Start, height above
            // frame.Base). With Start (0,0), Dir (1,0) and Base 3, the world point (2,1,4) becomes
            // (2,1).
            var profile = world.Select(p => new Vec2(Vec2.Dot(new Vec2(p.X, p.Y) - frame.Start, frame.Dir), p.Z - frame.Base)).ToList();
            // When the wall runs against the view's right direction, the profile's x runs opposite
            // to the drawing, so the outline is mirrored.
            var flip = Vec2.Dot(frame.Dir, viewAxis.Normalized()) < 0; // the outline reads the way the viewer faces
            var args = new JsonObject { ["wallId"] = wall.Id, ["profile"] = Zensaren.Platform.LineworkConversion.Points(profile) };
            // A mirror flips the side each arc bulges to relative to its edge, so the arc values
            // are negated when flip is set. The points need no change because they were already
            // mapped through the wall's frame.
            if (arcs is not null) args["arcs"] = new JsonArray([.. arcs.Select(r => (JsonNode)Math.Round(flip ? -r : r, 9))]);
            return [new TableStep("architecture.addWallOpening", args, $"An opening of its own outline in {wall.Name}")];
        }, "A wall opening of the shape's outline, in the wall the view looks at.");

    /// <summary>An opening where a closed outline is drawn, in the floor of the storey under it</summary>
    public static readonly LineworkConverter FloorOpenings = new("floorOpening", "Floor opening", "architecture", "closed", Plan,
        [],
        (q, view, s, o) =>
        {
            var storey = Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view);
            var (pts, arcs) = s.Outline();
            // Only the shape's middle is tested against the floors, not the whole outline.
            var mid = s.Middle;
            // The first slab on this storey whose contour holds the middle is used; with
            // overlapping slabs, model order decides.
            var slab = q.Model.OfClass("IfcSlab").FirstOrDefault(x =>
                    Spatial.StoreyOf(q.Model, x.Id)?.Id == storey.Id && Geometry.Polygon2.Contains(Slabs.Contour(x), mid))
                ?? throw new CommandException($"No floor on {storey.Name} under the shape: draw the opening inside a floor.");
            // Both the storey and the found slab go to the command, next to the outline.
            var args = new JsonObject { ["storeyId"] = storey.Id, ["slabId"] = slab.Id, ["points"] = Zensaren.Platform.LineworkConversion.Points(pts) };
            if (arcs is not null) args["arcs"] = new JsonArray([.. arcs.Select(r => (JsonNode)Math.Round(r, 9))]);
            var ellipses = s.Ellipses();
            if (ellipses is not null) args["ellipses"] = ellipses;
            return [new TableStep("architecture.addSlabOpening", args, $"An opening of {pts.Count} corners in {slab.Name}")];
        }, "An opening in the floor under each closed outline; a circle makes a round one.");

    /// <summary>A stair where a path is drawn: run along it, up to the storey above; an outline's first edge is its foot and width</summary>
    public static readonly LineworkConverter StairsAlong = new("stair", "Stair", "architecture", "any", Plan,
        [new("typeId", "Stair type", "type", null, null, "IfcStairType"),
         new("width", "Width (empty: the type's; an outline's first edge)", "length", null)],
        (q, view, s, o) =>
        {
            var storey = Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view);
            // The path goes through Straight before its points are read.
            Zensaren.Platform.LineworkConversion.Straight(s, "A stair's path");
            var points = s.Points;
            if (points.Count < 2) throw new CommandException("A stair's path needs two points at least.");
            Vec2 a, b;
            string? turn = null;
            // A null width here means that no width was given.
            var width = Zensaren.Platform.LineworkConversion.Num(o, "width");
            Vec2 normal, edge;
            // A closed shape of three or more points is read as an outline; anything else is read
            // as a path.
            if (s.Closed && points.Count >= 3)
            {   // an outline: its first edge is the foot and width
                (var first, edge) = (points[0], points[1]);
                var mid = (first + edge) * 0.5;
                var step = (edge - first).Normalized();
                var area = 0.0;
                // The shoelace sum gives twice the signed area, positive when the corners run
                // counter-clockwise.
                for (var i = 0; i < points.Count; i++) area += Vec2.Cross(points[i], points[(i + 1) % points.Count]);
                // The normal is the first edge's perpendicular on the outline's inner side. For
                // the square (0,0),(1,0),(1,1),(0,1) the area is positive, the step is (1,0) and
                // the normal is (0,1), so the run goes from (0.5,0) to (0.5,1) with width 1.
                normal = area >= 0 ? new Vec2(-step.Y, step.X) : new Vec2(step.Y, -step.X); // up the run, into the outline
                // The foot is the first edge's midpoint, and the run direction is one unit along
                // the normal.
                a = mid;
                b = mid + normal;
                // When a width option is given, it overrides the first edge's length.
                width ??= (edge - first).Length; // the first edge's length, when no width was asked
            }
            else
            {
                (a, b) = (points[0], points[1]);
                // A turn is sent only when the first corner bends. Collinear points, with a cross
                // product under 1e-9, send no turn.
                if (points.Count >= 3) // the direction it turns at the first corner: left or right when going up
                { var cross = Vec2.Cross(points[1] - points[0], points[2] - points[1]); if (Math.Abs(cross) > 1e-9) turn = cross > 0 ? "left" : "right"; }
            }
            // This guard matters for paths. A repeated first point would give the command no
            // direction.
            if ((b - a).Length < 1e-6) throw new CommandException("A stair's path needs its first two points apart.");
            var args = new JsonObject { ["storeyId"] = storey.Id, ["x"] = Math.Round(a.X, 9), ["y"] = Math.Round(a.Y, 9),
                ["x2"] = Math.Round(b.X, 9), ["y2"] = Math.Round(b.Y, 9) };
            if ((string?)o["typeId"] is { Length: > 0 } tid) args["typeId"] = tid;
            if (turn is not null) args["turn"] = turn;
            // A zero or negative width is left out, so the type's width applies.
            if (width is { } w && w > 0) args["width"] = Math.Round(w, 9);
            return [new TableStep("architecture.addStair", args, $"A stair on {storey.Name}")];
        }, "A stair of the type chosen: its foot at the path's start, climbing along it; an outline's first edge is its foot and width.");

    /// <summary>A skirting where a line is drawn: the board on the side asked for, or on its own side of the wall</summary>
    public static readonly LineworkConverter SkirtingsAlong = new("skirting", "Skirting", "architecture", "open", Plan,
        [new("typeId", "Skirting type", "type", null, null, "ZensarenSkirtingType"),
         new("side", "The board lies on the line's", "choice", (JsonValue)"auto", ["auto", "left", "right"])],
        (q, view, s, o) =>
        {
            var storey = Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view);
            Zensaren.Platform.LineworkConversion.Straight(s, "A skirting");
            // The closed flag goes with the points, so the command can close the run itself.
            var args = new JsonObject { ["storeyId"] = storey.Id, ["points"] = Zensaren.Platform.LineworkConversion.Points(s.Points), ["closed"] = s.Closed };
            if ((string?)o["typeId"] is { Length: > 0 } tid) args["typeId"] = tid;
            // "auto" and any other value are left out, so the command picks the side.
            if ((string?)o["side"] is "left" or "right") args["side"] = (string?)o["side"];
            return [new TableStep("architecture.addSkirting", args, $"A skirting along {s.Points.Count} points on {storey.Name}")];
        }, "A skirting along each line or polyline, the board on the side away from the wall it runs by.");

    /// <summary>A room bounded by each closed outline of the plan</summary>
    public static readonly LineworkConverter Rooms = new("room", "Room", "architecture", "closed", Plan,
        [],
        (q, view, s, _) =>
        {
            // Built like the floor converter without type or offset; every closed outline gives
            // one room, round ones through the ellipses.
            var storey = Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view);
            var (pts, arcs) = s.Outline();
            var args = new JsonObject { ["storeyId"] = storey.Id, ["points"] = Zensaren.Platform.LineworkConversion.Points(pts) };
            if (arcs is not null) args["arcs"] = new JsonArray([.. arcs.Select(r => (JsonNode)Math.Round(r, 9))]);
            var ellipses = s.Ellipses();
            if (ellipses is not null) args["ellipses"] = ellipses;
            return [new TableStep("architecture.addRoom", args, $"A room of {pts.Count} corners on {storey.Name}")];
        }, "A room bounded by each closed outline.");

    /// <summary>The railings a drawing asks for: one per line, arc or polyline, joined where they meet end to end when asked</summary>
    public static readonly LineworkConverter Railings = new("railing", "Railing", "architecture", "open", Plan,
        [new("style", "Style", "choice", (JsonValue)"balusters", Stairs.StairSpec.RailingStyles),
         new("height", "Height", "length", (JsonValue)1.0),
         new("join", "One railing where they meet end to end", "bool", (JsonValue)true)],
        (q, view, s, o) =>
        {
            var storey = Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view);
            // An arc goes in as drawn, the chord between its ends and the rise through its middle
            var arc = s.Kind == "arc" && s.Mid is not null && s.Points.Count >= 2;
            // An arc is cut down to its two ends. A closed polyline gets its first point added at
            // the end so the railing goes back to its start. An open one is taken as it is.
            var pts = arc ? new[] { s.Points[0], s.Points[^1] }.ToList()
                : s.Closed ? s.Points.Concat(new[] { s.Points[0] }).ToList() : [.. s.Points];
            var args = new JsonObject { ["storeyId"] = storey.Id, ["points"] = Zensaren.Platform.LineworkConversion.Points(pts), ["style"] = (string?)o["style"] ?? "balusters" };
            // The single arc value belongs to the one edge between the two ends.
            if (arc) args["arcs"] = new JsonArray([(JsonNode)Math.Round(Platform.PathCurve.RiseThrough(pts[0], pts[1], s.Mid!.Value), 9)]);
            if (Zensaren.Platform.LineworkConversion.Num(o, "height") is { } h) args["height"] = h;
            // A missing join counts as true. An explicit false, or a value that is not a bool,
            // leaves join out.
            if ((o["join"] ?? true) is JsonValue join && join.TryGetValue<bool>(out var joined) && joined) args["join"] = true; // the default runs where they meet
            return [new TableStep("architecture.addRailing", args, $"A railing along {pts.Count} points on {storey.Name}")];
        }, "A railing along each line, arc or polyline; those meeting end to end make one.");

    /// <summary>Walls from the two faces a wall is drawn with: each pair of parallel lines its width apart becomes one wall on
    /// the line between them. Whole placements only: the pairs are found across shapes</summary>
    public static readonly LineworkConverter WallsFromDoubleLines = new("wallsDouble", "Walls from double lines", "architecture", "open", Plan,
        [new("typeId", "Wall type (blank: the type nearest to each wall's thickness)", "type", null, null, "IfcWallType"),
         new("height", "Height", "length", (JsonValue)3.0),
         new("minThickness", "Thinnest wall", "length", (JsonValue)0.06),
         new("maxThickness", "Thickest wall", "length", (JsonValue)0.45)],
        (q, view, s, o) =>
        {
            // Called only for its check on the view; the storey is read again in Together.
            Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view); // the plan only: a section's lines are no wall's faces
            // Only lines and polylines can be faces. Any other shape fails here, before Together
            // runs.
            if (s.Kind is not ("line" or "polyline"))
                throw new CommandException("Walls from double lines take straight lines, polylines and rectangles.");
            return []; // a whole placement only: the work is in Together, which sees every detected shape
        }, "One wall for each pair of parallel lines drawn as the two faces of a wall.")
    {
        // Pairs every straight piece of every detected shape with a parallel piece one
        // wall-thickness away, and makes one wall on the centre line of each pair.
        Together = (q, view, shapes, o) =>
        {
            var storey = Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view);
            // The fallbacks repeat the option defaults, for an option that is not set or not a
            // number.
            var minT = Zensaren.Platform.LineworkConversion.Num(o, "minThickness") ?? 0.06;
            var maxT = Zensaren.Platform.LineworkConversion.Num(o, "maxThickness") ?? 0.45;
            // Polylines are split into their pieces, each keeping its shape's id. Pieces shorter
            // than 1e-6, measured as the sum of |dx| and |dy|, are dropped so the unit vectors
            // below never divide by zero.
            var segs = shapes.Where(x => x.Kind is "line" or "polyline")
                .SelectMany(x => x.Pieces().Select(p => (x.Id, A: p.Item1, B: p.Item2)))
                .Where(g => Math.Abs(g.B.X - g.A.X) + Math.Abs(g.B.Y - g.A.Y) > 1e-6).ToList();
            // each segment's nearest parallel partner inside the thickness band, the two overlapping along at least
            // half the shorter one
            var partner = Enumerable.Range(0, segs.Count).Select(i =>
            {
                var (p1, p2) = (segs[i].A, segs[i].B);
                var (dx, dy) = (p2.X - p1.X, p2.Y - p1.Y);
                var length = Math.Sqrt(dx * dx + dy * dy);
                // (ix, iy) is the unit direction of piece i.
                var (ix, iy) = (dx / length, dy / length);
                int? best = null;
                var bestT = double.MaxValue;
                for (var j = 0; j < segs.Count; j++)
                {
                    // Every other piece is tested, so a piece can also pair with a piece from its
                    // own polyline.
                    if (j == i) continue;
                    var (q1, q2) = (segs[j].A, segs[j].B);
                    var (ex, ey) = (q2.X - q1.X, q2.Y - q1.Y);
                    var otherLen = Math.Sqrt(ex * ex + ey * ey);
                    // The cross product over the other length is the sine of the angle between the
                    // pieces.
                    if (Math.Abs(ix * ey - iy * ex) / otherLen > 0.0262) continue; // 1.5 degrees
                    // t is the perpendicular distance of the other piece's first end from this
                    // piece's line; it must fall within the thickness band.
                    var t = Math.Abs((q1.X - p1.X) * -iy + (q1.Y - p1.Y) * ix);
                    if (t < minT || t > maxT) continue;
                    // f1 and f2 are the other piece's ends projected along this piece, measured
                    // from p1.
                    var f1 = (q1.X - p1.X) * ix + (q1.Y - p1.Y) * iy;
                    var f2 = (q2.X - p1.X) * ix + (q2.Y - p1.Y) * iy;
                    if (f1 > f2) (f1, f2) = (f2, f1);
                    // The overlap of [0, length] and [f1, f2] must be at least half the shorter
                    // piece. For a 4 m piece and a 2 m piece projecting to 1..3, the overlap is 2
                    // against a needed 1, so it passes.
                    if (Math.Min(length, f2) - Math.Max(0, f1) < 0.5 * Math.Min(length, otherLen)) continue;
                    // Of all the pieces that pass, the nearest one is the partner.
                    if (t < bestT) (best, bestT) = (j, t);
                }
                return best;
            }).ToArray();
            // the wall types by their layered thickness, to pick the one nearest each gap
            var types = q.Model.OfClass("IfcWallType").Select(t => (t.Id, Thickness: WallTypes.LayersOf(q.Model, t.Id).Sum(l => l.Thickness)))
                .Where(t => t.Thickness > 0).ToList();
            var forcedType = (string?)o["typeId"];
            var steps = new List<TableStep>();
            var ids = new List<string>();
            for (var i = 0; i < segs.Count; i++)
            {
                // Only mutual partners make a wall, and only from the lower index. For pieces A, B
                // and C where A picks B but B picks C, A makes no wall.
                if (partner[i] is not { } j || j < i || partner[j] != i) continue; // each pair once, from its first leaf
                var (p1, p2) = (segs[i].A, segs[i].B);
                var (q1, q2) = (segs[j].A, segs[j].B);
                // the partner turned the same way round as this line
                if ((q2.X - q1.X) * (p2.X - p1.X) + (q2.Y - q1.Y) * (p2.Y - p1.Y) < 0) (q1, q2) = (q2, q1);
                var mid0 = new Vec2((p1.X + q1.X) / 2, (p1.Y + q1.Y) / 2);
                var mid1 = new Vec2((p2.X + q2.X) / 2, (p2.Y + q2.Y) / 2);
                // Centre lines shorter than 0.3, measured as the sum of |dx| and |dy|, are
                // dropped.
                if (Math.Abs(mid1.X - mid0.X) + Math.Abs(mid1.Y - mid0.Y) < 0.3) continue; // too short a wall between them
                var (dx, dy) = (p2.X - p1.X, p2.Y - p1.Y);
                var length = Math.Sqrt(dx * dx + dy * dy);
                // The gap between the faces is taken again from the paired ends; it becomes the
                // wall's thickness in the label and in the type choice.
                var gap = Math.Abs((q1.X - p1.X) * dy / length + (q1.Y - p1.Y) * -dx / length);
                var args = new JsonObject { ["shape"] = new JsonObject { ["type"] = "line", ["a"] = Pt(mid0), ["b"] = Pt(mid1) },
                    ["storeyId"] = storey.Id, ["justify"] = "centre" }; // the leaves are the faces: the wall sits on the line between them
                if (forcedType is { Length: > 0 }) args["typeId"] = forcedType;
                else if (types.Count > 0)
                {
                    // Picks the type whose thickness is nearest the gap. With types of 0.175 and
                    // 0.3, a gap of 0.2 gets the 0.175 type (0.025 off), while a gap of 0.24 is
                    // 0.06 off from both and gets neither.
                    var (tid, thickness) = types.MinBy(t => Math.Abs(t.Thickness - gap));
                    if (Math.Abs(thickness - gap) <= 0.03) args["typeId"] = tid; // a gap near no type's thickness keeps the default type
                }
                if (Zensaren.Platform.LineworkConversion.Num(o, "height") is { } height) args["height"] = height;
                steps.Add(new TableStep("architecture.wallsAlong", args,
                    $"One wall {Math.Round(gap * 1000)} mm thick from a pair of lines on {storey.Name}"));
                // Each shape id is recorded once, even when a polyline gives pieces to several
                // pairs.
                foreach (var id in new[] { segs[i].Id, segs[j].Id })
                    if (!ids.Contains(id)) ids.Add(id);
            }
            // No pairs gives no groups. Otherwise a single group holds every wall, and the ids of
            // the shapes they used.
            if (steps.Count == 0) return [];
            return [new LineworkGroup(ids, steps)];
        }
    };

    /// <summary>A door where a swing arc is drawn: in the wall at the arc's centre, as wide as the swing</summary>
    public static readonly LineworkConverter DoorsFromCad = new("doorCad", "Doors from swing arcs", "architecture", "any", Plan,
        [], (q, view, s, o) =>
        {
            var storey = Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view);
            // Only an arc with a known centre and two ends is read; the centre is taken as the
            // hinge.
            if (s.Kind != "arc" || s.Centre is not { } center || s.Points.Count < 2)
                throw new CommandException("Doors from swing arcs take the arc of the door's swing (the leaf lines are left).");
            (Entity Wall, Vec2 Mid, double Width, double Offset)? best = null;
            CommandException? tried = null;
            // The arc's two ends are the two places the closed leaf could lie.
            Vec2[] ends = [s.Points[0], s.Points[^1]];
            foreach (var end in ends)
            {
                try
                {
                    var hit = FindHost(q.Model, storey.Id, center, end, "door");
                    if (best is null || hit.Offset < best.Value.Offset) best = hit;
                }
                catch (CommandException e) { tried ??= e; }
            }
            // With two ends tried and no host found, tried holds the first error, and that error
            // is thrown.
            if (best is not { } host) throw tried!;
            // The step carries the centre and both ends, not the wall found here, so FillAt runs
            // the same search again when the step runs. Only the label uses this search's width
            // and wall.
            return [new TableStep("architecture.fillAt", new JsonObject { ["storeyId"] = storey.Id, ["kind"] = "door", ["a"] = Pt(center),
                ["ends"] = new JsonArray(Pt(s.Points[0]), Pt(s.Points[^1])) }, $"A door {Math.Round(host.Width * 1000)} mm wide in {host.Wall.Name}")];
        }, "A door in the wall for each swing arc; the hinge sits on the wall, the closed leaf runs along it.");

    /// <summary>A window where a set of equal glazing lines is drawn along an opening in a wall</summary>
    public static readonly LineworkConverter WindowsFromCad = new("windowCad", "Windows from glazing lines", "architecture", "open", Plan,
        [], (q, view, s, o) =>
        {
            Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view); // a plan reading: the view's storey
            // Anything but a two-point line fails here, before Together sees it.
            if (s.Kind != "line" || s.Points.Count != 2) throw new CommandException("Windows from glazing lines take straight lines.");
            return []; // a whole placement only: the work is in Together, which sees every detected shape
        }, "A window in the wall for each line (or set of equal lines) drawn along an opening.")
    {
        Together = (q, view, shapes, o) =>
        {
            // One tolerance, in metres, for both the midpoint match and the length match.
            const double tol = 0.25;
            var storey = Zensaren.Platform.LineworkConversion.PlanStorey(q.Model, view);
            var groups = new List<LineworkGroup>();
            var used = new HashSet<string>();
            // Each line not yet taken starts a group of the lines drawn over the same opening.
            foreach (var s in shapes.Where(x => x.Kind is "line" && x.Points.Count == 2))
            {
                if (used.Contains(s.Id)) continue;
                var (a, b) = (s.Points[0], s.Points[1]);
                var (mx, my) = ((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                var len = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
                // Collects lines whose midpoint lies within tol in both x and y, and whose length
                // is within tol. The seed line always matches itself.
                var dashes = shapes.Where(x => x.Kind is "line" && x.Points.Count == 2 && !used.Contains(x.Id) &&
                    Math.Abs((x.Points[0].X + x.Points[1].X) / 2 - mx) < tol && Math.Abs((x.Points[0].Y + x.Points[1].Y) / 2 - my) < tol &&
                    Math.Abs(Math.Sqrt(Math.Pow(x.Points[1].X - x.Points[0].X, 2) + Math.Pow(x.Points[1].Y - x.Points[0].Y, 2)) - len) < tol).ToList();
                // The lines are marked used before the wall check, so lines by a seed with no wall
                // are not tried again as seeds.
                foreach (var d in dashes) used.Add(d.Id);
                // lines no wall holds make no window
                try { FindHost(q.Model, storey.Id, a, b, "window"); } catch (CommandException) { continue; }
                // The seed line's ends become the centre and the single end that FillAt tries; the
                // other lines in the group add no geometry.
                var args = new JsonObject { ["storeyId"] = storey.Id, ["kind"] = "window", ["a"] = Pt(a), ["ends"] = new JsonArray(Pt(b)) };
                // The group lists every matched line, so the whole set of glazing lines is taken
                // by one window.
                groups.Add(new LineworkGroup([.. dashes.Select(x => x.Id)],
                    [new TableStep("architecture.fillAt", args, $"A window {Math.Round(len * 1000)} mm wide")]));
            }
            return groups;
        }
    };
}
