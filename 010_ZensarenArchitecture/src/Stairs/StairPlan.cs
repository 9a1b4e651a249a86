/*
 * Builds a 2D plan symbol for a resolved stair. It produces riser and side lines, landing and
 * winder outlines, walklines with arrows and break marks, each tagged as lying below or above a
 * cut height. It first finds an inclined break plane for every flight the cut crosses. It then
 * draws risers and sides split against those planes, and adds landing and winder edges while
 * skipping edges already drawn. Finally it chains walkline segments from flights, sketch and arc,
 * and splits them at the cut. The local functions Split, Above and ZofAngle share the planes
 * array, the effective cut hc and riser height h, so the planes loop must run before any
 * splitting.
 */
using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs;

public static class StairPlan
{
    public static readonly string[] AboveModes = ["dashed", "hidden", "whole"];
    public static readonly string[] BreakStyles = ["zigzag", "double"];
    /// <summary>
    /// Angle in radians, used through its tangent, by which a flight's break line leans from the
    /// flight's Left direction towards its Dir.
    /// </summary>
    public const double BreakAngle = 0.5235987755982988;

    /// <summary>
    /// True when the last flight starts on the negative side of the first flight's Left vector.
    /// Example: Left (0,1), last start minus first start (2,-1), dot -1, so true. Single-flight and
    /// split stairs are always false.
    /// </summary>
    public static bool NumbersOnLeft(Resolved r)
        => r.Flights.Count > 1 && r.Spec.Shape != "split"
           && Vec2.Dot(r.Flights[^1].Start - r.Flights[0].Start, r.Flights[0].Left) < -1e-6;

