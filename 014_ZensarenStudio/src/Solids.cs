using Zensaren.Drafting;
using Zensaren.Geometry;

namespace Zensaren.Studio;

public static class Solids
{
    public static readonly string[] Places = ["centre", "right", "left", "outside", "inside"];
    public static readonly string[] Primitives = ["box", "cylinder", "cone", "sphere", "torus", "wedge", "pyramid"];

    /// <summary>The plain prism of a profile and its holes along <paramref name="d"/>.</summary>
    public static Solid Extrude(
        IReadOnlyList<Vec3> outer, IReadOnlyList<IReadOnlyList<Vec3>> holes, Vec3 d) =>
        Prism.Extrude(outer, holes, d, "studio");

    /// <summary>Single-ring stations, all turned the same way: reversed together when the first
    /// one winds against <paramref name="dir"/>.</summary>
    private static List<List<IReadOnlyList<Vec3>>> OrientAll(List<List<Vec3>> rings, Vec3 dir)
    {
        // The first ring decides the turn for all of them, so every station flips together and
        // point i keeps pairing with point i.
        var flip = Vec3.Dot(VecMath.NewellNormal(rings[0]), dir) < 0;
        return rings.Select(r => new List<IReadOnlyList<Vec3>>
        {
            flip ? r.AsEnumerable().Reverse().ToList() : r,
        }).ToList();
    }

    /// <summary>A profile turned to have the winding its role asks for: counter-clockwise seen
    /// along <paramref name="dir"/>, holes the other way round.</summary>
    private static IReadOnlyList<Vec3> Orient(
        IReadOnlyList<Vec3> ring, Vec3 dir, bool hole) =>
        (Vec3.Dot(VecMath.NewellNormal(ring), dir) >= 0) == hole
            ? ring.Reverse().ToList() : ring;

    /// <summary>A tube through stations: each is a bundle of rings — outer first, holes after —
    /// with the same point counts from station to station; <paramref name="closed"/> joins the
    /// last station back to the first, otherwise both ends are capped.</summary>
    private static Solid? Loft(
        List<List<IReadOnlyList<Vec3>>> stations, bool closed, Vec3 startDir, Vec3 endDir)
    {
        var mesh = new Mesh();
        var slices = stations.Select(st => st.Select(mesh.Add).ToList()).ToList();
        // An open tube has one band fewer than it has stations; a closed one also joins the last
        // station to the first.
        for (var s = 0; s < (closed ? slices.Count : slices.Count - 1); s++)
        {
            var a = slices[s];
            var b = slices[(s + 1) % slices.Count];
            foreach (var (r0, r1) in a.Zip(b))
                for (var i = 0; i < r0.Length; i++)
                {
                    var i2 = (i + 1) % r0.Length;
                    mesh.Quad(r0[i], r0[i2], r1[i2], r1[i]);
                }
        }
        if (!closed)
        {
            // The start cap faces back against startDir and the end cap along endDir. Only the
            // outward turn of the whole mesh is settled at Build.
            mesh.Cap(slices[0][0], slices[0].Skip(1).ToArray(), -startDir, false);
            mesh.Cap(slices[^1][0], slices[^1].Skip(1).ToArray(), endDir, false);
        }
        return mesh.Build();
    }

    /// <summary>A face carried along a path as it stands: at every corner its rings are
    /// projected onto the plane halving the turn there. A path that returns to its start
    /// makes a ring, begun at the corner nearest the face.</summary>
    public static SweepResult FollowMe(
        IReadOnlyList<Vec3> outer, IReadOnlyList<IReadOnlyList<Vec3>> holes, IReadOnlyList<Vec3> path)
    {
        if (outer.Count < 3) return new(null, "The profile needs three points at least.");
        var pts = new List<Vec3>();
        foreach (var p in path)
            if (pts.Count == 0 || (p - pts[^1]).Length > 1e-9) pts.Add(p);
        // A path counts as closed only with four points at least, which with the repeated end
        // leaves a triangle or more; the closing point is then dropped.
        var closed = pts.Count >= 4 && (pts[^1] - pts[0]).Length < 1e-6;
        if (closed) pts.RemoveAt(pts.Count - 1);
        if (pts.Count < 2 || (closed && pts.Count < 3))
            return new(null, "The path needs two points at least.");
        if (closed)
        {
            var mid = outer.Aggregate(Vec3.Zero, (acc, q) => acc + q) * (1.0 / outer.Count);
            var noz = VecMath.NewellNormal(outer).Normalized();
            // The ring is rotated to start at the corner nearest the profile's centroid, so the
            // face sits where the path begins.
            var first = Enumerable.Range(0, pts.Count).OrderBy(k => (pts[k] - mid).Length).First();
            pts = [.. pts.Skip(first), .. pts.Take(first)];
            // The ring leaves the face along whichever of its two edges there crosses it more.
            var mostA = Math.Abs(Vec3.Dot((pts[1] - pts[0]).Normalized(), noz));
            if (Math.Abs(Vec3.Dot((pts[^1] - pts[0]).Normalized(), noz)) > mostA + 1e-9)
                pts = [pts[0], .. pts.Skip(1).Reverse()];
        }
        var n = pts.Count;
        var segs = closed ? n : n - 1;
        var dirs = Enumerable.Range(0, segs).Select(k => (pts[(k + 1) % n] - pts[k]).Normalized()).ToList();
        Vec3 Bisector(int k) =>
            closed ? (dirs[(k - 1 + segs) % segs] + dirs[k % segs]).Normalized()
            : k == 0 ? dirs[0]
            : k == n - 1 ? dirs[^1]
            : (dirs[k - 1] + dirs[k]).Normalized();
        List<Vec3> Wound(IReadOnlyList<Vec3> r, bool hole) =>
            (Vec3.Dot(VecMath.NewellNormal(r), dirs[0]) >= 0) == hole ? r.Reverse().ToList() : r.ToList();
        var rings = new List<List<Vec3>> { Wound(outer, false) };
        rings.AddRange(holes.Select(h => Wound(h, true)));
        // A face normal almost across the path direction, |cos| below 0.001 or about 89.94°, would
        // project into a sliver.
        if (Math.Abs(Vec3.Dot(VecMath.NewellNormal(rings[0]).Normalized(), dirs[0])) < 0.001)
            return new(null, "The path runs along the face: start it across the face (an edge leaving it).");
        var stations = new List<List<IReadOnlyList<Vec3>>>();
        // A closed ring starts already projected onto the first corner's halving plane, so it
        // meets itself again there. An open path starts from the face as drawn.
        var current = closed ? rings.Select(r => Aimed(r, dirs[0], pts[0], Bisector(0))).ToList() : rings;
        stations.Add(current.Select(r => (IReadOnlyList<Vec3>)r).ToList());
        for (var k = 1; k < n; k++)
        {
            // Each station is carried from the one before along the side just walked, so it stays
            // parallel to that side between the corners.
            current = current.Select(r => Aimed(r, dirs[k - 1], pts[k], Bisector(k))).ToList();
            stations.Add(current.Select(r => (IReadOnlyList<Vec3>)r).ToList());
        }
        var body = Loft(stations, closed, dirs[0], dirs[^1]);
        return new(body, body is null ? "The solid could not be built along the path." : null);
    }

