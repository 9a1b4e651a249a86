using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Civil;

// Feature lines: lines laid on a terrain, each corner held at its
// profile's elevation, with the ground laid against them.
public static partial class FeatureLines
{
    // The point at `s` metres along `poly` — the scheduler's, shared by every
    // station.
    public static Vec2 PointAt(IReadOnlyList<Vec2> poly, double[] st, double s)
    {
        // A station at or before the start returns the first vertex; past the end the last span
        // clamps t to 1.
        if (poly.Count == 1 || s <= 0) return poly[0];
        for (int a = 1; a < poly.Count; a++)
            if (s <= st[a] || a == poly.Count - 1)
            {
                double l = st[a] - st[a - 1];
                // A zero-length span gives t = 0, so repeated vertices return their first point
                // rather than dividing by zero.
                double t = l < 1e-12 ? 0 : Math.Clamp((s - st[a - 1]) / l, 0, 1);
                return poly[a - 1] + (poly[a] - poly[a - 1]) * t;
            }
        return poly[^1];
    }

    // A section: its designed faces laid at the profile's grade, corner to
    // corner; the other faces follow the ground, offset so they meet the
    // profile at the designed corners. One sample per corner, one where the
    // ground is crossed, one at the end, with the curves' samples interleaved
    // in stations. Returned as the line and as its change from the ground.
    public static (List<Vec3> Line, List<Vec3> Delta) SectionLine(Spec s, IReadOnlyList<double?> cornerZ,
        bool[] designed, Terrain ground)
    {
        int n = s.Corners.Count;
        double Ground(Vec2 v) => ground.ElevationAt(v.X, v.Y) ?? double.NaN;
        var cz = new List<double?>();
        cz.AddRange(s.Corners.Select(_ => (double?)0));
        var (laid, at) = Laid(s, cz);
        // The profile's line laid flat, and where each corner sits along it.
        var profilePts = laid.Select(p => p.Xy).ToList();
        var pst = Stations(profilePts, p => p);
        // Corner stations come from the profile laid flat at zero elevation, so they are plan
        // distances only.
        double[] cs = Enumerable.Range(0, n).Select(i => pst[at[i]]).ToArray();
        double area = pst[^1];
        bool[] grade = Enumerable.Range(0, s.Segments)
            .Select(a => designed[a]).ToArray();
        // A corner touching a designed face on either side carries its offset from the ground, so
        // the ground-following faces meet the profile there; other corners carry none.
        double[] through = Enumerable.Range(0, n).Select(
            i => ((i < s.Segments && designed[i]) || ((i + n - 1) % n < s.Segments && designed[(i + n - 1) % n]))
                ? cornerZ[i].Value - Ground(s.Corners[i]) : 0.0).ToArray();
        var stations = Crossings(ground, profilePts);
        var screen = new List<Vec3>();
        foreach (double sN in stations.Concat(cs).Append(area).Distinct().Order())
        {
            // The face is the last one whose corner station is at or before sN; only the first
            // Segments corners start faces, so an open line's end station stays on its last face.
            int a = 0; for (int k = 0; k < s.Segments; k++) if (cs[k] <= sN + 1e-9) a = k;
            int b2 = (a + 1) % n; double s0 = cs[a];
            // Past the last corner of a closed line the face runs to the profile's full length,
            // where it meets corner 0 again.
            double s1 = a + 1 < n ? cs[b2] : area;
            double f = s1 - s0 < 1e-12 ? 0 : Math.Clamp((sN - s0) / (s1 - s0), 0, 1);
            var xy = PointAt(profilePts, pst, sN);
            double z = grade[a]
                ? cornerZ[a].Value + (cornerZ[b2].Value - cornerZ[a].Value) * f   // the profile's grade
                : Ground(xy) + through[a] + (through[b2] - through[a]) * f;
            // Samples where the ground cannot be read give NaN and are dropped rather than laid.
            if (!double.IsFinite(z)) continue;
            // Two samples at the same plan point, such as a corner that is also a crossing,
            // collapse into one, the later height winning.
            if (screen.Count > 0 && (screen[^1].Xy - xy).Length < 1e-9)
                screen[^1] = new Vec3(xy.X, xy.Y, Math.Round(z, 9));
            else
                screen.Add(new Vec3(xy.X, xy.Y, Math.Round(z, 9)));
        }
        // Curves, where there are any.
        if (s.Curves.Any(l => l > 0) && screen.Count >= 2)
        {
            var lst = Stations(screen, p => p.Xy);
            // Curves are fitted only where every corner lands on a sample within a micrometre of
            // its station; otherwise the line stays straight.
            int[] idx = cs.Select(c => Array.FindIndex(lst, x => Math.Abs(x - c) < 1e-6)).ToArray();
            if (idx.All(i => i >= 0)) screen = WithCurves(s, screen, idx, cornerZ, grade);
        }
        // The change is read against the same ground, so a sample over a gap gives a NaN change.
        var delta = screen.Select(p => new Vec3(p.X, p.Y, p.Z - Ground(p.Xy))).ToList();   // the change from the ground
        return (screen, delta);
    }

