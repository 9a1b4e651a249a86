using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Model.Json;

namespace Zensaren.Architecture;

/// <summary>A room (IfcSpace): a plan region on a storey, either found from the
/// walls round the point it was placed at, so it follows them as they move, or
/// drawn point by point. The plan fills, hatches and stamps it; its measures go
/// to the schedule and to the base quantities.</summary>
public static class Rooms
{
    public const string Class = "IfcSpace";
    public const string Color = "#9ec5e8";
    /// <summary>The start of the note a room carries when the walls no longer
    /// close round its point.</summary>
    private const string LostNote = "Nothing closes round the room's point";

    /// <summary>The line layer of a room's finish hatch on a plan.</summary>
    public const string FinishLayer = "FINISH-HATCH";

    /// <summary>A point stored as <c>[x, y]</c>; null where it is not one.</summary>
    private static Vec2? Pt(JsonNode? n) => n is JsonArray { Count: >= 2 } a && Number(a[0]) is { } x && Number(a[1]) is { } y
        ? new Vec2(x, y) : null;

    /// <summary>
    /// Points that are not [x, y] pairs are dropped, not refused, so a loop can come back shorter
    /// than it was stored; callers check the count themselves.
    /// </summary>
    private static IReadOnlyList<Vec2> Loop(JsonNode? n) => n is JsonArray a ? a.Select(Pt).OfType<Vec2>().ToList() : [];

    /// <summary>
    /// Each loop is written in the same [x, y] point form that Pt and Loop read back.
    /// </summary>
    private static JsonArray LoopsJson(IEnumerable<IReadOnlyList<Vec2>> loops) =>
        new([.. loops.Select(l => (JsonNode)SectionPaths.PointsJson(l))]);

    /// <summary>The point the architect placed the room at. Null for a drawn one.</summary>
    public static Vec2? Seed(Entity room) => Pt(room.Attrs["seed"]);

    /// <summary>Where the room's tag prints, when the architect moved it. Null: printed
    /// where <see cref="StampPoint"/> puts it.</summary>
    public static Vec2? StampAt(Entity room) => Pt(room.Attrs["stampAt"]);

    /// <summary>Its outline as the model holds it.</summary>
    public static Outline? Stored(Entity room)
    {
        // Fewer than three readable corners leaves the room with no stored outline at all, and the
        // callers then fall back or skip it.
        var outer = Loop(room.Attrs["contour"]);
        if (outer.Count < 3) return null;
        // Islands with fewer than three points are dropped silently, so one broken island does not
        // lose the whole room.
        var holes = room.Attrs["islands"] is JsonArray isl
            ? isl.Select(Loop).Where(l => l.Count >= 3).ToList() : [];
        // Arcs and ellipse edges give the exact area and perimeter; the points
        // only approximate the curve.
        if (Curved(room))
        {
            // Only a drawn room counts as curved, so a placed room never takes this branch even if
            // stale arcs remain in its attributes.
            var rises = ArcOutline.RisesOf(room, "contour", "arcs");
            var ellipses = EllipseEdge.Of(room, "contour");
            // The curve is flattened to points for drawing and hit tests, while the area and
            // perimeter come from the true arcs; a plain polygon of the points would come out
            // slightly under on a convex arc.
            return new Outline(ArcOutline.Points(outer, rises, null, ellipses), holes, false)
            { ExactArea = Math.Abs(ArcOutline.SignedArea(outer, rises, ellipses)),
              ExactPerimeter = ArcOutline.Perimeter(outer, rises, ellipses) };
        }
        // A plain outline leaves ExactArea and ExactPerimeter null, so the measures fall back to
        // the polygon of its points.
        return new Outline(outer, holes, false);
    }

    /// <summary>Whether a drawn room's outline carries arcs or ellipse edges.</summary>
    public static bool Curved(Entity room) => !room.Bool("auto") &&
        (ArcOutline.RisesOf(room, "contour", "arcs") is not null || EllipseEdge.Of(room, "contour") is not null);

    /// <summary>Resolve a placed room live, from the walls round its seed, so it grows and
    /// shrinks as the walls move. When the walls no longer close, the stored outline stays
    /// and says so (<see cref="Outline.Lost"/>). A drawn room is its stored outline.</summary>
    public static Outline? Live(Entity room, IModelView m, IServices? services)
    {
        // The stored outline is read first so that a placed room whose walls no longer close can
        // return it marked lost.
        var stored = Stored(room);
        // A drawn room, a placed room without a seed, a call without services or a room on no
        // storey all return the stored outline unchanged.
        if (room.Bool("auto") is false || Seed(room) is not { } seed || services is null
            || Spatial.StoreyOf(m, room.Id) is not { } storey) return stored;
        // Only the region is used here; the second item, the reason the walls fail to close, is
        // dropped.
        var from = RoomBounds.At(m, services, storey.Id, seed).Item1;
        // A live region carries no exact area or perimeter, since it comes from walls and is
        // always a polygon.
        if (from is not null) return new(from.Outer, from.Islands, false);
        // The walls round the seed are gone: the outline stays where it is, marked lost.
        return stored is null ? null : stored with { Lost = true };
    }