    /// <summary>A profile swept along a path, optionally twisted, scaled or lifted on the way
    /// (<paramref name="shape"/>, whose Box names the profile's own extent and defaults to its
    /// footprint), placed (<paramref name="place"/>: centre, right, left, outside or inside)
    /// against the path at <paramref name="offset"/>, standing on <paramref name="up"/>.</summary>
    public static SweepResult SweepPlaced(
        IReadOnlyList<Vec2> outer, IReadOnlyList<IReadOnlyList<Vec2>> holes,
        IReadOnlyList<Vec3> path, Vec3 up,
        string place = "centre", double offset = 0, SweepShape? shape = null)
    {
        if (outer.Count < 3) return new(null, "The profile needs three points at least.");
        shape ??= SweepShape.Plain;
        var pts = new List<Vec3>();
        foreach (var p in path)
            if (pts.Count == 0 || (p - pts[^1]).Length > 1e-9) pts.Add(p);
        var closed = pts.Count >= 4 && (pts[^1] - pts[0]).Length < 1e-6;
        if (closed && Math.Abs(shape.Rise) > 1e-9)
        {
            // A winding ramp: the loop walked again, Turns times over the rise.
            var one = pts[..^1];
            // Turns below one is taken as one, so a winding ramp always walks the loop once at
            // least.
            var times = Math.Max(1.0, shape.Turns);
            var whole = (int)Math.Floor(times);
            pts = [];
            for (var k = 0; k < whole; k++) pts.AddRange(one);
            var rest = (int)Math.Round((times - whole) * one.Count);
            pts.AddRange(one.Take(rest));
            // A closing point ends a whole number of turns on the loop's start, or otherwise on
            // the point where the part turn stops. With 8 loop points and Turns = 1.5 it walks 8 +
            // 4 points and ends on point 4, and the path is open from here on.
            pts.Add(rest < one.Count ? one[rest % one.Count] : one[0]);
            closed = false;
        }
        // A closed ring meets itself, so its section must match at the seam: the twist must be
        // whole turns of 360° and the end scale 1.
        if (closed
            && (Math.Abs(shape.Twist % 360) > 1e-9 || Math.Abs(shape.ScaleEnd - 1) > 1e-9))
            return new(null, "A ring meets itself again: its section may twist by whole turns only," +
                " and keeps its size.");
        if (closed) pts.RemoveAt(pts.Count - 1);
        if (pts.Count < 2 || (closed && pts.Count < 3))
            return new(null, "The path needs two points at least.");
        // Twisting and scaling need enough stations to read smoothly: an open path is split finer.
        var wanted = (int)Math.Ceiling(Math.Max(Math.Abs(shape.Twist) / 5, Math.Abs(shape.ScaleEnd - 1) / 0.05));
        if (wanted > pts.Count - 1 && !closed)
        {
            double total = 0;
            for (var i = 0; i + 1 < pts.Count; i++) total += (pts[i + 1] - pts[i]).Length;
            var step = total / Math.Min(wanted, 720);
            var fine = new List<Vec3> { pts[0] };
            for (var i = 0; i + 1 < pts.Count; i++)
            {
                var len = (pts[i + 1] - pts[i]).Length;
                // Each side is cut into pieces no longer than step, at least one; the 1e-9 stops
                // an exact multiple from gaining an extra piece through rounding.
                var pieces = Math.Max(1, (int)Math.Ceiling(len / step - 1e-9));
                for (var k = 1; k <= pieces; k++)
                    fine.Add(pts[i] + (pts[i + 1] - pts[i]) * ((double)k / pieces));
            }
            pts = fine;
        }
        var n = pts.Count;
        var segs = closed ? n : n - 1;
        var dirs = Enumerable.Range(0, segs).Select(k => (pts[(k + 1) % n] - pts[k]).Normalized()).ToList();
        var u0 = up.Normalized();
        // Which way the path winds about the up axis: counter-clockwise when positive.
        double winding = 0;
        // Positive when the path winds counter-clockwise about up, the sum being twice the signed
        // area of the path's shadow on the plane across up. The wrap to point 0 closes an open
        // path with a chord, so an open path gets a winding too, though only the closed case uses
        // it for outside and inside.
        for (var i = 0; i < n; i++) winding += Vec3.Dot(Vec3.Cross(pts[i], pts[(i + 1) % n]), u0);
        var ccw = winding > 0;
        var side = place switch
        {
            "right" => 1,
            "left" => -1,
            "outside" => !ccw && closed ? -1 : 1,
            "inside" => ccw || !closed ? -1 : 1,
            _ => 0,
        };
        var (minX, maxX, minY) = shape.Box ?? (outer.Min(p => p.X), outer.Max(p => p.X),
                                               outer.Min(p => p.Y));
        var cx = (minX + maxX) / 2;
        // Widest reach of any profile point from the path once placed, used to size the mitre
        // backs below. Reach is a local function declared further down, so it can be named here
        // before its own line.
        var widest = outer.Concat(holes.SelectMany(h => h)).Max(Reach);
        // Mitred corners: the section widened across each turn so the sides stay parallel.
        var mitres = new Vec3[n];
        var backs = new double[n]; // how far back the corner's near edge lies from its crossing
        for (var i = 0; i < n; i++)
        {
            var first = closed || i > 0;
            var second = closed || i < n - 1;
            if (!first) mitres[i] = Sin(dirs[0]);
            else if (!second) mitres[i] = Sin(dirs[(i - 1 + segs) % segs]);
            else
            {
                var ta = Sin(dirs[(i - 1 + segs) % segs]);
                var tb = Sin(dirs[i % segs]);
                var sum = ta + tb;
                var dir = sum.Normalized();
                var cos = Vec3.Dot(dir, ta);
                // The mitre is stretched by 1/cos so the section keeps its width on both legs; cos
                // is floored at 0.2, so a hairpin stretches by five at most. A 90° turn gives cos
                // ≈ 0.707 and a stretch of about 1.414.
                mitres[i] = dir * (1 / Math.Max(cos, 0.2));
                // The corner's widest edge runs this far back from the crossing;
                // adjacent corners must not reach each other.
                backs[i] = widest * Math.Sqrt(Math.Max(0, 1 / (Math.Max(cos, 0.2) * Math.Max(cos, 0.2)) - 1));
            }
        }
        for (var i = 0; i < segs; i++)
        {
            var len = (pts[(i + 1) % n] - pts[i]).Length;
            // Two corners sharing a side each eat into it by their back; when the two together
            // pass its length, their mitred faces would cross and the section would fold.
            if (backs[i] + backs[(i + 1) % n] > len + 1e-9)
                return new(null, $"Side {i + 1} of the path ({len:0.###} m) is too short" +
                    " for its mitred corners: the section would fold. Lengthen it or narrow the profile.");
        }
        // Distance along the path to each point, for spreading twist, scale and rise.
        var arc = new double[n];
        for (var i = 1; i < n; i++) arc[i] = arc[i - 1] + (pts[i] - pts[i - 1]).Length;
        // A closed ring spreads them over its closing side as well.
        var span = arc[^1] + (closed ? (pts[0] - pts[^1]).Length : 0);
        // With a side the profile's min X edge is laid on the path and its width runs to that
        // side; without one its middle is centred on the path. The offset moves it across either
        // way, and min Y always rests on the path.
        Vec2 Add(Vec2 p) => side != 0 ? new(side * (p.X - minX + offset), p.Y - minY) : new(p.X - cx + offset, p.Y - minY);
        double Reach(Vec2 p) => Math.Abs(Add(p).X);
        Vec3 Sin(Vec3 t) => Vec3.Cross(t, up).Normalized();
        var stations = new List<List<IReadOnlyList<Vec3>>>();
        for (var i = 0; i < n; i++)
        {
            var at = pts[i];
            var dir = !closed ? (i < n - 1 ? dirs[i] : dirs[^1])
                : ((dirs[(i - 1 + segs) % segs] + dirs[i % segs]).Normalized());
            // At a closed corner that turns straight back the two directions cancel, so the
            // direction falls back to the outgoing side.
            if (dir.Length < 1e-9) dir = dirs[i % segs];
            var slidePer = span < 1e-12 ? 0.0 : arc[i] / span;
            var turn = slidePer * shape.Twist * Math.PI / 180;
            var sin = Math.Sin(turn);
            var cos = Math.Cos(turn);
            var scale = 1 + (shape.ScaleEnd - 1) * slidePer;
            // Twist and scale pivot about the profile's middle height on the path axis, X = 0, so
            // the section turns about the path itself and not about a corner of the profile.
            var pivot = new Vec2(0, (Add(new(minX, minY)).Y + Add(new(maxX, outer.Max(p => p.Y))).Y) / 2);
            double lift = shape.Rise * slidePer;
            Vec2 Place(Vec2 q)
            {
                var u = (q - pivot) * scale;
                u = new Vec2(u.X * cos - u.Y * sin, u.X * sin + u.Y * cos) + pivot;
                return u;
            }
            Vec3 World(Vec2 p)
            {
                var u = Place(Add(p));
                // Mitre times X places the point across the path and up carries its height plus
                // the rise; the mitre already holds the corner's stretch.
                return at + mitres[i] * u.X + u0 * (u.Y + lift);
            }
            var region = new List<IReadOnlyList<Vec3>>
            {
                Orient([.. outer.Select(World)], dir, false),
            };
            region.AddRange(holes.Select(h => Orient([.. h.Select(World)], dir, true)));
            stations.Add(region);
        }
        var body = Loft(stations, closed, dirs[0], dirs[^1]);
        return new(body, body is null ? "The swept solid could not be built." : null);
    }

