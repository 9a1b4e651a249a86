using Zensaren.Geometry;

namespace Zensaren.Architecture.Roofs;

public static partial class RoofSolver
{
    /// <summary>
    /// Whether an outline can take a barrel roof: four corners, two opposite parallel eaves a real span apart, crossed by the two gable ends; a rise, when given, above
    /// 0.01 m and at most half the span; every overhang between 0 and 5 m. Null when it can.
    /// </summary>
    public static string? BarrelProblem(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules, double? rise)
    {
        var (pts, rs) = Orient(outline, rules);
        if (pts.Count != 4) return "A barrel roof needs four corners: two parallel eaves with a gable end at each side.";
        var eaves = Enumerable.Range(0, 4).Where(i => rs[i].Kind == EdgeKind.Eave).ToList();
        // With four corners and counter-clockwise order, two eaves at index difference 2 are
        // opposite edges.
        if (eaves.Count != 2 || eaves[1] - eaves[0] != 2)
            return "A barrel roof spans between two opposite eaves; the other two edges are its gable ends.";
        Vec2 Dir(int i) => (pts[(i + 1) % 4] - pts[i % 4]).Normalized();
        // A cross product of 0.02 allows roughly a 1° difference between the two eave directions.
        if (Math.Abs(Vec2.Cross(Dir(eaves[0]), Dir(eaves[1]))) > 0.02) return "A barrel roof's two eaves must be parallel.";
        // The gables must meet the eave at a real angle: the sine of the angle must be at least
        // 0.1.
        if (Math.Abs(Vec2.Cross(Dir(eaves[0]), Dir(eaves[0] + 1))) < .1 || Math.Abs(Vec2.Cross(Dir(eaves[0]), Dir(eaves[0] + 3))) < .1) return "A barrel roof's gable ends must cross its eaves.";
        double span = Vec2.Dot(pts[eaves[1]] - pts[eaves[0]], Dir(eaves[0]).Perp);
        if (span < 0.2) return "A barrel roof's eaves are too close to span between.";
        if (rise is { } r && (r <= 0.01 || r > span / 2 + Eps)) return $"A barrel roof rises between 0 and half its span ({span / 2:0.00} m).";
        if (rs.Any(r => !(r.Overhang >= 0) || r.Overhang > 5)) return "An overhang is between 0 and 5 m.";
        return null;
    }