    /// <summary>
    /// A null cut, or mode "whole", leaves every part below. Only "hidden" removes the above parts
    /// at the end; any other mode keeps them, tagged.
    /// </summary>
    public static StairPlanSymbol Of(Resolved r, double? cut, string mode = "dashed", string breakStyle = "zigzag",
        double breakSize = 0.1)
    {
        // Fraction along each break line at which the zigzag sits, moved towards the side chosen
        // by NumbersOnLeft.
        double numFrac = NumbersOnLeft(r) ? 0.25 : 0.75;
        // Effective cut: with hc null, Above is always false and Split never divides a line.
        double? hc = mode == "whole" ? null : cut;
        List<StairPlanLine> lines = [];
        List<StairPlanLine> text = [];
        List<Vec2[]> breaks = [];
        double h = r.RiserHeight;
        double f = r.Tread;

        // One optional (point, normal) break plane per flight, left null where the cut does not
        // cross that flight.
        var planes = new (Vec2, Vec2)?[r.Flights.Count];
        double tan = Math.Tan(BreakAngle);
        for (int i = 0; i < r.Flights.Count; i++)
        {
            Flight fl = r.Flights[i];
            // Plan distance from the first riser line to the last; riser j sits at (j-1)*f, so a
            // one-riser flight has length 0.
            double len = (fl.Risers - 1) * f;
            // Skips flights with no run, no cut, or a cut outside the tread heights Z0+h up to
            // Z0+Risers*h.
            if (len < 1e-9 || hc is not { } cutHeight || !(fl.Z0 + h <= cutHeight + 1e-9 && cutHeight < fl.Z0 + fl.Risers * h - 1e-9))
            {
                continue;
            }

            double w = r.WidthOf(fl);
            // Half of the slanted break line's extent along Dir, capped at half the run so the
            // line fits on the flight.
            double reach = Math.Min(w / 2 * tan, len / 2);
            // Plan position where the stepped slope reaches the cut. Example: Z0 0, h 0.18, f
            // 0.28, cut 1.0 gives (0.82)*0.28/0.18 ≈ 1.276, then it is clamped so the slanted line
            // stays within the run.
            double dist = Math.Clamp((cutHeight - fl.Z0 - h) * f / h, reach, len - reach);
            Vec2 down = (fl.Left + fl.Dir * tan).Normalized();
            Vec2 n = down.Perp;
            // Orients the normal up the flight, so Split treats the far side of the plane
            // (positive distance) as above.
            if (Vec2.Dot(n, fl.Dir) < 0)
            {
                n = -n;
            }

            Vec2 c = fl.Start + fl.Dir * dist;
            planes[i] = (c, n);
            // Stretches along the slanted direction until its Left component is w/2, so both ends
            // land on the flight's sides.
            double halfW = w / 2 / Vec2.Dot(down, fl.Left);
            breaks.AddRange(Break(c - down * halfW, c + down * halfW, breakStyle, Math.Min(breakSize, w / 3),
                numFrac));
        }

        for (int i = 0; i < r.Flights.Count; i++)
        {
            Flight fl = r.Flights[i];
            // Half the flight width along Left; risers and sides are offset by it on both sides.
            Vec2 outward = fl.Left * (r.WidthOf(fl) / 2);
            double len = (fl.Risers - 1) * f;
            // riser lines: on the face of a raised tread the cut passes through, split at the
            // cut plane so the part now above it is dashed (or hidden)
            for (int j = 1; j <= fl.Risers; j++)
            {
                double x = (j - 1) * f;
                double y = fl.Z0 + j * h;
                Vec2 lo = fl.Start + fl.Dir * x - outward;
                Vec2 hi = fl.Start + fl.Dir * x + outward;
                // Both ends get height y, so without a plane the riser is judged whole by height.
                // Against a plane it may be cut part-way.
                foreach ((Vec2 p, Vec2 q, bool above) in Split(lo, hi, y, y, i))
                {
                    lines.Add(new([p, q], false, above));
                }
            }
            // side lines, split at the cut like the risers
            if (len >= 1e-9)
            {
                // Sides run from the first riser line to the last, rising from Z0+h to
                // Z0+Risers*h.
                foreach (Vec2 side in new[] { -outward, outward })
                {
                    foreach ((Vec2 p, Vec2 q, bool above) in Split(fl.Start + side,
                                 fl.Start + fl.Dir * len + side, fl.Z0 + h, fl.Z0 + fl.Risers * h, i))
                    {
                        lines.Add(new([p, q], false, above));
                    }
                }
            }
        }

        // landing and winder outlines; an edge a flight already drew is shared, not drawn twice
        var nosed = new Dictionary<(long, long, long, long), int>();
        // Indexes every two-point line by its rounded, direction-free key, so outline edges can
        // find a flight edge at the same place.
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Points.Length == 2)
            {
                nosed.TryAdd(Key(lines[i].Points[0], lines[i].Points[1]), i);
            }
        }

        // Landing and winder outlines are closed polygons at a single height Z; the last vertex
        // joins back to the first.
        foreach ((Vec2[] outline, double z) in r.Landings.Select(x => (x.Outline, x.Z)).Concat(r.Winders.Select(x => (x.Outline, x.Z))))
        {
            for (int j = 0; j < outline.Length; j++)
            {
                Vec2 a = outline[j];
                Vec2 b = outline[(j + 1) % outline.Length];
                if ((b - a).Length < 1e-9)
                {
                    continue;
                }

                (long, long, long, long) k = Key(a, b);
                if (nosed.TryGetValue(k, out int idx))
                {
                    // A shared edge is drawn solid if either surface is below the cut; an existing
                    // edge is never turned from below to above.
                    if (!Above(z) && lines[idx].Above)
                    {
                        lines[idx] = lines[idx] with { Above = false };
                    }
                }
                else
                {
                    // Registers the new edge so a later outline sharing it reuses it.
                    nosed[k] = lines.Count;
                    lines.Add(new([a, b], false, Above(z)));
                }
            }
        }

        // Taken before the spiral ring is added, so the ring does not count as a lower line.
        bool anyLow = lines.Any(l => !l.Above);

        // ring at the centre of a spiral
        ArcRun arc = r.Arc;
        if (arc is not null && r.Spec.Shape == "spiral")
        {
            // Ring radius is 80% of the inner radius, held between 0.03 and 0.08. Example: Inner
            // 0.05 gives 0.04.
            lines.Add(new(Chords.Ring(arc.Centre, Math.Max(0.03, Math.Min(0.08, arc.Inner * 0.8)), false).ToArray(),
                true, false));
        }

        List<List<WalkSeg>> walks = [];
        // A three-flight split stair gets one separate walk per flight instead of one chained
        // walk.
        if (r.Spec.Shape == "split" && r.Flights.Count == 3)
        {
            for (int i = 0; i < r.Flights.Count; i++)
            {
                Flight fl = r.Flights[i];
                double len = (fl.Risers - 1) * f;
                if (len < 1e-9)
                {
                    continue;
                }

                double m = Math.Min(f / 2, len / 2);
                // The walk starts m in from the first riser, at the slope height there: Z0 + h +
                // m*h/f.
                walks.Add([
                    new(fl.Start + fl.Dir * m, fl.Start + fl.Dir * len, fl.Z0 + h + m * h / f,
                        fl.Z0 + fl.Risers * h, i)
                ]);
            }
        }
        else
        {
            // Otherwise every flight, sketch leg and arc piece is appended to one walk, with
            // flight -1 connectors so they are split by height alone.
            List<WalkSeg> cur = [];
            Vec2? lastTip = null;
            double lastZ = 0;
            for (int i = 0; i < r.Flights.Count; i++)
            {
                Flight fl = r.Flights[i];
                double len = (fl.Risers - 1) * f;
                if (len < 1e-9)
                {
                    // A one-riser flight only bridges from the previous tip to its start. It is
                    // ignored if no walk has begun yet.
                    if (lastTip is { } tip1)
                    {
                        cur.Add(new(tip1, fl.Start, lastZ, fl.Z0, -1));
                        lastTip = fl.Start;
                        lastZ = fl.Z0 + h;
                    }

                    continue;
                }

                // Only the first walked flight is inset by half a tread; later flights start at
                // their first riser to meet the connector.
                double m0 = lastTip is null ? Math.Min(f / 2, len / 2) : 0;
                Vec2 rt = fl.Start + fl.Dir * m0;
                if (lastTip is { } tip)
                {
                    cur.Add(new(tip, rt, lastZ, fl.Z0, -1));
                }

                Vec2 top = fl.Start + fl.Dir * len;
                cur.Add(new(rt, top, fl.Z0 + h + m0 * h / f, fl.Z0 + fl.Risers * h, i));
                lastTip = top;
                lastZ = fl.Z0 + fl.Risers * h;
            }

            if (r.Sketch is { } sk)
            {
                Vec2[] w = sk.Walk;
                for (int i = 0; i + 1 < w.Length; i++)
                {
                    double z = (i + 1) * h;
                    // Sketch leg i starts at height (i+1)*h. The first leg begins inset by at most
                    // half its length, and then rises by h unless it is a landing.
                    Vec2 a = i == 0 ? w[0] + (w[1] - w[0]) * Math.Min(0.5, f / 2 / Math.Max((w[1] - w[0]).Length, 1e-9)) : w[i];
                    // For a first leg that is not a landing, the start height grows with the inset
                    // in proportion to the leg length.
                    double za = i == 0 && !sk.Landing[0] ? z + h * (a - w[0]).Length / Math.Max((w[1] - w[0]).Length, 1e-9) : z;
                    cur.Add(new(a, w[i + 1], za, sk.Landing[i] ? z : z + h, -1));
                }
            }

            if (r.Arc is { } arc2)
            {
                // The arc walk runs from half a step past A0 to the last step's angle, split into
                // equal-angle chords whose heights come from ZofAngle.
                double m0 = arc2.A0 + arc2.Step / 2;
                double m1 = arc2.Angle(arc2.Steps);
                int m = Chords.Count(arc2.Walk, m1 - m0, 4, 0.2617993877991494);
                for (int i = 0; i < m; i++)
                {
                    double a0 = m0 + (m1 - m0) * i / m;
                    double a1 = m0 + (m1 - m0) * (i + 1) / m;
                    cur.Add(new(arc2.At(a0, arc2.Walk), arc2.At(a1, arc2.Walk), ZofAngle(a0), ZofAngle(a1), -1));
                }
            }

            if (cur.Count > 0)
            {
                walks.Add(cur);
            }
        }

        // walk-direction arrow along each walkline
        double arrow = Math.Min(0.25, r.Width * 0.25);
        bool anyCut = planes.Any(x => x.HasValue);
        foreach (List<WalkSeg> w in walks)
        {
            // Splits every segment at the cut and drops zero-length pieces that a split at an
            // endpoint can leave.
            List<(Vec2, Vec2, bool Above)> sub = w.SelectMany(s => Split(s.A, s.B, s.ZA, s.ZB, s.Flight))
                .Where(s => (s.Item2 - s.Item1).Length > 1e-9).ToList();
            if (sub.Count == 0)
            {
                continue;
            }

            // break the polyline where the portion crosses between the two sides of the cut:
            // above becomes hidden or dashed
            List<Vec2> pts = [sub[0].Item1, sub[0].Item2];
            bool ab = sub[0].Item3;
            for (int k = 1; k < sub.Count; k++)
            {
                // Joins a piece to the current polyline only if it is on the same side and starts
                // where the polyline ends.
                if (sub[k].Item3 == ab && (sub[k].Item1 - pts[^1]).Length < 1e-9)
                {
                    pts.Add(sub[k].Item2);
                    continue;
                }

                text.Add(new(pts.ToArray(), false, ab));
                pts = [sub[k].Item1, sub[k].Item2];
                ab = sub[k].Item3;
            }

            text.Add(new(pts.ToArray(), false, ab));
            (Vec2 p0, Vec2 p1, bool above) = mode == "hidden" ? sub.LastOrDefault(x => !x.Item3) : sub[^1];
            if ((p1 - p0).Length > 1e-9)
            {
                Vec2 d = (p1 - p0).Normalized();
                Vec2 tip = p1;
                text.Add(new([tip - d * arrow + d.Perp * (arrow * 0.5), tip, tip - d * arrow - d.Perp * (arrow * 0.5)],
                    false, above));
            }

            // With one walk, a small closed diamond of half-diagonal 0.04 marks the walk's start.
            if (walks.Count == 1)
            {
                Vec2 t = sub[0].Item1;
                text.Add(new([t + new Vec2(0.04, 0), t + new Vec2(0, 0.04), t - new Vec2(0.04, 0), t - new Vec2(0, 0.04)],
                    true, sub[0].Item3));
            }

            // When no flight carries a break plane but some lines lie below, one break is drawn
            // where the walk first passes above the height cut.
            if (!anyCut && anyLow)
            {
                for (int k = 0; k < sub.Count; k++)
                {
                    if (!sub[k].Item3)
                    {
                        continue;
                    }

                    if (k == 0 || !sub[k - 1].Item3)
                    {
                        Vec2 start = sub[k].Item1;
                        Vec2 d = (sub[k].Item2 - sub[k].Item1).Normalized();
                        // The flight width is used only when the walk is a single flight segment;
                        // otherwise the stair width is used.
                        Flight run = w.Count == 1 && w[0].Flight >= 0 ? r.Flights[w[0].Flight] : null;
                        double wd = run is not null ? r.WidthOf(run) : r.Width;
                        if (run is not null && k == 0)
                        {
                            start = run.Start;
                        }

                        // A stair made only of an arc gets a radial break from inner to outer
                        // radius instead.
                        if (r.Arc is { } ar && w.All(s => s.Flight < 0) && r.Flights.Count == 0)
                        {
                            Vec2 rd = (start - ar.Centre).Normalized();
                            breaks.AddRange(Break(ar.Centre + rd * ar.Inner, ar.Centre + rd * ar.Outer, breakStyle,
                                Math.Min(breakSize, r.Width / 3), 0.25));
                            break;
                        }

                        breaks.AddRange(Break(start - d.Perp * (wd / 2), start + d.Perp * (wd / 2), breakStyle,
                            Math.Min(breakSize, wd / 3), numFrac));
                        break;
                    }
                }
            }
        }

        // Break marks are kept; only lines and walk marks above the cut are removed.
        if (mode == "hidden")
        {
            lines.RemoveAll(x => x.Above);
            text.RemoveAll(x => x.Above);
        }

        // Each walk becomes one polyline made of every segment start plus the last segment end.
        return new(lines, text, breaks, walks.Select(p => p.Count == 0
                ? Array.Empty<Vec2>()
                : p.Select(s => s.A).Append(p[^1].B).ToArray()).ToList());

        // Strictly above, with a 1e-9 tolerance; always false when there is no cut.
        bool Above(double z) => hc is { } c && z > c + 1e-9;

        // Splits a line at the cut into a lower drawn part and an upper part that is
        // hidden or dashed. A line that does not cross the cut is returned whole.
        IEnumerable<(Vec2, Vec2, bool Above)> Split(Vec2 a, Vec2 b, double za, double zb, int flight)
        {
            // Against a flight the cut passes through, the split is at that flight's inclined
            // break plane; otherwise at the horizontal cut height.
            if (flight >= 0 && planes[flight] is (var pt_, var nv))
            {
                // Signed distances of the ends from the break plane; positive means further up the
                // flight.
                double da = Vec2.Dot(a - pt_, nv);
                double db = Vec2.Dot(b - pt_, nv);
                const double eps = 1e-9;
                // Both ends on one side, within eps, keep the line whole. A line lying in the
                // plane sums to about zero and counts as below.
                if (da <= eps && db <= eps || da >= -eps && db >= -eps)
                {
                    yield return (a, b, da + db > 0);
                    yield break;
                }

                // Linear interpolation to where the signed distance is zero.
                Vec2 at = a + (b - a) * (da / (da - db));
                yield return (a, at, da > 0);
                yield return (at, b, db > 0);
                yield break;
            }

            // Splits only when the ends strictly straddle the cut. Example: za 0.9, zb 1.2, cut
            // 1.0 splits a third of the way from a.
            if (hc is { } c && Math.Abs(zb - za) > 1e-12 && (za - c) * (zb - c) < 0)
            {
                Vec2 at = a + (b - a) * ((c - za) / (zb - za));
                yield return (a, at, Above(za));
                yield return (at, b, Above(zb));
            }
            else
            {
                // An unsplit line counts as above if its higher end is above.
                yield return (a, b, Above(Math.Max(za, zb)));
            }
        }

        // Height grows linearly with angle: h at A0, plus h per Step.
        double ZofAngle(double ang) => h + (ang - arc.A0) / arc.Step * h;
    }

    /// <summary>
    /// Flight is the index into planes, or -1 for connectors, sketch and arc segments, which split
    /// by height only.
    /// </summary>
    private sealed record WalkSeg(Vec2 A, Vec2 B, double ZA, double ZB, int Flight);

    /// A break line from a to b: either two parallel lines either side of it, or a
    /// straight line with a zigzag at fraction `at` of its length, kept clear of both ends.
    public static IEnumerable<Vec2[]> Break(Vec2 a, Vec2 b, string style, double size, double at = 0.5)
    {
        double L = (b - a).Length;
        if (L < 1e-9)
        {
            yield break;
        }

        Vec2 u = (b - a) * (1 / L);
        Vec2 n = u.Perp;
        if (style == "double")
        {
            // The double style offsets two copies by a quarter of size, at most L/8, on each side.
            double g = Math.Min(size / 4, L / 8);
            yield return [a - n * g, b - n * g];
            yield return [a + n * g, b + n * g];
            yield break;
        }

        // Zigzag size is capped at a third of the line length.
        double s = Math.Min(size, L / 3);
        // keep the zigzag clear of both ends
        Vec2 m = a + (b - a) * Math.Clamp(at, s / 2 / L + 1e-6, 1 - s / 2 / L - 1e-6);
        // Six points: straight in, a zigzag out and back across the line, then straight on to b.
        yield return [
            a, m - u * (s / 2), m - u * (s / 6) + n * (s / 3), m + u * (s / 6) - n * (s / 3), m + u * (s / 2),
            b
        ];
    }

    /// Rounded key for a (two-point) line, direction-independent, for sharing an
    /// edge that is drawn only once.
    internal static (long, long, long, long) Key(Vec2 a, Vec2 b)
    {
        (long, long) ka = (Ky(a.X), Ky(a.Y));
        (long, long) kb = (Ky(b.X), Ky(b.Y));
        // Ordering the rounded endpoints makes a→b and b→a give the same key.
        var (p, q) = ka.CompareTo(kb) <= 0 ? (ka, kb) : (kb, ka);
        return (p.Item1, p.Item2, q.Item1, q.Item2);
    }

    /// <summary>
    /// Rounds to steps of 1e-5, so points within about that distance of each other usually share a
    /// key.
    /// </summary>
    internal static long Ky(double v) => (long)Math.Round(v * 100000d);
}