    /// <summary>As <see cref="SweepPlaced"/>, centred on the path with no twist, scale or rise.</summary>
    public static Solid? Sweep(
        IReadOnlyList<Vec2> outer, IReadOnlyList<IReadOnlyList<Vec2>> holes,
        IReadOnlyList<Vec3> path, Vec3 up) =>
        SweepPlaced(outer, holes, path, up).Solid;

    /// <summary>Every ring resampled to the same fractions of its length, all counter-clockwise
    /// and each starting where it crosses the horizontal through its middle on the right, so
    /// rings of any shape pair up point for point.</summary>
    /// <param name="fill">The number of evenly spaced fractions added to every ring's own corners.</param>
    public static List<List<Vec2>> Matched(IReadOnlyList<IReadOnlyList<Vec2>> rings, int fill = 48)
    {
        // Every ring is made counter-clockwise first, so the points of different rings run the
        // same way.
        var loops = rings.Select(r => Polygon2.SignedArea(r) < 0 ? r.Reverse().ToList() : r.ToList()).ToList();
        var starts = new List<double>();
        var cums = new List<double[]>();
        var offsets = new SortedSet<double>(Enumerable.Range(0, fill).Select(i => (double)i / fill));
        foreach (var ring in loops)
        {
            var cum = new double[ring.Count + 1];
            for (var i = 0; i < ring.Count; i++) cum[i + 1] = cum[i] + (ring[(i + 1) % ring.Count] - ring[i]).Length;
            var total = cum[^1];
            var centre = new Vec2((ring.Min(p => p.X) + ring.Max(p => p.X)) / 2, (ring.Min(p => p.Y) + ring.Max(p => p.Y)) / 2);
            double start = 0, best = double.NegativeInfinity;
            // Where this ring crosses the horizontal through its own middle, on the right.
            for (var i = 0; i < ring.Count; i++)
            {
                var (a, b) = (ring[i], ring[(i + 1) % ring.Count]);
                // Edges wholly above or below the middle line, and level edges, are skipped; a
                // level edge would divide by zero.
                if ((a.Y - centre.Y) * (b.Y - centre.Y) > 0 || Math.Abs(b.Y - a.Y) < 1e-12) continue;
                var t = (centre.Y - a.Y) / (b.Y - a.Y);
                var x = a.X + (b.X - a.X) * t;
                if (x > centre.X && x > best) { best = x; start = cum[i] + (b - a).Length * t; }
            }
            starts.Add(start);
            cums.Add(cum);
            // Each ring's own corners, measured from its start, join the shared fractions, so no
            // ring loses a corner in the resampling.
            for (var p = 0; p < ring.Count; p++) offsets.Add(((cum[p] - start) % total + total) % total / total);
        }
        var fractions = new List<double>();
        // Fractions within 1e-6 of each other merge, and one next to 1 is dropped, since 1 is the
        // start again.
        foreach (var f in offsets) if (fractions.Count == 0 || f - fractions[^1] > 1e-6) fractions.Add(f);
        if (fractions.Count > 1 && 1 - fractions[^1] < 1e-6) fractions.RemoveAt(fractions.Count - 1);
        var result = new List<List<Vec2>>();
        for (var r = 0; r < loops.Count; r++)
        {
            var ring = loops[r];
            var cum = cums[r];
            var s = starts[r];
            result.Add(fractions.Select(f =>
            {
                // With fill 4 and a start at length 2 of 10, fraction 0.25 lands at length 4.5.
                var d = ((s + f * cum[cum.Length - 1]) % cum[cum.Length - 1]);
                var i = Array.FindLastIndex(cum, c => c <= d + 1e-12);
                // The clamp keeps the last point's segment in range when d sits at the ring's very
                // end.
                i = Math.Clamp(i, 0, ring.Count - 1);
                var t = cum[i + 1] - cum[i] < 1e-12 ? 0 : (d - cum[i]) / (cum[i + 1] - cum[i]);
                return ring[i] + (ring[(i + 1) % ring.Count] - ring[i]) * t;
            }).ToList());
        }
        return result;
    }

