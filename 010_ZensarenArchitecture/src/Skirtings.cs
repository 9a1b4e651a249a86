using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Math = System.Math;

namespace Zensaren.Architecture;

// Skirtings: a profiled board run along a room's outline or a drawn line, standing on the
// floor and stopping at the openings in the walls it runs along.
public static partial class Skirtings
{
    public const string Class = "ZensarenSkirting";
    public const string TypeClass = "ZensarenSkirtingType";
    private const string Predefined = "SKIRTINGBOARD";
    // Where the board's bottom rests: the storey's level by default, or the finished floor
    // of the room it stands in.
    public const string StartKey = "startAt";
    public const string FinishedFloor = "finishedFloor";
    // Where it stands across the wall: on the wall's face by default, or, with `finish`, in
    // front of the face the room is finished to (RoomFinishes.WallFaceOf).
    public const string FaceKey = "face";
    public const string OnFinish = "finish";
    private const double MaxMitre = 6.3;

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(TypeClass, "Skirting type", new FieldDescriptor[0], "#d8cbb4", "type"));
        r.Class(new ClassDescriptor(Class, "Skirting", new[]
        {
            new FieldDescriptor("baseOffset", "Base offset", "length", -1, 5),
        }, "#c9b79a", "element"));
        r.Geometry(Class, Geometry);
        r.Quantities(Class, Quantities);

        r.Service<IScheduleSource>(new SkirtingSchedule());
        SkirtingSchedule.RegisterTemplate(r);

        r.Catalog("skirtings", new JsonObject
        {
            ["spec"] = SkirtingSpec.Default().ToJson(),
            ["library"] = new JsonArray(SkirtingSpec.Library.Select(s => (JsonNode)s.ToJson()).ToArray()),
            ["profiles"] = new JsonArray(SkirtingSpec.Profiles.Select(x => (JsonNode)x).ToArray()),
        });

        r.Command("createSkirtingType", "New skirting type", (ctx, a) =>
        {
            var spec = SkirtingSpec.From(a["spec"]) ?? throw new CommandException("The skirting type cannot be read.");
            return new JsonObject { ["id"] = CreateType(ctx, spec).Id };
        });
        r.Command("updateSkirtingType", "Change skirting type", (ctx, a) =>
        {
            var t = ctx.Model.Require((string?)a["id"], TypeClass);
            var spec = SkirtingSpec.From(a["spec"]) ?? throw new CommandException("The skirting type cannot be read.");
            var attrs = t.CloneAttrs();
            attrs["spec"] = spec.ToJson();
            attrs["material"] = EnsureMaterial(ctx, spec).Id;
            ctx.Replace(t.With(name: spec.Name, attrs: attrs));
            return null;
        });
        r.Command("skirtingTypeFromLibrary", "Skirting type from the library", (ctx, a) =>
        {
            var name = (string?)a["name"] ?? throw new CommandException("Which library type?");
            var spec = SkirtingSpec.Library.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new CommandException($"The library has no skirting „{name}”.");
            var existing = ctx.Model.OfClass(TypeClass).FirstOrDefault(t => string.Equals(t.Name, spec.Name, StringComparison.OrdinalIgnoreCase));
            return new JsonObject
            {
                ["id"] = (existing ?? CreateType(ctx, spec)).Id,
                ["created"] = existing is null,
            };
        });
        r.Command("addSkirting", "Skirting", (ctx, a) =>
        {
            var id = Add(ctx, a);
            return new JsonObject { ["id"] = id.Id };
        });
        r.Command("updateSkirting", "Change skirting", (ctx, a) =>
        {
            var e = ctx.Model.Require((string?)a["id"], Class);
            var attrs = e.CloneAttrs();
            if (a["points"] is JsonArray)
                attrs["points"] = SectionPaths.PointsJson(CheckPoints(a["points"], attrs["closed"]?.GetValue<bool>() ?? false));
            // "flip" needs the old side, so it is read off the element before it is replaced.
            if ((string?)a["side"] is { } side)
                attrs["side"] = side == "flip" ? (Side(e) > 0 ? "right" : "left") : side is "right" ? "right" : "left";
            if (Json.Number(a["baseOffset"]) is { } off)
                attrs["baseOffset"] = Math.Clamp(off, -1, 5);
            if (a["gaps"] is JsonValue gaps && gaps.TryGetValue<bool>(out var yes))
                attrs["gaps"] = yes;
            SetOptions(attrs, a);
            if ((string?)a["typeId"] is { } tid)
            {
                ctx.Relate("IfcRelDefinesByType", ctx.Model.Require(tid, TypeClass).Id, e.Id);
            }
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });
    }

    // ---- commands ----

    internal static Entity Add(ICommandContext ctx, JsonObject a)
    {
        var storeyId = (string?)a["storeyId"] ?? ctx.Model.Storeys().FirstOrDefault()?.Id
            ?? throw new CommandException("The project has no storey.");
        ctx.Model.Require(storeyId, "IfcBuildingStorey");

        var attrs = new JsonObject { ["exportAs"] = "IfcCovering" };
        if ((string?)a["roomId"] is { } roomId)
        {
            var room = ctx.Model.Require(roomId, "IfcSpace");
            // A room's own storey takes precedence over the given or default storey.
            storeyId = ctx.Model.StoreyOf(room.Id)?.Id ?? storeyId;
            attrs["roomId"] = room.Id;
            Snapshot(ctx, room, attrs);
        }
        else if (a["points"] is JsonArray)
        {
            var closed = a["closed"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
            var pts = CheckPoints(a["points"], closed);
            attrs["points"] = SectionPaths.PointsJson(pts);
            attrs["closed"] = closed;
            // An explicit side is kept. Otherwise it is worked out from the walls on the storey.
            attrs["side"] = (string?)a["side"] is "left" or "right" ? (string?)a["side"] : AutoSide(ctx.Model, storeyId, pts);
        }
        else
        {
            // A point: the room on the storey that holds it, or else the closed boundary of
            // the walls around it.
            var at = Args.Point(a, "x", "y");
            if (ctx.Model.OfClass("IfcSpace").Where(x => ctx.Model.StoreyOf(x.Id)?.Id == storeyId)
                .FirstOrDefault(x => Rooms.Live(x, ctx.Model, ctx.Services)?.Holds(at) == true) is { } space)
            {
                attrs["roomId"] = space.Id;
                Snapshot(ctx, space, attrs);
            }
            else
            {
                var (region, why) = RoomBounds.At(ctx.Model, ctx.Services, storeyId, at);
                if (region is null)
                    throw new CommandException(why ?? "Nothing closes round that point: click inside a room or inside walls, or draw the skirting along a wall.");
                // The region's outer ring is made counter-clockwise, so "left" is the inside.
                attrs["points"] = SectionPaths.PointsJson(Polygon2.EnsureCcw(region.Outer));
                attrs["closed"] = true;
                attrs["side"] = "left";
            }
        }
        if (Json.Number(a["baseOffset"]) is { } off)
            attrs["baseOffset"] = Math.Clamp(off, -1, 5);
        SetOptions(attrs, a);

        var type = (string?)a["typeId"] is { } tid ? ctx.Model.Require(tid, TypeClass) : DefaultType(ctx);
        // The name's number comes from the skirtings already in the model, read before this one is
        // added.
        var e = new Entity(ctx.NewId(), Class, $"Skirting {Numbering.Next(ctx.Model.OfClass(Class))}", attrs, Predefined);
        ctx.Add(e);
        Spatial.Contain(ctx, storeyId, e.Id);
        ctx.Relate("IfcRelDefinesByType", type.Id, e.Id);
        return e;
    }

    // `startAt` and `face` are optional: where the board's bottom rests, and which face it
    // stands against.
    private static void SetOptions(JsonObject attrs, JsonObject a)
    {
        if ((string?)a[StartKey] is { } start)
        {
            if (start == FinishedFloor)
                attrs[StartKey] = FinishedFloor;
            else if (start == "storey")
                attrs.Remove(StartKey);
            else
                throw new CommandException("A skirting starts at the storey's level (storey) or its room's finished floor (finishedFloor).");
        }
        if ((string?)a[FaceKey] is { } face)
        {
            if (face == OnFinish)
                attrs[FaceKey] = OnFinish;
            else if (face == "wall")
                attrs.Remove(FaceKey);
            else
                throw new CommandException("A skirting stands on the walls' faces (wall) or in front of their finish (finish).");
        }
    }

    // The room's outline as it stands, kept as the board's own closed line (inside on the
    // left), which it follows when the room has no outline any more.
    private static void Snapshot(ICommandContext ctx, Entity room, JsonObject attrs)
    {
        if (Rooms.Live(room, ctx.Model, ctx.Services) is not { } o) return;
        attrs["points"] = SectionPaths.PointsJson(Polygon2.EnsureCcw(o.Outer));
        attrs["closed"] = true;
        attrs["side"] = "left";
    }

    private static bool StartsOnFinishedFloor(Entity s) => s.Str(StartKey) == FinishedFloor;
    private static bool OnTheFinish(Entity s) => s.Str(FaceKey) == OnFinish;

    private static List<Vec2> CheckPoints(JsonNode? n, bool closed)
    {
        var pts = (n as JsonArray ?? throw new CommandException("A skirting runs along two points at least.")).Select(p =>
            p is JsonArray { Count: >= 2 } xy && Json.Number(xy[0]) is { } x && Json.Number(xy[1]) is { } y
                ? new Vec2(x, y) : throw new CommandException("Each point is [x, y].")).ToList();
        var c = new List<Vec2>();
        foreach (var p in pts)
            if (c.Count == 0 || (p - c[^1]).Length > 0.001) c.Add(p);
        // On a closed line a repeated closing point is dropped, since the ring closes itself.
        // Duplicates closer than 1 mm are dropped first, so a zero-length edge never reaches the
        // sweep.
        if (closed && c.Count > 2 && (c[0] - c[^1]).Length <= 0.001) c.RemoveAt(c.Count - 1);
        if (c.Count < (closed ? 3 : 2))
            throw new CommandException(closed ? "A closed skirting needs three points at least." : "A skirting runs along two points at least.");
        return c;
    }

    // The side the board stands on: right where the left of the first edge lies inside a wall
    // and its right does not, left otherwise.
    private static string AutoSide(IModelView m, string storeyId, IReadOnlyList<Vec2> pts)
    {
        var a = pts[0];
        var b = pts[1];
        var dir = (b - a).Normalized();
        var mid = (a + b) * 0.5;

        // The probes sit 2 cm each side of the first edge. A line drawn along a wall's face whose
        // left lies inside the wall stands the board on the right, in the room.
        if (InsideWall(m, storeyId, mid + dir.Perp * 0.02) && !InsideWall(m, storeyId, mid - dir.Perp * 0.02))
            return "right";
        return "left";
    }

    // Inside a straight wall's own outline on the storey: along its length, across its width.
    private static bool InsideWall(IModelView m, string storeyId, Vec2 p)
    {
        foreach (var w in m.OfClass("IfcWall"))
        {
            if (m.StoreyOf(w.Id)?.Id != storeyId) continue;
            // Arcs, and walls without a `start`, are skipped. The straight-frame test below holds
            // only for straight walls.
            if (PathCurve.Of(w).IsArc || w.Attrs["start"] is null) continue;
            var f = Openings.FrameOf(m, w, 0);
            var along = Vec2.Dot(p - f.Start, f.Dir);
            var across = Vec2.Dot(p - f.Start, f.Left);
            if (along < -1e-3 || along > PathCurve.Of(w).Length + 1e-3) continue;
            if (across < f.YMin - 1e-4 || across > f.YMax + 1e-4) continue;
            return true;
        }
        return false;
    }

    public static SkirtingSpec SpecOf(IModelView m, Entity s)
        => SkirtingSpec.From(m.RelatingOf(s.Id, "IfcRelDefinesByType")?.Attrs["spec"])
           ?? SkirtingSpec.Default();

    private static Entity CreateType(ICommandContext ctx, SkirtingSpec spec)
    {
        var material = EnsureMaterial(ctx, spec);
        var t = new Entity(ctx.NewId(), TypeClass, spec.Name, new JsonObject
        {
            ["spec"] = spec.ToJson(),
            ["exportAs"] = "IfcCoveringType",
            ["material"] = material.Id,
        }, Predefined);
        ctx.Add(t);
        return t;
    }

    internal static Entity? TypeNamed(ICommandContext ctx, string name)
    {
        var existing = ctx.Model.OfClass(TypeClass).FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        // A type already in the model wins over a library type of the same name, compared without
        // case. A new type is created only from the library.
        return existing ?? (SkirtingSpec.Library.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) is { } lib ? CreateType(ctx, lib) : null);
    }

    private static Entity DefaultType(ICommandContext ctx)
        => ctx.Model.OfClass(TypeClass).FirstOrDefault() ?? CreateType(ctx, SkirtingSpec.Default());

    private static Entity EnsureMaterial(ICommandContext ctx, SkirtingSpec spec)
    {
        // An existing material is reused as it stands. Only a newly created one is marked as a
        // finish.
        if (Materials.Find(ctx.Model, spec.Material) is { } found) return found;
        var m = Materials.Ensure(ctx, spec.Material, spec.Color);
        var attrs = m.CloneAttrs();
        attrs["category"] = "Finish";
        var fixedUp = m.With(attrs: attrs);
        ctx.Replace(fixedUp);
        return fixedUp;
    }

    // ---- geometry ----

    /// <summary>The profile that is swept, in (distance out of the wall, height) coordinates,
    /// counter-clockwise: out along the floor from the wall's face, up the front, over the top,
    /// and back to the wall.</summary>
    public static List<Vec2> Profile(SkirtingSpec s)
    {
        var w = s.Thickness;
        var h = s.Height;
        var p = new List<Vec2> { new(0, 0), new(w, 0) };

        // A circular arc about k, from and to in degrees, in at least `min` chords.
        void Arc(Vec2 k, double r, double from, double to, int min)
        {
            // The number of chords grows with the radius and the swept angle, never falling below
            // `min`. A span going backwards (to < from) is traced in that direction.
            var n = Chords.Count(r, (to - from) * Math.PI / 180, min);
            for (var i = 1; i <= n; i++)
            {
                var a = (from + (to - from) * i / (double)n) * Math.PI / 180;
                p.Add(new Vec2(k.X + r * Math.Cos(a), k.Y + r * Math.Sin(a)));
            }
        }

        switch (s.Profile)
        {
            case "bevelled":
                // The top front corner cut off at a slant.
                var d = w * 0.65;
                p.Add(new Vec2(w, h - Math.Min(d * 1.5, h * 0.4)));
                p.Add(new Vec2(w - d, h));
                break;
            case "moulded":
                // An eased curve from the front at 60% of the height in to the top.
                var from = h * 0.6;
                p.Add(new Vec2(w, from));
                for (var i = 1; i <= 10; i++)
                {
                    var t = i / 10.0;
                    // This is a half-cosine ease over ten steps. The front moves in by 60% of the
                    // thickness, ending 40% of the thickness out from the wall at the top.
                    p.Add(new Vec2(w - (w - w * 0.4) * (0.5 - 0.5 * Math.Cos(Math.PI * t)), from + (h - from) * t));
                }
                break;
            case "cove":
                // A concave quarter-circle from the front at the floor, then the face set back
                // straight up to the top.
                var cr = Math.Max(0.0015, w * 0.15);
                // The arc runs from straight below the centre to its left. It starts on the floor
                // at the front, (w, 0), and ends at (cr, w - cr), where the face then rises
                // straight.
                Arc(new Vec2(w, w - cr), w - cr, 270, 180, 2);
                p.Add(new Vec2(cr, h));
                break;
            case "pencil":
                // The front straight up to the shoulder, then a semicircular nose over the top.
                p.Add(new Vec2(w, h - w / 2));
                Arc(new Vec2(w / 2, h - w / 2), w / 2, 0, 180, 2);
                // The semicircle already ends at (0, h - w/2), the point at the wall. Returning
                // here skips the closing (0, h) point, which would sit above the nose.
                return p;
            case "bullnose":
                // A quarter-circle over the top front corner, full height at the wall.
                p.Add(new Vec2(w, h - w));
                Arc(new Vec2(0, h - w), w, 0, 90, 2);
                // The arc's last point lies at (0, h), which the shared tail adds again. It is
                // removed so no vertex repeats.
                p.RemoveAt(p.Count - 1);
                break;
            default:
                p.Add(new Vec2(w, h));
                break;
        }
        p.Add(new Vec2(0, h));
        return p;
    }

    public static double Area(SkirtingSpec s) => Math.Abs(Polygon2.SignedArea(Profile(s)));

    private static int Side(Entity s) => s.Str("side") == "right" ? -1 : 1;

    // The points as stored; none where there are none.
    private static List<Vec2> StoredPoints(Entity s) =>
        s.Attrs["points"] is JsonArray a ? a.Select(Args.PointOf).ToList() : new List<Vec2>();

    // A stretch of board along a line, open or a closed ring.
    public sealed record Run(IReadOnlyList<Vec2> Points, bool Closed)
    {
        public double Length => Closed
            ? Polygon2.Perimeter(Points)
            : Points.Zip(Points.Skip(1)).Sum(p => (p.Second - p.First).Length);
    }

    // Where the board stops: at the openings of the storey's walls that the line runs along,
    // parallel to the wall and within its width, widened by `off`. Openings whose sill is at or
    // above the board's height leave it whole.
    public static List<(double From, double To)> Gaps(IModelView m, string storeyId, IReadOnlyList<Vec2> pts,
        bool closed, double height, double off = 0)
    {
        var gaps = new List<(double From, double To)>();
        var placed = new List<(Openings.WallFrame Frame, Openings.Placed Opening)>();
        foreach (var w in m.OfClass("IfcWall"))
        {
            if (m.StoreyOf(w.Id)?.Id != storeyId || w.Attrs["start"] is null) continue;
            foreach (var o in Openings.PlacedOn(m, w.Id))
                if (o.Sill < height - 1e-6)   // a sill above the board leaves it whole
                    placed.Add((Openings.FrameOf(m, w, o.Along), o));
        }
        // With no openings to consider, the loop is skipped and no gaps are returned.
        if (placed.Count == 0) return gaps;

        var t0 = 0.0;
        var n = closed ? pts.Count : pts.Count - 1;
        for (var i = 0; i < n; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            var len = (b - a).Length;
            if (len >= 1e-9)
            {
                var dir = (b - a) * (1 / len);
                foreach (var (f, o) in placed)
                {
                    // The cross product of the two unit directions is the sine of the angle
                    // between them. A limit of 0.05 allows roughly 3° off parallel.
                    if (Math.Abs(Vec2.Cross(dir, f.Dir)) > 0.05) continue;   // not parallel to it
                    var across = Vec2.Dot((a + b) * 0.5 - f.Start, f.Left);   // distance across the wall
                    // The segment's midpoint must lie within the wall's width, plus 2 cm of
                    // tolerance and the finish depth `off`. A board standing in front of a 15 mm
                    // finish still finds the wall's openings.
                    if (across < f.YMin - 0.02 - off || across > f.YMax + 0.02 + off) continue;
                    var centre = f.Start + f.Dir * o.Along;
                    var from = Vec2.Dot(centre - f.Dir * (o.Width / 2) - a, dir);
                    var to = Vec2.Dot(centre + f.Dir * (o.Width / 2) - a, dir);
                    // The wall's direction may run against the segment's, so the projected ends
                    // can arrive reversed.
                    if (from > to) (from, to) = (to, from);
                    from = Math.Max(from, 0);
                    to = Math.Min(to, len);
                    // Gap positions are distances along the whole line. t0 accumulates the lengths
                    // of earlier segments, so the results match Split's cumulative distances.
                    if (to - from > 0.005) gaps.Add((t0 + from, t0 + to));
                }
                // t0 advances only over segments of nonzero length. Split adds zero for such
                // segments, so the two stay in step.
                t0 += len;
            }
        }

        return gaps;
    }

    /// <summary>The line, split at its gaps. With no gap it is one run as given — an open line stays
    /// open, a closed one stays a ring.</summary>
    public static List<Run> Split(IReadOnlyList<Vec2> pts, bool closed, IEnumerable<(double From, double To)> gaps)
    {
        var cum = new List<double> { 0 };
        var n = closed ? pts.Count : pts.Count - 1;
        for (var i = 0; i < n; i++)
            cum.Add(cum[^1] + (pts[(i + 1) % pts.Count] - pts[i]).Length);
        var total = cum[^1];

        var gs = new List<(double, double)>();
        // Gaps are clamped to the line, empty ones are dropped, and the rest are sorted by start.
        // Overlapping or touching gaps (within 1e-6) are merged, so later runs never come out with
        // negative length.
        foreach (var (f, t) in gaps.Select(g => (Math.Max(0d, g.From), Math.Min(total, g.To))).Where(g => g.Item2 > g.Item1).OrderBy(g => g.Item1))
            if (gs.Count > 0 && f <= gs[^1].Item2 + 1e-6) gs[^1] = (gs[^1].Item1, Math.Max(gs[^1].Item2, t));
            else gs.Add((f, t));
        // With no gap, the original points and their closedness are returned unchanged. A ring
        // with no gap therefore stays closed and is swept without caps.
        if (gs.Count == 0) return new List<Run> { new(pts, closed) };

        Vec2 At(double s)
        {
            // On a ring, a distance is wrapped into [0, total). With total 10, a distance of 12
            // maps to 2.
            if (closed) { s %= total; if (s < 0) s += total; }
            for (var i = 0; i < n; i++)
                if (s <= cum[i + 1] + 1e-12)
                {
                    var l = cum[i + 1] - cum[i];
                    return l < 1e-12 ? pts[i] : pts[i] + (pts[(i + 1) % pts.Count] - pts[i]) * ((s - cum[i]) / l);
                }
            // This is reached only by rounding past the last cumulative length. It falls back to
            // the line's end, or to the ring's start on a ring.
            return closed ? pts[0] : pts[^1];
        }

        // What is left between a gap and the next one.
        var runs = new List<(double, double)>();
        if (closed)
        {
            for (var i = 0; i + 1 < gs.Count; i++) runs.Add((gs[i].Item2, gs[i + 1].Item1));
            // The ring's board crosses the seam, its points carried onwards around.
            runs.Add((gs[^1].Item2, total + gs[0].Item1));
        }
        else
        {
            runs.Add((0, gs[0].Item1));
            for (var i = 0; i + 1 < gs.Count; i++) runs.Add((gs[i].Item2, gs[i + 1].Item1));
            runs.Add((gs[^1].Item2, total));
        }

        var result = new List<Run>();
        foreach (var (f, t) in runs)
        {
            // Pieces shorter than 1 cm, for example between two nearly touching openings, are
            // dropped and not swept.
            if (t - f < 0.01) continue;
            var rs = new List<Vec2> { At(f) };
            // On the second pass, each corner's distance is shifted by total, so corners past the
            // seam fall inside a run that spans it.
            for (var pass = 0; pass < (closed ? 2 : 1); pass++)        // a ring's points once more past the seam
                for (var i = 0; i < pts.Count; i++)
                {
                    var s = cum[i] + pass * total;
                    // The small margins keep a corner that sits on a run's end from being added
                    // twice, since At(f) and At(t) already supply the ends.
                    if (s > f + 1e-6 && s < t - 1e-6) rs.Add(pts[i]);
                }
            rs.Add(At(t));
            // Every run is stored open, even on a ring. A ring split by at least one gap always
            // yields open pieces with capped ends.
            result.Add(new Run(rs, false));
        }
        return result;
    }

    /// <summary>The runs the skirting is built of, each with the side it stands on.</summary>
    public static List<(Run Run, int Side)> Runs(Entity s, IModelView m, IServices services)
    {
        var spec = SpecOf(m, s);
        var storeyId = m.StoreyOf(s.Id)?.Id;
        // `gaps` defaults to true. The board stops at openings unless the attribute holds the
        // boolean false.
        var drawn = s.Attrs["gaps"] is not JsonValue gv || !gv.TryGetValue<bool>(out var g) || g;
        // Standing in front of the finish, the gaps widen by the finish's depth.
        var off = OnTheFinish(s) && RoomOn(s, m, services) is { } room ? RoomFinishes.WallFaceOf(m, room) : 0d;
        var runs = new List<(Run Run, int Side)>();
        foreach (var (pts, closed, side) in Paths(s, m, services))
        {
            // The same widening is applied to every path. When no room is found, `off` is zero.
            var gaps = drawn ? Gaps(m, storeyId, pts, closed, spec.Height, off) : new List<(double From, double To)>();
            // Room dividers cut only closed paths. Along() reads one flag per edge, counted from
            // the same first point as the path.
            if (closed) gaps.AddRange(Along(RoomDividers.Edges(m, storeyId, pts), pts));
            foreach (var run in Split(pts, closed, gaps))
                runs.Add((run, side));
        }
        return runs;
    }

    /// <summary>The flagged edges of a closed path, as spans along it.</summary>
    private static IEnumerable<(double From, double To)> Along(bool[] edges, IReadOnlyList<Vec2> pts)
    {
        var s = 0.0;
        for (var k = 0; k < pts.Count; k++)
        {
            var len = (pts[(k + 1) % pts.Count] - pts[k]).Length;
            if (edges[k]) yield return (s, s + len);
            s += len;
        }
    }

    /// <summary>The lines the board follows, each with the side it stands on (1 to the left of
    /// its own direction): a room's live outline and its islands when it belongs to a room,
    /// else the stored points, offset to the finish face when it stands on the finish.</summary>
    public static List<(IReadOnlyList<Vec2> Points, bool Closed, int Side)> Paths(Entity s, IModelView m, IServices services)
    {
        var paths = new List<(IReadOnlyList<Vec2> Points, bool Closed, int Side)>();

        if (s.Str("roomId") is { } id && m.Get(id) is { Class: "IfcSpace" } room && Rooms.Live(room, m, services) is { } live)
        {
            if (OnTheFinish(s) && RoomFinishes.FinishedOf(m, room, live) is { } finished) live = finished.Outline;
            paths.Add((Polygon2.EnsureCcw(live.Outer), true, 1));
            foreach (var isl in live.Islands)
                paths.Add(([.. Polygon2.EnsureCcw(isl).Reverse()], true, 1));
            return paths;
        }

        var pts = StoredPoints(s);
        var closed = s.Bool("closed");
        // Stored points below the minimum give no path at all. Runs is then empty, and Geometry
        // reports that the skirting has no line.
        if (pts.Count < (closed ? 3 : 2)) return paths;

        // Offset the line to the finish's face toward the side it stands on.
        if (OnTheFinish(s) && RoomOn(s, m, services, pts, closed) is { } host)
        {
            var d = RoomFinishes.WallFaceOf(m, host);
            // The offset is d times the side, so the line moves toward the side the board stands
            // on. A depth of zero or less leaves the stored line as drawn.
            if (d > 0)
                pts = closed && pts.Count >= 3
                    ? Polyline2.Offset(pts, d * Side(s), true, MaxMitre)
                    : Polyline2.Offset(pts, d * Side(s), false, MaxMitre);
        }
        paths.Add((pts, closed, Side(s)));
        return paths;
    }

    private static Entity? RoomOn(Entity s, IModelView m, IServices services,
        IReadOnlyList<Vec2>? pts = null, bool? closed = null)
    {
        if (s.Str("roomId") is { } id && m.Get(id) is { Class: "IfcSpace" } space) return space;
        pts ??= StoredPoints(s);
        // A single stored point gives no direction to probe from.
        if (pts.Count < 2) return null;   // a point is not a standing line
        var direction = pts[1] - pts[0];
        if (direction.Length < 1e-9) return null;
        // The probe point is 5 cm off the first edge's midpoint, on the side the board stands on,
        // so it finds the room in front of the board rather than behind it.
        var at = (pts[0] + pts[1]) * 0.5 + direction.Normalized().Perp * (Side(s) * 0.05);
        var storeyId = m.StoreyOf(s.Id)?.Id;
        return m.OfClass("IfcSpace").Where(x => m.StoreyOf(x.Id)?.Id == storeyId)
            .FirstOrDefault(x => Rooms.Live(x, m, services)?.Holds(at) == true);
    }

    // ---- geometry and quantities ----

    /// <summary>One board along a run: the profile swept along it at level z0, mitred at the
    /// corners; an open run is capped at both ends.</summary>
    public static Solid? Sweep(Run run, IReadOnlyList<Vec2> profile, int side, double z0)
    {
        var pts = run.Points;
        var n = pts.Count;
        if (n < (run.Closed ? 3 : 2)) return null;
        var ring = run.Closed ? n : n - 1;
        var normals = new Vec2[ring];
        for (var i = 0; i < ring; i++)
        {
            var d = (pts[(i + 1) % n] - pts[i]);
            if (d.Length < 1e-9) return null;   // two points on top of each other
            normals[i] = d.Normalized().Perp * side;
        }

        var verts = new List<Vec3>();
        var sections = new List<int[]>();
        for (var i = 0; i < n; i++)
        {
            // An open run's first point has no previous edge, and its last point has no next edge.
            // Clamping the index to the edge it does have gives a square end there.
            var prev = run.Closed ? normals[(i - 1 + ring) % ring] : normals[Math.Max(i - 1, 0)];
            var next = normals[Math.Min(i, ring - 1)];
            // The mitre line: a hairpin has no finite one, so it takes the previous edge's normal.
            var k = Vec2.Dot(prev, next);
            // The mitre vector is (prev + next) / (1 + cos θ), so each profile offset lands on
            // both faces. For a right-angled corner, k = 0 and the mitre is prev + next, of length
            // √2. Near a hairpin 1 + k tends to zero and the length grows without limit, which is
            // why k < -0.95 falls back to prev.
            var mitre = k < -0.95 ? prev : (prev + next) * (1 / (1 + k));
            sections.Add([.. profile.Select(q =>
            {
                verts.Add((pts[i] + mitre * q.X).At(z0 + q.Y));
                return verts.Count - 1;
            })]);
        }

        var faces = new List<FaceInput>();
        var np = profile.Count;
        for (var i = 0; i < ring; i++)
        {
            var a = sections[i];
            // For a closed run, (i + 1) % n joins the last section back to the first. For an open
            // run, ring is n - 1, so the wrap is never reached.
            var b = sections[(i + 1) % n];
            for (var j = 0; j < np; j++)
            {
                int j2 = (j + 1) % np;
                faces.Add(new FaceInput(new[] { a[j], a[j2], b[j2], b[j] }, null, null, "side"));
            }
        }
        // An open run is capped at both ends.
        if (!run.Closed)
        {
            faces.Add(new FaceInput(sections[0].Reverse().ToArray(), null, null, "start"));
            faces.Add(new FaceInput(sections[^1], null, null, "end"));
        }
        var solid = SolidBuilder.Make(verts, faces, "skirting");
        // The faces are wound from the profile and the side, so the solid can come out inside-out.
        // A negative signed volume flips it, so volumes and booleans always see an outward solid.
        return Measure.SignedVolume(solid) < 0 ? SolidBuilder.Flip(solid) : solid;
    }

    /// <summary>Where the board stands: the finished floor of the room it belongs to plus its
    /// `baseOffset` when it starts there, else the element's own base.</summary>
    private static double BaseZ(Entity s, IModelView m, IServices services)
    {
        // `baseOffset` applies only on the finished floor. Otherwise the element's own base is
        // used and the offset is ignored.
        if (StartsOnFinishedFloor(s) && RoomOn(s, m, services) is { } room) return Spatial.Base(m, room) + s.Num("baseOffset");
        return Spatial.Base(m, s);
    }

    public static ElementGeometry Geometry(Entity s, IModelView m, IServices services)
    {
        var runs = Runs(s, m, services);
        if (runs.Count == 0)
            return new ElementGeometry(Array.Empty<GeometryPart>(), null, null,
                new[] { "The skirting has no line: its room has no outline, or it was drawn without one." });

        var spec = SpecOf(m, s);
        var profile = Profile(spec);
        var z = BaseZ(s, m, services);

        var solids = runs.Select(x => Sweep(x.Run, profile, x.Side, z)).OfType<Solid>().ToList();
        var parts = new List<GeometryPart>();
        if (solids.Count > 0)
            parts.Add(new GeometryPart("Skirting", spec.Color, Openings.Combine(solids, "skirting"),
                Materials.Find(m, spec.Material)?.Id, "skirting"));

        // The line itself, plus the band out from it at the skirting's own thickness.
        var plan = new List<PlanItem>();
        foreach (var (run, side) in runs)
        {
            List<Vec2> line;
            if (run.Closed)
            {
                line = [.. run.Points];
                // A ring's line repeats its first point at the end, so its closing edge is counted
                // in the plan length and drawn.
                line.Add(run.Points[0]);
            }
            else
                line = [.. run.Points];

            plan.Add(new PlanItem("hit", false, line));
            // The symbol band lies on the side the board stands on, one thickness out from the
            // line.
            plan.Add(new PlanItem("symbol", false, Offset(line, run.Closed, spec.Thickness * side)));
        }

        return new ElementGeometry(parts, plan, runs.SelectMany(x => x.Run.Points).ToList());
    }

    /// <summary>The line pushed out sideways by d: a closed ring, whose closing point repeats its
    /// first, is offset as a ring and closed again; an open line is offset as it is.</summary>
    private static List<Vec2> Offset(IReadOnlyList<Vec2> line, bool closed, double d)
        => closed && line.Count >= 3
            ? [.. Polyline2.Offset(line.Take(line.Count - 1).ToList(), d, true, MaxMitre), Polyline2.Offset(line.Take(line.Count - 1).ToList(), d, true, MaxMitre)[0]]
            : Polyline2.Offset(line, d, false, MaxMitre);

    /// <summary>
    /// Length is the sum of the "hit" lines, so a ring includes its closing edge and openings cut
    /// out by gaps are excluded.
    /// </summary>
    public static double LengthOf(ElementGeometry? g) => g?.Plan?.Where(p => p.Kind == "hit").Sum(p => p.Points.Zip(p.Points.Skip(1)).Sum(e => (e.Second - e.First).Length)) ?? 0;

    public static IEnumerable<QuantitySet> Quantities(Entity s, ElementGeometry? g, IModelView m)
    {
        if (g?.Plan is null) yield break;
        var spec = SpecOf(m, s);
        var length = LengthOf(g);

        // The standard covering set, so schedules and exporters that know it work unmodified.
        yield return new QuantitySet("Qto_CoveringBaseQuantities", new[]
        {
            new Quantity("Width", spec.Thickness, "LENGTH"),
            new Quantity("GrossArea", length * spec.Height, "AREA"),
            new Quantity("NetArea", length * spec.Height, "AREA"),
        });
        yield return new QuantitySet("Zensaren_SkirtingQuantities", new[]
        {
            new Quantity("Length", length, "LENGTH", "Length"),
            new Quantity("Height", spec.Height, "LENGTH", "Height"),
            new Quantity("Pieces", g.Plan.Count(p => p.Kind == "hit"), "COUNT", "Pieces"),
            new Quantity("Volume", g.Parts.Sum(p => Measure.Volume(p.Solid)), "VOLUME", "Volume"),
        });
    }
}
