using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Steel;

/// <summary>
/// An open-web steel joist from an imported file: a top and a bottom chord, each a pair of angles
/// back to back, with its webs read from the body's lines and a seat at each end.
///
/// The chord types differ in their own readable way and the geometry is inspected rather than
/// categorised, the same stance taken with a wall's layers and with glazing: a chord whose angles
/// are not two equal legs each way, or whose ends do not make a straight square strip, is not a
/// chord, and then neither is the joist.
/// </summary>
public sealed class JoistRecognizer : IBodyRecognizer
{
    private const double Tol = 0.0005;

    public bool Takes(string ifcClass) =>
        ifcClass == "IfcBeam" || ifcClass == "IfcMember";

    /// <summary>
    /// Keyed on names that belong to no other component in a model other than another joist:
    /// "Joist", "Open Web", "K-Series" and an American designation such as "16K6" or "20LH7" that
    /// the object was typed with. The organisation that produced the ways of writing one is not
    /// narrowed to, so a model that spells it differently is simply passed over.
    /// </summary>
    private static readonly Regex Series = new(
        @"^\s*\d{1,3}\s*(K|KCS|LH|DLH|SLH)\s*\d{1,3}\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly string[] Words = ["joist", "open web", "open-web", "k-series", "bar joist"];

    public bool Takes(ForeignBody body)
    {
        IEnumerable<string?> names()
        {
            yield return body.Name;
            yield return body.TypeName;
            yield return body.ObjectType;
            // A Speckle object carries its family and its type among its properties.
            if (body.Properties["Speckle"] is JsonObject sp)
                foreach (var key in new[] { "family", "type" })
                    if (sp[key] is JsonValue v && v.TryGetValue<string>(out var word))
                        yield return word;
        }

        return names().OfType<string>()
            .Any(n => Series.IsMatch(n) || Words.Any(w => n.Contains(w, StringComparison.OrdinalIgnoreCase)));
    }

    public string? Recognize(IEdit edit, ForeignBody body, RecognitionContext ctx)
    {
        string? Reject(string why)
        {
            ctx.Skip("a joist " + why);
            return null;
        }

        var storey = edit.Model.Get(body.StoreyId);
        if (storey is null)
            return Reject("without a storey");

        // The body, read as triangles whose three positions each name a corner; positions that
        // round alike are one corner.
        var index = new Dictionary<(long, long, long), int>();
        var pts = new List<Vec3>();
        var tris = new List<(int, int, int)>();

        foreach (var solid in body.Solids)
        {
            int[] map = solid.Vertices.Select(v =>
            {
                // Corners are merged on a grid of 1e-5 model units, so 1.234567 and 1.2345704 both
                // key to 123457. Shared vertices across solids become one index, and so solids
                // touching at a corner fall into the same piece.
                var key = ((long)Math.Round(v.X * 100000), (long)Math.Round(v.Y * 100000), (long)Math.Round(v.Z * 100000));
                if (!index.TryGetValue(key, out int i))
                {
                    index[key] = i = pts.Count;
                    pts.Add(v);
                }
                return i;
            }).ToArray();
            tris.AddRange(Measure.Triangles(solid).Select(t => (map[t.Item1], map[t.Item2], map[t.Item3])));
        }

        if (pts.Count < 8)
            return Reject("with no body");

        // A piece is a set of corners joined to one another by triangles.
        var parent = Enumerable.Range(0, pts.Count).ToArray();

        int Find(int a)
        {
            while (parent[a] != a) a = parent[a] = parent[parent[a]];
            return a;
        }

        foreach (var (a, b, c) in tris)
        {
            // Joining b and c to a's root puts all three corners of a triangle in one piece,
            // whatever order the triangles come in.
            parent[Find(b)] = Find(a);
            parent[Find(c)] = Find(a);
        }

        // Only corners that some triangle uses are grouped. Stray vertices would otherwise count
        // as pieces of their own.
        var used = tris.SelectMany(t => new[] { t.Item1, t.Item2, t.Item3 })
            .ToHashSet();
        var pieces = used
            .GroupBy(Find)
            .Select(g => g.ToList())
            .ToList();

        // Exactly four solids are expected: two angles in each chord. Webs drawn as solids, plates
        // or bridging add pieces and are turned away rather than guessed at.
        if (pieces.Count != 4)
            return Reject($"whose body is not two pairs of chords ({pieces.Count} pieces: its webs solids, or plates and bridging with it)");

        // In plan the joist is a rectangle: of the rectangles around its hull the smallest is
        // taken, and the run is along its longer side.
        var hull = Polygon2.ConvexHull(used.Select(i => pts[i].Xy));

        if (hull.Length < 3)
            return Reject("with no extent in plan");

        var along = new Vec2(1, 0);
        var smaller = double.MaxValue;
        for (int i = 0; i < hull.Length; i++)
        {
            var edge = hull[(i + 1) % hull.Length] - hull[i];
            if (edge.Length < 1e-9) continue;
            var axis = edge.Normalized();
            var across = new Vec2(-axis.Y, axis.X);

            double extentOf(Vec2 dir) => hull.Max(p => Vec2.Dot(p, dir)) - hull.Min(p => Vec2.Dot(p, dir));

            var a = extentOf(axis);
            var s = extentOf(across);
            // A rectangle must be smaller by more than 1e-12 to replace the one kept. On a tie,
            // the first edge of the hull wins.
            if (a * s < smaller - 1e-12)
            {
                smaller = a * s;
                along = a >= s ? axis : across;
            }
        }

        // The run is turned to point toward +X, or toward +Y when it is vertical in plan. The same
        // joist then gives the same start and end whichever hull edge won.
        if (along.X < -1e-9 || (Math.Abs(along.X) <= 1e-9 && along.Y < 0))
            along *= -1;
        var across2 = new Vec2(-along.Y, along.X);

        var verts = used.Select(i => pts[i]).ToList();
        double Run(Vec3 p) => Vec2.Dot(p.Xy, along);
        double Cross(Vec3 p) => Vec2.Dot(p.Xy, across2);

        double x0 = verts.Min(Run), x1 = verts.Max(Run);
        double vc = (verts.Min(Cross) + verts.Max(Cross)) / 2, top = verts.Max(p => p.Z);
        double z0 = verts.Min(p => p.Z), len = x1 - x0;

        if (len < 0.5 || top - z0 > len)
            return Reject("shorter than it is deep");

        double mid = (top + z0) / 2;
        var pieceInfo = pieces.Select(p => (pts: p.Select(i => pts[i]).ToList(),
            upper: p.Average(i => pts[i].Z) > mid,
            this_: p.Average(i => Cross(pts[i])) > vc)).ToList();

        // There must be exactly two upper pieces, one on each side of the centre line, and one
        // lower piece on each side. Two pieces on one side fail here.
        if (pieceInfo.Count(x => x.upper) != 2 || pieceInfo.Count(x => x.upper && x.this_) != 1
            || pieceInfo.Count(x => !x.upper && x.this_) != 1)
            return Reject("whose pieces are not a pair of chords over a pair");

        (double a0, double a1, double gap, JoistChord chord, double bend, List<(double t, List<Vec2> outline)> stations)? analyse(List<Vec3> p)
        {
            // side flips the far angle's sections so that both angles of a pair are read as seen
            // from outside. Mirror angles then compare equal.
            int side = p.Average(q => Cross(q)) > vc ? 1 : -1;

            // Stations along the run: the piece's points at each, as a section seen from outside
            // the joist.
            var stations = new List<(double t, List<Vec2> outline)>();
            foreach (var q in p.OrderBy(Run))
            {
                var o = new Vec2(side * (Cross(q) - vc), q.Z - top);

                // Points whose run lies within Tol of the last station join it. Because the points
                // are sorted by run, a station's position is the run of its first point.
                if (stations.Count > 0 && Math.Abs(stations[^1].t - Run(q)) < Tol)
                    stations[^1].outline.Add(o);
                else
                    stations.Add((Run(q), [o]));
            }

            // Points that coincide within the tolerance are one corner of the section.
            foreach (var s in stations)
            {
                var kept = s.outline.Distinct(new Near()).ToList();
                s.outline.Clear();
                s.outline.AddRange(kept);
            }
            if (stations.Count < 2)
                return null;

            double a0 = stations[0].t, a1 = stations[^1].t;
            // The section is read at the station nearest the middle of the run. That keeps seats
            // at the ends from being taken as the chord's section.
            if (Read(stations.OrderBy(st => Math.Abs(st.t - (a0 + a1) / 2)).First().outline) is not { } read)
                return null;

            return (a0, a1, read.gap, read.chord, read.z1, stations);
        }

        var tops = pieceInfo.Where(x => x.upper).Select(x => (x, a: analyse(x.pts))).ToList();
        var bottoms = pieceInfo.Where(x => !x.upper).Select(x => (x, a: analyse(x.pts))).ToList();

        if (tops.Any(a => a.a is null) || bottoms.Any(a => a.a is null))
            return Reject("whose chords are not angles (each a pair of plain angles back to back)");

        var T = tops.Select(a => a.a!.Value).ToList();
        var B = bottoms.Select(a => a.a!.Value).ToList();

        bool Same(JoistChord a, JoistChord b) =>
            a.Flange == b.Flange && Math.Abs(a.Leg - b.Leg) < Tol && Math.Abs(a.Height - b.Height) < Tol
                && Math.Abs(a.Thickness - b.Thickness) < Tol;

        foreach (var p in new[] { T, B })
            if (!Same(p[0].chord, p[1].chord) || Math.Abs(p[0].bend - p[1].bend) > Tol
                || Math.Abs(p[0].a0 - p[1].a0) > Tol || Math.Abs(p[0].a1 - p[1].a1) > Tol)
                return Reject("whose chords' two angles are not each other's mirror");

        double gap = T[0].gap;
        if (T.Concat(B).Any(a => Math.Abs(a.gap - gap) > Tol))
            return Reject("whose chords' angles are not as far apart (top and bottom)");

        var chord = B[0].chord;
        var topChord = T[0].chord;

        var runA = T[0].a0;
        double runB = T[0].a1;
        if (Math.Abs(runA - x0) > Tol || Math.Abs(runB - x1) > Tol)
            return Reject("whose top chord does not run its whole length");

        double start = B[0].a0 - x0;
        // The bottom chord must stop short by the same amount at each end, within 1e-3. For
        // example, with x0=0 and x1=10, a bottom chord from 0.1 to 9.9 gives start 0.1 at both
        // ends.
        if (Math.Abs(x1 - B[0].a1 - start) > 1e-3)
            return Reject("whose bottom chord is not centred on it");

        double depth = top - z0;
        // bend is the height of the angle's top below the joist's top. For the bottom chord this
        // must be minus the depth plus its own height, so that its underside sits at z0.
        if (Math.Abs(B[0].bend - (-depth + chord.Height)) > Tol)
            return Reject("whose bottom chord is not at its bottom");

        // Every station of a chord is its plain section; the top chord's end stations are left
        // to the seats.
        foreach (var (arc, upper) in new[] { (B[0], false), (B[1], false), (T[0], true), (T[1], true) })
        {
            // The top chord's first and last stations may carry the seat, so only its inner
            // stations must be the plain section.
            var sts = upper ? arc.stations.Skip(1).SkipLast(1) : arc.stations;
            var plain = Out(arc.chord.Outline(arc.bend), arc.gap / 2);
            if (sts.Any(st => !SameSection(st.outline, plain)))
                return Reject("whose chords are not straight (an angle bent, notched or of another section along it)");
        }

        double bend = -T[0].bend;
        double thickness = 0, seatRun = 0;

        var bearingPieces = new[] { T[0].stations[0], T[0].stations[^1] };
        var plainTop = Out(topChord.Outline(T[0].bend), gap / 2);

        if (bearingPieces.Any(ct => !SameSection(ct.outline, plainTop)))
        {
            const double BearingTol = 5e-4;
            // The seat's thickness is how far the end sections drop below the top, as a positive
            // number.
            thickness = -bearingPieces.SelectMany(st => st.outline).Min(q => q.Y);
            if (bearingPieces.Any(st => st.outline.Max(q => q.Y) < -BearingTol))
                return Reject("whose seats do not reach its bearing");
            // A seat reaches from each end of the top chord to the first station in from it, and
            // both ends must agree.
            var stations = T[0].stations;
            // The seat runs to the next station in from each end, and the shorter of the two ends
            // is taken. With only two stations, no run can be measured and it stays 0.
            seatRun = stations.Count > 2 ? Math.Min(stations[1].t - stations[0].t,
                stations[^1].t - stations[^2].t) : 0;

            if (stations.Count > 2 && Math.Abs(stations[1].t - stations[0].t
                    - (stations[^1].t - stations[^2].t)) > 1e-3)
                return Reject("whose seats are not as long at both ends");
        }

        var start_ = new Vec3(along.X * x0 + across2.X * vc, along.Y * x0 + across2.Y * vc, top);
        var end = start_ + new Vec3(along.X, along.Y, 0) * len;

        // Lines further across than half the gap plus the wider leg lie outside the chords. With a
        // gap of 0.02 and legs of 0.05, the reach is 0.06.
        double reach = gap / 2 + Math.Max(topChord.Leg, chord.Leg);
        var webs = new List<(double bx, double bz, double tx, double tz)>();

        foreach (var (a, b) in body.Lines)
        {
            // Only lines inside the joist's box, within Tol, are taken as webs.
            if (Math.Abs(Cross(a) - vc) > reach || Math.Abs(Cross(b) - vc) > reach
                || Math.Min(Run(a), Run(b)) < x0 - Tol || Math.Max(Run(a), Run(b)) > x1 + Tol
                || Math.Min(a.Z, b.Z) < z0 - Tol || Math.Max(a.Z, b.Z) > top + Tol)
                continue;

            // Lines shorter than 1e-4 are dropped as points.
            if ((b - a).Length < 1e-4) continue;

            // Web ends are stored relative to the start of the run and to the top, so they move
            // with the joist.
            webs.Add((Run(a) - x0, a.Z - top, Run(b) - x0, b.Z - top));
        }

        // The web size, web thickness and panel are taken from this preset, since the lines give
        // only where the webs run.
        var spec = JoistSpec.Presets["OWJ 400"];
        var specDraft = new JoistSpec(
            Round(depth), topChord, chord, Round(gap), Round(bend), Round(start), Round(thickness), Round(seatRun),
            "lines", spec.WebSize, spec.WebThickness, spec.Panel, false);

        // A joist that the rules cannot make is not recognised.
        if (specDraft.Problem() is { } wrong)
            return Reject("of rules no joist has (" + wrong + ")");

        var type = TypeFor(edit, ctx, body, specDraft);
        var recognized = OpenWebJoists.Add(edit, storey, type, start_, end, body.GlobalId, webs);
        var name = body.Name;
        if (name is { Length: > 0 })
            edit.Replace(edit.Model.Get(recognized).With(name));
        ctx.Made.Add(recognized);
        return recognized;
    }

    /// <summary>
    /// An equality comparer on points no further apart than the tolerance this library is written
    /// to.
    /// </summary>
    private sealed class Near : IEqualityComparer<Vec2>
    {
        public bool Equals(Vec2 a, Vec2 b) => (a - b).Length < Tol;
        /// <summary>
        /// A constant hash sends every pair to Equals. Nearness within a tolerance is not
        /// transitive and cannot be hashed consistently, so Distinct keeps the first of each near
        /// cluster at quadratic cost.
        /// </summary>
        public int GetHashCode(Vec2 v) => 0;
    }

    /// <summary>
    /// An angle's section from its six corners: the side toward the joist's middle is straight,
    /// the flange is at its bottom or at its top, and the one inner corner is as far from that side
    /// as from the flange. Returned with twice its distance from the middle and the height of its
    /// top, or nothing if it is no such section.
    /// </summary>
    private static (double gap, JoistChord chord, double z1)? Read(List<Vec2> section)
    {
        // A plain angle's outline has exactly six corners.
        if (section.Count != 6)
            return null;

        double w0 = section.Min(q => q.X), w1 = section.Max(q => q.X);
        double z0 = section.Min(q => q.Y), z1 = section.Max(q => q.Y);

        bool has(double w, double z) => section.Any(q => Math.Abs(q.X - w) < Tol && Math.Abs(q.Y - z) < Tol);
        if (!has(w0, z0) || !has(w0, z1)) return null;
        var flange = !has(w1, z1) && has(w1, z0) ? "bottom"
            : !has(w1, z0) && has(w1, z1) ? "top"
            : null;
        if (flange is null) return null;

        // The one corner strictly inside the bounding box is the inner corner of the angle.
        var band = section.Where(q => q.X > w0 + Tol && q.X < w1 - Tol && q.Y > z0 + Tol && q.Y < z1 - Tol)
            .ToList();
        if (band.Count != 1) return null;

        double leg = band[0].X - w0;
        double thickness = flange == "bottom" ? band[0].Y - z0 : z1 - band[0].Y;
        if (Math.Abs(leg - thickness) > Tol || leg <= 0) return null;

        var chord = new JoistChord(Round(w1 - w0), Round(z1 - z0), Round((leg + thickness) / 2), flange);
        // A final check rebuilds the outline from the values read and compares it point for point,
        // so any extra notch or slope is rejected.
        if (!SameSection(section, Out(chord.Outline(z1), w0))) return null;

        // w0 is this angle's distance from the centre line, so the gap between the back-to-back
        // angles is twice it.
        return (Round(2 * w0), chord, z1);
    }

    private static List<Vec2> Out(IReadOnlyList<Vec2> outline, double by) =>
        outline.Select(q => new Vec2(q.X + by, q.Y)).ToList();

    /// <summary>
    /// Both directions are checked so that neither outline has a point the other lacks. 1e-3 is
    /// looser than Tol.
    /// </summary>
    private static bool SameSection(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b) =>
        a.Count == b.Count
        && a.All(p => b.Any(q => (p - q).Length < 1e-3))
        && b.All(q => a.Any(p => (p - q).Length < 1e-3));

    private static double Round(double v) => Math.Round(v, 5);

    /// <summary>
    /// The type to make this joist an instance of: the one a model typed one of earlier and came
    /// back with (by the name the model has for its family, keyed on the rules that tell two
    /// joists apart), else a new type of its own.
    /// </summary>
    private static Entity TypeFor(IEdit edit, RecognitionContext ctx, ForeignBody body, JoistSpec spec)
    {
        // With no type name, the name comes from the depth: a depth of 0.4 gives "Joist 400".
        var name = body.TypeName is { Length: > 0 } n ? n : $"Joist {spec.Depth * 1000:0}";
        var rules = spec.ToJson();

        // Numbers are compared within Tol. Other values must be exactly equal.
        bool Same(JsonObject other) => rules.All(kv =>
        {
            var o = other[kv.Key];
            return Json.Number(kv.Value) is { } a && Json.Number(o) is { } b
                ? Math.Abs(a - b) <= Tol
                : JsonNode.DeepEquals(kv.Value, o);
        });

        // Each name is tried in turn. If the type already made under a key has other rules, the
        // next key is tried: the second is "joist:Name:2", named "Name (2)".
        for (int n2 = 1; ; n2++)
        {
            string key = n2 == 1 ? "joist:" + name : $"joist:{name}:{n2}";
            string tryName = n2 == 1 ? name : $"{name} ({n2})";

            if (ctx.TypeIds.TryGetValue(key, out var said) && edit.Model.Get(said) is { } earlier)
            {
                if (Same(JoistSpec.Of(earlier.Attrs).ToJson()))
                    return earlier;
                continue;
            }

            var type = OpenWebJoists.CreateType(edit, tryName, spec);
            // The new type is recorded under its key so that later joists with the same rules
            // reuse it.
            ctx.CreatedTypes.Add(type.Id);
            ctx.TypeIds[key] = type.Id;
            return type;
        }
    }
}
