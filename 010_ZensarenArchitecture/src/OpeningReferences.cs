using System.Text.Json.Nodes;

using Zensaren.Geometry;

using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Reference positions for an opening, or for a bare wall, measured in the host wall's own frame
/// (<see cref="Walls.Frame(Entity, IModelView)"/>). It covers the storey and base levels and the
/// opening's extent, sill and head. It also gives where the wall ends on each face, the other
/// straight walls on the same storey that touch either face, and the wall's other openings.
///
/// Positions along the wall are distances along its direction from its start. A curved host
/// reports its centre and radius, and each face's scale against the core.
/// </summary>
public static class OpeningReferences
{
    /// <summary>How close a face line of the host must come to another wall's footprint for that wall to count as touching that face.</summary>
    const double Touch = 0.01;
    /// <summary>The smallest sine of the angle between the host and another wall where they meet; below it the other wall counts as running alongside and is skipped.</summary>
    const double MinSine = 0.02;

    static JsonArray J(Vec2 p) =>
        new JsonArray { p.X, p.Y };

    public static JsonObject Of(IQueryContext q, JsonObject a)
    {
        IModelView v = q.Model;
        var paths = q.Services.Get<IPathElements>();
        var picked = (string?)a["id"] is { } id
            ? v.Get(id) ?? throw new CommandException("There is no such opening.")
            : null;
        // A picked element that is not itself an opening is taken as a fill, and its opening is
        // looked up. With no id, the bare wall given by wallId is used.
        var opening = picked is null || picked.Class == "IfcOpeningElement"
            ? picked
            : Openings.OpeningOf(v, picked.Id) ?? throw new CommandException("It fills no opening.");
        var wall = opening is null
            ? Spatial.Require(v, (string)a["wallId"]!, "IfcWall")
            : Openings.WallOf(v, opening.Id)
                is { Class: "IfcWall" } host ? host
                : throw new CommandException("The opening is in no wall.");
        var r = new JsonObject { ["wallId"] = wall.Id };
        var elevation = Spatial.Elevation(v, wall);
        var bottom = elevation + wall.Num("baseOffset");
        r["levels"] = new JsonObject { ["storey"] = elevation, ["base"] = bottom };
        if (opening is not null)
        {
            var placed = Openings.Place(v, opening);
            var o = new JsonObject
                {
                    ["id"] = opening.Id,
                    ["along"] = placed.Along,
                    ["width"] = placed.Width,
                    ["sill"] = placed.OwnSill,
                    ["sillFrom"] = OpeningSills.FromFinished(opening) ? "finished" : "structural",
                    ["finishedFloor"] = OpeningSills.FinishedFloor(v, wall),
                    ["bottom"] = bottom + placed.Sill,
                    ["top"] = bottom + placed.Sill + placed.Height
                };
            if (placed.Fill is not null) o["fill"] = placed.Fill.Id;
            r["opening"] = o;
        }
        var frame = Walls.Frame(wall, v);
        // With no frame there is no wall-local frame to measure in, so only the curved flag and
        // the levels and opening data are returned.
        if (frame is null)
        {
            r["curved"] = true;
            return r;
        }
        var core = PathCurve.Of(wall);
        Func<double, double> from, to;
        if (core.IsArc)
        {
            // An arc wall's ends come from its joins, cut per face by the face offsets.
            var cut = Joins.WithOwnEnds(Joins.EndsOf(v, wall, paths, new List<string>()), wall, frame);
            (from, to) = core.Ends(cut[0], cut[1], frame.YMin, frame.YMax);
            r["curved"] = true;
            // The faces of an arc wall are concentric with its core.
            r["centre"] = J(core.Centre);
            r["radius"] = core.Radius;
        }
        else
        {
            // A straight wall's ends come from its joined footprint, so a mitred or chamfered end differs per face.
            var ends = RoomBounds.JoinedFootprint(wall, v, paths) ?? Rect(frame);
            Vec2 dir0 = (frame.End - frame.Start).Normalized();
            double d(Vec2 p) => Vec2.Dot(p - frame.Start, dir0);
            // Corners 0 and 1 lie on the right face and 3 and 2 on the left, in the same order as
            // Rect builds them, so each face gets its own start and end.
            var (r0, r1, l0, l1) = (d(ends[0]), d(ends[1]), d(ends[3]), d(ends[2]));
            // The left face is told apart by lying above YMin, with a small margin so that
            // rounding at YMin still counts as the right face.
            from = y => y > frame.YMin + 1e-9 ? l0 : r0;
            to = y => y > frame.YMin + 1e-9 ? l1 : r1;
        }

        // Left is the face at YMax, right the face at YMin.
        var faces = new Dictionary<string, double> { ["left"] = frame.YMax, ["right"] = frame.YMin };

        List<Vec2> Along(KeyValuePair<string, double> k) => core.Line(from(k.Value), to(k.Value), k.Value);

        var lines = faces.ToDictionary(k => k.Key, Along);
        var dir = (frame.End - frame.Start).Normalized();

        // How far a length along the core stretches on the face at offset y: that face's radius over the core's.
        double Stretch(double y)
        {
            if (!core.IsArc) return 1;
            var p = core.At(core.Length / 2, y);
            // On an arc with core radius 10, a face at radius 10.15 scales by 1.015, so a length
            // of 1 on the core measures 1.015 on that face.
            return (p - core.Centre).Length / core.Radius;
        }

        // Where the line p0 + d t crosses the host's line at offset y, as a position along the host;
        // on an arc, the crossing nearest tNear along the line is taken. Null when they never meet.
        double? Meets(double y, Vec2 p0, Vec2 d, double tNear)
        {
            if (!core.IsArc)
            {
                var c = Vec2.Cross(dir, d);
                var foot = frame.Start + dir.Perp * y;
                // Parallel lines give a cross product near zero and never meet. Otherwise the
                // result is the distance from the face foot along dir, so a line crossing 2 past
                // the start returns 2.
                return Math.Abs(c) < 1e-12 ? null : Vec2.Cross(p0 - foot, d) / c;
            }
            var u = core.At(core.Length / 2, y) - core.Centre;
            var R = u.Length;
            var q = p0 - core.Centre;
            var b = Vec2.Dot(q, d);
            var k = Vec2.Dot(q, q) - R * R;
            // Solving |q + d t|² = R² with a unit d gives t² + 2bt + k = 0. A negative
            // discriminant means the line misses that face's circle.
            var g = b * b - k;
            if (g < 0) return null;
            var h = Math.Sqrt(g);
            var (t0, t1) = (-b - h, -b + h);
            return core.Project(p0 + d * (Math.Abs(t0 - tNear) <= Math.Abs(t1 - tNear) ? t0 : t1));
        }

        r["length"] = core.Length;
        r["start"] = J(frame.Start);
        r["end"] = J(frame.End);
        r["rise"] = core.IsArc ? core.Rise : 0;
        r["dir"] = J(dir);
        r["faces"] = new JsonObject { ["left"] = frame.YMax, ["right"] = frame.YMin };
        r["scale"] = new JsonObject { ["left"] = Stretch(frame.YMax), ["right"] = Stretch(frame.YMin) };
        r["ends"] = new JsonObject
        {
            ["left"] = new JsonArray { from(frame.YMax), to(frame.YMax) },
            ["right"] = new JsonArray { from(frame.YMin), to(frame.YMin) }
        };
        string? storey = Spatial.StoreyOf(v, wall.Id)?.Id;
        var walls = new JsonArray();
        foreach (var w in v.OfClass("IfcWall"))
        {
            // Only straight walls on the host's storey are considered. Walls with no frame are
            // skipped on the next line.
            if (w.Id == wall.Id || Spatial.StoreyOf(v, w.Id)?.Id != storey || PathCurve.Of(w).IsArc) continue;
            if (Walls.Frame(w, v) is not { } f) continue;
            Vec2 s = (f.End - f.Start).Normalized();
            double length = (f.End - f.Start).Length;
            var foot = RoomBounds.JoinedFootprint(w, v, paths) ?? Rect(f);
            var sides = new JsonArray();
            foreach (var (name, line) in lines)
                if (Enumerable.Range(0, line.Count - 1).Any(i => Distance(foot, line[i], line[i + 1]) < Touch))
                    sides.Add(name);
            if (sides.Count == 0) continue;
            double half = length / 2;
            // The other wall must touch a face and also cross the host at a real angle. The
            // crossing is of its axis with the host core, and half its length picks the arc
            // crossing nearest its middle.
            if (Meets(0, f.Start, s, half) is not { } crossing || Math.Abs(Vec2.Cross(core.TangentAt(crossing), s)) < MinSine)
                continue;
            Vec2 wl = s.Perp;
            // The other wall's core layers, where they don't fill its whole thickness.
            var cores = Walls.Section(v, w).Where(b => b.Core).ToList();
            var (lo, hi) = cores.Count > 0 ? (cores.Min(b => b.From), cores.Max(b => b.To)) : (f.YMin, f.YMax);
            bool stepped = cores.Count > 0 && (lo > f.YMin + 1e-6 || hi < f.YMax - 1e-6);
            // The host position is clamped onto the core before it is measured along the other
            // wall. On an arc this keeps each face crossing on the same side as the axis crossing.
            double tNear = Vec2.Dot(core.PointAt(Math.Clamp(crossing, 0, core.Length)) - f.Start, s);
            var n = new JsonObject
            {
                ["id"] = w.Id,
                ["name"] = w.Name,
                ["sides"] = sides
            };
            bool ok = true;
            foreach (var (name, y) in faces)
            {
                double? bound(double yw) => Meets(y, f.Start + wl * yw, s, tNear);
                double? fMin = bound(f.YMin), fMax = bound(f.YMax), axis = bound(0);
                // One face line missing the other wall, as a tangent line on an arc can, drops
                // that wall entirely rather than reporting it for only one face.
                if (fMin is null || fMax is null || axis is null) { ok = false; break; }
                var fa = new JsonObject { ["faces"] = new JsonArray { fMin.Value, fMax.Value }, ["axis"] = axis.Value };
                // Core bounds are added only when the core layers leave a step on either side.
                // Otherwise they would just repeat the face positions.
                if (stepped && bound(lo) is { } p0l && bound(hi) is { } p1l)
                    fa["core"] = new JsonArray { p0l, p1l };
                n[name] = fa;
            }
            if (ok) walls.Add(n);
        }
        r["walls"] = walls;
        var openings = new JsonArray();
        foreach (var p in Openings.PlacedOn(v, wall.Id))
            if (p.Opening.Id != opening?.Id)
                openings.Add(new JsonObject { ["id"] = p.Fill?.Id ?? p.Opening.Id, ["name"] = p.Fill?.Name ?? p.Opening.Name,
                    ["along"] = p.Along, ["width"] = p.Width });
        r["openings"] = openings;
        return r;
    }

    /// <summary>A straight wall's footprint corners: the span's two ends on each side of the core.</summary>
    static IReadOnlyList<Vec2> Rect(JoinWall f)
    {
        var dir = (f.End - f.Start).Normalized();
        var perp = dir.Perp;
        return [f.Start + perp * f.YMin, f.End + perp * f.YMin, f.End + perp * f.YMax, f.Start + perp * f.YMax];
    }

    /// <summary>How near the segment from a to b comes to the footprint; zero when either end lies inside it.</summary>
    internal static double Distance(IReadOnlyList<Vec2> poly, Vec2 a, Vec2 b)
    {
        // An end inside the footprint means contact, so the edge distances are not needed.
        if (Inside(poly, a) || Inside(poly, b)) return 0;
        double d = double.PositiveInfinity;
        for (int i = 0; i < poly.Count; i++)
            d = Math.Min(d, Polyline2.SegmentsDistance(poly[i], poly[(i + 1) % poly.Count], a, b));
        return d;
    }

    /// <summary>True for a point inside or on the footprint.</summary>
    static bool Inside(IReadOnlyList<Vec2> poly, Vec2 p) => Polygon2.Contains(poly, p);
}