    /// <summary>The fractions of length at which any of the rails has a corner, ends included.</summary>
    private static List<double> RailFractions(params IReadOnlyList<Vec3>[] rails)
    {
        // Both ends are always present, so even straight rails give a start and an end station.
        var all = new SortedSet<double> { 0, 1 };
        foreach (var rail in rails)
        {
            double total = 0;
            var marks = new List<double> { 0 };
            for (var i = 0; i + 1 < rail.Count; i++)
            {
                total += (rail[i + 1] - rail[i]).Length;
                marks.Add(total);
            }
            // A rail of zero length adds no marks of its own.
            if (total > 0)
                foreach (var m in marks) all.Add(m / total);
        }
        var result = new List<double>();
        foreach (var f in all) if (result.Count == 0 || f - result[^1] > 1e-6) result.Add(f);
        return result;
    }

    /// <summary>The point at fraction <paramref name="f"/> of a polyline's length.</summary>
    private static Vec3 At(IReadOnlyList<Vec3> r, double f)
    {
        double len = 0; for (var i = 0; i + 1 < r.Count; i++) len += (r[i + 1] - r[i]).Length;
        var at = f * len;
        for (var i = 0; i + 1 < r.Count; i++)
        {
            var s = (r[i + 1] - r[i]).Length;
            // A fraction past the end comes back as the last point. At is linear in length, so f =
            // 0.5 on a rail of sides 3 and 1 lands 2 along the first side.
            if (at <= s + 1e-12) return r[i] + (r[i + 1] - r[i]) * (s < 1e-12 ? 0 : Math.Min(1, at / s));
            at -= s;
        }
        return r[^1];
    }

    /// <summary>One profile morphing into another as it travels a path: both are matched point
    /// for point and blended by the distance travelled. Each is placed by its own footprint
    /// (<paramref name="startRef"/>, <paramref name="endRef"/> when given): centred across the
    /// path, its lowest point on it, standing on <paramref name="up"/>.</summary>
    public static SweepResult SweepMorph(IReadOnlyList<Vec2> start, IReadOnlyList<Vec2> end,
        IReadOnlyList<Vec3> path, Vec3 up, IReadOnlyList<Vec2>? startRef = null, IReadOnlyList<Vec2>? endRef = null)
    {
        static List<Vec2> Local(IReadOnlyList<Vec2> t, IReadOnlyList<Vec2> u)
        {
            // The footprint, the given reference or the profile itself, sets the centre and base,
            // so two profiles drawn apart can still line up.
            var cx = (u.Min(x => x.X) + u.Max(y => y.X)) / 2;
            var minY = u.Min(p => p.Y);
            return [.. t.Select(p => new Vec2(p.X - cx, p.Y - minY))];
        }
        if (start.Count < 3 || end.Count < 3) return new(null, "Both profiles need three points at least.");
        var pts = new List<Vec3>();
        foreach (var p in path) if (pts.Count == 0 || (p - pts[^1]).Length > 1e-9) pts.Add(p);
        if (pts.Count < 2) return new(null, "The path needs two points at least.");
        // The two profiles are matched point for point before blending, since the blend pairs them
        // by index.
        var rings = Matched([Local(start, startRef ?? start), Local(end, endRef ?? end)]);
        var u = up.Normalized();
        var n = pts.Count;
        var dirs = Enumerable.Range(0, n - 1).Select(i => (pts[i + 1] - pts[i]).Normalized()).ToList();
        Vec3 Sin(Vec3 t) => Vec3.Cross(t, up).Normalized();
        // Distance along the path to each point, for blending the two profiles.
        var arc = new double[n];
        for (var i = 1; i < n; i++) arc[i] = arc[i - 1] + (pts[i] - pts[i - 1]).Length;
        var stations = new List<List<Vec3>>();
        for (var i = 0; i < n; i++)
        {
            Vec3 side;
            if (i == 0) side = Sin(dirs[0]);
            else if (i == n - 1) side = Sin(dirs[^1]);
            else
            {
                var ta = Sin(dirs[i - 1]); var tb = Sin(dirs[i]);
                var sum = ta + tb;
                var dir = sum.Normalized();
                var cos = Vec3.Dot(dir, ta);
                // The same mitre stretch as in SweepPlaced, floored at cos 0.2.
                side = dir * (1 / Math.Max(cos, 0.2));
            }
            var t = arc[n - 1] < 1e-12 ? 0.0 : arc[i] / arc[n - 1];
            var at = pts[i];
            stations.Add([.. rings[0].Zip(rings[1], (a, b) => a + (b - a) * t)
                .Select(q => at + side * q.X + u * q.Y)]);
        }
        var body = Loft(OrientAll(stations, dirs[0]), false, dirs[0], dirs[^1]);
        return new(body, body is null ? "The swept solid could not be built." : null);
    }