    // The width of ground a line changes: the line's own, else three times
    // its largest change, two metres at least.
    public static double ReachOf(Spec s, IReadOnlyList<Vec3> delta) =>
        s.Reach ?? Math.Max(2, 3 * MaxChange(delta));

    // The largest vertical change a line makes. With no samples the change
    // is nothing.
    public static double MaxChange(IReadOnlyList<Vec3> delta) =>
        delta.Count == 0 ? 0 : delta.Max(d => Math.Abs(d.Z));

    // The words that refuse a reach narrower than twice its change; null
    // where the reach is wide enough.
    public static string? ReachProblem(double reach, double change) => reach + 1e-9 < 2 * change
        ? $"The influence width ({reach.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} m) must be twice the largest change ({change.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} m) at least, or the ground would fold over itself: widen it, or change the profile less."
        : null;

    // The ground a line sits on, as a func — the entity's surface, every call
    // its read; else one that reads `null`.
    public static Func<Vec2, double?> GroundOf(IModelView m, Entity line)
    {
        var t = m.Get(line.Str(TerrainKey) ?? "");
        if (t is not null && Terrains.IsTerrain(t))
        {
            var g = Terrains.Base(t);
            return v => g.ElevationAt(v.X, v.Y);
        }
        return _ => null;
    }

    // A line's own vertices, its corners' desired elevation and the problems
    // that keep it from being laid. Where there are problems, or fewer than
    // two corners, no vertices are returned.
    public static (List<Vec3> Line, double?[] CornerZ, List<string> Problems) Resolve(
        IModelView m, Entity line)
    {
        var sp = SpecOf(line);
        var problems = new List<string>();
        var z = CornerZ(sp, GroundOf(m, line), problems);
        // With problems or under two corners the corner elevations are still returned so callers
        // can show them.
        if (problems.Count > 0 || sp.Corners.Count < 2)
            return ([], z, problems);
        // A section is laid only while its terrain exists; otherwise it falls back to the plain
        // line.
        if (sp.Section && BaseOf(m, line) is { } g)
            return (SectionLine(sp, z, Designed(sp), g).Line, z, problems);
        return (Line(sp, z), z, problems);
    }

    // The surface a line acts on, or null where the surface is gone.
    public static Terrain? BaseOf(IModelView m, Entity line)
    {
        var t = m.Get(line.Str(TerrainKey) ?? "");
        if (t is null || !Terrains.IsTerrain(t)) return null;
        return Terrains.Base(t);
    }

    // A section's deliverable: its designed faces laid, the change that laying
    // makes from the ground as it stands, and the reach. Null where it is no
    // section, no face is designed, or a corner cannot be laid.
    public static (List<Vec3> Line, List<Vec3> Delta, double Reach)? SectionChange(Spec s, Terrain ground)
    {
        if (!s.Section || s.Corners.Count < 2) return null;
        var desired = Designed(s);
        if (!desired.Any(d => d)) return null;
        // No problem list is passed, so any corner that cannot be resolved shows only as a null
        // elevation.
        var cornerZ = CornerZ(s, p => ground.ElevationAt(p.X, p.Y), null);
        if (cornerZ.Any(v => v is null)) return null;
        var (line, delta) = SectionLine(s, cornerZ, desired, ground);
        return (line, delta, ReachOf(s, delta));
    }