    /// <summary>The outline a room's computed geometry holds, marked lost where its notes
    /// say so (<see cref="LostNote"/>). Null where it holds none.</summary>
    public static Outline? OfGeometry(ElementGeometry? g)
    {
        // The first "room" plan item is the outer loop; without one the geometry says nothing
        // about the outline.
        if (g?.Plan is not { } plan || plan.FirstOrDefault(p => p.Kind == "room") is not { } fill) return null;
        var islands = plan.Where(p => p.Kind == "roomIsland").Select(p => p.Points).ToList();
        // Lost is read back from the note text by its prefix, so the note Geometry writes must
        // keep starting with LostNote.
        return new(fill.Points, islands, g.Diagnostics?.Any(d => d.StartsWith(LostNote, StringComparison.Ordinal)) == true);
    }

    /// <summary>The room's outline: a curved one as drawn, else the computed one, else the stored one.</summary>
    public static Outline? Of(Entity room, IModelView m, Func<string, ElementGeometry?>? geometry) =>
        (Curved(room) ? null : OfGeometry(geometry?.Invoke(room.Id))) ?? Stored(room);

    /// <summary>The room's own height, else its storey's, else 3 m.</summary>
    public static double HeightOf(Entity room, IModelView m) =>
        room.NumOrNull("height") is { } h && h > 0 ? h
        : Spatial.StoreyOf(m, room.Id)?.NumOrNull("height") is { } s && s > 0 ? s
        : 3.0;

    /// <summary>
    /// Builds the room's solid, its plan items and its notes from the live outline; with no outline
    /// it returns only a note asking the user to place or draw the room.
    /// </summary>
    public static ElementGeometry Geometry(Entity room, IModelView m, IServices? services)
    {
        // A placed room is resolved from the walls each time, so the solid and plan follow the
        // walls as they move.
        var o = Live(room, m, services);
        if (o is null)
            return new ElementGeometry([], null, null, ["The room has no outline: place it inside walls, or draw it."], null, null, null, null);
        var z = Spatial.Base(m, room);
        var height = HeightOf(room, m);
        // The islands go into the extrusion as holes, so the room's solid leaves out the regions
        // they cover.
        var solid = Prism.Extrude(o.Outer.Select(p => p.At(z)).ToArray(),
            o.Islands.Select(i => (IReadOnlyList<Vec3>)i.Select(p => p.At(z)).ToArray()).ToList(),
            new Vec3(0, 0, height), "room");
        // The plan items must stay in this order and keep these kinds: OfGeometry takes the first
        // "room" item as the outer loop and every "roomIsland" item as a hole.
        var plan = new List<PlanItem> { new("room", true, o.Outer, 0, 2, null, null, null) };
        plan.AddRange(o.Islands.Select(i => new PlanItem("roomIsland", true, i, 0, 2, null, null, null)));
        // The stamp point is stored with the plan so the tag has a position even where only the
        // geometry is read.
        plan.Add(new PlanItem("roomStamp", false, [StampPoint(room, o)], 0, 2, null, null, null));
        // This note must begin with LostNote, because OfGeometry marks an outline lost only when a
        // note starts with it.
        string[]? notes = o.Lost
            ? ["Nothing closes round the room's point any more: it keeps the outline it had. Close it with walls, move its point (or redraw it)."]
            : null;
        // Extrusion can give no solid; the room then keeps its plan and outline but has no 3D
        // part.
        IReadOnlyList<GeometryPart> parts = solid is not null
            ? [new GeometryPart("Room", Color, solid, null, "room", null, null)]
            : [];
        // The outer loop is copied into the geometry as well as into the plan.
        return new ElementGeometry(parts, plan, [.. o.Outer], notes, null, null, null, null);
    }

    /// <summary>
    /// Returns zero for a room with no outline, so totals can add every room without checking.
    /// </summary>
    public static double NetAreaOf(Entity room, IModelView m, Func<string, ElementGeometry?>? geometry) =>
        Of(room, m, geometry) is { } o ? MeasuresOf(room, o, m).NetArea : 0;

    /// <summary>The room's measures: gross from its outline, net from the finished outline where it has finishes.</summary>
    public static RoomMeasures MeasuresOf(Entity room, Outline o, IModelView m)
    {
        // Finishes can shrink the outline: gross stays on the room's outline, and net uses the
        // finished one.
        var finished = RoomFinishes.FinishedOf(m, room, o);
        // With no finishes, the room's own outline serves as both gross and net.
        return new RoomMeasures(o, finished?.Outline ?? o, HeightOf(room, m), finished?.CeilingHeight, finished?.FloorThickness);
    }