    /// <summary>A profile carried between two rails: its width stretched to the level gap
    /// between them at every station, its height kept along <paramref name="up"/>, the stations
    /// falling at every corner of either rail. <paramref name="box"/> names the profile's own
    /// extent and defaults to its footprint.</summary>
    public static SweepResult SweepRails(IReadOnlyList<Vec2> outer, IReadOnlyList<IReadOnlyList<Vec2>> holes,
        IReadOnlyList<Vec3> rail1, IReadOnlyList<Vec3> rail2, Vec3 up,
        (double MinX, double MaxX, double MinY)? box = null)
    {
        if (outer.Count < 3) return new(null, "The profile needs three points at least.");
        if (rail1.Count < 2 || rail2.Count < 2) return new(null, "Each rail needs two points at least.");
        var u = up.Normalized();
        var (minX, maxX, minY) = box ?? (outer.Min(p => p.X), outer.Max(p => p.X),
                                              outer.Min(p => p.Y));
        var width = maxX - minX;
        if (width < 1e-9) return new(null, "The profile has no width to stretch.");
        var fractions = RailFractions(rail1, rail2);
        var stations = new List<List<IReadOnlyList<Vec3>>>();
        Vec3 first = default, prev = default;
        for (var k = 0; k < fractions.Count; k++)
        {
            var p = At(rail1, fractions[k]);
            var p1 = At(rail2, fractions[k]);
            var across = p1 - p;
            // The gap is measured level, so rails at different heights do not stretch the profile
            // along up.
            across -= u * Vec3.Dot(across, u); // only the level gap between the rails counts
            var width2 = across.Length;
            if (width2 < 1e-6) return new(null, "The rails meet: the profile would have no width there.");
            var ex = across * (1.0 / width2);
            // The station faces across the gap and upward, so it follows the rails' plan and not
            // their slope.
            var dir = Vec3.Cross(u, ex).Normalized();
            if (k == 0) first = dir;
            prev = dir;
            // X runs from min X to max X over the gap; Y is kept at full scale above the first
            // rail.
            Vec3 Map(Vec2 v) => p + ex * ((v.X - minX) / width * width2) + u * (v.Y - minY);
            var region = new List<IReadOnlyList<Vec3>>
            {
                Orient([.. outer.Select(Map)], dir, false),
            };
            region.AddRange(holes.Select(h => Orient([.. h.Select(Map)], dir, true)));
            stations.Add(region);
        }
        var body = Loft(stations, false, first, prev);
        return new(body, body is null ? "The solid between the rails could not be built." : null);
    }

    /// <summary>A loft through profiles, each placed in the world by its own mapping and matched
    /// point for point. With a rail the band is bent to follow it; with <paramref name="smooth"/>
    /// and three profiles or more it is a skinned B-spline surface (from <paramref name="exact"/>
    /// when given), falling back to Catmull-Rom blending between the profiles.</summary>
    public static SweepResult LoftThrough(IReadOnlyList<IReadOnlyList<Vec2>> profiles2D,
        IReadOnlyList<Func<Vec2, Vec3>> world, IReadOnlyList<Vec3>? rail = null,
        bool smooth = false, IReadOnlyList<IReadOnlyList<ExactSeg>>? exact = null)
    {
        if (profiles2D.Count < 2) return new(null, "A loft needs two profiles at least.");
        var rings = Matched(profiles2D).Select((r, i) => r.Select(world[i]).ToList()).ToList();
        static Vec3 Mid(List<Vec3> x) => new(x.Average(y => y.X), x.Average(y => y.Y), x.Average(y => y.Z));
        var slices = rings.Select(Mid).ToList();
        // Two profiles at one centre would give a zero direction and a flat band.
        for (var i = 0; i + 1 < slices.Count; i++)
            if ((slices[i + 1] - slices[i]).Length < 1e-6)
                return new(null, "Two profiles of the loft lie in the same place: draw them on different views or levels.");
        // A rail with fewer than two points is taken as no rail.
        if (rail is { Count: < 2 }) rail = null;
        if (rail is null && smooth && rings.Count > 2)
        {
            // One surface through all the profiles, built from their exact curves.
            var profiles = exact ?? profiles2D.Select(ExactProfiles.FromPolygon).ToList<IReadOnlyList<ExactSeg>>();
            var surface = SmoothLoftSurface(profiles, world);
            if (surface is not null)
            {
                var skinned = SkinnedBody(surface);
                return new(skinned, skinned is null ? "The loft could not be built." : null);
            }
        }
        if (rail is not null || (smooth && rings.Count > 2))
        {
            var n = rings.Count;
            var stations = new List<List<Vec3>>();
            for (var k = 0; k < n - 1; k++)
                for (var s = 0; s <= 12; s++)
                {
                    // Each stretch keeps its end sample only on the last one, so neighbouring
                    // stretches do not repeat a station.
                    if (s == 12 && k < n - 2) continue;
                    var f = s / 12.0;
                    // Each point eased along the curve through its partners in the neighbouring
                    // profiles (Catmull-Rom), or straight between them; a rail then bends the band
                    // by its departure from the straight line between its ends.
                    var w = new List<Vec3>(rings[k].Count);
                    for (var q = 0; q < rings[k].Count; q++)
                    {
                        // Missing neighbours at the ends repeat the end profiles, so the curve
                        // starts and ends on them.
                        Vec3 Corner(int j) => rings[Math.Clamp(j, 0, n - 1)][q];
                        w.Add(smooth
                            ? CatmullRom(Corner(k - 1), Corner(k), Corner(k + 1), Corner(k + 2), f)
                            : Corner(k) + (Corner(k + 1) - Corner(k)) * f);
                    }
                    if (rail is not null)
                    {
                        var frac = (k + f) / (n - 1);
                        // The rail's bend is how far it departs from its own chord; straight rails
                        // add nothing, and only the shift from the chord moves the band.
                        var err = At(rail, frac) - (
                            rail[0] + (rail[^1] - rail[0]) * frac);
                        for (var q = 0; q < w.Count; q++) w[q] += err;
                    }
                    stations.Add(w);
                }
            var means = stations.Select(Mid).ToList();
            // The first and last directions come from station centres, so the caps face along the
            // band.
            var d = (means[1] - means[0]).Normalized();
            var ee = (means[^1] - means[^2]).Normalized();
            var body = Loft(OrientAll(stations, d), false, d, ee);
            return new(body, body is null ? "The loft could not be built." : null);
        }
        var lofted = Loft(OrientAll(rings, (slices[1] - slices[0]).Normalized()), false,
            (slices[1] - slices[0]).Normalized(), (slices[^1] - slices[^2]).Normalized());
        return new(lofted, lofted is null ? "The loft could not be built." : null);
    }

    /// <summary>The skinned B-spline surface through the exact profiles, each placed by its own
    /// mapping. Null when the curves cannot be made compatible or skinned.</summary>
    public static BSplineSurface? SmoothLoftSurface(
        IReadOnlyList<IReadOnlyList<ExactSeg>> profiles,
        IReadOnlyList<Func<Vec2, Vec3>> world)
    {
        try
        {
            return BSplineSurface.Skin(BSplineCurve.Compatible([
                .. profiles.Select((p, i) => ExactProfiles.Placed(ExactProfiles.Normalized(p), world[i]))
                    .Select(p => BSplineCurve.Join([.. p.Select(s => s.Curve())])),
            ]), 3, null);
        }
        catch (Exception x) when (x is ArgumentException or InvalidOperationException) { return null; }
    }