    /// <summary>
    /// A barrel roof over an outline that <see cref="BarrelProblem"/> accepts: a circular arc across the span between the eaves, rising by <c>rise</c> (a quarter of the span
    /// when null) at mid span, cut into flat strips no wider than <c>stepDeg</c> of arc, with verge and eave lines, a ridge line at mid span, and an end wall under the arc at
    /// each gable.
    /// </summary>
    public static RoofShape SolveBarrel(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules, double? rise, double? stepDeg = null)
    {
        if (BarrelProblem(outline, rules, rise) is { } msg) throw new ArgumentException(msg);
        var (pts, rs) = Orient(outline, rules);
        int k = Enumerable.First(Enumerable.Range(0, 4), i => rs[i].Kind == EdgeKind.Eave);
        int m = k + 2;
        var (a, dir) = (pts[k], (pts[(k + 1) % 4] - pts[k]).Normalized());
        var nIn = dir.Perp;
        double span = Vec2.Dot(pts[m % 4] - a, nIn);
        double up = rise ?? span / 4;
        // This is the radius of a circle through both eaves and the crown. With span 8 and rise 2:
        // (16 + 4) / 4 = 5.
        double R = (span * span / 4 + up * up) / (2 * up);
        // The arc's centre sits at mid span, up − R below the eave level. That is −3 in the
        // example above, so the crown is at 2.
        var arc = new BarrelArc(a, dir, nIn, span / 2, up - R, R);

        // Overhangs extend the arc past each eave, but are capped just short of the full circle's
        // width so that asin stays defined.
        double first = Math.Max(-rs[k].Overhang, arc.SMid - R + 1e-6), last = Math.Min(span + rs[m % 4].Overhang, arc.SMid + R - 1e-6);
        double step = stepDeg is { } sd ? sd * Math.PI / 180 : Chords.Step(R, Math.PI / 12);
        var ss = new List<double>();
        double Theta(double s) => Math.Asin(Math.Clamp((s - arc.SMid) / R, -1, 1));
        void Samples(double fromS, double toS)
        {
            double from = Theta(fromS), to = Theta(toS);
            // The - Eps keeps an angle that is an exact multiple of the step from adding an extra
            // sliver piece.
            int pieces = Math.Max(1, (int)Math.Ceiling(Math.Abs(to - from) / step - Eps));
            for (int i = 0; i < pieces; i++)
            {
                double sv = arc.SMid + R * Math.Sin(from + (to - from) * i / pieces);
                if (ss.Count == 0 || sv - ss[^1] > Eps) ss.Add(sv);
            }
        }
        // The sampling is split at both eaves and at the crown, so those exact heights are always
        // samples; that keeps the eave lines and the ridge on strip edges.
        Samples(first, 0); Samples(0, arc.SMid); Samples(arc.SMid, span); Samples(span, last);
        // Each run leaves out its end point, so the far end is added separately.
        if (last - ss[^1] > Eps) ss.Add(last);

        //Where a gable line (pushed out by its rake) crosses the ruling at a given distance across the span, as a distance along the eave.
        Func<double, double> direct(Vec2 g0, Vec2 g1, double rake)
        {
            var gd = (g1 - g0).Normalized();
            // The gable line is shifted outward by its rake overhang along the right-hand normal.
            // For a counter-clockwise outline, that normal points outside.
            var p0 = g0 + new Vec2(gd.Y, -gd.X) * rake;
            double den = Vec2.Cross(dir, gd);
            return s => -Vec2.Cross(a - p0 + nIn * s, gd) / den;
        }
        Vec3 OnRoof(double s, double t)
        {
            var p = a + nIn * s + dir * t;
            return new Vec3(p.X, p.Y, arc.Z(s));
        }
        var on0 = direct(pts[(k + 3) % 4], a, rs[(k + 3) % 4].Overhang);         //start wall
        var on1 = direct(pts[(k + 1) % 4], pts[m % 4], rs[(k + 1) % 4].Overhang); //end wall

        var planes = new List<RoofPlane>();
        var lines = new List<RoofLine>();
        for (int i = 0; i + 1 < ss.Count; i++)
        {
            double s0 = ss[i], s1 = ss[i + 1];
            var corners = new[] { OnRoof(s0, on0(s0)), OnRoof(s0, on1(s0)), OnRoof(s1, on1(s1)), OnRoof(s1, on0(s1)) };
            // The corners are ordered counter-clockwise in plan, to match the solved planes.
            if (Polygon2.SignedArea(corners.Select(p => p.Xy).ToList()) < 0) Array.Reverse(corners);
            double degPerStrip = Math.Atan2(Math.Abs(arc.Z(s1) - arc.Z(s0)), s1 - s0) * 180 / Math.PI;
            // Strips before the crown belong to the first eave, and the rest to the opposite eave.
            planes.Add(new RoofPlane((s0 + s1) / 2 < arc.SMid ? k : m % 4, corners, degPerStrip));
            lines.Add(new(LineKind.Verge, OnRoof(s0, on0(s0)), OnRoof(s1, on0(s1))));
            lines.Add(new(LineKind.Verge, OnRoof(s0, on1(s0)), OnRoof(s1, on1(s1))));
        }
        lines.Insert(0, new(LineKind.Eave, OnRoof(first, on0(first)), OnRoof(first, on1(first))));
        lines.Insert(1, new(LineKind.Eave, OnRoof(last, on0(last)), OnRoof(last, on1(last))));
        lines.Insert(2, new(LineKind.Ridge, OnRoof(arc.SMid, on0(arc.SMid)), OnRoof(arc.SMid, on1(arc.SMid))));

        //Each gable end: the wall's foot and the arc's samples between its two corners.
        var gables = new List<(int, Vec3[])>();
        foreach (int e in new[] { (k + 1) % 4, (k + 3) % 4 })
        {
            var (t0, t1) = (pts[e], pts[(e + 1) % 4]);
            var on = direct(t0, t1, 0);
            // S converts a point to its distance across the span. The end wall's top follows the
            // arc samples that lie strictly between its two corners.
            double sg0 = arc.S(t0), sg1 = arc.S(t1);
            var inner = ss.Where(s => s > Math.Min(sg0, sg1) + Eps && s < Math.Max(sg0, sg1) - Eps);
            // The top points run back from t1 toward t0, so the wall loop closes without crossing
            // itself.
            var top = (sg1 > sg0 ? inner.Reverse() : inner).Select(s => OnRoof(s, on(s))).ToList();
            gables.Add((e, [t0.At(0), t1.At(0), .. top]));
        }
        return new(planes, gables, lines, pts, rs, arc);
    }
}