    /// <summary>
    /// Uses the computed geometry in preference to the stored outline, except for a curved room,
    /// whose stored outline holds the exact arcs.
    /// </summary>
    public static IEnumerable<QuantitySet> Quantities(Entity room, ElementGeometry? g, IModelView m)
    {
        var o = Curved(room) ? Stored(room) : OfGeometry(g) ?? Stored(room);
        // A room with no outline yields no quantity set at all, rather than a set of zeros.
        if (o is null) yield break;
        // Unlike Quantities above, the set below takes its gross perimeter from the outline
        // itself, not from RoomMeasures, which would give the net one.
        var q = MeasuresOf(room, o, m);
        var list = new List<Quantity>
        {
            new("NetFloorArea", q.NetArea, "AREA", "Net floor area"),
            new("GrossFloorArea", q.GrossArea, "AREA", "Gross floor area"),
            new("GrossPerimeter", o.Perimeter, "LENGTH", "Perimeter"),
            new("NetPerimeter", q.NetPerimeter, "LENGTH", "Net perimeter"),
            new("Height", q.Height, "LENGTH", "Height"),
        };
        // The finish quantities appear only when the room has finishes.
        if (q.FinishedHeight is { } ceiling)
            list.Add(new Quantity("FinishCeilingHeight", ceiling, "LENGTH", "Finished ceiling height"));
        if (q.FloorFinish is { } floor)
            list.Add(new Quantity("FinishFloorHeight", floor, "LENGTH", "Floor finish"));
        list.Add(new Quantity("NetVolume", q.NetVolume, "VOLUME", "Net volume"));
        list.Add(new Quantity("GrossVolume", q.GrossVolume, "VOLUME", "Gross volume"));
        // The base quantities are emitted as one set under the IFC name Qto_SpaceBaseQuantities.
        yield return new QuantitySet("Qto_SpaceBaseQuantities", list, null, null, null);
    }

    /// <summary>Where the room's tag prints: where the architect put it, else the outline's
    /// centroid when it lies inside, else the middle of the widest run across the room at
    /// the centroid's height, else the seed or the first corner.</summary>
    public static Vec2 StampPoint(Entity room, Outline o)
    {
        // A tag the architect moved always wins, even if it now lies outside the room.
        if (StampAt(room) is { } at) return at;
        var centroid = Polygon2.Centroid(o.Outer);
        // The centroid of an L or U shape, or one sitting on an island, can fall outside the room;
        // in that case it is not used.
        if (o.Holds(centroid)) return centroid;
        var loops = o.Loops.Select(l => l.ToArray()).ToList();
        // The scan runs one unit beyond the outline on each side, so its ends always start and
        // finish outside the room.
        var x0 = o.Outer.Min(p => p.X) - 1;
        var x1 = o.Outer.Max(p => p.X) + 1;
        var runs = new List<(double, double)>();
        // The runs come back as fractions between 0 and 1 along the scan line from x0 to x1.
        Polygon2.InsideIntervals(loops, new Vec2(x0, centroid.Y), new Vec2(x1, centroid.Y), 0, 1, runs);
        if (runs.Count > 0)
        {
            var (t0, t1) = runs.MaxBy(s => s.Item2 - s.Item1);
            // The middle of a run is mapped back to X. Example: x0 = -1, x1 = 11 and a run from
            // 0.25 to 0.75 give 5.
            return new Vec2(x0 + (x1 - x0) * (t0 + t1) / 2, centroid.Y);
        }
        // Reached only when the centroid's height crosses no inside run; the seed comes first, and
        // a drawn room, which has none, falls to its first corner.
        return Seed(room) ?? o.Outer[0];
    }

    /// <summary>Writes a drawn outline from the arguments: checked through the arcs where it
    /// has them (or ellipse edges), else as a plain polygon.</summary>
    private static void SetDrawn(JsonObject attrs, JsonObject a, double[]? was, Entity? wasRoom = null)
    {
        var pts = Args.Points(a);
        // The previous rises, passed as was, let an edit keep the arcs it does not mention.
        var rises = ArcOutline.RisesArg(a["arcs"], pts.Count, was);
        if (rises is not null)
        {
            // The outline and arcs are checked together, so the arcs can change the point list;
            // both are written from the checked result.
            var (checkedPts, checkedRises) = ArcOutline.Check(pts, rises, "A room", null, false);
            attrs["contour"] = SectionPaths.PointsJson(checkedPts);
            ArcOutline.Write(attrs, checkedRises, "arcs");
        }
        else
        {
            // Ellipse edges bypass CheckOutline and go through the arc check, so their points are
            // not reordered counter-clockwise here.
            attrs["contour"] = SectionPaths.PointsJson(a["ellipses"] is null
                ? CheckOutline(pts)
                : ArcOutline.Check(pts, null, "A room", null, false).Item1);
            // A straight or ellipse outline clears old arcs, so none are left on edges that have
            // moved.
            attrs.Remove("arcs");
        }
        // Runs on every branch, so the ellipse attributes always follow the new outline.
        Slabs.SetEllipses(attrs, a, wasRoom);
    }