    /// <summary>Faces for the skinned loft: the surface sampled at its knot grid, one station
    /// per knot along the loft.</summary>
    private static Solid? SkinnedBody(BSplineSurface s)
    {
        var (knotsU, knotsV) = s.Grid();
        // The last knot around is dropped, since it closes the loop on the first.
        var around = knotsU.Take(knotsU.Count - 1).ToList();
        var stations = knotsV.Select(v => around.Select(u => s.At(u, v)).ToList()).ToList();
        var means = stations.Select(r => new Vec3(r.Average(p => p.X), r.Average(p => p.Y),
                                                           r.Average(p => p.Z))).ToList();
        var d = (means[1] - means[0]).Normalized();
        var ee = (means[^1] - means[^2]).Normalized();
        return Loft(OrientAll(stations, d), false, d, ee);
    }

    private static Vec3 CatmullRom(Vec3 a, Vec3 b, Vec3 c, Vec3 d, double t)
    { var t2 = t * t; var t3 = t2 * t; return ((b * 2) + (c - a) * t + (a * 2 - b * 5 + c * 4 - d) * t2 + (b * 3 - a - c * 3 + d) * t3) * 0.5; }

    /// <summary>A profile turned about an axis through <paramref name="angleDeg"/> degrees; a
    /// full turn closes on itself. <paramref name="steps"/> below 3 takes the chord count for
    /// the profile's largest radius. Null for no turn, too few points or a profile on the axis.</summary>
    public static Solid? Revolve(IReadOnlyList<Vec3> outer, IReadOnlyList<IReadOnlyList<Vec3>> holes,
        Vec3 axisAt, Vec3 axisDir, double angleDeg, int steps = 0)
    {
        var d = axisDir.Normalized();
        // Only a turn of 360° either way closes, so a full revolve repeats no station and adds no
        // caps.
        var full = Math.Abs(Math.Abs(angleDeg) - 360) < 1e-6;
        var theta = Math.Clamp(angleDeg, -360, 360) * Math.PI / 180;
        if (Math.Abs(theta) < 1e-6 || outer.Count < 3) return null;
        double R(Vec3 p) { var v = p - axisAt; return (v - d * Vec3.Dot(d, v)).Length; }
        var radius = outer.Max(R);
        // A revolve of 90° at a set radius takes as many chords as Chords.Count gives, three at
        // least, with π/12 passed as its limit.
        if (steps < 3) steps = Chords.Count(radius, theta, 3, Math.PI / 12);
        // The way the profile's centre moves as it turns.
        var c = new Vec3(outer.Average(p => p.X), outer.Average(p => p.Y), outer.Average(p => p.Z));
        // The centroid's direction of travel orients the profile; a centroid on the axis leaves no
        // turn, and the solid is refused.
        var turn = Vec3.Cross(d, c - axisAt) * Math.Sign(theta);
        if (turn.Length < 1e-12) return null;
        var outerR = Orient(outer, turn, false);
        Vec3 Swing(Vec3 p, double t)
        {
            var v = p - axisAt; var co = Math.Cos(t); var s = Math.Sin(t);
            // Rodrigues' rotation about the axis through axisAt by angle t.
            return axisAt + v * co + Vec3.Cross(d, v) * s + d * (Vec3.Dot(d, v) * (1 - co));
        }
        var holesR = holes.Select(h => Orient(h, turn, true)).ToList();
        var stations = new List<List<IReadOnlyList<Vec3>>>();
        for (var i = 0; i < (full ? steps : steps + 1); i++)
        {
            var t = theta * i / steps;
            var region = new List<IReadOnlyList<Vec3>> { outerR.Select(p => Swing(p, t)).ToList() };
            region.AddRange(holesR.Select(h => h.Select(p => Swing(p, t)).ToList()));
            stations.Add(region);
        }
        var along = Vec3.Cross(d, Swing(c, theta) - axisAt) * Math.Sign(theta);
        return Loft(stations, full, turn.Normalized(), along.Normalized());
    }

    /// <summary>A ring, made counter-clockwise, moved inward by <paramref name="by"/> (outward
    /// when negative). Null when the moved ring would fold: an edge turned back, no area left,
    /// or edges crossing.</summary>
    public static IReadOnlyList<Vec2>? Inset(IReadOnlyList<Vec2> ring, double by)
    {
        var p = Polygon2.EnsureCcw(ring);
        if (Math.Abs(by) < 1e-12) return p;
        // Offset by −by moves the counter-clockwise ring inward when by is positive.
        var shrunk = Polygon2.Offset(p, [-by]);
        var n = shrunk.Length;
        for (var i = 0; i < n; i++)
        {
            var a = p[i]; var b = p[(i + 1) % n];
            Vec2 c = shrunk[i]; var e = shrunk[(i + 1) % n];
            // A moved edge pointing against its original means the inset ran past a vertex.
            if (Vec2.Dot(b - a, e - c) <= 1e-12) return null; // an edge turned back
        }
        if (Polygon2.SignedArea(shrunk) <= 1e-12) return null;
        for (var i = 0; i < n; i++)
            for (var j = i + 2; j < n; j++)
                if ((i != 0 || j != n - 1) && Polyline2.Crosses(shrunk[i], shrunk[(i + 1) % n],
                                                      shrunk[j], shrunk[(j + 1) % n]))
                    return null;
        return shrunk;
    }

    /// <summary>An extrusion along <paramref name="d"/> whose outline draws in by
    /// <paramref name="taperDeg"/> degrees (out, for a negative angle) while its holes widen
    /// the same way; refused from 89 degrees on, or when an end would fold.</summary>
    public static SweepResult ExtrudeTapered(
        IReadOnlyList<Vec2> outer, IReadOnlyList<IReadOnlyList<Vec2>> holes,
        Func<Vec2, Vec3> world, Vec3 d, double taperDeg)
    {
        if (Math.Abs(taperDeg) >= 89) return new(null, "A taper is less than 89°.");
        // An end drawing in by tan(taper) per unit depth: 45° over depth 2 moves it in by 2.
        var over = d.Length * Math.Tan(taperDeg * Math.PI / 180);
        var loop = Polygon2.EnsureCcw(outer);
        var tip = Inset(loop, over);
        if (tip is null)
            return new(null, "The taper is too steep for this outline over this depth: its end would fold.");
        var innerL = holes.Select(Polygon2.EnsureCcw).ToList();
        var tipH = new List<IReadOnlyList<Vec2>>();
        foreach (var h in innerL)
        {
            // A hole grows by the same amount its outline shrinks, keeping the wall at one draft.
            var x = Inset(h, -over);
            if (x is null)
                return new(null, "The taper is too steep for a hole over this depth.");
            tipH.Add(x);
        }
        var dir = d.Normalized();
        List<IReadOnlyList<Vec3>> Station(IReadOnlyList<Vec2> o, IReadOnlyList<IReadOnlyList<Vec2>> hs, Vec3 shift)
        {
            var region = new List<IReadOnlyList<Vec3>> { Orient([.. o.Select(p => world(p) + shift)], dir, false) };
            region.AddRange(hs.Select(h => Orient([.. h.Select(p => world(p) + shift)], dir, true)));
            return region;
        }
        var stations = new List<List<IReadOnlyList<Vec3>>>
        {
            Station(loop, innerL, Vec3.Zero),
            Station(tip, tipH, d),
        };
        var b = Loft(stations, false, dir, dir);
        return new(b, b is null ? "The tapered solid could not be built." : null);
    }