    // The portions of a line that lie outside the given areas, in order along
    // it. With no areas, or fewer than two points, the line is one portion.
    // Each segment is split where it crosses an area's edge; the midpoint of
    // each piece tells whether it lies inside.
    public static List<List<Vec3>> OutsideAreas(IReadOnlyList<Vec3> line, IReadOnlyList<IReadOnlyList<Vec2>> areas)
    {
        var portions = new List<List<Vec3>>();
        List<Vec3>? run = null;
        // The early return copies the line so callers never share the input list.
        if (areas.Count == 0 || line.Count < 2) return [[.. line]];
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var a = line[i]; var b = line[i + 1];
            var v = b.Xy - a.Xy;
            var ts = new List<double> { 0, 1 };
            foreach (var poly in areas)
                for (int k = 0; k < poly.Count; k++)
                {
                    var p = poly[k]; var q = poly[(k + 1) % poly.Count] - p;
                    double cv = Vec2.Cross(v, q);
                    // Segments parallel to an edge are skipped; the midpoint test still classifies
                    // their pieces.
                    if (Math.Abs(cv) < 1e-15) continue;
                    double t = Vec2.Cross(p - a.Xy, q) / cv;     // along the segment
                    double u = Vec2.Cross(p - a.Xy, v) / cv;     // along the edge
                    // Crossings at the segment's own ends are left out, being already in ts as 0
                    // and 1.
                    if (t > 1e-12 && t < 1 - 1e-12 && u >= -1e-12 && u <= 1 + 1e-12)
                        ts.Add(t);
                }
            ts.Sort();
            for (int j = 0; j + 1 < ts.Count; j++)
            {
                if (ts[j + 1] - ts[j] < 1e-12) continue;
                var mid = a.Xy + v * ((ts[j] + ts[j + 1]) / 2);
                // A piece inside any area ends the current portion, so the next outside piece
                // starts a new one.
                if (areas.Any(p => Polygon2.Contains(p, mid))) { run = null; continue; }
                var lo = a + (b - a) * ts[j];
                var hi = a + (b - a) * ts[j + 1];
                if (run is null) portions.Add(run = [lo]);
                // Consecutive outside pieces chain, each adding its far end; the near end equals
                // the previous far end.
                run.Add(hi);
            }
        }
        // Single-point portions cannot arise here but are filtered as lines need two points.
        return [.. portions.Where(p => p.Count >= 2)];
    }

    // The portions of a line that lie over the ground's triangulation, split
    // where the line crosses the ground's boundary.
    public static List<List<Vec3>> Clip(IReadOnlyList<Vec3> line, Terrain ground)
    {
        var portions = new List<List<Vec3>>();
        List<Vec3>? run = null;
        // With no triangles there is no ground to lie over, so nothing is returned, unlike
        // OutsideAreas.
        if (line.Count < 2 || ground.Tin.Triangles.Count == 0) return portions;
        var hull = ground.Boundary().Select(e => (ground.Tin.Points[e.Item1].Xy, ground.Tin.Points[e.Item2].Xy)).ToList();
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var a = line[i]; var b = line[i + 1]; var v = b.Xy - a.Xy;
            var ts = new List<double> { 0, 1 };
            foreach (var (p, e) in hull)
            {
                var q = e - p;
                double cv = Vec2.Cross(v, q);
                if (Math.Abs(cv) < 1e-15) continue;
                double t = Vec2.Cross(p - a.Xy, q) / cv, u = Vec2.Cross(p - a.Xy, v) / cv;
                if (t > 1e-12 && t < 1 - 1e-12 && u >= -1e-12 && u <= 1 + 1e-12) ts.Add(t);
            }
            ts.Sort();
            for (int j = 0; j + 1 < ts.Count; j++)
            {
                if (ts[j + 1] - ts[j] < 1e-12) continue;
                var mid = a.Xy + v * ((ts[j] + ts[j + 1]) / 2);
                // A piece whose midpoint has no elevation lies off the triangulation, which also
                // catches holes inside the hull.
                if (ground.ElevationAt(mid.X, mid.Y) is null) { run = null; continue; }
                if (run is null) portions.Add(run = [a + (b - a) * ts[j]]);
                run.Add(a + (b - a) * ts[j + 1]);
            }
        }
        return [.. portions.Where(p => p.Count >= 2)];
    }

    // A terrain's feature lines (3D, ground z), their error budgets and ids —
    // the scene reads these, the selection layer points at them.
    public static List<(IReadOnlyList<Vec3> Line, double Tol, string Id)> OnTerrain(Entity terrain)
    {
        var list = new List<(IReadOnlyList<Vec3>, double, string)>();
        if (terrain.Attrs[Derived] is not JsonArray fs) fs = [];
        foreach (var f in fs.OfType<JsonObject>())
        {
            var pts = PointLists.Xyz(f["points"], true);
            // The tolerance is floored at one millimetre; a missing id becomes an empty string.
            if (pts.Count >= 2) list.Add((pts, Math.Max(0.001, Json.Number(f["tol"]) ?? DefaultTolerance), (string?)f["id"] ?? ""));
        }
        return list;
    }
}