    /// <summary>A drawn outline cleaned of repeated points, closed, checked to enclose
    /// something and turned counter-clockwise.</summary>
    public static IReadOnlyList<Vec2> CheckOutline(IReadOnlyList<Vec2> pts)
    {
        var clean = new List<Vec2>();
        foreach (var p in pts)
            if (clean.Count == 0 || (p - clean[^1]).Length > 1e-6) clean.Add(p);
        // A closing point that repeats the first is dropped, so the loop is stored open.
        if (clean.Count > 1 && (clean[0] - clean[^1]).Length <= 1e-6) clean.RemoveAt(clean.Count - 1);
        if (clean.Count < 3) throw new CommandException("A room's outline needs at least three corners.");
        // The signed area is compared with 1e-4 m² (1 cm²), so collinear or collapsed corners are
        // refused.
        if (Math.Abs(Polygon2.SignedArea(clean)) < 1e-4) throw new CommandException("The room's outline encloses nothing.");
        return Polygon2.EnsureCcw(clean).ToList();
    }

    /// <summary>The next free room number: the storey's index followed by a two-digit count.</summary>
    public static string NextNumber(IModelView m, string? storeyId)
    {
        var storeys = Spatial.Storeys(m).ToList();
        // A storey that is not found counts as the first, giving prefix "0"; FindIndex's -1 is
        // clamped to 0.
        var prefix = Math.Max(0, storeys.FindIndex(s => s.Id == storeyId)).ToString(CultureInfo.InvariantCulture);
        // The numbers are compared across every room in the model, ignoring case, not only those
        // on this storey.
        var taken = m.OfClass(Class).Select(r => r.Str("number")).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; ; i++)
        {
            // The count is padded to two digits but carries on past 99: storey 2 gives "201" and
            // on to "2100".
            var number = prefix + i.ToString("00", CultureInfo.InvariantCulture);
            if (!taken.Contains(number)) return number;
        }
    }

    /// <summary>
    /// Uses the computed outline where there is one, so it tests against where the walls are now.
    /// </summary>
    private static Entity? RoomAt(ICommandContext ctx, string storeyId, Vec2 p, string? except = null) =>
        ctx.Model.OfClass(Class).FirstOrDefault(r => r.Id != except
            && Spatial.StoreyOf(ctx.Model, r.Id)?.Id == storeyId
            && (OfGeometry(ctx.Query.Geometry(r.Id)) ?? Stored(r)) is { } o && o.Holds(p));

    /// <summary>The free region round a point, refused where a room stands already.</summary>
    private static FreeRegion Region(ICommandContext ctx, string storeyId, Vec2 p, string? except = null)
    {
        // Standing a second room inside an existing one is refused before the walls are searched.
        if (RoomAt(ctx, storeyId, p, except) is { } there)
            throw new CommandException($"There is a room here already: „{there.Name}” ({there.Str("number")}).");
        var (region, why) = RoomBounds.At(ctx.Model, ctx.Services, storeyId, p);
        return region ?? throw new CommandException(why ?? "No room can be placed there.");
    }

    public static Entity Add(ICommandContext ctx, JsonObject a)
    {
        // A missing storeyId falls back to the first storey.
        var storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
            ?? throw new CommandException("The project has no storey.");
        Spatial.Require(ctx.Model, storeyId, "IfcBuildingStorey");
        var attrs = new JsonObject();
        // Points or x1 mean a drawn outline; otherwise the room is placed from the x and y point.
        if (a["points"] is not null || a["x1"] is not null)
        {
            SetDrawn(attrs, a, null);
            attrs["auto"] = false;
        }
        else
        {
            var seed = Args.Point(a, "x", "y");
            var region = Region(ctx, storeyId, seed);
            attrs["auto"] = true;
            attrs["seed"] = new JsonArray(seed.X, seed.Y);
            // The region found now is stored as well, so the room keeps an outline if its walls
            // later fail to close.
            attrs["contour"] = SectionPaths.PointsJson(region.Outer);
            if (region.Islands.Count > 0) attrs["islands"] = LoopsJson(region.Islands);
        }
        var number = ((string?)a["number"])?.Trim();
        // A number given by the caller is not checked against the numbers already taken.
        attrs["number"] = number is { Length: > 0 } ? number : NextNumber(ctx.Model, storeyId);
        foreach (var key in new[] { "function", "department", "finishFloor" })
            if (((string?)a[key])?.Trim() is { Length: > 0 } value) attrs[key] = value;
        if (Number(a["height"]) is { } height && height > 0) attrs["height"] = height;
        var name = ((string?)a["name"])?.Trim();
        // With no name, the room is named after its function, else "Room", matching DefaultName.
        var room = new Entity(ctx.NewId(), Class, name is { Length: > 0 } ? name : (string?)attrs["function"] ?? "Room", attrs, null);
        ctx.Add(room);
        Spatial.Contain(ctx, storeyId, room.Id);
        return room;
    }

    public static string DefaultName(string? function) =>
        string.IsNullOrWhiteSpace(function) ? "Room" : function.Trim();

    /// <summary>Whether the room still carries the name it got by default.</summary>
    public static bool Unnamed(Entity room, string? function) =>
        room.Name == "Room" || string.Equals(room.Name, DefaultName(function), StringComparison.Ordinal);

    public static void Set(ICommandContext ctx, Entity room, string field, string? text)
    {
        var value = text?.Trim() ?? "";
        if (field == "name")
        {
            // Clearing the name sets it back to the default for the room's function.
            ctx.Replace(room.With(value.Length > 0 ? value : DefaultName(room.Str("function")), null, null));
            return;
        }
        var attrs = room.CloneAttrs();
        if (field == "height")
        {
            if (value.Length == 0) attrs.Remove("height");
            else if (double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var height) && height > 0)
                attrs["height"] = height;
            else throw new CommandException("„" + value + "” is not a height in metres.");
        }
        else if (field is "number" or "function" or "department" or "finishFloor")
        {
            if (value.Length > 0) attrs[field] = value;
            else if (field == "number") throw new CommandException("A room keeps a number.");
            else attrs.Remove(field);
        }
        else throw new CommandException("A room has no field „" + field + "” to set.");
        ctx.Replace(room.With(null, attrs, null));
        // The room is read back after the replace, so Renamed compares the new function against
        // the name it holds now.
        if (field == "function") Renamed(ctx, room, ctx.Model.Get(room.Id));
    }

    /// <summary>A room still carrying its default name follows its new function's name.</summary>
    public static void Renamed(ICommandContext ctx, Entity before, Entity after)
    {
        var was = before.Str("function");
        var now = after.Str("function");
        // A name the user changed is left alone when the function changes.
        if (was == now || !Unnamed(before, was)) return;
        var name = DefaultName(now);
        if (name != after.Name) ctx.Replace(after.With(name, null, null));
    }

    public static void Update(ICommandContext ctx, Entity room, JsonObject a)
    {
        var attrs = room.CloneAttrs();
        var storeyId = Spatial.StoreyOf(ctx.Model, room.Id)?.Id
            ?? throw new CommandException("The room stands on no storey.");
        if (a["points"] is not null || a["x1"] is not null)
        {
            // Turning into a drawn room drops the seed and islands; the drawn outline has none.
            SetDrawn(attrs, a, ArcOutline.RisesOf(room, "contour", "arcs"), room);
            attrs["auto"] = false;
            attrs.Remove("seed");
            attrs.Remove("islands");
        }
        else if (a["x"] is not null || a["y"] is not null)
        {
            var seed = Args.Point(a, "x", "y");
            // The room itself is excluded, so it can move its seed within its own outline.
            var region = Region(ctx, storeyId, seed, room.Id);
            attrs["auto"] = true;
            attrs["seed"] = new JsonArray(seed.X, seed.Y);
            // Placed outlines come from walls, so arcs and ellipses from an earlier drawing are
            // dropped.
            attrs.Remove("arcs");
            attrs.Remove("ellipses");
            attrs["contour"] = SectionPaths.PointsJson(region.Outer);
            if (region.Islands.Count > 0) attrs["islands"] = LoopsJson(region.Islands);
            else attrs.Remove("islands");
        }
        if (a["stampX"] is not null || a["stampY"] is not null)
            attrs["stampAt"] = new JsonArray(Args.Number(a, "stampX"), Args.Number(a, "stampY"));
        else if (a.ContainsKey("stamp") && a["stamp"] is null)
            attrs.Remove("stampAt");
        ctx.Replace(room.With(null, attrs, null));
    }

    /// <summary>Writes the live outline of each placed room into the model. Returns how many
    /// changed and how many no longer close.</summary>
    public static (int, int) Store(ICommandContext ctx, IEnumerable<Entity> rooms)
    {
        var updated = 0;
        var lost = 0;
        // The rooms are copied to a list first, because Replace changes the model while the loop
        // reads it.
        foreach (var room in rooms.ToList())
        {
            if (!room.Bool("auto") || Seed(room) is not { } seed
                || Spatial.StoreyOf(ctx.Model, room.Id) is not { } storey) continue;
            var region = RoomBounds.At(ctx.Model, ctx.Services, storey.Id, seed).Item1;
            if (region is null)
            {
                // A lost room keeps its stored outline untouched and is only counted.
                lost++;
                continue;
            }
            var attrs = room.CloneAttrs();
            attrs["contour"] = SectionPaths.PointsJson(region.Outer);
            if (region.Islands.Count > 0) attrs["islands"] = LoopsJson(region.Islands);
            else attrs.Remove("islands");
            // The JSON is compared as text, so a room whose walls have not moved is not replaced
            // and not counted.
            if (attrs.ToJsonString() != room.Attrs.ToJsonString())
            {
                ctx.Replace(room.With(null, attrs, null));
                updated++;
            }
        }
        return (updated, lost);
    }

    public static string FormatArea(double m2, string? units, double? step = null) =>
        AreaRounding.Text(m2, step, units, true);

    private static string FormatLength(double m, string? units) =>
        units is "ft-in" or "in"
            ? Standards.FormatImperial(m, units == "ft-in", 2)
            : m.ToString("0.00", CultureInfo.InvariantCulture) + " m";

    /// <summary>The room's measures as the tag prints them.</summary>
    public static Dictionary<string, string> Values(Entity room, Outline o, IModelView m, string? units, double? areaStep = null)
    {
        var q = MeasuresOf(room, o, m);
        var values = new Dictionary<string, string>
        {
            ["area"] = FormatArea(q.NetArea, units, areaStep),
            ["grossArea"] = FormatArea(q.GrossArea, units, areaStep),
            ["perimeter"] = FormatLength(q.Perimeter, units),
            ["height"] = FormatLength(q.Height, units),
        };
        values["volume"] = units is "ft-in" or "in"
            ? (q.NetVolume * 35.314666721).ToString("0.0", CultureInfo.InvariantCulture) + " ft³"
            : q.NetVolume.ToString("0.00", CultureInfo.InvariantCulture) + " m³";
        return values;
    }

    /// <summary>What a plan draws for the rooms of its storey: the colour scheme's fill,
    /// the finish hatch and the tag.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        if (c.Kind != "plan") yield break;
        var m = c.Model;
        var storeyId = c.View.Str("storeyId");
        var hiddenElements = ViewHiding.Hidden(c.View);
        var graphics = VisibilityGraphics.Of(m, c.View);
        var scheme = ColorSchemes.OfView(m, c.View);
        var patterns = DraftingResources.Patterns(m);
        // A tag type from the book is used only when its shape is "room"; otherwise the default
        // room tag is.
        var type = Standards.TagTypeOf(c.Book, null, Class) is { Shape: "room" } booked ? booked : Standards.DefaultRoomTag;
        var style = Standards.TextOf(c.Book, type.TextStyle);
        var finishPart = c.View.Str("look") == "up" ? "ceiling" : "floor";
        // Site views never get finish hatches.
        var finishes = ViewStyles.Of(m, c.View).FinishHatch && c.View.Str("site") is null;
        foreach (var room in m.OfClass(Class))
        {
            if (hiddenElements.Contains(room.Id) || graphics.Hides(room)) continue;
            if (Spatial.StoreyOf(m, room.Id)?.Id != storeyId) continue;
            if (Of(room, m, c.Geometry) is not { } o) continue;
            // The fill is drawn only where the view has a colour scheme and the scheme gives a
            // look for this room.
            if (scheme is not null && ColorSchemes.LookOf(scheme, room) is { } look && Fill(c, o, look, patterns) is { } fill)
                yield return fill;
            if (finishes && FinishHatchMark(c, room, o, finishPart, patterns, hiddenElements, graphics) is { } hatch)
                yield return hatch;
            // A tag rule for this room overrides the view's tag type, with its own text style.
            yield return TagRules.RuleType(m, c.Book, room) is { Shape: "room" } ruled
                ? Stamp(c, room, o, ruled, Standards.TextOf(c.Book, ruled.TextStyle))
                : Stamp(c, room, o, type, style);
        }
    }

    private static ViewMark? Fill(ViewContext c, Outline o, ColorSchemes.Look look, IReadOnlyList<HatchPattern> patterns)
    {
        var mark = new ViewMark(null) { Under = true };
        var loops = o.Loops;
        if (look.Color is not null) mark.Fills.Add((loops, look.Color));
        if (look.Hatch is not null && HatchLibrary.Find(look.Hatch, patterns) is { } pattern)
        {
            if (pattern.Solid) mark.Fills.Add((loops, look.HatchColor));
            else
                foreach (var s in HatchFill.Segments(loops, pattern,
                             new HatchOptions(HatchScale.Factor(pattern, c.Scale, look.HatchScale, null), 0, null, 40000)).Item1)
                    mark.Line(s.A, s.B, "ROOM-HATCH", Pens.Default.Item4, look.HatchColor, null);
        }
        return mark.Fills.Count > 0 || mark.Lines.Count > 0 ? mark : null;
    }

    /// <summary>The hatch of the room's floor (or ceiling) finish, unless the room or the
    /// view turns it off.</summary>
    private static ViewMark? FinishHatchMark(ViewContext c, Entity room, Outline o, string part,
        IReadOnlyList<HatchPattern> patterns, HashSet<string> hidden, VisibilityGraphics graphics)
    {
        // Only an explicit false turns the hatch off; a missing or non-boolean flag leaves it on.
        if (room.Attrs["finishHatch"] is JsonValue flag && flag.TryGetValue<bool>(out var on) && !on) return null;
        var m = c.Model;
        var finish = m.OfClass("ZensarenRoomFinish").FirstOrDefault(e => e.Str("roomId") == room.Id && e.Str("part") == part);
        if (finish is null || hidden.Contains(finish.Id) || graphics.Hides(finish)) return null;
        if (RoomFinishes.SpecOf(m, finish) is not { } spec
            || RoomFinishes.HatchOf(m, spec, part) is not { } hatch
            || HatchLibrary.Find(hatch.Pattern, patterns) is not { Solid: false } pattern) return null;
        var mark = new ViewMark(null) { Under = true };
        var minSpacing = ViewStyles.Of(m, c.View).MinHatchSpacing;
        foreach (var region in RoomFinishes.PlanRegions(m, room, o, spec, part))
        {
            // A region whose hatch lines would fall too close together at this scale is skipped
            // rather than drawn.
            if (HatchScale.Lay(pattern, c.Scale, hatch.Scale, hatch.Angle, null, 40000, null, minSpacing) is not { } options) continue;
            foreach (var s in HatchFill.Segments(region, pattern, options).Item1)
                mark.Line(s.A, s.B, FinishLayer, Pens.Default.Item4, hatch.Color, null);
        }
        return mark.Lines.Count > 0 ? mark : null;
    }

    /// <summary>The room's tag: its symbol where the tag type has one, else lines of text
    /// with a pick box round them. A lost room prints red.</summary>
    private static ViewMark Stamp(ViewContext c, Entity room, Outline o, TagType type, TextStyle style)
    {
        var at = StampPoint(room, o);
        var values = Values(room, o, c.Model, c.Book.Units, c.Book.AreaRounding);
        if (type.Symbol is { } symbol && TagSymbols.Lay(c, symbol, at, 0, room, values) is { } laid)
        {
            var mark = new ViewMark(room.Id);
            TagSymbols.Into(c, mark, laid, at, 0, "ROOM-TAG", o.Lost ? "#c0392b" : style.Color ?? "#000000");
            mark.Snaps.Add(at);
            return mark;
        }
        var lines = TagText.Lines(type.Written, c.Model, room, values, c.Book.Units);
        var size = style.Height * c.Mm;
        var lead = size * 1.5;
        var color = o.Lost ? "#c0392b" : style.Color ?? "#000000";
        var text = new ViewMark(room.Id);
        // The lines are centred on the point: with three lines, the top one sits one lead above
        // it.
        var top = at.Y + lead * (lines.Count - 1) / 2;
        var widest = 0.0;
        for (var i = 0; i < lines.Count; i++)
        {
            var y = top - lead * i;
            text.Text(new PenText(new Vec2(at.X, y), lines[i], style.Height, 0, "middle", "middle", style.Bold || i == 0, style.Font, style.Italic), color);
            // Text width is estimated at 0.6 of its height per character, and that sets the pick
            // box.
            var width = lines[i].Length * size * 0.6;
            widest = Math.Max(widest, width);
            // An invisible PICK line under each row makes the text selectable.
            text.Line(new Vec2(at.X - width / 2, y), new Vec2(at.X + width / 2, y), "PICK", 0, "#000000", null);
        }
        var x0 = at.X - widest / 2 - size * 0.3;
        var x1 = at.X + widest / 2 + size * 0.3;
        var y0 = top - lead * (lines.Count - 1) - size * 0.7;
        var y1 = top + size * 0.7;
        text.Polyline([new Vec2(x0, y0), new Vec2(x1, y0), new Vec2(x1, y1), new Vec2(x0, y1)], true, "PICK", 0, "#000000", null);
        text.Snaps.Add(at);
        return text;
    }

    /// <summary>The boxes the text tags of a plan's rooms take, corner to corner.</summary>
    public static List<(Vec2, Vec2)> StampBoxes(ViewContext c)
    {
        var boxes = new List<(Vec2, Vec2)>();
        if (c.Kind != "plan") return boxes;
        var m = c.Model;
        var storeyId = c.View.Str("storeyId");
        var hidden = ViewHiding.Hidden(c.View);
        var graphics = VisibilityGraphics.Of(m, c.View);
        var fallback = Standards.TagTypeOf(c.Book, null, Class) is { Shape: "room" } booked ? booked : Standards.DefaultRoomTag;
        foreach (var room in m.OfClass(Class))
        {
            if (hidden.Contains(room.Id) || graphics.Hides(room)) continue;
            if (Spatial.StoreyOf(m, room.Id)?.Id != storeyId) continue;
            if (Of(room, m, c.Geometry) is not { } o) continue;
            var type = TagRules.RuleType(m, c.Book, room) is { Shape: "room" } ruled ? ruled : fallback;
            var style = Standards.TextOf(c.Book, type.TextStyle);
            var at = StampPoint(room, o);
            var lines = TagText.Lines(type.Written, m, room, Values(room, o, m, c.Book.Units, c.Book.AreaRounding), c.Book.Units);
            var size = style.Height * c.Mm;
            var lead = size * 1.5;
            // With no lines, a box four text heights wide is still kept for the tag; this must
            // follow the same sizes as Stamp.
            var widest = lines.Count == 0 ? 4 * size : lines.Max(l => l.Length * size * 0.6);
            var rows = Math.Max(lines.Count, 1);
            var top = at.Y + lead * (rows - 1) / 2;
            boxes.Add((new Vec2(at.X - widest / 2 - size * 0.3, top - lead * (rows - 1) - size * 0.7),
                       new Vec2(at.X + widest / 2 + size * 0.3, top + size * 0.7)));
        }
        return boxes;
    }

    public static readonly string[] Functions =
        ["Living", "Bedroom", "Kitchen", "Dining", "Bath", "WC", "Circulation", "Storage", "Technical", "Office", "Balcony", "Garage"];

    /// <summary>The fields a room's editor shows, by label.</summary>
    public static readonly IReadOnlyDictionary<string, string> Written = new Dictionary<string, string>
    {
        ["Number"] = "number",
        ["Name"] = "name",
        ["Function"] = "function",
        ["Department"] = "department",
        ["Floor finish"] = "finishFloor",
        ["Height (m)"] = "height",
    };

    /// <summary>A room's outline: the outer loop, the islands cut from it, and whether the
    /// walls stopped closing round it. Curved outlines carry their exact area and perimeter.</summary>
    public sealed record Outline(IReadOnlyList<Vec2> Outer, IReadOnlyList<IReadOnlyList<Vec2>> Islands, bool Lost)
    {
        public double? ExactArea { get; init; }
        public double? ExactPerimeter { get; init; }
        public double GrossArea => ExactArea ?? Math.Abs(Polygon2.SignedArea(Outer));
        /// <summary>
        /// Island areas are taken from the points only, even when the outer loop is exact.
        /// </summary>
        public double NetArea => GrossArea - Islands.Sum(i => Math.Abs(Polygon2.SignedArea(i)));
        public double Perimeter => ExactPerimeter ?? Polygon2.Perimeter(Outer);
        /// <summary>
        /// The net perimeter adds the islands' edges to the outer one.
        /// </summary>
        public double NetPerimeter => Perimeter + Islands.Sum(i => Polygon2.Perimeter(i));
        public IReadOnlyList<IReadOnlyList<Vec2>> Loops => [Outer, .. Islands];

        /// <summary>
        /// A point inside an island is not inside the room.
        /// </summary>
        public bool Holds(Vec2 p) => Polygon2.Contains(Outer, p) && !Islands.Any(i => Polygon2.Contains(i, p));
    }

    /// <summary>A room's measures: gross from its outline, net from its finished outline,
    /// the clear height from the finished ceiling where there is one.</summary>
    public sealed record RoomMeasures(Outline Gross, Outline Net, double Height, double? FinishedHeight, double? FloorFinish)
    {
        public double NetArea => Net.NetArea;
        public double GrossArea => Gross.GrossArea;
        public double Perimeter => Net.Perimeter;
        public double NetPerimeter => Net.NetPerimeter;
        /// <summary>
        /// The clear height uses the finished ceiling where there is one, and the room height
        /// otherwise.
        /// </summary>
        public double ClearHeight => FinishedHeight ?? Height;
        public double NetVolume => NetArea * ClearHeight;
        /// <summary>
        /// Gross volume always uses the full height, not the finished ceiling.
        /// </summary>
        public double GrossVolume => GrossArea * Height;
    }
}