    /// <summary>The profile extruded along <paramref name="dir"/> until it meets the plane
    /// through <paramref name="at"/> with <paramref name="normal"/>; every point must reach the
    /// plane ahead of it.</summary>
    public static SweepResult ExtrudeToPlane(IReadOnlyList<Vec3> outer,
        IReadOnlyList<IReadOnlyList<Vec3>> holes, Vec3 dir, Vec3 at, Vec3 normal)
    {
        var u = dir.Normalized();
        var n = normal.Normalized();
        var den = Vec3.Dot(u, n);
        if (Math.Abs(den) < 1e-6)
            return new(null, "The face runs along the extrusion: it is never reached.");
        // A point on the plane or behind it has nowhere to go.
        const double settle = 1e-6;
        Vec3? Cut(Vec3 p)
        {
            var k = Vec3.Dot(at - p, n) / den;
            // settle keeps a point lying on the plane from giving a solid of no height.
            return k > settle ? p + u * k : null;
        }
        var high = outer.Select(Cut).ToList();
        var inner = holes.Select(h => h.Select(Cut).ToList()).ToList();
        if (high.Any(p => !p.HasValue) || inner.Any(h => h.Any(p => !p.HasValue)))
            return new(null, "The face is not ahead of the whole sketch: the extrusion would run back.");
        // The far rings are turned exactly where their near rings had to be.
        IReadOnlyList<Vec3> Like(IReadOnlyList<Vec3> ring, bool flip) =>
            !flip ? ring : ring.Reverse().ToList();
        var rings = new List<IReadOnlyList<Vec3>> { Orient(outer, u, false) };
        rings.AddRange(holes.Select(h => Orient(h, u, true)));
        // Orient gives back the same ring when it leaves it as it is, so a new reference means a
        // reversal; the far ring is reversed to match.
        var flip = !ReferenceEquals(rings[0], outer);
        var top = new List<IReadOnlyList<Vec3>> { Like([.. high.Select(p => p!.Value)], flip) };
        for (var i = 0; i < inner.Count; i++)
        {
            var innerFlipped = !ReferenceEquals(rings[i + 1], holes[i]);
            top.Add(Like([.. inner[i].Select(p => p!.Value)], innerFlipped));
        }
        var stations = new List<List<IReadOnlyList<Vec3>>> { rings, top };
        var b = Loft(stations, false, u, n * Math.Sign(den));
        return new(b, b is null ? "The solid up to the face could not be built." : null);
    }

    /// <summary>The default side counts of a ready shape's round parts: around its height axis,
    /// and around a torus's tube.</summary>
    public static (int Main, int Aside) SidesOf(string shape, double radius, double radius2) => shape switch
    {
        "torus" => (Chords.Circle(radius + radius2), Chords.Circle(radius2)),
        "cone" => (Chords.Circle(Math.Max(radius, radius2)), 0),
        _ => (Chords.Circle(radius), 0),
    };

    /// <summary>A ready solid standing on <paramref name="at"/>, turned by
    /// <paramref name="rotDeg"/> degrees about its height axis.</summary>
    public static SweepResult Primitive(string shape, Vec3 at, double rotDeg,
        double width, double length, double height, double radius, double radius2,
        (int Main, int Aside)? sides = null)
    {
        var (n, around) = sides ?? SidesOf(shape, radius, radius2);
        // From 3 to 720 sides, whatever the request.
        var count = Math.Clamp(n, 3, 720);
        var rad = rotDeg * Math.PI / 180;
        var (sin, cos) = (Math.Sin(rad), Math.Cos(rad));
        Vec3 P(double x, double y, double z) =>
            new(at.X + x * cos - y * sin, at.Y + x * sin + y * cos, at.Z + z);
        List<Vec3> Circle(double r, double z) =>
            [.. Enumerable.Range(0, count).Select(i => P(r * Math.Cos(2 * Math.PI * i / count),
                r * Math.Sin(2 * Math.PI * i / count), z))];
        Vec3 Along(int i)
        {
            var a = 2 * Math.PI * i / around;
            // The tube's section sits in the XZ plane, its lowest point on the base.
            return P(radius + radius2 * Math.Cos(a), 0, radius2 + radius2 * Math.Sin(a));
        }
        switch (shape)
        {
            case "box":
            {
                if (width <= 0 || length <= 0 || height <= 0)
                    return new(null, "A box needs a width, a length and a height.");
                return Ready(Prism.Extrude([P(-width / 2, -length / 2, 0), P(width / 2, -length / 2, 0),
                    P(width / 2, length / 2, 0), P(-width / 2, length / 2, 0)], null, new(0, 0, height), "studio"), "box");
            }
            case "cylinder":
            {
                if (radius <= 0 || height <= 0)
                    return new(null, "A cylinder needs a radius and a height.");
                return Ready(Prism.Extrude(Circle(radius, 0), null, new(0, 0, height), "studio"), "cylinder");
            }
            case "cone":
            {
                if (radius <= 0 || height <= 0 || radius2 < 0)
                    return new(null, "A cone needs a radius, a height and a top radius of 0 or more.");
                if (radius2 > 1e-9)
                {
                    var rings = new List<List<IReadOnlyList<Vec3>>>
                    {
                        new() { Orient(Circle(radius, 0), Vec3.UnitZ, false) },
                        new() { Orient(Circle(radius2, height), Vec3.UnitZ, false) },
                    };
                    // A top radius above zero makes a cut-off cone, a loft between two circles of
                    // the same count.
                    return Ready(Loft(rings, false, Vec3.UnitZ, Vec3.UnitZ), "cone");
                }
                var m_ = new Mesh(); var bottom = m_.Add(Orient(Circle(radius, 0), Vec3.UnitZ, false));
                var apex = m_.Add([P(0, 0, height)])[0];
                for (var i = 0; i < bottom.Length; i++)
                    m_.T.Add((bottom[i], bottom[(i + 1) % bottom.Length], apex));
                m_.Cap(bottom, [], -Vec3.UnitZ, false);
                return Ready(m_.Build(), "cone");
            }
            case "pyramid":
            {
                if (width <= 0 || length <= 0 || height <= 0)
                    return new(null, "A pyramid needs a width, a length and a height.");
                var box = new Mesh();
                var v = box.Add([P(-width / 2, -length / 2, 0), P(width / 2, -length / 2, 0),
                    P(width / 2, length / 2, 0), P(-width / 2, length / 2, 0)]);
                var tip = box.Add([P(0, 0, height)])[0];
                for (var i = 0; i < v.Length; i++) box.T.Add((v[i], v[(i + 1) % v.Length], tip));
                box.Cap(v, [], -Vec3.UnitZ, false);
                return Ready(box.Build(), "pyramid");
            }
            case "sphere":
            {
                if (radius <= 0) return new(null, "A sphere needs a radius.");
                var mesh = new Mesh();
                // Half as many latitude bands as sides, four at least; the poles are single
                // points.
                var rings = Math.Max(4, count / 2);
                var pole = mesh.Add([P(0, 0, 0)])[0];
                var top = mesh.Add([P(0, 0, 2 * radius)])[0];
                var grid = new List<int[]>();
                for (var k = 1; k < rings; k++)
                {
                    var angle = Math.PI * k / rings - Math.PI / 2;
                    grid.Add(mesh.Add(Circle(radius * Math.Cos(angle), radius + radius * Math.Sin(angle))));
                }
                for (var j = 0; j < count; j++)
                {
                    var j2 = (j + 1) % count;
                    mesh.T.Add((pole, grid[0][j2], grid[0][j]));
                    mesh.T.Add((top, grid[^1][j], grid[^1][j2]));
                    for (var k = 0; k + 1 < grid.Count; k++)
                        mesh.Quad(grid[k][j], grid[k][j2], grid[k + 1][j2], grid[k + 1][j]);
                }
                return Ready(mesh.Build(), "sphere");
            }
            case "torus":
            {
                if (radius <= 0 || radius2 <= 0 || radius2 >= radius)
                    return new(null, "A torus needs a radius to its tube's middle and a smaller tube radius.");
                var tori = Enumerable.Range(0, around).Select(Along).ToList();
                return Ready(Revolve(tori, [], at, Vec3.UnitZ, 360, count), "torus");
            }
            case "wedge":
            {
                if (width <= 0 || length <= 0 || height <= 0)
                    return new(null, "A wedge needs a width, a length and a height.");
                var outline = new List<Vec3> { P(-width / 2, -length / 2, 0), P(-width / 2, length / 2, 0), P(-width / 2, length / 2, height) };
                // A triangle at −width/2 carried across the whole width.
                return Ready(Prism.Extrude(outline, null, P(width / 2, 0, 0) - P(-width / 2, 0, 0), "studio"), "wedge");
            }
            default:
                return new(null, $"„{shape}” is not a primitive ({string.Join(", ", Primitives)}).");
        }
    }

    /// <summary>Each point of a ring moved along <paramref name="dir"/> onto the plane through
    /// <paramref name="at"/> with <paramref name="normal"/>.</summary>
    internal static List<Vec3> Aimed(IReadOnlyList<Vec3> ring, Vec3 dir, Vec3 at, Vec3 normal)
    {
        var den = Vec3.Dot(dir, normal);
        // A direction lying in the plane leaves den as 1, so the point moves by its distance to
        // the plane rather than dividing by zero.
        return [.. ring.Select(q => q + dir *
            (Vec3.Dot(at - q, normal) / (Math.Abs(den) < 1e-9 ? 1.0 : den)))];
    }

    /// <summary>A built solid, or the reason it failed.</summary>
    internal static SweepResult Ready(Solid? x, string what) =>
        new(x, x is null ? $"The {what} could not be built." : null);

    /// <summary>An indexed triangle mesh, turned outward by its signed volume when built.</summary>
    private sealed class Mesh
    {
        public readonly List<Vec3> V = new();
        public readonly List<(int, int, int)> T = new();

        public int[] Add(IEnumerable<Vec3> pts)
        {
            var ids = new List<int>();
            foreach (var p in pts) { ids.Add(V.Count); V.Add(p); }
            return ids.ToArray();
        }

        public void Quad(int a, int b, int c, int d) { T.Add((a, b, c)); T.Add((a, c, d)); }

        public void Cap(int[] outer, int[][] holes, Vec3 normal, bool flip)
        {
            // The face is triangulated on its own points, then mapped back to the mesh's indices.
            var all = outer.Concat(holes.SelectMany(h => h)).ToList();
            var pts = all.Select(i => V[i]).ToList();
            var map = new Dictionary<int, int>();
            // Triangulator sees indices into the face's own points; map gives them back in the
            // mesh.
            for (var i = 0; i < all.Count; i++) map[i] = all[i];
            var o = Enumerable.Range(0, outer.Length).ToArray();
            var off = outer.Length;
            var hl = holes.Select(h =>
            {
                var x = Enumerable.Range(off, h.Length).ToArray();
                off += h.Length;
                return x;
            }).ToArray();
            foreach (var (a, b, c) in Triangulator.Face(pts, o, hl, normal, 1e-14))
                T.Add(flip ? (map[a], map[c], map[b]) : (map[a], map[b], map[c]));
        }

        public Solid? Build()
        {
            var vol = 0.0;
            // The signed volume of the fan from the origin; a negative one means the triangles
            // face inward, so every one is flipped.
            foreach (var (a, b, c) in T) vol += Vec3.Dot(V[a], Vec3.Cross(V[b], V[c])) / 6;
            var tris = vol < 0 ? T.Select(t => (t.Item1, t.Item3, t.Item2)).ToList() : T;
            return SolidFromMesh.Build(V, tris, "studio", 1e-6, 1e-7);
        }
    }

    /// <summary>How a section changes along a sweep: total twist in degrees, end scale, rise,
    /// turns of a winding ramp, and the profile's own extent (min X, max X, min Y).</summary>
    public sealed record SweepShape(double Twist = 0, double ScaleEnd = 1, double Rise = 0, double Turns = 1,
        (double MinX, double MaxX, double MinY)? Box = null)
    {
        public static readonly SweepShape Plain = new(0, 1, 0, 1, null);
    }

    /// <summary>A built solid, or null with the reason.</summary>
    public sealed record SweepResult(Solid? Solid, string? Problem);
}
